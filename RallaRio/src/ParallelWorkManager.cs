using System.Collections.Generic;
using System;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RallaRio
{
    public delegate void WorkCompletedEventHandler<T>(Object sender, WorkCompletedEventArgs<T> e);

    public delegate void AllWorkCompletedEventHandler<T>(Object sender, WorkCompletedEventArgs<T> e);

    public class WorkCompletedEventArgs<T> : EventArgs
    {
        public WorkCompletedEventArgs(List<T> results, List<String> exceptions, int indicatorIndex)
        {
            Results = results;
            Exceptions = exceptions;
            IndicatorIndex = indicatorIndex;
        }

        public List<T> Results;
        public List<String> Exceptions;
        public int IndicatorIndex;
    }

    public class StepCompletedEventArgs : EventArgs
    {
        public int ID;

        public StepCompletedEventArgs(int i)
        {
            ID = i;
        }
    }

    public delegate void StepCompletedEventHandler(Object sender, StepCompletedEventArgs e);

    /// <summary>
    /// Runs chunks of T on at most maxNumThreads background threads, reusing a thread's progress
    /// bar for the next chunk when one finishes, and collects U results.
    /// </summary>
    public class ParallelWorkManager<T, U>
    {
        public List<U> AggregatedResults;
        public List<String> AggregatedExceptions;
        int nextPacketNumber;
        private int nActiveWorkers = 0;
        int maxNumberThreads;
        public ParallelProgressIndicator PPI;
        object lockObject = new object();

        public event AllWorkCompletedEventHandler<U> AllWorkCompletedEvent;

        private List<IEnumerable<T>> data;
        private Worker<T, U> worker;

        private int numPackets;

        private List<int> taskSize;

        public ParallelWorkManager(IEnumerable<IEnumerable<T>> data, Worker<T, U> worker, int maxNumThreads)
        {
            this.worker = worker;
            numPackets = data.Count(); //the number of chunks of data which each receive their own worker
            this.data = data.ToList();
            this.maxNumberThreads = maxNumThreads;
            // Never more bars than chunks: 2 chunks with 8 threads gives 2 bars.
            int PPINumIndicators = Math.Min(numPackets, this.maxNumberThreads);
            PPI = new ParallelProgressIndicator(PPINumIndicators);

            taskSize = new List<int>();

            //compute size of each data chunk, and store it to properly size the progress indicators
            for (int i = 0; i < numPackets; i++)
            {
                taskSize.Add(this.data[i].Count());
            }

            List<int> sizeInput = new List<int>();
            for (int j = 0; j < PPINumIndicators; j++)
            {
                sizeInput.Add(taskSize[j]);
            }

            //initial progress indicator size: only supports the initial number of worker threads
            PPI.SetProgressIndicators(sizeInput, taskSize.Sum());

            //set up so that aggregate results and then pass off to the master's dispatch method
            worker.OnWorkCompleted += threadWorkCompleted;

            //register method to client side logic after every step
            worker.OnStepCompleted += stepWorkCompleted;
        }

        /// <summary>
        /// Called on the worker's own thread; the two locks need AggregatedResults and
        /// AggregatedExceptions set by Go first.
        /// </summary>
        protected void threadWorkCompleted(Object sender, WorkCompletedEventArgs<U> p)
        {
            int thisPacketNumber = -1;
            lock (AggregatedResults)
            {
                lock (AggregatedExceptions)
                {
                    AggregatedResults.AddRange(p.Results);
                    AggregatedExceptions.AddRange(p.Exceptions);
                    //if this is the last active worker and no data packets remain
                    if (nActiveWorkers == 1 && nextPacketNumber >= numPackets)
                    {
                        var args1 = new WorkCompletedEventArgs<U>(AggregatedResults, AggregatedExceptions, -1);
                        AllWorkCompletedEvent(this, args1);
                    }
                    // The next packet is taken, or this worker counted out, under the same lock as
                    // the check above, so no two workers take one chunk and the last one is seen.
                    if (nextPacketNumber < numPackets)
                    {
                        thisPacketNumber = nextPacketNumber++;
                    }
                    else
                    {
                        // Only when no chunk remains does the active count drop; a replacement
                        // keeps it unchanged.
                        nActiveWorkers--;
                    }
                }
            }

            //if there is another data packet remaining to process, get it and start a new worker on it
            if (thisPacketNumber >= 0)
            {
                // The finished worker's bar index is handed to the new worker, so each bar always
                // belongs to one running thread.
                Tuple<IEnumerable<T>, int> t = new Tuple<IEnumerable<T>, int>(data[thisPacketNumber], p.IndicatorIndex);
                Thread thisWorkerThread = new Thread(worker.Task);
                thisWorkerThread.IsBackground = true;
                thisWorkerThread.Start(t);

                // The bar is reset to the new chunk's size after the thread starts, so early steps
                // can be counted before the reset.
                lock (PPI)
                {
                    PPI.progressIndicators[p.IndicatorIndex].Dispatcher.Invoke(new Action(() => PPI.progressIndicators[p.IndicatorIndex].ProgressBar.Maximum = taskSize[thisPacketNumber]));
                    PPI.progressIndicators[p.IndicatorIndex].Dispatcher.Invoke(new Action(() => PPI.progressIndicators[p.IndicatorIndex].ProgressBar.Value = 0));
                    PPI.progressIndicators[p.IndicatorIndex].Dispatcher.Invoke(new Action(() => PPI.progressIndicators[p.IndicatorIndex].TaskCountBox.Text = taskSize[thisPacketNumber].ToString()));

                }
            }
            // Clears the bars once every worker is done, after the completion event has been
            // raised.
            if (nActiveWorkers == 0)
            {
                Reset();
            }
        }

        /// <summary>
        /// e.ID is the bar index the worker received in its packet tuple, not a thread ID.
        /// </summary>
        protected void stepWorkCompleted(Object sender, StepCompletedEventArgs e)
        {
            //the progress bar will always pertain to the worker whose activity steps complete
            lock (PPI)
            {
                // Each step advances both the thread bar and the overall bar by one, so a worker
                // must raise exactly one step per item for the bars to fill.
                PPI.progressIndicators[e.ID].Dispatcher.Invoke(new Action(()=> PPI.progressIndicators[e.ID].ProgressBar.Value += 1));
                PPI.mainProgressIndicator.Dispatcher.Invoke(new Action(() => PPI.mainProgressIndicator.ProgressBar.Value += 1));
            }
        }

        public void Go()
        {
            // Fresh lists per run; they must exist before any worker finishes, since the
            // completion handler locks them.
            AggregatedResults = new List<U>();
            AggregatedExceptions = new List<String>();
            // The counters are set before any worker starts, so a fast worker that finishes
            // early sees the packets already taken.
            nActiveWorkers = Math.Min(numPackets, maxNumberThreads);
            nextPacketNumber = nActiveWorkers;
            int progressIndicatorIndex = 0;

            //start the (existing number of) initial workers
            for (int i = 0; i < Math.Min(numPackets, maxNumberThreads); i++)
            {
                Thread thisWorkerThread = new Thread(worker.Task);
                thisWorkerThread.IsBackground = true;
                Tuple<IEnumerable<T>, int> t = new Tuple<IEnumerable<T>, int>(data[i], progressIndicatorIndex);
                thisWorkerThread.Start(t);
                progressIndicatorIndex++;
            }
        }

        //resets all the progress indicators
        public void Reset()
        {
            PPI.mainProgressIndicator.Dispatcher.Invoke(new Action(() => PPI.mainProgressIndicator.ProgressBar.Value = 0));
            PPI.mainProgressIndicator.Dispatcher.Invoke(new Action(() => PPI.mainProgressIndicator.TaskCountBox.Text = "0"));

            foreach (ProgressBarWithTextBox pbtb in PPI.progressIndicators)
            {
                pbtb.Dispatcher.Invoke(new Action(() => pbtb.ProgressBar.Value = 0));
                pbtb.Dispatcher.Invoke(new Action(() => pbtb.TaskCountBox.Text = "0"));
            }
        }
    }
}
