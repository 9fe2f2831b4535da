// Example host for the RUS2015 datasources (001 Outlook, 002 PerfectView Online): does the part of
// the RUS2015 host program, which is not part of this project.
// Rus2015Host <datasource class> <settings.json> [getinfo-request.json]
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;

namespace Rus2015Host
{
    static class Program
    {
        const int cPortion = 100;

        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: Rus2015Host <datasource class> <settings.json> [getinfo-request.json]");
                return 2;
            }
            // The type is looked up in the VELVOVIK2017Service assembly with throwOnError true.
            // This happens before the try, so a missing assembly or class ends the program with an
            // unhandled exception instead of exit code 1.
            var lDatasource = (IDatasource)Activator.CreateInstance(Assembly.Load("VELVOVIK2017Service").GetType(args[0], true));
            lDatasource.LogLevel = DatasourceLogLevel.Debug;
            lDatasource.OnLog += (aSender, aArgs) => Console.Error.WriteLine("log {0}: {1}", aArgs.Level, aArgs.Message);
            lDatasource.OnProgressInfo += (aSender, aArgs) => Console.Error.WriteLine("progress: {0} {1}/{2}", aArgs.Description, aArgs.Progress, aArgs.Total);
            try
            {
                // With a request file, only GetInfo runs and its result is printed as indented
                // JSON; the settings file is not read.
                if (args.Length > 2)
                {
                    Console.WriteLine(JsonConvert.SerializeObject(lDatasource.GetInfo(File.ReadAllText(args[2])), Formatting.Indented));
                    return 0;
                }
                lDatasource.Initialize(File.ReadAllText(args[1]), true);
                // ToList takes the fields once, so the header and every row use the same column
                // order.
                var lFields = lDatasource.AutoCreateFields().ToList();
                Console.WriteLine(String.Join("\t", lFields.Select(f => f.Identifier)));
                // The record total goes to standard error, so standard output holds only the
                // tab-separated table.
                Console.Error.WriteLine("total: {0}", lDatasource.GetTotalRecords());
                lDatasource.PrepareForRead();
                while (!lDatasource.FinishedReading)
                {
                    // Rows are requested in portions of cPortion (100) until FinishedReading turns
                    // true.
                    foreach (var lRow in lDatasource.ReadNextData(cPortion))
                    {
                        // Text file rows are value arrays, field identifiers their column numbers;
                        // other rows are objects with a property per field.
                        var lValues = lRow as string[];
                        // A column number past the end of the array gives null. A property that is
                        // not found also gives null, and String.Join writes both as empty. A
                        // non-numeric identifier on an array row makes Int32.Parse throw, which
                        // ends with exit code 1.
                        Console.WriteLine(String.Join("\t", lFields.Select(f => lValues != null
                            ? lValues.ElementAtOrDefault(Int32.Parse(f.Identifier))
                            : lRow.GetType().GetProperty(f.Identifier)?.GetValue(lRow))));
                    }
                }
                lDatasource.FinalizeDatasource();
                return 0;
            }
            catch (Exception lException)
            {
                Console.Error.WriteLine("failed: {0}: {1}", lException.GetType().Name, lException.Message);
                return 1;
            }
        }
    }
}
