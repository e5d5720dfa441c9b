using GaldeRo.Core;
using Xunit;

namespace GaldeRo.Tests
{
    public class GasTests
    {
    }
}
