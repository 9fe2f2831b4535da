// Stand-in for the maker's RUS2015 SDK (BravaLor.Datasources.RUS2015), which can't be had: the
// interface the RUS2015 host drives a datasource by, and the base class that implements it.
using System;
using System.Collections.Generic;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.RUS2015.Interface
{
    /// <summary>
    /// The host calls: Initialize, AutoCreateFields, GetTotalRecords, PrepareForPreview or
    /// PrepareForRead, ReadNextData until FinishedReading, FinalizeDatasource; GetInfo on its own.
    /// </summary>
    public interface IDatasource
    {
        event EventHandler<DatasourceLogEventArgs> OnLog;
        event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;
        DatasourceLogLevel LogLevel { get; set; }
        bool FinishedReading { get; }

        object GetInfo(string JsonDatasourceGetInfoRequest);
        string Initialize(string JsonDatasourceSettings, bool FullImport);
        IEnumerable<DatasourceField> AutoCreateFields();
        int GetTotalRecords();
        void PrepareForPreview(int PreviewSize);
        void PrepareForRead();
        IEnumerable<object> ReadNextData(int Portion);
        void FinalizeDatasource();
    }
}

namespace BravaLor.Datasources.RUS2015
{
    using BravaLor.Datasources.RUS2015.Interface;

    public abstract class DatasourceBase : LogBase, IDatasource
    {
        public event EventHandler<DatasourceProgressInfoEventArgs> OnProgressInfo;

        public bool FinishedReading { get; protected set; }

        public object GetInfo(string JsonDatasourceGetInfoRequest)
        {
            return DatasourceGetInfo(JsonDatasourceGetInfoRequest);
        }

        public string Initialize(string JsonDatasourceSettings, bool FullImport)
        {
            return DatasourceInitialize(JsonDatasourceSettings, FullImport);
        }

        public IEnumerable<DatasourceField> AutoCreateFields()
        {
            return DatasourceAutoCreateFields();
        }

        /// <summary>
        /// -1: unknown.
        /// </summary>
        public int GetTotalRecords()
        {
            return DatasourceGetTotalRecords();
        }

        public void PrepareForPreview(int PreviewSize)
        {
            FinishedReading = false;
            DatasourcePrepareForPreview(PreviewSize);
        }

        public void PrepareForRead()
        {
            FinishedReading = false;
            DatasourcePrepareForRead();
        }

        public IEnumerable<object> ReadNextData(int Portion)
        {
            return DatasourceReadNextData(Portion);
        }

        public void FinalizeDatasource()
        {
            DatasourceFinalize();
        }

        protected abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected abstract int DatasourceGetTotalRecords();
        protected abstract void DatasourcePrepareForPreview(int PreviewSize);
        protected abstract void DatasourcePrepareForRead();
        protected abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected abstract void DatasourceFinalize();

        protected void fireProgressInfo(string Description, int Progress, int? Total)
        {
            OnProgressInfo?.Invoke(this, new DatasourceProgressInfoEventArgs { Description = Description, Progress = Progress, Total = Total });
        }
    }
}
