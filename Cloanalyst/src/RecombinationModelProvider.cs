/*
 * Builds and serves recombination models per species and chain type, keyed by model name.
 * Assigning GSLP copies the provider's species list and calls InitializeModels, so FManager must
 * be assigned before GSLP. For each species and chain, InitializeModels first adds a uniform-prior
 * model named UNIFORM, computed from the last listed gene segment library, and then adds catalog
 * models read through the FileManager. Lookups read two parallel tables.
 * SelectedRecombinationModel combines the selected species with the selected model name for the
 * requested chain.
 */
using System;
using System.Collections.Generic;
using ARALib;
using CalriVan;
using TBKMath;

namespace Cloanalyst
{
    public class RecombinationModelProvider
    {
        GeneSegmentLibraryProvider gslp;

        //<<species, <chaintype, <modelname,model>>>>
        Dictionary<string, Dictionary<ChainType, Dictionary<string, RecombinationModel>>> recombinationModels;

        /// <summary>
        /// Species copied from the gene segment library provider when GSLP is set; InitializeModels
        /// loops over this list, so it has to be non-null by then.
        /// </summary>
        List<string> availableSpecies;
        /// <summary>
        /// Parallel to recombinationModels: it has the same species and chain keys, and lists model
        /// names in the order they were added, with UNIFORM always first.
        /// </summary>
        Dictionary<string, Dictionary<ChainType, List<string>>> availableModels;

        /// <summary>
        /// Supplies the model catalog and the stored models; InitializeModels dereferences it, so
        /// it must be assigned before GSLP.
        /// </summary>
        FileManager fManager;

        public GeneSegmentLibraryProvider GSLP
        {
            get
            {
                return gslp;
            }
            // Setting the provider rebuilds every table at once; the species list is copied first
            // because InitializeModels iterates it.
            set
            {
                gslp = value;
                AvailableSpecies = value.AvailableSpecies;
                InitializeModels();
            }
        }
        public List<string> AvailableSpecies
        {
            get
            {
                return availableSpecies;

            }
            set
            {
                availableSpecies = value;
            }

        }

        /// <summary>
        /// Returns the names of the recombination models available for the given species and chain.
        /// </summary>
        /// <param name="species"></param>
        /// <param name="chain"></param>
        /// <returns></returns>

        public List<string> AvailableModels(string species,ChainType chain)
        {
            // Returns the stored list itself, so a caller that edits it changes what later calls
            // see; an unknown species or chain yields a fresh empty list instead of throwing.
            if ( (availableModels.ContainsKey(species)) && (availableModels[species].ContainsKey(chain))   )
                return availableModels[species][chain];
            else
                return new List<string>();
        }

        /// <summary>
        /// Sets FileManager
        /// </summary>
        public FileManager FManager
        {
            set
            {
                fManager = value;
            }
        }


        public string SelectedSpecies
        {
            get
            {
                return selectedSpecies;
            }
            set
            {
                selectedSpecies = value;
            }
        }


        /// <summary>
        /// Selection state read by SelectedRecombinationModel. InitializeModels sets only the
        /// species, so callers must assign the three model names before that lookup.
        /// </summary>
        string selectedSpecies;
        string selectedHeavyModelName;
        string selectedKappaModelName;
        string selectedLambdaModelName;

        public string SelectedHeavyModelName
        {
            get
            {
                return selectedHeavyModelName;
            }
            set
            {
                selectedHeavyModelName = value;
            }
        }
        public string SelectedKappaModelName
        {
            get
            {
                return selectedKappaModelName;
            }
            set
            {
                selectedKappaModelName = value;
            }
        }
        public string SelectedLambdaModelName
        {
            get
            {
                return selectedLambdaModelName;
            }
            set
            {
                selectedLambdaModelName = value;
            }
        }

