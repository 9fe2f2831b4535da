// Stand-in for the maker's SDK (BravaLor.Datasource2), which can't be had: the base class of the
// datasources and the members their host (TRUCS2017) drives them by.
using System;
using System.Collections.Generic;
using PhoneNumbers;

namespace BravaLor.Datasource2
{
    public class TDatasourceLogEventArgs : EventArgs
    {
        public TDatasourceLogLevelEnum Level { get; set; }
        public string Message { get; set; }
    }

    public class TDatasourceProgressInfoEventArgs : EventArgs
    {
        public TDatasourceStatusEnum Status { get; set; }
        public int? Progress { get; set; }
        public int? Total { get; set; }
    }

    public abstract class TDatasourceBase
    {
        /// <summary>
        /// Region a number without a country code is read in.
        /// </summary>
        private const string cDefaultRegion = "NL";

        private readonly List<TDatasourceField> mFields = new List<TDatasourceField>();
        private int mIndex;

        public event EventHandler<TDatasourceLogEventArgs> OnLog;
        public event EventHandler<TDatasourceProgressInfoEventArgs> OnProgressInfo;

        public bool Failed { get; protected set; }
        public int? Total { get; private set; }
        public IList<TDatasourceField> Fields { get { return mFields; } }

        /// <summary>
        /// Host: initializes the datasource with its settings, creates its fields and asks its total.
        /// </summary>
        public void Initialize(string aJsonDatasourceSettings, bool aFullImport)
        {
            InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            CreateDatasourceFields();
            Total = GetTotal();
        }

        /// <summary>
        /// Host: adds the next batch of rows to aList; false when there are no more rows.
        /// </summary>
        public bool ReadRows(int aRequestSize, List<string[]> aList)
        {
            var lMore = AddDatasourceRows(ref mIndex, aRequestSize, Total, aList);
            FireProgressInfoEvent(TDatasourceStatusEnum.InProgress, mIndex, Total);
            return lMore && !Failed;
        }

        protected virtual void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
        }

        protected abstract void CreateDatasourceFields();

        protected abstract bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList);

        /// <summary>
        /// Null: the total is unknown.
        /// </summary>
        protected virtual int? GetTotal()
        {
            return null;
        }

        protected void AddDatasourceField(TDatasourceField aField)
        {
            mFields.Add(aField);
        }

        protected void FireLogEvent(TDatasourceLogLevelEnum aLevel, string aMessage)
        {
            OnLog?.Invoke(this, new TDatasourceLogEventArgs { Level = aLevel, Message = aMessage });
        }

        protected void FireProgressInfoEvent(TDatasourceStatusEnum aStatus, int? aProgress, int? aTotal)
        {
            OnProgressInfo?.Invoke(this, new TDatasourceProgressInfoEventArgs { Status = aStatus, Progress = aProgress, Total = aTotal });
        }

        /// <summary>
        /// The number in international form (E.164), or "" when it is no valid number.
        /// </summary>
        protected string NumberwizardInternationalFormat(string aNumber)
        {
            try
            {
                var lUtil = PhoneNumberUtil.GetInstance();
                var lNumber = lUtil.Parse(aNumber, cDefaultRegion);
                return lUtil.IsValidNumber(lNumber) ? lUtil.Format(lNumber, PhoneNumberFormat.E164) : "";
            }
            catch (NumberParseException)
            {
                return "";
            }
        }
    }
}
