/*
 * The host's part for the plug-ins, as a console program:
 *   mono Example.exe <plug-in> <settings.json> [--guid G] [--info KEY]...
 * It creates the plug-in by its class name (or its full name, where two plug-ins share a class
 * name), sets IntegrationGuid, initialises it with the settings, prints the fields, pulls the rows
 * in batches and prints them, then prints each info asked for. A run with a guid is a full import;
 * without one it is a preview, pulled in small batches. An OAuth plug-in's refresh token, which it
 * may have traded for a new one, comes last. Each output line starts with its kind (Caption, Field,
 * Row, Info, RefreshToken), and its parts are tab-separated. Log and progress events go to stderr;
 * an error prints its message and exits 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CloudCTI.Datasource2;
using Newtonsoft.Json;

namespace Example
{
    public static class Program
    {
        private const int cPreviewRequestSize = 10;
        private const int cImportRequestSize = 1000;

        public static void Main(string[] aArgs)
        {
            // Exit ends the process even where a thread that a plug-in left behind would hold it.
            Environment.Exit(Run(aArgs, Console.Out, Console.Error));
        }

        public static int Run(string[] aArgs, TextWriter aOut, TextWriter aErr)
        {
            string vGuid = null;
            var vInfos = new List<string>();
            var vPositional = new List<string>();
            for (int i = 0; i < aArgs.Length; i++)
            {
                if (aArgs[i] == "--guid" && i + 1 < aArgs.Length) vGuid = aArgs[++i];
                else if (aArgs[i] == "--info" && i + 1 < aArgs.Length) vInfos.Add(aArgs[++i]);
                else vPositional.Add(aArgs[i]);
            }
            if (vPositional.Count != 2)
            {
                aErr.WriteLine("Usage: Example.exe <plug-in> <settings.json> [--guid G] [--info KEY]...");
                return 2;
            }

            try
            {
                TDatasourceBase vDatasource = CreateDatasource(vPositional[0]);
                vDatasource.LogEvent += (aLevel, aText) => aErr.WriteLine(aLevel + ": " + aText);
                vDatasource.ProgressInfoEvent += (aStatus, aFound, aTotal) => aErr.WriteLine("Progress: " + aFound + " found");
                vDatasource.IntegrationGuid = vGuid ?? "";
                bool vFullImport = vGuid != null;
                vDatasource.Initialize(File.ReadAllText(vPositional[1]), vFullImport);

                aOut.WriteLine("Caption\t" + vDatasource.Caption);
                if (vDatasource.BeginGetData(new TDatasourceDataRequest()))
                {
                    List<string> vAlwaysEnabled = vDatasource.AlwaysEnabledFields;
                    foreach (TDatasourceField vField in vDatasource.DatasourceFields)
                    {
                        aOut.WriteLine("Field\t" + vField.Identifier + "\t" + vField.FieldLabel + "\t" + vField.FieldType
                            + (vAlwaysEnabled.Contains(vField.Identifier) ? "\tAlwaysEnabled" : ""));
                    }

                    int vIndex = 0;
                    bool vMore;
                    do
                    {
                        var vRows = new List<string[]>();
                        vMore = vDatasource.GetData(ref vIndex, vFullImport ? cImportRequestSize : cPreviewRequestSize, null, vRows);
                        foreach (string[] vRow in vRows)
                        {
                            aOut.WriteLine("Row\t" + string.Join("\t", vRow));
                        }
                    } while (vMore);
                }
                else
                {
                    aErr.WriteLine("The datasource refused the data request");
                }

                foreach (string vInfo in vInfos)
                {
                    aOut.WriteLine("Info\t" + vInfo + "\t" + JsonConvert.SerializeObject(vDatasource.GetInfo(vInfo)));
                }
                if (vDatasource is TDatasourceBaseOAuth vOAuth)
                {
                    aOut.WriteLine("RefreshToken\t" + vOAuth.RefreshToken);
                }
                return 0;
            }
            catch (Exception e)
            {
                aErr.WriteLine("Error: " + e.Message);
                return 1;
            }
        }

        /// <summary>Finds the plug-in class among the assemblies beside this program.</summary>
        private static TDatasourceBase CreateDatasource(string aName)
        {
            List<Type> vTypes = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")
                .SelectMany(LoadTypes)
                .Where(t => t.IsSubclassOf(typeof(TDatasourceBase)) && !t.IsAbstract && (t.Name == aName || t.FullName == aName))
                .ToList();
            if (vTypes.Count == 0)
            {
                throw new ArgumentException("No plug-in is called " + aName);
            }
            if (vTypes.Count > 1)
            {
                throw new ArgumentException("Several plug-ins are called " + aName + ", name one of " + string.Join(", ", vTypes.Select(t => t.FullName)));
            }
            return (TDatasourceBase)Activator.CreateInstance(vTypes[0]);
        }

        private static IEnumerable<Type> LoadTypes(string aFile)
        {
            try
            {
                return Assembly.LoadFrom(aFile).GetTypes();
            }
            catch (Exception)
            {
                return new Type[0];
            }
        }
    }
}
