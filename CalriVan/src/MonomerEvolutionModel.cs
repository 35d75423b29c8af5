using System;
using System.Linq;

namespace CalriVan
{
    /// <summary>
    /// Base class for monomer substitution models over 4 nucleotides and a gap type.
    /// </summary>
    public abstract class MonomerEvolutionModel
    {
        /// <summary>
        /// Path length in terms of substitutions per position.
        /// </summary>
        protected double time;
        /// <summary>
        /// Parameters of the evolution model.
        /// </summary>
        protected double[] parameters;

        /// <summary>
        /// Return the probability that a nucleotide will evolve into a different nucleotide.
        /// </summary>
        /// <param name="originState">A byte ID of a monomer.</param>
        /// <param name="destinationState"></param>
        /// <returns>The probability that a monomer becomes different from itself, or remains the same.</returns>
        public abstract double TransitionProbability(byte originState, byte destinationState);

		/// <summary>
		/// Return the probability that a nucleotide will evolve into a different nucleotide, parameterized by the time.
		/// </summary>
		/// <param name="originState">A byte ID of a monomer.</param>
		/// <returns>The probability that a monomer becomes different from itself, or remains the same.</returns>
		public abstract double TransitionProbability(byte originState, byte destinationState, double _time);

		/// <summary>
		/// Return the transition derivative.
		/// </summary>
		/// <param name="originState">A byte ID of a monomer.</param>
		/// <returns>The derivative with respect to t of the transition probability function.</returns>
		public abstract double dTransitionProbabilityDT(byte originState, byte destinationState, double _time);

		/// <summary>
		/// Return the probability of each nucleotide evolution type.
		/// </summary>
		/// <param name="_distance">Path length.</param>
		/// <returns>Overall probability from evolution types.</returns>
		public abstract double[] TypeProbabilities(double _distance);
        
        /// <summary>
        /// Return a vector of destination monomer probabilities given origin monomer probabilities in a categorical distribution.
        /// </summary>
        /// <param name="originPMF">Origin probability mass functions.</param>
        /// <param name="_time">Path length.</param>
        /// <returns>Destination in terms of n substitutions per monomer + 1 for gaps.</returns>
        public abstract double[] DestinationPMF(double[] originPMF, double _time);
		
        /// <summary>
        /// Return a vector of destination monomer probabilities given origin monomer probabilities.
        /// </summary>
        /// <param name="originPMF">Origin probability mass functions.</param>
        /// <returns>Destination in terms of n substitutions per monomer + 1 for gaps.</returns>
        public abstract double[] DestinationPMF(double[] originPMF);

        /// <summary>
        /// Get/Set length of path by substitutions per monomer.
        /// </summary>
        public abstract double Time { get; set; }

        /// <summary>
        /// Length Constructor.
        /// </summary>
        /// <param name="time">Path length.</param>
        /// <param name="parameters">Array of evolution parameters, e.g kappa.</param>
        public MonomerEvolutionModel(double time, double[] parameters = null)
        {
            // A null parameter array becomes an empty array, so Parameters never returns null.
            this.time = time;
            if (parameters != null)
            {
                this.parameters = parameters;
            }
            else
            {
                this.parameters = new double[0];
            }
        }

        /// <summary>
        /// Gets the parameters of the evolution model; the setter has no effect.
        /// </summary>
        public double[] Parameters
        {
            get
            {
                return parameters;
            }
            set { }
        }
    }
}
