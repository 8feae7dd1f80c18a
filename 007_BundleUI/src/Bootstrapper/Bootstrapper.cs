// The `Bootstrapper` namespace that SplashControl and ShowDotNetErrorControl import; no type of it is used.
namespace Bootstrapper
{
    /// <summary>
    /// Declares a type so the Bootstrapper namespace has a member; nothing uses it.
    /// </summary>
    internal static class NamespaceAnchor { }
}
