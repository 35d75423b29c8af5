/*
 * Holds a heavy and/or light PolymerPair with their UIDs, and classifies the singlet by which
 * chains are present into a CloneType that Cloan uses to decide what to build. One constructor
 * takes raw pairs; the other merges a heavy-only singlet and a light-only singlet into a paired
 * one. The first constructor leaves branch lengths, gene segment marginals and MDL values at their
 * defaults until they are assigned through the setters, and Cloan copies whatever they hold.
 */
namespace ARALib
{
    using CalriVan;

    public class Singlet
    {
        private CloneType clonType;
        /// <summary>
        /// uidPair[0] holds the heavy UID and uidPair[1] the light UID; the slot of an absent chain
        /// stays null.
        /// </summary>
        private string[] uidPair;
        private PolymerPair<DegNucEnc, byte, PMFEnc, double[]> heavyChainPair;
        private PolymerPair<DegNucEnc, byte, PMFEnc, double[]> lightChainPair;
        private double hBranchLength;
        private double lBranchLength;
        private GeneSegmentMarginals hGSM;
        private GeneSegmentMarginals lGSM;
        private double mdlL;
        private double mdlH;

        public Singlet(PolymerPair<DegNucEnc, byte, PMFEnc, double[]> heavyPair,
        PolymerPair<DegNucEnc, byte, PMFEnc, double[]> lightPair, ChainType lightChainType)
        {
            uidPair = new string[2];
            // When both chains are present the singlet gets a paired type: a Kappa light chain
            // gives PairedKappa, and any other ChainType gives PairedLambda.
            if (heavyPair != null & lightPair != null)
            {
                uidPair[0] = heavyPair.Polymer0.UID;
                uidPair[1] = lightPair.Polymer0.UID;
                heavyChainPair = heavyPair;
                lightChainPair = lightPair;
                clonType = lightChainType == ChainType.Kappa ? CloneType.PairedKappa : CloneType.PairedLambda;
                return;
            }
            // For a heavy-only singlet, lightChainType is ignored.
            if (heavyPair != null)
            {
                uidPair[0] = heavyPair.Polymer0.UID;
                heavyChainPair = heavyPair;
                clonType = CloneType.HeavyOnly;
                return;
            }
            if (lightPair != null)
            {
                uidPair[1] = lightPair.Polymer0.UID;
                lightChainPair = lightPair;
                clonType = lightChainType == ChainType.Kappa ? CloneType.KappaOnly : CloneType.LambdaOnly;
                return;
            }
            // When both pairs are null, both UID slots stay null.
            clonType = CloneType.Empty;
        }

        /// <summary>
        /// Merges a HeavyOnly singlet with a KappaOnly or LambdaOnly one. The pair references are
        /// shared, not copied; heavy values come from the heavy singlet and light values from the
        /// light one.
        /// </summary>
        public Singlet(Singlet heavySinglet, Singlet lightSinglet)
        {
            uidPair = new string[2];
            // Any other combination, such as two heavy-only singlets, yields Empty with both UIDs
            // null and no chains or statistics copied.
            if ((heavySinglet.clonType != CloneType.HeavyOnly) | ((lightSinglet.clonType != CloneType.KappaOnly) & (lightSinglet.clonType != CloneType.LambdaOnly)))
            {
                clonType = CloneType.Empty;
                return;
            }

            uidPair[0] = heavySinglet.heavyChainPair.Polymer0.UID;
            uidPair[1] = lightSinglet.lightChainPair.Polymer0.UID;
            heavyChainPair = heavySinglet.heavyChainPair;
            hBranchLength = heavySinglet.hBranchLength;
            hGSM = heavySinglet.hGSM;
            lightChainPair = lightSinglet.lightChainPair;
            lBranchLength = lightSinglet.lBranchLength;
            lGSM = lightSinglet.lGSM;
            MDLL = lightSinglet.MDLL;
            MDLH = heavySinglet.MDLH;
            // The paired type follows the light singlet: KappaOnly gives PairedKappa, and
            // LambdaOnly gives PairedLambda.
            clonType = lightSinglet.clonType == CloneType.KappaOnly ? CloneType.PairedKappa : CloneType.PairedLambda;
        }

        public CloneType ClonType => clonType;

        public double MDLH
        {
            get => mdlH;
            set => mdlH = value;
        }

        public double MDLL
        {
            get => mdlL;
            set => mdlL = value;
        }

        public PolymerPair<DegNucEnc, byte, PMFEnc, double[]> HeavyChainPair => heavyChainPair;

        public PolymerPair<DegNucEnc, byte, PMFEnc, double[]> LightChainPair => lightChainPair;

        public string[] UIDPair => uidPair;

        public double HBranchLength
        {
            get => hBranchLength;
            set => hBranchLength = value;
        }

        public double LBranchLength
        {
            get => lBranchLength;
            set => lBranchLength = value;
        }

        public GeneSegmentMarginals HGSM
        {
            get => hGSM;
            set => hGSM = value;
        }

        public GeneSegmentMarginals LGSM
        {
            get => lGSM;
            set => lGSM = value;
        }
    }
}
