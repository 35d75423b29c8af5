/*
 * Fills each tree node with the aligned polymer named like the node, recursing into children
 * before the node itself, and throws when a found polymer's length differs from the alignment
 * length.
 */
using System;
using TBKMath;

namespace CalriVan
{
    /// <summary>Decorates a Tree<Polymer<,>> with a PolymerCollection<,> contents</summary>
    public static class TreeDecorator<U, T> where U : MonomerEncoder<T>, new()
    {
        public static void Decorate(Tree<Polymer<U, T>> t, PolymerAlignment<U, T> pc)
        {
            foreach (Tree<Polymer<U,T>> subTree in t.Children)
            {
                Decorate(subTree, pc);
            }

            //Node match
            t.Contents = pc.AlignedMember(t.Name);

            // Nodes whose lookup gives null skip the length check.
            if (t.Contents != null && t.Contents.Seq.Length != pc.Length)
            {
                throw new System.Exception("TreeDecorator polymer collection read length differs.");
            }
        }
    }
}
