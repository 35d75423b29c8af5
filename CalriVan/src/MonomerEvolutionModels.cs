using System;
using System.Linq;

namespace CalriVan
{
    /// <summary>
    /// Jukes-Cantor probabilistic model.
    /// </summary>
    public class JCEvolutionModel : MonomerEvolutionModel
    {
        /// <summary>
        /// Probability to stay with the same monomer.
        /// </summary>
        private double onDiagonal;
        /// <summary>
        /// Probability to evolve for a different monomer.
        /// </summary>
        private double offDiagonal;
        /// <summary>
        /// Probability of evolution.
        /// </summary>
        private double p;

        /// <summary>
        /// Path length set and get.
        /// </summary>
        public override double Time
        {
            get { return time; }
            set { time = value;
                // Jukes-Cantor: p = 3/4 (1 - e^-t). At t = 1, p ≈ 0.474, giving an on-diagonal
                // value of ≈ 0.526 and an off-diagonal value of ≈ 0.158.
                p = 0.75 * (1 - Math.Exp(-time));
                onDiagonal = 1 - p;
                offDiagonal = p / 3.0;
            }
        }

        /// <summary>
        /// Creates the model for the given path length.
        /// </summary>
        /// <param name="_time">Time that represents the path length.</param>
        public JCEvolutionModel(double _time) : base(_time)
        {
            // The Time setter fills the cached matrix entries; the base constructor only stores
            // the time.
            Time = _time;
            parameters = new double[1];
            parameters[0] = 1;
        }

        /// <summary>
        /// Return the probability that a nucleotide will evolve into a different nucleotide.
        /// </summary>
        public override double TransitionProbability(byte originNucleotide, byte destinationNucleotide)
        {
            // Bytes are never negative, so only the upper bound of 3 can throw. Here an
            // out-of-range index throws, while the overload that takes a time returns 0.
            if (originNucleotide < 0 | destinationNucleotide < 0 | originNucleotide > 3 | destinationNucleotide > 3)
            {
                throw new ArgumentOutOfRangeException();
            }
            if (originNucleotide != destinationNucleotide)
            {
                return offDiagonal;
            }
            else
            {
                return onDiagonal;
            }
        }

        /// <summary>
        /// Overloaded method that return the probability that a monomer will evolve into another monomer.
        /// </summary>
        public override double TransitionProbability(byte originNucleotide, byte destinationNucleotide, double _time)
        {
            if (originNucleotide > 3 || destinationNucleotide > 3)
            {
                return 0;
            }
            double p = 0.75 * (1 - Math.Exp(-_time));
            if (originNucleotide != destinationNucleotide)
            {
                return p / 3;
            }
            else
            {
                return 1 - p;
            }
        }

        /// <summary>
        /// Return the derivative with respect to t of the transition probability function.
        /// </summary>
        public override double dTransitionProbabilityDT(byte originNucleotide, byte destinationNucleotide, double _time)
        {
            if (originNucleotide > 3 || destinationNucleotide > 3)
            {
                return 0;
            }
            if (originNucleotide != destinationNucleotide)
            {
                // This is the derivative of (1 - p)/3... more precisely of p/3 with p = 3/4 (1 -
                // e^-t), which gives 1/4 e^-t; the diagonal term gives -3/4 e^-t.
                return 0.25 * Math.Exp(-_time);
            }
            else
            {
                return -0.75 * Math.Exp(-_time);
            }
        }

        /// <summary>
        /// Return number of substitutions per monomer given a probability.
        /// </summary>
        public static double ProbabilityToTime(double probability)
        {
            // This is the inverse of p = 3/4 (1 - e^-t). A probability of 0.75 or more makes the
            // logarithm argument zero or negative.
            return -Math.Log(1 - 1.333333 * probability);
        }

        /// <summary>
        /// Return the probability of each nucleotide evolution type.
        /// </summary>
        /// <returns>Overall probability from evolution types.</returns>
        public override double[] TypeProbabilities(double _time)
        {
            double p = 0.75 * (1 - Math.Exp(-_time));
            return new double[] { 1 - p, p / 3, 2 * p / 3 };
        }

