/*
 * Declares P/Invoke entry points into the native NativeDnaml library, which builds and refines
 * gene trees from named sequences. Most calls take an IntPtr instance handle, obtained from
 * NewGeneTree1 or CloneGeneTree, as their first argument. Results come back through out parameters
 * (tree pointers, likelihoods, sequence pointers) or, for run_dnaml and run_dnaml2, through a
 * caller-supplied StringBuilder. The assembly attribute lets the DnamlSharp assembly call the
 * internal declarations.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("DnamlSharp")]

namespace CalriVan
{
    /// <summary>
    /// Suppresses the runtime's unmanaged-code permission demand, and the stack walk it would
    /// cause, on each call into the library.
    /// </summary>
    [SuppressUnmanagedCodeSecurity]
    public static class NativeMethods
    {

        /// <summary>
        /// The runtime resolves this name to a platform library file, for example NativeDnaml.dll
        /// on Windows or libNativeDnaml.so on Linux. Every import below uses this name.
        /// </summary>
        private const String NativeDNAML = "NativeDnaml";

        /// <summary>
        /// Each EntryPoint string must match the exported native symbol exactly; renaming a C#
        /// method here does not change which symbol is bound.
        /// </summary>
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "print_line")]
        internal static extern void print_line(String str);
        /// <summary>
        /// Defaults are filled in at the call site, so NewGeneTree1() passes capacity 4 and a null
        /// options string. String arguments throughout are marshalled as null-terminated ANSI
        /// strings, the DllImport default.
        /// </summary>
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "NewGeneTree1")]
        internal static extern IntPtr NewGeneTree1(int capacity = 4, String options = null);
		[DllImport(NativeMethods.NativeDNAML, EntryPoint = "CloneGeneTree")]
        internal static extern IntPtr CloneGeneTree(IntPtr inst);
        /// <summary>
        /// Adds one named sequence and reports the resulting tree pointer and likelihood through
        /// the out parameters. The bool comes straight from the native side.
        /// </summary>
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "AddEntry")]
        internal static extern bool AddEntry(IntPtr inst, String name, String seq, out IntPtr retree, out double like);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "BeginAddEntry")]
        internal static extern void BeginAddEntry(IntPtr inst);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "EndAddEnry")]
        internal static extern void EndAddEnry(IntPtr inst);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "MakeTree")]
        internal static extern bool MakeTree( IntPtr inst, out IntPtr retree, out double like );
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "Refine")]
        internal static extern void Refine( IntPtr inst, out IntPtr retree, out double like );
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "RemoveLast")]
        internal static extern bool RemoveLast(IntPtr inst);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "setCategory")]
        internal static extern bool setCategory(IntPtr inst, String category);
        /// <summary>
        /// The array is passed as a pointer to its first double, so len must give how many site
        /// rates the native side may read.
        /// </summary>
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "setSiteRates")]
        internal static extern bool setSiteRates(IntPtr inst, Double[] siteRates, int len);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "setUserTree")]
        internal static extern bool setUserTree(IntPtr inst, String usertree);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "setWeight")]
        internal static extern bool setWeight(IntPtr inst, String weight);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "get_hypstate")]
        internal static extern bool get_hypstate(IntPtr inst);
        /// <summary>
        /// The hypothetical sequence comes back as a raw native pointer rather than a managed
        /// string.
        /// </summary>
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "get_hypseq")]
        internal static extern bool get_hypseq(IntPtr inst, out IntPtr hypseq);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "degap")]
        internal static extern int degap(IntPtr inst);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "get_seq")]
        internal static extern bool get_seq(IntPtr inst, out IntPtr hypseq, int index);
		/// <summary>
		/// Takes a sequence pointer of the kind handed out by get_hypseq or get_seq.
		/// </summary>
		[DllImport(NativeMethods.NativeDNAML, EntryPoint = "free_seq")]
		internal static extern bool free_seq(IntPtr hypseq);
		[DllImport(NativeMethods.NativeDNAML, EntryPoint = "get_numseq")]
        internal static extern int get_numseq(IntPtr inst);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "DeleteGeneTree")]
        public static extern void DeleteGeneTree(IntPtr inst);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "get_numsites")]
        public static extern int get_numsites(IntPtr inst);
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "insert_gaps")]
        public static extern int insert_gaps(IntPtr inst, int start, int len);
        /// <summary>
        /// The tree text is written into tree_buffer, which is marshalled as an ANSI char buffer
        /// and copied back after the call. tree_buf_len tells the native side how large that buffer
        /// is, so pass the StringBuilder's capacity.
        /// </summary>
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "run_dnaml")]
        public static extern int run_dnaml(String options, String weights, String categories, String input_data, [MarshalAs(UnmanagedType.LPStr)]StringBuilder tree_buffer, int tree_buf_len);
        /// <summary>
        /// Same buffer contract as run_dnaml, but the call runs against an existing instance
        /// handle.
        /// </summary>
        [DllImport(NativeMethods.NativeDNAML, EntryPoint = "run_dnaml2")]
        public static extern int run_dnaml2(IntPtr inst, String options, String weights, String categories, String input_data, [MarshalAs(UnmanagedType.LPStr)]StringBuilder tree_buffer, int tree_buf_len);
	}
}
