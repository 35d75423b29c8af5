// Stand-in for the outside TBKMath library (not served by any package registry): bit access on a
// byte.
namespace TBKMath
{
    /// <summary>Reads the bits of a byte, bit 0 being the least significant.</summary>
    public class ByteBits
    {
        private readonly byte value;

        public ByteBits(byte value)
        {
            this.value = value;
        }

        /// <summary>True if the given bit is set.</summary>
        public bool this[int bit]
        {
            get { return ((value >> bit) & 1) == 1; }
        }

        /// <summary>Number of bits set.</summary>
        public int NSet()
        {
            int n = 0;
            for (int v = value; v != 0; v >>= 1)
            {
                n += v & 1;
            }
            return n;
        }
    }
}
