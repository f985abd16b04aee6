// Stands in for DevExpress.Data (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;

namespace DevExpress.Data
{
    public enum SummaryItemType { Sum, Min, Max, Count, Average, Custom, None }
    public enum UnboundColumnType { Bound, Integer, Decimal, DateTime, String, Boolean, Object }
    public enum ColumnSortOrder { None, Ascending, Descending }
    public enum CustomSummaryProcess { Start, Calculate, Finalize }

    public class CustomSummaryEventArgs : EventArgs
    {
        public CustomSummaryProcess SummaryProcess { get; set; }
        public object TotalValue { get; set; }
        public int RowHandle { get; set; }
        public object Item { get; set; }
        public object GetValue(string fieldName) => null;
    }
    public delegate void CustomSummaryEventHandler(object sender, CustomSummaryEventArgs e);

    // The view's data controller: reads a row of the data source by its list-source index.
    public class BaseGridController
    {
        readonly IList rows;
        internal BaseGridController(IList rows) { this.rows = rows; }
        public object GetListSourceRow(int listSourceRow) { return rows != null && listSourceRow >= 0 && listSourceRow < rows.Count ? rows[listSourceRow] : null; }
    }

    // Reads rows and field values of any list-like data source (DataTable, DataView, IList, BindingSource).
    internal static class ListData
    {
        public static IList GetList(object dataSource)
        {
            if (dataSource == null) return null;
            return ListBindingHelper.GetList(dataSource) as IList;
        }
        public static object GetValue(object row, string field)
        {
            if (row == null || string.IsNullOrEmpty(field)) return null;
            if (row is System.Data.DataRow dr) return dr.Table.Columns.Contains(field) ? dr[field] : null;
            var p = TypeDescriptor.GetProperties(row).Find(field, true);
            return p?.GetValue(row);
        }
        public static void SetValue(object row, string field, object value)
        {
            if (row == null || string.IsNullOrEmpty(field)) return;
            if (row is System.Data.DataRow dr) { if (dr.Table.Columns.Contains(field)) dr[field] = value ?? DBNull.Value; return; }
            var p = TypeDescriptor.GetProperties(row).Find(field, true);
            if (p == null || p.IsReadOnly) return;
            if (row is System.Data.DataRowView && value == null) value = DBNull.Value;
            p.SetValue(row, value);
        }
        public static bool ValuesEqual(object a, object b)
        {
            if (a == null || a == DBNull.Value) return b == null || b == DBNull.Value;
            if (b == null || b == DBNull.Value) return false;
            if (Equals(a, b)) return true;
            try { return Equals(a.ToString(), Convert.ChangeType(b, a.GetType()).ToString()); } catch { return a.ToString() == b.ToString(); }
        }
    }
}

namespace DevExpress.Data.Filtering { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.Data.NetCompatibility.Extensions { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.Data.Filtering.Helpers { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
