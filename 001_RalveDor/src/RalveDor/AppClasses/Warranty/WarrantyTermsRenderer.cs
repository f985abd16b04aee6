/*
 * Turns a stored warranty terms body, plain or RTF, into plain text with its merge tokens filled.
 * RenderBlock runs two passes in a fixed order. RenderInvoiceLevel fills the invoice, company,
 * party and settings tokens and writes each device token back as itself. RenderDeviceLevel then
 * resolves those device tokens from one or several registrations and, for a fleet, rebuilds the
 * block's device table. Both passes first normalise tokens and drop any key that IsApplicableKey
 * rejects, and Sweep removes whatever is left. Dropped and leftover keys are reported through
 * LogUnknownKeys, which logs each surface and key set once per cache cycle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using DevExpress.XtraRichEdit;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Warranty
{
    /// <summary>
    /// Renders the warranty terms block of an invoice: invoice-level tokens are filled from
    /// the invoice and company values, device-level tokens from the registered devices, and
    /// a device table is collected when more than one device is covered.
    /// </summary>
    public static class WarrantyTermsRenderer
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string ProductDisplayAreaPlaceholder = nameof(ProductDisplayAreaPlaceholder);
        /// <summary>
        /// Reference in the terms body, printed verbatim when no device table is built.
        /// </summary>
        public const string DeviceTableReference = "(انظر جدول الأجهزة أدناه)";

        /// <summary>
        /// Shorter form of the device table reference, exposed to callers as a constant.
        /// </summary>
        public const string DeviceTableShortReference = "(حسب الجدول)";

        /// <summary>Heading above the table, owned by the document (not by the text).</summary>
        public const string DeviceTableCaption = "الأجهزة المشمولة بهذا الضمان:";

        /// <summary>
        /// The per-device keys; SetValue and FormatDeviceField switch on these exact strings, so a
        /// renamed key must change in every switch.
        /// </summary>
        private const string KeyCertificate = "Warranty.CertificateNo";
        private const string KeyItem = "Warranty.Item";
        private const string KeySerial = "Warranty.Serial";
        private const string KeyStart = "Warranty.Start";
        private const string KeyEnd = "Warranty.End";
        private const string KeyPartsEnd = "Warranty.PartsEnd";
        private const string KeyLaborEnd = "Warranty.LaborEnd";
        private const string KeyMonths = "Warranty.Months";
        /// <summary>
        /// KeyPolicy is in none of the key sets below, so the device pass never resolves it and
        /// SetValue ignores it.
        /// </summary>
        private const string KeyPolicy = "Warranty.Policy";

        /// <summary>
        /// The keys that are resolved per device.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> DeviceKeys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        {
            KeyCertificate, KeyItem, KeySerial, KeyStart, KeyEnd, KeyPartsEnd, KeyLaborEnd, KeyMonths
        };

        /// <summary>
        /// Keys that name one specific device; AggregateField returns null for them whenever more
        /// than one device is covered.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> IdentityKeys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        {
            KeyCertificate, KeyItem, KeySerial
        };

        /// <summary>
        /// Party keys the terms body may hold.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> PartyKeys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
        {
            ContractMergeFieldCatalog.PartyAgreement,
            ContractMergeFieldCatalog.PartyManager,
            ContractMergeFieldCatalog.PartyRepresentative
        };

        /// <summary>
        /// Shared with ContractTextService so both sides match tokens the same way; the code reads
        /// its named group "key".
        /// </summary>
        private static readonly Regex TokenPattern = ContractTextService.TokenPattern;
        /// <summary>
        /// Matches a token opening that never closes, running to the end of the text, as left by a
        /// cut-off body; without Multiline, $ anchors only at the end of the whole string.
        /// </summary>
        private static readonly Regex BrokenTokenPattern = new Regex(@"\{FIELD:[^{}]*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Used by CleanUp to collapse the double spaces left where a token was removed.
        /// </summary>
        private static readonly Regex SpaceRuns = new Regex(@"[ \t]{2,}", RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Used by CleanUp to pull Arabic and Latin punctuation and a closing parenthesis back onto
        /// the preceding word.
        /// </summary>
        private static readonly Regex SpaceBeforePunct = new Regex(@"[ \t]+([،؛؟:.,\)])", RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Guards Logged, since the renderer is static and may be called from several threads at
        /// once.
        /// </summary>
        private static readonly object LoggedLock = new object();
        /// <summary>
        /// Remembers which surface and key-set reports were already logged; it holds at most
        /// LoggedCap entries before being cleared.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> Logged = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        private const int LoggedCap = 500;

        /// <summary>
        /// Replaces <paramref name="block"/>.<see cref="WarrantyTermsBlock.Body"/> with the
        /// rendered plain text and refills its device table.
        /// </summary>
        /// <param name="block">The document's owned terms block.</param>
        /// <param name="values">The calling document's own values; <c>null</c> uses empty values.</param>
        /// <param name="devices">One fleet of registrations, or empty.</param>
        public static void RenderBlock(WarrantyTermsBlock block, WarrantyTermsInvoiceValues values, IList<WarrantyRegistrationRow> devices, string where)
        {
            // A null block is ignored silently rather than thrown on.
            if (block == null)
            {
                return;
            }

            // The RTF or plain body is reduced to plain text first, because both passes work only
            // on plain text.
            string plain = RenderInvoiceLevel(ToPlainText(block.Body, block.Format), values, where);
            // The table is cleared before the device pass, so a re-render replaces the old rows
            // instead of appending to them, and a single-device or device-less render leaves it
            // empty.
            block.Devices.Clear();
            block.Body = RenderDeviceLevel(plain, devices, block.Devices, where);
            // Body now holds plain text, so the format must change with it or a later ToPlainText
            // would try to read it as RTF.
            block.Format = ContractTextFormats.Plain;
        }

        /// <summary>
        /// Invoice-level tokens from the invoice values and current settings.
        /// <paramref name="plainBody"/> is plain text; the result is plain text.
        /// </summary>
        public static string RenderInvoiceLevel(string plainBody, WarrantyTermsInvoiceValues values, string where)
        {
            if (string.IsNullOrEmpty(plainBody))
            {
                return string.Empty;
            }

            var issues = new List<string>();
            // Issues collected here are inapplicable keys dropped during normalisation; they are
            // logged at once under this surface.
            string tokenized = ToTokenText(plainBody, issues);
            LogUnknownKeys(where, issues);

            // With no token left after normalisation there is nothing to merge, and the context
            // and settings lookups are skipped.
            if (tokenized.IndexOf(ContractTextService.TokenPrefix, StringComparison.Ordinal) < 0)
            {
                return tokenized;
            }

            ContractMergeContext context = BuildContext(values ?? new WarrantyTermsInvoiceValues());

            // Device-level tokens are kept literal here; the device pass resolves them.
            foreach (string key in DeviceKeys)
            {
                // Each device key is given its own token text as its value, so the merge writes it
                // back unchanged and RenderDeviceLevel can still find it.
                SetValue(context, key, ContractTextService.TokenPrefix + key + ContractTextService.TokenSuffix);
            }

            ContractTextRender rendered = ContractTextService.MergeText(tokenized, ContractTextFormats.Plain, context, true, null);
            if (rendered.Failed)
            {
                // On a failed merge the original input is returned, not the normalised text, so
                // dropped keys are still in it.
                return plainBody;
            }

            return rendered.Body ?? string.Empty;
        }

        /// <summary>
        /// Resolves the device-level tokens from <paramref name="devices"/>. Without any device
        /// the tokens are removed; with several devices each row is added to
        /// <paramref name="table"/>.
        /// </summary>
        public static string RenderDeviceLevel(string staged, IList<WarrantyRegistrationRow> devices, List<WarrantyTermsDevice> table, string where)
        {
            if (string.IsNullOrEmpty(staged))
            {
                return string.Empty;
            }

            var issues = new List<string>();
            string tokenized = ToTokenText(staged, issues);

            var present = new List<string>();
            // Distinct device keys are gathered in order of first appearance; other keys are left
            // to Sweep.
            foreach (string key in ContractMergeFieldCatalog.ExtractKeys(tokenized))
            {
                if (DeviceKeys.Contains(key) && !present.Contains(key))
                {
                    present.Add(key);
                }
            }

            if (present.Count > 0)
            {
                // Null rows are discarded, so a list holding only nulls counts as no devices.
                List<WarrantyRegistrationRow> fleet = (devices ?? new List<WarrantyRegistrationRow>()).Where(d => d != null).ToList();
                if (fleet.Count == 0)
                {
                    foreach (string key in present)
                    {
                        // With no devices, each device token present is reported as an issue and
                        // then removed from the text.
                        issues.Add(ContractTextService.TokenPrefix + key + ContractTextService.TokenSuffix);
                    }

                    tokenized = RemoveTokens(tokenized, present);
                }
                else
                {
                    bool dropped = false;
                    var context = new ContractMergeContext { BlankForEmpty = false };
                    foreach (string key in present)
                    {
                        // One device supplies its own values; for a fleet, AggregateField gives a
                        // value only when every device shows the same text. For example, three
                        // devices all covered for 12 months render Warranty.Months as 12, while
                        // Warranty.Serial gives null.
                        string value = fleet.Count == 1 ? FormatDeviceField(key, fleet[0]) : AggregateField(key, fleet);
                        if (value == null)
                        {
                            // A key with no single value becomes the missing marker, and dropped
                            // triggers TopUpLine after the merge.
                            value = ContractMergeFieldCatalog.MissingTokenMarker;
                            dropped = true;
                        }

                        SetValue(context, key, value);
                    }

                    var rendered = ContractTextService.MergeText(tokenized, ContractTextFormats.Plain, context, true, null);
                    // If the merge fails, the device tokens stay in place and the Sweep below
                    // removes them.
                    if (!rendered.Failed)
                    {
                        tokenized = rendered.Body ?? string.Empty;
                    }

                    if (dropped)
                    {
                        tokenized = TopUpLine(tokenized);
                    }

                    // Rows are added only for more than one device; a single device is fully
                    // described by the merged text.
                    if (fleet.Count > 1 && table != null)
                    {
                        foreach (WarrantyRegistrationRow device in fleet)
                        {
                            table.Add(BuildDevice(device));
                        }
                    }
                }
            }

            LogUnknownKeys(where, issues);
            // The final Sweep removes any token still present, such as those from a failed merge,
            // and logs them.
            return Sweep(tokenized, where);
        }

        /// <summary>
        /// Removes every remaining token, including an unterminated one at the end, reports
        /// them, then cleans the spacing at the seams.
        /// </summary>
        public static string Sweep(string text, string where)
        {
            // Text without a token prefix is returned as is; a null input becomes empty.
            if (string.IsNullOrEmpty(text) || text.IndexOf(ContractTextService.TokenPrefix, StringComparison.Ordinal) < 0)
            {
                return text ?? string.Empty;
            }

            var found = new List<string>();
            string swept = TokenPattern.Replace(text, m =>
            {
                // Each complete token is recorded in its normalised form so the report matches the
                // keys logged by ToTokenText.
                found.Add(ContractTextService.TokenPrefix + m.Groups["key"].Value.Trim() + ContractTextService.TokenSuffix);
                return string.Empty;
            });
            // Runs after the full-token pass, so only an opening left unclosed at the very end is
            // caught here.
            swept = BrokenTokenPattern.Replace(swept, m =>
            {
                found.Add(m.Value);
                return string.Empty;
            });

            if (found.Count == 0)
            {
                // A prefix that matched neither pattern leaves the text exactly as it came in,
                // with no spacing cleanup.
                return text;
            }

            LogUnknownKeys(where, found);
            return CleanUp(swept);
        }

        /// <summary>
        /// The stored value reduced to plain text; empty when an RTF value cannot be read.
        /// </summary>
        public static string ToPlainText(string body, string format)
        {
            // Null, empty and whitespace-only bodies all become empty before any format check.
            if (string.IsNullOrWhiteSpace(body))
            {
                return string.Empty;
            }

            // Any format that ContractTextFormats does not report as RTF is treated as plain text
            // already.
            if (!ContractTextFormats.IsRtf(format))
            {
                return body;
            }

            try
            {
                using (var document = new RichEditDocumentServer())
                {
                    document.RtfText = body;
                    string plain = document.Text ?? string.Empty;
                    // An RTF body holding only whitespace is returned as empty, like a blank plain
                    // body.
                    return plain.Trim().Length == 0 ? string.Empty : plain;
                }
            }
            catch (ArgumentException ex)
            {
                // Only these three exception types are caught; each is logged as a warning and
                // yields an empty body, so the block renders with no terms.
                Log(ex);
                return string.Empty;
            }
            catch (InvalidOperationException ex)
            {
                Log(ex);
                return string.Empty;
            }
            catch (IOException ex)
            {
                Log(ex);
                return string.Empty;
            }
        }

        /// <summary>
        /// Company name, address, phone, email and activity from the company table, with the
        /// application settings filling whatever is still empty. Failures are logged and
        /// leave the values as they are.
        /// </summary>
        public static void FillCompany(WarrantyTermsInvoiceValues values)
        {
            if (values == null)
            {
                return;
            }

            try
            {
                // Database values overwrite all five fields, including with empty strings, so
                // settings below can fill what the table left blank.
                CompanyInfo company = new CompanyInfo();
                company.Data_Get_Light();
                values.CompanyName = company.CompanyName ?? string.Empty;
                values.CompanyAddress = company.Address ?? string.Empty;
                values.CompanyPhone = company.Phone ?? string.Empty;
                values.CompanyEmail = company.Email ?? string.Empty;
                values.CompanyActivity = company.Activity ?? string.Empty;
            }
            catch (MySqlException ex)
            {
                // On a database failure the fields keep whatever the caller had set, and the
                // settings fallback still runs.
                LogDatabase(ex);
            }
            catch (InvalidOperationException ex)
            {
                LogDatabase(ex);
            }
            catch (InvalidCastException ex)
            {
                LogDatabase(ex);
            }

            // The settings fill only fields that are still blank. Email has no settings fallback,
            // so it stays as the table or the caller left it.
            global::App.AppSettings2 settings = global::App.AppSettings2.Default;
            if (settings == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(values.CompanyName)) values.CompanyName = settings.ComName ?? string.Empty;
            if (string.IsNullOrWhiteSpace(values.CompanyAddress)) values.CompanyAddress = settings.ComAddress ?? string.Empty;
            if (string.IsNullOrWhiteSpace(values.CompanyPhone)) values.CompanyPhone = settings.ComPhone ?? string.Empty;
            if (string.IsNullOrWhiteSpace(values.CompanyActivity)) values.CompanyActivity = settings.ComActivity ?? string.Empty;
        }

        /// <summary>
        /// Whether a token key may be merged inside a warranty terms body.
        /// </summary>
        public static bool IsApplicableKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            string k = key.Trim();
            // The date token is accepted before the catalog lookup, so it is merged even though
            // the checks below might not cover it.
            if (string.Equals(k, ContractTextService.DateToken, StringComparison.Ordinal))
            {
                return true;
            }

            // A key unknown to the catalog is rejected, even when it carries an allowed prefix.
            if (ContractMergeFieldCatalog.Find(k) == null)
            {
                return false;
            }

            // A generated block key is never merged inside the terms body.
            if (ContractMergeFieldCatalog.IsGeneratedBlock(k))
            {
                return false;
            }

            // Beyond the date token, only device keys, the three party keys and keys with the
            // custom, settings or function prefix may be merged; other catalog keys are dropped.
            return DeviceKeys.Contains(k)
                || string.Equals(k, ContractTextService.DateToken, StringComparison.Ordinal)
                || PartyKeys.Contains(k)
                || k.StartsWith(ContractMergeFieldCatalog.CustomPrefix, StringComparison.Ordinal)
                || k.StartsWith(ContractTextService.SettingsPrefix, StringComparison.Ordinal)
                || k.StartsWith(ContractTextService.FunctionPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Normalises every token to its trimmed form and removes the tokens that may not be
        /// merged here, collecting them in <paramref name="dropped"/>.
        /// </summary>
        private static string ToTokenText(string plainBody, List<string> dropped)
        {
            if (string.IsNullOrEmpty(plainBody) || plainBody.IndexOf(ContractTextService.TokenPrefix, StringComparison.Ordinal) < 0)
            {
                return plainBody ?? string.Empty;
            }

            bool removed = false;
            // A token with spaces around its key is rewritten with the trimmed key, so later
            // exact-string matches such as RemoveTokens find it.
            string swept = TokenPattern.Replace(plainBody, m =>
            {
                string key = m.Groups["key"].Value.Trim();
                if (IsApplicableKey(key))
                {
                    return ContractTextService.TokenPrefix + key + ContractTextService.TokenSuffix;
                }

                // Each rejected token is recorded in its trimmed form and removed from the text.
                dropped.Add(ContractTextService.TokenPrefix + key + ContractTextService.TokenSuffix);
                removed = true;
                return string.Empty;
            });

            // Spacing is cleaned only when something was removed, leaving an otherwise intact body
            // byte for byte as written.
            return removed ? CleanUp(swept) : swept;
        }

        private static string RemoveTokens(string text, IEnumerable<string> keys)
        {
            string swept = text;
            foreach (string key in keys)
            {
                // Exact-text replacement relies on ToTokenText having already normalised every
                // token.
                swept = swept.Replace(ContractTextService.TokenPrefix + key + ContractTextService.TokenSuffix, string.Empty);
            }

            return CleanUp(swept);
        }

        private static string CleanUp(string text)
        {
            // Runs of two or more spaces or tabs become one space; newlines are left alone. For
            // example, "Item  ." becomes "Item ." and then "Item.".
            string spaced = SpaceRuns.Replace(text ?? string.Empty, " ");
            return SpaceBeforePunct.Replace(spaced, "$1");
        }

        private static string TopUpLine(string plain)
        {
            // Splitting on '\n' leaves any '\r' at the end of its line, and the Join below
            // restores the original line breaks.
            string[] lines = (plain ?? string.Empty).Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                int first = line.IndexOf(ContractMergeFieldCatalog.MissingTokenMarker, StringComparison.Ordinal);
                if (first < 0)
                {
                    continue;
                }

                // The first marker on a line stays; later ones are replaced.
                int end = first + ContractMergeFieldCatalog.MissingTokenMarker.Length;
                // The line keeps everything up to and including its first marker; every later
                // marker on that line becomes the plain missing token instead.
                lines[i] = line.Substring(0, end) + line.Substring(end).Replace(ContractMergeFieldCatalog.MissingTokenMarker, ContractTextService.MissingToken);
            }

            return string.Join("\n", lines);
        }

        private static ContractMergeContext BuildContext(WarrantyTermsInvoiceValues values)
        {
            // BlankForEmpty is false here and in the device pass. Customer values fill both the
            // party fields and the customer fields, and city and representative come from the
            // application settings.
            return new ContractMergeContext
            {
                BlankForEmpty = false,
                CompanyName = values.CompanyName,
                CompanyAddress = values.CompanyAddress,
                CompanyPhone = values.CompanyPhone,
                CompanyEmail = values.CompanyEmail,
                CompanyActivity = values.CompanyActivity,
                City = ContractService.DefaultCity(),
                OurRepresentative = MelroliaSettingsService.GetString(ContractMergeFieldCatalog.SettingsRepresentative, string.Empty),
                OurRepresentativeTitle = MelroliaSettingsService.GetString(ContractMergeFieldCatalog.SettingsRepresentativeTitle, string.Empty),
                PartyName = values.CustomerName,
                PartyPhone = values.CustomerPhone,
                PartyAddress = values.CustomerAddress,
                CustomerName = values.CustomerName,
                CustomerPhone = values.CustomerPhone,
                InvoiceNo = values.InvoiceNo,
                InvoiceDate = values.InvoiceDate.HasValue ? MelroliaFormats.FormatDate(values.InvoiceDate.Value) : string.Empty,
                WarrantyPolicy = values.PolicyName
            };
        }

        /// <summary>
        /// Only the eight device keys are stored, and any other key is ignored; the invoice pass
        /// calls this to write token text back, and the device pass calls it to write real values.
        /// </summary>
        private static void SetValue(ContractMergeContext context, string key, string value)
        {
            switch (key)
            {
                case KeyCertificate: context.WarrantyCertificateNo = value; break;
                case KeyItem: context.WarrantyItem = value; break;
                case KeySerial: context.WarrantySerial = value; break;
                case KeyStart: context.WarrantyStart = value; break;
                case KeyEnd: context.WarrantyEnd = value; break;
                case KeyPartsEnd: context.WarrantyPartsEnd = value; break;
                case KeyLaborEnd: context.WarrantyLaborEnd = value; break;
                case KeyMonths: context.WarrantyMonths = value; break;
                default: break;
            }
        }

        /// <summary>
        /// The value shared by every device of the fleet, or <c>null</c> when the devices
        /// differ or the key identifies a single device.
        /// </summary>
        private static string AggregateField(string key, List<WarrantyRegistrationRow> fleet)
        {
            // Certificate, item and serial differ per device by nature, so they are never merged
            // across a fleet.
            if (IdentityKeys.Contains(key))
            {
                return null;
            }

            string first = FormatDeviceField(key, fleet[0]);
            for (int i = 1; i < fleet.Count; i++)
            {
                // Devices are compared by formatted text, so two rows that produce the same date
                // text count as equal.
                if (!string.Equals(first, FormatDeviceField(key, fleet[i]), StringComparison.Ordinal))
                {
                    return null;
                }
            }

            return first;
        }

        private static string FormatDeviceField(string key, WarrantyRegistrationRow row)
        {
            switch (key)
            {
                case KeyCertificate: return Trim(row.CertificateNo, ContractTextService.MissingToken);
                case KeyItem: return Trim(row.ItemName, ContractTextService.MissingToken);
                // A blank serial shows the catalog's not-assigned text instead of the general
                // missing token.
                case KeySerial: return Trim(row.SerialNo, ContractMergeFieldCatalog.SerialNotAssigned);
                case KeyStart: return row.StartDate.HasValue ? MelroliaFormats.FormatDate(row.StartDate.Value) : ContractTextService.MissingToken;
                case KeyEnd: return Boundary(row.EndDate, row.StartDate, row.Months);
                case KeyPartsEnd:
                    // Without a positive parts period, the parts end falls back to the overall
                    // warranty end and period.
                    if (!row.PartsMonths.HasValue || row.PartsMonths.Value <= 0)
                    {
                        return Boundary(row.EndDate, row.StartDate, row.Months);
                    }

                    return Boundary(row.PartsEndDate, row.StartDate, row.PartsMonths.Value);
                case KeyLaborEnd:
                    // The labour end uses the same fallback to the overall end when no positive
                    // labour period is set.
                    if (!row.LaborMonths.HasValue || row.LaborMonths.Value <= 0)
                    {
                        return Boundary(row.EndDate, row.StartDate, row.Months);
                    }

                    return Boundary(row.LaborEndDate, row.StartDate, row.LaborMonths.Value);
                // Months are written as an invariant integer even when zero or negative.
                case KeyMonths: return row.Months.ToString(CultureInfo.InvariantCulture);
                default: return string.Empty;
            }
        }

        private static string Boundary(DateTime? date, DateTime? start, int months)
        {
            // A stored end date always wins over any months value.
            if (date.HasValue)
            {
                return MelroliaFormats.FormatDate(date.Value);
            }

            // Without a start date the boundary is stated as a duration.
            if (!start.HasValue && months > 0)
            {
                return "لمدة " + WarrantyLength(months);
            }

            return ContractTextService.MissingToken;
        }

        private static string WarrantyLength(int months)
        {
            // Arabic number agreement: 1 and 2 have their own words, 3 to 10 use the plural form
            // after the digits, and any other count uses the singular accusative form.
            if (months == 1)
            {
                return "شهر";
            }

            if (months == 2)
            {
                return "شهرين";
            }

            string n = months.ToString(CultureInfo.InvariantCulture);
            if (months >= 3 && months <= 10)
            {
                return n + " أشهر";
            }

            return n + " شهرًا";
        }

        private static WarrantyTermsDevice BuildDevice(WarrantyRegistrationRow row)
        {
            return new WarrantyTermsDevice
            {
                ItemName = Trim(row.ItemName, ContractTextService.MissingToken),
                SerialText = string.IsNullOrWhiteSpace(row.SerialNo) ? ContractMergeFieldCatalog.SerialNotAssigned + row.Quantity.ToString("0.##", CultureInfo.InvariantCulture) : row.SerialNo.Trim(),
                StartText = !row.StartDate.HasValue ? ContractTextService.MissingToken : MelroliaFormats.FormatDate(row.StartDate.Value),
                EndText = !row.EndDate.HasValue ? ContractTextService.MissingToken : MelroliaFormats.FormatDate(row.EndDate.Value)
            };
        }

        private static string Trim(string value, string fallback)
        {
            // Whitespace-only values count as missing and take the fallback; other values are
            // trimmed.
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static void LogUnknownKeys(string where, List<string> keys)
        {
            if (keys == null || keys.Count == 0)
            {
                return;
            }

            // Duplicates are removed while first-seen order is kept, so the same key set always
            // produces the same joined text and the same cache entry.
            var distinct = keys.Distinct(StringComparer.Ordinal).ToList();
            string joined = string.Join(", ", distinct);
            string surface = string.IsNullOrWhiteSpace(where) ? "warranty-terms" : where.Trim();

            // Each surface and key set is reported once, until the cache is full.
            lock (LoggedLock)
            {
                if (Logged.Count >= LoggedCap)
                {
                    // At the cap the whole cache is emptied, so reports already logged may be
                    // logged again afterwards.
                    Logged.Clear();
                }

                // The DEL character separates surface from keys so the pair forms one cache entry;
                // only the check sits inside the lock, and the logging runs outside it.
                if (!Logged.Add(surface + "\u007f" + joined))
                {
                    return;
                }
            }

            try
            {
                MelroliaErrorHandling.LogWarning("مفتاح مدمج غير معروف في بند وثيقة الضمان: " + joined + " (" + surface, MelroliaErrorCategory.Printing, "WarrantyTermsRenderer.Merge", null, "بنود الضمان", "تعذر إكمال ملء بند وثيقة الضمان بالبيانات، وجوزت مفاتيح داخل 'بنود الضمان' لا يعرفها النظام بهذه الصورة: " + joined + ".", "تحقق من صحة أسماء المفاتيح. في الجدول الرقمي تبقى المفاتيح الخاصة به كما هي.", null, null);
            }
            catch (Exception ex)
            {
                // Telemetry must never turn a print into a failure.
                Trace.WriteLine("[WARRANTY-TERMS-MERGE] Unknown key report not logged: " + ex.Message);
            }
        }

        private static void Log(Exception exception)
        {
            // Reported as a warning under the printing category; the caller then renders an empty
            // body.
            MelroliaErrorHandling.TryLogException(exception, MelroliaErrorCategory.Printing, "WarrantyTermsRenderer.ToPlainText", null, "بنود الضمان", "تعذر استخراج نص بند الضمان من قيمته المحفوظة؛ تُعرض القيمة كما هي.", null, null, null, MelroliaErrorSeverity.Warning);
        }

        private static void LogDatabase(Exception exception)
        {
            // Reported under the database category; FillCompany then continues with the settings
            // fallback.
            MelroliaErrorHandling.TryLogException(exception, MelroliaErrorCategory.Database, "WarrantyTermsRenderer.FillCompany", null, "بنود الضمان", "تعذر قراءة بيانات الشركة لملء بند وثيقة الضمان.", null, null, null, MelroliaErrorSeverity.Warning);
        }
    }
}
