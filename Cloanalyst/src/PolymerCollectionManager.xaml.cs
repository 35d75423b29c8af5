/*
 * A WPF user control that keeps at most one sequence collection per chain type (heavy, kappa or
 * lambda) in a dictionary keyed by that type. Collections arrive through the FileManager, either
 * from a prompt when a load box is clicked or from a file dropped onto it. Each load stores the
 * collection, writes its count and lengths to the main window's text box, and raises a change
 * notification for that chain's name property so the bindings re-read it. The control is its own
 * binding source: mode and locus flags feed SelectedLocus and SelectedLightLocus, which are
 * exposed alongside ActiveCollection for picking the loaded data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ARALib;
using CalriVan;

namespace Cloanalyst
{
    /// <summary>
    /// Interaction logic for PolymerCollectionManager.xaml
    /// </summary>
    public partial class PolymerCollectionManager : UserControl, INotifyPropertyChanged
    {
        #region Members

        /// <summary>
        /// One entry per chain type; a later load for the same type replaces the earlier
        /// collection, and removal deletes the key so the name getters report nothing loaded.
        /// </summary>
        private Dictionary<ChainType, PolymerCollection<DegNucEnc, byte>> polymerCollection;
        private bool pairedSelected;
        private bool singleSelected;

        /// <summary>
        /// The three single-mode locus flags differ from the paired flags: their setters also
        /// update selectedLocus when turned on.
        /// </summary>
        private bool heavySingleSelected;
        private bool kappaSingleSelected;
        private bool lambdaSingleSelected;

        private bool kappaPairedSelected;
        private bool lambdaPairedSelected;

        private FileManager fManager;

        /// <summary>
        /// Holds the light chain picked by the pairing check boxes; selectedLocus holds the chain
        /// picked in single mode.
        /// </summary>
        private ChainType selectedLightLocus;
        private ChainType selectedLocus;

        #endregion

        #region Properties

        public bool PairedSelected
        {
            get { return pairedSelected; }
            set
            {
                pairedSelected = value;
                OnPropertyChanged("PairedSelected");
            }
        }

        public bool SingleSelected
        {
            get { return singleSelected; }
            set
            {
                singleSelected = value;
                OnPropertyChanged("SingleSelected");
            }
        }

        public bool HeavySingleSelected
        {
            get { return heavySingleSelected; }
            // Raises a notification only on a real change, and moves selectedLocus to Heavy only
            // when the flag becomes true; setting it false leaves selectedLocus unchanged.
            set
            {
                if (heavySingleSelected != value)
                {
                    heavySingleSelected = value;
                    if (heavySingleSelected)
                    {
                        selectedLocus = ChainType.Heavy;
                    }
                    OnPropertyChanged("HeavySingleSelected");
                }
            }
        }

        public bool KappaSingleSelected
        {
            get { return kappaSingleSelected; }
            set
            {
                if (kappaSingleSelected != value)
                {
                    kappaSingleSelected = value;
                    if (kappaSingleSelected)
                    {
                        selectedLocus = ChainType.Kappa;
                    }
                    OnPropertyChanged("KappaSingleSelected");
                }
            }
        }

        public bool LambdaSingleSelected
        {
            get { return lambdaSingleSelected; }
            set
            {
                if (lambdaSingleSelected != value)
                {
                    lambdaSingleSelected = value;
                    if (lambdaSingleSelected)
                    {
                        selectedLocus = ChainType.Lambda;
                    }
                    OnPropertyChanged("LambdaSingleSelected");
                }
            }
        }

        public bool KappaPairedSelected
        {
            get { return kappaPairedSelected; }
            set
            {
                kappaPairedSelected = value;
                OnPropertyChanged("KappaPairedSelected");
            }
        }

        public bool LambdaPairedSelected
        {
            get { return lambdaPairedSelected; }
            set
            {
                lambdaPairedSelected = value;
                OnPropertyChanged("LambdaPairedSelected");
            }
        }

        /// <summary>
        /// Reading this getter has a side effect: when a heavy collection exists and paired mode is
        /// off, it sets HeavySingleSelected, which points selectedLocus at Heavy. If heavy and
        /// kappa are both loaded, whichever name getter the bindings run last decides
        /// selectedLocus.
        /// </summary>
        public string HeavyChainCollectionName
        {
            get
            {
                if (polymerCollection != null && polymerCollection.ContainsKey(ChainType.Heavy))
                {
                    if (!pairedSelected)
                        HeavySingleSelected = true;

                    return polymerCollection[ChainType.Heavy].Name;
                }
                else
                {
                    // Shown by the binding in place of a collection name whenever no heavy entry
                    // is stored.
                    return "no collection loaded.";
                }
            }
        }

        /// <summary>
        /// Same pattern as the heavy getter: with a lambda collection present and paired mode off,
        /// reading it selects Lambda as the single locus.
        /// </summary>
        public string LambdaChainCollectionName
        {
            get
            {
                if (polymerCollection != null && polymerCollection.ContainsKey(ChainType.Lambda))
                {
                    if (!pairedSelected)
                        LambdaSingleSelected = true;

                    return polymerCollection[ChainType.Lambda].Name;
                }
                else
                {
                    return "no collection loaded.";
                }
            }
        }

        /// <summary>
        /// Same pattern again: reading it with a kappa collection present and paired mode off
        /// selects Kappa as the single locus.
        /// </summary>
        public string KappaChainCollectionName
        {
            get
            {
                if (polymerCollection != null && polymerCollection.ContainsKey(ChainType.Kappa))
                {
                    if (!pairedSelected)
                        KappaSingleSelected = true;

                    return polymerCollection[ChainType.Kappa].Name;
                }
                else
                {
                    return "no collection loaded.";
                }
            }
        }

        /// <summary>
        /// Must be set before PromptAndRead or ReadPolymerCollection runs, since both call straight
        /// through it.
        /// </summary>
        public FileManager FManager
        {
            get { return fManager; }
            set { fManager = value; }
        }

        /// <summary>
        /// Returns null for a chain type with no stored collection instead of letting the
        /// dictionary lookup throw, so callers must check for null.
        /// </summary>
        public PolymerCollection<DegNucEnc, byte> ActiveCollection(ChainType activeLocus)
        {
            if (!polymerCollection.ContainsKey(activeLocus))
            {
                return null;
            }

            return polymerCollection[activeLocus];
        }

        public ChainType SelectedLightLocus
        {
            get { return selectedLightLocus; }
            set { selectedLightLocus = value; }
        }

        /// <summary>
        /// Setting this directly does not change any of the three single-mode flags.
        /// </summary>
        public ChainType SelectedLocus
        {
            get { return selectedLocus; }
            set { selectedLocus = value; }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Default constructor
        /// </summary>
        public PolymerCollectionManager()
        {
            // Set before InitializeComponent so bindings in the XAML resolve against this
            // control's own properties.
            this.DataContext = this;

            InitializeComponent();

            polymerCollection = new Dictionary<ChainType, PolymerCollection<DegNucEnc, byte>>();

            SingleSelected = true;
            // Starts in single mode with heavy selected, so selectedLocus is Heavy until another
            // flag is turned on.
            HeavySingleSelected = true;
            KappaPairedSelected = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Asks the FileManager to prompt with the given title and stores the result under
        /// thisLocus. It returns false and leaves the dictionary as it was when the prompt yields
        /// null; otherwise it replaces any earlier collection for that locus and returns true.
        /// </summary>
        public bool PromptAndRead(ChainType thisLocus, string title = "")
        {
            PolymerCollection<DegNucEnc, byte> thisCollection = fManager.PromptForPolymerCollection(title);

            if (thisCollection == null)
            {
                return false;
            }

            if (!polymerCollection.ContainsKey(thisLocus))
            {
                polymerCollection.Add(thisLocus, null);
            }

            polymerCollection[thisLocus] = thisCollection;

            return true;
        }

        /// <summary>
        /// Same flow as PromptAndRead, but reads the named file without a prompt; a null result
        /// leaves the stored collections untouched.
        /// </summary>
        public bool ReadPolymerCollection(ChainType thisLocus, string filename)
        {
            PolymerCollection<DegNucEnc, byte> thisCollection = fManager.readPolymerCollection(filename);

            if (thisCollection == null)
            {
                return false;
            }

            if (!polymerCollection.ContainsKey(thisLocus))
            {
                polymerCollection.Add(thisLocus, null);
            }

            polymerCollection[thisLocus] = thisCollection;

            return true;
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// The load controls are text boxes, so the sender is cast to TextBox and its name picks
        /// the chain; a name matching none of the three does nothing.
        /// </summary>
        private void loadCollection_Click(object sender, RoutedEventArgs e)
        {
            if (((TextBox) sender).Name == "loadHeavyChain")
            {
                // A cancelled or failed read returns here, before anything is written to the
                // output box or any notification is raised.
                if (!PromptAndRead(ChainType.Heavy, "Load heavy chain sequence collection."))
                {
                    return;
                }

                if (!polymerCollection.ContainsKey(ChainType.Heavy))
                {
                    polymerCollection.Add(ChainType.Heavy, null);
                }

                polymerCollection[ChainType.Heavy] = ActiveCollection(ChainType.Heavy);

                // The values are reported as mean, max and min in that order (lengths[0], lengths[1], lengths[2]).
                int[] lengths = Utilities.AnalyzeLengths(ActiveCollection(ChainType.Heavy));

                // With exactly one sequence only its length is printed, taken from MaxLength; with
                // none, the lengths array is not printed at all.
                if (ActiveCollection(ChainType.Heavy).Count == 1)
                {
                    MainWindow.MTextBox.AppendText("Loaded 1 sequence.\n");
                    MainWindow.MTextBox.AppendText("Length = " + ActiveCollection(ChainType.Heavy).MaxLength + " nt\n");
                }
                else if (ActiveCollection(ChainType.Heavy).Count > 1)
                {
                    MainWindow.MTextBox.AppendText(string.Format("Loaded {0} sequences.\n", ActiveCollection(ChainType.Heavy).Count));
                    MainWindow.MTextBox.AppendText("Mean length = " + lengths[0] + " nt\n");
                    MainWindow.MTextBox.AppendText("Max length = " + lengths[1] + " nt\n");
                    MainWindow.MTextBox.AppendText("Min length = " + lengths[2] + " nt\n");
                }
                else
                {
                    MainWindow.MTextBox.AppendText("No sequences loaded.\n");
                }

                // The binding re-reads HeavyChainCollectionName, which shows the new name and, in
                // single mode, selects Heavy.
                OnPropertyChanged("HeavyChainCollectionName");
            }
            else if (((TextBox) sender).Name == "loadKappaChain")
            {
                // Kappa branch: same steps as heavy, with its own prompt title and property name.
                if (!PromptAndRead(ChainType.Kappa, "Load kappa chain sequence collection."))
                {
                    return;
                }

                if (!polymerCollection.ContainsKey(ChainType.Kappa))
                {
                    polymerCollection.Add(ChainType.Kappa, null);
                }

                polymerCollection[ChainType.Kappa] = ActiveCollection(ChainType.Kappa);

                int[] lengths = Utilities.AnalyzeLengths(ActiveCollection(ChainType.Kappa));

                if (ActiveCollection(ChainType.Kappa).Count == 1)
                {
                    MainWindow.MTextBox.AppendText("Loaded 1 sequence.\n");
                    MainWindow.MTextBox.AppendText("Length = " + ActiveCollection(ChainType.Kappa).MaxLength + " nt\n");
                }
                else if (ActiveCollection(ChainType.Kappa).Count > 1)
                {
                    MainWindow.MTextBox.AppendText(string.Format("Loaded {0} sequences.\n", ActiveCollection(ChainType.Kappa).Count));
                    MainWindow.MTextBox.AppendText("Mean length = " + lengths[0] + " nt\n");
                    MainWindow.MTextBox.AppendText("Max length = " + lengths[1] + " nt\n");
                    MainWindow.MTextBox.AppendText("Min length = " + lengths[2] + " nt\n");
                }
                else
                {
                    MainWindow.MTextBox.AppendText("No sequences loaded.\n");
                }

                OnPropertyChanged("KappaChainCollectionName");
            }
            else if (((TextBox) sender).Name == "loadLambdaChain")
            {
                // Lambda branch: same steps as heavy, with its own prompt title and property name.
                if (!PromptAndRead(ChainType.Lambda, "Load lambda chain sequence collection."))
                {
                    return;
                }

                if (!polymerCollection.ContainsKey(ChainType.Lambda))
                {
                    polymerCollection.Add(ChainType.Lambda, null);
                }

                polymerCollection[ChainType.Lambda] = ActiveCollection(ChainType.Lambda);

                int[] lengths = Utilities.AnalyzeLengths(ActiveCollection(ChainType.Lambda));

                if (ActiveCollection(ChainType.Lambda).Count == 1)
                {
                    MainWindow.MTextBox.AppendText("Loaded 1 sequence.\n");
                    MainWindow.MTextBox.AppendText("Length = " + ActiveCollection(ChainType.Lambda).MaxLength + " nt\n");
                }
                else if (ActiveCollection(ChainType.Lambda).Count > 1)
                {
                    MainWindow.MTextBox.AppendText(string.Format("Loaded {0} sequences.\n", ActiveCollection(ChainType.Lambda).Count));
                    MainWindow.MTextBox.AppendText("Mean length = " + lengths[0] + " nt\n");
                    MainWindow.MTextBox.AppendText("Max length = " + lengths[1] + " nt\n");
                    MainWindow.MTextBox.AppendText("Min length = " + lengths[2] + " nt\n");
                }
                else
                {
                    MainWindow.MTextBox.AppendText("No sequences loaded.\n");
                }

                OnPropertyChanged("LambdaChainCollectionName");
            }
        }

        /// <summary>
        /// The button name picks the chain to remove. Any name other than the heavy or kappa button
        /// reaches the last branch and removes the lambda collection. A notification is raised only
        /// when an entry was actually removed.
        /// </summary>
        private void removeCollection_Click(object sender, RoutedEventArgs e)
        {
            if (((Button) sender).Name == "removeHeavyButton")
            {
                if (polymerCollection.ContainsKey(ChainType.Heavy))
                {
                    polymerCollection.Remove(ChainType.Heavy);

                    OnPropertyChanged("HeavyChainCollectionName");
                }
            }
            else if (((Button) sender).Name == "removeKappaButton")
            {
                if (polymerCollection.ContainsKey(ChainType.Kappa))
                {
                    polymerCollection.Remove(ChainType.Kappa);

                    OnPropertyChanged("KappaChainCollectionName");
                }
            }
            else if (polymerCollection.ContainsKey(ChainType.Lambda))
            {
                polymerCollection.Remove(ChainType.Lambda);

                OnPropertyChanged("LambdaChainCollectionName");
            }
        }

        /// <summary>
        /// Runs only on checking, so the last box checked sets SelectedLightLocus; unchecking a box
        /// leaves it as it was.
        /// </summary>
        private void pairLightBox_Checked(object sender, RoutedEventArgs e)
        {
            if (((CheckBox) sender).Name == "pairKappaBox")
            {
                SelectedLightLocus = ChainType.Kappa;
            }
            else if (((CheckBox) sender).Name == "pairLambdaBox")
            {
                SelectedLightLocus = ChainType.Lambda;
            }
        }

        private void loadPairTable_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.MTextBox.AppendText("Pairing via file is not implemented yet. For now, the heavy and light chains to be paired must share UIDs.");

            // Keeps the latest output visible after appending the message.
            MainWindow.MTextBox.ScrollToEnd();
        }

        private void removePairTable_Click(object sender, RoutedEventArgs e)
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The delegate is copied to a local first so that a handler removed between the null check
        /// and the call cannot leave a null to invoke.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void loadFasta_PreviewDragOver(object sender, DragEventArgs e)
        {
            // Marking the preview event handled stops the TextBox's own drag handling, which would
            // otherwise refuse file drops and keep the Drop handler from running.
            e.Handled = true;
        }

        private void loadFasta_Drop(object sender, DragEventArgs e)
        {
            // Anything other than a file drop gives null here and the drop is ignored.
            string[] dragData = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (dragData == null)
                return;
            // Only the first dropped file is read; the others are ignored.
            string file = dragData.FirstOrDefault();
            if (file == null)
                return;

            string control = ((TextBox) sender).Name;

            // Lambda is the default, so a drop on any box not named for heavy or kappa loads into
            // the lambda slot.
            string propertyName = "LambdaChainCollectionName";
            ChainType type = ChainType.Lambda;
            if (control == "loadHeavyChain")
            {
                propertyName = "HeavyChainCollectionName";
                type = ChainType.Heavy;
            }
            else if (control == "loadKappaChain")
            {
                propertyName = "KappaChainCollectionName";
                type = ChainType.Kappa;
            }

            // A failed read returns before any output, leaving the earlier collection for this
            // chain in place.
            if (!ReadPolymerCollection(type, file))
            {
                return;
            }

            if (!polymerCollection.ContainsKey(type))
            {
                polymerCollection.Add(type, null);
            }

            polymerCollection[type] = ActiveCollection(type);

            int[] lengths = Utilities.AnalyzeLengths(ActiveCollection(type));

            if (ActiveCollection(type).Count == 1)
            {
                MainWindow.MTextBox.AppendText("Loaded 1 sequence.\n");
                MainWindow.MTextBox.AppendText("Length = " + ActiveCollection(type).MaxLength + " nt\n");
            }
            else if (ActiveCollection(type).Count > 1)
            {
                MainWindow.MTextBox.AppendText(string.Format("Loaded {0} sequences.\n", ActiveCollection(type).Count));
                MainWindow.MTextBox.AppendText("Mean length = " + lengths[0] + " nt\n");
                MainWindow.MTextBox.AppendText("Max length = " + lengths[1] + " nt\n");
                MainWindow.MTextBox.AppendText("Min length = " + lengths[2] + " nt\n");
            }
            else
            {
                MainWindow.MTextBox.AppendText("No sequences loaded.\n");
            }

            // Raises the notification for the chain that was loaded, so only that name binding
            // refreshes.
            OnPropertyChanged(propertyName);
        }
        #endregion
    }
}
