/*
 * Wraps a native phylogenetic tree handle and keeps the managed copies of its latest Newick
 * string, likelihood and ancestor sequences in step with each native call. Sequences enter one at
 * a time through Add, which records the previous tree so RemoveLast can undo one step. They can
 * also enter in bulk between BeginAddEntry and EndAddEnry, followed by one MakeTree call. Every
 * stored Newick string has its carriage returns and line feeds removed. A static helper runs the
 * native dnaml routine on a short-lived handle and returns its tree text.
 */
using Bio.Extensions;
using Bio.IO.FastA;
using CommandLine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using TBK.Output;
using Troschuetz.Random;

namespace CalriVan
{
	public class GeneTree: IDisposable
	{
		#region private members
		/// <summary>
		/// Native tree handle used by every instance call; set to zero once Dispose has run.
		/// </summary>
		private IntPtr _nativeTree;
		/// <summary>
		/// Rollback point for RemoveLast, paired with lastLike; null means there is no single
		/// addition to undo.
		/// </summary>
		private string lastNewick;
		private double lastLike;
		private bool disposed;
		/// <summary>
		/// Read from native only once, on the first setHypotheticalSequence call, then cached for
		/// the object's lifetime.
		/// </summary>
		private bool? hypstate;
		#endregion

		#region public members
		public string Weights { get; }
		public string Categories { get; }
		public double[] SiteRates { get; }
		public string NewickTree { get; private set; }
		public double Likelihood { get; private set; }
		public string AncestorSequences { get; private set; }

		/// <summary>
		/// Queried from the native tree on every read, so it reflects insertGap and degap at once.
		/// </summary>
		public int AlignmentLength => NativeMethods.get_numsites(_nativeTree);

		/// <summary>
		/// Runs on its own handle, created with capacity 4 and no option string, so no instance
		/// state is involved.
		/// </summary>
		public static string run_dnaml(TreeOptions tos)
        {
			if (tos.Alignment==null)
            {
				throw new Exception("Error: no alignmnet data provided.");
            }

			var treeptr=NativeMethods.NewGeneTree1(4, null);
			// Output buffer sized from the alignment, e.g. 1,000 characters gives 10,100; str
			// carries the user tree in and the result out, and its Capacity tells native how much
			// it may write.
			int maxsize = tos.Alignment.Length * 10 + 100;
			var str = new StringBuilder(maxsize);
			if (tos.UserTree!=null)
            {
				str.Append(tos.UserTree);
            }
			var ret = NativeMethods.run_dnaml2(
				treeptr,
				tos.Flags,
				tos.Weights,
				tos.Category,
				tos.Alignment,
				str, 
				str.Capacity);
			// Deleted before ret is checked so the handle is freed on failure as well.
			NativeMethods.DeleteGeneTree(treeptr);
			if (ret!=0)
            {
				throw new Exception("error encountered running native dnamal");
            }
			var treestr = str.ToString();
			treestr = treestr.Replace("\r", string.Empty);
			treestr = treestr.Replace("\n", string.Empty);
			return treestr;
        }

		int RunOptionsAndReturnExitCode(TreeOptions options)
        {
			return 0;
        }

		static void HandleParseError(IEnumerable<Error> errs)
        {
			foreach (var err in errs)
            {
				Console.WriteLine(err);
            }
        }


		/// <summary>
		/// Each of weights, categories and siteRates is stored and sent to native only when given;
		/// otherwise its property stays null.
		/// </summary>
		public GeneTree(int capacity, string option, string weights = null, string categories = null, double[] siteRates = null)
		{
			_nativeTree = NativeMethods.NewGeneTree1(capacity, option);
			if (weights != null)
			{
				Weights = weights;
				NativeMethods.setWeight(_nativeTree, weights);
			}
			if (categories != null)
			{
				Categories = categories;
				NativeMethods.setCategory(_nativeTree, categories);
			}
			if (siteRates != null)
			{
				SiteRates = siteRates;
				NativeMethods.setSiteRates(_nativeTree, siteRates, siteRates.Length);
			}
		}

