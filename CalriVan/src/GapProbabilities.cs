namespace CalriVan
{
    /// <summary>
    /// Class to store gap probability values.
    /// </summary>
    public class GapProbabilities
    {
        /// <summary>
        /// Opening gap deletion probability.
        /// </summary>
        public double OpenDeletionProbability = 0.02;
        /// <summary>
        /// Continue gap deletion probability.
        /// </summary>
        public double ContinueDeletionProbability = 0.9;
        /// <summary>
        /// Opening gap insertion probability.
        /// </summary>
        public double OpenInsertionProbability = 0.02;
        /// <summary>
        /// Continue gap insertion probability.
        /// </summary>
        public double ContinueInsertionProbability = 0.9;
    }
}
