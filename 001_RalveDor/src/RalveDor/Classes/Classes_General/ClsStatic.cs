/*
 * Base class holding query strings, result tables and a database accessor for subclasses, plus
 * static helpers that turn database values into string, int, double or decimal. The helpers return
 * a caller-supplied fallback instead of throwing on null, DBNull, out-of-range or unparsable
 * input. Subclasses such as Login run their queries through the inherited xClsDb. Also defines
 * warning levels with a matching ID/name list, and inventory operation codes with a mapping from
 * invoice types to a direction sign and an op code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DevExpress.Utils;

namespace RalveDor.Classes.Classes_General
{
    public class ClsStatic
    {
        /// <summary>
        /// These public tables and SQL strings are shared state for subclasses and callers to fill;
        /// nothing in this class assigns them.
        /// </summary>
        public DataTable Dt_Get;
        public DataTable Dt_Get_Cbo;
        public DataTable Dt_Get_WithID;
        public DataTable Dt_Get_WithRef;
        public DataTable Dt_Get_WithRef2;
        public DataTable Dt_Get_Made;
        public DataTable Dt_For_Edit;
        public DataTable Dt_For_Parents;
        public DataTable Dt_For_ItemPrices;
        public DataTable Dt_For_ItemQuan;
        public string xSqlStr;
        public string SqlStr_Get;
        public string SqlStr_Get_Cbo;
        public string SqlStr_Get_Parent;
        public string SqlStr_Get_WithID;
        public string SqlStr_Get_WithRef;
        public string SqlStr_CheckIn;
        public string SqlStr_CheckUp;
        public string SqlStr_Insert;
        public string SqlStr_Update;
        public string SqlStr_Delete;
        public string SqlStr_Deleted_By;
        public string SqlStr_Login;
        public string SqlStr_Made;
        public string SqlStr_Check_Main_Sub;
        public string SqlStr_Get_ItemPrices;
        public string SqlStr_Get_ItemQuan;
        public string SqlStr_Get_Final;
        public string SqlStr_Insert_Family;

        /// <summary>
        /// The xClsDb field and the DatabaseAccess property expose the same instance, so setting
        /// the property replaces the accessor that subclasses query through.
        /// </summary>
        public DatabaseAccess xClsDb = new DatabaseAccess();
        public DatabaseAccess DatabaseAccess { get { return xClsDb; } set { xClsDb = value; } }
        private ClsMain xClsMain = ClsMain.Instance;
        private DataView xDv = new DataView();
        public string xMappingName;
        public int xRowIndex;
        public byte xOpNo;
        public DateTime? xFrom = null;
        public DateTime? xTo = null;
        public int RecordsCount { get; set; }
        public string FormStyle_Start;

        /// <summary>
        /// Null and DBNull give def; any other value uses its ToString.
        /// </summary>
        public static string ValStr(object value, string def = "")
        {
            if (value == null || value == DBNull.Value) { return def; }
            return value.ToString() ?? def;
        }

        /// <summary>
        /// Known numeric types convert directly. Longs and decimals outside the int range give def
        /// instead of overflowing, and doubles and floats round to even (2.5 gives 2, 3.5 gives 4).
        /// Other values go through their trimmed text, first as an int and then as a double rounded
        /// the same way, so "12.7" gives 13. Both parses use the current culture.
        /// </summary>
        public static int ValInt(object value, int def = 0)
        {
            if (value == null || value == DBNull.Value) { return def; }
            try
            {
                switch (value)
                {
                    case int i: return i;
                    case long l: return l > int.MaxValue || l < int.MinValue ? def : (int)l;
                    case short s: return s;
                    case decimal m: return m > int.MaxValue || m < int.MinValue ? def : (int)m;
                    case double d: return IsUnsafeFloat(d) ? def : (int)Math.Round(d);
                    case float f: return IsUnsafeFloat(f) ? def : (int)Math.Round(f);
                }
                string str = value.ToString()?.Trim();
                if (string.IsNullOrEmpty(str)) { return def; }
                if (int.TryParse(str, out int n)) { return n; }
                if (double.TryParse(str, out double dn)) { return IsUnsafeFloat(dn) ? def : (int)Math.Round(dn); }
                return def;
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException) { return def; }
        }
        /// <summary>
        /// Flags doubles that cannot be cast to int: NaN, infinities and values outside the int
        /// range. Float arguments are widened to double before the check.
        /// </summary>
        private static bool IsUnsafeFloat(double f) =>
            double.IsNaN(f) || double.IsInfinity(f) || f > int.MaxValue || f < int.MinValue;

        /// <summary>
        /// Numeric types widen to double with no range checks. Text goes through double.TryParse
        /// with the current culture, and blank or unparsable text gives def.
        /// </summary>
        public static double ValDouble(object value, double def = 0)
        {
            if (value == null || value == DBNull.Value) { return def; }
            try
            {
                switch (value)
                {
                    case double d: return d;
                    case float f: return f;
                    case decimal m: return (double)m;
                    case int i: return i;
                    case long l: return l;
                }
                string str = value.ToString()?.Trim();
                if (string.IsNullOrEmpty(str)) { return def; }
                if (double.TryParse(str, out double n)) { return n; }
                return def;
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException) { return def; }
        }

        /// <summary>
        /// Guards the double-to-decimal casts in ValDec, which would overflow beyond decimal's
        /// range of about ±7.9e28.
        /// </summary>
        private static bool IsUnsafeDecimalFloat(double f) =>
            double.IsNaN(f) || double.IsInfinity(f) || f > (double)decimal.MaxValue || f < (double)decimal.MinValue;

        /// <summary>
        /// A double such as 1e30 lies outside decimal's range and gives def. Text uses
        /// decimal.TryParse with default styles, which reject exponent notation, so "1e5" also
        /// gives def.
        /// </summary>
        public static decimal ValDec(object value, decimal def = 0)
        {
            if (value == null || value == DBNull.Value) { return def; }
            try
            {
                switch (value)
                {
                    case decimal m: return m;
                    case double d: return IsUnsafeDecimalFloat(d) ? def : (decimal)d;
                    case float f: return IsUnsafeDecimalFloat(f) ? def : (decimal)f;
                    case int i: return i;
                    case long l: return l;
                }
                string str = value.ToString()?.Trim();
                if (string.IsNullOrEmpty(str)) { return def; }
                if (decimal.TryParse(str, out decimal n)) { return n; }
                return def;
            }
            catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is OverflowException) { return def; }
        }


        public ClsStatic()
        {

        }

        /// <summary>
        /// The numeric values match the IDs in WarningLevelsList.
        /// </summary>
        public enum WarningLevels
        {
            DoNotEnterapt = 0,
            ShowWarning = 1,
            Prevent = 2
        }

        /// <summary>
        /// A static, mutable list of ID/name pairs, with IDs 0 to 2 matching WarningLevels.
        /// </summary>
        public static List<ValueAndID> WarningLevelsList = new List<ValueAndID>()
        {
           new ValueAndID{ ID = 0, Name = "عدم السماح بالدخول" } ,

           new ValueAndID{ ID = 1, Name = "إظهار تحذير"  } ,

           new ValueAndID{ ID = 2, Name = "منع"  }
        };

        /// <summary>
        /// An ID paired with a display name.
        /// </summary>
        public class ValueAndID
        {
            public int ID { get; set; }
            public string Name { get; set; }
        }

        /// <summary>
        /// Inventory operation codes.
        /// sign: 1 = movement IN, 0 = movement OUT.
        /// </summary>
        public static class InvCodes
        {
            /// <summary>
            /// IN and OUT are direction signs returned by MapInvoiceType, not op codes.
            /// OpeningBalance shares the value 1 with IN.
            /// </summary>
            public const int IN = 1;
            public const int OUT = 0;
            public const int OpeningBalance = 1;
            public const int OpeningInventory = 99;
            public const int Purchase = 2;
            /// <summary>
            /// A return's code is its base code with a 1 appended (2 becomes 21, 3 becomes 31).
            /// Paired out/in moves use consecutive values such as 40/41 and 60/61.
            /// </summary>
            public const int PurchaseReturn = 21;
            public const int Sale = 3;
            public const int SaleReturn = 31;
            public const int TransferOut = 40;
            public const int TransferIn = 41;
            public const int AdjustMinus = 50;
            public const int AdjustPlus = 51;
            public const int WriteOff = 6;
            public const int ConvertOut = 60;
            public const int ConvertIn = 61;
            public const int InventoryWithdrawal = 7;
            public const int ProductionOut = 80;
            public const int ProductionIn = 81;
            public const int StockCountPlus = 90;
            public const int StockCountMinus = 91;

            /// <summary>
            /// An unlisted code gets a generic label with the number appended, so this method never
            /// throws.
            /// </summary>
            public static string GetOpTypeName(int opType)
            {
                switch (opType)
                {
                    case OpeningBalance: return "رصيد افتتاحي";
                    case OpeningInventory: return "جرد أول المدة";
                    case Purchase: return "فاتورة شراء";
                    case PurchaseReturn: return "مرتجع شراء";
                    case Sale: return "فاتورة بيع";
                    case SaleReturn: return "مرتجع مبيع";
                    case TransferOut: return "تحويل (خروج)";
                    case TransferIn: return "تحويل (دخول)";
                    case AdjustMinus: return "تسوية (نقص)";
                    case AdjustPlus: return "تسوية (زيادة)";
                    case WriteOff: return "إتلاف";
                    case ConvertOut: return "تحويل تكلفة (خروج)";
                    case ConvertIn: return "تحويل تكلفة (دخول)";
                    case InventoryWithdrawal: return "سحب مخزني";
                    case ProductionOut: return "إنتاج (خروج)";
                    case ProductionIn: return "إنتاج (دخول)";
                    case StockCountPlus: return "جرد (زيادة)";
                    case StockCountMinus: return "جرد (نقص)";
                    default: return "حركة #" + opType;
                }
            }

            /// <summary>
            /// Maps a legacy invoice type value to its sign and op code.
            /// </summary>
            public static (int sign, int opType) MapInvoiceType(int invoiceType)
            {
                // Consumable purchases and service sales reuse the Purchase and Sale codes, so the
                // op code alone cannot tell them apart. Any other value throws
                // ArgumentOutOfRangeException.
                switch (invoiceType)
                {
                    case InvoiceTypePolicy.Purchase: return (IN, Purchase);
                    case InvoiceTypePolicy.Sale: return (OUT, Sale);
                    case InvoiceTypePolicy.PurchaseReturn: return (OUT, PurchaseReturn);
                    case InvoiceTypePolicy.SaleReturn: return (IN, SaleReturn);
                    case InvoiceTypePolicy.OpeningGoods: return (IN, OpeningInventory);
                    case InvoiceTypePolicy.StockIssue: return (OUT, InventoryWithdrawal);
                    case InvoiceTypePolicy.ConsumablePurchase: return (IN, Purchase);
                    case InvoiceTypePolicy.ServiceSale: return (OUT, Sale);
                    default: throw new ArgumentOutOfRangeException(nameof(invoiceType));
                }
            }
        }
    }
}