		/// <summary>
		/// The FASTA text is read as ASCII and the entry count becomes the native capacity;
		/// per-entry trees from AddEntry are discarded and the tree is built once by MakeTree. The
		/// Weights, Categories and SiteRates properties are not set here.
		/// </summary>
		public GeneTree(string alignmentFasta, TreeOptions options)
		{
			var parser = new FastAParser();
			var stream = new MemoryStream(Encoding.ASCII.GetBytes(alignmentFasta));
			var seqlist = parser.Parse(stream).ToList();
			var entries = seqlist.Select(item => new FastaSequence() { Id = item.ID, Sequence = item.ConvertToString() }).ToList();
			_nativeTree = NativeMethods.NewGeneTree1(entries.Count, options.Flags);

			NativeMethods.BeginAddEntry(_nativeTree);
			double like;
			IntPtr newick;
			foreach (var entry in entries)
			{
				NativeMethods.AddEntry(_nativeTree, entry.Id, entry.Sequence, out newick, out like);
			}
			NativeMethods.EndAddEnry(_nativeTree);
			if (options.Weights!=null)
            {
				NativeMethods.setWeight(_nativeTree, options.Weights);
            }
			if(options.Category!=null)
            {
				NativeMethods.setCategory(_nativeTree, options.Category);
            }
			if (options.SiteRates!=null)
            {
				NativeMethods.setSiteRates(_nativeTree, options.SiteRates, options.SiteRates.Length);
            }
			if (options.UserTree!=null)
            {
				NativeMethods.setUserTree(_nativeTree, options.UserTree);
            }
			var ok = NativeMethods.MakeTree(_nativeTree, out newick, out like);
			if (!ok)
			{
				throw new Exception("error in MakeTree");
			}
			NewickTree = Marshal.PtrToStringAnsi(newick);
			if (NewickTree!=null && NewickTree.Length > 0)
            {
				NewickTree = NewickTree.Replace("\r", string.Empty);
				NewickTree = NewickTree.Replace("\n", string.Empty);
			}
			Likelihood = like;
			setHypotheticalSequence();
			// With no rollback point, RemoveLast throws until a single Add succeeds.
			lastNewick = null;
			lastLike = 0;
		}

		//copy constructor
		public GeneTree(GeneTree src)
		{
			// Managed fields are copied, with SiteRates sharing the same array; the native state
			// is duplicated through CloneGeneTree.
			lastNewick = src.lastNewick;
			lastLike = src.lastLike;
			disposed = src.disposed;
			hypstate = src.hypstate;
			Weights = src.Weights;
			Categories = src.Categories;
			SiteRates = src.SiteRates;
			NewickTree = src.NewickTree;
			Likelihood = src.Likelihood;
			AncestorSequences = src.AncestorSequences;
			_nativeTree = NativeMethods.CloneGeneTree(src._nativeTree);
		}

		~GeneTree()
		{
			Dispose(disposing:false);
		}

		/// <summary>
		/// Resets AncestorSequences to null and refills it only when native reports that
		/// hypothetical sequences exist; a failed fetch then throws.
		/// </summary>
		void setHypotheticalSequence()
		{
			if (hypstate==null)
			{
				hypstate = NativeMethods.get_hypstate(_nativeTree);
			}
			AncestorSequences = null;
			if (hypstate==true)
			{
				var pseq = IntPtr.Zero;
				if (NativeMethods.get_hypseq(_nativeTree, out pseq))
				{
					AncestorSequences = Marshal.PtrToStringAnsi(pseq);
				}
                else
                {
					throw new Exception("Unknow error in getting ancestor sequence.");
                }
				
			}
		}


		/// <summary>
		/// On failure returns false with tree, likelihood and rollback point unchanged.
		/// </summary>
		public bool Add(string name, string seq)
		{
			double like;
			IntPtr newick;
			var ok=NativeMethods.AddEntry(_nativeTree, name, seq, out newick, out like);
			if (!ok)
			{
				return ok;
			}
			// The current tree becomes the rollback point before it is overwritten.
			lastNewick = NewickTree;
			lastLike = Likelihood;
			NewickTree = Marshal.PtrToStringAnsi(newick);
			if (NewickTree != null && NewickTree.Length > 0)
			{
				NewickTree = NewickTree.Replace("\r", string.Empty);
				NewickTree = NewickTree.Replace("\n", string.Empty);
			}
			
			Likelihood = like;
			setHypotheticalSequence();
			return ok;
		}

