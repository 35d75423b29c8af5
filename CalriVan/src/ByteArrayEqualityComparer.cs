using System.Collections.Generic;

namespace CalriVan
{
    /// <summary>
    /// Interface defining generic methods for value comparisons between two objects of the same type.
    /// Our custom implementation for arrays comparing if they are the same or not.
    /// This class only allows array values comparison of byte type.
    /// </summary>
    public class ByteArrayEqualityComparer : IEqualityComparer<byte[]>
    {
        /// <summary>
        /// Verify if two arrays are equal.
        /// </summary>
        /// <param name="x">First byte array to compare.</param>
        /// <param name="y">Second byte array to compare.</param>
        public bool Equals(byte[] x, byte[] y)
        {
            // Both arrays must be non-null; a null argument is not handled here.
            if (x.Length != y.Length) return false;
            for (int i = 0; i < x.Length; i++)
            {
                if (x[i] != y[i]) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns a hash code computed from the array contents: starting at 17,
        /// each element is added after multiplying the running value by 23.
        /// </summary>
        /// <param name="obj">Byte array to generate the hash code.</param>
        public int GetHashCode(byte[] obj)
        {
            int hash = 17;
            for (int i = 0; i < obj.Length; i++)
            {
                // Arithmetic overflow wraps in the default unchecked context, which is acceptable
                // for a hash. Equal contents always give equal hashes.
                hash = hash * 23 + obj[i];
            }
            return hash;
        }
    }
}
