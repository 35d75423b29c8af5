/*
 * Lets a view choose a species and, for each of the heavy, kappa and lambda chains, a gene segment
 * library and a recombination model, writing each choice straight into the two providers. Both
 * provider setters call start(), which does nothing until both providers are set; after that it
 * copies the library provider's species to the model provider and picks the first model for each
 * chain. A species change goes to both providers and resets every chain's library and model. Only
 * start() and a species change raise PropertyChanged, and then with an empty name, so the view
 * re-reads every property.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using ARALib;

namespace Cloanalyst
{
    /// <summary>
    /// DataContext of VDJModelView: offers the species, gene segment libraries and recombination
    /// models of the two providers to the view's combo boxes, and writes each choice back to both
    /// providers, which the analyses read.
    /// </summary>
    public class VDJModelViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The selection setters and the save handler use both fields without a null check, so both
        /// providers must be set before the view writes a selection.
        /// </summary>
        private GeneSegmentLibraryProvider gslProvider;
        private RecombinationModelProvider rmProvider;

        public event PropertyChangedEventHandler PropertyChanged;

        public GeneSegmentLibraryProvider GSLProvider
        {
            get { return gslProvider; }
            set
            {
                gslProvider = value;
                // The two providers can be set in either order, because start() returns until both
                // are non-null.
                start();
            }
        }

        public RecombinationModelProvider RMProvider
        {
            get { return rmProvider; }
            set
            {
                rmProvider = value;
                start();
            }
        }

        public List<string> Species
        {
            // With no provider yet, the view gets an empty list instead of null.
            get { return gslProvider == null ? new List<string>() : gslProvider.AvailableSpecies; }
        }

        /// <summary>
        /// A new species selects, for each chain, its last library (as the providers do at
        /// start-up) and its first recombination model.
        /// </summary>
        public string SelectedSpecies
        {
            get { return gslProvider == null ? null : gslProvider.SelectedSpecies; }
            set
            {
                // Ignoring a null or unchanged species keeps a repeated selection from resetting
                // the chosen libraries and models.
                if (value == null || value == SelectedSpecies) { return; }
                gslProvider.SelectedSpecies = value;
                rmProvider.SelectedSpecies = value;
                foreach (ChainType chain in new ChainType[] { ChainType.Heavy, ChainType.Kappa, ChainType.Lambda })
                {
                    List<string> libraries = gslProvider.AvailableLibraries(value, chain);
                    // Available libraries ["a", "b", "c"] select "c"; an empty list selects null.
                    setLibrary(chain, libraries.Count > 0 ? libraries[libraries.Count - 1] : null);
                }
                selectFirstModels();
            }
        }

        public List<string> HeavyLibraries { get { return libraries(ChainType.Heavy); } }
        public List<string> KappaLibraries { get { return libraries(ChainType.Kappa); } }
        public List<string> LambdaLibraries { get { return libraries(ChainType.Lambda); } }

        public string SelectedHeavyLibrary
        {
            get { return gslProvider == null ? null : gslProvider.SelectedHeavyLibraryName; }
            // setLibrary raises no PropertyChanged, so the view is not told of this change.
            set { setLibrary(ChainType.Heavy, value); }
        }

        public string SelectedKappaLibrary
        {
            get { return gslProvider == null ? null : gslProvider.SelectedKappaLibraryName; }
            set { setLibrary(ChainType.Kappa, value); }
        }

        public string SelectedLambdaLibrary
        {
            get { return gslProvider == null ? null : gslProvider.SelectedLambdaLibraryName; }
            set { setLibrary(ChainType.Lambda, value); }
        }

        public List<string> HeavyModels { get { return models(ChainType.Heavy); } }
        public List<string> KappaModels { get { return models(ChainType.Kappa); } }
        public List<string> LambdaModels { get { return models(ChainType.Lambda); } }

        public string SelectedHeavyModel
        {
            get { return rmProvider == null ? null : rmProvider.SelectedHeavyModelName; }
            // The model setters write straight to the provider and raise no notification.
            set { rmProvider.SelectedHeavyModelName = value; }
        }

        public string SelectedKappaModel
        {
            get { return rmProvider == null ? null : rmProvider.SelectedKappaModelName; }
            set { rmProvider.SelectedKappaModelName = value; }
        }

        public string SelectedLambdaModel
        {
            get { return rmProvider == null ? null : rmProvider.SelectedLambdaModelName; }
            set { rmProvider.SelectedLambdaModelName = value; }
        }

        /// <summary>
        /// The Save buttons of VDJModelView share this handler; the button's name gives the chain.
        /// </summary>
        public void SaveGeneSegmentLibrary(object sender, RoutedEventArgs e)
        {
            // The sender must be a FrameworkElement, or the cast throws; a name matching none of
            // the three buttons saves nothing.
            string name = ((FrameworkElement)sender).Name;
            if (name == "saveHeavyButton") { gslProvider.saveGeneSegmentLibrary(ChainType.Heavy); }
            else if (name == "saveKappaButton") { gslProvider.saveGeneSegmentLibrary(ChainType.Kappa); }
            else if (name == "saveLambdaButton") { gslProvider.saveGeneSegmentLibrary(ChainType.Lambda); }
        }

        /// <summary>
        /// Once both providers are set, the libraries they chose at start-up stay selected and
        /// each chain gets the first of its models.
        /// </summary>
        private void start()
        {
            if (gslProvider == null || rmProvider == null) { return; }
            // Giving the model provider the same species keeps the models offered in line with the
            // libraries.
            rmProvider.SelectedSpecies = gslProvider.SelectedSpecies;
            selectFirstModels();
        }

        private void selectFirstModels()
        {
            // Each list is read through models(), so a chain with no models gets null.
            SelectedHeavyModel = firstOrNull(HeavyModels);
            SelectedKappaModel = firstOrNull(KappaModels);
            SelectedLambdaModel = firstOrNull(LambdaModels);
            // An empty name tells the view that every property may have changed.
            if (PropertyChanged != null) { PropertyChanged(this, new PropertyChangedEventArgs(string.Empty)); }
        }

        private void setLibrary(ChainType chain, string name)
        {
            if (chain == ChainType.Heavy) { gslProvider.SelectedHeavyLibraryName = name; }
            else if (chain == ChainType.Kappa) { gslProvider.SelectedKappaLibraryName = name; }
            else { gslProvider.SelectedLambdaLibraryName = name; }
        }

        private List<string> libraries(ChainType chain)
        {
            // Lists are rebuilt from the provider on each read, for the species the library
            // provider holds.
            if (gslProvider == null || SelectedSpecies == null) { return new List<string>(); }
            return gslProvider.AvailableLibraries(SelectedSpecies, chain);
        }

        private List<string> models(ChainType chain)
        {
            if (rmProvider == null || SelectedSpecies == null) { return new List<string>(); }
            // The species passed here is the library provider's, read through SelectedSpecies, not
            // the model provider's own.
            return rmProvider.AvailableModels(SelectedSpecies, chain);
        }

        private static string firstOrNull(List<string> names)
        {
            return names.Count > 0 ? names[0] : null;
        }
    }
}
