/*
 * Builds the settings card that shows and changes the posting lock date, and runs two guided
 * settings flows: saving a VAT rate with an effective date, and converting the cost policy after a
 * preview. Each flow asks the user through a series of prompts and stops early when a prompt is
 * cancelled. It then passes the collected values to one service call and shows that call's
 * message, using an information icon on Success and a warning icon otherwise. The dialog flows
 * catch exceptions, log them through DaqiqErrorHandling and show a friendly message instead of
 * throwing.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.Invoice;
using RalveDor.AppClasses.SystemTools;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Settings
{
    /// <summary>بلوك تثبيت المرايا وضريبة القيمة المضافة = منطق الماستر.</summary>
    public static class ModeLockSettingsUi
    {
        /// <summary>دقة طبقات المحرك (استيراد/حركات): 0.01.</summary>
        public static string DefaultLayerEngineToleranceText => 0.01m.ToString(System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// The card holds three items in order: the current lock state, an explanation, and two
        /// buttons. The state TextBlock is captured by both click handlers so each can refresh it
        /// after a change, and userId is captured for the service call.
        /// </summary>
        public static Border BuildPostingLockCard(int userId)
        {
            var sp = new StackPanel();
            var state = new TextBlock { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.Bold, FontFamily = FormKit.UiFont(), Margin = new Thickness(0, 0, 0, 8) };
            RefreshState(state);
            sp.Children.Add(state);
            sp.Children.Add(new TextBlock
            {
                Text = "حتى تاريخ التثبيت (شامل): لا تُقبل ولا تُعدَّل ولا تُحذف أي فواتير أو حركات مخزنية أو قيود يومية بتاريخ ≤ التاريخ المثبت، ولا ترحيل ولا حذف سطور مستنداتها. التواريخ داخلية بصيغة YYYY-MM-DD؛ فلا يتغير عدد الخانات عشرياً 2/3/4 في السطور (الخزنة والبنك يبقيان 2 عشري). كل تغيير يُحفظ في audit_trail.",
                TextWrapping = TextWrapping.Wrap,
                Foreground = FormKit.MutedBrush(),
                FontFamily = FormKit.UiFont(),
                Margin = new Thickness(0, 0, 0, 10)
            });

            bool canLock;
            // A failing permission lookup is treated as no edit right, so the card is still built,
            // just with both buttons disabled.
            try { canLock = PermissionService.For(PermissionKeys.SystemSettings).CanEdit; }
            catch (Exception) { canLock = false; }

            var actionRow = new WrapPanel();
            var btnSet = FormKit.ActionButton("👍 إدخال تاريخ التثبيت", FormKit.PrimaryBrush(), Brushes.White, 160);
            btnSet.IsEnabled = canLock;
            // Passing false means set a lock date; the dialog then asks for a date before the
            // reason.
            btnSet.Click += (s, e) => OpenSetPostingLockDialog(userId, false, state);
            actionRow.Children.Add(btnSet);
            var btnClear = FormKit.ActionButton("إزالة التثبيت", FormKit.DangerBrush(), Brushes.White, 130);
            btnClear.IsEnabled = canLock;
            // Passing true means remove the lock; the dialog skips the date prompt and sends null
            // as the new date.
            btnClear.Click += (s, e) => OpenSetPostingLockDialog(userId, true, state);
            actionRow.Children.Add(btnClear);
            sp.Children.Add(actionRow);

            var card = FormKit.Card(new Thickness(14), 12, sp);
            card.Margin = new Thickness(0, 0, 0, 14);
            return card;
        }

        /// <summary>
        /// Uses the danger brush when a lock date exists and the muted brush when none is set. On
        /// failure it logs a database error and shows fallback text, keeping whatever foreground
        /// the block already had.
        /// </summary>
        private static void RefreshState(TextBlock tb)
        {
            try
            {
                var lockDate = DaqiqPostingLockService.GetLockDate(null);
                tb.Text = DaqiqPostingLockService.DescribeLockState(lockDate);
                tb.Foreground = lockDate.HasValue ? FormKit.DangerBrush() : FormKit.MutedBrush();
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Database, "ModeLockSettingsUi.RefreshState", null, null, null, null, null, null, DaqiqErrorSeverity.Error);
                tb.Text = "تعذّر قراءة حالة التثبيت.";
            }
        }

        private static void OpenSetPostingLockDialog(int userId, bool clear, TextBlock stateTb)
        {
            try
            {
                DateTime? newDate = null;
                if (!clear)
                {
                    string dateText = FormKit.PromptText("تثبيت المرايا", "التاريخ LockDate (سنة-شهر-يوم، مثل الماستر):");
                    // A blank entry cancels silently, while a non-empty entry that fails to parse
                    // shows a warning first; either way the service is not called.
                    if (string.IsNullOrWhiteSpace(dateText)) return;
                    if (!DaqiqFormats.TryParseDate(dateText.Trim(), out DateTime d))
                    {
                        MessageBox.Show("صيغة التاريخ غير صحيحة.", "تثبيت المرايا", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }
                    newDate = d;
                }
                string reason = FormKit.PromptText("سبب التغيير", "أدخل سبب التثبيت/الإزالة (" + 10.ToString() + " أحرف على الأقل):");
                // This method rejects only an empty or whitespace reason; any other text is passed
                // on untrimmed.
                if (string.IsNullOrWhiteSpace(reason)) return;
                var result = DaqiqPostingLockService.SetLockDate(newDate, userId, reason);
                MessageBox.Show(result.Message, "تثبيت المرايا", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                // Runs after both success and failure, so the label is re-read from storage rather
                // than assumed from the result.
                RefreshState(stateTb);
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "ModeLockSettingsUi.OpenSetPostingLockDialog", null, null, null, null, null, null, DaqiqErrorSeverity.Error);
                MessageBox.Show(DaqiqErrorHandling.ToUserFriendlyMessage(ex, null, DaqiqErrorCategory.Accounting), "تثبيت المرايا", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>حفظ نسبة الضريبة مع منع تغييرها خلف تاريخ سابق (يتطلب تسجيل تغيير القيمة المضافة).</summary>
        public static bool SaveVatWithEffectiveDate(decimal ratePercent, bool pricesIncludeTax, int userId)
        {
            try
            {
                string today = DaqiqFormats.FormatDate(DateTime.Today);
                string dateText = FormKit.PromptText(
                    "تاريخ سريان نسبة الضريبة",
                    "أدخل تاريخ سريان النسبة الجديدة (مثل تاريخ تسجيل الضريبة).\n" +
                    "إن كان تاريخاً سابقاً فسيُسجّل بيان أن المؤسسة كانت مسجّلة بالنسبة الجديدة من ذلك التاريخ.\n\n" +
                    "صيغة التاريخ (مطلوبة): " + today + " — تاريخ اليوم:");
                // Null means the prompt was cancelled. Empty text is not a cancel and falls
                // through to the today default below.
                if (dateText == null) return false;
                DateTime eff = DateTime.Today;
                // When the text is empty, the && short-circuits before TryParseDate runs, so eff
                // keeps its DateTime.Today value.
                if (dateText.Trim().Length > 0 && !DaqiqFormats.TryParseDate(dateText.Trim(), out eff))
                {
                    MessageBox.Show("صيغة التاريخ يجب أن تكون وفق نمط الجهاز: " + today + ".", "الضريبة", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }
                var result = VatRateHistoryService.SaveVatPolicy(ratePercent, pricesIncludeTax, eff, userId, "تعديل نسبة الضريبة من الإعدادات");
                MessageBox.Show(result.Message, "الضريبة", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                return result.Success;
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "ModeLockSettingsUi.SaveVatWithEffectiveDate", null, null, null, null, null, null, DaqiqErrorSeverity.Error);
                MessageBox.Show(DaqiqErrorHandling.ToUserFriendlyMessage(ex, null, DaqiqErrorCategory.Accounting), "الضريبة", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }

        /// <summary>نظام التكلفة: معاينة ثم تحويل مشروط من الإعدادات المتقدّمة.</summary>
        public static bool RunGuidedCostPolicyConversion(DaqiqCostPolicyCode newPolicy, string reason, int userId, Func<string, string, bool> confirm)
        {
            try
            {
                DaqiqModeConversionPreview pv = CostPolicyService.PreviewPolicyConversion(newPolicy);
                if (!pv.CanProceed)
                {
                    MessageBox.Show(pv.BuildText(), "تحويل النظام", MessageBoxButton.OK, MessageBoxImage.Stop);
                    return false;
                }
                // A null confirm delegate skips the question and continues as if the user agreed.
                if (confirm != null && !confirm("تحويل النظام", pv.BuildText() + "\n\nهل تريد المتابعة؟"))
                    return false;

                string eff = DaqiqFormats.FormatDate(pv.SuggestedEffectiveFrom);
                string dateText = FormKit.PromptText(
                    "تاريخ بداية نظام التكلفة الجديد",
                    "أدخل تاريخاً لا يسبق " + eff + " (وغير سابق لآخر حركة نشطة).");
                if (dateText == null) return false;

                // Starts from the preview's suggested date, so an empty entry keeps it. For
                // example, if the preview suggests a date and the box is left blank, that same
                // date is passed to ChangePolicyGuided.
                DateTime effFrom = pv.SuggestedEffectiveFrom;
                if (dateText.Trim().Length > 0 && !DaqiqFormats.TryParseDate(dateText.Trim(), out effFrom))
                {
                    MessageBox.Show("صيغة التاريخ يجب أن تكون وفق نمط الجهاز: " + eff + ".", "تحويل النظام", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return false;
                }

                string superPass = FormKit.PromptPassword("رمز مدير النظام", "أدخل الرمز (Super User Password):");
                // Only null (cancel) stops here; an empty password is still passed to the service.
                if (superPass == null) return false;

                string keyPass = FormKit.PromptText("مفتاح إصلاح الحسابات", "أدخل رمز مفتاح إصلاح الحسابات للموافقة على المتابعة:\nتاريخ التحويل المختار: " + DaqiqFormats.FormatDate(effFrom));
                if (keyPass == null) return false;

                // The wait cursor stays on for the duration of the service call, and the finally
                // block clears it even when the call throws.
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                CostPolicyChangeResult result;
                try
                {
                    result = CostPolicyService.ChangePolicyGuided(newPolicy, effFrom, reason, superPass, keyPass, userId);
                }
                finally
                {
                    System.Windows.Input.Mouse.OverrideCursor = null;
                }
                MessageBox.Show(result.Message, "تحويل النظام", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
                return result.Success;
            }
            catch (Exception ex)
            {
                // Clears the override here too, so no exception caught by this handler leaves the
                // wait cursor showing.
                System.Windows.Input.Mouse.OverrideCursor = null;
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Accounting, "ModeLockSettingsUi.RunGuidedCostPolicyConversion", null, null, "تعذّر تنفيذ التحويل.", null, null, null, DaqiqErrorSeverity.Error);
                MessageBox.Show(DaqiqErrorHandling.ToUserFriendlyMessage(ex, "تعذّر تنفيذ التحويل.", DaqiqErrorCategory.Accounting), "تحويل النظام", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
