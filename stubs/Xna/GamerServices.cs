// Stand-in for the XNA Framework 4.0, namespace Microsoft.Xna.Framework.GamerServices. Plain
// renderer stand-in: draws nothing. The project's code imports this namespace but calls nothing in
// it, so it holds only a type that lets the namespace exist for those using directives.
namespace Microsoft.Xna.Framework.GamerServices
{
    static class NamespaceAnchor
    {
    }
}
