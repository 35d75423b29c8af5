namespace CalriVan
{
    /// <summary>
    /// Define the probability that a monomer will evolve to a different monomer.
    /// Where all nucleotide bases have the same probability of mutate.
    /// </summary>
    public class FlatReplicator<U, T> : IGeneReplicates<U, T> where U : MonomerEncoder<T>, new()
    {
        /// <summary>
        /// Returns a mutation rate of 1 for each position of the polymer.
        /// </summary>
        /// <param name="p">Polymer to get the explicit numbers of mutation rates.</param>
        public double[] GetMutationRates(Polymer<U, T> p)
        {
            // Every position gets the same rate, so no site is mutated preferentially.
            double[] nums = new double[p.Seq.Length];
            for (int i = 0; i < p.Seq.Length; i++)
            {
                nums[i] = 1;
            }
            return nums;
        }

        /// <summary>
        /// Returns a mutation rate of 1 for any motif.
        /// </summary>
        /// <param name="motif">Polymer sequence.</param>
        public double GetMutationRate(byte[] motif)
        {
            return 1;
        }
    }
}
