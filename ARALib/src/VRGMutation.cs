/*
 * Extends a mutation with the region it lies in and converts it to and from one delimited text
 * line. ToString writes type, position, region and detail. FromString expects a read identifier in
 * front of those fields and returns it paired with the parsed mutation.
 */
using System;
using System.Text;

using Troschuetz.Random;
using Troschuetz.Random.Generators;
using Troschuetz.Random.Distributions.Continuous;
using Troschuetz.Random.Distributions.Discrete;

using TBKMath;
using CalriVan;

namespace ARALib
{
    public class VRGMutation : Mutation
    {
        public VRGRegion Region;

        public static string ToString(VRGMutation mutation, char delimiter = '\t')
        {
            // The "g" format writes the enum's name and the plain integer, matching what
            // Enum.Parse and Int32.Parse read back.
            return mutation.Type.ToString("g") + delimiter + mutation.Position.ToString("g") + delimiter +
                Enum.GetName(typeof(VRGRegion), mutation.Region) + delimiter + mutation.Detail;
        }

        public static Tuple<string, VRGMutation> FromString(string mutationString, char delimiter = '\t')
        {
            VRGMutation vrgm = new VRGMutation();
            string[] pm = mutationString.Split(delimiter);
            vrgm.Type = (MutationType)(Enum.Parse(typeof(MutationType), pm[1]));
            vrgm.Position = Int32.Parse(pm[2]);
            vrgm.Region = (VRGRegion)(Enum.Parse(typeof(VRGRegion), pm[3]));
            // Fields after the fourth are rejoined with the delimiter, so a Detail that contains
            // delimiters survives; "r1\tSubstitution\t5\tCDR1\tA\tG\t1\tK\tR" yields id "r1" and
            // Detail "A\tG\t1\tK\tR".
            StringBuilder sb = new StringBuilder(pm[4]);
            for(int i = 5; i < pm.Length; i++)
            {
                sb.Append(delimiter + pm[i]);
            }
            vrgm.Detail = sb.ToString();
            return new Tuple<string, VRGMutation>(pm[0], vrgm);
        }

        /// <summary>
        /// Outputs a string representation of a VRGMutation via polymorphism
        /// </summary>
        /// <returns>String representation</returns>
        public override string ToString()
        {
            return ToString(this);
        }
    }
}
