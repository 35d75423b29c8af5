/*
 * Holds the mutation model choice and gap probability settings as a WPF user control whose
 * properties serve as its own binding source. InitializeModels needs FManager to be set first. It
 * reads the model catalog, opens one stream per model keyed by its name, publishes the list of
 * names and selects the first combo box entry. Assigning a new ActiveModel rewinds that model's
 * stream and builds a new GeneReplicator from it, which Replicator then returns. Each property
 * setter raises PropertyChanged so bound controls refresh, and DefaultTime also writes its value
 * into the current replicator's MutationRate.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Controls;
using CalriVan;
using TBKMath;

namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for MutationModelManager.xaml
    /// </summary>
    public partial class MutationModelManager: UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Stays null until ActiveModel is first assigned a new value, because only that setter
        /// creates a replicator.
        /// </summary>
        public GeneReplicator Replicator
        {
            get { return replicator; }
        }

        private string activeModel; //active model
        private GeneReplicator replicator; 

        // file manager
        private FileManager fManager;
        public FileManager FManager
        {
            set { fManager = value; }
            get { return fManager; }
        }        

        //  other models
        private List<string> mutationModelChoices;
        /// <summary>
        /// Filled by InitializeModels and read by ActiveModel; a duplicate model name in the
        /// catalog makes Dictionary.Add throw.
        /// </summary>
        private Dictionary<string, Stream> modelStreams;

        /// <summary>
        /// Backs all four gap probability properties below; only the two open probabilities are
        /// given values here.
        /// </summary>
        GapProbabilities gapProbabilities = new GapProbabilities
        {
            OpenDeletionProbability = 0.001,
            OpenInsertionProbability = 0.001
        };

        // default settings
        private double defaultTime = 0.2;        

        public MutationModelManager()
        {
            // Pointing DataContext at the control itself lets the XAML bindings resolve against
            // these properties.
            DataContext = this;

            // initialize the wpf component
            InitializeComponent();            
        }
      
        // mutation model list for list box
        public List<string> MutationModelChoices
        {
            get { return mutationModelChoices; }
            set
            {
                // This compares references, so changing the current list in place, or assigning
                // the same instance again, raises no notification.
                if (mutationModelChoices != value)
                {
                    mutationModelChoices = value;
                    OnPropertyChanged("MutationModelChoices");
                }
            }
        }

        public GapProbabilities GapProbabilities => gapProbabilities;

        // values for the text boxes
        public double OpenInsertionProbability
        {
            // Unlike MutationModelChoices and DefaultTime, the four gap setters raise
            // PropertyChanged even when the value is unchanged.
            set
            {
                gapProbabilities.OpenInsertionProbability = value;
                OnPropertyChanged("OpenInsertionProbability");
            }
            get { return gapProbabilities.OpenInsertionProbability; }
        }

        public double OpenDeletionProbability
        {
            set
            {
                gapProbabilities.OpenDeletionProbability = value;
                OnPropertyChanged("OpenDeletionProbability");
            }
            get { return gapProbabilities.OpenDeletionProbability; }
        }

        public double ContinueInsertionProbability
        {
            set
            {
                gapProbabilities.ContinueInsertionProbability = value;
                OnPropertyChanged("ContinueInsertionProbability");
            }
            get { return gapProbabilities.ContinueInsertionProbability; }
        }

        public double ContinueDeletionProbability
        {
            set
            {
                gapProbabilities.ContinueDeletionProbability = value;
                OnPropertyChanged("ContinueDeletionProbability");
            }
            get { return gapProbabilities.ContinueDeletionProbability; }
        }

        public double DefaultTime
        {
            set
            { 
                // set defaultTime if changed
                if (defaultTime!=value)
                {
                    // A change here needs an active model, because replicator is only created in
                    // the ActiveModel setter and is null before that.
                    defaultTime = value;
                    // update the value to the gene replicator
                    replicator.MutationRate = defaultTime;
                    OnPropertyChanged("DefaultTime");                                
                }                
            }
            get { return defaultTime; }
        }

        public bool UseLocalMutabiltyModel
        {
            set { useLocaMutabilityModelCheckBox.IsChecked = value; }
            // Reading Value on the nullable IsChecked throws when the check box is in its
            // indeterminate (null) state.
            get { return useLocaMutabilityModelCheckBox.IsChecked.Value; }
        }

        public string ActiveModel
        {
            set
            {
                if (activeModel != value)
                {
                    activeModel = value;
                    // update to the replicator
                    modelStreams[activeModel].Position = 0;
                    replicator = new GeneReplicator(modelStreams[activeModel]);
                    OnPropertyChanged("ActiveModel");
                }
            }
            get { return activeModel; }
        }

        public void InitializeModels()
        {
            // set the dictionary first
            modelStreams = new Dictionary<string, Stream>();
            // add in namable list
            List<string> choices = new List<string>();

            // add in the model choices.  key:name, value: model description file (use 1 index to skip headings)
            var mutationModelCatalog = fManager.GetMutationModelCatalog();
            // Row 0 holds the headings, so a catalog with NRows 4 yields the models in rows 1 to
            // 3. Column 0 is the name and column 2 identifies the model file.
            for (int i = 1; i < mutationModelCatalog.NRows; i++)
            {
                choices.Add(mutationModelCatalog.Data[i, 0]);                
                Stream stream = fManager.GetMutationModelStream(mutationModelCatalog.Data[i, 2]);

                modelStreams.Add(mutationModelCatalog.Data[i, 0], stream);                
            }
            // The filled list is announced only now, so the bound combo box shows its items.
            MutationModelChoices = choices;
            mutationModelComboBox.SelectedIndex = 0;             
        }
        #region INotifyPropertyChanged

        #region memberdata
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region method 
        protected void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local first, so it cannot become null between the check
            // and the call if a subscriber detaches.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
                handler(this, e);
            }
        }
        #endregion
        #endregion
    }
}
