// Stand-in for the XNA Framework 4.0, namespace Microsoft.Xna.Framework.Input. Plain renderer
// stand-in: draws nothing. The project's code imports this namespace but calls nothing in it
// (keyboard and mouse arrive as window messages), so it holds only a type that lets the namespace
// exist for those using directives.
namespace Microsoft.Xna.Framework.Input
{
    static class NamespaceAnchor
    {
    }
}
