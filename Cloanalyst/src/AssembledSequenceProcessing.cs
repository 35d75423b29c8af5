/*
 * Deletes or gathers per-locus output files for the samples listed in a manifest. Each routine
 * asks the user for a tab-separated manifest through a Win32 open dialog. It reads the "samfile"
 * column and derives each sample's folder name, which sits beside the manifest. It then visits
 * that folder's IGH, IGK and IGL subfolders. CleanAssemblyFolders deletes FASTA, NPMF and text
 * files there, while CollectAllReferences merges each locus's reference FASTA into one file per
 * locus. Both return without doing anything if the dialog is cancelled or the manifest has no
 * "samfile" column.
 */
using System.Collections.Generic;
using System.IO;
using CalriVan;

namespace Cloanalyst
{
    /// <summary>
    /// Utility class that is designed to work on the output of IgBlast.exe - Specific for AIRR SEQ paper
    /// </summary>
    public static class AssembledSequenceProcessing
    {
        /// <summary>
        /// season cleaning - deleting output FASTA, NPMF, and parameter .txt files
        /// </summary>
        public static void CleanAssemblyFolders()
        {
            Microsoft.Win32.OpenFileDialog opfd = new Microsoft.Win32.OpenFileDialog();
            opfd.Title = "Open manifest file.";
            opfd.Filter = "text files|*.txt|all files|*.*";
            // ShowDialog reports false on cancel, and the method then stops before touching any
            // folder.
            if (!(bool)opfd.ShowDialog())
            {
                return;
            }
            DirectoryInfo dirin = Directory.GetParent(opfd.FileName);
            TBKMath.StringTable manifest = TBKMath.StringTable.ReadFromFile(opfd.FileName, '\t');
            if (!manifest.ContainsColumn("samfile")) return;
            foreach (var sampleName in manifest["samfile"])
            {
                // Drops the last four characters of the entry, so "S1.sam" becomes the folder name
                // "S1"; an entry shorter than four characters makes Substring throw.
                string baseName = sampleName.Substring(0, sampleName.Length - 4);
                if (Directory.Exists(
                    dirin.FullName + "\\" + baseName))
                {
                    // Samples or loci whose folder is absent are skipped silently, so a manifest
                    // may list samples that were never assembled.
                    foreach (string loci in new string[] { "IGH", "IGK", "IGL" })
                    {
                        if (Directory.Exists(
                            dirin.FullName + "\\" + baseName + "\\" + loci))
                        {
                            // This changes the current directory for the whole process, and it
                            // stays at the last locus folder visited after the method returns.
                            Directory.SetCurrentDirectory(
                                dirin.FullName + "\\" + baseName + "\\" + loci);
                            // delete all fasta files
                            foreach (string fastafile in Directory.GetFiles(
                                dirin.FullName + "\\" + baseName + "\\" + loci, "*.fasta"))
                            {
                                File.Delete(fastafile);
                            }
                            foreach (string npmffile in Directory.GetFiles(
                                dirin.FullName + "\\" + baseName + "\\" + loci, "*.npmf"))
                            {
                                File.Delete(npmffile);
                            }
                            // Every .txt file in the locus folder is removed, not just parameter
                            // files, so any notes kept there are lost too.
                            foreach (string textfile in Directory.GetFiles(
                                dirin.FullName + "\\" + baseName + "\\" + loci, "*.txt"))
                            {
                                File.Delete(textfile);
                            }
                        }


                    }
                }
            }
               
        }
        /// <summary>
        /// Gather all the reference sequences into a single FASTA file
        /// </summary>
        public static void CollectAllReferences()
        {
            Microsoft.Win32.OpenFileDialog opfd = new Microsoft.Win32.OpenFileDialog();
            opfd.Title = "Open manifest file.";
            opfd.Filter = "text files|*.txt|all files|*.*";
            if (!(bool)opfd.ShowDialog())
            {
                return;
            }
            DirectoryInfo dirin = Directory.GetParent(opfd.FileName);
            TBKMath.StringTable manifest = TBKMath.StringTable.ReadFromFile(opfd.FileName, '\t');
            if (!manifest.ContainsColumn("samfile")) return;
            // One collection per locus is created up front and named after the locus; that name
            // becomes the output file name, and every locus exists in the dictionary even if no
            // sample contributes to it.
            Dictionary<string, PolymerCollection<DegNucEnc, byte>> aggregate = new Dictionary<string, PolymerCollection<DegNucEnc, byte>>();
            foreach (string loci in new string[] { "IGH", "IGK", "IGL" })
            {
                aggregate.Add(loci, new PolymerCollection<DegNucEnc, byte>());
                aggregate[loci].Name = loci;
            }

            foreach (var sampleName in manifest["samfile"])
            {
                string baseName = sampleName.Substring(0, sampleName.Length - 4);
                if (Directory.Exists(
                    dirin.FullName + "\\" + baseName))
                {
                    foreach (string loci in new string[] {"IGH", "IGK", "IGL" })
                    {
                        if (Directory.Exists(
                            dirin.FullName + "\\" + baseName + "\\" + loci))
                        {
                            // Only files ending in "-Refs.fasta" are read, and only the first
                            // match is used when a folder holds several.
                            string[] files = Directory.GetFiles(
                                dirin.FullName + "\\" + baseName + "\\" + loci, "*-Refs.fasta");
                            if (files.Length != 0)
                            foreach (Polymer<DegNucEnc, byte> polymer in
                                new PolymerCollection<DegNucEnc, byte>(File.ReadAllText(files[0]), SequenceFileFormat.FASTA))
                            {
                                // Sequences from all samples are appended in manifest order into
                                // the matching locus collection.
                                aggregate[loci].AddMember(polymer);
                            }
                        }

                        
                    }
                }
            }
            foreach (string loci in new string[] { "IGH", "IGK", "IGL" })
            {
                // Writes IGH.fasta, IGK.fasta and IGL.fasta beside the manifest, replacing any
                // earlier files; a locus with no reference files still gets an empty file.
                File.WriteAllText(dirin.FullName + "\\" + aggregate[loci].Name + ".fasta", aggregate[loci].ToString(SequenceFileFormat.FASTA));
            }

        }
    }
}
