// Stand-in for the maker's text file datasource (BravaLor.Datasources.TextFile.RUS2015), which
// can't be had: reads a delimited text file and hands out its rows (string[]) in portions.
using System.Collections.Generic;
using System.IO;
using System.Text;
using BravaLor.Datasources.RUS2015;
using Newtonsoft.Json;

namespace BravaLor.Datasources.TextFile.RUS2015
{
    public class TextFileSettings
    {
        public string FileName { get; set; }
        public char Delimiter { get; set; }
        public bool FirstLineContainsHeaders { get; set; }
        public bool BracketPairDetectionDisabled { get; set; }
    }

    public abstract class TextFileDatasource : DatasourceBase
    {
        private TextFileSettings textFileSettings;
        private StreamReader reader;

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            textFileSettings = JsonConvert.DeserializeObject<TextFileSettings>(JsonDatasourceSettings);
            return JsonDatasourceSettings;
        }

        protected override void DatasourcePrepareForRead()
        {
            reader?.Dispose();
            reader = new StreamReader(textFileSettings.FileName, Encoding.UTF8);
            if (textFileSettings.FirstLineContainsHeaders)
                reader.ReadLine();
        }

        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            var rows = new List<object>();
            string line;
            while (rows.Count < Portion && (line = reader.ReadLine()) != null)
            {
                rows.Add(line.Split(textFileSettings.Delimiter));
            }
            if (reader.Peek() < 0)
            {
                FinishedReading = true;
                reader.Dispose();
            }
            return rows;
        }
    }
}
