/*
 * Renders polymers as text in FASTQ, FASTA and NPMF layouts, building each result with a
 * StringBuilder and returning an empty string for null input. FASTA and NPMF output follow an
 * alignment's Map: a non-negative entry at a column is an index into that member's sequence, and a
 * negative entry is a gap. NPMF numbers are formatted with the invariant culture, so the decimal
 * separator is always a period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

namespace CalriVan
{
	public static class Writer
	{
		/// <summary>
		/// Writes four lines per polymer. Each quality value becomes the character q -
		/// qScoreOffset, so with the default -33 a score of 30 becomes '?' (code 63).
		/// </summary>
		public static string WriteFastq<U, T>(PolymerCollection<U, T> pc, double qScoreOffset = -33) where U : MonomerEncoder<T>, new()
		{
			if (pc == null)
			{
				return "";
			}
			var sb = new StringBuilder();
			foreach (var p in pc)
			{
				sb.AppendLine('@' + p.UID);
				sb.AppendLine(p.Encoder.ToString(p.Seq));

				sb.AppendLine('+' + p.UID);
				// loop and write quality scores
				if (p.Qual != null)
				{
					// Write the defined quality set
					foreach (var q in p.Qual)
					{
						sb.Append((char)((q - qScoreOffset)));
					}
					sb.AppendLine();
				}
				else
				{
					// write a place holder (!)
					for (int i = 0; i < p.Seq.Length; ++i)
					{
						// '!' is code 33, the character a score of 0 gets under the default
						// offset.
						sb.Append('!');
					}
					sb.AppendLine();
				}
			}
			return sb.ToString();
		}

		public static string WriteFasta<U, T>(PolymerAlignment<U, T> pa, bool sort_start = true) where U : MonomerEncoder<T>, new()
		{
			var pmfe = new PMFEnc();
			// write a PolymerAlignment to the fasta format;
			if (pa == null)
			{
				return "";
			}
			var sb = new StringBuilder();
			char[] chars;
			List<string> uids = pa.GetUIDs();
			// Orders members by the first column where their map holds a residue; a member with
			// none counts as column 0. List.Sort is not stable, so members with equal starts may
			// swap.
			if (sort_start)
			{
				var uid_poly_start = new List<Tuple<string, int>>();
				foreach (var u in uids)
				{
					var map = pa.Map[u];
					int first_non_negative = 0;
					for (int i = 0; i < map.Length; ++i)
					{
						if (map[i] >= 0)
						{
							first_non_negative = i;
							break;
						}
					}
					uid_poly_start.Add(Tuple.Create(u, first_non_negative));
				}
				uid_poly_start.Sort((x, y) => { return x.Item2.CompareTo(y.Item2); });
				uids = uid_poly_start.Select(x => { return x.Item1; }).ToList();
			}
			foreach (var u in uids)
			{
				var p = pa[u];
				sb.AppendLine('>' + p.UID);
				chars = p.SeqAsChars();
				for (int npos = 0; npos < pa.Length; npos++)
				{
					if (pa.Map[p.UID][npos] >= 0)
					{
						sb.Append(chars[pa.Map[p.UID][npos]]);
					}
					else
					{
						sb.Append('-');
					}
				}
				sb.AppendLine();
			}
			// The reference row is decoded with PMFEnc whatever U is, and is laid out by the map
			// stored under "reference".
			if (pa.Reference != null)
			{
				sb.AppendLine('>' + pa.Reference.UID);
				chars = pmfe.ToChars(pa.Reference.Seq);
				for (int npos = 0; npos < pa.Length; npos++)
				{
					if (pa.Map["reference"][npos] >= 0)
					{
						sb.Append(chars[pa.Map["reference"][npos]]);
					}
					else
					{
						sb.Append('-');
					}
				}
				sb.AppendLine();
			}

			return sb.ToString();
		}

		public static string WriteNPMF(Polymer<PMFEnc, double[]> p, int[] map)
		{
			if (p == null)
			{
				return "";
			}
			// Columns whose indicator is GapType.None read p.Seq[map[j]]. Any other column is
			// written as a certain gap: 0 for each nucleotide, 1 on the gap row and error 0. types
			// must be as long as map, since the error loop indexes both by j.
			GapType[] types = Maps.NativeToIndicator(map);
			var sb = new StringBuilder();
			sb.Append(p.UID);
			for (int i = 0; i < map.Length; ++i)
			{
				sb.Append('\t' + (i + 1).ToString());
			}
			sb.AppendLine();
			for (int i = 0; i < 4; ++i)
			{
				sb.Append(SymbolSets.ValidSymbols(MonomerType.PureNucleotide)[i]);
				for (int j = 0; j < types.Length; ++j)
				{
					if (types[j] == GapType.None)
					{
						sb.Append('\t' + p.Seq[map[j]][i].ToString(CultureInfo.InvariantCulture));
					}
					else
					{
						sb.Append("\t0");
					}
				}
				sb.AppendLine();
			}
			sb.Append('-');
			for (int j = 0; j < types.Length; ++j)
			{
				if (types[j] == GapType.None)
				{
					sb.Append('\t' + p.Seq[map[j]][4].ToString(CultureInfo.InvariantCulture));
				}
				else
				{
					sb.Append("\t1");
				}
			}
			sb.AppendLine();

			sb.Append("Error");
			// calculate the sequencing error rate, 1 - sum(pmf^2) for every non-gap indicator
			for (int j = 0; j < map.Length; ++j)
			{
				// E.g. a PMF of {0.9, 0.1, 0, 0, 0} gives 1 - (0.81 + 0.01) = 0.18.
				double err = 0f;
				if (types[j] == GapType.None)
				{
					for (int i = 0; i < 5; ++i)
					{
						err -= p.Seq[map[j]][i] * p.Seq[map[j]][i];
					}
					err += 1;
				}
				else
				{
					err = 0f;
				}
				sb.Append('\t' + err.ToString(CultureInfo.InvariantCulture));
			}
			sb.AppendLine();
			return sb.ToString();
		}

		public static string WriteNPMF(PolymerAlignment<PMFEnc, double[]> pa)
		{
			// write an NPMF collection of multiple aligned sequences from a PolymerAlignment
			// into an NPMF string
			if (pa == null)
			{
				return "";
			}
			var sb = new StringBuilder();
			foreach (var p in pa)
			{
				// Each member is written with its own map row; the reference follows, rendered by
				// Polymer.ToNPMF.
				sb.Append(WriteNPMF(p, pa.Map[p.UID]));
			}
			// write the reference if necessary
			sb.Append(Polymer<PMFEnc, double[]>.ToNPMF(pa.Reference));
			return sb.ToString();
		}
	}
}
