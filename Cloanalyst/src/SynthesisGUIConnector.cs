/*
 * Exposes a SynthesisEngine's settings as bindable properties, so a WPF front end can edit them
 * and receive change notifications. Most properties hold no value of their own: their getters and
 * setters read and write the engine held in se, which the constructor creates. Setters that change
 * a value raise PropertyChanged for that property and for any property derived from it, such as
 * Size after SamplingRate, or Paired and Single after either one. Go then starts repertoire
 * generation on the engine with whatever settings have been applied.
 */
using System;
using System.ComponentModel;
using Troschuetz.Random;
using MathNet.Numerics.Distributions;
using System.Windows;

namespace Cloanalyst
{
    // A container that connects a SynthesisGUI front end to a SynthesisEngine.
    public class SynthesisGUIConnector : INotifyPropertyChanged
    {
        // Allows the GUI to connect to the synthesis engine.
        #region // -- connections -- \\

        public FileManager FManager 
        {
            get
            {
                // Forwarded straight to the engine, so no notification is raised here.
                return se.FManager;
            }
            set
            {
                se.FManager = value;
            }
        }

        public GeneSegmentLibraryProvider GSLProvider
        {
            get
            {
                return se.GSLProvider;
            }
            set
            {
                // Skips the write when the provider is unchanged; no PropertyChanged is raised
                // either way.
                if (se.GSLProvider != value)
                {
                    se.GSLProvider = value;
                }
                
            }
        }

        private MutationModelManager mmManager;
        private SynthesisEngine se;
        private RecombinationModelProvider rmProvider;

        #endregion


        #region // -- properties -- \\

        public int NumGenerations 
        {
            get
            {
                return se.NumGenerations;
            }
            set
            {
                // The equality guard keeps PropertyChanged from firing, and bindings from
                // refreshing, when the same value is written back.
                if (se.NumGenerations != value)
                {
                    se.NumGenerations = value;
                    OnPropertyChanged("NumGenerations");
                }
            }
        }

        public int NumClones
        {
            get
            {
                return se.NumClones;
            }
            set
            {
                if (se.NumClones != value)
                {
                    se.NumClones = value;
                    OnPropertyChanged("NumClones");
                }
            }
        }

        public MutationModelManager MMManager
        {
            get
            {
                return mmManager;
            }
            set
            {
                // The connector keeps its own reference for the getter and passes the same object
                // to the engine.
                mmManager = value;
                se.MMManager = value;
            }
        }

        public RecombinationModelProvider RMProvider
        {
            get { return rmProvider; }
            set {
                rmProvider = value;
                se.RMProvider = value;
            }
        }

        public SynthesisEngine SE
        {
            get
            {
                return se;
            }
            set
            {
                // Replacing the engine raises no notifications, and mmManager and rmProvider keep
                // their earlier values without being passed to the new engine.
                se = value;
            }
        }

        public double MutationRate
        {
            get
            {
                return se.MutationRate;
            }
            set
            {
                // Unlike the other setters, this one raises PropertyChanged even when the value
                // does not change.
                se.MutationRate = value;
                OnPropertyChanged("MutationRate");
            }
        }

        public int Size
        {
            get
            {
                // Read-only and computed by the engine, so it is refreshed only through the
                // SamplingRate setter's notification.
                return se.Size;
            }
        }

        public double SamplingRate
        {
            get
            {
                return se.SamplingRate;
            }
            set
            {
                if (se.SamplingRate != value)
                {
                    se.SamplingRate = value;
                    OnPropertyChanged("SamplingRate");
                    // Size depends on the sampling rate, so bindings to Size are told to re-read
                    // it.
                    OnPropertyChanged("Size");
                }
            }
        }

        public bool Paired
        {
            get
            {
                // Reading Paired also resynchronises the single field, in case the engine's flag
                // was changed some other way.
                single = !se.Paired;
                return se.Paired;
            }
            set
            {
                if (se.Paired != value)
                {
                    se.Paired = value;
                    // linked to single
                    single = !se.Paired;
                    OnPropertyChanged("Paired");
                    OnPropertyChanged("Single");
                }
                    

            }
        }

        /// <summary>
        /// Backing field for Single, kept as the opposite of the engine's Paired flag so the two
        /// can act as a pair of radio buttons.
        /// </summary>
        private bool single;
        public bool Single
        {
            get
            {
                return single;
            }
            set
            {
                // Acts only when the request would flip the state: with Paired true, setting
                // Single to true passes this test, so Single becomes true and Paired false.
                if (se.Paired == value) // linked to paired
                {
                    single = value;
                    se.Paired = !value;
                    OnPropertyChanged("Single");
                    OnPropertyChanged("Paired");
                }
                
                
            }
        }

        #endregion
        
        public SynthesisGUIConnector()
        {
            se = new SynthesisEngine();
        }

        public void Go()
        {
            // Runs the engine with the settings applied so far, including providers and managers
            // assigned through this connector.
            se.GenerateRepertoire();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The null check covers the case where no binding has subscribed yet.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
