/*
 * Builds a stacked column of progress rows on one canvas: a total row at the top and one row per
 * worker thread below it, numbered from 1. SetProgressIndicators sets each row's maximum from its
 * task count, and IncrementProgressBar moves a row and the total together. ClearProgressBar and
 * ClearAll reset bars through each row's Dispatcher, so they can be called from a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RallaRio
{
    public class ParseCompletedEventArgs : EventArgs
    {
        public Object OutData;
    }

    public partial class ParallelProgressIndicator : UserControl
    {

        public ProgressBarWithTextBox[] progressIndicators;
        public ProgressBarWithTextBox mainProgressIndicator;
        private object lockObject = new object();

        public ParallelProgressIndicator(int nThreads)
        {
            InitializeComponent();
            double firstRowTop = 25;

            mainProgressIndicator = new ProgressBarWithTextBox(canvas, firstRowTop);
            double rowStep = 20;
            mainProgressIndicator.ProgressBar.Minimum = 0;
            mainProgressIndicator.ProgressBar.Value = 0;

            progressIndicators = new ProgressBarWithTextBox[nThreads];
            for (int i = 0; i < nThreads; i++)
            {
                // Row i sits at 25 + (i + 1.5) * 20, so row 0 is at 55, which leaves a 30-high gap
                // under the total row at 25.
                progressIndicators[i] = new ProgressBarWithTextBox(canvas, firstRowTop + (i + 1.5) * rowStep);
                progressIndicators[i].ProgressBar.Minimum = 0;
                progressIndicators[i].ProgressBar.Value = 0;
                progressIndicators[i].ThreadIDBox.Text = (i + 1).ToString();
            }

            // With nThreads = 2, the last row is at 75 and the height is 3.5 * 20 + 25 = 95, one
            // step past that row.
            canvas.Height = (nThreads + 1.5) * rowStep + firstRowTop;
            Height = canvas.Height;

            canvas.Width = 300;
            Width = canvas.Width;
        }

        /// <summary>
        /// values[i] sizes row i, so values must have no more entries than there are rows. If
        /// totalNumTasks is zero or negative (the default is -1), the total row's maximum is the
        /// sum of values.
        /// </summary>
        public void SetProgressIndicators(List<int> values, int totalNumTasks = -1)
        {
            int progressSum = 0;

            for (int i = 0; i < values.Count; i++)
            {
                progressIndicators[i].ProgressBar.Maximum = values[i];
                progressIndicators[i].ProgressBar.Value = 0;
                progressIndicators[i].TaskCountBox.Text = values[i].ToString();
                progressSum += values[i];
            }

            mainProgressIndicator.ProgressBar.Value = 0;
            if (totalNumTasks > 0)
            {
                mainProgressIndicator.ProgressBar.Maximum = totalNumTasks;
                mainProgressIndicator.TaskCountBox.Text = totalNumTasks.ToString();
            }
            else
            {
                mainProgressIndicator.ProgressBar.Maximum = values.Sum();
                mainProgressIndicator.TaskCountBox.Text = progressSum.ToString();
            }

            mainProgressIndicator.ThreadIDBox.Text = "all";
        }

        /// <summary>
        /// The same increment goes to row i and to the total row, so the total keeps pace with the
        /// rows.
        /// </summary>
        public void IncrementProgressBar(int i, double increment)
        {
            progressIndicators[i].ProgressBar.Value += increment;
            this.mainProgressIndicator.ProgressBar.Value += increment;
        }

        public void ClearProgressBar(int i)
        {
            progressIndicators[i].Dispatcher.Invoke(new Action(() => progressIndicators[i].ProgressBar.Value = 0));
        }

        public void ClearAll()
        {
            mainProgressIndicator.Dispatcher.Invoke(new Action(() => mainProgressIndicator.ProgressBar.Value = 0));
            foreach (var pBar in progressIndicators)
            {
                pBar.Dispatcher.Invoke(new Action(() => pBar.ProgressBar.Value = 0));
            }
        }
    }
}
