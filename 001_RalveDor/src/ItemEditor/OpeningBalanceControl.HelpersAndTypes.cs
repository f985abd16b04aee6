/*
 * Helpers and nested types for the opening-balance editor control. They provide frozen brushes for
 * category and notice colours, conversions of null and DBNull to zero, money rounding and the
 * window title. Most event handlers hand work to scheduling methods or timers; the timer and
 * pending-flag handlers clear their timer or flag before doing the work. SubmitPeriodSummary
 * gathers the edited amounts, discards the table's edits and opens a journal surface with the
 * gathered amounts. The nested classes hold a loaded-data snapshot, running totals, a display-only
 * decimal converter and a fiscal-year list item.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.RegsSurface;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace ItemEditor
{
    internal sealed partial class OpeningBalanceControl : UserControl
    {
        /// <summary>
        /// Amounts whose magnitude is at or below this count as empty, so a debit of 0.0000005 is
        /// skipped in SubmitPeriodSummary.
        /// </summary>
        private const decimal Epsilon = 0.000001m;
        private static readonly string newLine = Environment.NewLine;

        /// <summary>
        /// Same eight-entry length as CategoryKeys; the two arrays differ only at their fifth,
        /// seventh and eighth entries.
        /// </summary>
        private static readonly string[] CategoryCaptions =
        {
            "الأصول", "الالتزامات", "حقوق الملكية", "الإيرادات",
            "مصروفات تشغيلية", "A.O.C.I", "الالتزامات الضريبية المؤجلة", "مصروفات ضريبية"
        };

        private static readonly string[] CategoryKeys =
        {
            "الأصول", "الالتزامات", "حقوق الملكية", "الإيرادات",
            "عام وإداري", "A.O.C.I", "الضرائب المؤجلة", "ضريبة الدخل"
        };

        /// <summary>
        /// Background and foreground pairs per category, built through CreateBrush so every shared
        /// static brush is frozen.
        /// </summary>
        private static readonly SolidColorBrush AssetBack = CreateBrush(232, 245, 233);
        private static readonly SolidColorBrush AssetFore = CreateBrush(27, 94, 32);
        private static readonly SolidColorBrush LiabilityBack = CreateBrush(255, 243, 224);
        private static readonly SolidColorBrush LiabilityFore = CreateBrush(230, 81, 0);
        private static readonly SolidColorBrush RevenueBack = CreateBrush(227, 242, 253);
        private static readonly SolidColorBrush RevenueFore = CreateBrush(21, 101, 192);
        private static readonly SolidColorBrush ExpenseBack = CreateBrush(252, 228, 236);
        private static readonly SolidColorBrush ExpenseFore = CreateBrush(173, 20, 87);
        private static readonly SolidColorBrush EquityBack = CreateBrush(243, 229, 245);
        private static readonly SolidColorBrush EquityFore = CreateBrush(106, 27, 154);
        private static readonly SolidColorBrush OciBack = CreateBrush(224, 247, 250);
        private static readonly SolidColorBrush OciFore = CreateBrush(0, 96, 100);
        private static readonly SolidColorBrush UnclassifiedBack = CreateBrush(255, 249, 196);
        private static readonly SolidColorBrush UnclassifiedFore = CreateBrush(130, 90, 0);
        private static readonly SolidColorBrush WarnBack = CreateBrush(255, 248, 225);
        private static readonly SolidColorBrush WarnBorder = CreateBrush(253, 230, 138);
        private static readonly SolidColorBrush WarnText = CreateBrush(120, 80, 0);
        private static readonly SolidColorBrush ErrorBack = CreateBrush(254, 242, 242);
        private static readonly SolidColorBrush ErrorBorder = CreateBrush(254, 202, 202);
        private static readonly SolidColorBrush ErrorText = CreateBrush(153, 27, 27);
        private static readonly SolidColorBrush DebitChip = CreateBrush(236, 253, 245);
        private static readonly SolidColorBrush CreditChip = CreateBrush(255, 247, 237);
        private static readonly SolidColorBrush FilterRowBack = CreateBrush(248, 250, 252);
        private static readonly SolidColorBrush UnclassifiedAlert = CreateBrush(173, 20, 87);

        /// <summary>
        /// Freezing makes the brush read-only and usable from any thread, which a static instance
        /// shared by all controls needs.
        /// </summary>
        private static SolidColorBrush CreateBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Null and DBNull give 0. Other values convert with the invariant culture, so the string
        /// "1.5" reads as one and a half whatever the UI culture, and a non-numeric string throws.
        /// </summary>
        private static decimal ToDecimalValue(object value)
        {
            if (value != null && value != DBNull.Value)
            {
                return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }

            return 0m;
        }

        /// <summary>
        /// Null and DBNull give 0. A decimal input is rounded to even by Convert, so 2.5m gives 2.
        /// </summary>
        private static long ToInt64Value(object value)
        {
            if (value != null && value != DBNull.Value)
            {
                return Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }

            return 0L;
        }

        /// <summary>
        /// Rounds to seven places, with midpoints away from zero: 0.00000005 becomes 0.0000001 and
        /// -0.00000005 becomes -0.0000001.
        /// </summary>
        private static decimal RoundMoney(decimal value)
        {
            return Math.Round(value, 7, MidpointRounding.AwayFromZero);
        }

        private string BuildTitle()
        {
            // Pre-closing mode, or a loaded state marked as a summary pre-closing year, takes
            // priority over any cost-centre title.
            if (IsPreClosingMode || (_state != null && _state.IsSummaryPreClosingYear))
            {
                return "ميزان إقفال السنة الفترية";
            }

            // With a positive centre id of 12, the title gets the centre name followed by "(12)";
            // otherwise the plain title is used.
            return _centerId > 0
                ? "الميزان الافتتاحي — " + _centerName + " (" +
                  _centerId.ToString(CultureInfo.InvariantCulture) + ")"
                : "الميزان الافتتاحي";
        }

        private void SubmitPeriodSummary()
        {
            // Without a loaded table or fiscal year, nothing is submitted and no warning is shown.
            if (_rows == null || _loadedYear == null)
            {
                return;
            }

            var selected = new List<(int accountId, decimal debit, decimal credit)>();
            foreach (DataRow row in _rows.Rows)
            {
                // Deleted rows are skipped, because reading their fields throws; category header
                // rows carry no account balance.
                if (row.RowState == DataRowState.Deleted || Convert.ToBoolean(row["is_category"]))
                {
                    continue;
                }

                // Columns come from DebitColumnName and CreditColumnName, so the mode that picks
                // the column names also decides which amounts are read.
                decimal debit = ToDecimalValue(row[DebitColumnName()]);
                decimal credit = ToDecimalValue(row[CreditColumnName()]);
                // Either side above Epsilon in magnitude keeps the row, and negative amounts count
                // too.
                bool hasValue = Math.Abs(debit) > Epsilon || Math.Abs(credit) > Epsilon;
                if (!hasValue)
                {
                    continue;
                }

                // A missing or non-positive account id, with 0 as the fallback, drops the row even
                // when it has amounts.
                int accountId = FormKit.SafeInt(row, AccountIdColumnName(), 0);
                if (accountId > 0)
                {
                    selected.Add((accountId, debit, credit));
                }
            }

            if (selected.Count == 0)
            {
                ShowWarning("اختر على الأقل حساباً واحداً من الشجرة لترحيل رصيده.");
                return;
            }

            // The amounts are already copied into selected, so rejecting the table's edits here
            // does not lose them. If the reject ran before the loop, it would gather the last
            // accepted values instead.
            _rows.RejectChanges();
            ScheduleRefresh();

            // Hands over the year id, the year's end date as the posting date, the account amounts
            // and the owner window.
            TreeSheetJournalWpfSurface.OpenWithPeriodSummaryBalances(
                _loadedYear.Id, _loadedYear.EndDate, selected, _owner);
        }

        private void ShowWarning(string message)
        {
            MelroliaDialogs.Warn(this, BuildTitle(), message, null);
        }

        /// <summary>
        /// Stopping first makes each tick a single delayed run of the filter.
        /// </summary>
        private void OnFilterTimerTick(object sender, EventArgs e)
        {
            _filterTimer.Stop();
            ApplyRowFilter();
        }

        /// <summary>
        /// async void wrapper so an event can start the transfer. An exception from the awaited
        /// task is raised on the dispatcher's context, since no caller can observe it.
        /// </summary>
        private async void TransferCenterDraft()
        {
            await TransferCenterDraftToGeneralAsync();
        }

        private async void OnSyncActionClickAsync(object sender, RoutedEventArgs e)
        {
            await RepairOpeningAsync();
        }

        private void OnPreClosingEnabled(object sender, RoutedEventArgs e)
        {
            // The tax-rate box is enabled only when the control is in an editable state; disabling
            // pre-closing always turns it off.
            _txtPreClosingTaxRate.IsEnabled = IsEditableState;
            RecalculateTotals();
        }

        private void OnPreClosingDisabled(object sender, RoutedEventArgs e)
        {
            _txtPreClosingTaxRate.IsEnabled = false;
            RecalculateTotals();
        }

        private void OnTaxRateTextChanged(object sender, TextChangedEventArgs e)
        {
            ScheduleTotalsRefresh();
        }

        private void OnReserveRateTextChanged(object sender, TextChangedEventArgs e)
        {
            ScheduleTotalsRefresh();
        }

        private void OnNoticeCloseClick(object sender, RoutedEventArgs e)
        {
            HideNotice();
        }

        private void OnNoticeHideTick(object sender, EventArgs e)
        {
            _noticeAutoHideTimer.Stop();
            HideNotice();
        }

        private void OnRowEditEnding(object sender, DataGridRowEditEndingEventArgs e)
        {
            ScheduleTotalsRefresh();
        }

        private void OnRowColumnChanged(object sender, DataColumnChangeEventArgs e)
        {
            ScheduleRefresh();
        }

        /// <summary>
        /// Marks the tracker dirty while changes exist, and resets it only if it was dirty. An
        /// InvalidOperationException leaves the tracker as it was.
        /// </summary>
        private void RefreshDirtyState()
        {
            _markPending = false;
            try
            {
                if (HasUnsavedChanges())
                {
                    _tracker.MarkDirty();
                }
                else if (_tracker.IsDirty)
                {
                    _tracker.Reset();
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void ApplyTotalsPending()
        {
            _totalsPending = false;
            RecalculateTotals();
        }

        /// <summary>
        /// Holds everything one load produces, so the results can be applied to the control
        /// together.
        /// </summary>
        private sealed class BalancesSnapshot
        {
            public DataTable Table;
            public OpeningBalanceJournalService.OpeningBalancesEditState State;
            public string Format;
            public DateTime? StoredAsOf;
            public HashSet<int> TaxExpenseAccIds;
            public int LegalReserveAccId;
        }

        /// <summary>
        /// Running sums filled while totalling rows; TemporaryCount and TemporaryNet are kept apart
        /// from Debit, Credit and Count.
        /// </summary>
        private sealed class TotalsAccumulator
        {
            public decimal Debit;
            public decimal Credit;
            public int Count;
            public int TemporaryCount;
            public decimal TemporaryNet;
        }

        /// <summary>
        /// Display-only converter: zero or a non-decimal value shows as blank. ConvertBack returns
        /// DoNothing, so text typed through this binding never writes back.
        /// </summary>
        private sealed class DecimalFormatConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter,
                CultureInfo culture)
            {
                return value is decimal amount && amount != 0m
                    ? amount.ToString(Format, CultureInfo.InvariantCulture)
                    : string.Empty;
            }

            public object ConvertBack(object value, Type targetType, object parameter,
                CultureInfo culture)
            {
                return System.Windows.Data.Binding.DoNothing;
            }

            /// <summary>
            /// Up to five decimals with group separators: 1234.5m shows as "1,234.5", while
            /// 0.0000001m shows as "0" because it rounds below five places.
            /// </summary>
            public string Format { get; set; } = "#,0.#####";
        }

        private sealed class FiscalYearItem
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public DateTime StartDate { get; set; }
            public DateTime EndDate { get; set; }
            /// <summary>
            /// A list control showing this item without a display path uses this text, so a null
            /// name appears blank.
            /// </summary>
            public override string ToString() { return Name ?? string.Empty; }
        }
    }
}
