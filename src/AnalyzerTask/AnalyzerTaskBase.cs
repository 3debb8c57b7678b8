/*
 * Base class for analyzer tasks: keeps the task id, reports the concrete task's assembly version
 * and leaves Execute to subclasses. It gives them a CSV writer that prefixes every data row with
 * identifying columns, using a DBQueryEngine only for the V8 row header, and an error logger that
 * tags messages with a code and the task id.
 */
using Intel.SUR.Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;


namespace AnalyzerTask
{
    public abstract class AnalyzerTaskBase
    {
        private readonly SvcLogger atlLogger = new SvcLogger();

        protected AnalyzerTaskBase(string id, List<string> dependencies, string paramString)
        {
            Id = id;
        }

        public string Id { get; }

        public Version AssemblyVersion
        {
            get { return GetType().Assembly.GetName().Version; }
        }

        public abstract void Execute(AnalyzerTaskExecutionOptions options);

        /// <summary>
        /// Writes data to outputLocation/filePrefix.csv: a line of column names, then one line a row,
        /// each led by the V8 row header (when isV8Output), the task id and the task version.
        /// </summary>
        protected void GenerateATLOutput(DataTable data, string version, string taskId, string systemGuid,
            SvcLogger logger, DBQueryEngine dbEng, string filePrefix, string outputLocation, bool isV8Output)
        {
            string header = "task_id,task_version";
            string lead = taskId + "," + version;
            if (isV8Output)
            {
                string indices;
                lead = dbEng.GetV8RowHeader(systemGuid, out indices) + "," + lead;
                header = indices + "," + header;
            }

            // An existing file of the same name is overwritten.
            string path = Path.Combine(outputLocation, filePrefix + ".csv");
            using (StreamWriter writer = new StreamWriter(path))
            {
                writer.WriteLine(header + "," + string.Join(",", data.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
                foreach (DataRow row in data.Rows)
                {
                    // Invariant culture keeps decimal points as dots, and a DBNull value becomes
                    // an empty field.
                    writer.WriteLine(lead + "," + string.Join(",",
                        row.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
                }
            }
            logger.Log(SvcLogger.LogLevel.Info, "Wrote " + data.Rows.Count + " rows to " + path);
        }

        /// <summary>
        /// Writes through its own logger, giving lines such as Error: GeneralAnalyzerError
        /// HeartBeatAnalyzerTask: followed by the message.
        /// </summary>
        protected void LogAtlMessage(SvcLogger.LogLevel level, SvcLogger.AtlErrorCodes code, string message, string taskId)
        {
            atlLogger.Log(level, code + " " + taskId + ": " + message);
        }
    }
}
