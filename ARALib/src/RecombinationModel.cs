/*
 * Holds a probability model over V, J and optional D gene segments together with their
 * recombination point keys, and estimates that model from weighted scores. The joint tables
 * VRVPMF, JRJPMF and DRDPMF are the primary form: FromString, Write, Probability, the uniform
 * prior and the two marginalize methods read or build them. Factorize splits each joint table into
 * a per-gene marginal and a per-gene conditional over points. UpdateRecombinationModel blends
 * those factors with scored data, and Distribute multiplies them back into the joint tables, so
 * the joint tables must already hold matching keys before an update. A null D table marks a model
 * without a D segment, and the D code paths test DRDPMF or DPMF for null first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using CalriVan;
using TBKMath;
namespace ARALib
{
    public class RecombinationModel
    {
        /// <summary>
        /// Joint table mapping V gene name to point key to probability. FromString, Distribute and
        /// the uniform prior fill it, and Probability and Write read it.
        /// </summary>
        public Dictionary<string, Dictionary<int, double>> VRVPMF;
        /// <summary>
        /// Same joint form for J genes, with one point key per entry.
        /// </summary>
        public Dictionary<string, Dictionary<int, double>> JRJPMF;
        /// <summary>
        /// D joint table keyed by gene, then first point key, then second point key. Null means the
        /// model has no D segment, and Probability then drops the D term entirely.
        /// </summary>
        public Dictionary<string, Dictionary<int, Dictionary<int, double>>> DRDPMF;
        /// <summary>
        /// Per-gene marginals that stay null until Factorize runs. Each one is the sum of a gene's
        /// joint entries over its point keys.
        /// </summary>
        public Dictionary<string, double> VPMF;
        public Dictionary<string, double> JPMF;
        public Dictionary<string, double> DPMF;
        /// <summary>
        /// Concentrations that weight the old marginals in UpdateRecombinationModel; each update
        /// adds exactly 1.0 to all three. ComputeUniformPrior sets VConc and JConc to the number of
        /// allele entries.
        /// </summary>
        public double VConc;
        public double JConc;
        public double DConc;
        /// <summary>
        /// Per-gene conditionals over point keys, computed as joint divided by marginal. A gene
        /// whose marginal is positive has conditionals that sum to 1.
        /// </summary>
        public Dictionary<string, Dictionary<int, double>> RVonVPMF;
        public Dictionary<string, Dictionary<int, double>> RJonJPMF;
        public Dictionary<string, Dictionary<int, Dictionary<int, double>>> RDonDPMF;

        /// <summary>
        /// Per-gene concentrations for the conditional tables. An update adds to a gene the summed
        /// score of the items that name it.
        /// </summary>
        public Dictionary<string, double> RVonVConc;
        public Dictionary<string, double> RJonJConc;
        public Dictionary<string, double> RDonDConc;

        /// <summary>
        /// Tables that only WriteNs prints. No code in this class assigns them, so they stay null
        /// unless set from outside.
        /// </summary>
        public Dictionary<string, double> VDNPMF;
        public Dictionary<string, double> DJNPMF;


        /// <summary>
        /// Only the three joint tables start out empty; the factors, concentrations and the two N
        /// tables are left null.
        /// </summary>
        public RecombinationModel()
        {
            VRVPMF = new Dictionary<string, Dictionary<int, double>>();
            JRJPMF = new Dictionary<string, Dictionary<int, double>>();
            DRDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
        }

        /// <summary>
        /// Copies only the joint tables, and a null source yields empty ones. The outer
        /// dictionaries are new, but the per-gene inner dictionaries are the same objects as the
        /// source's, so in-place writes into them (as Distribute makes) show up in both models.
        /// Factors and concentrations are not copied.
        /// </summary>
        public RecombinationModel(RecombinationModel pmf)
        {
            if (pmf == null)
            {
                VRVPMF = new Dictionary<string, Dictionary<int, double>>();
                JRJPMF = new Dictionary<string, Dictionary<int, double>>();
                DRDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
                return;
            }
            VRVPMF = new Dictionary<string, Dictionary<int, double>>(pmf.VRVPMF);
            JRJPMF = new Dictionary<string, Dictionary<int, double>>(pmf.JRJPMF);
            // A source with no D keeps a null D table, so Probability skips the D term.
            if (pmf.DRDPMF != null)
                DRDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>(pmf.DRDPMF);
            else
            {
                DRDPMF = null;
            }

        }

        /// <summary>
        /// Multiplies the joint entries for the V gene and point, the J gene and point, and the D
        /// gene with both points. Example: a V entry of 0.02, a J entry of 0.1, DGeneName "No D"
        /// and four D genes give 0.02*0.1/4 = 0.0005.
        /// </summary>
        public double Probability(RecombinationParameters rp)
        {
            double probability = 1.0;
            // If the V gene or its point is missing, the result is 0.0 and J and D are not
            // examined.
            if (VRVPMF.ContainsKey(rp.VGeneName) && VRVPMF[rp.VGeneName].ContainsKey(rp.RV))
            {
                probability *= VRVPMF[rp.VGeneName][rp.RV];
            }
            else
            {
                return 0.0;
            }

            // The J check follows the same rule, after the V factor has already been multiplied
            // in.
            if (JRJPMF.ContainsKey(rp.JGeneName) && JRJPMF[rp.JGeneName].ContainsKey(rp.RJ))
            {
                probability *= JRJPMF[rp.JGeneName][rp.RJ];
            }
            else
            {
                return 0.0;
            }

            // The D term applies only when a D table exists. When DRDPMF is null, no branch below
            // runs and the V·J product is returned unchanged.
            if ((DRDPMF != null) && DRDPMF.ContainsKey(rp.DGeneName) && DRDPMF[rp.DGeneName].ContainsKey(rp.RD1) &&
                DRDPMF[rp.DGeneName][rp.RD1].ContainsKey(rp.RD2))
            {
                probability *= DRDPMF[rp.DGeneName][rp.RD1][rp.RD2];
            }
            else if ((rp.DGeneName == "No D") & (DRDPMF != null))
            {
                // "No D" has no table entry, so it takes an even share 1/DRDPMF.Count of the
                // remaining probability, one share per D gene.
                probability =probability/DRDPMF.Count;
            }
            else if (DRDPMF != null)
            {
                // A D gene or point pair that is absent from an existing D table makes the whole
                // probability zero.
                return 0.0;
            }
            return probability;
        }

        /// <summary>
        /// One update step over a weighted set of scored parameter sets. For each factor entry, an
        /// item that names it adds score*(1+conc*old)/(1+conc), and an item that does not adds
        /// score*conc*old/(1+conc). The result is the old value blended with the observed hits at
        /// weight 1/(1+conc). New values go into fresh tables while the old ones are still read,
        /// and Distribute then rewrites the joint tables.
        /// </summary>
        public static void UpdateRecombinationModel(ScoreManager2<RecombinationParameters> scores,
            RecombinationModel model)
        {
            // The first call builds the factors from the joint tables. Later calls reuse the
            // factors kept from the previous update and do not re-read the joint tables.
            if (model.VPMF == null)
            {
                Factorize(model);
            }
            // New tables copy the old key sets with zero values, so only genes and points already
            // present can receive weight. An item whose gene or point is not among them adds
            // nothing at that level.
            var vpmfnew = new Dictionary<string, double>();
            var vconcnew = model.VConc;
            var rvonvpmfnew = new Dictionary<string, Dictionary<int, double>>();
            var rvonvconcnew = new Dictionary<string, double>();
            foreach (var vgene in model.VPMF.Keys)
            {
                vpmfnew.Add(vgene, 0);
                rvonvpmfnew.Add(vgene, new Dictionary<int, double>());
                // Each per-gene concentration starts from its old value and only grows in the loop
                // below.
                rvonvconcnew.Add(vgene, model.RVonVConc[vgene]);
                foreach (var hash_r1 in model.RVonVPMF[vgene].Keys)
                {
                    rvonvpmfnew[vgene].Add(hash_r1, 0);
                }
            }
            var jpmfnew = new Dictionary<string, double>();
            var jconcnew = model.JConc;
            var rjonjpmfnew = new Dictionary<string, Dictionary<int, double>>();
            var rjonjconcnew = new Dictionary<string, double>();
            foreach (var jgene in model.JPMF.Keys)
            {
                jpmfnew.Add(jgene, 0);
                rjonjconcnew.Add(jgene, model.RJonJConc[jgene]);
                rjonjpmfnew.Add(jgene, new Dictionary<int, double>());
                foreach (var hash_r1 in model.RJonJPMF[jgene].Keys)
                {
                    rjonjpmfnew[jgene].Add(hash_r1, 0);
                }
            }
            // The D tables stay null when the model has no D marginal, and those nulls are
            // assigned back to the model at the end.
            Dictionary<string, double> dpmfnew = null;
            Dictionary<string, Dictionary<int, Dictionary<int, double>>> rdondpmfnew = null;
            Dictionary<string, double> rdondconcnew = null;
            if (model.DPMF != null)
            {
                dpmfnew = new Dictionary<string, double>();
                var dconcnew = model.DConc;
                rdondpmfnew = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
                rdondconcnew = new Dictionary<string, double>();
                foreach (var dgene in model.DPMF.Keys)
                {
                    dpmfnew.Add(dgene, 0);
                    rdondpmfnew.Add(dgene, new Dictionary<int, Dictionary<int, double>>());
                    rdondconcnew.Add(dgene, model.RDonDConc[dgene]);
                    foreach (var hash_r1 in model.RDonDPMF[dgene].Keys)
                    {
                        rdondpmfnew[dgene].Add(hash_r1, new Dictionary<int, double>());
                        foreach (var hash_r2 in model.RDonDPMF[dgene][hash_r1].Keys)
                        {
                            rdondpmfnew[dgene][hash_r1].Add(hash_r2, 0);
                        }
                    }
                }
            }
            var vdnpmfnew = new Dictionary<string, double>();
            var djnpmfnew = new Dictionary<string, double>();
            // Scores are normalized before use. When the old V marginal sums to 1, each item whose
            // V gene is known adds exactly its score to the new total, so normalized scores keep
            // the total at 1.
            if (!scores.IsNormalized)
            {
                scores.ExponentiateAndNormalize();
            }
            foreach (var score in scores)
            {
                foreach (var vgene in model.VPMF.Keys)
                {
                    if (score.Item.VGeneName == vgene)
                    {
                        vpmfnew[vgene] += score.Score * (1.0 + model.VConc * model.VPMF[vgene])/(1.0+model.VConc);
                        foreach (var hash_r1 in model.RVonVPMF[vgene].Keys)
                        {
                            if (score.Item.RV == hash_r1)
                            {
                                // Inside the item's own gene, the same blend runs over points
                                // using that gene's concentration. The item's point gets
                                // score*(1+c*q)/(1+c), and every other point gets score*c*q/(1+c).
                                rvonvpmfnew[vgene][hash_r1] += score.Score * (1 + model.RVonVConc[vgene]*model.RVonVPMF[vgene][hash_r1]) / (1.0 + model.RVonVConc[vgene]);
                            }
                            else
                            {
                                rvonvpmfnew[vgene][hash_r1] += score.Score *model.RVonVPMF[vgene][hash_r1] * model.RVonVConc[vgene]/ (1.0 + model.RVonVConc[vgene]);
                            }
                        }

                        // A hit raises only this gene's conditional concentration, and it does so
                        // by the item's score.
                        rvonvconcnew[vgene] += score.Score;
                    }
                    else
                    {
                        vpmfnew[vgene] += score.Score * model.VConc * model.VPMF[vgene]/(1.0+model.VConc);
                        foreach (var hash_r1 in model.RVonVPMF[vgene].Keys)
                        {
                            // For a gene the item does not name, the conditional keeps its old
                            // shape (score times old value). Every gene's conditional therefore
                            // gains the full score from every item, so old conditionals that sum
                            // to 1 still sum to 1 under normalized scores.
                            rvonvpmfnew[vgene][hash_r1] += score.Score * model.RVonVPMF[vgene][hash_r1];
                        }
                    }
                }
                foreach (var jgene in model.JPMF.Keys)
                {
                    if (score.Item.JGeneName == jgene)
                    {
                        // J mirrors V, using JConc, JPMF, RJonJPMF and RJonJConc.
                        jpmfnew[jgene] += score.Score * (1.0 + model.JConc * model.JPMF[jgene])/(1.0+model.JConc);
                        foreach (var hash_r1 in model.RJonJPMF[jgene].Keys)
                        {
                            if (score.Item.RJ == hash_r1)
                            {
                                rjonjpmfnew[jgene][hash_r1] += score.Score * (1 + model.RJonJConc[jgene]*model.RJonJPMF[jgene][hash_r1]) / (1.0 + model.RJonJConc[jgene]);
                            }
                            else
                            {
                                rjonjpmfnew[jgene][hash_r1] += score.Score *model.RJonJPMF[jgene][hash_r1] * model.RJonJConc[jgene]/ (1.0 + model.RJonJConc[jgene]);
                            }
                        }

                        rjonjconcnew[jgene] += score.Score;
                    }
                    else
                    {
                        jpmfnew[jgene] += score.Score * model.JConc * model.JPMF[jgene]/(1.0+model.JConc);
                        foreach (var hash_r1 in model.RJonJPMF[jgene].Keys)
                        {
                            rjonjpmfnew[jgene][hash_r1] += score.Score * model.RJonJPMF[jgene][hash_r1];
                        }
                    }
                }
                // D is updated only when a D marginal exists. A point pair counts as the item's
                // own only when both RD1 and RD2 match.
                if (model.DPMF != null)
                {
                    foreach (var dgene in model.DPMF.Keys)
                    {
                        if (score.Item.DGeneName == dgene)
                        {
                            dpmfnew[dgene] += score.Score * (1.0 + model.DConc * model.DPMF[dgene]) / (1.0 + model.DConc);
                            // The blend runs over every (r1, r2) pair of the item's D gene,
                            // weighted by that gene's own concentration.
                            foreach (var hash_r1 in model.RDonDPMF[dgene].Keys)
                            {
                                foreach (var hash_r2 in model.RDonDPMF[dgene][hash_r1].Keys)
                                {
                                    if ((score.Item.RD1 == hash_r1) && (score.Item.RD2 == hash_r2))
                                    {
                                        rdondpmfnew[dgene][hash_r1][hash_r2] += score.Score * (1 + model.RDonDConc[dgene]*model.RDonDPMF[dgene][hash_r1][hash_r2]) / (1.0 + model.RDonDConc[dgene]);
                                    }
                                    else
                                    {
                                        rdondpmfnew[dgene][hash_r1][hash_r2] += score.Score *model.RDonDPMF[dgene][hash_r1][hash_r2] * model.RDonDConc[dgene]/ (1.0 + model.RDonDConc[dgene]);
                                    }
                                }
                            }

                            rdondconcnew[dgene] += score.Score;
                        }
                        else
                        {
                            dpmfnew[dgene] += score.Score * model.DConc * model.DPMF[dgene]/(1.0+model.DConc);
                            foreach (var hash_r1 in model.RDonDPMF[dgene].Keys)
                            {
                                foreach (var hash_r2 in model.RDonDPMF[dgene][hash_r1].Keys)
                                {
                                    rdondpmfnew[dgene][hash_r1][hash_r2] += score.Score *
                                                                            model.RDonDPMF[dgene][hash_r1][
                                                                                hash_r2];
                                }
                            }
                        }
                    }
                }
            }


            // The new tables are swapped in only after all scores are processed, so every item is
            // blended against the same old factors.
            model.VPMF = vpmfnew;
            model.JPMF = jpmfnew;
            model.DPMF = dpmfnew;

            model.RVonVPMF = rvonvpmfnew;
            model.RJonJPMF = rjonjpmfnew;
            model.RDonDPMF = rdondpmfnew;

            model.RVonVConc = rvonvconcnew;
            model.RJonJConc = rjonjconcnew;
            model.RDonDConc = rdondconcnew;

            // The gene-level concentrations rise by exactly 1.0 per call, however many scores
            // there are. DConc rises even when the model has no D.
            model.VConc = model.VConc+1.0;
            model.JConc = model.JConc + 1.0;
            model.DConc = model.DConc + 1.0;

            // Push back to data structures below
            Distribute(model);
        }

        /// <summary>
        /// Serializes the joint tables as tab-separated lines: gene, point, probability for V and
        /// J, and gene, point1, point2, probability for D, in dictionary order. FromString reads
        /// this layout back, and both format and parse numbers with the current culture.
        /// </summary>
        public static string Write(RecombinationModel pmf)
        {
            var recombinationModelStringBuilder = new StringBuilder();
            foreach (var vgene in pmf.VRVPMF)
            {
                foreach (var r1rec in vgene.Value)
                {
                    recombinationModelStringBuilder.AppendLine(vgene.Key + "\t" + r1rec.Key + "\t" + r1rec.Value);
                }
            }
            foreach (var jgene in pmf.JRJPMF)
            {
                foreach (var r1rec in jgene.Value)
                {
                    recombinationModelStringBuilder.AppendLine(jgene.Key + "\t" + r1rec.Key + "\t" + r1rec.Value);
                }
            }
            // A model without a D table writes no D rows, and FromString turns that back into a
            // null table.
            if (pmf.DRDPMF != null)
            {
                foreach (var dgene in pmf.DRDPMF)
                {
                    foreach (var r1rec in dgene.Value)
                    {
                        foreach (var r2rec in r1rec.Value)
                        {
                            recombinationModelStringBuilder.AppendLine(dgene.Key + "\t" + r1rec.Key + "\t" + r2rec.Key + "\t" +
                                                                       r2rec.Value);
                        }
                    }
                }
            }
            return recombinationModelStringBuilder.ToString();
        }

        /// <summary>
        /// Writes VDNPMF and then DJNPMF as lines of tag, key and value. Both tables must be
        /// non-null, because a foreach over null throws.
        /// </summary>
        public static string WriteNs(RecombinationModel pmf)
        {
            var nullDeletionModelStringBuilder = new StringBuilder();
            foreach (var dn in pmf.VDNPMF)
            {
                nullDeletionModelStringBuilder.AppendLine("VDN" + "\t" + dn.Key + "\t" + dn.Value);
            }
            foreach (var dn in pmf.DJNPMF)
            {
                nullDeletionModelStringBuilder.AppendLine("DJN" + "\t" + dn.Key + "\t" + dn.Value);
            }
            return nullDeletionModelStringBuilder.ToString();
        }


        /// <summary>
        /// Returns six strings in fixed slots: 0 V marginal, 1 J marginal, 2 D marginal, 3 V
        /// conditional, 4 J conditional, 5 D conditional. A null table yields an empty string in
        /// its slot, and the lines use the same tab layout as Write.
        /// </summary>
        public static string[] WriteFactors(RecombinationModel pmf)
        {
            var outputStrings = new string[6];
            var vpmfstringBuilder = new StringBuilder();
            var jpmfstringBuilder = new StringBuilder();
            var dpmfstringBuilder = new StringBuilder();

            if (pmf.VPMF != null)
            {
                foreach (var vgene in pmf.VPMF)
                {
                    vpmfstringBuilder.AppendLine(vgene.Key + "\t" + vgene.Value);
                }
            }
            outputStrings[0] = vpmfstringBuilder.ToString();
            vpmfstringBuilder.Clear();
            if (pmf.JPMF != null)
            {
                foreach (var jgene in pmf.JPMF)
                {
                    jpmfstringBuilder.AppendLine(jgene.Key + "\t" + jgene.Value);
                }
            }
            outputStrings[1] = jpmfstringBuilder.ToString();
            jpmfstringBuilder.Clear();
            
            if (pmf.DPMF != null)
            {               
                foreach (var dgene in pmf.DPMF)
                {
                    dpmfstringBuilder.AppendLine(dgene.Key + "\t" + dgene.Value);
                }
            }
            outputStrings[2] = dpmfstringBuilder.ToString();



            var rvonvpmfstringBuilder = new StringBuilder();
            if (pmf.RVonVPMF != null)
            {
                foreach (var rvonvgene in pmf.RVonVPMF)
                {
                    foreach (var rvnvrec in rvonvgene.Value)
                    {
                        rvonvpmfstringBuilder.AppendLine(rvonvgene.Key + "\t" + rvnvrec.Key + "\t" + rvnvrec.Value);
                    }
                }
            }
            outputStrings[3] = rvonvpmfstringBuilder.ToString();
            var rjonjpmfstringBuilder = new StringBuilder();
            if (pmf.RJonJPMF != null)
            {
                foreach (var rjonjgene in pmf.RJonJPMF)
                {
                    foreach (var rjnjrec in rjonjgene.Value)
                    {
                        rjonjpmfstringBuilder.AppendLine(rjonjgene.Key + "\t" + rjnjrec.Key + "\t" + rjnjrec.Value);
                    }
                }
            }
            outputStrings[4] = rjonjpmfstringBuilder.ToString();
            
            var rdondpmfstringBuilder = new StringBuilder();
            if (pmf.RDonDPMF!=null)
            {
                foreach (var rdondgene in pmf.RDonDPMF)
                {
                    foreach (var rdon1rec in rdondgene.Value)
                    {
                        foreach (var rdon2rec in rdon1rec.Value)
                        {
                            rdondpmfstringBuilder.AppendLine(rdondgene.Key + "\t" + rdon1rec.Key + "\t" +
                                                             rdon2rec.Key + "\t" + rdon2rec.Value);
                        }
                    }
                }
            }
            outputStrings[5] = rdondpmfstringBuilder.ToString();
            return outputStrings;
            
        }

        /// <summary>
        /// Parses the output of Write. The segment type comes from the fourth character of the gene
        /// name (index 3), so each name needs at least four characters with V, J or D in that
        /// position. Rows with any other letter there are skipped, and a duplicate gene-point row
        /// throws from Dictionary.Add.
        /// </summary>
        public static RecombinationModel FromString(string modelString)
        {
            var pmf = new RecombinationModel();
            var table = RaggedTable.FromString(modelString);
            var hasDs = false;
            for (var i = 0; i < table.NRows; i++)
            {
                // A gene name shorter than four characters throws here. Example: a row beginning
                // "IGHV1*01" is read as a V row with column 1 as its point and column 2 as its
                // probability.
                if (table.Data[i][0][3] == 'V')
                {
                    if (!pmf.VRVPMF.ContainsKey(table.Data[i][0]))
                        pmf.VRVPMF.Add(table.Data[i][0], new Dictionary<int, double>());
                    // D rows carry one more column, so the probability is in column 3 for D and in
                    // column 2 for V and J.
                    var r1 = int.Parse(table.Data[i][1]);
                    var p = double.Parse(table.Data[i][2]);
                    pmf.VRVPMF[table.Data[i][0]].Add(r1, p);
                }
                else if (table.Data[i][0][3] == 'J')
                {
                    if (!pmf.JRJPMF.ContainsKey(table.Data[i][0]))
                        pmf.JRJPMF.Add(table.Data[i][0], new Dictionary<int, double>());
                    var r1 = int.Parse(table.Data[i][1]);
                    var p = double.Parse(table.Data[i][2]);
                    pmf.JRJPMF[table.Data[i][0]].Add(r1, p);
                }
                else if (table.Data[i][0][3] == 'D')
                {
                    // hasDs records whether any D row was seen. A file without D rows gives a null
                    // D table rather than an empty one, and Probability handles those two
                    // differently.
                    hasDs = true;
                    if (!pmf.DRDPMF.ContainsKey(table.Data[i][0]))
                        pmf.DRDPMF.Add(table.Data[i][0], new Dictionary<int, Dictionary<int, double>>());
                    var r1 = int.Parse(table.Data[i][1]);
                    if (!pmf.DRDPMF[table.Data[i][0]].ContainsKey(r1))
                        pmf.DRDPMF[table.Data[i][0]].Add(r1, new Dictionary<int, double>());
                    var r2 = int.Parse(table.Data[i][2]);
                    var p = double.Parse(table.Data[i][3]);
                    pmf.DRDPMF[table.Data[i][0]][r1].Add(r2, p);
                }
            }
            if (!hasDs)
                pmf.DRDPMF = null;

            return pmf;
        }



        /// <summary>
        /// Splits each joint table into factors: the marginal is the sum over a gene's points, and
        /// the conditional is the joint value divided by that marginal. Example: joint {5: 0.1, 6:
        /// 0.3} gives marginal 0.4 and conditional {5: 0.25, 6: 0.75}. Distribute multiplies them
        /// back to recover 0.1 and 0.3.
        /// </summary>
        public static void Factorize(RecombinationModel p)
        {
            //Factorize
            p.VPMF = new Dictionary<string, double>();
            foreach (var vgene in p.VRVPMF)
            {
                if (!p.VPMF.ContainsKey(vgene.Key))
                    p.VPMF.Add(vgene.Key, 0);
                foreach (var r1recVal in vgene.Value)
                {
                    p.VPMF[vgene.Key] += r1recVal.Value;
                }
            }
            p.RVonVPMF = new Dictionary<string, Dictionary<int, double>>();
            foreach (var vgene in p.VRVPMF)
            {
                if (!p.RVonVPMF.ContainsKey(vgene.Key))
                    p.RVonVPMF.Add(vgene.Key, new Dictionary<int, double>());
                foreach (var r1recVal in vgene.Value)
                {
                    // A gene whose entries sum to zero gets all-zero conditionals, which avoids a
                    // division by zero.
                    if (p.VPMF[vgene.Key] > 0)
                        p.RVonVPMF[vgene.Key].Add(r1recVal.Key, r1recVal.Value/p.VPMF[vgene.Key]);
                    else p.RVonVPMF[vgene.Key].Add(r1recVal.Key, 0);
                }
            }
            p.JPMF = new Dictionary<string, double>();
            foreach (var jgene in p.JRJPMF)
            {
                if (!p.JPMF.ContainsKey(jgene.Key))
                    p.JPMF.Add(jgene.Key, 0);
                foreach (var r1recVal in jgene.Value)
                {
                    p.JPMF[jgene.Key] += r1recVal.Value;
                }
            }
            p.RJonJPMF = new Dictionary<string, Dictionary<int, double>>();
            foreach (var jgene in p.JRJPMF)
            {
                if (!p.RJonJPMF.ContainsKey(jgene.Key))
                    p.RJonJPMF.Add(jgene.Key, new Dictionary<int, double>());
                foreach (var r1recVal in jgene.Value)
                {
                    if (p.JPMF[jgene.Key] > 0)
                        p.RJonJPMF[jgene.Key].Add(r1recVal.Key, r1recVal.Value/p.JPMF[jgene.Key]);
                    else p.RJonJPMF[jgene.Key].Add(r1recVal.Key, 0);
                }
            }
            // With no D table, DPMF and RDonDPMF keep whatever they held before and are not reset.
            if (p.DRDPMF != null)
            {
                p.DPMF = new Dictionary<string, double>();
                foreach (var dgene in p.DRDPMF)
                {
                    if (!p.DPMF.ContainsKey(dgene.Key))
                        p.DPMF.Add(dgene.Key, 0);
                    foreach (var r1recVal in dgene.Value)
                    {
                        foreach (var r2recVal in r1recVal.Value)
                        {
                            p.DPMF[dgene.Key] += r2recVal.Value;
                        }
                    }
                }
                p.RDonDPMF = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
                foreach (var dgene in p.DRDPMF)
                {
                    if (!p.RDonDPMF.ContainsKey(dgene.Key))
                        p.RDonDPMF.Add(dgene.Key, new Dictionary<int, Dictionary<int, double>>());
                    foreach (var r1recVal in dgene.Value)
                    {
                        if (!p.RDonDPMF[dgene.Key].ContainsKey(r1recVal.Key))
                            p.RDonDPMF[dgene.Key].Add(r1recVal.Key, new Dictionary<int, double>());
                        foreach (var r2recVal in r1recVal.Value)
                        {
                            if (p.DPMF[dgene.Key] > 0)
                                p.RDonDPMF[dgene.Key][r1recVal.Key].Add(r2recVal.Key, r2recVal.Value/p.DPMF[dgene.Key]);
                            else p.RDonDPMF[dgene.Key][r1recVal.Key].Add(r2recVal.Key, 0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses Factorize by writing marginal times conditional into each joint entry in place.
        /// The joint tables must hold every gene key the factors have, or the outer lookup throws.
        /// A point key missing from an inner table is added by the indexer.
        /// </summary>
        public static void Distribute(RecombinationModel model)
        {
            foreach (var gene in model.VPMF.Keys)
            {
                foreach (var hash_r1 in model.RVonVPMF[gene].Keys)
                {
                    // Continuing the Factorize example, a new marginal of 0.5 with conditional
                    // 0.25 writes 0.125 into that joint entry.
                    model.VRVPMF[gene][hash_r1] = model.VPMF[gene]*model.RVonVPMF[gene][hash_r1];
                }
            }
            foreach (var gene in model.JPMF.Keys)
            {
                foreach (var hash_r1 in model.RJonJPMF[gene].Keys)
                {
                    model.JRJPMF[gene][hash_r1] = model.JPMF[gene]*model.RJonJPMF[gene][hash_r1];
                }
            }
            // This step is gated on DPMF, so the D joint entries are rewritten only when a D
            // factor exists.
            if (model.DPMF != null)
            {
                foreach (var gene in model.DPMF.Keys)
                {
                    foreach (var hash_r1 in model.RDonDPMF[gene].Keys)
                    {
                        foreach (var hash_r2 in model.RDonDPMF[gene][hash_r1].Keys)
                        {
                            model.DRDPMF[gene][hash_r1][hash_r2] = model.DPMF[gene]*model.RDonDPMF[gene][hash_r1][hash_r2];
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Marginalize over gene alleles.
        /// </summary>
        /// <param name="p"></param>
        /// <returns></returns>
        public static RecombinationModel MarginalizeOverAlleles(RecombinationModel p)
        {
            // Merges alleles by keeping the part of the name before the first '*', so "IGHV1*01"
            // and "IGHV1*02" both feed "IGHV1" and their values at equal point keys add up. A name
            // without '*' keeps its full text. The result holds only joint tables; its factors and
            // concentrations are null.
            var pnew = new RecombinationModel();
            foreach (var kv in p.VRVPMF)
            {
                var key = kv.Key.Split('*')[0];
                if (!pnew.VRVPMF.ContainsKey(key))
                    pnew.VRVPMF.Add(key, new Dictionary<int, double>());
                foreach (var r1recVal in kv.Value)
                {
                    if (!pnew.VRVPMF[key].ContainsKey(r1recVal.Key))
                        pnew.VRVPMF[key].Add(r1recVal.Key, 0.0);
                    pnew.VRVPMF[key][r1recVal.Key] += r1recVal.Value;
                }
            }
            foreach (var kv in p.JRJPMF)
            {
                var key = kv.Key.Split('*')[0];
                if (!pnew.JRJPMF.ContainsKey(key))
                    pnew.JRJPMF.Add(key, new Dictionary<int, double>());
                foreach (var r1recVal in kv.Value)
                {
                    if (!pnew.JRJPMF[key].ContainsKey(r1recVal.Key))
                        pnew.JRJPMF[key].Add(r1recVal.Key, 0);
                    pnew.JRJPMF[key][r1recVal.Key] += r1recVal.Value;
                }
            }
            if (p.DRDPMF != null)
            {
                foreach (var kv in p.DRDPMF)
                {
                    var key = kv.Key.Split('*')[0];
                    if (!pnew.DRDPMF.ContainsKey(key))
                        pnew.DRDPMF.Add(key, new Dictionary<int, Dictionary<int, double>>());
                    foreach (var r1recVal in kv.Value)
                    {
                        if (!pnew.DRDPMF[key].ContainsKey(r1recVal.Key))
                            pnew.DRDPMF[key].Add(r1recVal.Key, new Dictionary<int, double>());
                        foreach (var r2recVal in r1recVal.Value)
                        {
                            if (!pnew.DRDPMF[key][r1recVal.Key].ContainsKey(r2recVal.Key))
                                pnew.DRDPMF[key][r1recVal.Key].Add(r2recVal.Key, 0);

                            pnew.DRDPMF[key][r1recVal.Key][r2recVal.Key] += r2recVal.Value;
                        }
                    }
                }
            }
            else
            {
                pnew.DRDPMF = null;
            }
            return pnew;
        }

        /// <summary>
        /// Sums every V gene into one key "IGHV", every J gene into "IGHJ" and, when a D table
        /// exists, every D gene into "IGHD". Values from different genes are added whenever their
        /// point keys are equal, so the result is a distribution over point keys alone. Its factors
        /// and concentrations are null.
        /// </summary>
        public static RecombinationModel MarginalizeOverGenes(RecombinationModel p)
        {
            var pnew = new RecombinationModel();

            var key = "IGHV";
            pnew.VRVPMF.Add(key, new Dictionary<int, double>());
            foreach (var kv in p.VRVPMF)
            {
                foreach (var r1recVal in kv.Value)
                {
                    if (!pnew.VRVPMF[key].ContainsKey(r1recVal.Key))
                        pnew.VRVPMF[key].Add(r1recVal.Key, 0.0);
                    pnew.VRVPMF[key][r1recVal.Key] += r1recVal.Value;
                }
            }
            key = "IGHJ";
            pnew.JRJPMF.Add(key, new Dictionary<int, double>());
            foreach (var kv in p.JRJPMF)
            {
                foreach (var r1recVal in kv.Value)
                {
                    if (!pnew.JRJPMF[key].ContainsKey(r1recVal.Key))
                        pnew.JRJPMF[key].Add(r1recVal.Key, 0);
                    pnew.JRJPMF[key][r1recVal.Key] += r1recVal.Value;
                }
            }
            if (p.DRDPMF != null)
            {
                key = "IGHD";
                pnew.DRDPMF.Add(key,new Dictionary<int, Dictionary<int, double>>());
                foreach (var kv in p.DRDPMF)
                {
                    foreach (var r1recVal in kv.Value)
                    {
                        if (!pnew.DRDPMF[key].ContainsKey(r1recVal.Key))
                            pnew.DRDPMF[key].Add(r1recVal.Key, new Dictionary<int, double>());

                        foreach (var r2recVal in r1recVal.Value)
                        {
                            if (!pnew.DRDPMF[key][r1recVal.Key].ContainsKey(r2recVal.Key))
                                pnew.DRDPMF[key][r1recVal.Key].Add(r2recVal.Key, 0);
                            pnew.DRDPMF[key][r1recVal.Key][r2recVal.Key] += r2recVal.Value;
                        }
                    }
                }
            }
            else
            {
                pnew.DRDPMF = null;
            }
            return pnew;
        }

        /// <summary>
        /// Builds a starting model with uniform joint tables from the library's segment volumes.
        /// Each allele's conditional concentration is the number of its point keys for V and J. For
        /// D it is the square of the number of r1 keys, not the number of pairs: a D segment of
        /// length 3 has 3 r1 keys and so gets 9, though it has 6 pairs.
        /// </summary>
        public static RecombinationModel ComputeUniformPrior<U,T>(GeneSegmentLibrary<U, T> ggl) where U: MonomerEncoder<T>, new()
        {
            var rm = new RecombinationModel();
            
            rm.VRVPMF = ComputeUniformPriorVorJ(ggl.GeneSegmentVolumes[SegmentType.V],SegmentType.V);
            // VConc counts allele entries (table keys), not distinct genes.
            rm.VConc = rm.VRVPMF.Count;
            rm.RVonVConc = new Dictionary<string, double>();
            foreach (var kv in rm.VRVPMF)
            {
                rm.RVonVConc.Add(kv.Key,kv.Value.Count);
            }
            rm.JRJPMF = ComputeUniformPriorVorJ(ggl.GeneSegmentVolumes[SegmentType.J],SegmentType.J);
            rm.JConc = rm.JRJPMF.Count;
            rm.RJonJConc = new Dictionary<string, double>();
            foreach (var kv in rm.JRJPMF)
            {
                rm.RJonJConc.Add(kv.Key,kv.Value.Count);
            }
            // Only the heavy chain gets a D table. Otherwise D stays null and the D concentrations are not
            // set.
            if (ggl.Chain == ChainType.Heavy)
            {
                rm.DRDPMF = ComputeUniformPriorD(ggl.GeneSegmentVolumes[SegmentType.D]);
                rm.DConc = rm.DRDPMF.Count;
                rm.RDonDConc = new Dictionary<string, double>();
                foreach (var kv in rm.DRDPMF)
                {
                    rm.RDonDConc.Add(kv.Key,kv.Value.Count*kv.Value.Count);
                }
            }
            else
            {
                rm.DRDPMF = null;
                //Note: we are not setting concentration parameters - need to deal with this elsehere
            }
            return rm;
        }

        /// <summary>
        /// Returns null when asked for D. Alleles are grouped by FamilyName+GeneName, and each
        /// allele's points share 1/(geneCount*alleleCount), so each gene totals 1/geneCount.
        /// Example: gene A with two alleles and gene B with one give each A allele 1/4 and the B
        /// allele 1/2. Tables are keyed by Name, so two segments with the same Name throw from Add.
        /// </summary>
        public static Dictionary<string, Dictionary<int, double>> ComputeUniformPriorVorJ<U,T>(GeneSegmentVolume<U,T> geneSegVol, SegmentType segmentType) where U : MonomerEncoder<T>, new()
        {
            if (segmentType == SegmentType.D)
            {
                return null;
            }
            //Get alleles / genes
            var geneGeneCounts = new Dictionary<string, int>();
            foreach (var kv in geneSegVol.GeneSegments)
            {
                var key = kv.Value.FamilyName + kv.Value.GeneName;
                if (!geneGeneCounts.ContainsKey(key))
                {
                    geneGeneCounts.Add(key, 0);
                }
                geneGeneCounts[key]++;
            }

            var geneCount = geneGeneCounts.Count;

            var recombinationProbabilities = new Dictionary<string, Dictionary<int, double>>();
            foreach (var kv in geneSegVol.GeneSegments)
            {
                var key = kv.Value.FamilyName + kv.Value.GeneName;
                // geneCount is the number of distinct family+gene keys, and alleleCount is how
                // many segments share this segment's key.
                recombinationProbabilities.Add(kv.Value.Name, computePriorOnRecombinationPointsVorJ(kv.Value,
                    segmentType, geneCount,geneGeneCounts[key]));
            }

            return recombinationProbabilities;
        }



        /// <summary>
        /// Uses the same grouping and per-allele share as the V/J builder, but calls the two-point
        /// builder for each allele.
        /// </summary>
        public static Dictionary<string, Dictionary<int, Dictionary<int, double>>> ComputeUniformPriorD<U,T>(
            GeneSegmentVolume<U,T> GeneSegmentLibrary) where U : MonomerEncoder<T>, new()
        {
            var geneGeneCounts = new Dictionary<string, int>();
            foreach (var kv in GeneSegmentLibrary.GeneSegments)
            {
                var key = kv.Value.FamilyName + kv.Value.GeneName;
                if (!geneGeneCounts.ContainsKey(key))
                {
                    geneGeneCounts.Add(key, 0);
                }
                geneGeneCounts[key]++;
            }

            var geneCount = geneGeneCounts.Count;
            var recombinationProbabilities = new Dictionary<string, Dictionary<int, Dictionary<int, double>>>();
            foreach (var kv in GeneSegmentLibrary.GeneSegments)
            {
                var key = kv.Value.FamilyName + kv.Value.GeneName;
                recombinationProbabilities.Add(kv.Value.Name, computePriorOnRecombinationPointsD(kv.Value, geneCount,geneGeneCounts[key]));
            }

            return recombinationProbabilities;
        }

        /// <summary>
        /// V points run from Cys2CodonStart+1 to Length-1 and are keyed Last - r. J points run from
        /// 0 to FR4Start-1 and are keyed r - First. Each point gets an equal share, an empty range
        /// gives an empty table, and any other segment type also returns an empty table.
        /// </summary>
        static Dictionary<int, double> computePriorOnRecombinationPointsVorJ(IGeneSegment GeneSegment, SegmentType segmentType,
           int geneCount, int alleleCount)
        {
            var hash_r = new Dictionary<int, double>();
            if (segmentType == SegmentType.V)
            {
                // Example: Length 300 and Cys2CodonStart 290 give 9 points (291 to 299), each
                // worth 1/9/(geneCount*alleleCount).
                var pr = 1.0 / (GeneSegment.Length - GeneSegment.Cys2CodonStart - 1) / (geneCount * alleleCount);
                for (var r = GeneSegment.Cys2CodonStart + 1; r < GeneSegment.Length; r++)
                {
                    var hash_r1 = GeneSegment.Last - r;
                    hash_r.Add(hash_r1, pr);
                }
            }
            else if (segmentType == SegmentType.J)
            {
                // Here there are FR4Start points, so each gets 1/FR4Start of the allele's share.
                var pr = 1.0 / (GeneSegment.FR4Start) / (geneCount * alleleCount);
                for (var r = 0; r < GeneSegment.FR4Start; r++)
                {
                    var hash_r1 = r - GeneSegment.First;
                    hash_r.Add(hash_r1, pr);
                }
            }
            return hash_r;
        }

        static Dictionary<int, Dictionary<int, double>> computePriorOnRecombinationPointsD(IGeneSegment GeneSegment, int geneCount,
            int alleleCount)
        {
            // hash_4 is 0, so r1 spans the whole segment and r2 may equal r1.
            var hash_4 =0;
            var hash_r = new Dictionary<int, Dictionary<int, double>>();
            //Prior on r1


            var pr = 2.0 / ((GeneSegment.Length - hash_4) * (GeneSegment.Length - hash_4 + 1)) / (geneCount * alleleCount);
            // Pairs with r1 ≤ r2 < Length number L(L+1)/2, which is why pr uses 2/(L(L+1)).
            // Example: L = 3 gives 6 pairs, each worth 1/6/(geneCount*alleleCount). r1 is keyed r1
            // - First and r2 is keyed Last - r2.
            for (var r1 = 0; r1 < GeneSegment.Length - hash_4; r1++)
            {
                var hash_r1 = r1 - GeneSegment.First;
                hash_r.Add(hash_r1, new Dictionary<int, double>());
                //prior on r2

                for (var r2 = r1 + hash_4; r2 < GeneSegment.Length; r2++)
                {
                    var hash_r2 = GeneSegment.Last - r2;
                    hash_r[hash_r1].Add(hash_r2, pr);
                }
            }
            return hash_r;
        }
    }
}
