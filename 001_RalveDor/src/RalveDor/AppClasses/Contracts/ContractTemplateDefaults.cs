using System;
using System.Collections.Generic;
using System.Globalization;
using RalveDor.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RalveDor.AppClasses.Contracts
{
    /// <summary>
    /// The typed view of a contract template's <c>Defaults</c> JSON document.
    /// </summary>
    /// <remarks>
    /// Every knob is OPTIONAL on the wire. A malformed document must never make the caller fail:
    /// <see cref="Parse"/> reports the problem, logs it on <c>Warning</c>, and returns an empty
    /// document.
    /// </remarks>
    public sealed class ContractTemplateDefaults
    {
        // ---- the typed views the resolver consumes ----

        /// <summary>
        /// Stored as a plain int code. Empty/absent or an undefined code =&gt; null (no preference).
        /// </summary>
        public ContractRecognitionMode? RecognitionMode { get; set; }
        /// <summary>
        /// Like RecognitionMode, a stored code that is absent, unparsable or not a defined enum
        /// value reads as null.
        /// </summary>
        public ContractPricingMode? PricingMode { get; set; }

        /// <summary>
        /// Percent knobs are kept as read; nothing here limits them to a 0–100 range.
        /// </summary>
        public decimal? AdvancePercent { get; set; }
        public decimal? AdvanceRecoveryPercent { get; set; }
        public decimal? RetentionPercent { get; set; }

        /// <summary>Warranty length in months; absent = unspecified.</summary>
        public int? WarrantyMonths { get; set; }
        public ContractWarrantyStartTrigger? WarrantyStartTrigger { get; set; }

        public decimal? PenaltyPerDay { get; set; }
        public decimal? PenaltyCapPercent { get; set; }

        /// <summary>
        /// The template's milestone schedule as explicit data.
        /// </summary>
        public List<ContractMilestoneSpec> Milestones { get; } = new List<ContractMilestoneSpec>();

        /// <summary>The keys this type owns; <see cref="ToJson"/> rewrites them and keeps every
        /// other key of the existing document.</summary>
        private static readonly string[] ManagedKeys = new string[]
        {
            Localization2.UiStrings.JUw(), Localization2.UiStrings.Cid(), Localization2.UiStrings.cyF(), Localization2.UiStrings.cyf(),
            Localization2.UiStrings.BUF(), Localization2.UiStrings.cye(), Localization2.UiStrings.epk(), Localization2.UiStrings.JUX(),
            Localization2.UiStrings.JUx(), Localization2.UiStrings.JUY(), Localization2.UiStrings.JUy()
        };

        // ---- Defaults JSON <-> typed -----------------------------------------

        /// <summary>
        /// Decodes a <c>Defaults</c> document. Empty input yields an empty document, and malformed
        /// input yields an empty document plus a logged Warning.
        /// </summary>
        /// <remarks>
        /// Each key is read by a tolerant reader that yields null for a value of the wrong kind, so
        /// one mistyped key does not stop the remaining keys from reading.
        /// </remarks>
        public static ContractTemplateDefaults Parse(string json, out string problem)
        {
            problem = null;
            var d = new ContractTemplateDefaults();
            // Empty or whitespace input is not a problem: problem stays null and the document is
            // empty.
            if (string.IsNullOrWhiteSpace(json)) return d;

            JObject o;
            // JObject.Parse also throws when the root is valid JSON but not an object, such as an
            // array, so that case is reported as malformed too.
            try { o = JObject.Parse(json); }
            catch (Exception ex)
            {
                problem = LogParseProblem(Localization2.UiStrings.JUv(), ex, Localization2.UiStrings.JUW());
                return d;
            }

            d.RecognitionMode = EnumProp<ContractRecognitionMode>(o[Localization2.UiStrings.JUw()]);
            d.PricingMode = EnumProp<ContractPricingMode>(o[Localization2.UiStrings.Cid()]);
            d.AdvancePercent = ReadDecimal(o[Localization2.UiStrings.cyF()]);
            d.AdvanceRecoveryPercent = ReadDecimal(o[Localization2.UiStrings.cyf()]);
            // The short key is the canonical one; the long name stays readable for hand-edited rows.
            d.RetentionPercent = ReadDecimal(o[Localization2.UiStrings.BUF()]) ?? ReadDecimal(o[Localization2.UiStrings.cye()]);
            d.WarrantyMonths = ReadInt(o[Localization2.UiStrings.epk()]);
            d.WarrantyStartTrigger = EnumProp<ContractWarrantyStartTrigger>(o[Localization2.UiStrings.JUX()]);
            d.PenaltyPerDay = ReadDecimal(o[Localization2.UiStrings.JUx()]);
            d.PenaltyCapPercent = ReadDecimal(o[Localization2.UiStrings.JUY()]);

            // A milestones value that is not an array is ignored, and entries inside it that are
            // not objects are skipped.
            if (o[Localization2.UiStrings.JUy()] is JArray ms)
            {
                foreach (JToken item in ms)
                {
                    if (!(item is JObject mo)) continue;
                    var m = new ContractMilestoneSpec
                    {
                        Title = ReadString(mo[Localization2.UiStrings.Bzz()]) ?? ReadString(mo[Localization2.UiStrings.aLu()]) ?? string.Empty,
                        Percent = ReadDecimal(mo[Localization2.UiStrings.Ciu()]) ?? ReadDecimal(mo[Localization2.UiStrings.aXg()]),
                        Amount = ReadDecimal(mo[Localization2.UiStrings.bFP()]) ?? ReadDecimal(mo[Localization2.UiStrings.Yh()]),
                        DueAfterDays = ReadInt(mo[Localization2.UiStrings.JUZ()]) ?? ReadInt(mo[Localization2.UiStrings.JUz()]),
                        IsAdvance = (ReadInt(mo[Localization2.UiStrings.JuA()]) ?? ReadInt(mo[Localization2.UiStrings.ETn()]) ?? 0) != 0
                    };
                    // An absent, unparsable or undefined trigger code falls back to Activation, so
                    // every milestone has a trigger.
                    int trig = ReadInt(mo[Localization2.UiStrings.Jua()]) ?? ReadInt(mo[Localization2.UiStrings.JuB()]) ?? (int)ContractMilestoneTrigger.Activation;
                    m.TriggerType = Enum.IsDefined(typeof(ContractMilestoneTrigger), (byte)trig)
                        ? (ContractMilestoneTrigger)(byte)trig : ContractMilestoneTrigger.Activation;
                    d.Milestones.Add(m);
                }
            }
            return d;
        }

        /// <summary>
        /// Decodes a stored code back to its enum, or null when the key is absent or malformed.
        /// Codes are validated as DEFINED values rather than cast blindly.
        /// </summary>
        private static TEnum? EnumProp<TEnum>(JToken t) where TEnum : struct, Enum
        {
            int? code = ReadInt(t);
            // The range check must come before the byte cast, because an unchecked cast wraps: 300
            // would become 44.
            if (!code.HasValue || code.Value < byte.MinValue || code.Value > byte.MaxValue) return null;
            // Enum.IsDefined throws when the value's type differs from the enum's underlying type,
            // so the code is passed as a byte.
            if (!Enum.IsDefined(typeof(TEnum), (byte)code.Value)) return null;
            return (TEnum)Enum.ToObject(typeof(TEnum), (byte)code.Value);
        }

        // Tolerant value readers: a value hand-edited as a string ("25") reads the same as one
        // stored as a number, and an unparsable value reads as null.
        internal static int? ReadInt(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Integer) return (int)t;
            // Fractions round away from zero: 2.5 reads as 3 and -2.5 as -3.
            if (t.Type == JTokenType.Float) return (int)Math.Round((decimal)t, 0, MidpointRounding.AwayFromZero);
            // A document can mean "true/false" — accept it as 1/0 instead of discarding the value.
            if (t.Type == JTokenType.Boolean) return (bool)t ? 1 : 0;
            // Strings may carry surrounding whitespace and a leading sign but no fraction: "25"
            // reads as 25, while "2.5" reads as null.
            return int.TryParse(t.ToString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : (int?)null;
        }

        internal static decimal? ReadDecimal(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            if (t.Type == JTokenType.Integer || t.Type == JTokenType.Float) return (decimal)t;
            // NumberStyles.Number accepts a decimal point and thousands separators in the
            // invariant culture, so "1,250.5" reads as 1250.5; a boolean reads as null.
            return decimal.TryParse(t.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal v)
                ? v : (decimal?)null;
        }

        internal static string ReadString(JToken t)
        {
            if (t == null || t.Type == JTokenType.Null) return null;
            // Non-string values come back as their JSON text, so the number 5 reads as "5".
            return t.Type == JTokenType.String ? (string)t : t.ToString();
        }

        /// <summary>
        /// Serialises the managed keys back into <paramref name="preserveFrom"/> (the template's
        /// existing <c>Defaults</c> document), preserving every unknown key. A set knob is written;
        /// a cleared knob is REMOVED rather than stored as null. Returns an empty string when the
        /// resulting document has no keys.
        /// </summary>
        public string ToJson(string preserveFrom = null)
        {
            JObject o = null;
            // Parse only validates preserveFrom here and logs a Warning when it is malformed; a
            // malformed document is replaced by an empty object, so its unknown keys are not kept.
            if (!string.IsNullOrWhiteSpace(preserveFrom)
                && Parse(preserveFrom, out string parseProblem) != null && parseProblem == null)
                o = JObject.Parse(preserveFrom);
            if (o == null) o = new JObject();

            // Removing every managed key first is what drops cleared knobs. It also removes the
            // long retention key, which is never written back, so the short key is the only one
            // left.
            foreach (string k in ManagedKeys) o.Remove(k);

            // Enums are written as their numeric codes, the form EnumProp reads back.
            if (RecognitionMode.HasValue) o[Localization2.UiStrings.JUw()] = (int)(byte)RecognitionMode.Value;
            if (PricingMode.HasValue) o[Localization2.UiStrings.Cid()] = (int)(byte)PricingMode.Value;
            if (AdvancePercent.HasValue) o[Localization2.UiStrings.cyF()] = Num(AdvancePercent.Value);
            if (AdvanceRecoveryPercent.HasValue) o[Localization2.UiStrings.cyf()] = Num(AdvanceRecoveryPercent.Value);
            if (RetentionPercent.HasValue) o[Localization2.UiStrings.BUF()] = Num(RetentionPercent.Value);
            if (WarrantyMonths.HasValue) o[Localization2.UiStrings.epk()] = WarrantyMonths.Value;
            if (WarrantyStartTrigger.HasValue) o[Localization2.UiStrings.JUX()] = (int)(byte)WarrantyStartTrigger.Value;
            if (PenaltyPerDay.HasValue) o[Localization2.UiStrings.JUx()] = Num(PenaltyPerDay.Value);
            if (PenaltyCapPercent.HasValue) o[Localization2.UiStrings.JUY()] = Num(PenaltyCapPercent.Value);

            // With no milestones, the key stays removed rather than being written as an empty
            // array.
            if (Milestones.Count > 0)
            {
                var arr = new JArray();
                foreach (ContractMilestoneSpec m in Milestones)
                {
                    if (m == null) continue;
                    var mo = new JObject { [Localization2.UiStrings.Bzz()] = (m.Title ?? string.Empty).Trim() };
                    if (m.Percent.HasValue) mo[Localization2.UiStrings.Ciu()] = Num(m.Percent.Value);
                    if (m.Amount.HasValue) mo[Localization2.UiStrings.bFP()] = Num(m.Amount.Value);
                    // Zero days is omitted, so it reads back as null rather than 0.
                    if (m.DueAfterDays.HasValue && m.DueAfterDays.Value != 0) mo[Localization2.UiStrings.JUZ()] = m.DueAfterDays.Value;
                    // False is omitted; the reader treats a missing flag as 0.
                    if (m.IsAdvance) mo[Localization2.UiStrings.JuA()] = 1;
                    mo[Localization2.UiStrings.Jua()] = (int)(byte)m.TriggerType;
                    arr.Add(mo);
                }
                o[Localization2.UiStrings.JUy()] = arr;
            }
            // A document left with no keys becomes an empty string, not "{}".
            return o.Count == 0 ? string.Empty : o.ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// A decimal as a WHOLE number when it is whole. Values of 10^12 and up stay decimal, so
        /// the conversion to long can never overflow.
        /// </summary>
        private static JToken Num(decimal d) =>
            d == decimal.Truncate(d) && Math.Abs(d) < 1_000_000_000_000m ? (JToken)new JValue((long)d) : new JValue(d);

        /// <summary>
        /// The single reporting path for a malformed document: builds the message (with line and
        /// position when the reader reports them), logs it on <c>Warning</c>, and returns it.
        /// </summary>
        internal static string LogParseProblem(string jsonName, Exception ex, string technicalId)
        {
            string located = string.Empty;
            // Line and position are added only for reader errors that report a line; any other
            // exception gets the message without them.
            if (ex is JsonReaderException jre && jre.LineNumber > 0)
                located = Localization2.UiStrings.Jub() + jre.LineNumber.ToString(CultureInfo.InvariantCulture)
                    + Localization2.UiStrings.JuC() + jre.LinePosition.ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.EU();
            string problem = Localization2.UiStrings.Juc() + jsonName + Localization2.UiStrings.JuD() + located + Localization2.UiStrings.El();
            // The same text is logged and returned, so the caller can show exactly what was
            // logged.
            MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Validation, technicalId, null,
                Localization2.UiStrings.Jud(), problem, null, null, null, MelroliaErrorSeverity.Warning);
            return problem;
        }
    }
}
