using System;
using System.Collections.Generic;
using System.Text;
using System.Runtime.InteropServices;

namespace CalriVan
{
    /// <summary>
    /// Wrapper around the command-line version of the classic ClustalW multiple sequence alignment tool (v2.0.10).
    /// Supporting Multiple Sequence Alignment Tool.
    /// </summary>
    public static class ClustalWrapper
    {
        /// <summary>
        /// Runs ClustalW alignment on the input sequences in the collection by calling the executable function in clustalw2.dll.
        /// </summary>
        [DllImport("clustalw2.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int run_clustalw(string options, string input_data, 
			StringBuilder align_output,	int align_buf_len);

        /// <summary>
        /// Runs ClustalW alignment on the input sequences in the collection by calling the executable function in clustalw2.dll.
        /// </summary>
        /// <param name="pc">Polymer collection containing the sequences to align.</param>
        /// <param name="options">Options for clustalw.</param>
        public static PolymerAlignment<DegNucEnc, byte> RunClustalW(PolymerCollection<DegNucEnc, byte> pc, string options = null)
        {
			string seqs = pc.ToString(SequenceFileFormat.FASTA);

			// The output buffer is sized as rows times longest length times two, to leave room for
			// gap characters and FASTA headers. A positive return value reports the size that was
			// actually needed.
			int buffer_length = pc.Count * pc.MaxLength * 2;
			StringBuilder buffer = new StringBuilder(buffer_length);

			int result = run_clustalw(options, seqs, buffer, buffer.Capacity);
			if (result > 0)
				throw new Exception($"output buffer too small, need at least {result} bytes");
			else if (result < 0)
				throw new Exception("undetermined alignment error.");
			PolymerAlignment<DegNucEnc, byte> pa;
			
			try
			{
				//Get ClustalW output in FASTA format, produce an alignment.
				PolymerCollection<DegNucEnc, byte> res = new PolymerCollection<DegNucEnc, byte>(buffer.ToString(), SequenceFileFormat.FASTA);
				//gap maps...
				var gaps = new Dictionary<string, int[]>();
				int refLength = 0;
				foreach (Polymer<DegNucEnc, byte> p in res)
				{
					byte[] bp = p.Seq;
					// GapsToMaps strips gaps from the sequence through the ref parameter and
					// returns the column map, so the ungapped sequence is written back before
					// being stored.
					int[] map = Maps.GapsToMaps<DegNucEnc, byte>(ref bp);
					p.Seq = bp;
					gaps.Add(p.UID, map);
					// Every aligned row has the same length, so the map length of the last member
					// gives the alignment width.
					refLength = map.Length;
				}
				pa = new PolymerAlignment<DegNucEnc, byte>(res, gaps);
				// A blank reference spanning every column is set so that later consensus and
				// reference lookups find a map.
				pa.SetReference(new Polymer<PMFEnc, double[]> ("Reference", new double[refLength][], null, -33), PolymerAlignment.MakeIdentityMap(refLength));
			}
			catch (Exception e)
			{
				throw e;
			}
			pa.Name = pc.Name;
			return pa;
        }
    }
}
