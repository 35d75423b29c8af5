// Stand-in for the outside TBKMath library (not served by any package registry): collections of
// scored items, with the members the project calls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace TBKMath
{
    /// <summary>An item paired with its score.</summary>
    public class ScoredObject<T>
    {
        public double Score { get; set; }

        public T Item { get; set; }
    }

    /// <summary>
    /// Scored items that track the best score. Revalidate drops items scoring more than Threshold
    /// below TopScore; ExponentiateAndNormalize turns log scores into probabilities. Items are
    /// named by their ToString().
    /// </summary>
    public class ScoreManager2<T>
    {
        private List<ScoredObject<T>> items = new List<ScoredObject<T>>();
        private ScoredObject<T> top;

        /// <param name="isNormalized">
        /// Whether the scores to be added are already probabilities summing to 1 (IsNormalized),
        /// so that ExponentiateAndNormalize is not needed.
        /// </param>
        public ScoreManager2(bool isNormalized)
        {
            IsNormalized = isNormalized;
            Threshold = double.PositiveInfinity;
            TopScore = double.NegativeInfinity;
        }

        /// <summary>Width of the window below TopScore that Revalidate keeps; unlimited by default.</summary>
        public double Threshold { get; set; }

        /// <summary>Best score so far; Add raises it, and it may be seeded.</summary>
        public double TopScore { get; set; }

        /// <summary>The item with the highest score (the first added among equals); default when empty.</summary>
        public T TopItem
        {
            get { return top == null ? default(T) : top.Item; }
        }

        public int Count
        {
            get { return items.Count; }
        }

        /// <summary>True when the scores are probabilities summing to 1.</summary>
        public bool IsNormalized { get; private set; }

        public void Add(T item, double score)
        {
            Add(new ScoredObject<T> { Item = item, Score = score });
        }

        public void Add(ScoredObject<T> scoredObject)
        {
            items.Add(scoredObject);
            if (top == null || scoredObject.Score > top.Score)
            {
                top = scoredObject;
            }
            if (scoredObject.Score > TopScore)
            {
                TopScore = scoredObject.Score;
            }
        }

        /// <summary>Drops the items whose score is below TopScore - Threshold.</summary>
        public void Revalidate()
        {
            double cutoff = TopScore - Threshold;
            items.RemoveAll(so => so.Score < cutoff);
            findTop();
        }

        /// <summary>Orders the items by score, best first; equal scores keep their order.</summary>
        public void Sort()
        {
            items = items.OrderByDescending(so => so.Score).ToList();
        }

        /// <summary>Removes the first entry holding the item; false if there is none.</summary>
        public bool Remove(T item)
        {
            int index = items.FindIndex(so => EqualityComparer<T>.Default.Equals(so.Item, item));
            if (index < 0)
            {
                return false;
            }
            items.RemoveAt(index);
            findTop();
            return true;
        }

        /// <summary>Sets TopScore to the highest score held (negative infinity when empty).</summary>
        public void RecomputeTopScore()
        {
            TopScore = top == null ? double.NegativeInfinity : top.Score;
        }

        public bool ContainsItemNamed(string name)
        {
            return items.Exists(so => hasName(so, name));
        }

        /// <summary>The first item with the name; default when there is none.</summary>
        public T ItemByName(string name)
        {
            ScoredObject<T> found = items.Find(so => hasName(so, name));
            return found == null ? default(T) : found.Item;
        }

        private static bool hasName(ScoredObject<T> so, string name)
        {
            return so.Item != null && so.Item.ToString() == name;
        }

        /// <summary>
        /// Replaces each (log) score s by exp(s - max) / sum, so the scores become probabilities
        /// summing to 1, and sets IsNormalized and TopScore accordingly.
        /// </summary>
        public void ExponentiateAndNormalize()
        {
            if (items.Count > 0)
            {
                double max = top.Score;
                double sum = 0;
                foreach (ScoredObject<T> so in items)
                {
                    so.Score = Math.Exp(so.Score - max);
                    sum += so.Score;
                }
                foreach (ScoredObject<T> so in items)
                {
                    so.Score /= sum;
                }
                TopScore = top.Score;
            }
            IsNormalized = true;
        }

        public IEnumerator<ScoredObject<T>> GetEnumerator()
        {
            return items.GetEnumerator();
        }

        private void findTop()
        {
            top = null;
            foreach (ScoredObject<T> so in items)
            {
                if (top == null || so.Score > top.Score)
                {
                    top = so;
                }
            }
        }
    }

    /// <summary>Keeps the highest-scoring item seen.</summary>
    public class ScoreKeeper<T>
    {
        private double topScore = double.NegativeInfinity;
        private bool any;

        /// <summary>The item with the highest score (the first added among equals); default when empty.</summary>
        public T TopItem { get; private set; }

        public void Add(T item, double score)
        {
            if (!any || score > topScore)
            {
                TopItem = item;
                topScore = score;
                any = true;
            }
        }
    }
}
