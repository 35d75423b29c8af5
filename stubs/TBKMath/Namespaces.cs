// Stand-in for the outside TBKMath library (not served by any package registry). The project
// imports these two namespaces but uses nothing from them; one internal type in each lets the
// using directives compile.
namespace TBKMath.Statistics
{
    internal static class NamespaceAnchor
    {
    }
}

namespace TBK.Output
{
    internal static class NamespaceAnchor
    {
    }
}
