// Stand-in for the outside TBKMath library (not served by any package registry): a search tree
// over a set of sequences built from asymmetric all-pairs alignment scores.
using System.Collections.Generic;

namespace TBKMath
{
    /// <summary>
    /// Arranges members into a search tree under a root named "NULL" that stands for no member.
    /// Each node is a member (Name = member.ToString(), Contents = the member); the members below a
    /// node are those it represents best, so a search can stop at a node that scores poorly.
    /// <para>
    /// Scores are asymmetric: scores[a][b] is the score of b, as the query, aligned to a, as the
    /// searched sequence. The loss of query m at representative r is scores[m][m] - scores[r][m],
    /// how much worse m fares against r than against itself.
    /// </para>
    /// <para>
    /// A block is a set of unresolved members hanging from one node. At first every member hangs
    /// from the root in one block. Refine splits each block of two or more: its medoid (least total
    /// loss) and the member the medoid represents worst become representatives that stay where they
    /// are, and every other member moves below the representative where its loss is smaller (the
    /// medoid on a tie), on a branch as long as that loss. Each representative's new children form
    /// the next blocks, so block sizes fall with every call.
    /// </para>
    /// </summary>
    public class SearchTreeAsymmetric<T>
    {
        private readonly Dictionary<T, Dictionary<T, double>> scores;
        private readonly Tree<T> root;
        private readonly Dictionary<T, Tree<T>> nodes = new Dictionary<T, Tree<T>>();
        private List<List<T>> blocks = new List<List<T>>();

        public SearchTreeAsymmetric(HashSet<T> members, Dictionary<T, Dictionary<T, double>> scores)
        {
            this.scores = scores;
            root = Tree<T>.Node("NULL", default(T));
            List<T> block = new List<T>();
            foreach (T member in members)
            {
                Tree<T> node = Tree<T>.Node(member.ToString(), member);
                root.AddChild(node);
                nodes.Add(member, node);
                block.Add(member);
            }
            blocks.Add(block);
        }

        /// <summary>The search tree; its root is named "NULL".</summary>
        public Tree<T> Tree
        {
            get { return root; }
        }

        /// <summary>Size of the largest unresolved block (0 when none is left).</summary>
        public int ComputeMaxBlockSize()
        {
            int max = 0;
            foreach (List<T> block in blocks)
            {
                if (block.Count > max)
                {
                    max = block.Count;
                }
            }
            return max;
        }

        /// <summary>Splits every block of two or more members in two, one level further down.</summary>
        public void Refine()
        {
            List<List<T>> next = new List<List<T>>();
            foreach (List<T> block in blocks)
            {
                if (block.Count < 2)
                {
                    continue;
                }
                T medoid = block[0];
                double bestTotal = double.PositiveInfinity;
                foreach (T r in block)
                {
                    double total = 0;
                    foreach (T m in block)
                    {
                        total += loss(m, r);
                    }
                    if (total < bestTotal)
                    {
                        bestTotal = total;
                        medoid = r;
                    }
                }
                T farthest = default(T);
                double worst = double.NegativeInfinity;
                foreach (T m in block)
                {
                    if (!EqualityComparer<T>.Default.Equals(m, medoid) && loss(m, medoid) > worst)
                    {
                        worst = loss(m, medoid);
                        farthest = m;
                    }
                }

                List<T> underMedoid = new List<T>();
                List<T> underFarthest = new List<T>();
                foreach (T m in block)
                {
                    if (EqualityComparer<T>.Default.Equals(m, medoid) || EqualityComparer<T>.Default.Equals(m, farthest))
                    {
                        continue;
                    }
                    double toMedoid = loss(m, medoid);
                    double toFarthest = loss(m, farthest);
                    Tree<T> node = nodes[m];
                    node.Parent.Children.Remove(node);
                    if (toMedoid <= toFarthest)
                    {
                        node.BranchLength = toMedoid;
                        nodes[medoid].AddChild(node);
                        underMedoid.Add(m);
                    }
                    else
                    {
                        node.BranchLength = toFarthest;
                        nodes[farthest].AddChild(node);
                        underFarthest.Add(m);
                    }
                }
                next.Add(underMedoid);
                next.Add(underFarthest);
            }
            blocks = next;
        }

        /// <summary>
        /// Sets result[member] for every member: the flag pairFlags[member][parent] of the member
        /// and the member above it, or false for a member hanging from the root.
        /// </summary>
        public void AllocateCompatibilities(Dictionary<T, Dictionary<T, bool>> pairFlags, Dictionary<T, bool> result)
        {
            foreach (KeyValuePair<T, Tree<T>> kvp in nodes)
            {
                Tree<T> parent = kvp.Value.Parent;
                result[kvp.Key] = parent != root && pairFlags[kvp.Key][parent.Contents];
            }
        }

        /// <summary>
        /// Follows, for every member as the query, the greedy route a search takes from the root:
        /// at each node it steps to the child against which the member scores best, until it
        /// reaches the member itself or a leaf. Returns, per member, the nodes on its route with
        /// the member's score against each.
        /// </summary>
        public static Dictionary<T, Dictionary<T, double>> ExamineTracebacks(Tree<T> tree, Dictionary<T, Dictionary<T, double>> scores)
        {
            Dictionary<T, Dictionary<T, double>> routes = new Dictionary<T, Dictionary<T, double>>();
            List<T> members = new List<T>();
            collectMembers(tree, members);
            foreach (T m in members)
            {
                Dictionary<T, double> route = new Dictionary<T, double>();
                Tree<T> node = tree;
                while (node.Children.Count > 0)
                {
                    Tree<T> best = null;
                    double bestScore = double.NegativeInfinity;
                    foreach (Tree<T> child in node.Children)
                    {
                        double s = scores[child.Contents][m];
                        if (best == null || s > bestScore)
                        {
                            best = child;
                            bestScore = s;
                        }
                    }
                    route.Add(best.Contents, bestScore);
                    if (EqualityComparer<T>.Default.Equals(best.Contents, m))
                    {
                        break;
                    }
                    node = best;
                }
                routes.Add(m, route);
            }
            return routes;
        }

        private static void collectMembers(Tree<T> tree, List<T> members)
        {
            foreach (Tree<T> child in tree.Children)
            {
                members.Add(child.Contents);
                collectMembers(child, members);
            }
        }

        private double loss(T query, T representative)
        {
            return scores[query][query] - scores[representative][query];
        }
    }
}
