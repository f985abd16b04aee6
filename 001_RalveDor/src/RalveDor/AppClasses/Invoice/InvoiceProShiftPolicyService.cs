/*
 * Decides whether a user must have a shift by combining one global mode setting with a per-user
 * override setting. Both getters map whatever is stored to one of three canonical strings, matched
 * case-insensitively. Both setters turn null or unrecognized input into the default before saving,
 * along with the acting user id and a reason.
 */
using System;
using System.Data;
using MySql.Data.MySqlClient;
using App;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Invoice
{
    public static class InvoiceProShiftPolicyService
    {
        public const string ModeDisabled = "Disabled";
        public const string ModeCashiersOnly = "CashiersOnly";
        public const string ModeAllUsers = "AllUsers";
        public const string OverrideDefault = "Default";
        public const string OverrideEnforce = "Enforce";
        public const string OverrideExempt = "Exempt";

        /// <summary>
        /// A missing or unrecognized stored value becomes HFx(), and a matching value is returned
        /// in its canonical casing.
        /// </summary>
        public static string GetGlobalShiftMode()
        {
            string mode = MelroliaSettingsService.GetString(Localization2.UiStrings.KZG(), Localization2.UiStrings.HFx());
            if (string.Equals(mode, Localization2.UiStrings.hpR(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.hpR();
            }
            if (string.Equals(mode, Localization2.UiStrings.hpQ(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.hpQ();
            }
            return Localization2.UiStrings.HFx();
        }

        /// <summary>
        /// Input is trimmed and anything other than the two recognized modes is saved as HFx().
        /// When no reason is given, KZg() is recorded.
        /// </summary>
        public static void SetGlobalShiftMode(string mode, string reason = null)
        {
            string value = (mode ?? Localization2.UiStrings.HFx()).Trim();
            if (!string.Equals(value, Localization2.UiStrings.hpR(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(value, Localization2.UiStrings.hpQ(), StringComparison.OrdinalIgnoreCase))
            {
                value = Localization2.UiStrings.HFx();
            }
            MelroliaSettingsService.Set(Localization2.UiStrings.KZG(), value, AppSettings2.Default.CurrentUserID, reason ?? Localization2.UiStrings.KZg());
        }

        /// <summary>
        /// Ids of 0 or below return the default without reading settings. The setting key is KZH()
        /// followed by the decimal id, so user 7 uses KZH() + "7".
        /// </summary>
        public static string GetUserOverride(int userId)
        {
            if (userId <= 0)
            {
                return Localization2.UiStrings.hpT();
            }
            string value = MelroliaSettingsService.GetString(Localization2.UiStrings.KZH() + userId.ToString(), Localization2.UiStrings.hpT());
            if (string.Equals(value, Localization2.UiStrings.HFY(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.HFY();
            }
            if (string.Equals(value, Localization2.UiStrings.hpu(), StringComparison.OrdinalIgnoreCase))
            {
                return Localization2.UiStrings.hpu();
            }
            return Localization2.UiStrings.hpT();
        }

        /// <summary>
        /// Ids of 0 or below are ignored without writing anything.
        /// </summary>
        public static void SetUserOverride(int userId, string overrideValue, string reason = null)
        {
            if (userId <= 0)
            {
                return;
            }
            string value = (overrideValue ?? Localization2.UiStrings.hpT()).Trim();
            string key = Localization2.UiStrings.KZH() + userId.ToString();
            if (!string.Equals(value, Localization2.UiStrings.HFY(), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(value, Localization2.UiStrings.hpu(), StringComparison.OrdinalIgnoreCase))
            {
                value = Localization2.UiStrings.hpT();
            }
            MelroliaSettingsService.Set(key, value, AppSettings2.Default.CurrentUserID, reason ?? Localization2.UiStrings.KZh() + userId.ToString());
        }

        /// <summary>
        /// Precedence: an HFY() override gives true and an hpu() override gives false. Otherwise
        /// global hpR() gives true, and global hpQ() gives true only for non-admins. Any other mode
        /// gives false. A non-positive id falls back to the current user, and if that is also
        /// non-positive the result is false.
        /// </summary>
        public static bool IsShiftRequiredForUser(int userId)
        {
            if (userId <= 0)
            {
                userId = AppSettings2.Default.CurrentUserID;
            }
            if (userId <= 0)
            {
                return false;
            }
            string userOverride = GetUserOverride(userId);
            if (string.Equals(userOverride, Localization2.UiStrings.HFY(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (string.Equals(userOverride, Localization2.UiStrings.hpu(), StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string globalMode = GetGlobalShiftMode();
            if (string.Equals(globalMode, Localization2.UiStrings.hpR(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // Example: with global mode hpQ() and no override, user 1 gets false because
            // IsAdminUser always treats id 1 as admin.
            return string.Equals(globalMode, Localization2.UiStrings.hpQ(), StringComparison.OrdinalIgnoreCase) && !IsAdminUser(userId);
        }

        /// <summary>
        /// Checks run from cheapest to most expensive. Id 1 is admin, then the signed-in user with
        /// RoleID 1, then a database lookup whose column equals 1. Any exception gives false.
        /// </summary>
        private static bool IsAdminUser(int userId)
        {
            try
            {
                if (userId == 1)
                {
                    return true;
                }
                if (Auth.CurrentUser != null && Auth.CurrentUser.UserID == userId)
                {
                    // A null RoleID counts as 0, so this check fails and the database lookup still
                    // runs.
                    if (Auth.CurrentUser.RoleID.GetValueOrDefault() == 1)
                    {
                        return true;
                    }
                }
                using (DatabaseAccess db = new DatabaseAccess())
                {
                    DataTable table = db.GetData(Localization2.UiStrings.KZI(), new MySqlParameter[] { new MySqlParameter(Localization2.UiStrings.BjS(), userId) });
                    // A NULL column value makes Convert.ToInt32 throw, and the catch below turns
                    // that into false.
                    if (table != null && table.Rows.Count > 0 && Convert.ToInt32(table.Rows[0][Localization2.UiStrings.ceL()]) == 1)
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }
            return false;
        }
    }
}
