// Stand-in for the maker's RUS2015 SDK (BravaLor.Datasources.RUS2015.*), which can't be had:
// logging, fields, events and the exception the RUS2015 datasources use.
using System;
using BravaLor.Datasources.RUS2015.Events;

namespace BravaLor.Datasources.RUS2015.Support
{
    /// <summary>
    /// Ordered from least to most detailed; Warn and Warning are two names of one level.
    /// </summary>
    public enum DatasourceLogLevel
    {
        Error,
        Warning,
        Warn = Warning,
        Info,
        Debug,
        Verbose
    }

    public enum DatasourceFieldType
    {
        String,
        Key,
        Int,
        Number,
        Date,
        HyperLink
    }

    public class DatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public DatasourceFieldType FieldType { get; set; }
    }

    public class LogBase
    {
        public DatasourceLogLevel LogLevel { get; set; } = DatasourceLogLevel.Info;

        public event EventHandler<DatasourceLogEventArgs> OnLog;

        /// <summary>
        /// Messages more detailed than LogLevel are dropped.
        /// </summary>
        protected void fireLog(DatasourceLogLevel Level, string Message)
        {
            if (Level <= LogLevel)
                OnLog?.Invoke(this, new DatasourceLogEventArgs { Level = Level, Message = Message });
        }
    }
}

namespace BravaLor.Datasources.RUS2015.Events
{
    public class DatasourceLogEventArgs : EventArgs
    {
        public BravaLor.Datasources.RUS2015.Support.DatasourceLogLevel Level { get; set; }
        public string Message { get; set; }
    }

    public class DatasourceProgressInfoEventArgs : EventArgs
    {
        public string Description { get; set; }
        public int Progress { get; set; }
        public int? Total { get; set; }
    }
}

namespace BravaLor.Datasources.RUS2015.Exceptions
{
    public class DatasourceException : Exception
    {
        public DatasourceException(string Message) : base(Message)
        {
        }
    }
}
