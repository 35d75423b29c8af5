/*
 * Supplies mutation rates for a polymer, or one rate for a byte motif.
 */
namespace CalriVan
{
	public interface IGeneReplicates<U,T> where U : MonomerEncoder<T>, new()
	{
		double[] GetMutationRates(Polymer<U, T> p);
		double GetMutationRate(byte[] motif);
	}
}
