/*
 * Models one nucleotide mismatch at a position in a V gene, with value equality over gene,
 * position and nucleotide, so equal mismatches collapse together in hashed sets and dictionaries.
 */
using System;

namespace Cloanalyst
{
    /// <summary>
    /// Mismatch model
    /// </summary>
    public class Mismatch : IEquatable<Mismatch>
    {
        public string VGene;
        public int Position;
        public char Nucleotide;

        public override int GetHashCode()
        {
            // XORs the three field hashes; VGene must be non-null here, since its GetHashCode is
            // called directly.
            return VGene.GetHashCode() ^ Position.GetHashCode() ^ Nucleotide.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (!(obj is Mismatch))
            {
                return false;
            }
            else
            {
                return Equals((Mismatch)obj);
            }
        }

        public bool Equals(Mismatch m)
        {
            return m != null && m.VGene == VGene && m.Position == Position && m.Nucleotide == Nucleotide;
        }

    }
}
