/*
 * Carries the database path, collector data folder, system GUID and logger from the host into
 * Execute.
 */
using Intel.SUR.Common;


namespace AnalyzerTask
{
    public class AnalyzerTaskExecutionOptions
    {
        public string CollectorDataLocation { get; set; }
        public string IdcDatabaseFilename { get; set; }
        public string SystemGuid { get; set; }
        public SvcLogger Logger { get; set; }
    }
}
