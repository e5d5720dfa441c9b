// Stand-in for the game's KSP.UI.Screens namespace: src/ imports it but calls nothing in it.
namespace KSP.UI.Screens
{
    internal static class Namespace { }
}
