using Bio.Algorithms.Alignment;

namespace CalriVan
{
    public static class MutationFinder<U1, T1, U2, T2> 
        where U1 : MonomerEncoder<T1>, new() 
        where U2 : MonomerEncoder<T2>, new()
    {
        /// <summary>
        /// Calculates mutation frequency on an alignable region of a PolymerPair.
        /// Gaps still count: a position gapped in only one polymer gets 1 mutation.
        /// </summary>
        /// <param name="mPair">MonomerPair of interest.</param>
        /// <param name="pPair">PolymerPair of interest.</param>
        /// <param name="lowerLimit">Start of region of interest.</param>
        /// <param name="upperLimitSetBack">Lower number includes more of the 3' end.</param>
        public static double MutationFrequency(MonomerPair<U1, T1, U2, T2> mPair, PolymerPair<U1, T1, U2, T2> pPair, int lowerLimit = 0, int upperLimitSetBack = 0)
        {
            // Positions run from lowerLimit up to but not including upperLimit, so a set-back of 2
            // drops the last two alignment columns.
            int upperLimit = pPair.Length - upperLimitSetBack;
            double mutationCount = 0;
            for (int i = lowerLimit; i < upperLimit; i++)
            {
                // Both sides hold a monomer here, so the pair's own mutation score is added rather
                // than a whole count.
                if (pPair.IsGap(0, i) == GapType.None && pPair.IsGap(1, i) == GapType.None)
                {
                    mutationCount += mPair.Mutation(pPair.Polymer0.Seq[pPair.Map[0][i]], pPair.Polymer1.Seq[pPair.Map[1][i]]);
                }
                else if (pPair.IsGap(0, i) == GapType.None || pPair.IsGap(1, i) == GapType.None)
                {
                    mutationCount++; //insertion
                }
            }
            // The divisor is the number of columns in the region, gaps included. If lowerLimit
            // equals upperLimit the division is 0/0 and the result is NaN.
            return mutationCount / (upperLimit - lowerLimit);
        }
    }
}
