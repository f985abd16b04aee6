/*
 * Keeps a fixed set of invoice settings per user by snapshotting them as strings, saving the
 * snapshot as JSON in a user preference store, and writing it back onto the shared settings
 * object. ApplyToSession records the settings as they stand on its first call as a baseline,
 * resets to that baseline, then overlays the user's stored values and any sales-invoice or POS
 * print template bindings. Save applies a change, stores a fresh snapshot and raises a
 * settings-changed event, rolling back if anything throws. RunWithBaseline runs code against the
 * baseline values and then puts the current values back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using App;
using RalveDor.AppSettings;
using RalveDor.Models;

namespace RalveDor.Classes
{
    public static class InvoiceUserPreferenceService
    {
        /// <summary>
        /// Store key for the JSON snapshot; Save writes it and ApplyToSession reads it.
        /// </summary>
        private const string Key = "invoice.user.input.preferences.v1";
        /// <summary>
        /// Only these settings are captured and restored; a setting left off this list is neither
        /// stored per user nor reset to the baseline.
        /// </summary>
        private static readonly string[] Names = new string[]
        {
            nameof(AppSettings2.InvoiceFastCashEntry),
            nameof(AppSettings2.InvoiceRequireIndividualApproval),
            nameof(AppSettings2.InvoiceEnableConfirmTotalDialog),
            nameof(AppSettings2.InvoiceRequireReturnReason),
            nameof(AppSettings2.InvoiceFastCashReceivedMode),
            nameof(AppSettings2.InvoiceConfirmRowDeletion),
            nameof(AppSettings2.InvoiceStepQuantity),
            nameof(AppSettings2.InvoicePaymentQueryScope),
            nameof(AppSettings2.InvoiceAamlyEntryMode),
            nameof(AppSettings2.InvoiceEnterFromNextRow),
            nameof(AppSettings2.InvoiceShowQuickCashPanel),
            nameof(AppSettings2.InvoiceKeepItemRowSelected),
            nameof(AppSettings2.InvoiceReconfirmCalculationAfterEdit),
            nameof(AppSettings2.InvoiceBuyer),
            nameof(AppSettings2.InvoicePosCustomerPanelOpen),
            nameof(AppSettings2.InvoicePosCustomerName)
        };
        /// <summary>
        /// Filled once, on the first ApplyToSession call, and kept for the life of the process;
        /// while it is null, RunWithBaseline runs its action directly.
        /// </summary>
        private static Dictionary<string, string> _legacyBaseline;

        public static void ApplyToSession()
        {
            if (_legacyBaseline == null) _legacyBaseline = Capture();
            // Resetting first means that a user with no stored snapshot gets the baseline values,
            // not those left by the previous user.
            Restore(_legacyBaseline);
            try
            {
                var secureRaw = UserDocumentPrintPreferenceStore.Get(Key, string.Empty);
                if (!string.IsNullOrWhiteSpace(secureRaw))
                {
                    var secure = JsonSerializer.Deserialize<Dictionary<string, string>>(secureRaw);
                    // Restore skips names that are absent from the stored dictionary, so those
                    // settings keep their baseline values.
                    if (secure != null) Restore(secure);
                }
                var rawBindings = UserDocumentPrintPreferenceStore.Get("daqiq.document.bindings.v1.backup-lifecycle-2",
                    string.Empty);
                if (string.IsNullOrWhiteSpace(rawBindings)) return;
                var bindings = JsonSerializer.Deserialize<List<DaqiqDocumentPrintBinding>>(rawBindings);
                if (bindings == null) return;
                // If several bindings match the same document key, the last one in the list sets
                // the template.
                foreach (var binding in bindings)
                {
                    if (binding == null) continue;
                    if (binding.DocumentKey == RalveDor.AppSettings.DaqiqDocumentCatalog.SalesInvoice &&
                        !string.IsNullOrWhiteSpace(binding.TemplateCode))
                        AppSettings2.Default.InvoicePrintTemplate = binding.TemplateCode;
                    if (binding.DocumentKey == RalveDor.AppSettings.DaqiqDocumentCatalog.POS &&
                        !string.IsNullOrWhiteSpace(binding.TemplateCode))
                        AppSettings2.Default.PosSelectedPrintTemplate = binding.TemplateCode;
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is FormatException ||
                                       ex is InvalidCastException || ex is OverflowException)
            {
                // Undoes any partial overlay, but template values already assigned stay, because
                // they are not in Names.
                Restore(_legacyBaseline);
                DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "InvoiceUserPreferenceService",
                    sourceService: "RestoreSecureBackup", severity: DaqiqErrorSeverity.Warning);
            }
        }

        internal static void Mutate(Action<AppSettings2> mutation) => Save(mutation);

        internal static void Save(Action<AppSettings2> mutation)
        {
            if (mutation == null) return;
            // Throws before anything is captured or changed.
            if (Auth.CurrentUser == null)
                throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "Invoice preferences require an authenticated profile."));
            var before = Capture();
            try
            {
                mutation(AppSettings2.Default);
                UserDocumentPrintPreferenceStore.Set(Key, JsonSerializer.Serialize(Capture()));
                AppEvents.RaiseSettingsChanged("Invoice preferences");
            }
            catch
            {
                // The store may already hold the new snapshot if only the event raise failed, yet
                // the in-memory settings still revert.
                Restore(before);
                throw;
            }
        }

        /// <summary>The same, for a mutation written against the settings object.</summary>
        internal static void RunWithBaseline(Action<global::App.AppSettings2> mutation)
        {
            RunWithBaseline(() => mutation(global::App.AppSettings2.Default));
        }

        internal static void RunWithBaseline(Action mutation)
        {
            if (_legacyBaseline == null)
            {
                mutation();
                return;
            }
            var before = Capture();
            try
            {
                Restore(_legacyBaseline);
                mutation();
            }
            finally
            {
                // Runs even when the mutation throws, so any changes the mutation made are
                // discarded either way.
                Restore(before);
            }
        }

        private static Dictionary<string, string> Capture()
        {
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var name in Names)
                values[name] = Convert.ToString(AppSettings2.Default[name], CultureInfo.InvariantCulture);
            return values;
        }

        private static void Restore(Dictionary<string, string> values)
        {
            foreach (var name in Names)
            {
                if (!values.TryGetValue(name, out var value)) continue;
                var property = AppSettings2.Default.Properties[name];
                // Parses the text back into the property's declared type with the same invariant
                // culture; text that does not parse throws, which ApplyToSession catches.
                AppSettings2.Default[name] = Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture);
            }
        }
    }
}
