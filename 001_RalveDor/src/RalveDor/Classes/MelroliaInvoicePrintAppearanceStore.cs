/*
 * Stores the invoice print appearance options in two places: as full JSON in a per-machine
 * preference, and as a short key=value string in the shared settings table when a database is in
 * use. Load starts from the machine value (or the user-scoped preference if that is blank), falls
 * back to defaults, then lets the database row win. A compact database row overlays only the
 * fields it names, while a JSON row replaces the whole object. Save writes both places from the
 * same options and then raises the change events. BuildCompact and ApplyCompact must use the same
 * keys for every field.
 */
global using DaqiqInvoicePrintAppearanceStore = RalveDor.Classes.MelroliaInvoicePrintAppearanceStore;
using App;
using RalveDor.AppSettings;
using RalveDor.AppReborts.Foater;
using RalveDor.AppReports.Report;
using RalveDor.Classes;
using RalveDor.Models;
using DevExpress.XtraReports.UI;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RalveDor.Classes
{
    public static class MelroliaInvoicePrintAppearanceStore
    {
        /// <summary>
        /// One key names the entry in both the preference store and the settings table.
        /// </summary>
        private const  string Key = "printing.invoice.appearance.options.v2";
        private const  string CompactPrefix = "v2:";

        public static MelroliaInvoicePrintAppearanceOptions Load()
        {
            try
            {
                MelroliaInvoicePrintAppearanceOptions options = null;

                // The machine-scoped value is read first; the user-scoped value is only a fallback
                // when it is blank.
                string machineScoped = UserDocumentPrintPreferenceStore.GetMachineScoped(Key);
                if (string.IsNullOrWhiteSpace(machineScoped))
                {
                    machineScoped = UserDocumentPrintPreferenceStore.Get(Key);
                }

                if (!string.IsNullOrWhiteSpace(machineScoped))
                {
                    try
                    {
                        options = JsonSerializer.Deserialize<MelroliaInvoicePrintAppearanceOptions>(machineScoped);
                    }
                    catch (JsonException)
                    {
                        // Unparseable JSON is treated like a missing value, so the defaults below
                        // take over.
                        options = null;
                    }
                }

                if (options == null)
                {
                    options = MelroliaInvoicePrintAppearanceOptions.Defaults();
                }

                // The database value is applied last, so it overrides whatever the machine store
                // produced.
                if (DatabaseAccess.IsDatabaseApplied)
                {
                    string db = MelroliaSettingsService.GetString(Key);
                    if (!string.IsNullOrWhiteSpace(db))
                    {
                        // الصيغة المدمجة: v2:KEY=VALUE;... (k=1;n=0;...).
                        if (db.StartsWith(CompactPrefix, StringComparison.Ordinal))
                        {
                            // Only keys present in the compact string change fields; the rest keep
                            // their machine or default values.
                            ApplyCompact(options, db.Substring(CompactPrefix.Length));
                        }
                        // صيغة JSON القديمة (نسخ سابقة) — تظل مقروءة للخلف.
                        else if (db.TrimStart().StartsWith("{", StringComparison.Ordinal))
                        {
                            try
                            {
                                MelroliaInvoicePrintAppearanceOptions dbOptions =
                                    JsonSerializer.Deserialize<MelroliaInvoicePrintAppearanceOptions>(db);
                                // A JSON row that deserializes to null leaves the machine copy in
                                // place.
                                if (dbOptions != null) { options = dbOptions; }
                            }
                            catch (JsonException)
                            {
                                // صف تالف — نُبقي نسخة الجهاز.
                            }
                        }
                    }
                }

                return options;
            }
            catch (Exception)
            {
                // Any other failure, such as a settings read throwing, yields defaults instead of
                // propagating.
                return MelroliaInvoicePrintAppearanceOptions.Defaults();
            }
        }

        public static void Save(MelroliaInvoicePrintAppearanceOptions options)
        {
            try
            {
                if (options == null)
                {
                    options = MelroliaInvoicePrintAppearanceOptions.Defaults();
                }

                string json = JsonSerializer.Serialize(options);
                // Only the machine-scoped key is written, so after a save Load no longer reads the
                // user-scoped fallback for this key.
                UserDocumentPrintPreferenceStore.SetMachineScoped(Key, json);

                if (DatabaseAccess.IsDatabaseApplied)
                {
                    // حفظ صيغة مدمجة على الخادم.
                    string compact = BuildCompact(options);
                    MelroliaSettingsService.Set(Key, compact, AppSettings2.Default.CurrentUserID, "string");
                }

                AppEvents.RaisePrintSettingsChanged();
                AppEvents.RaiseSettingsChanged(Key);
            }
            catch (Exception ex)
            {
                // The failure is logged and then rethrown, so callers still see it.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, nameof(MelroliaInvoicePrintAppearanceStore), null,
                    nameof(Save), "تعذّر حفظ خيارات مظهر طباعة الفاتورة.", null, null, null, MelroliaErrorSeverity.Error);
                throw;
            }
        }

        private static string BuildCompact(MelroliaInvoicePrintAppearanceOptions f)
        {
            // Produces the prefix followed by semicolon-joined pairs; with ShowLineDiscount true
            // and ForceShowLineDiscountColumn false it begins "v2:k=1;l=0;". The three string
            // fields are written last, after all the bools.
            StringBuilder sb = new(160);
            sb.Append(CompactPrefix);
            Append(sb, "k", f.ShowLineDiscount);
            Append(sb, "l", f.ForceShowLineDiscountColumn);
            Append(sb, "i", f.ShowInvoiceDiscount);
            Append(sb, "x", f.ShowTax);
            Append(sb, "e0", f.ExpensesExplicitlyConfigured);
            Append(sb, "e", f.ShowExpenses);
            Append(sb, "t", f.ShowExtra);
            Append(sb, "w", f.ShowRemaining);
            Append(sb, "s", f.ShowNet);
            Append(sb, "v", f.ShowPreviousBalance);
            Append(sb, "n", f.ShowLineNotes);
            Append(sb, "d", f.ShowUnit);
            Append(sb, "g", f.ShowLogo);
            Append(sb, "b", f.ShowBarcode);
            Append(sb, "r", f.ShowReturnPolicy);
            Append(sb, "c", f.ShowContactInfo);
            Append(sb, "u", f.ShowMelroliaFooter);
            Append(sb, "m", f.BarcodeMode);
            Append(sb, "s1", f.BarcodeSource);
            Append(sb, "lg", f.ForeignLanguage);
            return sb.ToString();
        }

        private static void Append(StringBuilder sb, string key, bool value)
        {
            // No separator goes before the first pair; every later pair gets a leading ';'.
            if (sb.Length > CompactPrefix.Length) { sb.Append(';'); }
            sb.Append(key).Append('=').Append(value ? '1' : '0');
        }

        private static void Append(StringBuilder sb, string key, string value)
        {
            // Semicolons and equals signs are removed and the text is cut to 40 characters so it
            // cannot break the pair format; " a;b=c " becomes "abc".
            string v = (value ?? string.Empty).Replace(";", string.Empty).Replace("=", string.Empty).Trim();
            if (v.Length > 40) { v = v.Substring(0, 40); }
            // This always prepends ';', which relies on the bool pairs having been written first.
            sb.Append(';').Append(key).Append('=').Append(v);
        }

        private static void ApplyCompact(MelroliaInvoicePrintAppearanceOptions f, string data)
        {
            if (f == null || string.IsNullOrWhiteSpace(data)) { return; }
            // Keys match case-insensitively, so "K=1" also sets ShowLineDiscount.
            Dictionary<string, string> map = new(StringComparer.OrdinalIgnoreCase);
            // Empty segments are dropped; a segment with no '=' or with '=' at position 0 is
            // ignored, and a repeated key keeps its last value.
            foreach (string part in data.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) { map[part.Substring(0, eq).Trim()] = part.Substring(eq + 1).Trim(); }
            }

            ApplyBool(map, "k", v => f.ShowLineDiscount = v);
            ApplyBool(map, "l", v => f.ForceShowLineDiscountColumn = v);
            ApplyBool(map, "i", v => f.ShowInvoiceDiscount = v);
            ApplyBool(map, "x", v => f.ShowTax = v);
            ApplyBool(map, "e0", v => f.ExpensesExplicitlyConfigured = v);
            ApplyBool(map, "e", v => f.ShowExpenses = v);
            ApplyBool(map, "t", v => f.ShowExtra = v);
            ApplyBool(map, "w", v => f.ShowRemaining = v);
            ApplyBool(map, "s", v => f.ShowNet = v);
            ApplyBool(map, "v", v => f.ShowPreviousBalance = v);
            ApplyBool(map, "n", v => f.ShowLineNotes = v);
            ApplyBool(map, "d", v => f.ShowUnit = v);
            ApplyBool(map, "g", v => f.ShowLogo = v);
            ApplyBool(map, "b", v => f.ShowBarcode = v);
            ApplyBool(map, "r", v => f.ShowReturnPolicy = v);
            ApplyBool(map, "c", v => f.ShowContactInfo = v);
            ApplyBool(map, "u", v => f.ShowMelroliaFooter = v);
            // An empty string value leaves the existing field unchanged rather than clearing it.
            if (map.TryGetValue("m", out string bm) && bm.Length > 0) { f.BarcodeMode = bm; }
            if (map.TryGetValue("s1", out string bs) && bs.Length > 0) { f.BarcodeSource = bs; }
            if (map.TryGetValue("lg", out string lg) && lg.Length > 0) { f.ForeignLanguage = lg; }
        }

        private static bool ApplyBool(Dictionary<string, string> map, string key, Action<bool> assign)
        {
            // A missing or blank value leaves the field untouched.
            if (!map.TryGetValue(key, out string raw) || string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            // Only "1" or "true" in any case give true; any other non-blank text, such as "yes",
            // sets false.
            bool v = raw == "1" || string.Equals(raw, "true", StringComparison.OrdinalIgnoreCase);
            assign(v);
            return true;
        }
    }
}
