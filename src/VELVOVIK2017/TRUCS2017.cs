/*
 * Runs update tasks from a scheduler as a background client. A timer polls the Integration API
 * client. The client's events either collect the running tasks for reporting or start one worker
 * thread that runs the handed-out tasks in order. Each update hashes every datasource row and
 * compares the hashes with those stored after the last commit, so only new rows are uploaded and
 * only vanished rows are deleted. mCurrentTasks is shared between the worker and the polling
 * thread and is always locked. Start must run before any update, because the updates read
 * mSettings.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VELVOVIK2017
{
    /// <summary>
    /// Recognition update client: polls the scheduler and runs each update task it hands out, from
    /// the datasource the task names to the Integration API. Settings and log live in the current
    /// directory.
    /// </summary>
    public class TRUCS2017 : IDisposable
    {
        private const string cSettingsFileName = "TRUCS2017.json";
        private const string cLogFileName = "TRUCS2017.log";
        /// <summary>
        /// The hashes file is named after the integration GUID, sits in the current directory and
        /// holds one hash per line.
        /// </summary>
        private const string cHashesFileExtension = ".hashes";
        /// <summary>
        /// A new bulk file is started when the last one reaches this count: 25000 new rows give
        /// files of 10000, 10000 and 5000.
        /// </summary>
        private const int cBulkFileMaxRecords = 10000;
        /// <summary>
        /// Number of rows asked of the datasource per ReadRows call.
        /// </summary>
        private const int cDatasourceRequestSize = 500;

        protected class TRUCS2017Settings
        {
            public string IntegrationApiUrl { get; set; }
            public string TenantGuid { get; set; }
            public string SecurityToken { get; set; }
            public DateTime SecurityTokenExpirationTime { get; set; }
            /// <summary>
            /// Used when the settings JSON omits the value; Start multiplies it by 1000 to get the
            /// timer period in milliseconds.
            /// </summary>
            public int SchedulerIntervalSeconds { get; set; } = 60;
        }

        private readonly TIntegrationApiClient mIntegrationApiClient = new TIntegrationApiClient();
        /// <summary>
        /// Tasks still to be reported, shared by the worker thread and the timer thread; every
        /// access locks the list itself.
        /// </summary>
        private readonly List<TCurrentUpdateTask> mCurrentTasks = new List<TCurrentUpdateTask>();
        private readonly object mLogLock = new object();
        /// <summary>
        /// Held during a scheduler check so that timer ticks never overlap.
        /// </summary>
        private readonly object mSchedulerLock = new object();
        private TRUCS2017Settings mSettings;
        private Timer mSchedulerTimer;
        private Thread mWorker;

        public TRUCS2017()
        {
            // Client log lines go into the same log file as this class's own lines.
            mIntegrationApiClient.OnLog += (aSender, aArgs) => WriteLog(aArgs.Level, aArgs.Message);
            mIntegrationApiClient.OnProgressInfo += IntegrationApiClient_OnProgressInfo;
            mIntegrationApiClient.OnGetCurrentUpdateTasks += IntegrationApiClient_OnGetCurrentUpdateTasks;
            mIntegrationApiClient.OnUpdateTasks += IntegrationApiClient_OnUpdateTasks;
        }

        /// <summary>
        /// Reads the settings and checks the scheduler at once, then every SchedulerIntervalSeconds.
        /// </summary>
        public void Start()
        {
            WriteLog(TLogLevelEnum.Info, "Starting TRUCS2017");
            ReadSettings();
            // A due time of 0 runs the first check at once on a thread-pool thread; ReadSettings
            // must come first, because the period comes from the settings.
            mSchedulerTimer = new Timer(CheckScheduler, null, 0, mSettings.SchedulerIntervalSeconds * 1000);
        }

        /// <summary>
        /// Stops polling, waits for a running check and update, then forgets the settings.
        /// </summary>
        public void Stop()
        {
            WriteLog(TLogLevelEnum.Info, "Stopping TRUCS2017");
            if (mSchedulerTimer != null)
            {
                using (var lTimerDone = new ManualResetEvent(false))
                {
                    // Dispose(WaitHandle) signals the event once any running callback has
                    // finished, so the wait keeps a running check from outliving Stop.
                    if (mSchedulerTimer.Dispose(lTimerDone))
                    {
                        lTimerDone.WaitOne();
                    }
                }
                mSchedulerTimer = null;
            }
            // Joining waits for every remaining task of the batch the worker is running.
            mWorker?.Join();
            mIntegrationApiClient.ClearData();
            WriteLog(TLogLevelEnum.Info, "TRUCS2017 stopped");
        }

        public void Dispose()
        {
            // Only releases the timer without waiting; Stop is the call that waits for running
            // work.
            mSchedulerTimer?.Dispose();
        }

        internal void ReadSettings()
        {
            // Properties missing from the JSON keep their defaults, such as an interval of 60.
            mSettings = JsonConvert.DeserializeObject<TRUCS2017Settings>(File.ReadAllText(cSettingsFileName));
            mIntegrationApiClient.SetIntegrationApiUrl(mSettings.IntegrationApiUrl);
            mIntegrationApiClient.SetAuthorization(mSettings.TenantGuid, mSettings.SecurityToken, mSettings.SecurityTokenExpirationTime);
        }

        private void CheckScheduler(object aState)
        {
            // A check that is still waiting for the scheduler makes the next tick pass.
            if (!Monitor.TryEnter(mSchedulerLock))
            {
                return;
            }
            try
            {
                if (mIntegrationApiClient.Ready())
                {
                    mIntegrationApiClient.CheckScheduler();
                }
            }
            finally
            {
                Monitor.Exit(mSchedulerLock);
            }
        }

        private void IntegrationApiClient_OnUpdateTasks(object aSender, TSchedulerUpdateTasksEventArgs aArgs)
        {
            // Tasks that arrive while an update runs are not taken; the scheduler offers them again.
            if (mWorker != null && mWorker.IsAlive)
            {
                WriteLog(TLogLevelEnum.Info, "An update is running, new tasks wait for a later scheduler check.");
                return;
            }
            // One thread runs the whole batch in order. RunUpdateTask catches failures inside its
            // try, so one failed task does not stop the later ones.
            mWorker = new Thread(() =>
            {
                foreach (var lTask in aArgs.Tasks)
                {
                    RunUpdateTask(lTask);
                }
            });
            mWorker.Start();
        }

        /// <summary>
        /// Running tasks are reported on every check; an ended task is reported once.
        /// </summary>
        private void IntegrationApiClient_OnGetCurrentUpdateTasks(object aSender, TGetCurrentUpdateTasksEventArgs aArgs)
        {
            lock (mCurrentTasks)
            {
                aArgs.Tasks.AddRange(mCurrentTasks);
                // Tasks are added to the report before ended ones are removed, inside one lock, so
                // each ended task appears in exactly one report.
                mCurrentTasks.RemoveAll(t => t.Status == TIntegrationApiStatusEnum.Completed || t.Status == TIntegrationApiStatusEnum.Failed);
            }
        }

        private void IntegrationApiClient_OnProgressInfo(object aSender, TIntegrationApiProgressInfoEventArgs aArgs)
        {
            lock (mCurrentTasks)
            {
                // Progress is matched by the Reference that RunUpdateTask creates; progress for an
                // unknown reference is dropped.
                var lTask = mCurrentTasks.FirstOrDefault(t => t.Reference == aArgs.Reference);
                if (lTask != null)
                {
                    lTask.Status = aArgs.Status;
                    lTask.FailReason = aArgs.FailReason;
                    lTask.Progress = aArgs.Progress ?? lTask.Progress;
                    lTask.TotalRecords = aArgs.TotalRecords ?? lTask.TotalRecords;
                }
            }
        }

        /// <summary>
        /// One update: reads all rows of the datasource, sends the rows whose hash is new in bulk
        /// files, deletes the hashes that are gone and commits; any failure rolls the update back.
        /// </summary>
        internal TCurrentUpdateTask RunUpdateTask(TSchedulerUpdateTask aTask)
        {
            // The new GUID Reference names this run toward the API, in the temp file names and in
            // progress matching.
            var lTask = new TCurrentUpdateTask
            {
                IntegrationGuid = aTask.IntegrationGuid,
                Reference = Guid.NewGuid().ToString(),
                Status = TIntegrationApiStatusEnum.ReadingDatasource
            };
            lock (mCurrentTasks)
            {
                mCurrentTasks.Add(lTask);
            }
            WriteLog(TLogLevelEnum.Info, String.Format("Update {0} of integration {1} from {2} started.", lTask.Reference, aTask.IntegrationGuid, aTask.Datasource));

            var lTempFiles = new List<string>();
            StreamWriter lWriter = null;
            try
            {
                // The true argument lets CreateInstance use a non-public constructor. A type that
                // cannot be found throws inside the try, so the task is marked Failed and rolled
                // back.
                var lDatasource = (TDatasourceBase)Activator.CreateInstance(Type.GetType(aTask.Datasource, true), true);
                lDatasource.OnLog += (aSender, aArgs) => WriteLog(ToLogLevel(aArgs.Level), aTask.Datasource + ": " + aArgs.Message);
                lDatasource.OnProgressInfo += (aSender, aArgs) =>
                {
                    lTask.Progress = aArgs.Progress;
                    lTask.TotalRecords = aArgs.Total;
                };
                lDatasource.Initialize(aTask.DatasourceSettings, aTask.FullImport);

                // Without the hashes of a previous update every row is new: a full import.
                var lHashesFileName = aTask.IntegrationGuid + cHashesFileExtension;
                // With FullImport false and an existing hashes file the update is incremental;
                // otherwise the previous set is empty and every row counts as new.
                var lFullImport = aTask.FullImport || !File.Exists(lHashesFileName);
                var lPreviousHashes = lFullImport ? new HashSet<string>() : new HashSet<string>(File.ReadAllLines(lHashesFileName));
                var lCurrentHashes = new HashSet<string>();
                var lInsertFiles = new List<TDatasourceBulkInsertFileInfo>();
                // The RusId column holds each row's hash, ahead of one column per datasource
                // field.
                var lHeader = "RusId\t" + String.Join("\t", lDatasource.Fields.Select(f => f.Identifier));
                var lRows = new List<string[]>();
                bool lMoreRows;
                do
                {
                    lRows.Clear();
                    // ReadRows fills the cleared list and returns whether more rows follow; the do
                    // loop reads at least once.
                    lMoreRows = lDatasource.ReadRows(cDatasourceRequestSize, lRows);
                    foreach (var lRow in lRows)
                    {
                        // The hash is taken over the raw values before cleaning. A row already
                        // seen in this run, or stored from the last commit, is not written, though
                        // it stays in lCurrentHashes.
                        var lHash = Sha1Hex(String.Join("\t", lRow));
                        if (!lCurrentHashes.Add(lHash) || lPreviousHashes.Contains(lHash))
                        {
                            continue;
                        }
                        if (lInsertFiles.Count == 0 || lInsertFiles.Last().Records == cBulkFileMaxRecords)
                        {
                            lWriter?.Dispose();
                            var lFileName = Path.Combine(Path.GetTempPath(), String.Format("{0}.{1}.txt", lTask.Reference, lInsertFiles.Count + 1));
                            lTempFiles.Add(lFileName);
                            // UTF-8 without a byte order mark, so the header starts with RusId
                            // itself.
                            lWriter = new StreamWriter(lFileName, false, new UTF8Encoding(false));
                            lWriter.WriteLine(lHeader);
                            lInsertFiles.Add(new TDatasourceBulkInsertFileInfo { FileName = lFileName, Records = 0 });
                        }
                        // Null becomes empty, and tabs and line breaks become spaces, so each
                        // record stays one line with the header's column count.
                        lWriter.WriteLine(lHash + "\t" + String.Join("\t", lRow.Select(v => (v ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))));
                        lInsertFiles.Last().Records++;
                    }
                } while (lMoreRows);
                lWriter?.Dispose();
                // The Failed flag is checked only after all reading; the temp files written so far
                // are removed in the finally block.
                if (lDatasource.Failed)
                {
                    throw new Exception("Datasource " + aTask.Datasource + " failed.");
                }

                if (lFullImport)
                {
                    // A full import purges the integration before the inserts, so that only this
                    // run's rows remain.
                    mIntegrationApiClient.IntegrationPurge(mSettings.TenantGuid, aTask.IntegrationGuid, lTask.Reference);
                }
                var lInsertTotal = lInsertFiles.Sum(f => f.Records);
                var lDone = 0;
                foreach (var lInsertFile in lInsertFiles)
                {
                    var lCompressedFileName = mIntegrationApiClient.CompressFile(new FileInfo(lInsertFile.FileName));
                    lTempFiles.Add(lCompressedFileName);
                    // lDone and lInsertTotal give the API the position: for the second of three
                    // files with 25000 rows, lDone is 10000.
                    if (!mIntegrationApiClient.BulkInsert(mSettings.TenantGuid, aTask.IntegrationGuid, lTask.Reference, new TDatasourceBulkInsertFileInfo { FileName = lCompressedFileName, Records = lInsertFile.Records }, lDone, lInsertTotal))
                    {
                        throw new Exception("BulkInsert failed.");
                    }
                    lDone += lInsertFile.Records;
                }
                // What is left are hashes that were committed before but not read now. For
                // example, previous {a,b,c} and current {b,c,d} insert d and delete a.
                lPreviousHashes.ExceptWith(lCurrentHashes);
                if (!mIntegrationApiClient.IntegrationDelete(mSettings.TenantGuid, aTask.IntegrationGuid, lTask.Reference, lPreviousHashes))
                {
                    throw new Exception("Delete failed.");
                }
                // The commit passes the number of distinct rows in this run.
                if (!mIntegrationApiClient.IntegrationCommitAsync(mSettings.TenantGuid, aTask.IntegrationGuid, lTask.Reference, lCurrentHashes.Count))
                {
                    throw new Exception("Commit failed.");
                }
                // The hashes are stored only after a successful commit, so a failed run leaves the
                // next one comparing against the last committed state.
                File.WriteAllLines(lHashesFileName, lCurrentHashes);
                lTask.Status = TIntegrationApiStatusEnum.Completed;
                WriteLog(TLogLevelEnum.Info, String.Format("Update {0} committed: {1} records, {2} inserted, {3} deleted.", lTask.Reference, lCurrentHashes.Count, lInsertTotal, lPreviousHashes.Count));
            }
            catch (Exception lException)
            {
                WriteLog(TLogLevelEnum.Error, String.Format("Update {0} failed: {1}", lTask.Reference, lException.Message));
                lTask.Status = TIntegrationApiStatusEnum.Failed;
                lTask.FailReason = lException.Message;
                try
                {
                    // A rollback that fails is only logged, so no exception leaves the worker
                    // thread.
                    mIntegrationApiClient.IntegrationRollback(mSettings.TenantGuid, aTask.IntegrationGuid, lTask.Reference);
                }
                catch (Exception lRollbackException)
                {
                    WriteLog(TLogLevelEnum.Error, String.Format("Rollback of update {0} failed: {1}", lTask.Reference, lRollbackException.Message));
                }
            }
            finally
            {
                // The writer is closed before its file is deleted; File.Delete does not throw for
                // a file that was never created.
                lWriter?.Dispose();
                lTempFiles.ForEach(File.Delete);
            }
            // The task is returned in its final state, Completed or Failed.
            return lTask;
        }

        private static string Sha1Hex(string aText)
        {
            using (var lSha1 = SHA1.Create())
            {
                // Gives 40 lowercase hex characters, two per byte of the 20-byte SHA-1 hash.
                return String.Concat(lSha1.ComputeHash(Encoding.UTF8.GetBytes(aText)).Select(b => b.ToString("x2")));
            }
        }

        private static TLogLevelEnum ToLogLevel(TDatasourceLogLevelEnum aLevel)
        {
            switch (aLevel)
            {
                // Exceptions and Error both map to Error; any level not listed becomes Debug.
                case TDatasourceLogLevelEnum.Exceptions:
                case TDatasourceLogLevelEnum.Error:
                    return TLogLevelEnum.Error;
                case TDatasourceLogLevelEnum.Warning:
                    return TLogLevelEnum.Warning;
                case TDatasourceLogLevelEnum.Info:
                    return TLogLevelEnum.Info;
                default:
                    return TLogLevelEnum.Debug;
            }
        }

        private void WriteLog(TLogLevelEnum aLevel, string aMessage)
        {
            // The timer thread and the worker both write here; the lock keeps their lines whole
            // and in order.
            lock (mLogLock)
            {
                File.AppendAllText(cLogFileName, String.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}{3}", DateTime.Now, aLevel, aMessage, Environment.NewLine));
            }
        }
    }
}
