/*
 * Extension method that returns a new GeneTree constructed with null for any polymer tree.
 */
using TBKMath;

namespace CalriVan
{
    static class TreeGenetree
    {
        public static GeneTree AsGeneTree<U, T>(this Tree<Polymer<U, T>> tree, 
            int defaultValue = 0) where U : MonomerEncoder<T>, new()
        {
            GeneTree gt = new GeneTree(null);

            string s = tree.Descriptor;

            return gt;
        }
    }
}
