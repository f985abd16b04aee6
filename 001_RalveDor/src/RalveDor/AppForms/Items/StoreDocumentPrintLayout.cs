using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.Drawing.Printing;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using System;
using System.Drawing.Printing;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// تخطيط مستندات المخزن على قياس A4 أو A5، ويبقى A4 هو الأصل عند غياب الإعدادات المحفوظة.
    /// </summary>
    public static class StoreDocumentPrintLayout
    {
        /// <summary>عرض منطقة المحتوى على ورقة A4 بوحدات التقرير بعد الهامشين الافتراضيين.</summary>
        public const float A4ContentWidth = 727f;

        /// <summary>
        /// These are fixed A5 factors for heights and fonts. Widths use the measured content-width
        /// ratio instead.
        /// </summary>
        private const float VerticalScale = 0.8f;
        private const float FontScale = 0.85f;
        private const float MinFontSize = 7f;

        public static bool UseA5(MelroliaDocumentPrintSettingsModel settings)
        {
            // A5 is used only when saved settings exist and are not A4. Null or unset settings
            // give A4.
            return settings != null && settings.IsSet && !settings.IsA4;
        }

        /// <summary>
        /// الإعدادات المحفوظة كاملة عند تهيئتها، ويبقى <paramref name="previewWhenUnset"/> هو السلوك الافتراضي.
        /// </summary>
        public static MelroliaPrintOverrides Overrides(MelroliaDocumentPrintSettingsModel settings, bool? previewWhenUnset)
        {
            bool saved = settings != null && settings.IsSet;
            return new MelroliaPrintOverrides
            {
                ForcePreview = saved ? (bool?)settings.UsePreview : previewWhenUnset,
                Copies = saved ? (short?)Math.Max(1, Math.Min(20, settings.Copies)) : null,
                PreserveReportPaper = saved
            };
        }

        public static DXPaperKind PaperKindFor(bool a5)
        {
            return a5 ? DXPaperKind.A5 : DXPaperKind.A4;
        }

        public static Margins MarginsFor(bool a5)
        {
            // A5 margins are 0.7 of the A4 margins.
            return a5 ? new Margins(35, 35, 49, 49) : new Margins(50, 50, 70, 70);
        }

        /// <summary>
        /// مقاييس تحوّل القيم الثابتة المبنية على A4 إلى ما يناسب A5.
        /// </summary>
        public sealed class Metrics
        {
            private readonly float _widthScale;

            public Metrics(bool a5, float contentWidth)
            {
                IsA5 = a5;
                // On A5, 583 - 35 - 35 = 513, giving a scale of 513 / 727 ≈ 0.706. A4, or a
                // non-positive width, keeps 1.
                _widthScale = a5 && contentWidth > 0 ? contentWidth / A4ContentWidth : 1f;
            }

            public bool IsA5 { get; }

            public float ScaleWidth(float a4Value)
            {
                return IsA5 ? a4Value * _widthScale : a4Value;
            }

            /// <summary>
            /// الارتفاع يتقلص بنسبة ثابتة على A5.
            /// </summary>
            public float ScaleHeight(float a4Value)
            {
                return IsA5 ? a4Value * VerticalScale : a4Value;
            }

            /// <summary>
            /// تقليل البنط بنسبة 15 بالمائة على A5 مع التقريب إلى نصف نقطة، والأرضية تمنع البنط
            /// من أن يصغر أكثر من اللازم.
            /// </summary>
            public float ScaleFont(float a4Size)
            {
                if (!IsA5)
                {
                    return a4Size;
                }
                // Rounds to half points: 18 gives 15.3, doubled 30.6, rounded 31, halved 15.5. A
                // size of 8 gives 7, and no result goes below 7.
                float scaled = (float)Math.Round(a4Size * FontScale * 2f, MidpointRounding.AwayFromZero) / 2f;
                return Math.Max(MinFontSize, scaled);
            }

            public PaddingInfo CellPadding()
            {
                return IsA5 ? new PaddingInfo(2, 2, 1, 1) : new PaddingInfo(4, 4, 2, 2);
            }

            /// <summary>
            /// الخط أصغر في A5، لكن المقدار العددي لا يقطع رقمه في منتصف الخلية أبداً: نُلغي
            /// التفاف النص ونسمح بانكماش الخط إذا ضاقت المساحة.
            /// </summary>
            public void KeepOnOneLine(XRTableCell cell)
            {
                if (!IsA5 || cell == null)
                {
                    return;
                }
                // With CanGrow off the row height stays fixed, and ShrinkOnly reduces the font
                // instead of overflowing.
                cell.WordWrap = false;
                cell.CanGrow = false;
                cell.TextFitMode = TextFitMode.ShrinkOnly;
            }
        }
    }
}
