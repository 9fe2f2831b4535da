/*
 * Plain data types shared by the update client and the Integration API client: log levels, update
 * states, and the event arguments that carry log lines, progress, the tasks currently running and
 * the tasks the scheduler hands out. The handlers in TRUCS2017 read the progress arguments into
 * TCurrentUpdateTask objects and fill the current-task list before it is sent back.
 */
using System;
using System.Collections.Generic;

namespace VELVOVIK2017
{
    /// <summary>
    /// TRUCS2017.ToLogLevel maps the datasource log levels onto these values.
    /// </summary>
    public enum TLogLevelEnum
    {
        Error,
        Warning,
        Info,
        Debug,
        Trace
    }

    public enum TIntegrationApiStatusEnum
    {
        ReadingDatasource,
        AddingNewRecords,
        DeletingOldRecords,
        UpdatingDatabase,
        /// <summary>
        /// Completed and Failed are the end states; TRUCS2017 drops a task in either state once it
        /// has been reported.
        /// </summary>
        Completed,
        Failed
    }

    public class TLogEventArgs : EventArgs
    {
        public TLogLevelEnum Level { get; set; }
        public string Message { get; set; }
    }

    public class TIntegrationApiProgressInfoEventArgs : EventArgs
    {
        public string Reference { get; set; }
        public string IntegrationGuid { get; set; }
        public TIntegrationApiStatusEnum Status { get; set; }
        public string FailReason { get; set; }
        /// <summary>
        /// A null Progress or TotalRecords keeps the value the task already had in the progress
        /// handler.
        /// </summary>
        public int? Progress { get; set; }
        public int? TotalRecords { get; set; }
    }

    public class TGetCurrentUpdateTasksEventArgs : EventArgs
    {
        /// <summary>
        /// The handler adds tasks to this list with AddRange, so it must exist before the event is
        /// raised.
        /// </summary>
        public List<TCurrentUpdateTask> Tasks { get; set; }
    }

    public class TSchedulerUpdateTasksEventArgs : EventArgs
    {
        public List<TSchedulerUpdateTask> Tasks { get; set; }
    }

    /// <summary>
    /// A running (or just ended) update, as reported back to the scheduler.
    /// </summary>
    public class TCurrentUpdateTask
    {
        public string IntegrationGuid { get; set; }
        public string Reference { get; set; }
        public TIntegrationApiStatusEnum Status { get; set; }
        public string FailReason { get; set; }
        public int? Progress { get; set; }
        public int? TotalRecords { get; set; }
    }

    /// <summary>
    /// An update the scheduler asks for: Datasource is the class name of the datasource,
    /// DatasourceSettings its settings as JSON text.
    /// </summary>
    public class TSchedulerUpdateTask
    {
        public string IntegrationGuid { get; set; }
        public string Datasource { get; set; }
        public string DatasourceSettings { get; set; }
        /// <summary>
        /// True makes the update ignore the stored row hashes and purge the integration first.
        /// </summary>
        public bool FullImport { get; set; }
    }

    public class TSchedulerApiBulkFileUploadFileInfo
    {
        public string UploadFileName { get; set; }
        public string Reference { get; set; }
    }
}