        /// <summary>
        /// Return a vector of monomer sequence character given a vector of monomer sequence character in a categorical distribution.
        /// </summary>
        public override double[] DestinationPMF(double[] originPMF)
        {
            double[] destinationPMF = new double[originPMF.Length];
            // This overload requires exactly four entries; the overload that takes a time also
            // accepts a fifth gap slot.
            if (originPMF.Length != 4)
            {
                throw new ArgumentException();
            }
            for (byte i = 0; i < 4; i++)
            {
                for (byte j = 0; j < 4; j++)
                {
                    if (i == j)
                    {
                        destinationPMF[i] += onDiagonal * originPMF[j];
                    }
                    else
                    {
                        destinationPMF[i] += offDiagonal * originPMF[j];
                    }
                }
            }
            return destinationPMF;
        }

		/// <summary>
		/// Return a vector of destination monomer probabilities given origin monomer probabilities parameterized by time.
		/// </summary>
		public override double[] DestinationPMF(double[] originPMF, double _time)
        {
			double p = 0.75 * (1 - Math.Exp(-_time));
			double onDiagonal = 1 - p;
			double offDiagonal = p / 3.0;
			double[] destinationPMF = new double[originPMF.Length];
			// The gap slot is copied through unchanged; substitution acts only on the four bases.
			if (originPMF.Length > 4)
				destinationPMF[4] = originPMF[4];
			for (byte i = 0; i < 4; i++)
			{
				for (byte j = 0; j < 4; j++)
				{
					if (i == j)
					{
						destinationPMF[i] += onDiagonal * originPMF[j];
					}
					else
					{
						destinationPMF[i] += offDiagonal * originPMF[j];
					}
				}
			}
			return destinationPMF;
        }
    }
    public class KimuraEvolutionModel : MonomerEvolutionModel
    {
        private double onDiagonal;
        private double offDiagonalTransition;
        private double offDiagonalTransversion;

        /// <summary>
        /// Kappa.
        /// </summary>
        public double Kappa { get; set; }
        /// <summary>
        /// Path length.
        /// </summary>
        public override double Time { get { return time; } set {
                time = value;
                // The code groups bases so that i / 2 == j / 2 marks a transition, so it expects
                // the indices ordered as pairs {0,1} and {2,3}.
                double alpha = 4.0 * time / (Kappa + 2.0);
                double beta = 2.0 * (Kappa + 1.0) * time / (Kappa + 2.0);
                offDiagonalTransversion = (1 - Math.Exp(-alpha)) / 4.0;
                offDiagonalTransition = (1 + Math.Exp(-alpha) - 2 * Math.Exp(-beta)) / 4.0;
                // Each row has one transition and two transversions, so the diagonal is what
                // remains of 1.
                onDiagonal = 1 - offDiagonalTransition - 2 * offDiagonalTransversion;
            } }
        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="_time">Path length.</param>
        /// <param name="kappa">Kappa.</param>
        public KimuraEvolutionModel(double _time,double [] kappa) : base(_time, kappa)
        {
            // Kappa must be set before the rates are computed; assigning Time here would be
            // equivalent. The first element of the kappa array must be present.
            Kappa = kappa[0];
            time = _time;

            double alpha = 4.0 * time / (Kappa + 2.0);
            double beta = 2.0 * (Kappa + 1.0) * time / (Kappa + 2.0);
            offDiagonalTransversion = (1 - Math.Exp(-alpha)) / 4.0;
            offDiagonalTransition = (1 + Math.Exp(-alpha) - 2 * Math.Exp(-beta)) / 4.0;
            onDiagonal = 1 - offDiagonalTransition - 2 * offDiagonalTransversion;
        }

        /// <summary>
        /// Return a vector of destination monomer probabilities given a PMF analyzed at the origins monomer probabilities.
        /// </summary>
        public override double[] DestinationPMF(double[] originPMF)
        {
            double[] destinationPMF = new double[originPMF.Length];
            if (originPMF.Length > 4)
                destinationPMF[4] = originPMF[4];
            for (byte i = 0; i < 4; i++)
            {
                for (byte j = 0; j < 4; j++)
                {
                    if (i == j)
                    {
                        destinationPMF[i] += onDiagonal * originPMF[j];
                    }
                    else if (i / 2 == j / 2)
                    {
                        destinationPMF[i] += offDiagonalTransition * originPMF[j];
                    }
                    else
                    {
                        destinationPMF[i] += offDiagonalTransversion * originPMF[j];
                    }
                }
            }
            return destinationPMF;
        }