        /// <summary>
        /// Called whenever the GeneSegmentLibrary changes for whatever reason. Builds RecombinationModels for ALL selected species.
        /// </summary>
        public void InitializeModels()
        {
            // Both tables are replaced rather than cleared, so no model from an earlier provider
            // or catalog survives a rebuild.
            recombinationModels = new Dictionary<string, Dictionary<ChainType, Dictionary<string, RecombinationModel>>>();
            availableModels = new Dictionary<string, Dictionary<ChainType, List<string>>>();

            foreach ( string species in availableSpecies )
            {
                // Each pass changes the provider's selected species and its selected library names
                // as a side effect.
                gslp.SelectedSpecies = species;

                string name = "UNIFORM";

                recombinationModels.Add(species, new Dictionary<ChainType, Dictionary<string, RecombinationModel>>());
                availableModels.Add( species, new Dictionary<ChainType,List<string>>() );

                // Heavy
                // Choose gene segment library
                gslp.SelectedHeavyLibraryName = gslp.AvailableLibraries( species, ChainType.Heavy)[gslp.AvailableLibraries( species, ChainType.Heavy).Count-1];   // choose the last one
                // Add heavy chain recombination model
                recombinationModels[species].Add( ChainType.Heavy, new Dictionary<string,RecombinationModel>() );
                availableModels[species].Add(ChainType.Heavy, new List<string>());
                // The uniform prior is built from the library just selected, which is the last
                // entry of AvailableLibraries; with three heavy libraries that is index 2, while
                // an empty list gives index -1 and throws ArgumentOutOfRangeException.
                recombinationModels[species][ChainType.Heavy].Add(name, RecombinationModel.ComputeUniformPrior<DegNucEnc, byte>(gslp.SelectedGeneSegmentLibrary(ChainType.Heavy)));
                availableModels[species][ChainType.Heavy].Add( name);


                // Kappa
                gslp.SelectedKappaLibraryName = gslp.AvailableLibraries( species, ChainType.Kappa)[gslp.AvailableLibraries( species, ChainType.Kappa).Count-1]; // choose the last one
                // Kappa and Lambda repeat the Heavy steps, so each species always ends the loop
                // with exactly three chain entries.
                recombinationModels[species].Add( ChainType.Kappa, new Dictionary<string,RecombinationModel>() );
                availableModels[species].Add(ChainType.Kappa, new List<string>());
                recombinationModels[species][ChainType.Kappa].Add(name, RecombinationModel.ComputeUniformPrior<DegNucEnc, byte>(gslp.SelectedGeneSegmentLibrary(ChainType.Kappa)));
                availableModels[species][ChainType.Kappa].Add( name);


                //Lambda
                gslp.SelectedLambdaLibraryName = gslp.AvailableLibraries( species, ChainType.Lambda)[gslp.AvailableLibraries( species, ChainType.Lambda).Count-1]; // choose the last one
                recombinationModels[species].Add( ChainType.Lambda, new Dictionary<string,RecombinationModel>() );
                availableModels[species].Add(ChainType.Lambda, new List<string>());
                recombinationModels[species][ChainType.Lambda].Add(name, RecombinationModel.ComputeUniformPrior<DegNucEnc, byte>(gslp.SelectedGeneSegmentLibrary(ChainType.Lambda)));
                availableModels[species][ChainType.Lambda].Add( name);

            }
            // load other models
            Table recombinationModelCatalog = fManager.GetRecombinationModelCatalog();


            // Row 0 of the catalog is skipped. In each later row, column 0 is the species, column
            // 1 the chain name, column 3 the model identifier and column 4 the model name.
            for ( int i = 1; i < recombinationModelCatalog.NRows; i++ )
            {
                string species = recombinationModelCatalog.Data[i, 0];
                string locus = recombinationModelCatalog.Data[i, 1];

                string speciesKey = species;
                // Enum.Parse needs the locus text to match a ChainType member name exactly;
                // otherwise it throws ArgumentException and the whole rebuild stops partway.
                ChainType chainKey = ( ChainType ) Enum.Parse(typeof(ChainType),locus);

                string name = recombinationModelCatalog.Data[i, 4];


                // Rows whose species or chain the loop above did not set up are ignored, so the
                // catalog can only extend species the provider lists.
                if ( (recombinationModels.ContainsKey(speciesKey))  &&     (recombinationModels[speciesKey].ContainsKey(chainKey)))
                {
                    string recombinationModelPUID = recombinationModelCatalog.Data[ i, 3 ];
                    RecombinationModel r = fManager.GetRecombinationModel( recombinationModelPUID );

                    // Dictionary.Add throws on a repeated key, so a catalog row named UNIFORM, or
                    // two rows with the same name for one species and chain, stops the rebuild.
                    recombinationModels[speciesKey][chainKey].Add( name, r );
                    availableModels[speciesKey][chainKey].Add(name);
                }

            }

            // Copies the provider's current species, which the loop last set to the final entry of
            // availableSpecies; the selected model names are left untouched.
            SelectedSpecies = gslp.SelectedSpecies;
        }

        /// <summary>
        /// Checks the three levels in turn, and a miss at any level returns a freshly constructed
        /// model rather than null.
        /// </summary>
        public RecombinationModel RecombinationModels(string species, ChainType chain, string version)
        {
            if ( recombinationModels.ContainsKey(species))
                if ( recombinationModels[species].ContainsKey(chain))
                    if ( recombinationModels[species][chain].ContainsKey(version))
                        return recombinationModels[species][chain][version];

            // there is not a RecombinationModel for the specified chain type, version, and species, so return a new recombination model.
            return new RecombinationModel();

        }

        /// <summary>
        /// Unlike RecombinationModels, this indexes directly, so an unknown species or model name
        /// throws KeyNotFoundException; any chain other than Heavy or Kappa is given the selected
        /// Lambda model.
        /// </summary>
        public RecombinationModel SelectedRecombinationModel(ChainType chainType)
        {
            switch ( chainType )
            {
                case ChainType.Heavy:
                    return recombinationModels[selectedSpecies][ChainType.Heavy][selectedHeavyModelName];
                case ChainType.Kappa:
                    return recombinationModels[selectedSpecies][ChainType.Kappa][selectedKappaModelName];
                case ChainType.Lambda:
                    return recombinationModels[selectedSpecies][ChainType.Lambda][selectedLambdaModelName];
                default:
                    return recombinationModels[selectedSpecies][ChainType.Lambda][selectedLambdaModelName];
            }
        }

    }
}
