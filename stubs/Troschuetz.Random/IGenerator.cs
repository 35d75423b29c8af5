// Stand-in for the outside Troschuetz.Random library: the common interface of its random number
// generators, reduced to what the distributions below draw on.
namespace Troschuetz.Random
{
    /// <summary>A source of uniform random numbers.</summary>
    public interface IGenerator
    {
        /// <summary>Returns a uniform double in [0, 1).</summary>
        double NextDouble();
    }
}

namespace Troschuetz.Random.Distributions.Continuous
{
    /// <summary>The project imports this namespace but uses nothing from it.</summary>
    internal static class NamespaceAnchor
    {
    }
}
