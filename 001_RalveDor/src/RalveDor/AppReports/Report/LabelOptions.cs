using System.Drawing.Printing;

namespace RalveDor.AppReports.Report
{
    public class LabelOptions
    {
        // صفحه
        public double PageWidthMm = 210.0;  // A4 پیش‌فرض
        public double PageHeightMm = 297.0;

        // برچسب و پدینگ‌فریم
        public double LabelWidthMm = 50.0;
        /// <summary>
        /// With both name and price shown, the label report takes 7 mm each from this height, so 30
        /// mm leaves 16 mm for the barcode.
        /// </summary>
        public double LabelHeightMm = 30.0;
        /// <summary>
        /// The label report treats values below 1 as a single column.
        /// </summary>
        public int Columns = 3;           // تعداد ستون در صفحه
        public double ColumnSpacingMm = 3.0;

        // حاشیه صفحه
        public double MarginLeftMm = 5;
        public double MarginRightMm = 5;
        public double MarginTopMm = 5;
        public double MarginBottomMm = 5;

        // گزینه‌های نمایش
        public bool ShowItemName = true;
        public bool ShowPrice = false;
        public bool ShowBarcodeText = true;
        public float BaseFontSize = 8f;

        // قیمت
        /// <summary>
        /// فرمت پولی - از Classes.DaqiqMoneyPrint.BaseColumnFormat استفاده می‌شود
        /// </summary>
        public string PriceFormat = Classes.DaqiqMoneyPrint.BaseColumnFormat;
        public string CurrencyPrefix = "﷼"; // پیشوند ریال سعودی
    }
}
