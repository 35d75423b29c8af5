/*
 * Scores monomers from two encoders against each other: a cost for an aligned pair and a cost for
 * a gap on either side. DegNucPair applies this to degenerate nucleotide codes.
 */
namespace CalriVan
{
    public abstract class MonomerPair<U1,T1,U2,T2>
        where U1 : MonomerEncoder<T1>, new()
        where U2 : MonomerEncoder<T2>, new()
    {
        public abstract double Mutation(T1 nuc1, T2 nuc2);

        public abstract double FirstIsGap(T1 nuc1);

        public abstract double SecondIsGap(T2 nuc2);
    }

    public class DegNucPair : MonomerPair<DegNucEnc,byte,DegNucEnc,byte>
    {
        public override double Mutation(byte nuc1, byte nuc2)
        {
            // Cost is one minus the shared-base overlap. A against A gives 0 and R against A gives
            // 0.5; any code above 16 gives NaN.
            return 1.0 - DegNucEnc.InnerProduct(nuc1, nuc2);
        }

        public override double FirstIsGap(byte nuc1)
        {
            // Scores 1 only for the gap code 16 and 0 for any other byte.
            return nuc1 == DegNucEnc.NSymbols ? 1 : 0;
        }

        public override double SecondIsGap(byte nuc2)
        {
            return nuc2 == DegNucEnc.NSymbols ? 1 : 0;
        }
    }
}