		/// <summary>
		/// Return a vector of destination monomer probabilities given origin monomer probabilities parameterized by time.
		/// </summary>
		public override double[] DestinationPMF(double[] originPMF, double _time)
        {
			double alpha = 4.0 * _time / (Kappa + 2.0);
			double beta = 2.0 * (Kappa + 1.0) * _time / (Kappa + 2.0);

			double expAlpha = Math.Exp(-alpha);
			double expBeta = Math.Exp(-beta);

			double offDiagonalTransversion = (1.0 - expAlpha) / 4.0;
			double offDiagonalTransition = (1.0 + expAlpha - 2.0 * expBeta) / 4.0;
			double onDiagonal = 1.0 - offDiagonalTransition - 2.0 * offDiagonalTransversion;

			double[] destinationPMF = new double[originPMF.Length];
			if (originPMF.Length > 4)
				destinationPMF[4] = originPMF[4];
			for (byte i = 0; i < 4; i++)
            {
                for (byte j = 0; j < 4; j++)
                {
                    if (i == j)
                    {
                        destinationPMF[i] += onDiagonal * originPMF[j];
                    }
                    else if (i / 2 == j / 2)
                    {
                        destinationPMF[i] += offDiagonalTransition * originPMF[j];
                    }
                    else
                    {
                        destinationPMF[i] += offDiagonalTransversion * originPMF[j];
                    }
                }
            }
            return destinationPMF;
        }

		/// <summary>
		/// Return the probability that a nucleotide will evolve into a different nucleotide.
		/// </summary>
		public override double TransitionProbability(byte originNucleotide, byte destinationNucleotide)
        {
            if (originNucleotide > 3 || destinationNucleotide > 3)
            {
                return 0;
            }
            if (originNucleotide == destinationNucleotide)
            {
                return onDiagonal;
            }
            else if (originNucleotide / 2 == destinationNucleotide / 2)
            {
                return offDiagonalTransition;
            }
            else
            {
                return offDiagonalTransversion;
            }
        }

		/// <summary>
		/// Overloaded method that returns the transition probability for a specific time.
		/// </summary>
		public override double TransitionProbability(byte originNucleotide, byte destinationNucleotide, double _time)
        {
            double alpha = 4.0 * _time / (Kappa + 2.0);
            double beta = 2.0 * (Kappa + 1.0) * _time / (Kappa + 2.0);
            if (originNucleotide == destinationNucleotide)
            {
                // This equals the on-diagonal value 1 - transition - 2 × transversion from the
                // cached form.
                return (1 + Math.Exp(-alpha) +2 * Math.Exp(-beta)) / 4.0;
            }
            else if (originNucleotide / 2 == destinationNucleotide / 2)
            {
                return (1 + Math.Exp(-alpha) - 2 * Math.Exp(-beta)) / 4.0;
            }
            else
            {
                return (1 - Math.Exp(-alpha)) / 4.0;
            }
        }

		/// <summary>
		/// The derivative with respect to time is not supported by this model.
		/// </summary>
		/// <exception cref="System.NotSupportedException"></exception>
		public override double dTransitionProbabilityDT(byte originNucleotide, byte destinationNucleotide, double _time)
        {
            throw new NotSupportedException();
        }

		/// <summary>
		/// Return a vector of evolutionary states distribution.
		/// </summary>
		/// <param name="_time">Path length.</param>
		public override double[] TypeProbabilities(double _time)
        {
            double alpha = 4.0 * _time / (Kappa + 2.0);
            double beta = 2.0 * (Kappa + 1.0) * _time / (Kappa + 2.0);

            double expAlpha = Math.Exp(-alpha);
            double expBeta = Math.Exp(-beta);

            // p is the total transversion probability (two targets), q is the transition
            // probability and r is the chance of no change; together they sum to 1.
            double p = (1 - expAlpha) / 2.0;
            double q = (1 + expAlpha - 2 * expBeta) / 4.0;
            double r = 1 - q - p;

            return new double[] { r, q, p };
        }
    }
}
