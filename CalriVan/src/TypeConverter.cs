/*
 * Converts nucleotide data between degenerate byte codes and five-entry probability mass
 * functions. In these PMFs, entries 0 to 3 are the four nucleotides and entry 4 is the gap. A
 * degenerate code is a bit mask in which bit i stands for PMF index i, so 15 means any nucleotide
 * and DegNucEnc.NSymbols means a gap. The single-sequence converters feed the Polymer and
 * PolymerCollection wrappers, which copy names and quality scores across. Gaps at either end of a
 * sequence become uniform PMFs, while interior gaps put all their mass on entry 4.
 */
using System;
using System.Collections.Generic;
using TBKMath;

namespace CalriVan
{
	public static class TypeConverter
	{

		private static double aLittleBit = 0.0001;
		private static double almostOne = 1 - aLittleBit;
		private static PureNucEnc pne = new PureNucEnc();
		/// <summary>
		/// Shared encoder the quality-free ToPMFs uses to expand a degenerate code into a PMF.
		/// </summary>
		private static DegNucEnc dne = new DegNucEnc();
		private static PMFEnc pmfe = new PMFEnc();

		/// <summary>
		/// Reduces a PMF to a degenerate code: modal keeps only the top nucleotide, otherwise
		/// thresholds on sigma choose one, two, three or all four. E.g. {0.9,0.05,0.03,0.02,0}:
		/// 0.9-0.05 = 0.85 &gt; 0.5 gives code 1. For {0.6,0.3,0.05,0.05,0} that test fails, but
		/// 0.6+0.3-0.1 = 0.8 &gt; 0.5 gives 1+2 = 3.
		/// </summary>
		public static byte ToDegNuc(double[] pmf, bool modal = false)
		{
			if (pmf[4] > 0.5)
			{
				return DegNucEnc.NSymbols;
			}
			// All four equal yields 15 even when modal is set; otherwise the sort would pick one
			// nucleotide out of a tie.
			if (pmf[0] == pmf[1] && pmf[1] == pmf[2] && pmf[2] == pmf[3])
			{
				return 15;
			}
			var pmfList = new List<Tuple<byte, double>>();

			// put the PMF in a sorted list...
			for (byte i = 0; i < 4; i++)
			{
				// Each entry is paired with its bit (1, 2, 4 or 8), so adding the bits of the
				// chosen entries builds the code.
				pmfList.Add(new Tuple<byte, double>((byte)Math.Pow(2, i), pmf[i]));
			}
			// Descending by probability, so pmfList[0] is the most likely nucleotide.
			pmfList.Sort((x, y) => y.Item2.CompareTo(x.Item2));
			byte rtnVal = 0;
			// sigma is the non-gap mass, and the thresholds scale with it, so a partly gapped PMF
			// is judged on its nucleotide share.
			double sigma = 1 - pmf[4];

			// if the mode is required, just return the mode nucleotide
			if (modal)
			{
				rtnVal = pmfList[0].Item1;
			}

			// if the difference between the most likely and the second most likely
			// is greater than half of the probability of being non-gap, make it only
			// the one most likely
			else if ((pmfList[0].Item2 - pmfList[1].Item2) > 0.5 * sigma)
			{
				rtnVal = pmfList[0].Item1;
			}
			else if ((pmfList[0].Item2 + pmfList[1].Item2 - 2 * pmfList[2].Item2) > 0.5 * sigma)
			{
				rtnVal = (byte)(pmfList[0].Item1 + pmfList[1].Item1);
			}
			else if (pmfList[3].Item2 > 0.125 * sigma)
			{
				// The least likely nucleotide still holds over an eighth of sigma (e.g. 0.15 of
				// 1), so none is excluded.
				rtnVal = 15;
			}
			else
			{
				rtnVal = (byte)(pmfList[0].Item1 + pmfList[1].Item1 + pmfList[2].Item1);
			}
			return rtnVal;
		}

