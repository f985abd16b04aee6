/*
 * Fills the home dashboard's finance, income and ratio cards from a financial summary DTO, passing
 * each value through MaskIfFailed with the card key it depends on. It also switches the whole
 * dashboard between loading, default, error, empty and unavailable states. Quick-action buttons
 * are enabled, captioned and given icons from a case-insensitive dictionary of action definitions,
 * and clicks raise QuickActionRequested. The same code lays out a fixed-height root table inside a
 * scrolling panel and handles restart. On the lifecycle side, it refreshes when the form is first
 * shown, reloads on activation when data is dirty or over 45 seconds old, and cancels loading and
 * releases the timer, charts and _db on close.
 */
using DevExpress.XtraBars;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.Utils;
using DevExpress.XtraRichEdit.Commands;
using DevExpress.XtraCharts;
using DevExpress.XtraEditors;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using WinFormsApp = System.Windows.Forms.Application;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeTab : XtraForm
    {
        #region Finance card
        /// <summary>
        /// بطاقة المركز المالي.
        /// </summary>
        private void ApplyFinancialSummary(HomeTabFinancialSummaryDto m, MelroliaCardFailureSet failures)
        {
            // A null summary is replaced with an empty DTO, so every label still gets a formatted
            // value instead of failing on a null dereference.
            if (m == null)
                m = new HomeTabFinancialSummaryDto();

            // The finance values are keyed to the finance card, but gross profit is keyed to the
            // income card. An income-only failure therefore affects gross profit while liabilities
            // and equity still show.
            lblFinLiabilitiesValue.Text = MaskIfFailed(failures, FormatCurrency(m.Liabilities), new[] { Localization2.UiStrings.FinanceCardKey() });
            lblFinOtherLiabilitiesValue.Text = MaskIfFailed(failures, FormatCurrency(m.OtherLiabilities), new[] { Localization2.UiStrings.FinanceCardKey() });
            lblFinEquityValue.Text = MaskIfFailed(failures, FormatCurrency(m.Equity), new[] { Localization2.UiStrings.FinanceCardKey() });
            lblFinGrossProfitValue.Text = MaskIfFailed(failures, FormatCurrency(m.GrossProfit), new[] { Localization2.UiStrings.IncomeCardKey() });

            // When the finance card failed, the regulatory deferral line is hidden and not
            // rebuilt, because its numbers come from the same failed summary.
            if (failures != null && failures.Has(new[] { Localization2.UiStrings.FinanceCardKey() }))
            {
                HideRegulatoryDeferral();
                return;
            }

            ApplyRegulatoryDeferral(m);
        }

        /// <summary>
        /// Shows a single line with the regulatory deferral debit and credit under the finance
        /// card. The label is created lazily the first time a nonzero value appears and is reused
        /// on later calls.
        /// </summary>
        private void ApplyRegulatoryDeferral(HomeTabFinancialSummaryDto m)
        {
            var debit = m?.RegulatoryDeferralDebit ?? 0m;
            var credit = m?.RegulatoryDeferralCredit ?? 0m;
            // When both amounts are zero, or the DTO is null, the line is hidden, so a card
            // without deferral balances has no empty row.
            if (debit == 0m && credit == 0m)
            {
                HideRegulatoryDeferral();
                return;
            }

            // The label is built once and cached in _lblFinRegulatoryDeferral. If the card is null
            // or disposed, nothing is created and the method returns without showing anything.
            if (_lblFinRegulatoryDeferral == null)
            {
                if (cardFinancialSummary == null || cardFinancialSummary.IsDisposed)
                    return;

                _lblFinRegulatoryDeferral = new LabelControl
                {
                    Name = Localization2.UiStrings.RegulatoryDeferralLabelName(),
                    AutoSizeMode = LabelAutoSizeMode.Vertical,
                    Dock = DockStyle.Bottom,
                    Padding = new Padding(4, 4, 4, 0)
                };
                _lblFinRegulatoryDeferral.Appearance.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8.5f, FontStyle.Bold);
                _lblFinRegulatoryDeferral.Appearance.Options.UseFont = true;
                _lblFinRegulatoryDeferral.Appearance.Options.UseTextOptions = true;
                _lblFinRegulatoryDeferral.Appearance.TextOptions.HAlignment = HorzAlignment.Center;
                _lblFinRegulatoryDeferral.Appearance.TextOptions.WordWrap = WordWrap.NoWrap;
                cardFinancialSummary.Controls.Add(_lblFinRegulatoryDeferral);
                _lblFinRegulatoryDeferral.SendToBack();
            }

            // Only nonzero sides are listed. For example, debit 1500 and credit 0 gives just the
            // debit prefix plus the formatted 1500. When both are nonzero they are joined with the
            // PayTypeSeparator string after the regulatory deferral prefix.
            var parts = new List<string>();
            if (debit != 0m)
                parts.Add(Localization2.UiStrings.DebitPrefix() + FormatCurrency(debit));
            if (credit != 0m)
                parts.Add(Localization2.UiStrings.CreditPrefix() + FormatCurrency(credit));

            _lblFinRegulatoryDeferral.Text = Localization2.UiStrings.RegulatoryDeferralPrefix() + string.Join(Localization2.UiStrings.PayTypeSeparator(), parts.ToArray());
            // The muted colour is applied only when the palette defines one; otherwise the label
            // keeps whatever fore colour it already has.
            if (!_palette.Muted.IsEmpty)
            {
                _lblFinRegulatoryDeferral.Appearance.ForeColor = _palette.Muted;
                _lblFinRegulatoryDeferral.Appearance.Options.UseForeColor = true;
            }

            _lblFinRegulatoryDeferral.Visible = true;
        }

        private void HideRegulatoryDeferral()
        {
            // Does nothing when the label has not been created yet or is already disposed, so
            // callers can hide it unconditionally.
            if (_lblFinRegulatoryDeferral != null && !_lblFinRegulatoryDeferral.IsDisposed)
                _lblFinRegulatoryDeferral.Visible = false;
        }
        #endregion

        #region Income card
        /// <summary>
        /// قسم الدخل — الإيرادات والمصروفات وصافي الربح أو الخسارة عن الفترة.
        /// </summary>
        private void ApplyIncomeSummary(HomeTabFinancialSummaryDto m, MelroliaCardFailureSet failures)
        {
            // Same null handling as the finance card, so a missing summary shows zeros rather than
            // throwing.
            if (m == null)
                m = new HomeTabFinancialSummaryDto();

            // incomeFail decides the caption and the colour below, which do not go through
            // MaskIfFailed.
            bool incomeFail = failures != null && failures.Has(new[] { Localization2.UiStrings.IncomeCardKey() });

            // The expenses figure is the sum of three cost lines. For example, cost of goods 400
            // plus operating 250 plus other 50 gives 700.
            decimal expenses = m.CostOfGoodsSold + m.OperatingExpenses + m.OtherExpenses;

            lblIncomeRevenueValue.Text = MaskIfFailed(failures, FormatCurrency(m.Revenue), new[] { Localization2.UiStrings.IncomeCardKey() });
            lblIncomeExpensesValue.Text = MaskIfFailed(failures, FormatCurrency(expenses), new[] { Localization2.UiStrings.IncomeCardKey() });
            // Net profit is shown as an absolute value, and the sign is carried by the caption and
            // colour. NetProfit -120 displays 120 with the loss caption in the danger colour,
            // while zero counts as profit.
            lblIncomeNetProfitValue.Text = MaskIfFailed(failures, FormatCurrency(Math.Abs(m.NetProfit)), new[] { Localization2.UiStrings.IncomeCardKey() });
            // On an income failure the caption is the neutral net-result text and the colour is
            // muted, so a masked value is not labelled as profit or loss.
            lblIncomeNetCaption.Text = incomeFail
                ? Localization2.UiStrings.NetResultCaption()
                : (m.NetProfit >= 0 ? Localization2.UiStrings.NetProfitCaption() : Localization2.UiStrings.NetLossCaption());
            lblIncomeNetProfitValue.Appearance.ForeColor = incomeFail
                ? _palette.Muted
                : (m.NetProfit >= 0 ? _palette.Success : _palette.Danger);
        }
        #endregion

        #region Ratios card
        /// <summary>
        /// بطاقة النسب: هامش صافي الربح ونسبة حقوق الملكية إلى إجمالي الأصول.
        /// </summary>
        private void ApplyRatios(HomeTabFinancialSummaryDto m, MelroliaCardFailureSet failures)
        {
            if (m == null)
                m = new HomeTabFinancialSummaryDto();

            // FormatPercent is given a separate fallback text for each ratio, and the margin is
            // keyed only to the income card.
            lblRatio1Value.Text = MaskIfFailed(failures, AnalyticsRatio.FormatPercent(m.NetProfitMargin, Localization2.UiStrings.NetProfitMarginEmptyText()), new[] { Localization2.UiStrings.IncomeCardKey() });

            // Equity-to-assets is passed both the income and the finance card keys, unlike the
            // margin, which gets only the income key.
            lblRatio2Value.Text = MaskIfFailed(
                failures,
                AnalyticsRatio.FormatPercent(m.EquityToAssetsRatio, Localization2.UiStrings.EquityRatioEmptyText()),
                new[] { Localization2.UiStrings.IncomeCardKey(), Localization2.UiStrings.FinanceCardKey() });

            lblRatio1Caption.Text = Localization2.UiStrings.NetProfitMarginCaption();
            lblRatio2Caption.Text = Localization2.UiStrings.EquityToAssetsCaption();
            // The hint shows the failure message when there is one and falls back to the normal
            // ratio hint when BuildFailureMessage returns null.
            lblRatioHint.Text = BuildFailureMessage(failures) ?? Localization2.UiStrings.RatioHint();
        }

        /// <summary>
        /// Builds a one-line notice naming each failed section in a fixed order, or returns null
        /// when the set is null or empty.
        /// </summary>
        private static string BuildFailureMessage(MelroliaCardFailureSet failures)
        {
            if (failures == null || !failures.Any)
                return null;
            // A set whose only entry is the diagnostics key gets its own message instead of the
            // section list.
            if (failures.Count == 1 && failures.Has(new[] { Localization2.UiStrings.DiagnosticsCardKey() }))
                return Localization2.UiStrings.DiagnosticsFailureMessage();

            var parts = new List<string>();
            if (failures.Has(new[] { Localization2.UiStrings.FinanceCardKey() }))
                parts.Add(Localization2.UiStrings.FinanceSectionName());
            if (failures.Has(new[] { Localization2.UiStrings.IncomeCardKey() }))
                parts.Add(Localization2.UiStrings.IncomeSectionName());
            if (failures.Has(new[] { Localization2.UiStrings.RevenueCardKey() }))
                parts.Add(Localization2.UiStrings.RevenueSectionName());
            if (failures.Has(new[] { Localization2.UiStrings.InvoiceHealthCardKey() }))
                parts.Add(Localization2.UiStrings.InvoiceHealthSectionName());
            if (failures.Has(new[] { Localization2.UiStrings.LastMonthCardKey() }))
                parts.Add(Localization2.UiStrings.LastMonthSectionName());
            if (failures.Has(new[] { Localization2.UiStrings.CashFlowCardKey() }))
                parts.Add(Localization2.UiStrings.CashFlowSectionName());
            if (failures.Has(new[] { Localization2.UiStrings.RepairCardKey() }))
                parts.Add(Localization2.UiStrings.RepairSectionName());

            // If none of the failed keys matches one of the seven listed sections, the general
            // section name is used, so the list in the message is never empty.
            if (parts.Count == 0)
                parts.Add(Localization2.UiStrings.GeneralSectionName());

            // For example, if finance and revenue failed, the result is the prefix, the finance
            // name, the list separator, the revenue name and the suffix. The trimmed trace code is
            // then appended between its own prefix and suffix when it is not blank.
            var message = Localization2.UiStrings.FailureMessagePrefix() + string.Join(Localization2.UiStrings.ListSeparator(), parts.ToArray()) + Localization2.UiStrings.FailureMessageSuffix();
            if (!string.IsNullOrWhiteSpace(failures.TraceCode))
                message = message + Localization2.UiStrings.TraceCodePrefix() + failures.TraceCode.Trim() + Localization2.UiStrings.TraceCodeSuffix();

            return message;
        }
        #endregion

        #region Dashboard state
        /// <summary>
        /// One currency unit goes to every KPI and finance unit label, and a null or blank unit
        /// falls back to the default unit.
        /// </summary>
        private void ApplyCurrencyUnit(string unit)
        {
            var u = string.IsNullOrWhiteSpace(unit) ? Localization2.UiStrings.DefaultCurrencyUnit() : unit;
            lblKpiCashUnit.Text = u;
            lblKpiInventoryUnit.Text = u;
            lblKpiReceivablesUnit.Text = u;
            lblKpiAccountsPayableUnit.Text = u;
            lblFinLiabilitiesUnit.Text = u;
            lblFinOtherLiabilitiesUnit.Text = u;
            lblFinEquityUnit.Text = u;
            lblFinGrossProfitUnit.Text = u;
        }

        private void OnClockTick(object sender, EventArgs e)
        {
            UpdateClock();
        }

        /// <summary>
        /// Date and time are formatted with the culture named by CultureName, not the thread
        /// culture, so the header ignores the system locale. A new CultureInfo is built on every
        /// tick.
        /// </summary>
        private void UpdateClock()
        {
            var now = DateTime.Now;
            var culture = new System.Globalization.CultureInfo(Localization2.UiStrings.CultureName());
            lblHeaderDateValue.Text = now.ToString(Localization2.UiStrings.HeaderDateFormat(), culture);
            lblHeaderTimeValue.Text = now.ToString(Localization2.UiStrings.HeaderTimeFormat(), culture);
        }

        /// <summary>
        /// Puts the loading text into the KPI, income and ratio value labels. The finance card
        /// values and the ratio hint keep their previous text.
        /// </summary>
        private void ClearKpiValues()
        {
            lblKpiItemsValue.Text = Localization2.UiStrings.LoadingText();
            lblKpiCashValue.Text = Localization2.UiStrings.LoadingText();
            lblKpiInventoryValue.Text = Localization2.UiStrings.LoadingText();
            lblKpiReceivablesValue.Text = Localization2.UiStrings.LoadingText();
            lblKpiTotalQuantitiesValue.Text = Localization2.UiStrings.LoadingText();
            lblKpiAccountsPayableValue.Text = Localization2.UiStrings.LoadingText();
            lblIncomeRevenueValue.Text = Localization2.UiStrings.LoadingText();
            lblIncomeExpensesValue.Text = Localization2.UiStrings.LoadingText();
            lblIncomeNetProfitValue.Text = Localization2.UiStrings.LoadingText();
            lblRatio1Value.Text = Localization2.UiStrings.LoadingText();
            lblRatio2Value.Text = Localization2.UiStrings.LoadingText();
        }

        /// <summary>
        /// Shared base for the whole-dashboard states. It clears the charts, resets the header
        /// company text and the currency unit, and puts one text in every KPI, finance and income
        /// value and another in both ratios. It also hides the deferral line and sets the hint.
        /// </summary>
        private void ShowDashboardValues(string kpiText, string ratioText, string ratioHintText)
        {
            ClearCharts(false);
            lblHeaderCompanyValue.Text = Localization2.UiStrings.HeaderCompanyText();
            ApplyCurrencyUnit(Localization2.UiStrings.DefaultCurrencyUnit());

            lblKpiItemsValue.Text = kpiText;
            lblKpiCashValue.Text = kpiText;
            lblKpiInventoryValue.Text = kpiText;
            lblKpiReceivablesValue.Text = kpiText;
            lblKpiTotalQuantitiesValue.Text = kpiText;
            lblKpiAccountsPayableValue.Text = kpiText;

            lblFinLiabilitiesValue.Text = kpiText;
            lblFinOtherLiabilitiesValue.Text = kpiText;
            lblFinEquityValue.Text = kpiText;
            lblFinGrossProfitValue.Text = kpiText;
            HideRegulatoryDeferral();

            lblIncomeRevenueValue.Text = kpiText;
            lblIncomeExpensesValue.Text = kpiText;
            lblIncomeNetProfitValue.Text = kpiText;

            lblRatio1Value.Text = ratioText;
            lblRatio2Value.Text = ratioText;
            lblRatioHint.Text = ratioHintText;
        }

        private void ShowDefaultState()
        {
            var ratioHint = Localization2.UiStrings.DefaultRatioHint();
            ShowDashboardValues(Localization2.UiStrings.DefaultValueText(), Localization2.UiStrings.EmptyValueText(), ratioHint);
        }

        /// <summary>
        /// Uses the given message, or the service error hint when the message is blank, and then
        /// appends the trimmed trace code when one is supplied.
        /// </summary>
        private void ShowMessageState(string traceCode, string message = null)
        {
            var ratioHint = string.IsNullOrWhiteSpace(message) ? Localization2.UiStrings.ServiceErrorHint() : message;
            if (!string.IsNullOrWhiteSpace(traceCode))
                ratioHint += Localization2.UiStrings.TraceCodePrefix() + traceCode.Trim() + Localization2.UiStrings.TraceCodeSuffix();

            ShowDashboardValues(Localization2.UiStrings.ErrorValueText(), Localization2.UiStrings.EmptyValueText(), ratioHint);
        }

        private void ShowEmptyState()
        {
            var ratioHint = Localization2.UiStrings.EmptyStateHint();
            ShowDashboardValues(Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.EmptyValueText(), ratioHint);
        }

        /// <summary>
        /// Starts from the empty state, which also clears the charts and header, and then
        /// overwrites the values with the unavailable text. The ratios stay at the empty text and
        /// the hint becomes the unavailable hint.
        /// </summary>
        private void ShowUnavailableState()
        {
            ShowEmptyState();

            lblKpiItemsValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblKpiCashValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblKpiInventoryValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblKpiReceivablesValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblKpiTotalQuantitiesValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblKpiAccountsPayableValue.Text = Localization2.UiStrings.UnavailableValueText();

            lblFinLiabilitiesValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblFinOtherLiabilitiesValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblFinEquityValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblFinGrossProfitValue.Text = Localization2.UiStrings.UnavailableValueText();

            lblIncomeRevenueValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblIncomeExpensesValue.Text = Localization2.UiStrings.UnavailableValueText();
            lblIncomeNetProfitValue.Text = Localization2.UiStrings.UnavailableValueText();

            lblRatio1Value.Text = Localization2.UiStrings.EmptyValueText();
            lblRatio2Value.Text = Localization2.UiStrings.EmptyValueText();
            lblRatioHint.Text = Localization2.UiStrings.UnavailableHint();
        }
        #endregion

        #region Quick actions
        /// <summary>
        /// Each button's Tag string is its action key. A button is enabled only when that key
        /// exists in _availableQuickActions, whose lookups ignore case because of how
        /// SetAvailableQuickActions builds it.
        /// </summary>
        private void RefreshQuickActions()
        {
            foreach (var btn in EnumerateQuickButtons())
            {
                var actionName = Convert.ToString(btn.Tag);
                var allowed = !string.IsNullOrWhiteSpace(actionName)
                    && _availableQuickActions != null
                    && _availableQuickActions.ContainsKey(actionName);
                btn.Enabled = allowed;

                if (allowed && _availableQuickActions.TryGetValue(actionName, out var def))
                {
                    // ShortCaption is preferred and Caption is the fallback; if both are blank,
                    // the existing button text stays. The icon is replaced only when the
                    // definition has one, and disabled buttons keep their previous text and icon.
                    var compactCaption = string.IsNullOrWhiteSpace(def.ShortCaption) ? def.Caption : def.ShortCaption;
                    if (!string.IsNullOrWhiteSpace(compactCaption))
                        btn.Text = compactCaption;
                    if (def.Icon != null)
                        btn.ImageOptions.SvgImage = def.Icon;
                }

                // Styling runs for every button after Enabled is set, whether the action is
                // allowed or not.
                StyleButton(btn);
            }
        }

        /// <summary>
        /// The key is checked again against the current dictionary at click time, so an action
        /// removed since the last refresh does not raise QuickActionRequested.
        /// </summary>
        private void OnQuickActionClicked(object sender, EventArgs e)
        {
            if (sender is SimpleButton btn)
            {
                var actionName = Convert.ToString(btn.Tag);
                if (!string.IsNullOrWhiteSpace(actionName) && _availableQuickActions?.ContainsKey(actionName) == true)
                    QuickActionRequested?.Invoke(actionName);
            }
        }

        private void OnAboutHubClicked(object sender, EventArgs e)
        {
            // Does nothing if the panel or the about card is missing or disposed. Any exception
            // from scrolling is swallowed, so a failed scroll leaves the view where it was.
            if (panelMain == null || cardAbout == null || panelMain.IsDisposed || cardAbout.IsDisposed)
                return;

            try
            {
                panelMain.ScrollControlIntoView(cardAbout);
            }
            catch (Exception)
            {
            }
        }

        private void OnRestartClicked(object sender, EventArgs e)
        {
            RestartApp();
        }

        /// <summary>
        /// Tries the current main window's RestartApplication first and Application.Restart when
        /// there is no main window. An exception from either path falls through to starting a new
        /// process.
        /// </summary>
        private void RestartApp()
        {
            try
            {
                var mainWindow = MelroliaMainWindow.Current;
                if (mainWindow != null)
                {
                    mainWindow.RestartApplication();
                    return;
                }

                WinFormsApp.Restart();
            }
            catch (Exception)
            {
                RestartByProcess();
            }
        }

        /// <summary>
        /// As a last resort, launches the executable again from the application base directory and
        /// then exits this instance. If that throws, the error is logged and shown in a message
        /// box, and the application keeps running.
        /// </summary>
        private void RestartByProcess()
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = WinFormsApp.ExecutablePath,
                    UseShellExecute = true,
                    WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
                });
                WinFormsApp.Exit();
            }
            catch (Exception innerEx)
            {
                TryLogUiException(innerEx, Localization2.UiStrings.RestartFailedLogContext(), MelroliaErrorSeverity.Error, Localization2.UiStrings.RestartFailedLogSource());
                MessageBox.Show(
                    Localization2.UiStrings.RestartFailedMessage(),
                    Localization2.UiStrings.RestartFailedTitle(),
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }
        #endregion

        #region Layout
        /// <summary>
        /// Sets right-to-left layout and KeyPreview, hooks the panel's resize and mouse-enter
        /// handlers, and then wires buttons, configures charts and builds the rows. Sizing the root
        /// table to the panel comes last because it needs the rows already in place.
        /// </summary>
        private void ConfigureForm()
        {
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;
            KeyPreview = true;
            panelMain.Resize += OnPanelResize;
            panelMain.MouseEnter += OnPanelMouseEnter;

            WireEvents();
            ConfigureCharts();
            LayoutDashboard();
            UpdateDashboardLayout();
        }

        /// <summary>
        /// If the logo resource throws, the picture is left empty instead of the exception
        /// propagating.
        /// </summary>
        private void InitializeImages()
        {
            try
            {
                if (picLogo != null)
                    picLogo.EditValue = global::App.ImageResources.Melrolia;
            }
            catch (Exception)
            {
                if (picLogo != null)
                    picLogo.EditValue = null;
            }

            // Each icon is read through a factory, so a resource getter that throws clears only
            // that button's icon.
            SetButtonIcon(btnQuickItems, () => QuickActionDef.ItemsSvg);
            SetButtonIcon(btnQuickSaleInvoice, () => QuickActionDef.SaleInvoiceSvg);
            SetButtonIcon(btnQuickPurchaseInvoice, () => QuickActionDef.PurchaseInvoiceSvg);
            SetButtonIcon(btnQuickPaymentVoucher, () => QuickActionDef.PaymentVoucherSvg);
            SetButtonIcon(btnQuickReceiptVoucher, () => QuickActionDef.ReceiptVoucherSvg);
            SetButtonIcon(btnQuickTrialBalance, () => QuickActionDef.TrialBalanceSvg);
            SetButtonIcon(btnAiChat, () => QuickActionDef.HubSvg);
            SetButtonIcon(btnAboutHub, () => QuickActionDef.HubSvg);
            SetButtonIcon(btnRestart, () => QuickActionDef.RestartSvg);
        }

        /// <summary>
        /// A null image leaves the button's current icon in place, while an exception clears it.
        /// </summary>
        private static void SetButtonIcon(SimpleButton button, Func<DevExpress.Utils.Svg.SvgImage> factory)
        {
            if (button == null || factory == null)
                return;

            try
            {
                var svg = factory();
                if (svg != null)
                    button.ImageOptions.SvgImage = svg;
            }
            catch (Exception)
            {
                button.ImageOptions.SvgImage = null;
            }
        }

        /// <summary>
        /// Handlers are removed before being added, so calling WireEvents more than once does not
        /// attach them twice and fire twice per click.
        /// </summary>
        private void WireEvents()
        {
            foreach (var btn in EnumerateActionButtons())
            {
                StyleButton(btn);
                btn.Click -= OnQuickActionClicked;
                btn.Click += OnQuickActionClicked;
            }
            btnAboutHub.Click -= OnAboutHubClicked;
            btnAboutHub.Click += OnAboutHubClicked;

            btnRestart.Click -= OnRestartClicked;
            btnRestart.Click += OnRestartClicked;
        }

        /// <summary>
        /// Every chart starts with no series and no data source, a hidden border, and a
        /// right-to-left legend with no border. A new legend font is created for each chart.
        /// </summary>
        private void ConfigureCharts()
        {
            foreach (var chart in EnumerateCharts())
            {
                chart.Series.Clear();
                chart.DataSource = null;
                chart.BorderOptions.Visibility = DefaultBoolean.False;
                chart.Legend.Font = new Font(Localization2.UiStrings.DefaultFontFamily(), 8f, FontStyle.Bold);
                chart.Legend.Border.Visibility = DefaultBoolean.False;
                chart.Legend.Direction = LegendDirection.RightToLeft;
            }
        }

        /// <summary>
        /// Replaces the row styles with seven fixed rows: 250 + 175 + 125 + 300 + 360 + 360 + 120 =
        /// 1690 pixels. The table's own height and minimum size come from DashboardRootHeight and
        /// DashboardRootMinimumWidth.
        /// </summary>
        private void LayoutDashboard()
        {
            if (tableRoot == null || tableRoot.IsDisposed)
                return;

            try
            {
                tableRoot.SuspendLayout();
                tableRoot.RowStyles.Clear();

                tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 250f));
                tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 175f));
                tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 125f));
                tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 300f));
                tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 360f));
                tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 360f));
                tableRoot.RowStyles.Add(new RowStyle(SizeType.Absolute, 120f));
                tableRoot.Height = DashboardRootHeight;
                tableRoot.MinimumSize = new Size(DashboardRootMinimumWidth, DashboardRootHeight);
            }
            finally
            {
                // ResumeLayout is in finally so an exception while rebuilding rows does not leave
                // the table suspended.
                tableRoot.ResumeLayout(true);
            }

            ArrangeChartCard(cardIncomeChart, lblIncomeChartTitle, chartIncome, null);
            ArrangeChartCard(cardTrendChart, lblTrendTitle, chartTrend, lblTrendNote);
            ArrangeChartCard(cardBarsChart, lblBarsTitle, chartBars, null);
            ArrangeChartCard(cardPositionChart, lblPositionTitle, chartPosition, null);
        }

        /// <summary>
        /// Docks the title to the top with at least 32 pixels, the optional note to the bottom with
        /// at least 26 pixels, and the chart to fill; heights that are already larger are kept. If
        /// the card, title or chart is null, nothing changes.
        /// </summary>
        private static void ArrangeChartCard(Control card, LabelControl titleLabel, ChartControl chart, LabelControl noteLabel)
        {
            if (card == null || titleLabel == null || chart == null)
                return;

            titleLabel.Dock = DockStyle.Top;
            titleLabel.Height = Math.Max(titleLabel.Height, 32);

            chart.Dock = DockStyle.Fill;

            if (noteLabel != null)
            {
                noteLabel.Dock = DockStyle.Bottom;
                noteLabel.Height = Math.Max(noteLabel.Height, 26);
                noteLabel.BringToFront();
            }

            chart.SendToBack();
            titleLabel.BringToFront();
        }

        private void OnPanelResize(object sender, EventArgs e)
        {
            UpdateDashboardLayout();
        }

        /// <summary>
        /// Gives the panel focus when the mouse enters, provided its handle exists and it can take
        /// focus, so keyboard and wheel input go to the scrolling panel.
        /// </summary>
        private void OnPanelMouseEnter(object sender, EventArgs e)
        {
            if (panelMain == null || panelMain.IsDisposed || !panelMain.IsHandleCreated)
                return;

            if (panelMain.CanFocus && !panelMain.Focused)
                panelMain.Focus();
        }

        /// <summary>
        /// For example, a client width of 1200 with 10 pixels of padding on each side and a
        /// 17-pixel visible vertical scrollbar leaves 1163. The table gets that width or
        /// DashboardRootMinimumWidth, whichever is larger, and AutoScrollMinSize then lets the
        /// panel scroll when the table exceeds it.
        /// </summary>
        private void UpdateDashboardLayout()
        {
            if (panelMain == null || tableRoot == null || panelMain.IsDisposed || tableRoot.IsDisposed)
                return;

            // suspended records whether SuspendLayout was reached, so ResumeLayout runs only then.
            // An ObjectDisposedException raised mid-update is ignored.
            var suspended = false;
            try
            {
                var availableWidth = panelMain.ClientSize.Width - panelMain.Padding.Left - panelMain.Padding.Right;
                if (panelMain.VerticalScroll.Visible)
                    availableWidth -= SystemInformation.VerticalScrollBarWidth;

                var rootWidth = Math.Max(DashboardRootMinimumWidth, availableWidth);

                tableRoot.SuspendLayout();
                suspended = true;
                tableRoot.Width = rootWidth;
                tableRoot.Height = DashboardRootHeight;
                tableRoot.MinimumSize = new Size(DashboardRootMinimumWidth, DashboardRootHeight);
                tableRoot.Location = new Point(panelMain.Padding.Left, panelMain.Padding.Top);

                panelMain.AutoScrollMinSize = new Size(
                    rootWidth + panelMain.Padding.Left + panelMain.Padding.Right,
                    DashboardRootHeight + panelMain.Padding.Top + panelMain.Padding.Bottom);
            }
            catch (ObjectDisposedException)
            {
            }
            finally
            {
                if (suspended && !tableRoot.IsDisposed)
                    tableRoot.ResumeLayout(true);
            }
        }
        #endregion

        #region Dashboard refresh
        /// <summary>
        /// Acts only when the permission actually changes, so repeating the same value neither
        /// reloads nor resets the view. Granting marks the data dirty and forces a reload, and
        /// revoking shows the unavailable state.
        /// </summary>
        public void SetDashboardPermission(bool canViewDashboardData)
        {
            var stateChanged = _canViewDashboardData != canViewDashboardData;
            _canViewDashboardData = canViewDashboardData;

            if (!stateChanged)
                return;

            if (_canViewDashboardData)
            {
                MarkDashboardDirty();
                ReloadDashboard(true);
            }
            else
            {
                ShowUnavailableState();
            }
        }

        /// <summary>
        /// Sets the dirty flag and asks the data service, if there is one, to clear its cache
        /// before the next load.
        /// </summary>
        public void MarkDashboardDirty()
        {
            _dashboardDirty = true;
            _dataService?.ClearCache();
        }

        /// <summary>
        /// Builds a case-insensitive dictionary from the actions, dropping blank keys; when keys
        /// differ only by case, the first definition wins. Null actions give a null dictionary,
        /// which disables every quick button, and refresh errors are logged rather than thrown.
        /// </summary>
        public void SetAvailableQuickActions(IEnumerable<QuickActionDef> actions)
        {
            _availableQuickActions = actions != null
                ? actions.Where(a => !string.IsNullOrWhiteSpace(a.Key)).GroupBy(a => a.Key, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase)
                : null;

            try
            {
                RefreshQuickActions();
            }
            catch (Exception ex)
            {
                TryLogUiException(ex, Localization2.UiStrings.QuickActionsLogContext(), MelroliaErrorSeverity.Error, Localization2.UiStrings.QuickActionsLogSource());
            }
        }

        /// <summary>
        /// The load task is discarded, so the caller does not wait and nothing here observes its
        /// exceptions.
        /// </summary>
        public void ReloadDashboard(bool forceRefresh = false)
        {
            _ = LoadDashboardAsync(forceRefresh);
        }
        #endregion

        #region Lifecycle
        /// <summary>
        /// The first refresh runs after the form is shown and goes through InvokeSafely.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            InvokeSafely(RefreshDashboard);
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            if (!_canViewDashboardData)
            {
                return;
            }

            // Reloads only when viewing is permitted and the data is either dirty or was loaded
            // before and is at least 45 seconds old. Activation 44 seconds after the last load
            // does nothing unless the data is dirty, while 45 seconds triggers RefreshIfDirty.
            var dashboardDataIsStale = (DateTime.Now - _lastDashboardLoadAt) >= TimeSpan.FromSeconds(45);
            if (_dashboardDirty || (_dashboardLoadedOnce && dashboardDataIsStale))
            {
                InvokeSafely(RefreshIfDirty);
            }
        }

        /// <summary>
        /// A user-initiated close is cancelled unless AllowProgrammaticClose was called. Other
        /// close reasons proceed after the dashboard load is cancelled.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && !_suppressClosingPrompt)
            {
                e.Cancel = true;
                return;
            }

            CancelDashboardLoad();

            base.OnFormClosing(e);
        }

        /// <summary>
        /// Marks the form closed and cancels loading again, then stops and unhooks the clock timer
        /// and clears the charts. _db is disposed only when no reload is in progress, and cleanup
        /// exceptions are swallowed so base.OnFormClosed still runs.
        /// </summary>
        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _formClosed = true;
            CancelDashboardLoad();

            try
            {
                if (_clockTimer != null)
                {
                    _clockTimer.Stop();
                    _clockTimer.Tick -= OnClockTick;
                    _clockTimer.Dispose();
                }

                ClearCharts(true);

                if (!_isReloadingDashboard)
                    _db?.Dispose();
            }
            catch (Exception)
            {
            }

            base.OnFormClosed(e);
        }

        /// <summary>
        /// يسمح بإغلاق النافذة برمجياً؛ بدونه يُلغى الإغلاق الذي يطلبه المستخدم.
        /// </summary>
        public void AllowProgrammaticClose()
        {
            // Only sets the flag; the caller still has to close the form itself.
            _suppressClosingPrompt = true;
        }
        #endregion
    }
}
