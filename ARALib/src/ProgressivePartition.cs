/*
 * Groups sequencing reads into clones from tab-separated summary files. AddSummary reads one file
 * per call and tags each read's name with a set number; MakeAssignments then places reads one at a
 * time, joining the best-scoring compatible clone by Bayeserizer.Z or founding a new one, splits
 * every clone by set and computes each clone's mean Mu; Write renders the clonotype and assignment
 * tables. Compatibility needs equal V gene, J gene and CDR3 length, and each clone's profile is
 * fixed by its founding read, so results depend on read order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using TBKMath;

using CalriVan;

namespace ARALib
{
    /// <summary>
    /// One read: gene names cut at '*', the CDR3 as per-position probability vectors named
    /// "S&lt;n&gt;|&lt;UID&gt;", and Mu derived from the read's V base and substitution counts.
    /// </summary>
    public class CloneSequenceInfo
    {
        public string VGene;
        public string JGene;
        public Polymer<PMFEnc, double[]> CDR3;
        public double Mu;

        /// <summary>
        /// Same V, J and CDR3-length test as Clonotype.AreCompatible; GetPairedZ scores only pairs
        /// that pass it.
        /// </summary>
        public static bool AreConsistent(CloneSequenceInfo csi1, CloneSequenceInfo csi2)
        {
            if (csi1.VGene != csi2.VGene || csi1.JGene != csi2.JGene || csi1.CDR3.Seq.Length != csi2.CDR3.Seq.Length)
                return false;

            return true;
        }
    }

    /// <summary>
    /// represents a set of characteristics that a clone will have
    /// used for clone assignment
    /// </summary>
    public class Clonotype
    {
        public string VGene;
        public string JGene;
        public Polymer<PMFEnc, double[]> CDR3;

        /// <summary>
        /// All three overloads apply the same test; Z is computed only for pairs that pass, since H
        /// walks both profiles position by position.
        /// </summary>
        public static bool AreCompatible(Clonotype c1, Clonotype c2)
        {
            if (c1.VGene != c2.VGene || c1.JGene != c2.JGene || c1.CDR3.Seq.Length != c2.CDR3.Seq.Length)
                return false;

            return true;
        }

        public static bool AreCompatible(Clonotype c, CloneSequenceInfo r)
        {
            if (c.VGene != r.VGene || c.JGene != r.JGene || c.CDR3.Seq.Length != r.CDR3.Seq.Length)
                return false;

            return true;
        }

        public static bool AreCompatible(CloneSequenceInfo c, CloneSequenceInfo r)
        {
            if (c.VGene != r.VGene || c.JGene != r.JGene || c.CDR3.Seq.Length != r.CDR3.Seq.Length)
                return false;

            return true;
        }
    }

    /// <summary>
    /// represents an assignment of an individual sequence/read to a
    /// larger cluster - antibody lineage/clone
    /// </summary>
    public class Clone
    {
        public Clonotype Clonotype;
        public List<CloneSequenceInfo> Members;
        public double MeanMu;

        /// <summary>
        /// The clonotype keeps the founder's genes and a profile smoothed by Posterior with the
        /// founder's Mu; AddMember does not change it.
        /// </summary>
        public Clone(CloneSequenceInfo read)
        {
            this.Clonotype = new Clonotype() { VGene = read.VGene, JGene = read.JGene };
            this.Clonotype.CDR3 = new Polymer<PMFEnc, double[]>(read.CDR3.Name, Bayeserizer.Posterior(read.CDR3.Seq, read.Mu), null, -33);

            Members = new List<CloneSequenceInfo>();
            Members.Add(read);
        }

        public void AddMember(CloneSequenceInfo rInfo)
        {
            this.Members.Add(rInfo);
        }

        public void RemoveMember(CloneSequenceInfo rInfo)
        { }

        /// <summary>
        /// Negative infinity marks an incompatible read; otherwise the log probability of the
        /// read's CDR3 under the clonotype profile with the read's Mu.
        /// </summary>
        public double LogProb(CloneSequenceInfo rInfo)
        {
            if (rInfo.VGene != this.Clonotype.VGene || rInfo.JGene != this.Clonotype.JGene || rInfo.CDR3.Seq.Length != this.Clonotype.CDR3.Seq.Length)
                return double.NegativeInfinity;

            return Bayeserizer.LogProb(rInfo.CDR3.Seq, this.Clonotype.CDR3.Seq, rInfo.Mu);
        }

        public void GetMeanMu()
        {
            GetMeanMu(this);
        }

        /// <summary>
        /// Averages Mu over Members; the constructor adds the founder, so Members starts with one
        /// entry.
        /// </summary>
        public static void GetMeanMu(Clone c)
        {
            c.MeanMu = 0;
            foreach (CloneSequenceInfo info in c.Members)
                c.MeanMu += info.Mu;
            c.MeanMu /= c.Members.Count;
        }
    }

    public class ProgressivePartitioner
    {
        /// <summary>
        /// Keyed by clone ID while placing, then by "&lt;clone&gt;|S&lt;n&gt;" once subdivideClones
        /// has run.
        /// </summary>
        Dictionary<string, Clone> clones;
        /// <summary>
        /// Every read from every AddSummary call, in file order.
        /// </summary>
        List<CloneSequenceInfo> reads;

        /// <summary>
        /// Read count after the latest AddSummary; Count reports the same list live.
        /// </summary>
        public int RawCount;
        public int Count { get { return reads.Count(); } }

        int setCount;
        public string Filename;

        /// <summary>
        /// Scales each read's Mu before it is passed to Z in placeSequence.
        /// </summary>
        public double MuMultiplier = 1.5;

        public ProgressivePartitioner()
        {
            this.clones = new Dictionary<string, Clone>();
            this.reads = new List<CloneSequenceInfo>();
        }

        public string ClonotypeHeader
        {
            get { return "CloneID\tSet\tGene\tJGene\tCDR3\tCDR3Length\tS-Index\t#Members\tMeanMuFreq"; }
        }

        public string CloneAssignmentsHeader
        {
            get { return "ReadID\tCloneID\tSet\tCDR3\tCDR3Length\tCDR3Mismatches\tVMuFreq"; }
        }

        public void AddSummary(string filename)
        {
            // Incremented before reading, so the first file's reads get the tag "S1|"; Filename
            // keeps only the latest file's name without extension.
            setCount++;
            Filename = System.IO.Path.GetFileNameWithoutExtension(filename);
            reads.AddRange(ReadCloneSequenceInfo(filename));
            RawCount = reads.Count();
        }

        private void placeSequence(CloneSequenceInfo read)
        {
            // Starts at negative infinity, so a read with no compatible clone founds a new one;
            // xClone is set whenever the score rises, so it is non-null on the joining path, and
            // ties keep the earlier clone in enumeration order.
            double logProb = double.NegativeInfinity;
            Clone xClone = null;

            foreach (Clone clone in clones.Values)
            {
                if (Clonotype.AreCompatible(clone.Clonotype, read))
                {
                    double z = Bayeserizer.Z(clone.Clonotype.CDR3.Seq, read.CDR3.Seq, MuMultiplier * read.Mu);

                    if (z > logProb)
                    {
                        logProb = z;
                        xClone = clone;
                    }
                }
            }

            // A best z above -1.96 joins that clone; otherwise the read founds a clone whose ID is
            // the current clone count, "0" for the first.
            if (logProb > -1.96)
            {
                xClone.AddMember(read);
            }
            else
            {
                Clone newClone = new Clone(read);
                newClone.Clonotype.CDR3.Name = clones.Count().ToString();
                clones.Add(newClone.Clonotype.CDR3.Name, newClone);
            }
        }

        /// <summary>
        /// Returns lines "name, name, z" for consistent pairs; with a query index the query is
        /// paired with every read including itself, otherwise each unordered pair i &lt; j appears
        /// once.
        /// </summary>
        public string GetPairedZ(int queryIndex = -1)
        {
            string s = string.Empty;

            if (queryIndex > -1)
            {
                for (int i = 0; i < reads.Count; i++)
                {
                    if (CloneSequenceInfo.AreConsistent(reads[queryIndex], reads[i]))
                    {
                        // Combined rate for two reads: with both Mu at 0.03 it is 0.06 - 4 x 0.03
                        // x 0.03 / 3 = 0.0588.
                        double muEff = reads[queryIndex].Mu + reads[i].Mu - 4 * reads[queryIndex].Mu * reads[i].Mu / 3;
                        double z = Bayeserizer.Z(reads[queryIndex].CDR3.Seq, reads[i].CDR3.Seq, muEff);
                        s += reads[queryIndex].CDR3.Name + "\t" + reads[i].CDR3.Name + "\t" + z + "\n";
                    }
                }
            }
            else
            {
                for (int i = 0; i < reads.Count; i++)
                    for (int j = i + 1; j < reads.Count; j++)
                        if (CloneSequenceInfo.AreConsistent(reads[i], reads[j]))
                        {
                            double muEff = reads[i].Mu + reads[j].Mu - 4 * reads[i].Mu * reads[j].Mu / 3;
                            double z = Bayeserizer.Z(reads[i].CDR3.Seq, reads[j].CDR3.Seq, muEff);

                            s += reads[i].CDR3.Name + "\t" + reads[j].CDR3.Name + "\t" + z + "\n";
                        }
            }



            return s;
        }

        /// <summary>
        /// Same placement as placeSequence over a caller's list with the multiplier passed in; a
        /// new clone is appended and named by the list's count.
        /// </summary>
        public static void PlaceSequence(CloneSequenceInfo _read, ref List<Clone> _clones, double muMultiplier)
        {
            double logProb = double.NegativeInfinity;
            Clone xClone = null;

            foreach (Clone clone in _clones)
            {
                if (Clonotype.AreCompatible(clone.Clonotype, _read))
                {
                    double z = Bayeserizer.Z(clone.Clonotype.CDR3.Seq, _read.CDR3.Seq, muMultiplier * _read.Mu);

                    if (z > logProb)
                    {
                        logProb = z;
                        xClone = clone;
                    }
                }
            }

            if (logProb > -1.96)
            {
                xClone.AddMember(_read);
            }
            else
            {
                Clone newClone = new Clone(_read);
                newClone.Clonotype.CDR3.Name = _clones.Count().ToString();
                _clones.Add(newClone);
            }
        }

        /// <summary>
        /// Reads are placed in list order before subdivision, and MeanMu is computed only on the
        /// subdivided clones.
        /// </summary>
        public void MakeAssignments()
        {
            foreach (CloneSequenceInfo read in reads)
            {
                placeSequence(read);
            }

            clones = subdivideClones();

            foreach (Clone clone in clones.Values)
                clone.GetMeanMu();
        }

        /// <summary>
        /// detect V-gene based clone substructure
        /// </summary>
        /// <returns></returns>
        private Dictionary<string, Clone> subdivideClones()
        {
            // Each sub-clone is re-founded by its first member from that set, so its clonotype
            // profile can differ from the parent clone's.
            Dictionary<string, Clone> dict = new Dictionary<string, Clone>();

            foreach (string key in clones.Keys.ToArray())
            {
                foreach (CloneSequenceInfo info in clones[key].Members)
                {
                    // The first '|' token of a read name is the set tag added in
                    // ReadCloneSequenceInfo, so clones are split by input set and the key becomes
                    // "<clone>|S<n>", with the clone ID an integer.
                    string[] tokens = info.CDR3.Name.Split('|');
                    string v = tokens[0];

                    string key2 = key + "|" + v;

                    if (!dict.ContainsKey(key2))
                    {
                        Clone cloneX = new Clone(info);

                        dict.Add(key2, cloneX);
                    }
                    else
                        dict[key2].AddMember(info);
                }
            }
            return dict;
        }

        /// <summary>
        /// Returns the clonotype table in element 0 and the read-to-clone table in element 1;
        /// MakeAssignments must run first so every key contains '|' and tokens[1] exists.
        /// </summary>
        public string[] Write()
        {
            string[] output = new string[2];

            StringBuilder sb = new StringBuilder();

            sb.AppendLine(ClonotypeHeader);

            foreach (string key in clones.Keys)
            {
                // Keys have the form "<clone>|S<n>", so tokens[0] is the clone ID and tokens[1]
                // the set.
                string[] tokens = key.Split('|');
                sb.Append(tokens[0] + "\t" + tokens[1] + "\t" + clones[key].Clonotype.VGene + "\t" + clones[key].Clonotype.JGene + "\t");
                var s = clones[key].Clonotype.CDR3.SeqAsString();
                // S-Index is H of the clonotype profile with itself, the sum of squared
                // probabilities: a position holding 0.92 and four 0.02 entries adds 0.848. The
                // Gene column carries the V gene.
                sb.AppendLine(s + "\t" + s.Length + "\t" + Bayeserizer.H(clones[key].Clonotype.CDR3.Seq, clones[key].Clonotype.CDR3.Seq) +
                    "\t" + clones[key].Members.Count + "\t" + clones[key].MeanMu);
            }

            output[0] = sb.ToString();

            sb.Clear();

            sb.AppendLine(CloneAssignmentsHeader);

            foreach (string key in clones.Keys)
            {
                string[] tokens = key.Split('|');
                foreach (CloneSequenceInfo csi in clones[key].Members)
                {
                    sb.Append(csi.CDR3.Name + "\t" + tokens[0] + "\t" + tokens[1]);
                    var seq = csi.CDR3.SeqAsString();
                    // Compares the member's raw profile with the clonotype's smoothed one, so a
                    // member equal to its founder can still score above zero.
                    double d = Bayeserizer.GenHamming(csi.CDR3, clones[key].Clonotype.CDR3);
                    sb.AppendLine("\t" + seq + "\t" + seq.Length + "\t" + d + "\t" + csi.Mu);
                }
            }

            output[1] = sb.ToString();
            return output;
        }

        /// <summary>
        /// Returns an empty list when any required column is missing, so such a file adds no reads.
        /// </summary>
        public List<CloneSequenceInfo> ReadCloneSequenceInfo(string filename)
        {
            StringTable table = StringTable.ReadFromFile(filename, '\t');
            PMFEnc encoding = new PMFEnc();

            List<string> RequiredRows = new List<string> { "UID", "VGene", "JGene", "CDR3", "#VBases", "#VSubstitutions" };

            foreach (string req in RequiredRows)
                if (!table.ContainsColumn(req))
                    return new List<CloneSequenceInfo>();

            // Set tag prefixed to every UID; subdivideClones and Write split names and keys on
            // '|'.
            string set = "S" + setCount.ToString() + "|";

            Dictionary<string, bool> optionalColumnPresenceDictionary = new Dictionary<string, bool>() {
                { "AA@Cys2", false }, { "AA@JInvRes", false }, { "#VInsertions", false }, { "#VDeletions", false}};

            // Keys are copied with ToArray because assigning into a Dictionary while enumerating
            // its Keys throws InvalidOperationException.
            foreach (string key in optionalColumnPresenceDictionary.Keys.ToArray())
                if (table.ContainsColumn(key)) optionalColumnPresenceDictionary[key] = true;

            List<CloneSequenceInfo> reads = new List<CloneSequenceInfo>();

            // StringTable keeps the header out of its rows, so row 0 is the first read.
            for (int i = 0; i < table.NRows; i++)
            {
                string cdr3 = table["CDR3", i];

                // Keeps CDR3 strings of 9 to 99 characters in multiples of 3; when the columns
                // exist, the Cys2 residue must be "C" and the JInvRes residue "W".
                if (cdr3 == "No CDR3" || cdr3.Length < 9 || cdr3.Length > 99 || cdr3.Length % 3 != 0 || (optionalColumnPresenceDictionary["AA@Cys2"] && table["AA@Cys2", i] != "C") ||
                    (optionalColumnPresenceDictionary["AA@JInvRes"] && table["AA@JInvRes", i] != "W"))
                    continue;

                // An unparsable or above-30 insertion or deletion count drops the row.
                if (optionalColumnPresenceDictionary["#VInsertions"])
                {
                    int insertions = 0;
                    if (!int.TryParse(table["#VInsertions", i], out insertions) || insertions > 30)
                        continue;
                }
                if (optionalColumnPresenceDictionary["#VDeletions"])
                {
                    int deletions = 0;
                    if (!int.TryParse(table["#VDeletions", i], out deletions) || deletions > 30)
                        continue;
                }

                CloneSequenceInfo read = new CloneSequenceInfo();
                // Text from the first '*' on is dropped, so "X*02" becomes "X".
                read.VGene = table["VGene", i].Split('*')[0];
                read.JGene = table["JGene", i].Split('*')[0];

                int x, y;
                if (int.TryParse(table["#VBases", i], out x) && int.TryParse(table["#VSubstitutions", i], out y))
                {
                    // Mu = (substitutions + 1) / (bases + 20): 6 of 280 gives 7/300, about 0.0233,
                    // and zero substitutions still gives a positive rate. Rows with unparsable
                    // counts are skipped.
                    read.Mu = (y + 1) / (x + 20.0);

                    try
                    {
                        // A CDR3 the encoder cannot convert drops the row instead of ending the
                        // file.
                        var poly = encoding.FromString(cdr3);
                        read.CDR3 = new Polymer<PMFEnc, double[]>(set + table["UID", i], poly, null, -33);

                    }
                    catch
                    { continue; }

                    reads.Add(read);
                }
            }
            return reads;
        }
    }
}
