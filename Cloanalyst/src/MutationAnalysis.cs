/*
 * Keeps observed and expected mutation amounts for the CDR and FR regions, each split into S and
 * R, in a nested dictionary that the constructor fills with zeros. Normalize then turns each
 * amount into a share of its total and saves the observed total.
 */
using System.Windows;
using System.Collections.Generic;

namespace Cloanalyst
{
    public class MutationAnalysis
    {
        /// <summary>
        /// Keys go region ("CDR"/"FR"), then selection ("S"/"R"), then "O" or "E". Normalize
        /// indexes all eight entries directly, so they must exist.
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, double>>> Data;
        public int TotalObs;

        //info
        public double[] Times;

        //Constructor
        public MutationAnalysis()
        {
            Times = new double[2];
            // s for selected, r for rejected, o for obs, e for exp

            Data = new Dictionary<string, Dictionary<string, Dictionary<string, double>>>();
            Data.Add("CDR", new Dictionary<string, Dictionary<string, double>>());
            Data.Add("FR", new Dictionary<string, Dictionary<string, double>>());
            Data["CDR"].Add("S", new Dictionary<string, double>());
            Data["CDR"].Add("R", new Dictionary<string, double>());
            Data["FR"].Add("S", new Dictionary<string, double>());
            Data["FR"].Add("R", new Dictionary<string, double>());
            Data["CDR"]["S"].Add("O", 0.0);
            Data["CDR"]["S"].Add("E", 0.0);
            Data["CDR"]["R"].Add("O", 0.0);
            Data["CDR"]["R"].Add("E", 0.0);
            Data["FR"]["S"].Add("O", 0.0);
            Data["FR"]["S"].Add("E", 0.0);
            Data["FR"]["R"].Add("O", 0.0);
            Data["FR"]["R"].Add("E", 0.0);
        }

        //Methods
        public void Normalize()
        {
            Normalize(this);
        }
        public static void Normalize(MutationAnalysis ma)
        {
            double totObs = 0.0;
            double totExp = 0.0;

            //count observed and expected
            foreach (KeyValuePair<string, Dictionary<string, Dictionary<string, double>>> region in ma.Data)
            {
                foreach (KeyValuePair<string, Dictionary<string, double>> selection in region.Value)
                {
                    // Sums cover every selection in every region, e.g. observed 3, 1, 4, 2 give
                    // totObs 10.
                    totObs += selection.Value["O"];
                    totExp += selection.Value["E"];
                }
            }

            //percentify mutations for each region
            foreach (string region in new string[] { "CDR", "FR" })
                foreach (string selection in new string[] { "R", "S" })
                {
                    // With totals of zero, each entry becomes 0/0, which is NaN. With totObs 10,
                    // an observed 3 becomes 0.3.
                    ma.Data[region][selection]["E"] /= totExp;
                    ma.Data[region][selection]["O"] /= totObs;
                }
            // Holds the total from before normalization. The cast drops any fraction, so 10.7
            // becomes 10.
            ma.TotalObs = (int)totObs;
        }
    }
}
