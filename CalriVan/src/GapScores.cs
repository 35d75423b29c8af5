using System;

namespace CalriVan
{
	/// <summary>
	/// An object that will store all local and auxiliary alignment scores
	/// used in the production of an alignment matrix for: continuing an East deletion, continuing a South insertion, the value a gap takes when it is opened in a south or East direction.
	/// </summary>
	public class GapScores
    {
        /// <summary>
        /// The score for opening a deletion in a multiple alignment. Set to ln(0.02).
        /// </summary>
        public double OpenDeletionScore = -3.912;

        /// <summary>
        /// The score for continuing a deletion in a multiple alignment. Set to ln(0.9).
        /// </summary>
        public double ContinueDeletionScore = -0.1054;

        /// <summary>
        /// The score for opening an insertion in a multiple alignment. Set to ln(0.02).
        /// </summary>
        public double OpenInsertionScore = -3.912;

        /// <summary>
        /// The score for continuing an insetion in a multiple alignment. Set to ln(0.9).
        /// </summary>
        public double ContinueInsertionScore = -0.1054;

        /// <summary>
        /// Create a GapScore object using default scores.
        /// </summary>
        public GapScores() { }

        /// <summary>
        /// Create a GapScore object using the supplied gap probabilities to produce scores.
        /// </summary>
        /// <param name="gapProbabilities">A GapProbabilities object containing gap opening and continuation probabilities.</param>
        public GapScores(GapProbabilities gapProbabilities)
        {
            // Probabilities are turned into natural log scores; the defaults 0.02 and 0.9 give
            // about -3.912 and -0.1054. A probability of 0 gives negative infinity.
            OpenDeletionScore = Math.Log(gapProbabilities.OpenDeletionProbability);
            OpenInsertionScore = Math.Log(gapProbabilities.OpenInsertionProbability);
            ContinueDeletionScore = Math.Log(gapProbabilities.ContinueDeletionProbability);
            ContinueInsertionScore = Math.Log(gapProbabilities.ContinueInsertionProbability);
        }
    }
}
