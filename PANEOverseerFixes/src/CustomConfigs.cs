namespace PANEOverseerFixes
{
    public class CustomConfigs
    {
        /// <summary>
        /// Use original coverage values.
        /// </summary>
        public bool UseOriginalCoverageValues;
        /// <summary>
        /// Enforce working buildings for coverage.
        /// </summary>
        public bool EnforceWorkingBuildingsForCoverage;
        /// <summary>
        /// Emulate very hard difficulty.
        /// </summary>
        public bool EmulateVeryHardDifficulty;

        /// <summary>
        /// Bring back the pre-bugfix overseer estimates to the "Relations" tab.
        /// </summary>
        public bool UseOriginalImportExportOverseerEstimates = true;
        /// <summary>
        /// Enable the: Kingdoms pay tribute...
        /// </summary>
        public bool EnableTributeSystem = true;
        /// <summary>
        /// Enable the: If unable to pay due to debt in treasury...
        /// </summary>
        public bool EnableDebtConsequences = true;
    }

}
