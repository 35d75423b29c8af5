/*
 * Holds one mutation record and converts it to and from a delimited line. Detail is kept as the
 * whole rest of the line, so its own tab-separated fields survive the round trip.
 */
using CalriVan;
using System;
using System.Text;

namespace CalriVan
{
    public class Mutation
    {
        public MutationType Type;
        public int Position;
        public string Detail;

        public static string ToString(Mutation mutation, char delimiter = '\t')
        {
            return mutation.Type.ToString("g")+delimiter.ToString()+mutation.Position.ToString("g")+delimiter.ToString()+mutation.Detail;
        }

        /// <summary>
        /// The line must have a key before the type: key, type name, position, then detail, and the
        /// key comes back as Item1. For example, "s1\tInsertion\t12\t2\tAG" gives key s1, Insertion
        /// at 12 and Detail "2\tAG". ToString writes no key, so its output needs one prepended
        /// before it can be read back, and a line with fewer than four fields throws.
        /// </summary>
        public static Tuple<string, Mutation> FromString(string mutationString, char delimiter = '\t')
        {
            Mutation mutation = new Mutation();
            string[] tokens = mutationString.Split(delimiter);

            mutation.Type = (MutationType)Enum.Parse(typeof(MutationType), tokens[1]);
            mutation.Position = int.Parse(tokens[2]);

            StringBuilder sb = new StringBuilder(tokens[3]);
            for (int ii = 4; ii < tokens.Length; ii++)
            {
                sb.Append(delimiter.ToString() + tokens[ii]);
            }

            mutation.Detail = sb.ToString();

            return new Tuple<string, Mutation>(tokens[0], mutation);
        }

        public override string ToString()
        {
            return ToString(this);
        }
    }
}
