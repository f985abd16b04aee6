/*
 * Holds the visibility mode (AlwaysShow, AlwaysHide or Auto) for each entry in a fixed list of two
 * invoice fields. A mode is stored as a string under the field key plus a suffix. Reads check the
 * per-user preference store first, then fall back to a global setting, then to the Auto value.
 * ShouldShow combines the caller's capability flag with the mode and, in Auto, with an optional
 * probe that reports whether a real choice exists.
 */
using System;
using System.Collections.Generic;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Invoice
{
    /// <summary>
    /// Descriptor for one configurable field; every instance in the list below takes its text from
    /// UiStrings.
    /// </summary>
    public sealed class InvoiceFieldDescriptor
    {
        public string Key { get; set; }
        public string Section { get; set; }
        public string Title { get; set; }
        public string AutoRule { get; set; }
        public string HiddenValueNote { get; set; }
    }

    public static class InvoiceFieldVisibilityService
    {
        public const string FieldCurrency = "Invoice.Field.Currency";
        public const string FieldCostCenter = "Invoice.Field.CostCenter";

        /// <summary>
        /// Makes sure a failing choice probe is logged only once per process; the flag is never
        /// reset.
        /// </summary>
        private static bool _choiceProbeFailureLogged;

        /// <summary>
        /// Returns the shared static list through a read-only interface.
        /// </summary>
        public static IReadOnlyList<InvoiceFieldDescriptor> AllFields()
        {
            return Fields;
        }

        public static InvoiceFieldVisibilityMode GetMode(string fieldKey)
        {
            // Case-insensitive. Any value other than the AlwaysShow or AlwaysHide strings,
            // including the dOw() default, is read as Auto.
            string value = UserDocumentPrintPreferenceStore.Get(
                fieldKey + Localization2.UiStrings.ayW(),
                MelroliaSettingsService.GetString(fieldKey + Localization2.UiStrings.ayW(), Localization2.UiStrings.dOw()));
            if (string.Equals(value, Localization2.UiStrings.Eiz(), StringComparison.OrdinalIgnoreCase))
            {
                return InvoiceFieldVisibilityMode.AlwaysShow;
            }
            if (string.Equals(value, Localization2.UiStrings.GJw(), StringComparison.OrdinalIgnoreCase))
            {
                return InvoiceFieldVisibilityMode.AlwaysHide;
            }
            return InvoiceFieldVisibilityMode.Auto;
        }

        public static void SetMode(string fieldKey, InvoiceFieldVisibilityMode mode)
        {
            // Needs a signed-in user. Unknown field keys and undefined enum values are rejected
            // with user-facing exceptions before anything is written.
            if (Auth.CurrentUser == null)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Localization2.UiStrings.KZR()));
            }
            if (!Fields.Exists(field => field.Key == fieldKey) || !Enum.IsDefined(typeof(InvoiceFieldVisibilityMode), mode))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(Localization2.UiStrings.KZr()));
            }
            string value;
            switch (mode)
            {
                case InvoiceFieldVisibilityMode.AlwaysShow:
                    value = Localization2.UiStrings.Eiz();
                    break;
                case InvoiceFieldVisibilityMode.AlwaysHide:
                    value = Localization2.UiStrings.GJw();
                    break;
                default:
                    value = Localization2.UiStrings.dOw();
                    break;
            }
            // Writes only the per-user store, so the global setting read by GetMode is left
            // unchanged.
            UserDocumentPrintPreferenceStore.Set(fieldKey + Localization2.UiStrings.ayW(), value);
        }

        /// <summary>
        /// A false capability hides the field whatever its mode. In Auto mode, a null probe shows
        /// the field.
        /// </summary>
        public static bool ShouldShow(string fieldKey, bool hasCapability, Func<bool> hasRealChoice)
        {
            if (!hasCapability)
            {
                return false;
            }
            switch (GetMode(fieldKey))
            {
                case InvoiceFieldVisibilityMode.AlwaysShow:
                    return true;
                case InvoiceFieldVisibilityMode.AlwaysHide:
                    return false;
                default:
                    if (hasRealChoice == null)
                    {
                        return true;
                    }
                    bool hasChoice;
                    try
                    {
                        hasChoice = hasRealChoice();
                    }
                    catch (MySqlException ex)
                    {
                        if (!_choiceProbeFailureLogged)
                        {
                            _choiceProbeFailureLogged = true;
                            MelroliaErrorHandling.LogNonCritical(ex, Localization2.UiStrings.KZS() + fieldKey, MelroliaErrorCategory.Database, null, Localization2.UiStrings.KZs(), MelroliaErrorSeverity.Warning);
                        }
                        // When the probe throws a MySqlException the field is shown. Other
                        // exception types from the probe propagate.
                        hasChoice = true;
                    }
                    return hasChoice;
            }
        }

        /// <summary>
        /// The only valid keys for SetMode. Keys come from UiStrings, not from the constants above.
        /// </summary>
        private static readonly List<InvoiceFieldDescriptor> Fields = new List<InvoiceFieldDescriptor>
        {
            new InvoiceFieldDescriptor
            {
                Key = Localization2.UiStrings.KZT(),
                Section = Localization2.UiStrings.aeE(),
                Title = Localization2.UiStrings.KZt(),
                AutoRule = Localization2.UiStrings.KZU(),
                HiddenValueNote = Localization2.UiStrings.KZu()
            },
            new InvoiceFieldDescriptor
            {
                Key = Localization2.UiStrings.KZV(),
                Section = Localization2.UiStrings.aeG(),
                Title = Localization2.UiStrings.KZv(),
                AutoRule = Localization2.UiStrings.KZW(),
                HiddenValueNote = Localization2.UiStrings.KZw()
            }
        };
    }
}
