/*
 * Returns one performance sample per operating point, and a text description of the sampler.
 */
namespace GaldeRo.Core
{
    /// <summary>按油门、高度、马赫等工况取一个性能样本。</summary>
    public interface ICycleSampler
    {
        PerformanceGrid.Sample Sample(double throttle, double alt, double mach, double abFrac, double a8Frac = -1.0);
        string Describe();
    }
}