		public static byte[] ToDegNucs(double[][] pmfs, bool modal = false)
		{
			var rtnArr = new byte[pmfs.Length];
			for (int i = 0; i < pmfs.Length; i++)
			{
				rtnArr[i] = ToDegNuc(pmfs[i], modal);
			}
			return rtnArr;
		}

		public static Polymer<DegNucEnc, byte> ToPolyDegNuc(Polymer<PMFEnc, double[]> ppmf, bool modal = false)
		{
			return new Polymer<DegNucEnc, byte>(ppmf.Name, ToDegNucs(ppmf.Seq, modal), ppmf.Qual);
		}

		/// <summary>
		/// string.Copy throws on a null name, so the source collection must be named. Members are
		/// converted in enumeration order.
		/// </summary>
		public static PolymerCollection<DegNucEnc, byte> ToPolyDegNucCollection(PolymerCollection<PMFEnc, double[]> ppmfc, bool modal = false)
		{
			var rtnVal = new PolymerCollection<DegNucEnc, byte>();
			rtnVal.Name = string.Copy(ppmfc.Name);
			foreach (var p in ppmfc)
			{
				rtnVal.AddMember(ToPolyDegNuc(p, modal));
			}
			return rtnVal;
		}

		/// <summary>
		/// Leading and trailing NSymbols become uniform PMFs with no gap mass; only gaps between
		/// the first and last real nucleotide get gap probability 1. E.g. [N,1,N,2,N] with N =
		/// NSymbols gives uniform at 0 and 4, a pure gap at 2, and dne PMFs at 1 and 3. An all-gap
		/// input is filled by the first loop, and the later loops then do nothing.
		/// </summary>
		public static double[][] ToPMFs(byte[] bytes)
		{
			var rtnVal = new double[bytes.Length][];
			int i;
			for (i = 0; i < bytes.Length; ++i)
			{
				if (bytes[i] != DegNucEnc.NSymbols)
				{
					break;
				}
				rtnVal[i] = new double[] { 0.25, 0.25, 0.25, 0.25, 0.0 };
			}

			int firstNonGapNuc = i;
			// Stopping at firstNonGapNuc keeps the backward scan from revisiting cells the forward
			// scan filled.
			for (i = bytes.Length - 1; i > firstNonGapNuc; --i)
			{
				if (bytes[i] != DegNucEnc.NSymbols)
				{
					break;
				}
				rtnVal[i] = new double[] { 0.25, 0.25, 0.25, 0.25, 0.0 };
			}

			int lastNonGapNuc = i + 1;
			for (i = firstNonGapNuc; i < lastNonGapNuc; ++i)
			{
				if (bytes[i] == DegNucEnc.NSymbols)
				{
					rtnVal[i] = new double[] { 0.0, 0.0, 0.0, 0.0, 1.0 };
				}
				else
				{
					rtnVal[i] = dne.ToPMF(bytes[i]);
				}
			}
			return rtnVal;
		}

		/// <summary>
		/// Turns a Phred quality into an error rate, err = 10^(-q/10). It spreads 1-err evenly over
		/// the code's nucleotides and err over the rest; entry 4 stays 0. E.g. b = 3, q = 20 gives
		/// err = 0.01 and 0.495, 0.495, 0.005, 0.005. A fully degenerate code gives 0.25 each and
		/// ignores q.
		/// </summary>
		public static double[] ToPMF(byte b, byte q)
		{
			if (b > DegNucEnc.NSymbols)
				throw new ArgumentException(b + " is not a valid nucleotide byte code.");

			var err = Math.Pow(10, -q / 10.0);
			var one = 1 - err;
			var rtnVal = new double[5];
			int deg = DegNucEnc.Degeneracy[b];
			if (deg == 4)
			{
				// insert a nucleotide of unknown sequence
				for (byte i = 0; i < 4; ++i)
				{
					rtnVal[i] = 0.25;
				}
			}
			else
			{
				ByteBits bits = new ByteBits(b);
				for (byte i = 0; i < 4; ++i)
				{
					rtnVal[i] = bits[i] ? one / deg : err / (4 - deg);
				}
			}
			return rtnVal;
		}