		/// <summary>
		/// Returns false if MakeTree fails, leaving all properties as they were.
		/// </summary>
		public bool AddRange(IList<FastaSequence> seqlist)
		{
			NativeMethods.BeginAddEntry(_nativeTree);
			double like;
			IntPtr newick;
			for(int i = 0; i < seqlist.Count; i++)
            {
				NativeMethods.AddEntry(_nativeTree, seqlist[i].Id, seqlist[i].Sequence, out newick, out like);
			}
			NativeMethods.EndAddEnry(_nativeTree);
			var ok = NativeMethods.MakeTree(_nativeTree, out newick, out like);
			if (!ok)
			{
				return ok;
			}
			// A one-item range saves the rollback point as Add does; a bulk add of more than one
			// sequence clears it below.
			if (seqlist.Count == 1)
			{
				lastNewick = NewickTree;
				lastLike = Likelihood;
			}
			NewickTree = Marshal.PtrToStringAnsi(newick);
			if (NewickTree != null && NewickTree.Length > 0)
			{
				NewickTree = NewickTree.Replace("\r", string.Empty);
				NewickTree = NewickTree.Replace("\n", string.Empty);
			}

			Likelihood = like;
			setHypotheticalSequence();
			// An empty list hits neither branch, so an earlier rollback point survives.
			if (seqlist.Count > 1)
			{
				lastNewick = null;
				lastLike = 0;
			}
			return ok;
		}

		public int insertGap(int startPos, int gapLength = 1)
		{
			return NativeMethods.insert_gaps(_nativeTree, startPos, gapLength);
		}

		public int degap()
        {
			return NativeMethods.degap(_nativeTree);
		}

		/// <summary>
		/// The native string is copied into a managed one, then freed; returns null when native
		/// reports no sequence at that index.
		/// </summary>
		public string getSeq(int index)
		{
			var cstr = IntPtr.Zero;
			if (NativeMethods.get_seq(_nativeTree, out cstr, index))
			{
				var str = Marshal.PtrToStringAnsi(cstr);
				NativeMethods.free_seq(cstr);
				return str;
			}
			return null;
		}

		public int getNumSeq()
        {
			return NativeMethods.get_numseq(_nativeTree);
        }

		/// <summary>
		/// Updates tree, likelihood and ancestors like Add but leaves the rollback point alone, so
		/// a later RemoveLast restores the tree saved before the last Add.
		/// </summary>
		public void refine()
		{
			double like;
			IntPtr newick;
			NativeMethods.Refine(_nativeTree, out newick, out like);
			NewickTree = Marshal.PtrToStringAnsi(newick);
			if (NewickTree != null && NewickTree.Length > 0)
			{
				NewickTree = NewickTree.Replace("\r", string.Empty);
				NewickTree = NewickTree.Replace("\n", string.Empty);
			}

			Likelihood = like;
			setHypotheticalSequence();
		}

		public void SaveTreeToFile(string filename)
		{
			File.WriteAllText(filename, NewickTree);
		}

		/// <summary>
		/// Gives one level of undo: managed state is restored and the rollback point cleared before
		/// native removes the entry, and native decides the return value.
		/// </summary>
		public bool RemoveLast()
		{
			if (!string.IsNullOrEmpty(lastNewick))
			{
				NewickTree = lastNewick;
				Likelihood = lastLike;
				lastNewick = null;
				lastLike = 0;
				return NativeMethods.RemoveLast(_nativeTree);
			}
			else
			{
				throw new Exception("Erorr: cannot remove last addition, possibly due to range insert.");
			}
		}
		#endregion

		#region dispose pattern
		public void Dispose()
		{
			Dispose(disposing:true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// The native tree is deleted whatever disposing is; the disposed flag makes repeat calls
		/// and the finalizer harmless after the first.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				NativeMethods.DeleteGeneTree(_nativeTree);
				_nativeTree = IntPtr.Zero;
				disposed = true;
			}
		}
		#endregion


	}
}
