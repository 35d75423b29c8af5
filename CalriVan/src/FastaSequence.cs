/*
 * Pairs an identifier string with a sequence string as one record with public fields.
 */
namespace CalriVan
{
    public class FastaSequence
    {
        public string Id;
        public string Sequence;
    }
}
