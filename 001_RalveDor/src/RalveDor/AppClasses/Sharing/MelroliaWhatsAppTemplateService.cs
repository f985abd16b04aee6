/*
 * Holds a catalogue of WhatsApp message templates, stores each template's edited body and Meta
 * template name in the settings store, and fills placeholders from caller values plus company
 * details read from the database. A key resolves to a definition, either the stored body or the
 * default is chosen, BuildVariableDictionary merges caller values with the company name, phone and
 * currency, and ExpandVariables or ExtractOrderedMetaParameters turns the result into free text or
 * an ordered parameter list. Company details are cached in static fields, keyed by the database
 * epoch and a five-minute age. The file also declares the data shapes for overdue-debtor reminders
 * and for the summary of a reminder run, and the global using lets other code name the service by
 * an alias.
 */
global using DaqiqWhatsAppTemplateService = RalveDor.AppClasses.Sharing.MelroliaWhatsAppTemplateService;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.Sharing
{
    public static class MelroliaWhatsAppTemplateService
    {
        /// <summary>
        /// Each key string is also the suffix of its settings keys ("whatsapp_tpl_body_" or
        /// "whatsapp_tpl_meta_" plus the key), so changing a value makes the service read a
        /// different setting and lose whatever was saved under the old one.
        /// </summary>
        public const string KeySaleInvoice = "SaleInvoice";
        public const string KeyQuotation = "Quotation";
        public const string KeyPurchaseOrReturn = "PurchaseOrReturn";
        public const string KeyReceiptVoucher = "ReceiptVoucher";
        public const string KeyPaymentVoucher = "PaymentVoucher";
        public const string KeyInvoiceSettlement = "InvoiceSettlement";
        public const string KeyAccountStatement = "AccountStatement";
        public const string KeyBalanceMatch = "BalanceMatch";
        public const string KeyOverdueDebtor = "OverdueDebtor";
        public const string KeyInstallmentDue = "InstallmentDue";
        public const string KeySalarySlip = "SalarySlip";
        public const string KeyPromoOffer = "PromoOffer";

        /// <summary>Tokens the overdue reminder fills: the account, customer and amount tokens are the
        /// templates' own placeholders; the unpaid days and last payment have none, so each is its own name.</summary>
        public const string TokenAccountName = "{{اسم_الحساب}}";
        public const string TokenCustomerName = "{{اسم_الزبون}}";
        public const string TokenBalanceBC = "{{القيمة}}";
        /// <summary>
        /// nameof yields the bare identifier text, and BuildVariableDictionary wraps any key that
        /// does not start with "{{" in braces, so a caller's value under this key is matched
        /// against a placeholder written as the identifier inside double braces.
        /// </summary>
        public const string TokenUnpaidDays = nameof(TokenUnpaidDays);
        public const string TokenLastPaymentDate = nameof(TokenLastPaymentDate);
        // Names the party review and the settlement voucher give the templates and placeholders above;
        // the remaining-amount value has no placeholder in the shipped templates and names itself.
        public const string BalanceTemplate = KeyBalanceMatch;
        public const string StatementTemplate = KeyAccountStatement;
        public const string ValAccountName = "{{اسم_الحساب}}";
        public const string ValAmount = "{{القيمة}}";
        public const string ValMainCurrency = "{{العملة}}";
        public const string ValDate = "{{تاريخ_السند}}";
        public const string ValDocumentNumber = "{{رقم_السند}}";
        /// <summary>
        /// Like TokenUnpaidDays, this key is braced by BuildVariableDictionary before lookup, so it
        /// fills only a body that spells the identifier inside double braces.
        /// </summary>
        public const string ValVoucherRemainAmt = nameof(ValVoucherRemainAmt);

        /// <summary>
        /// In each entry, DefaultBody is used when nothing usable is stored, and
        /// MetaOrderedPlaceholders sets the order of the list ExtractOrderedMetaParameters returns.
        /// Each entry's Meta list holds only names that also appear in its Placeholders list.
        /// </summary>
        private static readonly List<TemplateDefinition> Definitions = new List<TemplateDefinition>
        {
            new TemplateDefinition
            {
                // This entry is first in the list, so GetDefinition returns it for any key it does
                // not recognise, including null.
                Key = KeySaleInvoice,
                Title = "فاتورة بيع",
                Category = "الفواتير",
                DefaultBody = "مرحبا {{اسم_الحساب}}،\nفاتورة بيع رقم {{رقم_الفاتورة}} بتاريخ {{تاريخ_الفاتورة}} على قيمة {{القيمة}} {{العملة}}.\nالرجاء سداد المبلغ خلال الأجل المتفق عليه و ارسال اشعار دفع بهذا الخصوص\nفي حال وجود أي ملاحظة يسعدنا مراسلتنا على هذا الرقم.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{اسم_الزبون}}", "{{تاريخ_الفاتورة}}", "{{رقم_الفاتورة}}", "{{القيمة}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{اسم_الزبون}}", "{{تاريخ_الفاتورة}}", "{{رقم_الفاتورة}}", "{{القيمة}}" }
            },
            new TemplateDefinition
            {
                Key = KeyQuotation,
                Title = "عرض سعر",
                Category = "الفواتير",
                DefaultBody = "مرحبا {{اسم_الحساب}}،\nعرض السعر رقم {{رقم_الفاتورة}} بتاريخ {{تاريخ_الفاتورة}} بقيمة {{القيمة}} {{العملة}}.\nالرجاء سداد المبلغ خلال الأجل المتفق عليه و ارسال اشعار دفع بهذا الخصوص\nفي حال وجود أي ملاحظة يسعدنا مراسلتنا على هذا الرقم.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_الفاتورة}}", "{{رقم_الفاتورة}}", "{{القيمة}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_الفاتورة}}", "{{رقم_الفاتورة}}", "{{القيمة}}" }
            },
            new TemplateDefinition
            {
                Key = KeyPurchaseOrReturn,
                Title = "فاتورة شراء / مرتجع",
                Category = "الفواتير",
                DefaultBody = "مرحبا {{اسم_الحساب}}،\nفاتورة {{نوع_الفاتورة}} رقم {{رقم_الفاتورة}} بتاريخ {{تاريخ_الفاتورة}} بقيمة {{القيمة}} {{العملة}}.\nالرجاء سداد المبلغ خلال الأجل المتفق عليه و ارسال اشعار دفع بهذا الخصوص\nفي حال وجود أي ملاحظة يسعدنا مراسلتنا على هذا الرقم.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{نوع_الفاتورة}}", "{{تاريخ_الفاتورة}}", "{{رقم_الفاتورة}}", "{{القيمة}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{نوع_الفاتورة}}", "{{تاريخ_الفاتورة}}", "{{رقم_الفاتورة}}" }
            },
            new TemplateDefinition
            {
                Key = KeyReceiptVoucher,
                Title = "سند قبض",
                Category = "السندات المالية",
                DefaultBody = "مرحبا {{اسم_الحساب}}،\nتم تسجيل سند قبض رقم {{رقم_السند}} في {{تاريخ_السند}} بقيمة {{القيمة}} {{العملة}}.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_السند}}", "{{رقم_السند}}", "{{القيمة}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_السند}}", "{{رقم_السند}}", "{{القيمة}}" }
            },
            new TemplateDefinition
            {
                Key = KeyPaymentVoucher,
                Title = "سند صرف",
                Category = "السندات المالية",
                DefaultBody = "مرحبا {{اسم_الحساب}}،\nتم تسجيل سند صرف رقم {{رقم_السند}} في {{تاريخ_السند}} بقيمة {{القيمة}} {{العملة}}.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_السند}}", "{{رقم_السند}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_السند}}", "{{رقم_السند}}" }
            },
            new TemplateDefinition
            {
                Key = KeyInvoiceSettlement,
                Title = "تسوية فاتورة بسندات",
                Category = "السندات المالية",
                DefaultBody = "مرحبا {{اسم_الحساب}}،\nتم تسوية فاتورة رقم {{رقم_الفاتورة}} بتاريخ {{تاريخ_الفاتورة}} بقيمة {{القيمة}} {{العملة}} من خلال {{رقم_السند}} في {{تاريخ_السند}}.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_الفاتورة}}", "{{رقم_الفاتورة}}", "{{القيمة}}", "{{تاريخ_السند}}", "{{رقم_السند}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_الفاتورة}}", "{{رقم_الفاتورة}}", "{{القيمة}}", "{{تاريخ_السند}}" }
            },
            new TemplateDefinition
            {
                Key = KeyAccountStatement,
                Title = "كشف حساب",
                Category = "الحوالات",
                DefaultBody = "مرحبا {{اسم_الحساب}}،\nتفاصيل الحساب من تاريخ: {{من_تاريخ}} إلى تاريخ: {{الى_تاريخ}}.\nالرصيد الحالي: {{القيمة}} {{العملة}}.\nالحالة: {{وصف_الحالة}}.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{من_تاريخ}}", "{{الى_تاريخ}}", "{{القيمة}}", "{{وصف_الحالة}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{من_تاريخ}}", "{{الى_تاريخ}}", "{{القيمة}}" }
            },
            new TemplateDefinition
            {
                Key = KeyBalanceMatch,
                Title = "مطابقة الأرصدة",
                Category = "الحوالات",
                DefaultBody = "مرحبا {{اسم_الحساب}}،\nمطابقة رصيد بتاريخ {{التاريخ}}.\nمبلغ مستحق له: {{مدين}} {{العملة}}\nمبلغ مستحق عليه: {{دائن}} {{العملة}}.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{التاريخ}}", "{{مدين}}", "{{دائن}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{التاريخ}}", "{{مدين}}", "{{دائن}}" }
            },
            new TemplateDefinition
            {
                Key = KeyInstallmentDue,
                Title = "تذكير قسط مستحق",
                Category = "التقسيط",
                DefaultBody = "مرحبا {{اسم_الحساب}}،\nلديك دفعة مستحقة في {{تاريخ_الاستحقاق}} بمبلغ {{القيمة}} {{العملة}}.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_الاستحقاق}}", "{{امتياز}}", "{{القيمة}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{تاريخ_الاستحقاق}}", "{{امتياز}}" }
            },
            new TemplateDefinition
            {
                Key = KeyOverdueDebtor,
                Title = "تذكير مديونية متأخرة",
                Category = "التقسيط",
                DefaultBody = "مرحبا {{اسم_الزبون}}،\nنذكركم بأن آخر سند رقم {{رقم_السند}} بتاريخ {{تاريخ_السند}}، والمبلغ المستحق {{القيمة}} {{العملة}} بتاريخ {{تاريخ_الاستحقاق}}.\nالحالة: {{وصف_الحالة}}.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الزبون}}", "{{رقم_السند}}", "{{تاريخ_السند}}", "{{القيمة}}", "{{تاريخ_الاستحقاق}}", "{{وصف_الحالة}}", "{{اسم_الشركة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الزبون}}", "{{رقم_السند}}", "{{تاريخ_السند}}", "{{القيمة}}", "{{تاريخ_الاستحقاق}}", "{{وصف_الحالة}}" }
            },
            new TemplateDefinition
            {
                Key = KeySalarySlip,
                Title = "كشف راتب",
                Category = "الموارد البشرية",
                DefaultBody = "مرحبا {{اسم_الموظف}}،\nكشف راتب شهر {{اسم_دورة_الراتب}}\nتاريخ التحويل: {{تاريخ_التحويل}}\nصافي الراتب {{القيمة}} {{العملة}}.\n{{اسم_الشركة}}",
                Placeholders = new[] { "{{اسم_الموظف}}", "{{اسم_دورة_الراتب}}", "{{تاريخ_التحويل}}", "{{القيمة}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}", "{{العملة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الموظف}}", "{{اسم_دورة_الراتب}}", "{{تاريخ_التحويل}}", "{{القيمة}}" }
            },
            new TemplateDefinition
            {
                Key = KeyPromoOffer,
                Title = "عرض ترويجي عام",
                Category = "التسويق",
                DefaultBody = "أهلاً {{اسم_الحساب}}،\nلدينا عرض خاص من {{اسم_الشركة}}.\nنرحب برسالتك وسيتم الرد عليك في أقرب وقت.",
                Placeholders = new[] { "{{اسم_الحساب}}", "{{اسم_الزبون}}", "{{اسم_الشركة}}", "{{هاتف_الشركة}}" },
                MetaOrderedPlaceholders = new[] { "{{اسم_الحساب}}", "{{اسم_الزبون}}", "{{اسم_الشركة}}" }
            }
        };

        /// <summary>
        /// Returns the static list itself typed as read-only, and its entries are the same
        /// TemplateDefinition objects the other methods read.
        /// </summary>
        public static IReadOnlyList<TemplateDefinition> GetAllDefinitions()
        {
            return Definitions;
        }

        public static TemplateDefinition GetDefinition(string key)
        {
            // Matching ignores case, so "saleinvoice" finds the sale invoice entry. A null, blank
            // or unknown key falls back to the first entry instead of returning null, so callers
            // never get null but may silently get the sale invoice template.
            return Definitions.FirstOrDefault(f => string.Equals(f.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Definitions[0];
        }

        public static string GetBodySettingKey(string templateKey)
        {
            // The overdue-debtor body is kept under its own fixed setting name rather than the
            // pattern the other templates use, so edits to that template share that setting.
            if (string.Equals(templateKey, KeyOverdueDebtor, StringComparison.OrdinalIgnoreCase))
            {
                return "whatsapp_outbound_template";
            }
            return "whatsapp_tpl_body_" + templateKey;
        }

        public static string GetMetaNameSettingKey(string templateKey)
        {
            return "whatsapp_tpl_meta_" + templateKey;
        }

        public static string GetTemplateBody(string templateKey)
        {
            var definition = GetDefinition(templateKey);
            try
            {
                // The setting key is built from definition.Key rather than the caller's text, so a
                // key passed in different case still reaches the canonical setting.
                var stored = MelroliaSettingsService.GetString(GetBodySettingKey(definition.Key), definition.DefaultBody);
                // A stored value that is empty or only whitespace counts as unset, and the
                // built-in default is returned in its place.
                return string.IsNullOrWhiteSpace(stored) ? definition.DefaultBody : stored;
            }
            catch
            {
                // Any exception from the settings store is swallowed and the default body is
                // returned, so rendering still works when settings cannot be read.
                return definition.DefaultBody;
            }
        }

        public static string GetMetaTemplateName(string templateKey)
        {
            var definition = GetDefinition(templateKey);
            try
            {
                var stored = MelroliaSettingsService.GetString(GetMetaNameSettingKey(definition.Key), string.Empty);
                // An empty result means no Meta template name is configured; a stored name is
                // trimmed so stray spaces typed in the editor do not end up in the name.
                return string.IsNullOrWhiteSpace(stored) ? string.Empty : stored.Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        public static string GetMetaTemplateLanguage()
        {
            try
            {
                var stored = MelroliaSettingsService.GetString("whatsapp_meta_template_lang", "ar");
                // The language code falls back to "ar" both when the setting is blank and, below,
                // when reading it throws.
                return string.IsNullOrWhiteSpace(stored) ? "ar" : stored.Trim();
            }
            catch
            {
                return "ar";
            }
        }

        public static void SaveTemplate(string templateKey, string bodyText, string metaTemplateName, int userId)
        {
            var definition = GetDefinition(templateKey);
            // A blank draft is saved as the default body, so saving an emptied editor restores the
            // original text rather than storing nothing.
            var resolved = string.IsNullOrWhiteSpace(bodyText) ? definition.DefaultBody : bodyText.Trim();
            // Null becomes an empty string, so clearing the field stores an empty name, which
            // GetMetaTemplateName reads back as "not configured".
            var resolvedMeta = (metaTemplateName ?? string.Empty).Trim();
            const string descTag = "رسائل واتساب / تحرير ";
            // Body and Meta name are written as two separate settings, each tagged with the same
            // description built from the template's title. The calls are not transactional, so if
            // the second throws, the body is already saved.
            MelroliaSettingsService.Set(GetBodySettingKey(definition.Key), resolved, userId, descTag + definition.Title);
            MelroliaSettingsService.Set(GetMetaNameSettingKey(definition.Key), resolvedMeta, userId, descTag + definition.Title);
        }

        public static void ResetTemplateToDefault(string templateKey, int userId)
        {
            var definition = GetDefinition(templateKey);
            // Goes through SaveTemplate with the default body and an empty Meta name, so a reset
            // also clears any configured Meta template name.
            SaveTemplate(definition.Key, definition.DefaultBody, string.Empty, userId);
        }

        public static string Render(string templateKey, IDictionary<string, string> variables, string customTemplateOverride = null)
        {
            // A non-blank override, such as an unsaved draft from the editor, wins over the stored
            // or default body. Whitespace-only overrides are ignored.
            var template = !string.IsNullOrWhiteSpace(customTemplateOverride)
                ? customTemplateOverride
                : GetTemplateBody(templateKey);
            return ExpandVariables(template, variables);
        }

        /// <summary>
        /// معلمات قالب Meta بالترتيب.
        /// </summary>
        public static List<string> ExtractOrderedMetaParameters(
            string templateKey,
            IDictionary<string, string> variables)
        {
            // An unknown key falls back to the first definition here too, so its placeholder order
            // is used.
            var definition = GetDefinition(templateKey);
            var dict = BuildVariableDictionary(variables);
            var list = new List<string>();
            if (definition.MetaOrderedPlaceholders == null)
            {
                return list;
            }
            // The list always has one entry per name in MetaOrderedPlaceholders, in that order.
            // For the payment voucher that is three values: account name, voucher date, voucher
            // number.
            foreach (var placeholder in definition.MetaOrderedPlaceholders)
            {
                string value;
                // A missing or blank value becomes the UI's empty marker rather than an empty
                // string, so each position still carries text.
                if (!dict.TryGetValue(placeholder, out value) || string.IsNullOrWhiteSpace(value))
                {
                    value = Localization2.UiStrings.EmptyMarker();
                }
                list.Add(value);
            }
            return list;
        }

        public static string ExpandVariables(string template, IDictionary<string, string> variables)
        {
            // Null or empty templates give an empty string before any company lookup is made.
            if (string.IsNullOrEmpty(template))
            {
                return string.Empty;
            }
            var dict = BuildVariableDictionary(variables);
            var result = template;
            // Each key is replaced with plain string.Replace, which compares exactly, even though
            // the dictionary itself ignores case. Placeholders with no entry stay in the text as
            // written, and a null value erases its placeholder.
            foreach (var keyValue in dict)
            {
                result = result.Replace(keyValue.Key, keyValue.Value ?? string.Empty);
            }
            // Trimming removes leading or trailing blank lines, for example when a placeholder on
            // the last line expanded to an empty string.
            return result.Trim();
        }

        public static string BuildSamplePreview(string templateKey, string liveDraftBody = null)
        {
            // Fixed sample values cover the common placeholders. Any placeholder with no sample
            // value and no company default stays literal in the preview.
            var sample = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["{{اسم_الحساب}}"] = "أحمد سالم",
                ["{{اسم_الزبون}}"] = "أحمد سالم",
                ["{{رقم_الفاتورة}}"] = "S-2026-0142",
                ["{{القيمة}}"] = "15,500.00",
                ["{{وصف_الحالة}}"] = "مدين",
                ["{{مدين}}"] = "2,750.00",
                ["{{تاريخ_الفاتورة}}"] = "2026-01-15",
                ["{{تاريخ_السند}}"] = "2026-01-15",
                ["{{رقم_السند}}"] = "R-2026-0087",
                ["{{نوع_الفاتورة}}"] = "مرتجع"
            };
            // Dates are built relative to today in invariant yyyy-MM-dd form. For example, on
            // 2026-01-10 the due date is 2026-01-13 and the from-date is 2025-12-06.
            sample["{{التاريخ_الحالي}}"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            sample["{{تاريخ_الاستحقاق}}"] = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            sample["{{اسم_دورة_الراتب}}"] = "رواتب " + DateTime.Today.ToString("MM/yyyy", CultureInfo.InvariantCulture);
            sample["{{من_تاريخ}}"] = DateTime.Today.AddDays(-35).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            sample["{{دائن}}"] = "0.00";
            sample["{{اسم_الموظف}}"] = "خالد محمود";
            // Passing the draft as the override previews unsaved edits, and a blank draft previews
            // the stored or default body.
            return Render(templateKey, sample, liveDraftBody);
        }

        private static Dictionary<string, string> BuildVariableDictionary(IDictionary<string, string> variables)
        {
            string companyName;
            string companyPhone;
            string baseCurrency;
            // This may query the database, but within the cache window it returns the cached
            // company name, phone and currency.
            ResolveCompanyIdentity(out companyName, out companyPhone, out baseCurrency);
            // Company values are inserted first, so a caller can override them with a non-empty
            // value of its own.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["{{اسم_الشركة}}"] = companyName,
                ["{{هاتف_الشركة}}"] = companyPhone,
                ["{{العملة}}"] = baseCurrency,
                ["{{التاريخ_الحالي}}"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            };
            if (variables != null)
            {
                foreach (var keyValue in variables)
                {
                    if (string.IsNullOrWhiteSpace(keyValue.Key))
                    {
                        continue;
                    }
                    // Bare names are wrapped, so "X" and "{{X}}" address the same placeholder. A
                    // key starting with "{{" is used as it is, even if it lacks the closing
                    // braces.
                    var key = keyValue.Key.StartsWith("{{", StringComparison.Ordinal)
                        ? keyValue.Key
                        : "{{" + keyValue.Key + "}}";
                    // An empty or null value never replaces an existing entry, so passing an empty
                    // company name keeps the looked-up one. A new key with an empty value is still
                    // added, so its placeholder is erased rather than left literal.
                    if (!string.IsNullOrEmpty(keyValue.Value))
                    {
                        dict[key] = keyValue.Value;
                    }
                    else if (!dict.ContainsKey(key))
                    {
                        dict[key] = string.Empty;
                    }
                }
            }
            // Account name and customer name fill each other when only one is given, so templates
            // using either placeholder get a name. When both are given, neither is changed, even
            // if one is empty.
            if (dict.ContainsKey("{{اسم_الحساب}}") && !dict.ContainsKey("{{اسم_الزبون}}"))
            {
                dict["{{اسم_الزبون}}"] = dict["{{اسم_الحساب}}"];
            }
            else if (dict.ContainsKey("{{اسم_الزبون}}") && !dict.ContainsKey("{{اسم_الحساب}}"))
            {
                dict["{{اسم_الحساب}}"] = dict["{{اسم_الزبون}}"];
            }
            return dict;
        }

        public static void ResolveCompanyIdentity(out string companyName, out string companyPhone, out string baseCurrencyName)
        {
            var epoch = MelroliaDatabaseContext.Epoch;
            // The cache is reused only while MelroliaDatabaseContext.Epoch is unchanged and the
            // entry is under 5 minutes old. Because _cacheAtUtc starts at DateTime.MinValue, the
            // first call always queries.
            if (_cachedCompanyEpoch == epoch && (DateTime.UtcNow - _cacheAtUtc).TotalMinutes < 5)
            {
                companyName = _cachedCompanyName;
                companyPhone = _cachedCompanyPhone;
                baseCurrencyName = _cachedCurrency;
                return;
            }
            // Defaults are set before the lookup and stay in place for any field the database does
            // not supply.
            companyName = "شركة النموذج";
            companyPhone = string.Empty;
            baseCurrencyName = "ر.ي";
            try
            {
                // With no database path configured, the lookup is skipped and the defaults are
                // cached.
                if (!string.IsNullOrWhiteSpace(global::App.AppSettingsStore.Default.DbPath))
                {
                    using (var db = new DatabaseAccess())
                    {
                        // Only the first non-deleted settings row, by lowest id, is read.
                        // Convert.ToString on a database null gives an empty string, so a null
                        // phone becomes empty and a null title keeps the default name.
                        var ct = db.GetData("select title_ar, contact_phone1, base_currency from app_system_settings where (is_deleted = 0 or is_deleted is null) order by id limit 1");
                        if (ct != null && ct.Rows.Count > 0)
                        {
                            var t = Convert.ToString(ct.Rows[0]["title_ar"]).Trim();
                            if (!string.IsNullOrWhiteSpace(t)) companyName = t;
                            companyPhone = Convert.ToString(ct.Rows[0]["contact_phone1"]).Trim();
                            var bText = Convert.ToString(ct.Rows[0]["base_currency"]).Trim();
                            if (!string.IsNullOrWhiteSpace(bText)) baseCurrencyName = bText;
                        }
                        // The Arabic name of the base currency takes precedence over the settings
                        // row's base_currency, and its code is used when the name is blank. When
                        // neither is set, the earlier value is kept.
                        var cur = db.GetData("select name_ar, code from app_currencies where is_base=1 limit 1");
                        if (cur != null && cur.Rows.Count > 0)
                        {
                            var name = Convert.ToString(cur.Rows[0]["name_ar"]).Trim();
                            var code = Convert.ToString(cur.Rows[0]["code"]).Trim();
                            if (!string.IsNullOrWhiteSpace(name)) baseCurrencyName = name;
                            else if (!string.IsNullOrWhiteSpace(code)) baseCurrencyName = code;
                        }
                    }
                }
            }
            catch
            {
            }
            // This write runs after the catch as well, so defaults or partial values from a failed
            // query are also cached for up to five minutes under the current epoch.
            _cachedCompanyEpoch = epoch;
            _cachedCompanyName = companyName;
            _cachedCompanyPhone = companyPhone;
            _cachedCurrency = baseCurrencyName;
            _cacheAtUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Starts at -1 so that, together with _cacheAtUtc, the first call does not match a real
        /// epoch.
        /// </summary>
        private static long _cachedCompanyEpoch = -1;
        private static string _cachedCompanyName = "شركة النموذج";
        private static string _cachedCompanyPhone = string.Empty;
        private static string _cachedCurrency = "ر.ي";
        private static DateTime _cacheAtUtc = DateTime.MinValue;

        /// <summary>
        /// One catalogue entry. Key and DefaultBody drive storage and fallback, and
        /// MetaOrderedPlaceholders drives the parameter order; Title appears in the settings
        /// description written by SaveTemplate.
        /// </summary>
        public sealed class TemplateDefinition
        {
            public string Key { get; set; }
            public string Title { get; set; }
            public string Category { get; set; }
            public string DefaultBody { get; set; }
            public string[] Placeholders { get; set; }
            public string[] MetaOrderedPlaceholders { get; set; }
        }
    }

    /// <summary>
    /// One debtor row in the overdue-reminder list. The flags on it decide both its status badge
    /// and whether it can be sent to.
    /// </summary>
    public sealed class OverdueDebtorCandidate
    {
        public int AccountId { get; set; }
        public int ParentAccountId { get; set; }
        public string AccountCode { get; set; } = string.Empty;
        public string AccountName { get; set; } = string.Empty;
        public string ParentDisplay { get; set; } = string.Empty;
        public string RawPhone { get; set; } = string.Empty;
        public bool HasValidPhone { get; set; }
        public string NormalizedPhone { get; set; } = string.Empty;
        public decimal NetBalanceBC { get; set; }
        public int UnpaidDays { get; set; }
        public string LastPaymentLabel { get; set; } = string.Empty;
        public DateTime? LastPaymentDate { get; set; }
        public DateTime? EffectiveDebtStartDate { get; set; }
        public DateTime? LastOverdueAt { get; set; }
        public bool IsOptedOut { get; set; }
        public string OptOutReason { get; set; } = string.Empty;
        public bool IsInCooldown { get; set; }
        /// <summary>
        /// New candidates start selected, so a batch includes every row unless the user unticks it.
        /// </summary>
        public bool IsSelected { get; set; } = true;

        /// <summary>
        /// A valid phone is shown in the display form of its normalised number. Otherwise the raw
        /// text is shown with an incomplete marker, or a no-number label when the raw text is
        /// blank.
        /// </summary>
        public string PhoneDisplay =>
            HasValidPhone
                ? InternationalPhoneNumber.ToDisplay(NormalizedPhone)
                : (string.IsNullOrWhiteSpace(RawPhone) ? "بدون رقم واتساب" : RawPhone + " (غير مكتمل)");

        public string StatusBadge
        {
            get
            {
                // The checks run in priority order: opted out, then no valid phone, then cooldown.
                // A debtor who is both opted out and without a phone therefore shows the opted-out
                // badge.
                if (IsOptedOut)
                {
                    return "محظور";
                }
                if (!HasValidPhone)
                {
                    return "بدون رقم";
                }
                if (IsInCooldown)
                {
                    return "بانتظار المهلة";
                }
                return "جاهز";
            }
        }
    }

    /// <summary>
    /// Result of gathering overdue debtors, split into lists and counts for display.
    /// BaseCurrencyCode defaults to the same currency text ResolveCompanyIdentity falls back to.
    /// </summary>
    public sealed class OverdueDebtorSnapshot
    {
        public string CompanyName { get; set; } = string.Empty;
        public string BaseCurrencyCode { get; set; } = "ر.ي";
        public List<OverdueDebtorCandidate> AllMatchedDebtors { get; set; } = new List<OverdueDebtorCandidate>();
        public List<OverdueDebtorCandidate> SendableCandidates { get; set; } = new List<OverdueDebtorCandidate>();
        public List<OverdueDebtorCandidate> MissingPhoneCandidates { get; set; } = new List<OverdueDebtorCandidate>();
        public int OptedOutCount { get; set; }
        public int CooldownCount { get; set; }
    }

    /// <summary>
    /// Tallies one reminder run. TotalMatched is kept for the caller but is not part of
    /// BuildSummary's text.
    /// </summary>
    public sealed class OverdueReminderOutcome
    {
        public int TotalMatched;
        public int Sent;
        public int OpenedLocal;
        public int SkippedNoPhone;
        public int SkippedOptOut;
        public int SkippedCooldown;
        public int SkippedDailyCap;
        public int Failed;
        public string FirstError = string.Empty;

        public string BuildSummary()
        {
            var lines = new List<string>();
            // Counts are listed in a fixed order, and zero counts are left out. With Sent = 3 and
            // Failed = 1 the result is the Meta-sent line with 3, a " · " separator, the failed
            // line with 1, and a final period.
            if (Sent > 0)
            {
                lines.Add("إرسال عبر Meta: " + Sent);
            }
            if (OpenedLocal > 0)
            {
                lines.Add("فتح واتساب محلياً: " + OpenedLocal);
            }
            if (SkippedCooldown > 0)
            {
                lines.Add("بانتظار المهلة: " + SkippedCooldown);
            }
            if (SkippedNoPhone > 0)
            {
                lines.Add("بدون رقم: " + SkippedNoPhone);
            }
            if (SkippedOptOut > 0)
            {
                lines.Add("إلغاء اشتراك: " + SkippedOptOut);
            }
            if (SkippedDailyCap > 0)
            {
                lines.Add("حد اليوم: " + SkippedDailyCap);
            }
            if (Failed > 0)
            {
                lines.Add("فشل: " + Failed);
            }
            // When every count is zero, a single no-operation line is used, so the summary is
            // never empty.
            if (lines.Count == 0)
            {
                lines.Add("لا توجد عملية.");
            }
            var summary = string.Join(" · ", lines) + ".";
            // Only the first error is stored, and it is appended after a bar with its own closing
            // period.
            if (!string.IsNullOrWhiteSpace(FirstError))
            {
                summary += " | تفاصيل: " + FirstError + ".";
            }
            return summary;
        }
    }
}
