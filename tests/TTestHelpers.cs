using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BravaLor.Datasource2;
using Newtonsoft.Json.Linq;
using Xunit;

// The update client works in the current directory, which is one for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class TTestHelpers
    {
        public const string cStandIns = "http://127.0.0.1:8480/";

        public static readonly string RepoDir = FindRepoDir();

        static string FindRepoDir()
        {
            var lDir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(lDir, "VELVOVIK2017Service.csproj")))
            {
                lDir = Path.GetDirectoryName(lDir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return lDir;
        }

        public static JObject StandInData(string aName)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(RepoDir, "stubs", "data", aName + ".json")));
        }

        /// <summary>
        /// Makes a new empty folder the current directory, with the shipped TRUCS2017.json in it,
        /// its IntegrationApiUrl replaced when given.
        /// </summary>
        public static string EnterServiceDir(string aIntegrationApiUrl = null)
        {
            var lDir = Path.Combine(Path.GetTempPath(), "trucs-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(lDir);
            var lSettings = JObject.Parse(File.ReadAllText(Path.Combine(RepoDir, "TRUCS2017.json")));
            if (aIntegrationApiUrl != null)
            {
                lSettings["IntegrationApiUrl"] = aIntegrationApiUrl;
            }
            File.WriteAllText(Path.Combine(lDir, "TRUCS2017.json"), lSettings.ToString());
            Directory.SetCurrentDirectory(lDir);
            return lDir;
        }

        /// <summary>
        /// Initializes the datasource and reads all its rows in batches of aRequestSize, as
        /// TRUCS2017 does; its log lines go to aLog.
        /// </summary>
        public static List<string[]> ReadAll(TDatasourceBase aDatasource, string aSettings, int aRequestSize, List<string> aLog)
        {
            aDatasource.OnLog += (aSender, aArgs) => aLog.Add(aArgs.Message);
            aDatasource.Initialize(aSettings, false);
            var lRows = new List<string[]>();
            while (aDatasource.ReadRows(aRequestSize, lRows))
            {
            }
            return lRows;
        }

        public static string[] LiveRows(string aIntegrationGuid)
        {
            var lFile = Path.Combine(RepoDir, "stubs", "state", aIntegrationGuid + ".tsv");
            return File.Exists(lFile) ? File.ReadAllLines(lFile) : null;
        }
    }

    /// <summary>
    /// An HTTP server on a free local port that records the paths asked and answers each with
    /// what Answer gives for it.
    /// </summary>
    sealed class TFakeServer : IDisposable
    {
        private readonly HttpListener mListener = new HttpListener();
        public readonly List<string> Paths = new List<string>();
        public Func<string, Tuple<int, string>> Answer;
        public readonly string Url;

        public TFakeServer(Func<string, Tuple<int, string>> aAnswer)
        {
            Answer = aAnswer;
            var lPort = new TcpListener(IPAddress.Loopback, 0);
            lPort.Start();
            Url = String.Format("http://127.0.0.1:{0}/", ((IPEndPoint)lPort.LocalEndpoint).Port);
            lPort.Stop();
            mListener.Prefixes.Add(Url);
            mListener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        private void Serve()
        {
            try
            {
                while (true)
                {
                    var lContext = mListener.GetContext();
                    var lPath = lContext.Request.Url.AbsolutePath;
                    lock (Paths)
                    {
                        Paths.Add(lPath);
                    }
                    lContext.Request.InputStream.CopyTo(Stream.Null);
                    var lAnswer = Answer(lPath);
                    var lBytes = Encoding.UTF8.GetBytes(lAnswer.Item2);
                    lContext.Response.StatusCode = lAnswer.Item1;
                    lContext.Response.ContentType = "application/json";
                    lContext.Response.OutputStream.Write(lBytes, 0, lBytes.Length);
                    lContext.Response.Close();
                }
            }
            catch (Exception)
            {
                // The listener was closed.
            }
        }

        public void Dispose()
        {
            mListener.Close();
        }
    }
}
