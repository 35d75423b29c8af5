/*
 * Per-segment totals of probability, keyed by gene name, which the summarizer below fills from a
 * distribution of recombination parameters.
 */
using CalriVan;
using System.Collections.Generic;

namespace ARALib
{
    public class GeneSegmentMarginals
    {
        #region Public Members
        public Dictionary<string, double> VMarginals;
        public Dictionary<string, double> DMarginals;
        public Dictionary<string, double> JMarginals;
        #endregion
    }
}
