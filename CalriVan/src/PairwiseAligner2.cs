/*
 * Aligns two polymers with a three-state dynamic program driven by an alignment kernel, which
 * supplies the comparison, gap-open, gap-extend and unmatched scores. FillScoreMatrix must run
 * first: it sizes the score and traceback matrices, sets the cumulative unmatched scores for each
 * sequence's prefixes, fills every cell and returns the cell where traceback begins. TraceBack
 * then follows the stored pointers from that cell to build a PolymerPair whose two index maps list
 * the monomers step by step, optionally extended to the sequence ends. AddEnds rewrites an
 * existing pair's maps to include unaligned leading and trailing monomers.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using TBKMath;

namespace CalriVan
{
    public class PairwiseAligner2<U1, T1, U2, T2>
        where U1 : MonomerEncoder<T1>, new() where U2 : MonomerEncoder<T2>, new()
    {

        //SCORE MATRIX FIRST DIMENSION IS ROW (FIRST SEQUENCE)
        //LAST DIMENSION IS GAP STATE
        private double[,,] scoreMatrix;

        /// <summary>
        /// For each cell and state, this holds the predecessor state the best score came from, and
        /// -1 ends traceback. State 0 steps back one row (a query monomer against a gap), state 1
        /// steps back diagonally, and state 2 steps back one column.
        /// </summary>
        private int[,,] traceBackMatrix;

        //Score from start to the last base call
        //Length is incremented by 1
        private double[] cumulativeScore0;

        //Score from start to the last base call
        //Length is incremented by 1
        private double[] cumulativeScore1;

        /// <summary>
        /// Dimensions are the sequence lengths plus one, so row and column 0 stand for empty
        /// prefixes and cell (r, c) covers the first r query and c reference monomers.
        /// </summary>
        private int dimQuery;
        private int dimReference;

        private AlignmentKernel<U1, T1, U2, T2> kernel;

        public bool Verbose;

        public double AlignmentScore { get; protected set; }

        public PairwiseAligner2(AlignmentKernel<U1, T1, U2, T2> kernel)
        {
            this.kernel = kernel;
        }

        /// <summary>
        /// Fills cumulativeScore1 so that entry i is the score of leaving the first i reference
        /// monomers unmatched. A score below 1 takes priority and is charged per monomer, so -2
        /// with three monomers gives 0, -2, -4, -6. Otherwise a supplied array with one entry per
        /// matrix column is copied, and failing that the kernel's UnmatchedScoreArray1 is summed.
        /// </summary>
        private void setFirstRow(double score = 1.0, double[] cumulativeScores = null)
        {

            if (dimReference < 1) { return; }

            // This check runs before the score test, so a wrong-length array throws even when a
            // score below 1 would have ignored it.
            if (cumulativeScores != null && cumulativeScores.Length != dimReference)
            {
                throw new ArgumentOutOfRangeException("Argument cumulativeScores is the wrong length.");
            }

            if (score < 1.0)
            {
                cumulativeScore1[0] = 0;
                for (int i = 1; i < dimReference; i++)
                {
                    cumulativeScore1[i] = cumulativeScore1[i - 1] + score;
                }
                return;
            }

            if (cumulativeScores != null)
            {
                Array.Copy(cumulativeScores, cumulativeScore1, dimReference);
                return;
            }

            cumulativeScore1[0] = 0;
            for (int i = 1; i < dimReference; i++)
            {
                cumulativeScore1[i] = cumulativeScore1[i - 1] + kernel.UnmatchedScoreArray1[i - 1];
            }

        }

        /// <summary>
        /// Works like setFirstRow for the query side, summing UnmatchedScoreArray0 into
        /// cumulativeScore0 by default.
        /// </summary>
        private void setFirstColumn(double score = 1.0, double[] cumulativeScores = null)
        {

            if (dimQuery < 1) { return; }

            if (cumulativeScores != null && cumulativeScores.Length != dimQuery)
            {
                throw new ArgumentOutOfRangeException("Argument cumulativeScores is the wrong length.");
            }

            if (score < 1.0)
            {
                cumulativeScore0[0] = 0;
                for (int i = 1; i < dimQuery; i++)
                {
                    cumulativeScore0[i] = cumulativeScore0[i - 1] + score;
                }
                return;
            }

            if (cumulativeScores != null)
            {
                Array.Copy(cumulativeScores, cumulativeScore0, dimQuery);
                return;
            }

            cumulativeScore0[0] = 0;
            for (int i = 1; i < dimQuery; i++)
            {
                cumulativeScore0[i] = cumulativeScore0[i - 1] + kernel.UnmatchedScoreArray0[i - 1];
            }
        }

        /// <summary>
        /// Allocates all matrices afresh on each call from the kernel's current polymer lengths.
        /// leftLocal lets a match begin anywhere by paying the prefix unmatched scores, and
        /// rightLocal lets the alignment end at the best match cell instead of the final cell.
        /// Returns the row, column and state for TraceBack.
        /// </summary>
        public int[] FillScoreMatrix(double columnScore = 1, double rowScore = 1, double[] columnScores = null,
                double[] rowScores = null, bool leftLocal = true, bool rightLocal = true)
        {

            dimQuery = kernel.Polymer0.Seq.Length + 1;
            dimReference = kernel.Polymer1.Seq.Length + 1;
            scoreMatrix = new double[dimQuery, dimReference, 3];
            traceBackMatrix = new int[dimQuery, dimReference, 3];

            cumulativeScore0 = new double[dimQuery];
            cumulativeScore1 = new double[dimReference];

            // Both cumulative arrays must be set before the fill, which reads them for the border
            // cells and for local starts.
            setFirstColumn(columnScore, columnScores);
            setFirstRow(rowScore, rowScores);

            return fillScoreMatrix(leftLocal, rightLocal);

        }

        /// <summary>
        /// Fills the interior first, then the last row, the last column and the final cell, because
        /// overhangs past the end of either sequence are charged their unmatched scores rather than
        /// gap scores. Each state keeps the best of the states at its predecessor and records the
        /// winner, and since only a strictly larger score replaces the best, ties keep the lower
        /// state.
        /// </summary>
        private int[] fillScoreMatrix(bool leftLocal = true, bool rightLocal = true)
        {

            double matchScore;
            double candidateScore;
            double gapExtendScore;
            double expandScore;

            double mismatchScore = 0;

            int r = 0;
            int c = 0;
            // The origin holds the score of two empty prefixes in all three states and ends any
            // traceback.
            for (int state = 0; state < 3; state++)
            {
                scoreMatrix[r, c, state] = cumulativeScore0[0] + cumulativeScore1[0];
                traceBackMatrix[r, c, state] = -1;
            }

            r = 0;
            for (int state = 0; state < 3; state++)
            {
                for (c = 1; c < dimReference; c++)
                {
                    // In row 0 only state 2 is reachable, since it consumes reference monomers
                    // alone, and the other states get double.MinValue so that no maximisation
                    // picks them.
                    if (state == 2)
                    {
                        scoreMatrix[r, c, state] = cumulativeScore1[c] + cumulativeScore0[0];
                        traceBackMatrix[r, c, state] = -1;
                    }
                    else
                    {
                        scoreMatrix[r, c, state] = double.MinValue;
                        traceBackMatrix[r, c, state] = -1;
                    }
                }
            }
            traceBackMatrix[0, 1, 2] = -1;

            c = 0;
            for (int state = 0; state < 3; state++)
            {
                for (r = 1; r < dimQuery; r++)
                {
                    // This mirrors row 0: in column 0 only state 0, which consumes query monomers
                    // alone, is reachable.
                    if (state == 0)
                    {
                        scoreMatrix[r, c, state] = cumulativeScore0[r] + cumulativeScore1[0];
                        traceBackMatrix[r, c, state] = -1;
                    }
                    else
                    {
                        scoreMatrix[r, c, state] = double.MinValue;
                        traceBackMatrix[r, c, state] = -1;
                    }
                }
            }
            traceBackMatrix[1, 0, 0] = -1;

            // Interior cells exclude the last row and the last column, which are handled below.
            for (r = 1; r < dimQuery - 1; r++)
            {
                for (c = 1; c < dimReference - 1; c++)
                {

                    gapExtendScore = double.MinValue;
                    for (int state = 0; state < 3; state++)
                    {
                        // Moving down one row aligns query monomer r-1 against a gap; staying in
                        // state 0 costs a continued gap, and coming from state 1 or 2 costs an
                        // opened gap.
                        expandScore = scoreMatrix[r - 1, c, state] + ((state == 0) ?
                            kernel.ContinueGapScore1(r - 1, c - 1) : kernel.OpenGapScore1(r - 1, c - 1));

                        if (expandScore > gapExtendScore)
                        {
                            gapExtendScore = expandScore;
                            traceBackMatrix[r, c, 0] = state;
                        }
                        scoreMatrix[r, c, 0] = gapExtendScore;
                    }

                    matchScore = double.MinValue;
                    mismatchScore = kernel.ComparisonScore(r - 1, c - 1);
                    for (int state = 0; state < 3; state++)
                    {
                        candidateScore = scoreMatrix[r - 1, c - 1, state] + mismatchScore;
                        if (candidateScore > matchScore)
                        {
                            matchScore = candidateScore;
                            traceBackMatrix[r, c, 1] = state;
                        }
                    }
                    // As a local start, pairing r-1 with c-1 may instead begin a fresh alignment
                    // whose skipped prefixes are scored as unmatched, and -1 marks this cell as a
                    // traceback end. Example: prefixes worth -3 and -2 and a comparison of 4 give
                    // -1, which is kept only if it beats every extension.
                    if (leftLocal)
                    {
                        candidateScore = cumulativeScore0[r - 1] + cumulativeScore1[c - 1] + mismatchScore;
                        if (candidateScore > matchScore)
                        {
                            matchScore = candidateScore;
                            traceBackMatrix[r, c, 1] = -1;
                        }
                    }
                    scoreMatrix[r, c, 1] = matchScore;

                    gapExtendScore = double.MinValue;
                    for (int state = 0; state < 3; state++)
                    {
                        // Moving right one column aligns reference monomer c-1 against a gap, and
                        // state 2 is the continuing state.
                        expandScore = scoreMatrix[r, c - 1, state] + ((state == 2) ?
                            kernel.ContinueGapScore0(r - 1, c - 1) : kernel.OpenGapScore0(r - 1, c - 1));

                        if (expandScore > gapExtendScore)
                        {
                            gapExtendScore = expandScore;
                            traceBackMatrix[r, c, 2] = state;
                        }
                        scoreMatrix[r, c, 2] = gapExtendScore;
                    }
                }

            }
            // Stops traceback at the first diagonal cell so that no step through the origin, with
            // indices -1 and -1, is emitted; a later block that recomputes cell (1, 1) overwrites
            // this value.
            traceBackMatrix[1, 1, 1] = -1;

            // In the last row every query monomer is used, so the remaining reference monomers
            // form a trailing overhang.
            r = dimQuery - 1;
            for (c = 1; c < dimReference - 1; c++)
            {
                //last row
                gapExtendScore = double.MinValue;
                for (int state = 0; state < 3; state++)
                {
                    expandScore = scoreMatrix[r - 1, c, state] + ((state == 0) ?
                        kernel.ContinueGapScore1(r - 1, c - 1) : kernel.OpenGapScore1(r - 1, c - 1));

                    if (expandScore > gapExtendScore)
                    {
                        gapExtendScore = expandScore;
                        traceBackMatrix[r, c, 0] = state;
                    }
                    scoreMatrix[r, c, 0] = gapExtendScore;
                }

                matchScore = double.MinValue;
                mismatchScore = kernel.ComparisonScore(r - 1, c - 1);
                for (int state = 0; state < 3; state++)
                {
                    candidateScore = scoreMatrix[r - 1, c - 1, state] + mismatchScore;
                    if (candidateScore > matchScore)
                    {
                        matchScore = candidateScore;
                        traceBackMatrix[r, c, 1] = state;
                    }
                }
                if (leftLocal)
                {
                    candidateScore = cumulativeScore0[r - 1] + cumulativeScore1[c - 1] + mismatchScore;
                    if (candidateScore > matchScore)
                    {
                        matchScore = candidateScore;
                        traceBackMatrix[r, c, 1] = -1;
                    }
                }
                scoreMatrix[r, c, 1] = matchScore;

                gapExtendScore = double.MinValue;
                // The column step here adds the reference monomer's unmatched score, the
                // difference of adjacent cumulative entries, and considers only states 1 and 2 at
                // the left neighbour.
                for (int state = 1; state < 3; state++)
                {
                    expandScore = scoreMatrix[r, c - 1, state] + cumulativeScore1[c] - cumulativeScore1[c - 1];
                    if (expandScore > gapExtendScore)
                    {
                        gapExtendScore = expandScore;
                        traceBackMatrix[r, c, 2] = state;
                    }
                    scoreMatrix[r, c, 2] = gapExtendScore;
                }
            }

            //last column
            c = dimReference - 1;
            // In the last column all reference monomers are used, so moving down charges each
            // remaining query monomer its unmatched score instead of a gap score.
            for (r = 1; r < dimQuery - 1; r++)
            {
                gapExtendScore = double.MinValue;
                for (int state = 0; state < 3; state++)
                {
                    expandScore = scoreMatrix[r - 1, c, state] + cumulativeScore0[r] - cumulativeScore0[r - 1];
                    if (expandScore > gapExtendScore)
                    {
                        gapExtendScore = expandScore;
                        traceBackMatrix[r, c, 0] = state;
                    }
                    scoreMatrix[r, c, 0] = gapExtendScore;
                }

                matchScore = double.MinValue;
                mismatchScore = kernel.ComparisonScore(r - 1, c - 1);
                for (int state = 0; state < 3; state++)
                {
                    candidateScore = scoreMatrix[r - 1, c - 1, state] + mismatchScore;
                    if (candidateScore > matchScore)
                    {
                        matchScore = candidateScore;
                        traceBackMatrix[r, c, 1] = state;
                    }
                }
                if (leftLocal)
                {
                    candidateScore = cumulativeScore0[r - 1] + cumulativeScore1[c - 1] + mismatchScore;
                    if (candidateScore > matchScore)
                    {
                        matchScore = candidateScore;
                        traceBackMatrix[r, c, 1] = -1;
                    }
                }
                scoreMatrix[r, c, 1] = matchScore;

                gapExtendScore = double.MinValue;
                for (int state = 0; state < 3; state++)
                {
                    // In the last column this uses the same ContinueGapScore0 and OpenGapScore0
                    // as the interior.
                    expandScore = scoreMatrix[r, c - 1, state] + ((state == 2) ?
                     kernel.ContinueGapScore0(r - 1, c - 1) : kernel.OpenGapScore0(r - 1, c - 1));

                    if (expandScore > gapExtendScore)
                    {
                        gapExtendScore = expandScore;
                        traceBackMatrix[r, c, 2] = state;
                    }
                    scoreMatrix[r, c, 2] = gapExtendScore;
                }
            }
            //ending cell
            r = dimQuery - 1; c = dimReference - 1;
            // The final cell combines both overhang rules: its row step uses query unmatched
            // scores and its column step uses reference unmatched scores.
            gapExtendScore = double.MinValue;
            for (int state = 0; state < 3; state++)
            {
                expandScore = scoreMatrix[r - 1, c, state] + cumulativeScore0[r] - cumulativeScore0[r - 1];
                if (expandScore > gapExtendScore)
                {
                    gapExtendScore = expandScore;
                    traceBackMatrix[r, c, 0] = state;
                }
                scoreMatrix[r, c, 0] = gapExtendScore;
            }

            matchScore = double.MinValue;
            mismatchScore = kernel.ComparisonScore(r - 1, c - 1);
            for (int state = 0; state < 3; state++)
            {
                candidateScore = scoreMatrix[r - 1, c - 1, state] + mismatchScore;
                if (candidateScore > matchScore)
                {
                    matchScore = candidateScore;
                    traceBackMatrix[r, c, 1] = state;
                }
            }
            if (leftLocal)
            {
                candidateScore = cumulativeScore0[r - 1] + cumulativeScore1[c - 1] + mismatchScore;
                if (candidateScore > matchScore)
                {
                    matchScore = candidateScore;
                    traceBackMatrix[r, c, 1] = -1;
                }
            }
            scoreMatrix[r, c, 1] = matchScore;

            gapExtendScore = double.MinValue;
            for (int state = 0; state < 3; state++)
            {
                // As in the last row, the final reference monomer costs its unmatched score.
                expandScore = scoreMatrix[r, c - 1, state] + cumulativeScore1[c] - cumulativeScore1[c - 1];
                if (expandScore > gapExtendScore)
                {
                    gapExtendScore = expandScore;
                    traceBackMatrix[r, c, 2] = state;
                }
                scoreMatrix[r, c, 2] = gapExtendScore;
            }

            // Writes both matrices to files in the working directory.
            if (Verbose)
            {
                TBKMath.Utilities.WriteMatrixToDisk("ScoreMatrix.txt", scoreMatrix);
                TBKMath.Utilities.WriteMatrixToDisk("TraceBackMatrix.txt", traceBackMatrix);
            }

            return GetTracebackStart(rightLocal);
        }

        /// <summary>
        /// Returns {row, column, state} and sets AlignmentScore. With rightLocal, it scans every
        /// match cell for the largest gain over leaving both prefixes unmatched, starting from 0 so
        /// that only positive gains qualify; if none does, row and column stay -1 and TraceBack
        /// returns null. The whole-sequence unmatched totals are then added back: a cell score of 5
        /// with prefixes -3 and -2 and totals -6 and -4 gives a gain of 10 and an AlignmentScore of
        /// 0.
        /// </summary>
        private int[] GetTracebackStart(bool rightLocal)
        {

            double start = double.MinValue;

            int startRow = -1;
            int startCol = -1;
            int finalRow = dimQuery - 1;
            int finalCol = dimReference - 1;
            int[] returnValue = new int[3];

            double tempScore = 0.0;
            start = tempScore;

            if (rightLocal)
            {
                //Find the maximal score.
                //This looks silly because we have to account for extended gaps.
                returnValue[2] = 1;
                for (int x = 0; x < dimQuery; x++)
                {
                    for (int y = 0; y < dimReference; y++)
                    {
                        tempScore = scoreMatrix[x, y, 1] - cumulativeScore0[x] - cumulativeScore1[y];
                        if (tempScore > start)
                        {
                            start = tempScore;
                            startRow = x;
                            startCol = y;
                        }
                    }
                }
                AlignmentScore = start + cumulativeScore0[finalRow] + cumulativeScore1[finalCol];
                returnValue[0] = startRow;
                returnValue[1] = startCol;
                return returnValue;
            }

            // For a global end, the final cell is used with the state whose score beats aligning
            // nothing; if no state does, the state stays 0 and AlignmentScore is that baseline.
            returnValue[0] = finalRow;
            returnValue[1] = finalCol;
            start = tempScore = cumulativeScore0[finalRow] + cumulativeScore1[finalCol];
            //Find the maximal score.
            //This looks silly because we have to account for extended gaps.
            for (int i = 0; i < 3; i++)
            {
                if (scoreMatrix[finalRow, finalCol, i] > start)
                {
                    start = scoreMatrix[finalRow, finalCol, i];
                    returnValue[2] = i;
                }
            }
            AlignmentScore = start;
            return returnValue;
        }

        /// <summary>
        /// Follows the pointers back from start to a -1 pointer, pushing row-1, col-1 and the cell
        /// score for every step; the stacks then reverse the steps into start-to-end order. In a
        /// gap step the index of the sequence that does not advance is pushed unchanged, so a gap
        /// shows as that index repeating, or as -1 at an edge. Returns null when start holds a
        /// negative row or column.
        /// </summary>
        public PolymerPair<U1, T1, U2, T2> TraceBack(int[] start, bool extendLeft = false, bool extendRight = false)
        {

            if (start[0] < 0 || start[1] < 0)
            {
                return null;
            }

            int currRow = start[0];
            int currCol = start[1];
            // Without a third element, the walk begins in the match state.
            int currState = 1;
            if (start.Length > 2) { currState = start[2]; }
            Stack<int> posList0 = new Stack<int>();
            Stack<int> posList1 = new Stack<int>();
            Stack<double> scoreStack = new Stack<double>();

            int nextState = -1;
            // Ends as the step count minus one, which is the map index of the last core step; left
            // extension shifts it.
            int rightExtend = -1;

            while (currState > -1)
            {
                nextState = traceBackMatrix[currRow, currCol, currState];
                scoreStack.Push(scoreMatrix[currRow, currCol, currState]);
                posList0.Push(currRow - 1);
                posList1.Push(currCol - 1);
                switch (currState)
                {
                    case 0:
                        currRow--;
                        break;
                    case 1:
                        currRow--;
                        currCol--;
                        break;
                    case 2:
                        currCol--;
                        break;
                    default:
                        break;
                }
                currState = nextState;
                rightExtend++;
            }

            int leftExtend = 0;

            // Walks diagonally from where traceback stopped toward the origin, then along
            // whichever edge remains. Each pair is pushed with a score lowered by that step's
            // comparison or unmatched score, so the prefix lands in the map ahead of the core
            // alignment.
            if (extendLeft)
            {
                int extendDist = 0;
                double currentScore = scoreStack.Peek();
                while (currRow > 0 || currCol > 0)
                {
                    posList0.Push(currRow - 1);
                    posList1.Push(currCol - 1);
                    if (currRow > 0 && currCol > 0) //both
                    {
                        currentScore -= kernel.ComparisonScore(currRow, currCol);
                        currRow--;
                        currCol--;
                    }
                    else if (currRow > 0) //row only
                    {
                        currentScore -= (cumulativeScore0[currRow] - cumulativeScore0[currRow - 1]);
                        currRow--;
                    }
                    else //column only
                    {
                        currentScore -= (cumulativeScore1[currCol] - cumulativeScore1[currCol - 1]);
                        currCol--;
                    }
                    scoreStack.Push(currentScore);
                    extendDist++;
                }
                // AlignmentLeft becomes the map index where the core alignment starts, and
                // AlignmentRight moves by the same amount.
                leftExtend += extendDist;
                rightExtend += extendDist;
            }

            List<int> pl0 = new List<int>();
            List<int> pl1 = new List<int>();
            List<double> scoreL = new List<double>();

            int numPairs = posList0.Count;
            for (int i = 0; i < numPairs; i++)
            {
                pl0.Add(posList0.Pop());
                pl1.Add(posList1.Pop());
                scoreL.Add(scoreStack.Pop());
            }
            // Right extension continues the running score from the last step's score.
            double currentOurScore = scoreL.Last();
            // These are the matrix row and column just past the last aligned monomers.
            currRow = pl0.Last() + 1; //alignment ends here
            currCol = pl1.Last() + 1;

            // Extends diagonally until one sequence is exhausted, then continues along the other
            // alone, adding comparison or unmatched scores while the exhausted side's index
            // repeats. Example: with lengths 10 and 8 and a start at matrix cell (6, 5), this adds
            // (6,5), (7,6), (8,7), then (9,7).
            if (extendRight)
            {
                while (currRow < kernel.Polymer0.Seq.Length || currCol < kernel.Polymer1.Seq.Length)
                {
                    if (currRow < kernel.Polymer0.Seq.Length && currCol < kernel.Polymer1.Seq.Length)
                    {
                        currRow++;
                        currCol++;
                        currentOurScore += kernel.ComparisonScore(currRow - 1, currCol - 1);
                        scoreL.Add(currentOurScore);
                    }
                    else if (currRow < kernel.Polymer0.Seq.Length)
                    {
                        currRow++;
                        currentOurScore += (cumulativeScore0[currRow] - cumulativeScore0[currRow - 1]);
                        scoreL.Add(currentOurScore);
                    }
                    else
                    {
                        currCol++;
                        currentOurScore += (cumulativeScore1[currCol] - cumulativeScore1[currCol - 1]);
                        scoreL.Add(currentOurScore);
                    }

                    pl0.Add(currRow - 1);
                    pl1.Add(currCol - 1);
                }
            }
            int[][] map = new int[2][];
            map[0] = pl0.ToArray();
            map[1] = pl1.ToArray();

            double[] score = scoreL.ToArray();

            // Map entries index both polymers in alignment order, and Score holds the running
            // score at each entry.
            PolymerPair<U1, T1, U2, T2> returnValue = new PolymerPair<U1, T1, U2, T2>(kernel.Polymer0, kernel.Polymer1, map[0], map[1]);
            returnValue.Score = score;
            returnValue.AlignmentScore = AlignmentScore;
            returnValue.AlignmentLeft = leftExtend;
            returnValue.AlignmentRight = rightExtend;
            return returnValue;
        }

        /// <summary>
        /// Rewrites pair.Map to add the monomers before and after the aligned region. Returns the
        /// number of prepended entries, or -1 when the map is null, empty or does not have two
        /// rows. At an end where either sequence already reaches its edge, the overhangs are paired
        /// index by index and padded with -1. Otherwise, setting conditional0 or conditional1
        /// leaves that sequence's overhang out, and setting both adds nothing at that end.
        /// </summary>
        public int AddEnds(PolymerPair<U1, T1, U2, T2> pair, bool conditional0, bool conditional1)
        {

            if (pair.Map == null || pair.Map.Length == 0)
            {
                return -1;
            }

            if (pair.Map.Length != 2)
            {
                Console.WriteLine("Fatal error: this method is for new format of Map.");
                return -1;
            }
            int[] list0 = pair.Map[0];
            int[] list1 = pair.Map[1];

            //repurposing this int
            int numExtends = Math.Max(list0[0], list1[0]);

            int lastIndex0 = pair.Map[0].Last();
            int lastIndex1 = pair.Map[1].Last();

            // A value of 1 means that the last mapped index is that sequence's final monomer, and
            // larger values count the trailing monomers plus one.
            int numExtendsEnd = Math.Max(pair.Polymer0.Seq.Length - lastIndex0, pair.Polymer1.Seq.Length - lastIndex1);

            // Returns early when no leading entries are needed and both maps already end at their
            // final monomers.
            if (numExtends == 0 && numExtendsEnd == 1)
            {
                return 0;
            }

            List<int> newList0 = new List<int>(pair.Map[0].Length + numExtends + numExtendsEnd);
            List<int> newList1 = new List<int>(pair.Map[0].Length + numExtends + numExtendsEnd);

            int dist0 = pair.Map[0][0];
            int dist1 = pair.Map[1][0];
            if (Math.Min(dist0, dist1) == 0)
            {
                // Right-aligns the prefixes against the core: first indices 3 and 0 prepend 0, 1,
                // 2 for Polymer0 and -1, -1, -1 for Polymer1.
                for (int i = -numExtends; i < 0; i++)
                {
                    newList0.Add((i + dist0) > -1 ? i + dist0 : -1);
                    newList1.Add((i + dist1) > -1 ? i + dist1 : -1);
                }
            }
            else
            {
                if (!conditional0)
                {
                    if (!conditional1)
                    {
                        // Pairs both overhangs diagonally, so first indices 3 and 1 give 0, 1, 2
                        // against -1, -1, 0.
                        for (int i = -numExtends; i < 0; i++)
                        {
                            newList0.Add((i + dist0) > -1 ? i + dist0 : -1);
                            newList1.Add((i + dist1) > -1 ? i + dist1 : -1);
                        }
                    }
                    else
                    {
                        // Only Polymer0's prefix is added, each monomer against a gap.
                        numExtends = dist0;
                        for (int i = -numExtends; i < 0; i++)
                        {
                            newList0.Add(i + dist0);
                            newList1.Add(-1);
                        }
                    }
                }
                else
                {
                    if (!conditional1)
                    {
                        // Only Polymer1's prefix is added, each monomer against a gap.
                        numExtends = dist1;
                        for (int i = -numExtends; i < 0; i++)
                        {
                            newList0.Add(-1);
                            newList1.Add(i + dist1);
                        }
                    }
                    else
                    {
                        // Neither prefix is added, so the method returns 0.
                        numExtends = 0;
                    }
                }
            }

            newList0.AddRange(list0);
            newList1.AddRange(list1);

            // For the trailing entries, lengths 10 and 8 with last indices 6 and 7 give
            // numExtendsEnd 4, so Polymer0 gains 7, 8, 9 against -1 three times.
            if (Math.Min(pair.Polymer0.Seq.Length - lastIndex0, pair.Polymer1.Seq.Length - lastIndex1) == 1)
            {
                for (int i = 1; i < numExtendsEnd; i++)
                {
                    newList0.Add(lastIndex0 + i < pair.Polymer0.Seq.Length ? lastIndex0 + i : -1);
                    newList1.Add(lastIndex1 + i < pair.Polymer1.Seq.Length ? lastIndex1 + i : -1);
                }
            }
            else
            {
                if (!conditional0)
                {
                    if (!conditional1)
                    {
                        for (int i = 1; i < numExtendsEnd; i++)
                        {
                            newList0.Add(lastIndex0 + i < pair.Polymer0.Seq.Length ? lastIndex0 + i : -1);
                            newList1.Add(lastIndex1 + i < pair.Polymer1.Seq.Length ? lastIndex1 + i : -1);
                        }
                    }
                    else
                    {
                        // Only Polymer0's suffix is appended, against gaps.
                        numExtendsEnd = pair.Polymer0.Seq.Length - lastIndex0;
                        for (int i = 1; i < numExtendsEnd; i++)
                        {
                            newList0.Add(lastIndex0 + i);
                            newList1.Add(-1);
                        }
                    }
                }
                else
                {
                    if (!conditional1)
                    {
                        numExtendsEnd = pair.Polymer1.Seq.Length - lastIndex1;
                        for (int i = 1; i < numExtendsEnd; i++)
                        {
                            newList0.Add(-1);
                            newList1.Add(lastIndex1 + i);
                        }
                    }
                    else
                    {
                        // Neither suffix is appended.
                        numExtendsEnd = 1;
                    }
                }
            }

            pair.Map = new int[][] { newList0.ToArray(), newList1.ToArray() };

            return numExtends;
        }
    }
}
