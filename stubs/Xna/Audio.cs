// Stand-in for the XNA Framework 4.0, namespace Microsoft.Xna.Framework.Audio. Plain renderer
// stand-in: draws nothing. The project's code imports this namespace but calls nothing in it
// (sound goes through System.Media), so it holds only a type that lets the namespace exist for
// that using directive.
namespace Microsoft.Xna.Framework.Audio
{
    static class NamespaceAnchor
    {
    }
}