		/// <summary>
		/// Same end-gap handling as the quality-free overload, but each interior nucleotide goes
		/// through ToPMF with its own quality score. A non-null qual must match bytes in length.
		/// </summary>
		public static double[][] ToPMFs(byte[] bytes, byte[] qual)
		{
			if (qual != null)
			{
				if (bytes.Length != qual.Length)
				{
					throw new ArgumentException("The sequence and quality score arrays are not the same length.");
				}
			}
			var rtnVal = new double[bytes.Length][];
			int i;
			for (i = 0; i < bytes.Length; ++i)
			{
				if (bytes[i] != DegNucEnc.NSymbols)
				{
					break;
				}
				rtnVal[i] = new double[] { 0.25, 0.25, 0.25, 0.25, 0.0 };
			}

			int firstNonGapNuc = i;
			for (i = bytes.Length - 1; i > firstNonGapNuc; --i)
			{
				if (bytes[i] != DegNucEnc.NSymbols)
				{
					break;
				}
				rtnVal[i] = new double[] { 0.25, 0.25, 0.25, 0.25, 0.0 };
			}

			int lastNonGapNuc = i + 1;
			for (i = firstNonGapNuc; i < lastNonGapNuc; ++i)
			{
				if (bytes[i] == DegNucEnc.NSymbols)
				{
					rtnVal[i] = new double[] { 0.0, 0.0, 0.0, 0.0, 1.0 };
				}
				else
				{
					rtnVal[i] = ToPMF(bytes[i], qual[i]);
				}
			}
			return rtnVal;
		}

		/// <summary>
		/// Uses the UID as the new polymer's name. Without quality scores it takes the quality-free
		/// conversion and passes null quality and -33 to the constructor.
		/// </summary>
		public static Polymer<PMFEnc, double[]> ToPolyPMF(Polymer<DegNucEnc, byte> p)
		{
			if (p.Qual != null)
			{
				return new Polymer<PMFEnc, double[]>(p.UID, ToPMFs(p.Seq, p.Qual), p.Qual);
			}
			else
			{
				return new Polymer<PMFEnc, double[]>(p.UID, ToPMFs(p.Seq), null, -33);
			}
		}

		public static Polymer<PMFEnc, double[]> AsPolyPMF(this Polymer<DegNucEnc, byte> p)
		{
			return ToPolyPMF(p);
		}

		public static PolymerCollection<PMFEnc, double[]> ToPolyPMFCollection(PolymerCollection<DegNucEnc, byte> pc)
		{
			var rtnVal = new PolymerCollection<PMFEnc, double[]>();
			rtnVal.Name = string.Copy(pc.Name);
			foreach (var p in pc)
			{
				rtnVal.AddMember(ToPolyPMF(p));
			}
			return rtnVal;
		}

		public static double[][] PuresToPMFs(byte[] iVec)
		{
			var rtnVec = new double[iVec.Length][];
			for (int i = 0; i < iVec.Length; i++)
			{
				rtnVec[i] = pne.ToPMF(iVec[i]);
			}
			return rtnVec;
		}

		/// <summary>
		/// Converts each member and reuses the source alignment's Map. The reference is carried
		/// across unconverted, with its map row read from the key "Reference".
		/// </summary>
		public static PolymerAlignment<PMFEnc, double[]> ToPMFs(this PolymerAlignment<DegNucEnc, byte> alignment)
		{
			var coll = new PolymerCollection<PMFEnc, double[]>();
			var map = new Dictionary<string, int[]>();

			foreach (var poly in alignment)
			{
				coll.AddMember(poly.AsPolyPMF());
			}

			var rtnVal = new PolymerAlignment<PMFEnc, double[]>(coll, alignment.Map);
			rtnVal.SetReference(alignment.Reference, alignment.Map["Reference"]);

			return rtnVal;
		}
	}
}
