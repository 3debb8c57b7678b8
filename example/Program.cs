/*
 * Command-line host that copies three positional arguments into execution options, adds a console
 * logger and runs HeartBeatAnalyzerTask once. Any other argument count prints usage to standard
 * error and exits with 1.
 */
using AnalyzerTask;
using HeartBeatAnalyzer;
using Intel.SUR.Common;
using System;
using System.Collections.Generic;


namespace HeartBeatAnalyzerExample
{
    public static class Program
    {
        /// <summary>
        /// Does the host's part: fills the execution options from the arguments and runs the task once.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: dotnet run --project example -- <idc database> <collector data folder> <system guid>");
                return 1;
            }

            AnalyzerTaskExecutionOptions options = new AnalyzerTaskExecutionOptions();
            options.IdcDatabaseFilename = args[0];
            options.CollectorDataLocation = args[1];
            options.SystemGuid = args[2];
            options.Logger = new SvcLogger();
            // Exit code is 0 whenever Execute returns; the missing-table test shows Execute
            // logging an error and returning rather than throwing.
            new HeartBeatAnalyzerTask(new List<string>()).Execute(options);
            return 0;
        }
    }
}
