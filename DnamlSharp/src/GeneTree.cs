/*
 * Builds and updates a phylogenetic tree through a native library held as one unmanaged handle,
 * and exposes the result as a Newick string, a likelihood and optional ancestor sequences.
 * Sequences come in as FASTA text or name/sequence pairs. After each call that produces a tree,
 * the Newick text is stripped of CR/LF, the likelihood is stored, and the ancestor sequences are
 * read again. Add keeps the previous tree and likelihood so RemoveLast can undo exactly one step.
 * Dispose or the finalizer releases the handle once.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using Bio.IO.FastA;
using Bio.Extensions;
using Bio;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;
using CalriVan;


namespace DnamlSharp
{
	public class GeneTree:IDisposable
	{
		/// <summary>
		/// Created by each constructor, passed to every native call, and set to zero after Dispose
		/// deletes it.
		/// </summary>
		IntPtr _nativeTree;
		/// <summary>
		/// Null until the first setHypotheticalSequence call, which reads it from native code;
		/// later calls reuse the cached value.
		/// </summary>
		private bool? hypstate;
		public string Weights{get;}
		public string Categories{get;}
		public double[] SiteRates{get;}
		public string NewickTree{get;private set;}
		public double Likelihood{get;private set;}
		public String AncestorSequences{get;private set;}
		public int AlignmentLength{
			get{return NativeMethods.get_numsites(_nativeTree);}
		}
		/// <summary>
		/// Runs once on a temporary native tree made with capacity 4 and a null option. The native
		/// tree is deleted before the return code is checked, so the handle is released even when
		/// the method throws.
		/// </summary>
		public static string run_dnaml(TreeOptions tos)
		{
			if(tos.Alignment==null)throw new Exception("Error: no alignmnet data provided.");
			//prepare native data pointers
			IntPtr nativeTree=NativeMethods.NewGeneTree1(4, null);
			// The same builder carries the optional user tree in and the result out. It is sized
			// at ten characters per unit of Alignment.Length plus 100; for example, a length of
			// 500 gives 5100.
			StringBuilder newickTreeResult = new StringBuilder(tos.Alignment.Length*10+100);
			if(tos.UserTree!=null)
			{
				newickTreeResult.Append(tos.UserTree);
			}
			int retVal=NativeMethods.run_dnaml2(nativeTree,tos.Flags,tos.Weights,tos.Category,tos.Alignment,newickTreeResult,newickTreeResult.Capacity);
			NativeMethods.DeleteGeneTree(nativeTree);

			if(retVal!=0)throw new Exception("error encountered running native dnamal");
			// Removes line breaks so the Newick result is a single line.
			return newickTreeResult.ToString().Replace("\r",String.Empty).Replace("\n",String.Empty);
		}

		private int RunOptionsAndReturnExitCode(TreeOptions options)
		{
			return 0;
		}

		static void HandleParseError(IEnumerable<CommandLine.Error> errs)
		{
			foreach(var e in errs)
			{
				Console.WriteLine(e);
			}

		}

		/// <summary>
		/// Builds an empty native tree. Each optional setting is stored in its property and sent to
		/// native code only when it is not null.
		/// </summary>
		public GeneTree(int capacity, string option, string weights=null, string categories=null, double[] siteRates=null)
		{
			_nativeTree=NativeMethods.NewGeneTree1(capacity, option);
			if(weights!=null){
				Weights=weights;
				NativeMethods.setWeight(_nativeTree, weights);
			}
			if(categories!=null){
				Categories=categories;
				NativeMethods.setCategory(_nativeTree, categories);
			}
			if(siteRates!=null){
				SiteRates=siteRates;
				NativeMethods.setSiteRates(_nativeTree, siteRates, siteRates.Length);
			}
		}

		/// <summary>
		/// Parses the FASTA text as ASCII and adds every entry inside one Begin/End batch. The tree
		/// is built once by MakeTree, after weights, categories, site rates and the user tree are
		/// applied. The Weights, Categories and SiteRates properties are not filled on this path.
		/// </summary>
		public GeneTree(string alignmentFasta, TreeOptions options)
		{
			FastAParser parser = new FastAParser();

			Stream ms=new System.IO.MemoryStream(System.Text.Encoding.ASCII.GetBytes(alignmentFasta));
			var sequences=parser.Parse(ms).ToList<ISequence>();
			var entries=sequences.Select(item=> {return new FastaSequence()
			{
				Id = item.ID,
				Sequence = item.ConvertToString()
			};}).ToList<FastaSequence>();



			_nativeTree=NativeMethods.NewGeneTree1(entries.Count, options.Flags);
			NativeMethods.BeginAddEntry(_nativeTree);
			double lik;
			IntPtr newTree;
			foreach( FastaSequence v in entries)
			{
				
				// The tree and likelihood returned per entry are discarded; MakeTree produces the
				// final ones.
				NativeMethods.AddEntry(_nativeTree,v.Id,v.Sequence, out newTree,out lik);
			}
			NativeMethods.EndAddEnry(_nativeTree);
			if(options.Weights!=null)
			{
				NativeMethods.setWeight(_nativeTree, options.Weights);
			}
			if(options.Category!=null)
			{
				NativeMethods.setCategory(_nativeTree, options.Category);
			}
			if(options.SiteRates!=null)
			{
				NativeMethods.setSiteRates(_nativeTree, options.SiteRates, options.SiteRates.Length);
			}
			if(options.UserTree!=null)
			{
				NativeMethods.setUserTree(_nativeTree, options.UserTree);
			}
			if(!NativeMethods.MakeTree(_nativeTree, out newTree, out lik)){throw new Exception("error in MakeTree");}
			NewickTree=Marshal.PtrToStringAnsi(newTree);
			if(NewickTree!=null)
			{
				if(NewickTree.Length>0)
				{
					NewickTree = NewickTree.Replace("\r", String.Empty);
					NewickTree = NewickTree.Replace("\n", String.Empty);
				}
			}
			Likelihood=lik;
			setHypotheticalSequence();
			// With no saved step, a RemoveLast right after construction throws.
			lastNewick=null;
			lastLike=0.0;
		}

		/// <summary>
		/// Copies the managed state and clones the native tree, so each instance owns its own
		/// handle. The SiteRates array reference is shared between source and copy.
		/// </summary>
		public GeneTree(GeneTree src)
		{
			lastNewick=src.lastNewick;
			lastLike=src.lastLike;
			disposed=src.disposed;
			hypstate=src.hypstate;
			Weights=src.Weights;
			Categories=src.Categories;
			SiteRates=src.SiteRates;
			NewickTree=src.NewickTree;
			Likelihood=src.Likelihood;
			AncestorSequences=src.AncestorSequences;
			_nativeTree=NativeMethods.CloneGeneTree(src._nativeTree);
		}



		private string lastNewick;
		private double lastLike;
		
		~GeneTree()
		{
			Dispose(false);
		}
		private bool disposed;

		/// <summary>
		/// When the cached flag is true, reads the ancestor string and throws if native code
		/// reports failure; otherwise AncestorSequences stays null.
		/// </summary>
		private void setHypotheticalSequence()
		{
			if(!hypstate.HasValue)
			{
				hypstate=NativeMethods.get_hypstate(_nativeTree);
			}
			AncestorSequences=null;
			if(hypstate.Value==true)
			{
				IntPtr ancestorSeq=IntPtr.Zero;
				if(NativeMethods.get_hypseq(_nativeTree, out ancestorSeq))
				{
					AncestorSequences=Marshal.PtrToStringAnsi(ancestorSeq);
				}
				else
				{
					throw new Exception("Unknow error in getting ancestor sequence.");
				}
			}
		}
		/// <summary>
		/// Adds one sequence, and native code returns the updated tree. On failure it returns false
		/// before any managed state changes. On success the prior tree and likelihood are saved for
		/// RemoveLast.
		/// </summary>
		public bool Add(string name, string seq)
		{
			double lik;
			IntPtr newTree;
			bool result=NativeMethods.AddEntry(_nativeTree, name, seq, out newTree, out lik);
			if(result==false)return false;
			lastNewick=NewickTree;
			lastLike=Likelihood;
			NewickTree=Marshal.PtrToStringAnsi(newTree);
			if(NewickTree!=null)
			{
				if(NewickTree.Length>0)
				{
					NewickTree = NewickTree.Replace("\r", String.Empty);
					NewickTree = NewickTree.Replace("\n", String.Empty);
				}
			}

			Likelihood=lik;
			setHypotheticalSequence();
			return true;
		}

		/// <summary>
		/// Adds all sequences in one batch, then rebuilds with MakeTree. If MakeTree fails, it
		/// returns false and the stored tree and likelihood are left as they were.
		/// </summary>
		public bool AddRange(IList<FastaSequence> seqlist)
		{
			NativeMethods.BeginAddEntry(_nativeTree);
			double lik;
			IntPtr newTree;
			for(int i=0;i<seqlist.Count;++i)
			{
				NativeMethods.AddEntry(_nativeTree,seqlist[i].Id,seqlist[i].Sequence, out newTree, out lik);
			}
			NativeMethods.EndAddEnry(_nativeTree);
			bool result=NativeMethods.MakeTree(_nativeTree, out newTree, out lik);
			if(result==false)return false;
			// A batch of one sequence is a single step that RemoveLast can undo, as with Add.
			if(seqlist.Count==1){
				lastNewick=NewickTree;
				lastLike=Likelihood;
			}
			NewickTree=Marshal.PtrToStringAnsi(newTree);
			if(NewickTree!=null)
			{
				if(NewickTree.Length>0)
				{
					NewickTree = NewickTree.Replace("\r", String.Empty);
					NewickTree = NewickTree.Replace("\n", String.Empty);
				}
			}

			Likelihood=lik;
			setHypotheticalSequence();
			// After a multi-sequence batch the undo state is cleared, so RemoveLast throws.
			if(seqlist.Count>1){
				lastNewick=null;
				lastLike=0.0;
			}
			return true;
		}
		public int insertGap(int startPos, int gapLength = 1)
		{
			return NativeMethods.insert_gaps(_nativeTree,startPos, gapLength);
		}

		public int degap()
		{
			return NativeMethods.degap(_nativeTree);
		}
		
		
		/// <summary>
		/// Returns null when native code reports failure. The text is copied into a managed string
		/// before the native buffer is freed, so the result stays valid.
		/// </summary>
		public string getSeq(int index)
		{
			IntPtr str_ptr=IntPtr.Zero;
			if(!NativeMethods.get_seq(_nativeTree, out str_ptr, index)) return null;
			string strResult=Marshal.PtrToStringAnsi(str_ptr);
			NativeMethods.free_seq(str_ptr);
			return strResult;
		}
		public int getNumSeq()
		{
			return NativeMethods.get_numseq(_nativeTree);
		}

		/// <summary>
		/// Replaces the tree and likelihood with the native outputs and reads the ancestor
		/// sequences again.
		/// </summary>
		public void refine()
		{
			double lik;
			IntPtr newTree;
			NativeMethods.Refine(_nativeTree, out newTree, out lik);
			NewickTree=Marshal.PtrToStringAnsi(newTree);
			if(NewickTree!=null)
			{
				if(NewickTree.Length>0)
				{
					NewickTree = NewickTree.Replace("\r", String.Empty);
					NewickTree = NewickTree.Replace("\n", String.Empty);
				}
			}
			Likelihood=lik;
			setHypotheticalSequence();
		}

		public void SaveTreeToFile(string filename)
		{
			File.WriteAllText(filename,NewickTree);
		}

		/// <summary>
		/// Restores the saved managed tree and likelihood first, then asks native code to drop its
		/// last entry and returns that result. Throws when nothing is saved: after construction, a
		/// multi-sequence batch, a previous RemoveLast, or an empty saved tree.
		/// </summary>
		public bool RemoveLast()
		{
			if(!String.IsNullOrEmpty(lastNewick))
			{
				NewickTree=lastNewick;
				Likelihood=lastLike;
				lastNewick=null;
				lastLike=0.0;
				return NativeMethods.RemoveLast(_nativeTree);
			}else
			{
				throw new Exception("Erorr: cannot remove last addition, possibly due to range insert.");
			}

		}
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		/// <summary>
		/// The disposed flag makes the native delete happen at most once, whether it comes from
		/// Dispose or the finalizer.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if(!disposed)
			{
				NativeMethods.DeleteGeneTree(_nativeTree);
				_nativeTree=IntPtr.Zero;
				disposed=true;
			}
		}
	}
}
