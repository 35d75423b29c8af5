/*
 * Bundles a gene segment volume with a boolean tree and a string-to-bool map, each exposed as a
 * plain get/set property. The static StructureVolume factory sets only Volume, so GeneSegmentTree
 * and Compatible stay null until assigned through their setters.
 */
using System.Collections.Generic;

using System.Xml.Serialization;

using CalriVan;
using TBKMath;


namespace ARALib
{
    /// <summary>
    /// U must be an encoder for monomer type T with a parameterless constructor, the same
    /// constraint the wrapped volume type uses.
    /// </summary>
    public class StructuredGeneSegmentVolume<U, T> where U : MonomerEncoder<T>, new()
    {
        public GeneSegmentVolume<U, T> Volume
        {
            get
            {
                return volume;
            }
            set
            {
                volume = value;
            }
        }

        public Tree<bool> GeneSegmentTree
        {
            get
            {
                return geneSegmentTree;
            }
            set
            {
                geneSegmentTree = value;
            }
        }

        public Dictionary<string, bool> Compatible
        {
            get
            {
                return compatible;
            }
            set
            {
                compatible = value;
            }
        }

        private GeneSegmentVolume<U, T> volume;
        private Tree<bool> geneSegmentTree;
        private Dictionary<string, bool> compatible;

        /// <summary>
        /// Returns a new wrapper holding the given volume reference; no copy of the volume is made
        /// here.
        /// </summary>
        public static StructuredGeneSegmentVolume<U, T> StructureVolume(Tree<string> parentage, GeneSegmentVolume<U, T> volume)
        {
            StructuredGeneSegmentVolume<U, T> sgsv = new StructuredGeneSegmentVolume<U, T>();
            sgsv.Volume = volume;
            return sgsv;
        }
    }
}
