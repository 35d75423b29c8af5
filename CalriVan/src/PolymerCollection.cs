using System.Linq;

namespace CalriVan
{
    /// <summary>
    /// A non-templated interface for <see cref="PolymerCollection{U, T}"/>.
    /// </summary>
    public class PolymerCollection
    {
        /// <summary>
        /// This field backs MaxLength. It is kept by derived collections, since nothing in this
        /// class writes to it.
        /// </summary>
        protected int maxLength;
        /// <summary>
        /// A unique identifier for the collection.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// The length of the longest polymer in the collection.
        /// </summary>
        public int MaxLength { get { return maxLength; } }
        /// <summary>
        /// For convenient handling as a string, this function directs output from the
        /// <see cref = "Name" /> property.
        /// </summary>
        public override string ToString()
        {
            // The collection's Name is returned, which may be null.
            return Name;
        }
    }
}
