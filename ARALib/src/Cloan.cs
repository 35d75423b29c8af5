/*
 * Forms a clone from a Singlet: the constructor copies the singlet's chain type, UIDs, gene
 * segment marginals and MDL values, and builds a heavy and/or light PolymerAlignment from
 * whichever PolymerPairs that type carries. UIDKey maps a key UID to its UID pair, which
 * Member(string) uses to find the matching heavy and light members in the two alignments. Member
 * and Founder put null in the tuple slot of any chain the clone lacks, so callers must check each
 * item.
 */
namespace ARALib
{
    using CalriVan;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class Cloan
    {
        // Constructor used when singlet is added to cloan set
        public Cloan(Singlet s)
        {
            // save singlet clone type in anticipation of return types of various properties
            ClonType = s.ClonType;

            // UIDKey maps UID to UIDPair i.e. dictionary with UID as key and UIDPair as value. UIDPair[0] 
            // value is the Paired-H UID and UIDPair[1] is the Paired-L UID.
            UIDKey = new Dictionary<string, string[]>();
            // Light-only singlets have no heavy UID (UIDPair[0] is null), so they are keyed by the
            // light UID, while paired and heavy-only ones are keyed by the heavy UID. An Empty
            // singlet has both UIDs null, and Dictionary.Add throws ArgumentNullException on a
            // null key.
            if (ClonType == CloneType.LambdaOnly || ClonType == CloneType.KappaOnly)
                UIDKey.Add(s.UIDPair[1], new string[] { s.UIDPair[0], s.UIDPair[1] });
            else
                UIDKey.Add(s.UIDPair[0], new string[] { s.UIDPair[0], s.UIDPair[1] });

            // Each branch builds only the alignments, descriptors and statistics of the chains the
            // type carries. The others stay null or zero, and Member and Founder rely on a null
            // alignment to tell which chain is absent.
            if (ClonType == CloneType.PairedKappa || ClonType == CloneType.PairedLambda)
            {
                // initialize prototype alignments with tree descriptor estimate passed from Singlet
                HeavyChainAlignment = new PolymerAlignment<DegNucEnc, byte>(s.HeavyChainPair);
                // Descriptors are Newick-style strings that join the member to UCA. For example,
                // UID "h1" with branch length 0.5 gives "(h1:0.5,UCA)".
                HTreeDescriptor = $"({s.UIDPair[0]}:{s.HBranchLength},{"UCA"})";
                LTreeDescriptor = $"({s.UIDPair[1]}:{s.LBranchLength},{"UCA"})";
                PairedTreeDescriptor = $"({s.UIDPair[1]}:{s.LBranchLength},{"UCA"})";
                LightChainAlignment = new PolymerAlignment<DegNucEnc, byte>(s.LightChainPair);
                LGSM = s.LGSM;
                HGSM = s.HGSM;
                MDLL = s.MDLL;
                MDLH = s.MDLH;
            }
            else if (s.ClonType == CloneType.HeavyOnly)
            {
                HTreeDescriptor = $"({s.UIDPair[0]}:{s.HBranchLength},{"UCA"})";
                HeavyChainAlignment = new PolymerAlignment<DegNucEnc, byte>(s.HeavyChainPair);
                HGSM = s.HGSM;
                MDLH = s.MDLH;
            }
            else if (s.ClonType == CloneType.KappaOnly || s.ClonType == CloneType.LambdaOnly)
            {
                LightChainAlignment = new PolymerAlignment<DegNucEnc, byte>(s.LightChainPair);
                LTreeDescriptor = $"({s.UIDPair[1]}:{s.LBranchLength},{"UCA"})";
                LGSM = s.LGSM;
                MDLL = s.MDLL;
            }
            // Trunk lengths start at the singlet's branch lengths. For a single-chain clone, the
            // missing chain's length is whatever the singlet holds, which is 0 unless it was set.
            HTrunkLength = s.HBranchLength;
            LTrunkLength = s.LBranchLength;
            Count = 1;
        }

        public CloneType ClonType { get; }

        public int Count { get; set; }

        // UIDKey maps UID to UIDPair i.e. dictionary with UID as key and UIDPair as value. UIDPair[0] 
        // value is the Paired-H UID and UIDPair[1] is the Paired-L UID.
        public Dictionary<string, string[]> UIDKey { get; set; }

        public PolymerAlignment<DegNucEnc, byte> HeavyChainAlignment { get; set; }

        public PolymerAlignment<DegNucEnc, byte> LightChainAlignment { get; set; }

        public double MDLH { get; set; }
        public double MDLL { get; set; }
        public string LTreeDescriptor { get; set; }
        public string HTreeDescriptor { get; set; }
        public string PairedTreeDescriptor { get; set; }
        public double HTrunkLength { get; set; }
        public double LTrunkLength { get; set; }
        public GeneSegmentMarginals HGSM { get; set; }
        public GeneSegmentMarginals LGSM { get; set; }

        /// <summary>
        /// Looks up the key UID's pair, then indexes the heavy alignment by UIDPair[0] and the
        /// light alignment by UIDPair[1]. An unknown key throws KeyNotFoundException from the
        /// dictionary indexer.
        /// </summary>
        public Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>> Member(string uid) =>
            HeavyChainAlignment == null ? new Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>>(null, LightChainAlignment[UIDKey[uid][1]]) :
            LightChainAlignment == null ? new Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>>(HeavyChainAlignment[UIDKey[uid][0]], null) :
            new Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>>(HeavyChainAlignment[UIDKey[uid][0]], LightChainAlignment[UIDKey[uid][1]]);

        /// <summary>
        /// Passes the same position to both alignments and returns null for an absent chain.
        /// </summary>
        public Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>> Member(int index) =>
            HeavyChainAlignment == null ? new Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>>(null, LightChainAlignment.MemberByIndex(index)) :
            LightChainAlignment == null ? new Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>>(HeavyChainAlignment.MemberByIndex(index), null) :
            new Tuple<Polymer<DegNucEnc, byte>, Polymer<DegNucEnc, byte>>(HeavyChainAlignment.MemberByIndex(index), LightChainAlignment.MemberByIndex(index));

        /// <summary>
        /// Returns the alignments' References, which use PMFEnc with double[] elements rather than
        /// the members' DegNucEnc with bytes.
        /// </summary>
        public Tuple<Polymer<PMFEnc, double[]>, Polymer<PMFEnc, double[]>> Founder() =>
            HeavyChainAlignment == null ? new Tuple<Polymer<PMFEnc, double[]>, Polymer<PMFEnc, double[]>>(null, LightChainAlignment.Reference) :
            LightChainAlignment == null ? new Tuple<Polymer<PMFEnc, double[]>, Polymer<PMFEnc, double[]>>(HeavyChainAlignment.Reference, null) :
            new Tuple<Polymer<PMFEnc, double[]>, Polymer<PMFEnc, double[]>>(HeavyChainAlignment.Reference, LightChainAlignment.Reference);

        /// <summary>
        /// Lists key UIDs only: heavy UIDs for paired and heavy-only clones, and light UIDs for
        /// light-only ones.
        /// </summary>
        public List<string> GetUIDs()
        {
            return UIDKey.Keys.ToList();
        }
    }
}
