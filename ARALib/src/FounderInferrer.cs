/*
 * Infers an unmutated ancestor for antibody sequences by aligning either a single raw sequence or
 * a tree-derived probability profile against a gene segment library, then scoring recombination
 * parameter sets to get an ancestor pair, gene segment marginals and an MDL. CreateSinglet calls
 * ComputeUA twice. The first pass finds a recombination intermediate and an ancestor from the
 * single best parameter set. The Kimura distance to that ancestor then sets the kernel time, and
 * the second pass sums over all parameter sets. ComputeUCA and ComputeLikelihood reroot a tree at
 * the alignment's reference and run TreeAnalyst; ComputeUCA then does the recombination analysis
 * on the reference profile. The kernels, the evolution model, the recombination model and the time
 * field are shared, so each call changes kernel and model time for later calls.
 */
using System;
using System.Linq;
using CalriVan;
using TBKMath;

namespace ARALib
{
/// <summary>
/// Computes a germline founder given an alignment of imperfect antibody sequences.
/// </summary>
public class FounderInferrer
{
/// <summary>
/// Kernel for profile (PMF) queries, used by ComputeUCA; the alignment kernel below handles single
/// raw sequences.
/// </summary>
LikelihoodKernel<DegNucEnc, byte> likKernel;
/// <summary>
/// Taken from the alignment kernel in the constructor; it stays null when no kernel is given, and
/// the Time setter then skips it.
/// </summary>
MonomerEvolutionModel evolModel;

RecombinationModel recombModel;

/// <summary>
/// Captured from the evolution model's time at construction; nothing else in this class reads it.
/// </summary>
private double defaultTime;
public double DefaultTime
{
    get { return defaultTime; }
    set { defaultTime = value; }
}
private double time;
/// <summary>
/// The setter also pushes the value to the evolution model. CreateSinglet writes the backing field
/// directly, so its estimate reaches the kernel but not this setter.
/// </summary>
public double Time
{
    get { return time; }
    set
    {
        time = value;
        if (evolModel != null)
        {
            evolModel.Time = time;
        }
    }
}

public GeneReplicator Replicator;

/// <summary>
/// Indicates whether monomer mutabilities will be computed from within the
/// alignment.
/// </summary>
public bool UseLocalMutabilityModel;

/// <summary>
/// If true, the algorithm will print diagnostic output to the console.
/// </summary>
public bool Verbose;

/// <summary>
/// Score cutoff for V(D)J determination.
/// </summary>
public double ScoreCutoff { get; set; } = 5;

/// <summary>
/// Tolerance
/// </summary>
public double Tol { get; set; }

/// <summary>
/// Passed as MaxCount to every RecombinationParameterProcessor created in ComputeUA and ComputeUCA.
/// </summary>
int maxCount = 10000;
public int MaxCount
{
    get { return maxCount; }
    set { maxCount = value; }
}

/// <summary>
/// Constructor for FounderInferrer
/// </summary>
public FounderInferrer(GeneSegmentLibrary <DegNucEnc,byte> gsl , AlignmentKernel<DegNucEnc, byte, DegNucEnc, byte> kernel,
    LikelihoodKernel<DegNucEnc, byte> likelihoodKernel, RecombinationModel recombModel = null)
    {
    this.gsl = gsl;
    this.kernel = kernel;
    likKernel = likelihoodKernel;
    if (kernel != null)
        {
        evolModel = kernel.Model;
        defaultTime = evolModel.Time;
        }

    // A missing recombination model is replaced by a uniform prior computed from the library.
    if (recombModel == null)
        {
        this.recombModel = RecombinationModel.ComputeUniformPrior(gsl);
        }
    else
        {
        this.recombModel = recombModel;
        }
    Tol = 0.0001;
    }

GeneSegmentLibrary <DegNucEnc,byte> gsl;
DegNucEnc gsEnc = new DegNucEnc();
PMFEnc pmfEncoding = new PMFEnc();
AlignmentKernel<DegNucEnc, byte, DegNucEnc, byte> kernel;

/// <summary>
/// Handed to each TreeAnalyst this class creates.
/// </summary>
public String OutputFile = "OutputFile";

/// <summary>
/// Creates a singlet from a single sequence.
/// </summary>
public Singlet CreateSinglet(Polymer <DegNucEnc,byte> p)
{
    // The intermediate starts null so the first ComputeUA call builds it from scratch.
    RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte> ri = null;
    GeneSegmentMarginals gsm = null;
    PolymerPair <DegNucEnc,byte,PMFEnc,double[]> uaPair = null;
    double mdl = double.NaN;
    // First pass. uaPair stays null if no usable V alignment or no parameter set is found, and the
    // method then returns null.
    ComputeUA(p, ref uaPair, ref ri, ref gsm, ref mdl);
    if (uaPair == null)
        {
        return null;
        }
    // The Kimura distance between the sequence and its first-pass ancestor becomes the branch time
    // for the second pass.
    time = PairAnalyst.EstimateKimuraTime(uaPair);
    kernel.Time = time;
    // Rescoring with the new kernel time updates the intermediate that the second pass reuses.
    ri.Rescore(kernel);
    // Second pass: ri is now set, so ComputeUA evolves the baseline by time, sums over all
    // parameter sets and computes the MDL.
    ComputeUA(p, ref uaPair, ref ri, ref gsm, ref mdl);
    Singlet singlet = null;
    // Chain types other than heavy, kappa and lambda leave singlet null.
    if (gsl.Chain == ChainType.Heavy)
        {
        singlet = new Singlet(uaPair, null, ChainType.Heavy);
        singlet.HGSM = gsm;
        singlet.HBranchLength = time;
        singlet.MDLH = mdl;
        }
    else if ((gsl.Chain == ChainType.Kappa) || (gsl.Chain == ChainType.Lambda))
        {
        singlet = new Singlet(null, uaPair, gsl.Chain) { LGSM = gsm, LBranchLength = time, MDLL = mdl };
        }
    return singlet;
}

/// <summary>
/// Computes the UA.
/// </summary>
void ComputeUA(Polymer <DegNucEnc,byte> p, ref PolymerPair <DegNucEnc,byte,PMFEnc,double[]> uaPair,
    ref RecombinationIntermediate<DegNucEnc, byte, DegNucEnc, byte> ri, ref GeneSegmentMarginals gsm, ref double mdl)
    {
    // Whether ri arrived null selects first-pass or second-pass behaviour for every branch below.
    bool NoRI = ri == null;
    DegNucEnc dnEnc = new DegNucEnc();
    kernel.Polymer0 = p;
    double[] unmatched = kernel.UnmatchedScoreArray0;
    // The kernel's unmatched scores for this sequence are cumulated before they go to
    // ComputeLogLikelihood.
    unmatched = unmatched.Cumulate();

        if (NoRI)
            //build a recombination intermediate. This functions the same way as ARM's recombinator-analyzer,
            //but we include building the user sequence in the recombination analysis.
            {
            RecombinationAnalyzer<DegNucEnc, byte, DegNucEnc, byte> rAnalyzer = new RecombinationAnalyzer<DegNucEnc, byte, DegNucEnc, byte>(p.Seq.Length, gsl, ScoreCutoff, kernel);
            ri = rAnalyzer.ProcessVDJ(p);
            // Cys2CodonStart must lie between 0 and Length - 2 so that the index Cys2CodonStart +
            // 1 used below exists; on failure uaPair is left as it was.
            if ((ri == null) || (ri.VScores == null) || (ri.VScores.Count == 0) || (ri.VScores.TopItem.Cys2CodonStart < 0) ||
                (ri.VScores.TopItem.Cys2CodonStart > ri.VScores.TopItem.Length - 2))
                {
                return;
                }
            }

        // Example: if Cys2CodonStart is 285 and the top V maps its position 286 to sequence
        // position 290, the ancestor region starts at 291. For a 400-base sequence, uaLength is
        // then 109.
        int j2Start_global = ri.VScores.TopItem.Map[0][ri.VScores.TopItem.Cys2CodonStart + 1] + 1;
        int uaLength = p.Seq.Length - j2Start_global;
        double[][] baseline = new double[uaLength][];
        // The first pass uses the raw base profiles. The second propagates each one through the
        // evolution model over the estimated time.
        if (NoRI)
            {
            for (int i = 0; i < uaLength; i++)
                {
                baseline[i] = dnEnc.ToPMF(p.Seq[i + j2Start_global]);
                }
            }
        else
            {
            for (int i = 0; i < uaLength; i++)
                {
                baseline[i] = evolModel.DestinationPMF(dnEnc.ToPMF(p.Seq[i + j2Start_global]), time);
                }
            }

        RecombinationParameterProcessor<DegNucEnc, byte, DegNucEnc, byte> rpp = new RecombinationParameterProcessor<DegNucEnc, byte, DegNucEnc, byte>(4.6) { MaxCount = MaxCount };
    rpp.ComputeLogLikelihood(ri, unmatched, baseline);
    // No parameter sets: uaPair is cleared, so CreateSinglet returns null.
    if (rpp.LogLikelihoods.Count == 0)
        {
        uaPair = null;
        return;
        }
    mdl = double.NaN;
    // The MDL is computed only on the second pass. It must come before exponentiation because
    // GetMDL reads the log-likelihoods.
    if (!NoRI)
        {
        mdl = RecombinationParameters.GetMDL(rpp.LogLikelihoods, recombModel);
        }

    rpp.LogLikelihoods.ExponentiateAndNormalize();

    Recombinator<DegNucEnc, byte, DegNucEnc, byte> recombinator = new Recombinator<DegNucEnc, byte, DegNucEnc, byte>(gsl, recombModel);
    Polymer<PMFEnc, double[]> uaPMF = null;
    RecombinationAnalysisSummarizer summarizer = new RecombinationAnalysisSummarizer();

    // The first pass uses only the top parameter set. The second blends all normalized sets with
    // GetUA and reuses Polymer0 and the maps of the earlier uaPair, so it needs a non-null pair
    // from a previous call.
    if (NoRI)
        {
        RecombinationParameters top = rpp.LogLikelihoods.TopItem;
        gsm = summarizer.ComputeGeneSegmentMarginals(top);
        uaPair = recombinator.MakePMFPair(top, ri, p.UID);
        }
    else
        {
        gsm = summarizer.ComputeGeneSegmentMarginals(rpp.LogLikelihoods, true);
        uaPMF = recombinator.GetUA(rpp.LogLikelihoods);
        uaPair = new PolymerPair <DegNucEnc,byte,PMFEnc,double[]>(uaPair.Polymer0, uaPMF, uaPair.Map[0], uaPair.Map[1]);
        }
    }

/// <summary>
/// Computes the ML predecessor using phylogenetic analysis and an evolutionary model.
/// </summary>
public UAData ComputeUCA(String treeDescriptor, PolymerAlignment <DegNucEnc,byte> alignment, double trunkLength=-1)
{
    UAData uaData = new UAData();

    if (alignment.Count == 0)
    {
        uaData.MDL = double.NaN;
        uaData.MarkedAlignment = null;
        return uaData;
    }
    Tree<String> rootedTree = new Tree<String>(treeDescriptor, null);

    String basis = alignment.Reference.UID;
    // Rerooting at the reference UID makes Children[0]'s branch length set the model time; a
    // positive trunkLength overrides it first.
    rootedTree = Tree<String>.Reroot(rootedTree, basis);
    if (trunkLength > 0)
    {
        rootedTree.Children[0].BranchLength = trunkLength;
    }
    evolModel.Time = rootedTree.Children[0].BranchLength;
    TreeAnalyst analyst = new TreeAnalyst(alignment, evolModel, 0.001, 0.9);
    analyst.Verbose = Verbose;
    analyst.OutputFile = OutputFile;
    analyst.ComputeLikelihoodFunction(rootedTree);
    // After the likelihood computation, the alignment's reference row is the profile query used
    // for recombination analysis.
    Polymer<PMFEnc, double[]> query = analyst.Alignment.Reference;
    likKernel.Polymer0 = query;

    Polymer<PMFEnc, double[]> normalizedQuery = new Polymer<PMFEnc, double[]>("query");
    // The normalized copy supplies the analyzer length and the baseline, while ProcessVDJ receives
    // the unnormalized query.
    normalizedQuery.Seq = PMFEnc.Normalize(query.Seq);
    double[] unmatched = likKernel.NScoreArray();
    RecombinationAnalyzer<PMFEnc, double[], DegNucEnc, byte> recombinationAnalyzer = new RecombinationAnalyzer<PMFEnc, double[], DegNucEnc, byte>(normalizedQuery.Seq.Length, gsl, ScoreCutoff, likKernel);
    RecombinationIntermediate<PMFEnc, double[], DegNucEnc, byte> predecessorIntermediate = recombinationAnalyzer.ProcessVDJ(query);
    if (predecessorIntermediate.VScores == null)
    {
        uaData.MDL = double.NaN;
        uaData.Note = "No candidate recombination   ";
        return uaData;
    }

    RecombinationParameterProcessor<PMFEnc, double[], DegNucEnc, byte> recombinationParameterProcessor = new RecombinationParameterProcessor<PMFEnc, double[], DegNucEnc, byte>(4.6) { MaxCount = maxCount };
    int j2Start = 0;
    // j2Start stays 0 unless the top V has a second cysteine codon inside its length.
    if (predecessorIntermediate.VScores.Count > 0 && predecessorIntermediate.VScores.TopItem.Cys2CodonStart > -1 && predecessorIntermediate.VScores.TopItem.Cys2CodonStart + 1 < predecessorIntermediate.VScores.TopItem.Length)
    {
        j2Start = predecessorIntermediate.VScores.TopItem.Map[0][predecessorIntermediate.VScores.TopItem.Cys2CodonStart + 1] + 1;
    }
    // jEnd is 0 when no J scored, which gives an empty baseline.
    int jEnd = ((predecessorIntermediate.JScores.Count == 0) ? 0 : predecessorIntermediate.JScores.TopItem.Map[0].Last());
    // The baseline length is the last mapped position of the top J, not jEnd - j2Start, so
    // normalizedQuery.Seq[j2Start + i] must stay in range for every i below it.
    int baselineLength = jEnd;
    double[][] baseline;
    if (baselineLength > 0)
    {
        baseline = new double[baselineLength][];
        for (int i = 0; i < baselineLength; i++)
        {
            // Each baseline row has five entries; only the first four are copied, so the fifth
            // stays 0.
            baseline[i] = new double[5];
            for (int j = 0; j < 4; j++)
            {
                baseline[i][j] = normalizedQuery.Seq[j2Start + i][j];
            }
        }
    }
    else
    {
        baseline = new double[0][];
    }

        recombinationParameterProcessor.ComputeLogLikelihood(predecessorIntermediate, unmatched, baseline);
    if (recombinationParameterProcessor.LogLikelihoods.Count == 0)
    {
        uaData.MDL = double.NaN;
        uaData.Note = "Parameters null.";
        return uaData;
    }

        Recombinator<PMFEnc, double[], DegNucEnc, byte> recombinator = new Recombinator<PMFEnc, double[], DegNucEnc, byte>(gsl, recombModel);
        predecessorIntermediate.Normalize(predecessorIntermediate);
        var uaPair = recombinator.MakePMFPair(recombinationParameterProcessor.LogLikelihoods.TopItem, predecessorIntermediate, "");
        uaData.Pair = uaPair;
    if (uaPair == null)
    {
            uaData.MDL = double.MaxValue;
            uaData.Pair = null;
        uaData.MarkedAlignment = null;
            return uaData;
    }

    // The tree's total gap score is subtracted from the recombination MDL.
    uaData.MDL = RecombinationParameters.GetMDL(recombinationParameterProcessor.LogLikelihoods, recombinator.RecombinationModel) - analyst.TotalGapScore;

    // Built from the top item while the likelihoods are still in log form; exponentiation follows.
    uaData.MarkedAlignment = Recombinator<PMFEnc, double[], DegNucEnc, byte>.MakeMarkedUAAlignment(recombinationParameterProcessor.LogLikelihoods.TopItem, predecessorIntermediate, gsl);

    recombinationParameterProcessor.LogLikelihoods.ExponentiateAndNormalize();
    RecombinationAnalysisSummarizer recombinationAnalysisSummarizer = new RecombinationAnalysisSummarizer();
    GeneSegmentMarginals gsm = recombinationAnalysisSummarizer.ComputeGeneSegmentMarginals(recombinationParameterProcessor.LogLikelihoods, true);
    Polymer<PMFEnc, double[]> ua = recombinator.GetUA(recombinationParameterProcessor.LogLikelihoods);

    // A null blended ancestor gives the worst MDL and drops the pair.
    if(ua == null)
    {
        uaData.MDL = double.MaxValue;
        uaData.Pair = null;
        uaData.MarkedAlignment = uaData.MarkedAlignment;
        return uaData;
    }

    uaData.GGMarginals = gsm;
    return uaData;


}

/// <summary>
/// Computes the sequence likelihood.
/// </summary>
public Polymer <PMFEnc,double[]> ComputeLikelihood(String treeDescriptor, 
    PolymerAlignment <DegNucEnc,byte> alignment)
    {
    if (alignment.Count == 0)
        {
        return null;
        }
    Tree<String> rootedTree = new Tree<String>(treeDescriptor, null);

    String basis = alignment.Reference.UID;

    rootedTree = Tree<String>.Reroot(rootedTree, basis);

    evolModel.Time = rootedTree.Children[0].BranchLength;
    TreeAnalyst analyst = new TreeAnalyst(alignment, evolModel, 0.001, 0.9);
    analyst.Verbose = Verbose;
    analyst.OutputFile = OutputFile;

    analyst.ComputeLikelihoodFunction(rootedTree);
    return analyst.Alignment.Reference;
    }

    }
}
