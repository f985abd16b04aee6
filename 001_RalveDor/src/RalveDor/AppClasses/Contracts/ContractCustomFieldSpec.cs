using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// One field of a contract template's custom-field schema — a JSON array of
    /// <c>{key,label,type,options,required}</c> objects.
    /// </summary>
    public sealed class ContractCustomFieldSpec
    {
        /// <summary>Value kinds.</summary>
        public const string TypeText = "text";
        public const string TypeInt = "int";
        public const string TypeDecimal = "decimal";
        public const string TypeDate = "date";
        public const string TypeChoice = "choice";
        // The contract editor's names for the same types.
        public const string TypeList = TypeChoice;
        public const string TypeNumber = TypeInt;
        public const string TypeMoney = TypeDecimal;

        public string Key { get; set; }
        public string Label { get; set; }
        /// <summary>Normalised at write time (see <see cref="NormalizeType"/>).</summary>
        public string Type { get; set; } = Localization2.UiStrings.sQ();
        public List<string> Options { get; } = new List<string>();
        public bool Required { get; set; }

        /// <summary>Decodes the schema; empty input — or a malformed one, which is reported rather
        /// than thrown — yields no fields. Entries without a key are skipped.</summary>
        public static List<ContractCustomFieldSpec> ParseSchema(string json, out string problem)
        {
            problem = null;
            var list = new List<ContractCustomFieldSpec>();
            if (string.IsNullOrWhiteSpace(json)) return list;
            JArray arr;
            // JArray.Parse throws when the root is not an array, so a schema stored as an object
            // is reported as malformed.
            try { arr = JArray.Parse(json); }
            catch (Exception ex)
            {
                problem = ContractTemplateDefaults.LogParseProblem(Localization2.UiStrings.ETR(), ex, Localization2.UiStrings.JuE());
                return list;
            }
            foreach (JToken t in arr)
            {
                if (!(t is JObject o)) continue;
                var f = new ContractCustomFieldSpec
                {
                    Key = ContractTemplateDefaults.ReadString(o[Localization2.UiStrings.ayL()]),
                    Label = ContractTemplateDefaults.ReadString(o[Localization2.UiStrings.fWs()]),
                    Type = (ContractTemplateDefaults.ReadString(o[Localization2.UiStrings.clh()]) ?? Localization2.UiStrings.sQ()).Trim().ToLowerInvariant(),
                    Required = (ContractTemplateDefaults.ReadInt(o[Localization2.UiStrings.Jue()]) ?? 0) != 0
                };
                // The key is checked but not trimmed here; SerializeSchema trims it.
                if (string.IsNullOrWhiteSpace(f.Key)) continue;
                if (string.IsNullOrWhiteSpace(f.Label)) f.Label = f.Key;
                // Options are read for every type, though SerializeSchema writes them for choice
                // fields only. Blank options are dropped but not trimmed.
                if (o[Localization2.UiStrings.JuF()] is JArray opts)
                    foreach (JToken t2 in opts)
                    {
                        string v = ContractTemplateDefaults.ReadString(t2);
                        if (!string.IsNullOrWhiteSpace(v)) f.Options.Add(v);
                    }
                list.Add(f);
            }
            return list;
        }

        /// <summary>Decodes stored values JSON; empty input → empty map, malformed → empty map.</summary>
        public static Dictionary<string, string> ParseValues(string json)
        {
            var map = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(json)) return map;
            JObject o;
            // A malformed values document is dropped silently, without the logged Warning the
            // schema gets.
            try { o = JObject.Parse(json); }
            catch (Exception) { return map; }
            foreach (JProperty p in o.Properties())
                map[p.Name] = ContractTemplateDefaults.ReadString(p.Value) ?? string.Empty;
            return map;
        }

        /// <summary>Serialises the value map as a JSON object; entries with a blank key are skipped
        /// and null input yields an empty object.</summary>
        public static string SerializeValues(IDictionary<string, string> values)
        {
            var o = new JObject();
            if (values != null)
                foreach (KeyValuePair<string, string> kv in values)
                    if (!string.IsNullOrWhiteSpace(kv.Key)) o[kv.Key] = kv.Value ?? string.Empty;
            // Unlike SerializeSchema, an empty or null map gives "{}" rather than an empty string.
            return o.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>Only the known kinds survive; anything else collapses to text, so one
        /// hand-edited <c>type</c> cannot leave a field with no editor at all.</summary>
        public static string NormalizeType(string type)
        {
            string t = (type ?? string.Empty).Trim().ToLowerInvariant();
            // Any other kind, including a blank one, becomes the same default kind that Type
            // starts with.
            return t == Localization2.UiStrings.EUF() || t == Localization2.UiStrings.EUf() || t == Localization2.UiStrings.bvv() || t == Localization2.UiStrings.EtR()
                ? t : Localization2.UiStrings.sQ();
        }

        /// <summary>
        /// The single place a caption turns into a storage key that is unique (case-insensitively)
        /// among <paramref name="taken"/>.
        /// </summary>
        public static string MakeKey(string label, IEnumerable<string> taken)
        {
            // Taken keys are trimmed and compared case-insensitively, so "Amount" blocks "amount".
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (taken != null)
                foreach (string k in taken)
                    if (!string.IsNullOrWhiteSpace(k)) used.Add(k.Trim());

            // Letters and digits of ANY script are kept; the tatweel (U+0640), combining marks and
            // format characters are skipped; every other run becomes a single underscore. The key
            // is capped at 32 characters.
            var sb = new StringBuilder();
            bool sep = false;
            string text = (label ?? string.Empty).Trim();
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
                bool inkeepable = c == 0x0640 || cat == UnicodeCategory.NonSpacingMark
                    || cat == UnicodeCategory.Format;
                if (inkeepable) continue;
                if (char.IsLetterOrDigit(c))
                {
                    // An underscore is added only between kept characters, so leading and trailing
                    // separators vanish: "  Start date! " gives "Start_date".
                    if (sep && sb.Length > 0) sb.Append('_');
                    sb.Append(c);
                    sep = false;
                }
                else
                {
                    sep = true;
                }
                if (sb.Length >= 32) break;
            }
            // A label with nothing keepable falls back to a fixed base key.
            string basic = sb.Length == 0 ? Localization2.UiStrings.Juf() : sb.ToString();

            if (!used.Contains(basic)) return basic;
            // Numbered suffixes run from 2 to 999, and each candidate is checked
            // case-insensitively against the taken set.
            for (int n = 2; n < 1000; n++)
            {
                string k = basic + Localization2.UiStrings.pF() + n.ToString(CultureInfo.InvariantCulture);
                if (!used.Contains(k)) return k;
            }
            // Once those are exhausted, the suffix is six characters of a new Guid's text.
            return basic + Localization2.UiStrings.pF() + Guid.NewGuid().ToString(Localization2.UiStrings.Pv()).Substring(0, 6);
        }

        /// <summary>
        /// What the card and sheets show for this field.
        ///
        /// A label that differs from the key is shown as is. Otherwise a key containing Arabic
        /// letters is shown with underscores as spaces, and any other key gets a positional name.
        /// </summary>
        public string DisplayLabel(int index)
        {
            string label = (Label ?? string.Empty).Trim();
            string key = (Key ?? string.Empty).Trim();
            // A label equal to the key counts as no label. ParseSchema fills a blank label with
            // the key, so fields saved without a label land here.
            if (label.Length > 0 && !string.Equals(label, key, StringComparison.Ordinal)) return label;

            foreach (char c in key)
                if (c >= 0x0600 && c <= 0x06FF) return key.Replace('_', ' ');
            // index is zero-based: index 0 shows as position 1.
            return Localization2.UiStrings.EWm() + (index + 1).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Serialises the schema. Keys and labels are trimmed, a missing label falls back to the
        /// key, and options are written for choice fields only. Null or empty input → empty string.
        /// </summary>
        public static string SerializeSchema(IEnumerable<ContractCustomFieldSpec> fields)
        {
            var arr = new JArray();
            if (fields != null)
                foreach (ContractCustomFieldSpec f in fields)
                {
                    if (f == null || string.IsNullOrWhiteSpace(f.Key)) continue;
                    string t = NormalizeType(f.Type);
                    var o = new JObject
                    {
                        [Localization2.UiStrings.ayL()] = f.Key.Trim(),
                        [Localization2.UiStrings.fWs()] = string.IsNullOrWhiteSpace(f.Label) ? f.Key.Trim() : f.Label.Trim(),
                        [Localization2.UiStrings.clh()] = t
                    };
                    // Options are kept only on choice fields, trimmed and with blanks dropped.
                    if (t == Localization2.UiStrings.EtR() && f.Options.Count > 0)
                    {
                        var opts = new JArray();
                        foreach (string s in f.Options)
                            if (!string.IsNullOrWhiteSpace(s)) opts.Add(s.Trim());
                        o[Localization2.UiStrings.JuF()] = opts;
                    }
                    // Required is written only when set; when absent, it reads back as false.
                    if (f.Required) o[Localization2.UiStrings.Jue()] = true;
                    arr.Add(o);
                }
            return arr.Count == 0 ? string.Empty : arr.ToString(Newtonsoft.Json.Formatting.None);
        }
    }
}
