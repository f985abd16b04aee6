/*
 * Defines the fixed set of related-party kind codes with their labels and disclosure order, plus a
 * service that stores one kind and an optional note per account in two columns of accounts.
 * RelatedPartyKinds.Normalize is the gate every path goes through: it trims and upper-cases input
 * and returns the canonical code from All, or null. Labels, sort order, combo mapping and
 * WriteFlag all rely on it. Combo positions are a kind's index in All plus one, with 0 meaning
 * "none", so the order of All fixes both the combo and the disclosure order. WriteFlag runs on the
 * caller's connection and transaction and writes only when the stored values change.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
 
namespace RalveDor.AppClasses.Accounts
{
    public static class RelatedPartyKinds
    {
        public const string Parent = "PARENT";
        public const string Subsidiary = "SUBSIDIARY";
        public const string Associate = "ASSOCIATE";
        public const string KeyManagement = "KEY_MANAGEMENT";
        public const string CloseFamily = "CLOSE_FAMILY";
        public const string ControlledEntity = "CONTROLLED_ENTITY";
        public const string Other = "OTHER";
 
        /// <summary>Disclosure order — group parties first.</summary>
        public static readonly string[] All = { Parent, Subsidiary, Associate, KeyManagement, CloseFamily, ControlledEntity, Other };
 
        /// <summary>Display label. Unknown or blank code → empty.</summary>
        public static string Label(string code)
        {
            // A null from Normalize matches no case and falls to default, so unknown or blank
            // codes give an empty label.
            switch (Normalize(code))
            {
                case Parent: return "Parent";
                case Subsidiary: return "Subsidiary";
                case Associate: return "Associate";
                case KeyManagement: return "Key management personnel";
                case CloseFamily: return "Close family of key management";
                case ControlledEntity: return "Entity controlled / jointly controlled by key management";
                case Other: return "Other related party";
                default: return string.Empty;
            }
        }
 
        public static string ShortLabel(string code)
        {
            switch (Normalize(code))
            {
                case Parent: return "Parent";
                case Subsidiary: return "Subsidiary";
                case Associate: return "Associate";
                case KeyManagement: return "Key mgmt";
                case CloseFamily: return "Close family";
                case ControlledEntity: return "Controlled entity";
                case Other: return "Other";
                default: return string.Empty;
            }
        }
 
        /// <summary>Null when <paramref name="code"/> is not a known kind (case-insensitive, trimmed).</summary>
        public static string Normalize(string code)
        {
            // " key_management " becomes "KEY_MANAGEMENT", and the instance returned is the one
            // held in All.
            string c = (code ?? string.Empty).Trim().ToUpperInvariant();
            if (c.Length == 0)
            {
                return null;
            }
            for (int i = 0; i < All.Length; i++)
            {
                if (string.Equals(All[i], c, StringComparison.Ordinal))
                {
                    return All[i];
                }
            }
            return null;
        }
 
        /// <summary>Disclosure sort rank for a known kind; unknown sorts last.</summary>
        public static int OrderOf(string code)
        {
            // "subsidiary" ranks 1. Null or unknown codes get All.Length, which is 7, placing them
            // after every known kind.
            string c = Normalize(code);
            for (int i = 0; i < All.Length; i++)
            {
                if (string.Equals(All[i], c, StringComparison.Ordinal))
                {
                    return i;
                }
            }
            return All.Length;
        }
    }
 
    public static class RelatedPartyService
    {
        public const string AccountsTable = "accounts";
        public const string TypeColumn = "RelatedPartyType";
        public const string NoteColumn = "RelatedPartyNote";
        /// <summary>
        /// Notes longer than this are cut, not refused.
        /// </summary>
        public const int NoteMaxLength = 300;
 
        /// <summary>True once both columns exist.</summary>
        public static bool IsSupported(DatabaseAccess db)
        {
            if (db == null)
            {
                return false;
            }
            // Both columns must exist; one without the other counts as unsupported.
            return MelroliaSchemaProbeCache.ColumnExists(db, AccountsTable, TypeColumn)
                && MelroliaSchemaProbeCache.ColumnExists(db, AccountsTable, NoteColumn);
        }
 
        public static bool IsSupported()
        {
            using (var db = new DatabaseAccess())
            {
                return IsSupported(db);
            }
        }
 
        /// <summary>True when any account is currently flagged as a related party.</summary>
        public static bool AnyFlagged(DatabaseAccess db)
        {
            if (!IsSupported(db))
            {
                return false;
            }
            // A scalar of null or DBNull means no flagged row was found.
            object o = db.ExecuteScalar("SELECT 1 FROM accounts WHERE RelatedPartyType IS NOT NULL LIMIT 1", null);
            return o != null && o != DBNull.Value;
        }
 
        /// <summary>Trims and clamps the advisory note. Null/blank ⇒ null.</summary>
        public static string NormalizeNote(string note)
        {
            string n = (note ?? string.Empty).Trim();
            if (n.Length == 0)
            {
                return null;
            }
            // A 350-character note keeps its first 300 characters.
            return n.Length <= NoteMaxLength ? n : n.Substring(0, NoteMaxLength);
        }
 
        /// <summary>
        /// Writes the flag. <paramref name="type"/> null/blank ⇒ no party (note ignored).
        /// An unknown type token is refused rather than stored verbatim.
        /// </summary>
        public static bool WriteFlag(MySqlConnection con, MySqlTransaction tx, int accountId, string type, string note, bool isMainAccount)
        {
            if (con == null)
            {
                throw new ArgumentNullException("con");
            }
            // An id of zero or less is a silent no-op returning false.
            if (accountId <= 0)
            {
                return false;
            }
            string normalized = RelatedPartyKinds.Normalize(type);
            // A blank type means "clear the flag". A non-blank type that Normalize rejects is
            // refused with a user-facing error before any database work.
            if (!string.IsNullOrWhiteSpace(type) && normalized == null)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("Unknown related-party kind."));
            }
            bool supported;
            // The schema probe uses its own DatabaseAccess rather than con.
            using (var db = new DatabaseAccess())
            {
                supported = IsSupported(db);
            }
            // With the columns missing, a clear quietly returns false, but setting a kind throws.
            if (!supported)
            {
                if (normalized == null)
                {
                    return false;
                }
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("Related-party columns missing — apply migration 17 (/migrate)."));
            }
            // Only setting a kind on the main account is refused; clearing it is allowed.
            if (normalized != null && isMainAccount)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("The main company account cannot be flagged as a related party (IAS 24)."));
            }
            // Clearing the type also drops the note, whatever was passed.
            string newNote = normalized == null ? null : NormalizeNote(note);
            string oldType;
            string oldNote;
            using (var cmd = new MySqlCommand("SELECT RelatedPartyType, RelatedPartyNote FROM accounts WHERE AccountID=@id LIMIT 1", con, tx))
            {
                cmd.Parameters.AddWithValue("@id", accountId);
                using (var r = cmd.ExecuteReader())
                {
                    if (!r.Read())
                    {
                        throw new InvalidOperationException("Account not found.");
                    }
                    // Convert.ToString turns DBNull into an empty string, so NULL columns compare
                    // equal to a null new value mapped to empty below.
                    oldType = Convert.ToString(r.GetValue(0), CultureInfo.InvariantCulture) ?? string.Empty;
                    oldNote = Convert.ToString(r.GetValue(1), CultureInfo.InvariantCulture) ?? string.Empty;
                }
            }
            // Unchanged values return false with no UPDATE, so the return value tells the caller
            // whether a write happened.
            if (string.Equals(oldType, normalized ?? string.Empty, StringComparison.Ordinal)
                && string.Equals(oldNote, newNote ?? string.Empty, StringComparison.Ordinal))
            {
                return false;
            }
            // The UPDATE joins the caller's transaction; committing or rolling back is left to the
            // caller.
            using (var cmd = new MySqlCommand("UPDATE accounts SET RelatedPartyType=@t, RelatedPartyNote=@n WHERE AccountID=@id", con, tx))
            {
                cmd.Parameters.AddWithValue("@t", (object)normalized ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@n", (object)newNote ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@id", accountId);
                cmd.ExecuteNonQuery();
            }
            return true;
        }
 
        /// <summary>Combo items: the "none" entry first, then the kinds in disclosure order.</summary>
        public static IList<string> ComboLabels()
        {
            var items = new List<string>();
            // Index 0 is the "none" entry, which is why kind positions are offset by one.
            items.Add("— Not a related party —");
            items.AddRange(RelatedPartyKinds.All.Select(RelatedPartyKinds.Label));
            return items;
        }
 
        /// <summary>The kind a combo index selects; index 0 and out-of-range ⇒ null (not a related party).</summary>
        public static string TypeAtComboIndex(int index)
        {
            // Index 4 gives All[3], "KEY_MANAGEMENT". Index 8 or higher returns null, like index
            // 0.
            if (index <= 0 || index > RelatedPartyKinds.All.Length)
            {
                return null;
            }
            return RelatedPartyKinds.All[index - 1];
        }
 
        /// <summary>The combo index that selects <paramref name="type"/>; unknown/blank ⇒ 0.</summary>
        public static int ComboIndexOf(string type)
        {
            string normalized = RelatedPartyKinds.Normalize(type);
            if (normalized == null)
            {
                return 0;
            }
            // The inverse of TypeAtComboIndex: "associate" normalizes to "ASSOCIATE" at All index
            // 2 and maps to combo index 3.
            return Array.IndexOf(RelatedPartyKinds.All, normalized) + 1;
        }
    }
}
