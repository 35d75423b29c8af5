namespace Cloanalyst
{
    /// <summary>
    /// Non-visual manager for the analysis of an existing partition, created by MainWindow with
    /// the shared recombination model provider and file manager.
    /// </summary>
    public class PartitionAnalysisManager
    {
        private RecombinationModelProvider rmProvider;
        private FileManager fManager;

        public PartitionAnalysisManager(RecombinationModelProvider rmProvider)
        {
            this.rmProvider = rmProvider;
        }

        public FileManager FManager
        {
            set { fManager = value; }
        }
    }
}
