// Stand-in for the ExcelDataReader.DataSet package: the AsDataSet extension and its two
// configuration classes, with the members the program sets (UseHeaderRow, ConfigureDataTable).
using System;
using System.Data;

namespace ExcelDataReader
{
    public class ExcelDataTableConfiguration
    {
        public bool UseHeaderRow { get; set; }
    }

    public class ExcelDataSetConfiguration
    {
        public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
    }

    public static class ExcelDataReaderExtensions
    {
        /// <summary>One table per sheet; with UseHeaderRow the first row names the columns.</summary>
        public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
        {
            var result = new DataSet();
            do
            {
                ExcelDataTableConfiguration tableConfig = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
                var table = new DataTable(reader.Name);
                bool first = true;
                while (reader.Read())
                {
                    if (first)
                    {
                        first = false;
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            string name = tableConfig.UseHeaderRow ? Convert.ToString(reader.GetValue(i)) : null;
                            if (string.IsNullOrEmpty(name)) name = "Column" + i;
                            string unique = name;
                            for (int n = 1; table.Columns.Contains(unique); n++) unique = name + "_" + n;
                            // Every column is typed object in this stub. The real
                            // ExcelDataReader.DataSet retypes a column to its values' common type
                            // once the sheet has been read.
                            table.Columns.Add(unique, typeof(object));
                        }
                        if (tableConfig.UseHeaderRow) continue;
                    }
                    var values = new object[table.Columns.Count];
                    for (int i = 0; i < values.Length && i < reader.FieldCount; i++)
                        values[i] = reader.GetValue(i) ?? DBNull.Value;
                    table.Rows.Add(values);
                }
                result.Tables.Add(table);
            } while (reader.NextResult());
            return result;
        }
    }
}
