using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Runtime.InteropServices;
using TBKMath;

namespace CalriVan
{
    /// <summary>
    /// Wrapper around the command-line version of the classic PHYLIP DNAML maximum likelihood estimation phylogenetic inference tool (v3.6a2).
    /// </summary>
    public static class DNAMLWrapper
    {
        /// <summary>
        /// Execution function for DNAML.
        /// </summary>
        [DllImport("dnaml.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		private static extern int run_dnaml(string options, string weights, string categories, string input_data, 
			StringBuilder output_tree, int tree_buf_size, 
			StringBuilder outfile_content, int content_buf_size);

		/// <summary>
		/// Execution function for DNAML.
		/// </summary>
		/// <param name="pc">Polymer collection containing aligned data.</param>
		public static Tuple<Tree<Polymer<U, T>>, string> RunDNAML<U,T>(PolymerAlignment<U, T> pc, double[] categories = null, int gammaCategories = 1, double cv = 1.0, string categoryMap = null, string weights = null) where U: MonomerEncoder<T>, new()
		{
			//Convert UID to number UIDs
			Dictionary<string, string> idkey = UIDSToSafeUIDS(pc);
			string phylipData = WritePhylip(pc);
			string options = string.Empty;
			string refUID = null;
			bool rooted = false;
			if(pc.Reference != null)
			{
				rooted = true;
				// When a reference exists it is written first by WritePhylip, so the outgroup
				// option 1 selects it.
				options += "O=1;";
				refUID = pc.Reference.UID;
			}
			if (categories != null && categories.Length > 1)
			{
				// The category option lists the count and then each rate, separated by spaces; a
				// single category is left to the default.
				options += "C=" + categories.Length;
				foreach (double d in categories)
					options += " " + d.ToString(CultureInfo.InvariantCulture);
				options += ";";
			}
			if (gammaCategories > 1)
			{
				options += "R1=" + cv.ToString(CultureInfo.InvariantCulture) + " " + gammaCategories + ";";
			}
			// UIDs are swapped for numeric keys in UIDSToSafeUIDS, so this call with idkey maps
			// them back once phylipData has been written with the numeric names.
			pc.ResetUIDs(idkey);
			StringBuilder buffer = new StringBuilder(20000);
			StringBuilder outfileBuffer = new StringBuilder(60000);
			int result = run_dnaml(options, weights, categoryMap, phylipData, buffer, buffer.Capacity,outfileBuffer,outfileBuffer.Capacity);
			string tree = string.Empty;
			if (result == 0)
			{
				tree = CleanNewick(buffer.ToString());
				// DNAML returns an unrooted tree, so it is rerooted on the reference outgroup by
				// text edits.
				if (rooted)
					tree = RerootNewick(tree, refUID);
                Tree<Polymer<U, T>> phylogeny = new Tree<Polymer<U, T>>(tree);
                // Tree nodes carry the numeric names used in the PHYLIP input; they are mapped
                // back to the original UIDs here.
                RestoreNodeNames(phylogeny, idkey);

				TreeDecorator<U,T>.Decorate(phylogeny, pc);
				return new Tuple<Tree<Polymer<U, T>>, string>(phylogeny, outfileBuffer.ToString());
			}
			else
				return new Tuple<Tree<Polymer<U, T>>, string>(null, outfileBuffer.ToString());
		}//fim RunDNAML

		/// <summary>
		/// Removes line breaks from a Newick tree string.
		/// </summary>
		public static string CleanNewick(string newick)
		{
			newick = newick.Replace("\r", string.Empty);
			newick = newick.Replace("\n", string.Empty);
			return newick;
		}//fim CleanNewick

		/// <summary>
		/// Reroots a Newick tree string on the reference sequence.
		/// </summary>
        public static string RerootNewick(string newick, string refUID)
        {
			// This takes the reference leaf (named as PHYLIP cut it, to ten characters) and one
			// comma beside it out of the tree, wraps the rest in an extra clade on the reference's
			// branch length and appends the reference after it. It assumes the reference occurs
			// once, among the children of the root.
			Match leaf = Regex.Match(newick, "(?<=[(,])" + Regex.Escape(refUID.Substring(0, Math.Min(10, refUID.Length))) + "(:[^,();]*)?(?=[,)])");
			newick = newick.Remove(newick[leaf.Index - 1] == ',' ? leaf.Index - 1 : leaf.Index, leaf.Length + 1);
			newick = "(" + newick;
			newick = newick.TrimEnd(new char[] { ';' });

			newick = newick + leaf.Groups[1].Value + ")" + refUID + ";";
			return newick;
        }

		/// <summary>
		/// Assign Safe UIDs to sequences.
		/// </summary>
    	private static Dictionary<string, string> UIDSToSafeUIDS<U, T>(PolymerAlignment<U,T> pc) where U : MonomerEncoder<T>, new()
		{
			Dictionary<string, string> idkey = new Dictionary<string, string>();
			Dictionary<string, string> keyid = new Dictionary<string, string>();
			int counter = 0;

			foreach (Polymer<U,T> p in pc)
			{
				// Numeric names keep every name within PHYLIP's 10-character field and avoid
				// characters that Newick cannot hold.
				idkey.Add(counter.ToString(), p.UID);
				keyid.Add(p.UID, counter.ToString());
				counter++;
			}
			pc.ResetUIDs(keyid);
			return idkey;
		}

		/// <summary>
		/// Restores raw sequences UIDs.
		/// </summary>
		private static void RestoreNodeNames<U>(Tree<U> tree, Dictionary<string, string> idkey)
		{
			if (idkey.ContainsKey(tree.Name))
				tree.Name = idkey[tree.Name];
			foreach (Tree<U> t in tree.Children)
				RestoreNodeNames(t, idkey);
		}


		/// <summary>
		/// Parses state frequencies, rate category frequencies and site category assignments from DNAML output.
		/// </summary>
		public static Tuple<List<double>, List<double>, List<int>> ParseDNAMLOutput(string output)
		{
			List<double> nucleotideFrequencies = new List<double>();
			List<double> rateCategoryFrequencies = new List<double>();
			List<int> rateCategories = new List<int>();

			string[] lines = output.Split('\n');
			for (int i = 0; i < lines.Length; i++)
			{
				//State frequencies.
				if(lines[i].Contains("State"))
				{
					// The state block starts two lines after its header and runs until a blank
					// line; the second field of each row goes to nucleotide frequencies and the
					// third to rate frequencies.
					i = i + 2;
					// The loop has no bounds check, so the output must contain a terminating empty
					// line.
					while(lines[i] != "")
					{
						string[] words = lines[i].Split(' ');
						int j = 0;
						for (int k = 0; k < words.Length; k++)
						{
							if (words[k] != "")
							{
								if (j == 1)
								{
									nucleotideFrequencies.Add(double.Parse(words[k], CultureInfo.InvariantCulture));
								}
								else if (j == 2)
								{
									rateCategoryFrequencies.Add(double.Parse(words[k], CultureInfo.InvariantCulture));
								}
								j++;
							}
						}
						i++;
					}
				}
				//Site category assignments.
				else if (lines[i].Contains("Combination"))
				{
					i = i + 2;
					while (lines[i] != "")
					{
						for (int k = 0; k < lines[i].Length; k++)
						{
							if(lines[i][k] != ' ')
								rateCategories.Add(int.Parse(lines[i][k].ToString()) - 1);
						}
						i++;
					}
				}
			}
			return new Tuple<List<double>, List<double>, List<int>>(nucleotideFrequencies, rateCategoryFrequencies, rateCategories);
		}//fim ParseDNAMLOutput

		/// <summary>
		/// Generates a PHYLIP format string of a given PolymerAlignment object.
		/// </summary>
        public static string WritePhylip<U, T>(PolymerAlignment<U, T> pa) where U : MonomerEncoder<T>, new()
        {

			StringBuilder output = new StringBuilder();
			int length = pa.Length;
			int nameLength = 0;
			if(pa.Reference != null)
			{
				// The sequence count includes the reference row when one is present.
				output.Append((pa.Count + 1).ToString() + " " + length + "\r\n");
				nameLength = pa.Reference.UID.Length;
				// Names are cut or padded to PHYLIP's fixed 10-column name field.
				output.Append(pa.Reference.UID.Substring(0, Math.Min(10, nameLength)));
				for (int i = 0; i < 10 - nameLength; i++)
					output.Append(" ");
				string s = pa.AlignedReferenceAsString();
				if (s.Length != length)
					throw new Exception("aligned sequences are not of equal length");
				output.Append(s + "\r\n");
			}
			else
				output.Append(pa.Count.ToString() + " " + length + "\r\n");

			foreach (Polymer<U,T> p in pa)
			{
				nameLength = p.UID.Length;
	            output.Append(p.UID.Substring(0, Math.Min(10, nameLength)));
				for (int i = 0; i < 10 - nameLength; i++)
					output.Append(" ");
				string s = pa.AlignedMemberAsString(p.UID);
				if (s.Length != length)
					throw new Exception("aligned sequences are not of equal length");
				output.Append(s + "\r\n");
			}
			return output.ToString();
        }
    }
}
