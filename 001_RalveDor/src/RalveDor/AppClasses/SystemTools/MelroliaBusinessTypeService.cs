/*
 * Defines every business type the application knows and works out, from the stored selection,
 * which sectors, feature flags, chart families, forms and roles are shown; the global using also
 * makes the class reachable as DaqiqBusinessTypeService. The primary type and the comma-joined
 * selection are read through MelroliaSettingsService. SelectedTypes always puts the primary first,
 * and CombineAsDefinition merges the chosen definitions into one. SetSelection checks the lock and
 * the user's permission, evaluates the change against live usage counts from ReadSectorUsage, and
 * refuses it while restaurant or production work is open. An accepted change is saved in one
 * batch, after which the registered invalidators run. The many visibility queries re-read the
 * selection on each call and share one lock, Gate, with the cached type, the installment-data
 * probe and the invalidator list.
 */
global using DaqiqBusinessTypeService = RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService;
using RalveDor;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppForms.Contracts;
using RalveDor.AppForms.NavgationBar;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;
using MySql.Data.MySqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace RalveDor.AppClasses.SystemTools
{
    public static partial class MelroliaBusinessTypeService
    {
        /// <summary>The sector group of the measure units.</summary>
        public const string GroupKeyMeasures = "measure.units";

        /// <summary>
        /// Guards _cached, the installment-probe cache and TypeInvalidators. InvokeTypeInvalidators
        /// copies the callback list under this lock and then runs the callbacks with the lock
        /// released, so a slow callback does not block readers of the cached values.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Last primary type read by Current or written by SetSelection; InvalidateCache resets it
        /// to null. The Current getter reads the setting again on every call and overwrites this
        /// value, so it does not return early from it.
        /// </summary>
        private static MelroliaBusinessType? _cached;

        /// <summary>
        /// Setting that holds the Key of the primary type. IsChosen treats any non-blank value here
        /// as a choice already made, and SetSelection then refuses further changes unless the
        /// developer session is unlocked.
        /// </summary>
        private const string BusinessTypeKey = "Business.PrimaryType";
        /// <summary>
        /// Name under which the static constructor registers InvalidateCache with
        /// MelroliaDatabaseContext; it is also passed as the context tag in the error logs written
        /// by this class.
        /// </summary>
        private const string SettingsGroup = "BusinessType";

        /// <summary>
        /// Answer of HasRealInstallmentSalesData, reused for 30 seconds counted from
        /// _explicitInstallmentsAtUtc. Null means no answer is held yet; InvalidateCache sets it
        /// back to null and sets the time to DateTime.MinValue.
        /// </summary>
        private static bool? _explicitInstallmentsCached;
        private static DateTime _explicitInstallmentsAtUtc;

        /// <summary>
        /// Catalog of all business types. Order matters: GetDefinition falls back to Defs[0], the
        /// General entry, for a type with no entry here. FeatureBundle gives the type's default for
        /// the three feature flags, SectorNavGroups lists the nav groups it opens in
        /// IsSectorGroupVisible, and ChartFamilies lists the chart families it declares.
        /// CombineAsDefinition merges these fields when several types are selected.
        /// AccountingOffice declares no nav groups but the widest set of chart families.
        /// </summary>
        private static readonly List<BusinessTypeDefinition> Defs = new List<BusinessTypeDefinition>
        {
            new BusinessTypeDefinition
            {
                // Key is the text stored in settings and matched case-insensitively by ReadStored
                // and SelectedTypes. Changing a Key would leave selections already stored under
                // the old text unmatched; ReadStored would then fall back to Comprehensive.
                Type = MelroliaBusinessType.General,
                Key = "General",
                Icon = "🏬",
                Title = "نشاط عام (تجاري/صناعي/خدمي)",
                Note = "الخزينة والمشتريات والمخزون والمنشأة: عمليات بائع وشاشة دفع، وصلاحية مستقلة للخزينة عن بند السيولة، وتتبع الأرقام التسلسلية، ومنشأة بجدول متخصص، وأسعار حسب جدول السعر، والعملة الأجنبية.",
                FeatureBundle =
                {
                    { "Feature.Production", false },
                    { "Feature.Installments", true },
                    { "Feature.SerialNumbers", false }
                },
                SectorNavGroups =
                {
                    "nav.installments"
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr
                }
            },
            new BusinessTypeDefinition
            {
                Type = MelroliaBusinessType.Retail,
                Key = "Retail",
                Icon = "🏪",
                Title = "نشاط تجاري",
                Note = "الخزينة والمشتريات والمخزون والمنشأة: عمليات بائع وشاشة دفع، وصلاحية مستقلة للخزينة عن بند السيولة، وتتبع الأرقام التسلسلية، ومنشأة بجدول متخصص، وأسعار حسب جدول السعر، والعملة الأجنبية، وباركود الوزن للمنتجات المُقاسة.",
                FeatureBundle =
                {
                    { "Feature.Production", false },
                    { "Feature.Installments", true },
                    { "Feature.SerialNumbers", false }
                },
                SectorNavGroups =
                {
                    "nav.installments"
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr
                }
            },
            new BusinessTypeDefinition
            {
                Type = MelroliaBusinessType.Restaurant,
                Key = "Restaurant",
                Icon = "🍽️",
                Title = "مطاعم وأغذية",
                Note = "أوامر مطبخ مباشرة بدون سندات تسليم، وتحضير مادي حسب الأصناف، وتطبخ موزع 'عادي/مرتفع البسكويت'، وصلاحية مستقلة لخزينة الواجهة عن بند السيولة، والوصفات والهدر المقبول، ووضع بيع خاص بالمطعم، وفئات منتجات وصفات مستقلة، والتحكم بشجرة المنتجات، وأسعار حسب جدول السعر، والعملة الأجنبية.",
                FeatureBundle =
                {
                    { "Feature.Production", false },
                    { "Feature.Installments", false },
                    { "Feature.SerialNumbers", false }
                },
                SectorNavGroups =
                {
                    "nav.restaurant"
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr
                }
            },
            new BusinessTypeDefinition
            {
                Type = MelroliaBusinessType.Pharmacy,
                Key = "Pharmacy",
                Icon = "💊",
                Title = "صيدليات ولوازم طبية",
                Note = "رصيد خزينة مقسوم حسب الأصناف المحددة، وفي حال عدم تحديد أصناف تعمل على رصيد واحد، والخزينة والمشتريات والمخزون والمنشأة بعمليات بائع وشاشة دفع صيدلية، وصلاحية مستقلة لخزينة الواجهة عن بند السيولة، ومنشأة بجدول متخصص، ودفعات منتهية الصلاحية، وتنبيه المادة البديلة، وأسعار حسب جدول السعر، والعملة الأجنبية، وتتبع الأرقام التسلسلية.",
                FeatureBundle =
                {
                    { "Feature.Production", false },
                    { "Feature.Installments", false },
                    { "Feature.SerialNumbers", false }
                },
                SectorNavGroups =
                {
                    "purchase.pharmacy"
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr
                }
            },
            new BusinessTypeDefinition
            {
                Type = MelroliaBusinessType.Manufacturing,
                Key = "Manufacturing",
                Icon = "🏭",
                Title = "تصنيع",
                Note = "طلبات إنتاج، والخزينة والمشتريات والمخزون والمنشأة: عمليات بائع وشاشة دفع، وصلاحية مستقلة للخزينة عن بند السيولة، وتتبع الأرقام التسلسلية، ومنشأة بجدول متخصص، وأسعار حسب جدول السعر، والعملة الأجنبية.",
                FeatureBundle =
                {
                    { "Feature.Production", true },
                    { "Feature.Installments", false },
                    { "Feature.SerialNumbers", false }
                },
                SectorNavGroups =
                {
                    "nav.manufacturing"
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr,
                    ChartFamilyService.Production
                }
            },
            new BusinessTypeDefinition
            {
                Type = MelroliaBusinessType.Contracting,
                Key = "Contracting",
                Icon = "🏗️",
                Title = "مقاولات ومشاريع ومواد بناء",
                Note = "إدارة المشاريع والعقود بأعضائها الأربعة، والخزينة والمشتريات والمخزون والمنشأة: عمليات بائع وشاشة دفع، وصلاحية مستقلة للخزينة عن بند السيولة، وتتبع الأرقام التسلسلية، ومنشأة بجدول متخصص، وأسعار حسب جدول السعر، والعملة الأجنبية.",
                FeatureBundle =
                {
                    { "Feature.Production", false },
                    { "Feature.Installments", false },
                    { "Feature.SerialNumbers", false }
                },
                SectorNavGroups =
                {
                    "nav.contracts",
                    "nav.projects"
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr,
                    ChartFamilyService.Construction
                }
            },
            new BusinessTypeDefinition
            {
                Type = MelroliaBusinessType.Comprehensive,
                Key = "Comprehensive",
                Icon = "✨",
                Title = "كل القطاعات (حر)",
                Note = "كل النماذج متاحة ويتحكم بها المستخدم، و بوجود شجرة حسابات موحدة، واستخدام رصيد جارى مفرد ودليلى ربط ذكى ومحايد بين بند السيولة وخزائن الواجهة، وإمكانية الدفع بالتعدد من أكثر من خزانة أو اثنين من السيولة لنفس الفاتورة، والخزائن والمقسمة، والمشتريات، والمخزون، والمنشأة، والعملة الأجنبية, والطباعة اليدوية.",
                FeatureBundle =
                {
                    { "Feature.Production", true },
                    { "Feature.Installments", true },
                    { "Feature.SerialNumbers", true }
                },
                SectorNavGroups =
                {
                    "nav.manufacturing",
                    "nav.readymix",
                    "nav.restaurant",
                    "nav.contracts",
                    "nav.projects",
                    "nav.installments",
                    "measure.units",
                    "eq.warranty",
                    "purchase.pharmacy"
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr,
                    ChartFamilyService.Production,
                    ChartFamilyService.Construction
                }
            },
            new BusinessTypeDefinition
            {
                Type = MelroliaBusinessType.AccountingOffice,
                Key = "AccountingOffice",
                Icon = "📊",
                Title = "مكتب محاسبة",
                Note = "تحليل وإعداد وتنضيد قوائم الدخل والمركز المالي والمحاسبين وأرباح وخسائر الأنشطة والأقسام، مع وضع فرعي اختياري لتطبيق المخازن وسندات الحركة وجدول السعر على الشاشة الأمامية.",
                FeatureBundle =
                {
                    { "Feature.Production", false },
                    { "Feature.Installments", false },
                    { "Feature.SerialNumbers", false }
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr,
                    ChartFamilyService.Production,
                    ChartFamilyService.Construction,
                    ChartFamilyService.Workshop,
                    ChartFamilyService.Transport,
                    ChartFamilyService.InvestmentProperty,
                    ChartFamilyService.Contributions,
                    ChartFamilyService.Assets,
                    ChartFamilyService.Depreciation,
                    ChartFamilyService.Accruals,
                    ChartFamilyService.Revaluation,
                    ChartFamilyService.Receivables,
                    ChartFamilyService.Clients,
                    ChartFamilyService.Payables,
                    ChartFamilyService.Suppliers,
                    ChartFamilyService.Advances,
                    ChartFamilyService.Staff,
                    ChartFamilyService.Statutory,
                    ChartFamilyService.Budget
                }
            },
            new BusinessTypeDefinition
            {
                Type = MelroliaBusinessType.Tiles,
                Key = "Tiles",
                Icon = "🧱",
                Title = "مواد مقاسة (سيراميك وحديد وزجاج)",
                Note = "تحويل صاف الأمتار والسماحية والفاقد للفاتورة والوحدة الأساسية، وإدخال السطر حسب الأبعاد المحددة، والخزينة والمشتريات والمخزون والمنشأة بعمليات بائع وشاشة دفع، وصلاحية مستقلة للخزينة عن بند السيولة، وبرنامج تحميل للشاحنات، وما هو مشحون، وتقارير الأطنان والأمتار حسب المنتج أو الكيس، وتتبع الأرقام التسلسلية، ومنشأة بجدول متخصص، وأسعار حسب جدول السعر، والعملة الأجنبية.",
                FeatureBundle =
                {
                    { "Feature.Production", false },
                    { "Feature.Installments", true },
                    { "Feature.SerialNumbers", false }
                },
                SectorNavGroups =
                {
                    "measure.units",
                    "nav.installments"
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr
                }
            },
            new BusinessTypeDefinition
            {
                Type = MelroliaBusinessType.ReadyMixConcrete,
                Key = "ReadyMixConcrete",
                Icon = "🚛",
                Title = "خزّانات خرسانة جاهزة",
                Note = "نماذج خاصة بالخرسانة الجاهزة للقطاع.",
                FeatureBundle =
                {
                    { "Feature.Production", true },
                    { "Feature.Installments", false },
                    { "Feature.SerialNumbers", false }
                },
                SectorNavGroups =
                {
                    "nav.manufacturing",
                    "nav.readymix"
                },
                ChartFamilies =
                {
                    ChartFamilyService.Core,
                    ChartFamilyService.Hr,
                    ChartFamilyService.Production,
                    ChartFamilyService.Construction
                }
            }
        };

        /// <summary>
        /// Hands InvalidateCache to MelroliaDatabaseContext under SettingsGroup when the class is
        /// first used, which lets that context clear this class's cached type and probe state.
        /// </summary>
        static MelroliaBusinessTypeService()
        {
            MelroliaDatabaseContext.Register(SettingsGroup, InvalidateCache);
        }

        /// <summary>
        /// Read-only view of the catalog. The list cannot be changed through this view, but each
        /// definition's sets and bundle are public and mutable, and every lookup in this class
        /// reads those same objects.
        /// </summary>
        public static IReadOnlyList<BusinessTypeDefinition> Definitions => Defs;

        /// <summary>Written from CreateDatabaseWpfSurface, which compares a definition's Key with this one's.</summary>
        public static BusinessTypeDefinition AccountingOffice => GetDefinition(MelroliaBusinessType.AccountingOffice);

        /// <summary>
        /// Returns the first definition whose Type matches. If none matches it returns Defs[0]
        /// (General), so the result is not null while the catalog is non-empty. Example: an enum
        /// value with no catalog entry yields the General definition, with its title and flags.
        /// </summary>
        public static BusinessTypeDefinition GetDefinition(MelroliaBusinessType t)
        {
            return Defs.FirstOrDefault(d => d.Type == t) ?? Defs[0];
        }

        /// <summary>
        /// Primary business type. Each read takes Gate, reads the stored setting again through
        /// ReadStored and stores the result in _cached, so a value saved by another code path is
        /// seen on the next read.
        /// </summary>
        public static MelroliaBusinessType Current
        {
            get
            {
                lock (Gate)
                {
                    _cached = ReadStored();
                    return _cached.Value;
                }
            }
        }

        /// <summary>
        /// Method form of Current; it uses the same read path and does the same settings access on
        /// every call.
        /// </summary>
        public static MelroliaBusinessType GetCurrentBusinessType()
        {
            return Current;
        }

        /// <summary>
        /// Ordered list of the selected types, parsed from SelectionSettingKey, with the primary
        /// always first and no duplicates.
        /// </summary>
        public static IReadOnlyList<MelroliaBusinessType> SelectedTypes
        {
            get
            {
                // A blank or missing selection setting gives a one-item list holding just the
                // primary type.
                var raw = MelroliaSettingsService.GetString(SelectionSettingKey, null);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    return new[] { Current };
                }

                var result = new List<MelroliaBusinessType>();
                // Each comma-separated part is trimmed and matched case-insensitively against a
                // definition Key. Empty or unknown parts are skipped, and a type already added is
                // not added again. Example: " retail, RETAIL,Foo" gives [Retail].
                foreach (var part in raw.Split(','))
                {
                    var trimmed = (part ?? string.Empty).Trim();
                    if (trimmed.Length == 0) continue;

                    var def = Defs.FirstOrDefault(d => string.Equals(d.Key, trimmed, StringComparison.OrdinalIgnoreCase));
                    if (def != null && !result.Contains(def.Type))
                    {
                        result.Add(def.Type);
                    }
                }

                // The primary from Current is forced to index 0. It is added when nothing was
                // parsed, and moved or inserted to the front otherwise. Example: primary Tiles
                // with selection "Retail,Tiles" gives [Tiles, Retail]; with selection "Retail" the
                // Remove finds nothing and the Insert still gives [Tiles, Retail].
                var primary = Current;
                if (result.Count == 0)
                {
                    result.Add(primary);
                }
                else if (result[0] != primary)
                {
                    result.Remove(primary);
                    result.Insert(0, primary);
                }

                return result.AsReadOnly();
            }
        }

        /// <summary>
        /// Each call re-reads both settings through SelectedTypes. The visibility helpers below
        /// call it several times per query, so every one of those calls costs fresh settings reads.
        /// </summary>
        public static bool IsSelected(MelroliaBusinessType type)
        {
            return SelectedTypes.Contains(type);
        }

        /// <summary>
        /// Merged definition of the current selection, rebuilt from settings on every read. No copy
        /// is kept between reads.
        /// </summary>
        public static BusinessTypeDefinition SelectedDefinition
        {
            get { return CombineAsDefinition(SelectedTypes); }
        }

        /// <summary>
        /// Builds one definition from several types. SelectedDefinition and EvaluateSelection use
        /// it to compare the current selection with a target.
        /// </summary>
        private static BusinessTypeDefinition CombineAsDefinition(IEnumerable<MelroliaBusinessType> types)
        {
            // Distinct runs before the lookup, so a repeated type adds its key and title only
            // once. A type without a catalog entry maps to General through GetDefinition.
            var definitions = types.Distinct().Select(GetDefinition).ToList();
            // An empty input is refused with a user-facing error rather than producing a
            // definition with no type.
            if (definitions.Count == 0)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("اختر نشاطاً واحداً على الأقل."));
            }

            // Type comes from the first definition, so input order decides the merged primary. Key
            // joins the keys with commas, which is the exact form SetSelection stores under
            // SelectionSettingKey and SelectedTypes parses back. Icon and Note are left unset on
            // the merged result.
            var combined = new BusinessTypeDefinition
            {
                Type = definitions[0].Type,
                Key = string.Join(",", definitions.Select(d => d.Key)),
                Title = string.Join("، ", definitions.Select(d => d.Title))
            };

            // Nav groups and chart families are merged as set unions, so a group opened by any
            // selected type is open in the result.
            foreach (var def in definitions)
            {
                combined.SectorNavGroups.UnionWith(def.SectorNavGroups);
                combined.ChartFamilies.UnionWith(def.ChartFamilies);

                // Feature flags merge by OR: a flag is on if any selected definition turns it on.
                // TryGetValue leaves existing false for a key not seen yet. Example: Retail
                // (Installments on) with Manufacturing (Production on) gives Installments on,
                // Production on and SerialNumbers off.
                foreach (var kv in def.FeatureBundle)
                {
                    bool existing;
                    combined.FeatureBundle.TryGetValue(kv.Key, out existing);
                    combined.FeatureBundle[kv.Key] = existing || kv.Value;
                }
            }

            return combined;
        }

        /// <summary>
        /// Turns the stored primary setting into a type, accepting current keys, the older setting
        /// name and a few older values.
        /// </summary>
        private static MelroliaBusinessType ReadStored()
        {
            // When the primary setting is blank, the older Business.Type setting is read instead.
            // SetSelection writes both settings, so either one can carry the value.
            var raw = MelroliaSettingsService.GetString(BusinessTypeKey, null);
            if (string.IsNullOrWhiteSpace(raw))
            {
                raw = MelroliaSettingsService.GetString("Business.Type", null);
            }

            if (!string.IsNullOrWhiteSpace(raw))
            {
                // A match against a current Key is tried first. The checks after it translate
                // older stored names into current types.
                var def = Defs.FirstOrDefault(d => string.Equals(d.Key, raw.Trim(), StringComparison.OrdinalIgnoreCase));
                if (def != null)
                {
                    return def.Type;
                }

                // Older names: Generic and Sector.Production become General, and PricingContractor
                // becomes Manufacturing. These compare the raw value as stored, without the Trim
                // used in the Key match above.
                if (raw.Equals("Generic", StringComparison.OrdinalIgnoreCase))
                {
                    return MelroliaBusinessType.General;
                }

                if (raw.Equals("PricingContractor", StringComparison.OrdinalIgnoreCase))
                {
                    return MelroliaBusinessType.Manufacturing;
                }

                if (raw.Equals("Sector.Production", StringComparison.OrdinalIgnoreCase))
                {
                    return MelroliaBusinessType.General;
                }
            }

            // With nothing stored, or a value not recognized, the result is Comprehensive, the
            // type whose definition opens every sector group.
            return MelroliaBusinessType.Comprehensive;
        }

        /// <summary>
        /// True once the primary setting holds any non-blank text, even text ReadStored cannot
        /// recognize. The older Business.Type setting does not count here.
        /// </summary>
        public static bool IsChosen
        {
            get
            {
                var raw = MelroliaSettingsService.GetString(BusinessTypeKey, null);
                return !string.IsNullOrWhiteSpace(raw);
            }
        }

        /// <summary>
        /// Counts live records that a change of sector or flags could leave orphaned. All counts
        /// share one DatabaseAccess for the call.
        /// </summary>
        public static SectorUsage ReadSectorUsage()
        {
            var usage = new SectorUsage();
            // Each table count goes through SafeTableCount, which returns 0 when the table does
            // not exist. A database without a sector's tables therefore reports no usage for that
            // sector.
            using (var db = new DatabaseAccess())
            {
                var compat = new MultiCurrencyDbCompat(db);
                // Open kitchen orders and open table sessions are counted by their status values.
                // EvaluateCombined uses both counts to refuse leaving the restaurant group.
                usage.OpenRestaurantOrders = SafeTableCount(db, compat, "kitchen_order_header", "SELECT COUNT(*) FROM kitchen_order_header WHERE Stat IN ('OPEN','COOKING','READY')");
                usage.OpenRestaurantSessions = SafeTableCount(db, compat, "restaurant_table_session", "SELECT COUNT(*) FROM restaurant_table_session WHERE status IN ('OPEN','SERVING','BILLING')");
                // Production has two counts. The open count drives refusals and the delivery
                // bootstrap; the total count is what keeps the Production flag on in
                // DescribeFeatureFlagKeepReason.
                usage.OpenProductionOrders = SafeTableCount(db, compat, "pro_header", "SELECT COUNT(*) FROM pro_header WHERE Stat IN ('OPEN','IN_PROGRESS')");
                usage.ProductionOrders = SafeTableCount(db, compat, "pro_header", "SELECT COUNT(*) FROM pro_header");
                // Active installment plans are counted by InvoiceInstallmentService on the same
                // connection.
                usage.ActiveInstallmentPlans = InvoiceInstallmentService.CountActivePlans(db);
                usage.TrackedSerialUnits = SafeTableCount(db, compat, "item_serial_unit", "SELECT COUNT(*) FROM item_serial_unit");
                // Live serials are rows not yet marked sold (IsSold='N'); together with registered
                // serial units they keep the serial-number flag on.
                usage.LiveSerials = SafeTableCount(db, compat, "inv_serial", "SELECT COUNT(*) FROM inv_serial WHERE IsSold='N'");
            }
            return usage;
        }

        /// <summary>
        /// Returns 0 when the table is missing or when the scalar comes back null or DBNull.
        /// Otherwise the value goes through Convert.ToInt32, which throws OverflowException for a
        /// count beyond int range.
        /// </summary>
        private static int SafeTableCount(DatabaseAccess db, MultiCurrencyDbCompat compat, string tableName, string sql)
        {
            if (!compat.TableExists(tableName))
            {
                return 0;
            }
            var v = db.ExecuteScalar(sql, null);
            if (v != null && v != DBNull.Value)
            {
                return Convert.ToInt32(v);
            }
            return 0;
        }

        /// <summary>
        /// Default used when a flag has no stored value: every flag defaults to on except
        /// Feature.SerialNumbers. ResolveAdditiveFlag uses it to read a flag's current state.
        /// </summary>
        private static bool DefaultOn(string key)
        {
            return !string.Equals(key, "Feature.SerialNumbers", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Arabic display title for each of the three known flags, compared case-insensitively. Any
        /// other key is returned unchanged, so callers can pass unknown keys safely for display.
        /// </summary>
        public static string FeatureFlagTitle(string key)
        {
            if (string.Equals(key, "Feature.Installments", StringComparison.OrdinalIgnoreCase))
                return "إدارة الأقساط";
            if (string.Equals(key, "Feature.SerialNumbers", StringComparison.OrdinalIgnoreCase))
                return "تتبع الأرقام التسلسلية";
            if (string.Equals(key, "Feature.Production", StringComparison.OrdinalIgnoreCase))
                return "الإنتاج والتصنيع";
            return key;
        }

        /// <summary>
        /// Explains why a flag that a new selection would turn off stays on; returns null when
        /// there is no such reason or usage is null. Installments need active plans, serial numbers
        /// need registered units or unsold serials, and production needs any recorded production
        /// order, not only open ones.
        /// </summary>
        public static string DescribeFeatureFlagKeepReason(string key, SectorUsage usage)
        {
            if (usage == null)
            {
                return null;
            }
            if (string.Equals(key, "Feature.Installments", StringComparison.OrdinalIgnoreCase) && usage.ActiveInstallmentPlans > 0)
            {
                return "محال " + usage.ActiveInstallmentPlans.ToString() + " خطة أقساط مفتوحة لم تبلغ نسبة تحصيل 96% من 1200 (عملة أساسية).";
            }
            if (string.Equals(key, "Feature.SerialNumbers", StringComparison.OrdinalIgnoreCase) &&
                (usage.TrackedSerialUnits > 0 || usage.LiveSerials > 0))
            {
                return "مرتبط بـ " + usage.TrackedSerialUnits.ToString() +
                    " وحدة مسجلة و " + usage.LiveSerials.ToString() + " رقماً مفرداً غير مباع.";
            }
            if (string.Equals(key, "Feature.Production", StringComparison.OrdinalIgnoreCase) && usage.ProductionOrders > 0)
            {
                return "بمحال " + usage.ProductionOrders.ToString() + " أمر إنتاج مسجل.";
            }
            return null;
        }

        /// <summary>
        /// Returns a message saying why a flag cannot be switched off now, or null when switching
        /// it off is allowed. Production is judged here only by open orders, unlike
        /// DescribeFeatureFlagKeepReason, which counts every order. Without a usage argument, each
        /// call runs the ReadSectorUsage queries.
        /// </summary>
        public static string GetFeatureFlagOffRefusal(string key, SectorUsage usage = null)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }
            usage = usage ?? ReadSectorUsage();
            if (string.Equals(key, "Feature.Installments", StringComparison.OrdinalIgnoreCase) && usage.ActiveInstallmentPlans > 0)
            {
                return "تعذر تعطيل أقساط الديون وبيوع التقسيط: توجد " + usage.ActiveInstallmentPlans.ToString() +
                    " خطة أقساط مفتوحة. لم تُدفع كامل أقساطها بنسبة تحصيل 96% (معدلة بأسعار الأيام) — أوقف الخطة أولاً أو صفِّ الأقساط.";
            }
            if (string.Equals(key, "Feature.SerialNumbers", StringComparison.OrdinalIgnoreCase) &&
                (usage.TrackedSerialUnits > 0 || usage.LiveSerials > 0))
            {
                return "تعذر تعطيل تتبع الأرقام التسلسلية: لديك " + usage.TrackedSerialUnits.ToString() +
                    " وحدة مسجلة و " + usage.LiveSerials.ToString() +
                    " رقماً مفرداً غير مباع. لم يُستهلك أي رقم مفرد — صرف الوحدات أو تصفيرها أولاً.";
            }
            if (string.Equals(key, "Feature.Production", StringComparison.OrdinalIgnoreCase) && usage.OpenProductionOrders > 0)
            {
                return "تعذر تعطيل تتبع الوحدات الاستثمارية والعقارية: توجد " + usage.OpenProductionOrders.ToString() +
                    " وحدة مفتوحة محتاجة الإكمال. لم تُكمل أي وحدة — أكمل أو ألغِ الوحدات المعلقة أولاً.";
            }
            return null;
        }

        /// <summary>
        /// Gives the final value of a flag a selection asks for. A requested on stays on. A
        /// requested off turns on only when a keep reason exists and the flag is on in settings now
        /// (DefaultOn when unset); keptNote then carries the reason. Example: Installments off, 3
        /// active plans, stored 1 gives true plus a note; stored 0 gives false.
        /// </summary>
        public static bool ResolveAdditiveFlag(string key, bool requested, SectorUsage usage, out string keptNote)
        {
            keptNote = null;
            if (requested)
            {
                return true;
            }
            var need = DescribeFeatureFlagKeepReason(key, usage);
            if (need == null)
            {
                return false;
            }
            if (!MelroliaSettingsService.GetBool(key, DefaultOn(key)))
            {
                return false;
            }
            keptNote = need;
            return true;
        }

        /// <summary>
        /// Evaluates a switch to a single type using live usage counts read from the database.
        /// </summary>
        public static BusinessTypeChangeResult Evaluate(MelroliaBusinessType type)
        {
            return Evaluate(type, ReadSectorUsage());
        }

        public static BusinessTypeChangeResult Evaluate(MelroliaBusinessType type, SectorUsage usage)
        {
            // A null usage counts as all zeros, so no refusal or kept flag can come from data in
            // that case.
            usage = usage ?? new SectorUsage();
            return EvaluateCombined(GetDefinition(type), new[] { type }, usage);
        }

        /// <summary>
        /// Evaluates a multi-type selection after sanitizing it. Here a null usage is read from the
        /// database, unlike the single-type overload, which treats null as zero.
        /// </summary>
        public static BusinessTypeChangeResult EvaluateSelection(IEnumerable<MelroliaBusinessType> types, SectorUsage usage = null)
        {
            var selected = SanitizeSelection(types);
            return EvaluateCombined(CombineAsDefinition(selected), selected, usage ?? ReadSectorUsage());
        }

        /// <summary>
        /// Normalizes a requested selection before it is evaluated or saved.
        /// </summary>
        private static List<MelroliaBusinessType> SanitizeSelection(IEnumerable<MelroliaBusinessType> types)
        {
            // Null becomes an empty list. Distinct keeps first-seen order, and that order decides
            // which type becomes the primary.
            var selected = (types ?? Enumerable.Empty<MelroliaBusinessType>()).Distinct().ToList();
            // An empty selection, or one holding a type without a catalog entry, is refused with a
            // user-facing error.
            if (selected.Count == 0 || selected.Any(t => !Defs.Any(d => d.Type == t)))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("اختر نشاطاً واحداً على الأقل، ولا يجمع مكتب محاسبة مع نشاط آخر."));
            }

            // Any selection that contains Comprehensive collapses to Comprehensive alone. Its
            // definition already declares every nav group that the other definitions declare.
            // Example: [Retail, Comprehensive] becomes [Comprehensive].
            if (selected.Contains(MelroliaBusinessType.Comprehensive))
            {
                return new List<MelroliaBusinessType> { MelroliaBusinessType.Comprehensive };
            }

            return selected;
        }

        /// <summary>
        /// Compares the selection as stored now with a target definition. It returns either a
        /// refusal or the effective flags and the chart-family delta.
        /// </summary>
        private static BusinessTypeChangeResult EvaluateCombined(BusinessTypeDefinition def, IEnumerable<MelroliaBusinessType> types, SectorUsage usage)
        {
            // currentBundle is read from settings before anything is saved, so the comparison is
            // between the old selection and the new one.
            var currentBundle = SelectedDefinition;
            var result = new BusinessTypeChangeResult { Type = def.Type };
            var refusals = new List<string>();

            // Leaving the restaurant group is refused while kitchen orders or table sessions are
            // open. The check applies only when that group is present now and absent from the
            // target.
            if (currentBundle.SectorNavGroups.Contains("nav.restaurant") &&
                !def.SectorNavGroups.Contains("nav.restaurant"))
            {
                if (usage.OpenRestaurantOrders > 0 || usage.OpenRestaurantSessions > 0)
                {
                    refusals.Add("توجد " + usage.OpenRestaurantOrders.ToString() +
                        " أوامر مطبخ غير مكتملة و " + usage.OpenRestaurantSessions.ToString() + " جلسة مفتوحة.");
                }
            }
            // The same rule applies to manufacturing, based on open production orders. Example:
            // current Manufacturing, target Retail and 2 open orders add one refusal line; with
            // Comprehensive as the target, nav.manufacturing stays and there is no check.
            if (currentBundle.SectorNavGroups.Contains("nav.manufacturing") &&
                !def.SectorNavGroups.Contains("nav.manufacturing"))
            {
                if (usage.OpenProductionOrders > 0)
                {
                    refusals.Add("توجد " + usage.OpenProductionOrders.ToString() + " أمر إنتاج غير مكتمل.");
                }
            }

            // All reasons are joined into one message, one bullet per line. The result then has no
            // effective flags or family delta, and IsRefused is true.
            if (refusals.Count > 0)
            {
                result.RefusalMessage = "تعذر إضافة " + def.Title + " لاختيار نشاطك الحالي: " + Environment.NewLine +
                    string.Join(Environment.NewLine, refusals.Select(r => "• " + r).ToArray()) + Environment.NewLine +
                    "أكمل أو ألغِ هذه الحركات المفتوحة من شاشاتها، ثم أعد المحاولة.";
                return result;
            }

            // Each target flag starts at its declared value. An off flag may be kept on by
            // ResolveAdditiveFlag, and the reason is added to KeptFlagNotes. Only keys in the
            // target bundle reach EffectiveBundle.
            foreach (var kv in def.FeatureBundle)
            {
                var on = kv.Value;
                string note;
                if (!on && ResolveAdditiveFlag(kv.Key, false, usage, out note))
                {
                    on = true;
                    result.KeptFlagNotes.Add(note);
                }
                result.EffectiveBundle[kv.Key] = on;
            }

            // The chart-family delta is computed last and only for a change that was not refused.
            ApplyChartFamilyDelta(types, result);

            return result;
        }

        /// <summary>
        /// Fills the kept, hidden and added family sets, with their notes, by comparing current
        /// effective families with those the target selection would produce.
        /// </summary>
        private static void ApplyChartFamilyDelta(IEnumerable<MelroliaBusinessType> types, BusinessTypeChangeResult result)
        {
            try
            {
                var current = ChartFamilyService.Effective();
                var target = ChartFamilyService.EffectiveForSelection(types, null);
                // When both current and target are in all-visible mode and either of them gives a
                // reason, the delta is left empty.
                if (current.AllVisible && target.AllVisible && (!string.IsNullOrEmpty(current.Reason)
                                        || !string.IsNullOrEmpty(target.Reason)))
                {
                    return;
                }

                // selection holds the families the chosen types declare themselves. A family that
                // stays visible without being among them goes to the kept list with a reason.
                var selection = ChartFamilyService.SelectionFamilies(types);
                foreach (var fam in ChartFamilyService.All)
                {
                    var had = current.Families.Contains(fam);
                    var wants = target.Families.Contains(fam);
                    var title = "نطاق «" + ChartFamilyService.Title(fam) + "»";
                    // Kept case: the reason is chosen in priority order: entries in use, then an
                    // extra indicator, then a module that requires it, then a generic active text.
                    if (had && wants && !selection.Contains(fam))
                    {
                        string why;
                        if (target.InUse.Contains(fam)) why = "بنود فيه مسجّلة";
                        else if (target.Extra.Contains(fam)) why = "مؤشر حسابات منطقة إضافية مسجّل";
                        else if (target.FromModules.Contains(fam)) why = "وحدة تشغيل مفعّلة تتطلبه";
                        else why = "فعّال";

                        result.KeptFamilies.Add(fam);
                        result.KeptFamilyNotes.Add("سيتم الحفاظ على " + title + " — يبقى مرئياً لأن " + why +
                            " لم تُمنَح بعدُ منطقة حسابات مستقلة للنشاط / الوحدة، فتعطيله يخفي بنوداً لا يملك المستخدم دليلاً على أنها بلا حركة.");
                        continue;
                    }
                    // Hidden case: the note includes the number of standard catalog entries when
                    // that number is above zero.
                    if (had && !wants)
                    {
                        var catalog = ChartFamilyService.CatalogCount(fam);
                        result.HiddenFamilies.Add(fam);
                        result.HiddenFamilyNotes.Add("سيختفي " + title + (catalog > 0 ? "، يضم " + catalog.ToString() + " بنداً قياسياً" : string.Empty) + " من الشاشات.");
                        continue;
                    }
                    // Added case. A family present on both sides and declared by the selection, or
                    // absent on both sides, produces no entry.
                    if (!had && wants)
                    {
                        result.AddedFamilies.Add(fam);
                        result.AddedFamilyNotes.Add("سيظهر تلقائياً " + title + " — منطقته فعّالة في نشاطك الجديد.");
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged as a warning, and all six collections are cleared so the
                // result never carries a partial delta. The change itself is not refused because
                // of this failure.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Accounting,
                    "BusinessType.ChartFamilyDelta",
                    null,
                    SettingsGroup,
                    "evaluate-delta",
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Warning);
                result.KeptFamilyNotes.Clear();
                result.HiddenFamilyNotes.Clear();
                result.AddedFamilyNotes.Clear();
                result.KeptFamilies.Clear();
                result.HiddenFamilies.Clear();
                result.AddedFamilies.Clear();
            }
        }

        /// <summary>
        /// Single-type form of SetSelection, with the same checks and side effects.
        /// </summary>
        public static BusinessTypeChangeResult Set(MelroliaBusinessType type, int userId)
        {
            return SetSelection(new[] { type }, userId);
        }

        /// <summary>
        /// Validates, evaluates and saves a new selection, then refreshes the dependent caches and
        /// records the chart-family change.
        /// </summary>
        public static BusinessTypeChangeResult SetSelection(IEnumerable<MelroliaBusinessType> types, int userId)
        {
            // Once initial setup is locked or a primary type is stored, changing it requires an
            // unlocked developer session.
            if (!(MelroliaDeveloperGate.IsSessionUnlocked) && (MelroliaFirstRunService.IsInitialSetupLocked || IsChosen))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("نشاط المنشأة مثبّت. تواصل مع فريق الدعم لتغييره."));
            }

            // When no user is logged in, the permission check is skipped. Otherwise the user needs
            // role 1 or Edit rights on AdminModule.
            if (Auth.CurrentUser != null &&
                Auth.CurrentUser.RoleID != 1 &&
                !PermissionService.Has("AdminModule", PermAction.Edit))
            {
                throw MelroliaErrorHandling.MarkUserFacing(new UnauthorizedAccessException("لا تملك صلاحية اختيار نشاط المنشأة."));
            }

            // The selection is sanitized, merged and evaluated against live usage.
            // EvaluateSelection sanitizes again, which leaves an already sanitized list unchanged.
            var selected = SanitizeSelection(types);
            var def = CombineAsDefinition(selected);
            var result = EvaluateSelection(selected);

            // A refusal is thrown before any setting is written, so a refused change leaves
            // storage as it was.
            if (result.IsRefused)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new BusinessTypeChangeRefusedException(result.RefusalMessage));
            }

            // The previous type, the previous key and the chart families are captured before
            // saving, so the audit can compare the state before and after.
            var previous = Current;
            var previousKey = SelectedDefinition.Key;
            var beforeFamilies = ChartFamilyService.SafeEffectiveFamilies();

            // Everything goes into one batch. The primary Key is written under BusinessTypeKey and
            // under Business.Type, the merged Key under SelectionSettingKey, and each effective
            // flag as 1 or 0. Example: [Retail, Manufacturing] with no kept flags writes Retail,
            // Retail,Manufacturing, Installments=1, Production=1, SerialNumbers=0.
            var pairs = new Dictionary<string, string>();
            var primaryKey = GetDefinition(selected[0]).Key;
            pairs[BusinessTypeKey] = primaryKey;
            pairs[SelectionSettingKey] = def.Key;
            {
                var legacy = primaryKey;
                pairs["Business.Type"] = legacy;
            }
            foreach (var kv in result.EffectiveBundle)
            {
                pairs[kv.Key] = kv.Value ? "1" : "0";
            }
            // The restaurant delivery default is written only when the helper returns a value and
            // no production order is open.
            var restaurantDeliveryBootstrap = RestaurantDeliveryBootstrapSetting(selected);
            if (restaurantDeliveryBootstrap != null && ReadSectorUsage().OpenProductionOrders == 0)
            {
                pairs["Restaurant.DeliveryDefault"] = restaurantDeliveryBootstrap;
            }

            // The batch is saved with a change text of the form old key ← new key (title),
            // attributed to userId.
            MelroliaSettingsService.SaveBatch(pairs, userId,
                "اختيار نشاط المنشأة: " + previousKey + " ← " + def.Key + " (" + def.Title + ")");

            // The cache is set to the new primary right after the save, under Gate.
            lock (Gate)
            {
                _cached = selected[0];
            }

            // Registered type invalidators and the measure module cache are reset, so dependent
            // code re-reads the new selection.
            InvokeTypeInvalidators();
            MeasureModuleGate.InvalidateCache();

            // The chart-family audit runs last; failures inside it are logged and do not undo the
            // save.
            RecordChartFamilyChange(previous, selected[0], beforeFamilies, userId);

            return result;
        }

        /// <summary>
        /// Chooses the initial Restaurant.DeliveryDefault from the selection. It returns 1 for
        /// Manufacturing or ReadyMixConcrete without Restaurant, and 0 for Restaurant without them.
        /// It returns null, leaving the setting untouched, for both, neither, Comprehensive or a
        /// null list. Example: [Restaurant, Retail] gives 0.
        /// </summary>
        private static string RestaurantDeliveryBootstrapSetting(IList<MelroliaBusinessType> selected)
        {
            if (selected == null || selected.Contains(MelroliaBusinessType.Comprehensive))
            {
                return null;
            }

            bool manufacturing = selected.Contains(MelroliaBusinessType.Manufacturing) ||
                                 selected.Contains(MelroliaBusinessType.ReadyMixConcrete);
            bool restaurant = selected.Contains(MelroliaBusinessType.Restaurant);
            if (manufacturing && !restaurant)
            {
                return "1";
            }
            if (restaurant && !manufacturing)
            {
                return "0";
            }
            return null;
        }

        /// <summary>
        /// Writes a FamilyChanged audit entry and notifies listeners when the effective chart
        /// families differ after the change.
        /// </summary>
        private static void RecordChartFamilyChange(MelroliaBusinessType from, MelroliaBusinessType to,
            ISet<string> beforeFamilies, int userId)
        {
            try
            {
                // The chart-family cache is cleared first, so the after-set is computed from the
                // settings just saved.
                ChartFamilyService.InvalidateCache();
                var afterFamilies = ChartFamilyService.SafeEffectiveFamilies();
                // Nothing is recorded when either set is null or empty, or when both sets hold the
                // same families.
                if (beforeFamilies == null || beforeFamilies.Count == 0 ||
                    afterFamilies.Count == 0 || beforeFamilies.SetEquals(afterFamilies))
                {
                    return;
                }

                new AuditTrailService(null).Log(
                    "Chart",
                    "FamilyChanged",
                    "Information",
                    "Business type changed from " + GetDefinition(from).Key + " to " +
                    GetDefinition(to).Key + ": families from [" + ChartFamilyService.ToCsv(beforeFamilies) +
                    "] to [" + ChartFamilyService.ToCsv(afterFamilies) + "]",
                    userId, null, null);

                // Listeners are notified with the source tag businessType, and only after the
                // audit entry has been written.
                ChartFamilyService.NotifyChanged("businessType");
            }
            catch (Exception ex)
            {
                // Failures in the audit or the notification are logged as warnings; the saved
                // selection stays in place.
                MelroliaErrorHandling.TryLogException(
                    ex,
                    MelroliaErrorCategory.Accounting,
                    "BusinessType.RecordSelectionAudit",
                    null,
                    SettingsGroup,
                    null,
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Warning);
            }
        }

        /// <summary>
        /// Clears the cached type and the installment probe so the next reads go to storage, then
        /// runs every registered invalidator outside the lock.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (Gate)
            {
                _cached = null;
                _explicitInstallmentsCached = null;
                _explicitInstallmentsAtUtc = DateTime.MinValue;
            }
            InvokeTypeInvalidators();
        }

        /// <summary>
        /// Adds a callback that is run whenever the business type changes or the cache is cleared.
        /// A null callback is ignored.
        /// </summary>
        public static void RegisterTypeInvalidator(string name, Action invalidate)
        {
            if (invalidate == null)
            {
                return;
            }
            lock (Gate)
            {
                // The owner is the given name, else the declaring type of the callback's method,
                // else "?". A second registration under the same owner is ignored, so the first
                // callback for that owner stays. Example: registering "Nav" twice keeps only the
                // first callback.
                var owner = name ?? invalidate.Method.DeclaringType?.Name ?? "?";
                for (int i = 0; i < TypeInvalidators.Count; i++)
                {
                    if (TypeInvalidators[i].Key == owner)
                    {
                        return;
                    }
                }
                TypeInvalidators.Add(new KeyValuePair<string, Action>(owner, invalidate));
            }
        }

        /// <summary>
        /// Runs a copy of the callback list taken under Gate, so registrations made during the run
        /// do not affect it. Each callback runs in its own try block: a failure is logged with its
        /// owner name and the remaining callbacks still run.
        /// </summary>
        private static void InvokeTypeInvalidators()
        {
            KeyValuePair<string, Action>[] snapshot;
            lock (Gate)
            {
                snapshot = TypeInvalidators.ToArray();
            }
            for (int i = 0; i < snapshot.Length; i++)
            {
                try
                {
                    snapshot[i].Value();
                }
                catch (Exception ex)
                {
                    MelroliaErrorHandling.TryLogException(
                        ex,
                        MelroliaErrorCategory.Ui,
                        "BusinessType.Invalidator." + snapshot[i].Key,
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        MelroliaErrorSeverity.Warning);
                }
            }
        }

        /// <summary>
        /// Owner and callback pairs in registration order, guarded by Gate.
        /// </summary>
        private static readonly List<KeyValuePair<string, Action>> TypeInvalidators =
            new List<KeyValuePair<string, Action>>();

        /// <summary>
        /// Setting that holds the comma-joined Keys of the whole selection, primary first, as
        /// SetSelection writes them.
        /// </summary>
        public const string SelectionSettingKey = "Business.Types";

        // Keys of the business type definitions above, as the quick-import profiles compare them.
        public const string RestaurantKey = "Restaurant";
        public const string ManufacturingKey = "Manufacturing";
        public const string ReadyMixConcreteKey = "ReadyMixConcrete";
        public const string ContractingKey = "Contracting";
        /// <summary>Services activity flag; its row text was not shipped, so it is its own name.</summary>
        public const string ServicesSettingKey = "ServicesSettingKey";

        /// <summary>
        /// Setting that lets an accounting office show inventory and POS screens. It is read with a
        /// default of false.
        /// </summary>
        public const string AccountingOfficeShowInventoryAndPosKey = "AccountingOffice.ShowInventoryAndPos";

        public static bool IsAccountingOfficeInventoryAndPosEnabled()
        {
            return MelroliaSettingsService.GetBool(AccountingOfficeShowInventoryAndPosKey, false);
        }

        /// <summary>
        /// Inventory is visible as soon as any selected type is not AccountingOffice. A selection
        /// of AccountingOffice alone needs the setting above. Example: [AccountingOffice] with the
        /// setting off gives false; [AccountingOffice, Retail] gives true.
        /// </summary>
        public static bool IsInventoryAndWarehousesVisible()
        {
            if (SelectedTypes.Any(t => t != MelroliaBusinessType.AccountingOffice))
            {
                return true;
            }

            return IsAccountingOfficeInventoryAndPosEnabled();
        }

        /// <summary>
        /// POS is on for the listed selling types. Contracting and ReadyMixConcrete are not listed,
        /// and AccountingOffice needs its inventory-and-POS setting. Example: [Contracting] alone
        /// gives false.
        /// </summary>
        public static bool IsPosVisible()
        {
            if (IsSelected(MelroliaBusinessType.General) ||
                IsSelected(MelroliaBusinessType.Retail) ||
                IsSelected(MelroliaBusinessType.Restaurant) ||
                IsSelected(MelroliaBusinessType.Pharmacy) ||
                IsSelected(MelroliaBusinessType.Tiles) ||
                IsSelected(MelroliaBusinessType.Manufacturing) ||
                IsSelected(MelroliaBusinessType.Comprehensive))
            {
                return true;
            }

            if (IsSelected(MelroliaBusinessType.AccountingOffice) && IsAccountingOfficeInventoryAndPosEnabled())
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Scale barcodes show only for General, Retail or Comprehensive, or for an accounting
        /// office with its setting on.
        /// </summary>
        public static bool IsBarcodeScalesVisible()
        {
            if (IsSelected(MelroliaBusinessType.General) ||
                IsSelected(MelroliaBusinessType.Retail) ||
                IsSelected(MelroliaBusinessType.Comprehensive))
            {
                return true;
            }

            return IsSelected(MelroliaBusinessType.AccountingOffice) && IsAccountingOfficeInventoryAndPosEnabled();
        }

        /// <summary>
        /// The price checker adds Pharmacy and Tiles to the scale-barcode types; an accounting
        /// office still needs its setting.
        /// </summary>
        public static bool IsPriceCheckerVisible()
        {
            if (IsSelected(MelroliaBusinessType.General) ||
                IsSelected(MelroliaBusinessType.Retail) ||
                IsSelected(MelroliaBusinessType.Pharmacy) ||
                IsSelected(MelroliaBusinessType.Tiles) ||
                IsSelected(MelroliaBusinessType.Comprehensive))
            {
                return true;
            }

            return IsSelected(MelroliaBusinessType.AccountingOffice) && IsAccountingOfficeInventoryAndPosEnabled();
        }

        /// <summary>
        /// Barcode labels follow inventory visibility, so every type except a pure accounting
        /// office shows them.
        /// </summary>
        public static bool IsBarcodeLabelsVisible()
        {
            return IsInventoryAndWarehousesVisible();
        }

        /// <summary>
        /// Preparation orders are listed for every type except Restaurant and AccountingOffice. A
        /// selection of Restaurant alone hides them, while [Restaurant, Retail] shows them.
        /// </summary>
        public static bool IsPrepOrdersVisible()
        {
            if (IsSelected(MelroliaBusinessType.General) ||
                IsSelected(MelroliaBusinessType.Retail) ||
                IsSelected(MelroliaBusinessType.Pharmacy) ||
                IsSelected(MelroliaBusinessType.Tiles) ||
                IsSelected(MelroliaBusinessType.Manufacturing) ||
                IsSelected(MelroliaBusinessType.Contracting) ||
                IsSelected(MelroliaBusinessType.ReadyMixConcrete) ||
                IsSelected(MelroliaBusinessType.Comprehensive))
            {
                return true;
            }

            return IsSelected(MelroliaBusinessType.AccountingOffice) && IsAccountingOfficeInventoryAndPosEnabled();
        }

        /// <summary>
        /// Expiry batches show for Pharmacy, Restaurant, General, Retail or Comprehensive, or for
        /// an accounting office with its setting on.
        /// </summary>
        public static bool IsExpiryBatchesVisible()
        {
            if (IsSelected(MelroliaBusinessType.Pharmacy) ||
                IsSelected(MelroliaBusinessType.Restaurant) ||
                IsSelected(MelroliaBusinessType.General) ||
                IsSelected(MelroliaBusinessType.Retail) ||
                IsSelected(MelroliaBusinessType.Comprehensive))
            {
                return true;
            }

            return IsSelected(MelroliaBusinessType.AccountingOffice) && IsAccountingOfficeInventoryAndPosEnabled();
        }

        /// <summary>
        /// Comprehensive, General, Retail and Tiles allow installments by default. A stored 0 or
        /// false hides them for every type. A stored 1 or true shows them for those types, and for
        /// others only when HasRealInstallmentSalesData agrees. Any other stored text uses the type
        /// rule. Example: Pharmacy with 1 stored depends on the data probe.
        /// </summary>
        public static bool IsInstallmentsVisible()
        {
            bool selectedAllows =
                IsSelected(MelroliaBusinessType.Comprehensive) ||
                IsSelected(MelroliaBusinessType.General) ||
                IsSelected(MelroliaBusinessType.Retail) ||
                IsSelected(MelroliaBusinessType.Tiles);

            var raw = MelroliaSettingsService.GetString("Feature.Installments", null);
            if (!string.IsNullOrWhiteSpace(raw))
            {
                var t = raw.Trim();
                if (t == "0" || t.Equals("False", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                if (t == "1" || t.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    if (selectedAllows)
                    {
                        return true;
                    }
                    return HasRealInstallmentSalesData();
                }
            }

            return selectedAllows;
        }

        /// <summary>
        /// Probes the database for installment data and caches the answer for 30 seconds under
        /// Gate. The lock is released during the query, so two threads can both query, and the one
        /// that finishes last sets the cached answer.
        /// </summary>
        private static bool HasRealInstallmentSalesData()
        {
            lock (Gate)
            {
                if (_explicitInstallmentsCached.HasValue &&
                    DateTime.UtcNow - _explicitInstallmentsAtUtc < TimeSpan.FromSeconds(30))
                {
                    return _explicitInstallmentsCached.Value;
                }
            }

            // Starts as true. It becomes false only when the query fails or the highest INV-/MOB-
            // number matches a tested pattern. A database that has not been applied returns false
            // at once, and that answer is not cached.
            bool has = true;
            try
            {
                if (!DatabaseAccess.IsDatabaseApplied)
                {
                    return false;
                }
                using (var db = new DatabaseAccess())
                {
                    // Any active installment plan makes the answer true without the invoice query.
                    if (InvoiceInstallmentService.CountActivePlans(db) > 0)
                    {
                        has = true;
                    }
                    else
                    {
                        // Otherwise the highest invoice number starting with INV- or MOB- (empty
                        // when there is none) is compared with fixed patterns. A match gives
                        // false; anything else, including empty, leaves true.
                        var maxInv = db.ExecuteScalar(
                            "SELECT COALESCE(MAX(InvNo), '') FROM invoice_header WHERE InvNo LIKE 'INV-%' OR InvNo LIKE 'MOB-%'",
                            null);
                        var s = maxInv == null || maxInv == DBNull.Value ? string.Empty : Convert.ToString(maxInv).Trim();
                        if (s.Equals("INV-000000", StringComparison.Ordinal) ||
                            s.StartsWith("INV-000000-", StringComparison.Ordinal) ||
                            (s.StartsWith("MOB-000000", StringComparison.Ordinal) && s.IndexOf("ReadyMixConcrete", StringComparison.OrdinalIgnoreCase) >= 0 &&
                             s.IndexOf("Tiles", StringComparison.OrdinalIgnoreCase) < 0 && s.IndexOf("General", StringComparison.OrdinalIgnoreCase) < 0 &&
                             s.IndexOf("Retail", StringComparison.OrdinalIgnoreCase) < 0 && s.IndexOf("Comprehensive", StringComparison.OrdinalIgnoreCase) < 0))
                        {
                            has = false;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // A failed query is cached as false for 30 seconds, the same way as any other
                // answer.
                has = false;
            }

            lock (Gate)
            {
                _explicitInstallmentsCached = has;
                _explicitInstallmentsAtUtc = DateTime.UtcNow;
            }
            return has;
        }

        /// <summary>
        /// Restaurant sale modes need Restaurant or Comprehensive; archived data or open work does
        /// not keep them visible.
        /// </summary>
        public static bool IsRestaurantSaleModesVisible()
        {
            return IsSelected(MelroliaBusinessType.Restaurant) ||
                   IsSelected(MelroliaBusinessType.Comprehensive);
        }

        /// <summary>
        /// Delivery sale mode follows inventory visibility, so it is on for every type except a
        /// pure accounting office.
        /// </summary>
        public static bool IsDeliverySaleModeVisible()
        {
            return IsInventoryAndWarehousesVisible();
        }

        /// <summary>
        /// True only when the selection is AccountingOffice alone and its inventory-and-POS setting
        /// is off.
        /// </summary>
        public static bool IsPureAccountingOffice()
        {
            return !IsInventoryAndWarehousesVisible();
        }

        /// <summary>
        /// Recipes or manufacturing show for Restaurant, Manufacturing, ReadyMixConcrete or
        /// Comprehensive.
        /// </summary>
        public static bool IsRecipesOrManufacturingVisible()
        {
            return IsSelected(MelroliaBusinessType.Restaurant) ||
                   IsSelected(MelroliaBusinessType.Manufacturing) ||
                   IsSelected(MelroliaBusinessType.ReadyMixConcrete) ||
                   IsSelected(MelroliaBusinessType.Comprehensive);
        }

        /// <summary>
        /// Investment property shows for Comprehensive, AccountingOffice or Contracting. Otherwise
        /// it shows when the effective chart families include InvestmentProperty or Receivables.
        /// Any exception while reading the families gives false.
        /// </summary>
        public static bool IsInvestmentPropertyVisible()
        {
            if (IsSelected(MelroliaBusinessType.Comprehensive) ||
                IsSelected(MelroliaBusinessType.AccountingOffice) ||
                IsSelected(MelroliaBusinessType.Contracting))
            {
                return true;
            }

            try
            {
                var fams = ChartFamilyService.SafeEffectiveFamilies();
                return fams != null && (fams.Contains(ChartFamilyService.InvestmentProperty) ||
                                        fams.Contains(ChartFamilyService.Receivables));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A blank key is visible. Installments, contracts and projects, inventory, measure units
        /// and warranty have rules of their own. A group that no definition declares is always
        /// visible. Any other group is visible only when the merged selection contains it.
        /// </summary>
        /// <summary>The group key of the measure (size/pack) features, as IsSectorGroupVisible tests it.</summary>

        public static bool IsSectorGroupVisible(string navGroupKey)
        {
            // A blank key is visible, so callers without a group key never hide anything.
            if (string.IsNullOrWhiteSpace(navGroupKey))
            {
                return true;
            }

            if (string.Equals(navGroupKey, "nav.installments", StringComparison.OrdinalIgnoreCase))
            {
                return IsInstallmentsVisible();
            }

            // Contracts and projects follow ContractsModuleGate: either the module is visible or
            // project or contract data exists, so existing data keeps both groups shown.
            if (string.Equals(navGroupKey, "nav.contracts", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(navGroupKey, "nav.projects", StringComparison.OrdinalIgnoreCase))
            {
                return ContractsModuleGate.IsProjectsAndContractsVisible() || ContractsModuleGate.HasAnyProjectOrContractData();
            }

            // nav.inventory is declared by no definition, so it needs this rule to avoid the
            // always-visible fallback below.
            if (string.Equals(navGroupKey, "nav.inventory", StringComparison.OrdinalIgnoreCase))
            {
                return IsInventoryAndWarehousesVisible();
            }

            // Measure units also open through MeasureModuleGate, even without Tiles or
            // Comprehensive.
            if (string.Equals(navGroupKey, "measure.units", StringComparison.OrdinalIgnoreCase))
            {
                return IsSelected(MelroliaBusinessType.Tiles) ||
                       IsSelected(MelroliaBusinessType.Comprehensive) ||
                       MeasureModuleGate.IsEnabled();
            }

            // Warranty first needs inventory. It then needs Comprehensive, the serial-number flag
            // (default off here) or an enabled warranty policy.
            if (string.Equals(navGroupKey, "eq.warranty", StringComparison.OrdinalIgnoreCase))
            {
                if (!IsInventoryAndWarehousesVisible())
                {
                    return false;
                }
                return IsSelected(MelroliaBusinessType.Comprehensive)
                    || MelroliaSettingsService.GetBool("Feature.SerialNumbers", false)
                    || Warranty.WarrantyPolicyService.IsEnabled();
            }

            // A group that no definition declares is always visible. Example: nav.items, used by
            // many forms below, falls into this case and returns true.
            if (!Defs.Any(d => d.SectorNavGroups.Contains(navGroupKey)))
            {
                return true;
            }

            // Otherwise the merged selection decides. Example: nav.readymix with [Manufacturing]
            // gives false, and with [ReadyMixConcrete] gives true.
            return SelectedDefinition.SectorNavGroups.Contains(navGroupKey);
        }

        /// <summary>
        /// Maps form keys to the nav group that governs them in IsSectorKeyVisible; lookups ignore
        /// case. Keys that also sit in one of the sets checked earlier are decided by that set, so
        /// their entry here is not reached there.
        /// </summary>
        private static readonly Dictionary<string, string> SectorKeyToNavGroup =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "frmResturantRecipe", "nav.restaurant" },
                { "frmResturantRecipes", "nav.restaurant" },
                { "frmResturantRecipeCost", "nav.restaurant" },
                { "frmResturantWasteAllowance", "nav.restaurant" },
                { "frmResturantWasteAllowances", "nav.restaurant" },
                { "frmResturantWasteAllowanceMaintenance", "nav.restaurant" },
                { "frmSmartRestaurant", "nav.restaurant" },

                { "frmPharmacySafetyAlert", "purchase.pharmacy" },
                { "frmPharmacyItemCard", "purchase.pharmacy" },
                { "frmPharmacyPosWindow", "purchase.pharmacy" },
                { "frmPharmacyFreePosWindow", "purchase.pharmacy" },

                { "frmProSheet", "nav.manufacturing" },
                { "frmProOrder", "nav.manufacturing" },
                { "frmProMat", "nav.manufacturing" },

                { "frmRentCalc", "nav.installments" },
                { "frmRentPeriod", "nav.installments" },
                { "frmRentOrder", "nav.installments" },
                { "frmRentSchedule", "nav.installments" },
                { "rr", "nav.installments" },
                { "RentalPaymentUpdateForm", "nav.installments" },

                { "frmMeasureProductType", "measure.units" },
                { "frmItemMeasure", "measure.units" },
                { "frmSalesInvoiceMeasure", "measure.units" },

                { "frmMeterPaymentItemCard", "nav.contracts" },
                { "MeterPaymentQuantityForm", "nav.contracts" },
                { "MeterRate", "nav.contracts" },
                { "frmMeterChoiseForDelet", "nav.contracts" },
                { "frmMeterInvoice", "nav.contracts" },
                { "frmPeriodicalMeterPayment", "nav.contracts" },
                { "frmReceivePeriodicalMeter", "nav.contracts" },
                { "frmPeriodicalContractPayment", "nav.contracts" },
                { "frmPeriodicalRentPayment", "nav.contracts" },
                { "frmStagedConstructionContractLead", "nav.contracts" },
                { "frmContractPriceQuote", "nav.contracts" },

                { "frmWinWorkItem", "nav.projects" },
                { "frmWinContractExecutionStage", "nav.projects" },

                { "frmTiledSalesInvoice", "nav.items" },
                { "frmTiledSalesInvoiceR", "nav.items" },
                { "frmItemsTiledOpening", "nav.items" },
                { "frmTiledSalesReturnInvoice", "nav.items" },
                { "frmTiledSalesReturnInvoiceR", "nav.items" },
                { "frmTiledSalesReturnOpening", "nav.items" },
                { "frmTiledInvoiceSettings", "nav.items" },
                { "frmSteelTruckMeasureLoadingReport", "nav.items" },
                { "frmClsSalesInvoiceMeasureM", "nav.items" },
                { "frmClsSalesReturnInvoiceMeasureM", "nav.items" },

                { "frmReadyMixSupplier", "nav.readymix" },
                { "frmReadyMixPump", "nav.readymix" },
                { "frmReadyMixPumpAssignment", "nav.readymix" },
                { "frmReadyMixTruck", "nav.readymix" },
                { "frmReadyMixConcreteType", "nav.readymix" },
                { "frmReadyMixCapacity", "nav.readymix" },
                { "frmReadyMixPlan", "nav.readymix" },
                { "frmReadyMixPlanning", "nav.readymix" },
                { "frmReadyMixTickets", "nav.readymix" },
                { "frmReadyMixLoads", "nav.readymix" },
                { "frmReadyMixLoading", "nav.readymix" },
                { "frmReadyMixError", "nav.readymix" },
                { "frmReadyMixReceipt", "nav.readymix" },
                { "frmReadyMixDiscountSettings", "nav.readymix" },
                { "frmReadyMixReports", "nav.readymix" },

                { "frmResturantTable", "nav.restaurant" },
                { "frmResturantRestaurantOrder", "nav.restaurant" },
                { "frmResturantRestaurantOrders", "nav.restaurant" },
                { "frmResturantRestauranOrderPending", "nav.restaurant" },
                { "frmResturantPendingRestaurantOrders", "nav.restaurant" },
                { "frmResturantSpot", "nav.restaurant" },
                { "frmResturantSpotsDelivery", "nav.restaurant" },
                { "frmResturantPosWindow", "nav.restaurant" },
                { "frmResturantPOS", "nav.restaurant" },
                { "frmResturantShawrmaOrderDelivery", "nav.restaurant" },
                { "frmResturantShawrmaOrderDeliveryPos", "nav.restaurant" },
                { "frmDeliveryCaptain", "nav.restaurant" },
                { "frmResturantAdditionalVoucher", "nav.restaurant" },
                { "frmResturantKitchen", "nav.restaurant" },
                { "frmResturantQuickSale", "nav.restaurant" },
                { "frmResturantQuickLunch", "nav.restaurant" },
                { "frmResturantShawarmaConfig", "nav.restaurant" },
                { "frmResturantShawarmaPlanner", "nav.restaurant" },
                { "frmSalesInvoiceHamburger", "nav.restaurant" },
                { "frmSalesInvoiceOrderR", "nav.restaurant" },
                { "frmSalesInvoiceSpot", "nav.restaurant" },
                { "frmSalesInvoiceShlinpr", "nav.restaurant" },
                { "frmSalesReturnInvoiceShawrma", "nav.restaurant" },

                { "frmSalesInvoice", "nav.items" },
                { "frmSalesInvoiceR", "nav.items" },
                { "frmSalesInvoiceLastDoneR", "nav.items" },
                { "frmSalesInvoice6x2", "nav.items" },
                { "frmSalesInvoiceVertical", "nav.items" },
                { "frmSalesInvoiceTable", "nav.items" },
                { "frmSalesInvoiceAllStore", "nav.items" },
                { "frmSalesInvoiceHorizontal", "nav.items" },
                { "frmSalesInvoiceAllProduct", "nav.items" },
                { "frmSalesInvoiceAllPos", "nav.items" },
                { "frmSalesInvoiceTotalLabel", "nav.items" },
                { "frmSalesInvoiceTotalLabelR", "nav.items" },
                { "frmSalesInvoicePrint", "nav.items" },
                { "frmSalesInvoiceTotalPrint", "nav.items" },
                { "frmSalesInvoiceSettings", "nav.items" },
                { "frmSalesInvoiceSettingsR", "nav.items" },
                { "frmSalesInvoiceSettingsAllStore", "nav.items" },
                { "frmSalesInvoiceSettingsLast", "nav.items" },
                { "frmSalesInvoiceSetting", "nav.items" },
                { "frmSalesReturnInvoice_1", "nav.items" },
                { "frmSalesReturnInvoice_1R", "nav.items" },
                { "frmSalesReturnInvoice_2", "nav.items" },
                { "frmSalesReturnInvoice_3", "nav.items" },
                { "frmSalesReturnInvoice_3R", "nav.items" },
                { "frmSalesReturnInvoice_4", "nav.items" },
                { "frmSalesReturnInvoice_5", "nav.items" },
                { "frmSalesReturnInvoice_6", "nav.items" },
                { "frmSalesReturnInvoice_7", "nav.items" },
                { "frmSalesReturnInvoice", "nav.items" },
                { "frmSalesReturnInvoiceR", "nav.items" },
                { "frmItems", "nav.items" },
                { "frmItemsR", "nav.items" },
                { "frmItemsOwnerR", "nav.items" },
                { "frmItemStoreR", "nav.items" },
                { "frmItemsMaterialsR", "nav.items" },
                { "frmItemsMaterialsRShawrma", "nav.items" },
                { "frmWorkOrder", "nav.items" },
                { "frmItemWithdrawalOrder", "nav.items" },
                { "frmItemWithdrawalOrdersR", "nav.items" },
                { "frmItemRequestOrder", "nav.items" },
                { "frmItemRequestOrderR", "nav.items" },
                { "frmItemRequestOrders", "nav.items" },
                { "frmItemRequestOrdersR", "nav.items" },
                { "frmOpening", "nav.items" },
                { "frmOpeningR", "nav.items" },
                { "frmItemsImage", "nav.items" },
                { "frmItemsImageR", "nav.items" },
                { "frmItemsGroup", "nav.items" },
                { "frmCopyItemsR", "nav.items" },
                { "frmCopyR", "nav.items" }
            };

        /// <summary>
        /// POS forms; IsSectorKeyVisible shows them when IsPosVisible is true.
        /// </summary>
        private static readonly HashSet<string> PosOnlyKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "frmPOS", "frmPOS_New", "frmPOSPharmacy", "frmPOSReturn", "frmPosStatistics",
            "frmPosProviderSettingBase", "frmPOSTilesMenu", "frmTilesSave", "frmTilesReturnSave",
            "frmResturantMenu", "frmResturantChashierWork", "frmResturantChashierWorkRemain",
            "frmResturantShifts", "frmResturantShiftEmployees", "frmResturantCaptainMenu",
            "frmResturantCaptainMenuR", "frmResturantSpotSetting", "frmPreparationOrderForm"
        };

        /// <summary>
        /// Workshop forms. They show with Manufacturing or Comprehensive selected and
        /// Feature.Production on (default on). Otherwise only the ones that are archive reports
        /// show, and only while manufacturing data exists.
        /// </summary>
        private static readonly HashSet<string> WorkshopOnlyKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "frmSteelShurtersMeasureMenu",
            "frmWorkJobCard", "frmWorkOrder", "frmJobCard", "frmJobCardSetting",
            "frmMachinesMenu", "frmMachinesWork", "frmMachines",
            "frmWorkShopCutsMenu", "frmMachineCuts", "frmMachineCutspos", "frmMachineGetBatch",
            "frmStdPaintFilling", "frmHrEmployeeSalarayForNightShift",
            "frmIronRollsMeasureMenu", "frmIronRollMeasureStockEntry", "frmSteelRollMeasureList", "frmSteelRollMeasureReceipt",
            "frmSteelPipesMeasureMenu", "frmSteelPipeMeasureList", "frmSteelPipeMeasureReceipt",
            "frmIronMaterials", "frmIronMaterialRatios", "frmIron30Tons",
            "frmSalesInvoiceMeasureM", "frmSalesReturnInvoiceMeasure",
            "frmSteelQualityReport"
        };

        /// <summary>
        /// Investment property forms, governed by IsInvestmentPropertyVisible.
        /// </summary>
        private static readonly HashSet<string> InvestmentPropertyKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "frmPropertyUnit", "frmPropertyUnitPricing", "frmPropertyAccountIntegrity", "frmPropertyOwnerPayout"
            };

        /// <summary>
        /// Forms for ongoing work. In IsSectorKeyVisible they remain reachable for a hidden group
        /// while MelroliaSectorArchive reports open work in that group.
        /// </summary>
        private static readonly HashSet<string> OpenWorkFormKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "frmResturantRestaurantOrder", "frmResturantRestaurantOrders",
                "frmResturantRestauranOrderPending", "frmResturantPendingRestaurantOrders",
                "frmResturantSpotsDelivery", "frmResturantShawrmaOrderDelivery",
                "frmResturantChashierWork", "frmResturantChashierWorkRemain", "frmResturantShifts",
                "rr", "RentalPaymentUpdateForm", "frmRentSchedule", "frmRentOrder",
                "frmRentPeriod", "frmRentCalc", "frmMeterInvoice",
                "frmPeriodicalMeterPayment", "frmReceivePeriodicalMeter",
                "frmPeriodicalContractPayment", "frmPeriodicalRentPayment", "MeterPaymentQuantityForm",
                "frmResturantKitchen", "frmResturantChefPrep", "frmPosStatistics",
                "frmPOS", "frmPOS_New", "frmPOSPharmacy", "frmPOSReturn",
                "frmResturantPOS", "frmResturantShawrmaOrderDeliveryPos", "frmResturantPosWindow",
                "frmPharmacyPosWindow", "frmPharmacyFreePosWindow",
                "frmResturantSpot", "frmResturantQuickSale", "frmResturantQuickLunch",
                "frmResturantShawarmaPlanner", "frmPOSTilesMenu", "frmTilesSave", "frmTilesReturnSave",
                "frmResturantMenu", "frmDeliveryCaptain",
                "frmResturantCaptainMenu", "frmResturantCaptainMenuR", "frmPreparationOrderForm",
                "frmSalesInvoiceSpot", "frmSalesInvoiceShlinpr",
                "frmReadyMixTickets", "frmReadyMixLoads", "frmReadyMixLoading",
                "frmReadyMixError", "frmReadyMixReceipt"
            };

        /// <summary>
        /// Forms that need inventory and warehouses. They are checked after the narrower sets, so a
        /// key also in PosOnlyKeys or WorkshopOnlyKeys, such as frmPOS or frmWorkOrder, follows
        /// those earlier rules.
        /// </summary>
        private static readonly HashSet<string> InventoryAndWarehouseOnlyKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "frmTrackingBins", "frmWarehouses", "frmWarehouseCustody",
                "frmSalesInvoice", "frmSalesInvoiceR",
                "frmSalesInvoice6x2", "frmSalesInvoiceVertical", "frmSalesInvoiceTable",
                "frmSalesInvoiceAllStore", "frmSalesInvoiceHorizontal",
                "frmSalesInvoiceAllProduct", "frmSalesInvoiceAllPos",
                "frmSalesInvoiceTotalLabel", "frmSalesInvoiceTotalLabelR",
                "frmSalesInvoicePrint", "frmSalesInvoiceTotalPrint",
                "frmSalesInvoiceSettings", "frmSalesInvoiceSettingsR",
                "frmSalesInvoiceSettingsAllStore", "frmSalesInvoiceSettingsLast",
                "frmSalesInvoiceSetting",
                "frmResturantRestaurantOrder", "frmResturantRestaurantOrders",
                "frmResturantRestauranOrderPending", "frmResturantPendingRestaurantOrders",
                "frmResturantSpotsDelivery", "frmResturantShawrmaOrderDelivery",
                "frmResturantChashierWork", "frmResturantChashierWorkRemain", "frmResturantShifts",
                "frmResturantShiftEmployees", "frmResturantCaptainMenu", "frmResturantCaptainMenuR",
                "frmResturantSpotSetting", "frmSalesInvoiceHamburger", "frmSalesInvoiceOrderR",
                "frmResturantTable", "frmResturantFeeSetting", "frmResturantSpot",
                "frmResturantWasteAllowances", "frmResturantWasteAllowanceMaintenance", "frmResturantWasteAllowance",
                "frmReadyMixSupplier", "frmReadyMixPump", "frmReadyMixPumpAssignment", "frmReadyMixTruck",
                "frmReadyMixConcreteType", "frmReadyMixCapacity", "frmReadyMixPlan", "frmReadyMixPlanning",
                "frmReadyMixTickets", "frmReadyMixLoads", "frmReadyMixLoading", "frmReadyMixError",
                "frmReadyMixReceipt", "frmReadyMixDiscountSettings", "frmReadyMixReports",
                "frmResturantAdditionalVoucher", "frmResturantKitchen",
                "frmResturantQuickSale", "frmResturantQuickLunch", "frmResturantShawarmaConfig",
                "frmPosProviderSettingBase", "frmResturantShawarmaPlanner", "frmResturantMenu",
                "frmResturantChefPrep", "frmResturantPosWindow",
                "frmSalesInvoiceSpot", "frmSalesInvoiceShlinpr",
                "frmSalesReturnInvoice_1", "frmSalesReturnInvoice_1R", "frmSalesReturnInvoice_2",
                "frmSalesReturnInvoice_3", "frmSalesReturnInvoice_3R",
                "frmSalesReturnInvoice_4", "frmSalesReturnInvoice_5", "frmSalesReturnInvoice_6",
                "frmSalesReturnInvoice_7", "frmSalesReturnInvoice",
                "frmSalesReturnInvoiceR", "frmSalesReturnInvoiceShawrma",
                "frmPOS", "frmPOS_New", "frmPOSPharmacy", "frmPOSReturn", "frmPosStatistics",
                "frmResturantPOS", "frmResturantShawrmaOrderDeliveryPos", "frmResturantPosWindow",
                "frmPharmacyPosWindow", "frmPharmacyFreePosWindow", "frmDeliveryCaptain",
                "frmResturantAdditionalVoucher",
                "frmPharmacySafetyAlert", "frmPharmacyItemCard",
                "frmItemsTiledOpening", "frmTiledSalesInvoice", "frmTiledSalesInvoiceR",
                "frmTiledSalesReturnInvoice", "frmTiledSalesReturnInvoiceR",
                "frmTiledSalesReturnOpening", "frmTiledInvoiceSettings",
                "frmSteelTruckMeasureLoadingReport", "frmClsSalesInvoiceMeasureM",
                "frmClsSalesReturnInvoiceMeasureM", "frmSalesInvoiceMeasure", "frmItemMeasure",
                "frmMeasureProductType", "frmOpening", "frmOpeningR",
                "frmItems", "frmItemsR", "frmItemsOwnerR", "frmItemStoreR",
                "frmItemsMaterialsR", "frmItemsMaterialsRShawrma", "frmWorkOrder",
                "frmItemWithdrawalOrder",
                "frmItemWithdrawalOrdersR", "frmItemRequestOrder", "frmItemRequestOrderR",
                "frmItemRequestOrders", "frmItemRequestOrdersR",
                "frmItemsImage", "frmItemsImageR", "frmItemsGroup",
                "frmCopyItemsR", "frmCopyR",
                "frmMachinesWork", "frmJobCard", "frmJobCardSetting",
                "MeterPaymentQuantityForm", "MeterRate", "frmMeterChoiseForDelet", "frmMeterInvoice",
                "frmPeriodicalMeterPayment", "frmReceivePeriodicalMeter",
                "frmPeriodicalContractPayment", "frmPeriodicalRentPayment",
                "frmStagedConstructionContractLead", "frmContractPriceQuote",
                "frmIronMaterials", "frmIronMaterialRatios", "frmIron30Tons",
                "frmSteelShurtersMeasureMenu", "frmMachinesMenu", "frmMachines",
                "frmWinWorkItem", "frmWinContractExecutionStage",
                "frmProSheet", "frmProOrder", "frmProMat",
                "frmWorkShopCutsMenu", "frmMachineCuts", "frmMachineCutspos",
                "frmStdPaintFilling", "frmMachineGetBatch", "frmHrEmployeeSalarayForNightShift",
                "frmIronRollsMeasureMenu", "frmIronRollMeasureStockEntry",
                "frmSteelRollMeasureList", "frmSteelRollMeasureReceipt",
                "frmSteelPipesMeasureMenu", "frmSteelPipeMeasureList",
                "frmSteelPipeMeasureReceipt", "frmSteelQualityReport",
                "frmContractsSuppliers", "frmContractSuppliers"
            };

        /// <summary>
        /// Report forms that stay visible for a hidden group while MelroliaSectorArchive still
        /// holds data for it.
        /// </summary>
        private static readonly HashSet<string> ArchiveReportKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "frmResturantShawarmaOrderDelivery", "frmExpiryBatchesReport",
                "frmSteelQualityReport", "frmStagedConstructionContractLead", "frmContractPriceQuote",
                "frmResturantAdditionalVoucher", "frmPharmacySafetyAlert"
            };

        /// <summary>
        /// Decides whether one form key is shown. Checks run in a fixed order and the first match
        /// decides, so moving a key between sets or reordering the checks changes its visibility.
        /// Keys with no rule are visible.
        /// </summary>
        public static bool IsSectorKeyVisible(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return true;
            }

            var trimmed = key.Trim();

            // The product gallery form is always hidden on this path.
            if (string.Equals(trimmed, ProductGalleryGate.FormName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // The database preparation form needs an administrator working in an unlocked
            // developer session.
            if (string.Equals(trimmed, SettingsUisDatabasePreparationGate.FormName, StringComparison.OrdinalIgnoreCase))
            {
                return Permission.PermissionService.IsCurrentUserAdministrator
                       && MelroliaDeveloperGate.IsSessionUnlocked;
            }

            if (InvestmentPropertyKeys.Contains(trimmed))
            {
                return IsInvestmentPropertyVisible();
            }

            if (WorkshopOnlyKeys.Contains(trimmed))
            {
                if ((IsSelected(MelroliaBusinessType.Manufacturing) || IsSelected(MelroliaBusinessType.Comprehensive)) &&
                    MelroliaSettingsService.GetBool("Feature.Production", true))
                {
                    return true;
                }
                // Without production, a workshop form stays only if it is also an archive report
                // and the manufacturing group has data. Example: frmSteelQualityReport can stay;
                // frmMachines cannot.
                return ArchiveReportKeys.Contains(trimmed) &&
                       MelroliaSectorArchive.HasSectorData("nav.manufacturing");
            }

            if (string.Equals(trimmed, "frmContractsMeterWorker", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "frmContractsHumanResources", StringComparison.OrdinalIgnoreCase))
            {
                return ContractsModuleGate.IsDriversAndWorkersVisible();
            }

            if (string.Equals(trimmed, "frmExpiryBatchesReport", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "frmOpenOrdersStockOutReport", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "frmPharmacyExpirationReport", StringComparison.OrdinalIgnoreCase))
            {
                return IsExpiryBatchesVisible();
            }

            if (PosOnlyKeys.Contains(trimmed))
            {
                return IsPosVisible();
            }

            if (string.Equals(trimmed, "frmBatch", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "FormPickingStatus", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "frmContractStorageAccount", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "FormAssetMaintenance", StringComparison.OrdinalIgnoreCase))
            {
                return IsInventoryAndWarehousesVisible();
            }

            if (string.Equals(trimmed, "frmBarcodeUsageSetting", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "frmBarcodeScaleSetting", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "frmBarcodeScaleImport", StringComparison.OrdinalIgnoreCase))
            {
                return IsBarcodeScalesVisible();
            }

            if (string.Equals(trimmed, "frmScannerPriceChecker", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "frmPriceChecker", StringComparison.OrdinalIgnoreCase))
            {
                return IsPriceCheckerVisible();
            }

            if (string.Equals(trimmed, "frmBarcodeLabels", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "frmBarcodeLabelsOpening", StringComparison.OrdinalIgnoreCase))
            {
                return IsBarcodeLabelsVisible();
            }

            if (string.Equals(trimmed, "frmPreparationOrders", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(trimmed, "frmPreparationOrdersR", StringComparison.OrdinalIgnoreCase))
            {
                return IsPrepOrdersVisible();
            }

            if (InventoryAndWarehouseOnlyKeys.Contains(trimmed))
            {
                return IsInventoryAndWarehousesVisible();
            }

            // Keys with no group mapping are visible.
            string group;
            if (!SectorKeyToNavGroup.TryGetValue(trimmed, out group))
            {
                return true;
            }

            // Ready-mix forms need ReadyMixConcrete or Comprehensive selected; open work and
            // archived data do not keep them.
            if (string.Equals(group, "nav.readymix", StringComparison.OrdinalIgnoreCase))
            {
                return IsSelected(MelroliaBusinessType.ReadyMixConcrete) ||
                       IsSelected(MelroliaBusinessType.Comprehensive);
            }

            if (string.Equals(group, "measure.units", StringComparison.OrdinalIgnoreCase))
            {
                return IsSectorGroupVisible("measure.units");
            }

            if (string.Equals(group, "eq.warranty", StringComparison.OrdinalIgnoreCase))
            {
                return IsSectorGroupVisible("eq.warranty");
            }

            if (string.Equals(group, "nav.installments", StringComparison.OrdinalIgnoreCase))
            {
                return IsInstallmentsVisible();
            }

            // Pharmacy forms need Pharmacy or Comprehensive selected.
            if (string.Equals(group, "purchase.pharmacy", StringComparison.OrdinalIgnoreCase))
            {
                return IsSelected(MelroliaBusinessType.Pharmacy) ||
                       IsSelected(MelroliaBusinessType.Comprehensive);
            }

            // Project and contract forms both use the nav.projects rule, which is the contracts
            // gate in IsSectorGroupVisible.
            if (string.Equals(group, "nav.projects", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(group, "nav.contracts", StringComparison.OrdinalIgnoreCase))
            {
                return IsSectorGroupVisible("nav.projects");
            }

            // Manufacturing forms also accept ReadyMixConcrete here, and Feature.Production
            // defaults to on. Otherwise open-work forms stay while work is open, and reports stay
            // while data exists.
            if (string.Equals(group, "nav.manufacturing", StringComparison.OrdinalIgnoreCase))
            {
                if ((IsSelected(MelroliaBusinessType.Manufacturing) ||
                     IsSelected(MelroliaBusinessType.ReadyMixConcrete) ||
                     IsSelected(MelroliaBusinessType.Comprehensive)) &&
                    MelroliaSettingsService.GetBool("Feature.Production", true))
                {
                    return true;
                }
                if (OpenWorkFormKeys.Contains(trimmed) &&
                    MelroliaSectorArchive.HasOpenWork(group))
                {
                    return true;
                }
                return ArchiveReportKeys.Contains(trimmed) &&
                       MelroliaSectorArchive.HasSectorData(group);
            }

            // Remaining groups use IsSectorGroupVisible, then the open-work and archive fallbacks.
            // Example: frmResturantRecipe with only Retail selected is hidden; it is neither an
            // open-work form nor an archive report.
            if (IsSectorGroupVisible(group))
            {
                return true;
            }

            if (OpenWorkFormKeys.Contains(trimmed) && MelroliaSectorArchive.HasOpenWork(group))
            {
                return true;
            }

            return ArchiveReportKeys.Contains(trimmed) && MelroliaSectorArchive.HasSectorData(group);
        }

        /// <summary>
        /// Visibility check for a form with an optional menu group. The gallery and preparation
        /// forms always go through IsSectorKeyVisible, even for Comprehensive; for any other form,
        /// Comprehensive shows everything.
        /// </summary>
        public static bool IsFormVisibleForCurrentModel(string formName, string group = null)
        {
            if (!string.IsNullOrWhiteSpace(formName))
            {
                var trimmedName = formName.Trim();
                if (string.Equals(trimmedName, ProductGalleryGate.FormName, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(trimmedName, SettingsUisDatabasePreparationGate.FormName, StringComparison.OrdinalIgnoreCase))
                {
                    return IsSectorKeyVisible(trimmedName);
                }
            }

            if (IsSelected(MelroliaBusinessType.Comprehensive))
            {
                return true;
            }

            // A form listed in any sector set or in the map is decided by IsSectorKeyVisible, and
            // the group argument is ignored.
            if (!string.IsNullOrWhiteSpace(formName))
            {
                var nm = formName.Trim();
                if (SectorKeyToNavGroup.ContainsKey(nm) ||
                    PosOnlyKeys.Contains(nm) ||
                    InventoryAndWarehouseOnlyKeys.Contains(nm) ||
                    InvestmentPropertyKeys.Contains(nm) ||
                    WorkshopOnlyKeys.Contains(nm))
                {
                    return IsSectorKeyVisible(nm);
                }
            }

            // Otherwise the listed line groups and InventoryManagement decide. Restaurant lines
            // also stay while restaurant data or open work exists.
            if (!string.IsNullOrWhiteSpace(group))
            {
                var g = group.Trim();
                if (string.Equals(g, "line.restaurant", StringComparison.OrdinalIgnoreCase))
                {
                    return IsSelected(MelroliaBusinessType.Restaurant) ||
                           IsSectorGroupVisible("nav.restaurant") ||
                           MelroliaSectorArchive.HasSectorData("nav.restaurant") ||
                           MelroliaSectorArchive.HasOpenWork("nav.restaurant");
                }

                if (string.Equals(g, "line.pharmacy", StringComparison.OrdinalIgnoreCase))
                {
                    return IsSelected(MelroliaBusinessType.Pharmacy) ||
                           IsSectorGroupVisible("purchase.pharmacy");
                }

                if (string.Equals(g, "line.contracts", StringComparison.OrdinalIgnoreCase))
                {
                    return IsSectorGroupVisible("nav.projects");
                }

                if (string.Equals(g, "line.warranty", StringComparison.OrdinalIgnoreCase))
                {
                    return IsSectorGroupVisible("eq.warranty");
                }

                if (string.Equals(g, "InventoryManagement", StringComparison.OrdinalIgnoreCase))
                {
                    return IsInventoryAndWarehousesVisible();
                }
            }

            // For any other group, a blank form name is visible. Otherwise IsSectorKeyVisible
            // decides, and it shows keys that no rule covers.
            return string.IsNullOrWhiteSpace(formName) || IsSectorKeyVisible(formName.Trim());
        }

        /// <summary>
        /// Accounting office mode also turns on through the fiscal year policy, not only through
        /// the selection.
        /// </summary>
        public static bool IsAccountingOfficeMode()
        {
            return IsSelected(MelroliaBusinessType.AccountingOffice) ||
                   FiscalYears.DaqiqFiscalYearPolicyService.IsAccountingOfficeMode(null);
        }

        /// <summary>
        /// Decides whether a role is offered for the current selection. It matches role IDs and
        /// substrings of the role name, and the first matching rule decides.
        /// </summary>
        public static bool IsRoleVisible(int roleId, string roleName)
        {
            // These role IDs are always visible; after this check, Comprehensive shows every role.
            if (roleId == 1 || roleId == 2 || roleId == 6 || roleId == 8 || roleId == 19 || roleId == 20)
            {
                return true;
            }

            if (IsSelected(MelroliaBusinessType.Comprehensive))
            {
                return true;
            }

            // Name checks use IndexOf with OrdinalIgnoreCase, so any substring counts, and a null
            // name matches no substring.
            var name = (roleName ?? string.Empty).Trim();

            // Role 18 and accounting names need accounting office mode.
            if (roleId == 18 ||
                name.IndexOf("محاسب", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("محاسبة", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IsAccountingOfficeMode() || IsSelected(MelroliaBusinessType.AccountingOffice);
            }

            // Names with any of these three substrings are always visible.
            if (name.IndexOf("عميل", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("مورد", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("مندوب", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            // Role 7 and POS names follow IsPosVisible.
            if (roleId == 7 ||
                name.IndexOf("بائع", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("POS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IsPosVisible();
            }

            // Role 10 and matching names follow price-checker visibility.
            if (roleId == 10 || name.IndexOf("فاحص", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IsPriceCheckerVisible();
            }

            // Role 5 and matching names follow inventory visibility.
            if (roleId == 5 ||
                name.IndexOf("ترتيب", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("batch", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IsInventoryAndWarehousesVisible();
            }

            // Roles 11–13 and ready-mix names need ReadyMixConcrete itself; Comprehensive was
            // already accepted above.
            if (roleId == 11 || roleId == 12 || roleId == 13 ||
                name.IndexOf("الخرسانة", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("وردية", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("المضخة", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("الشاحنة", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("تذكرة", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("تذاكر", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("إمالة", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IsSelected(MelroliaBusinessType.ReadyMixConcrete);
            }

            // Roles 9 and 14 and matching names show with Manufacturing. Otherwise they follow
            // Feature.Production, read here with a default of off.
            if (roleId == 9 || roleId == 14 ||
                name.IndexOf("مراقب", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("فني", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("доц", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("ميزان", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("معايرة", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                if (IsSelected(MelroliaBusinessType.Manufacturing))
                {
                    return true;
                }
                return MelroliaSettingsService.GetBool("Feature.Production", false);
            }

            // Role 15 and matching names need Contracting or an enabled contracts module.
            if (roleId == 15 ||
                name.IndexOf("مقاول", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("عقد", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Karim", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Kareem", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("طرف", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IsSelected(MelroliaBusinessType.Contracting) || ContractsModuleGate.IsEnabled();
            }

            // Names with these substrings need Pharmacy.
            if (name.IndexOf("صيد", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("صيدلي", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("صنف مضاد", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IsSelected(MelroliaBusinessType.Pharmacy);
            }

            // Role 16 and matching names need Tiles or the measure module. The substrings are
            // short, so many names are caught here before the later rules.
            if (roleId == 16 ||
                name.IndexOf("موظ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("كهربائ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("مفت", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("قياس", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Store", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IsSelected(MelroliaBusinessType.Tiles) ||
                       MeasureModuleGate.IsEnabled();
            }

            // Names with these substrings need Restaurant or a visible restaurant group.
            if (name.IndexOf("مرافق", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("Utility", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("لوحة", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("عدادات", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("ميقاتية", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("دليل", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("KDS", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return IsSelected(MelroliaBusinessType.Restaurant) || IsSectorGroupVisible("nav.restaurant");
            }

            // In a pure accounting office, roles 3 and 4 and names with these substrings are
            // hidden. Every role that reaches the end is visible.
            if (IsPureAccountingOffice())
            {

                if (roleId == 3 || roleId == 4 ||
                    name.IndexOf("مستودع", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    name.IndexOf("الموظف التنفيذي", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Removes, in place, the rows of roles that IsRoleVisible hides, then calls AcceptChanges
        /// so the removals are not left pending. Rows for preserveRoleId, or for roles referenced
        /// in LoadRolesInUse, are always kept. A null table or one without RoleID is left alone.
        /// </summary>
        public static void FilterRolesDataTable(DataTable table, int? preserveRoleId = null)
        {
            if (table == null || !table.Columns.Contains("RoleID"))
            {
                return;
            }

            // In-use IDs are loaded once per call, before the loop.
            var inUse = LoadRolesInUse();
            var hasName = table.Columns.Contains("RoleName");

            // Iterates backwards so that RemoveAt does not shift rows still to be visited.
            for (int i = table.Rows.Count - 1; i >= 0; i--)
            {
                var row = table.Rows[i];
                // A null RoleID is read as 0, and a missing or null RoleName as empty, so such
                // rows are judged only by ID 0 and the name rules.
                int rid = row["RoleID"] == DBNull.Value ? 0 : Convert.ToInt32(row["RoleID"]);
                var rname = hasName && row["RoleName"] != DBNull.Value ? Convert.ToString(row["RoleName"]) : string.Empty;

                if (preserveRoleId.HasValue && rid == preserveRoleId.Value)
                {
                    continue;
                }

                if (inUse.Contains(rid))
                {
                    continue;
                }

                if (!IsRoleVisible(rid, rname))
                {
                    table.Rows.RemoveAt(i);
                }
            }

            table.AcceptChanges();
        }

        /// <summary>
        /// Collects the role IDs referenced by account_definition and menus. UNION drops
        /// duplicates, and null IDs are skipped.
        /// </summary>
        public static HashSet<int> LoadRolesInUse()
        {
            // Opens its own DatabaseAccess and reads both tables with one query.
            var set = new HashSet<int>();
            using (var db = new DatabaseAccess())
            {
                var dt = new DataTable();

                db.GetData(
                    @"SELECT DISTINCT ad.RoleID FROM account_definition ad
WHERE ad.RoleID IS NOT NULL
UNION
SELECT DISTINCT m.RoleID FROM menus m WHERE m.RoleID IS NOT NULL",
                    null,
                    dt);

                foreach (DataRow r in dt.Rows)
                {
                    if (r[0] != DBNull.Value)
                    {
                        set.Add(Convert.ToInt32(r[0]));
                    }
                }
            }
            return set;
        }

        /// <summary>
        /// One business type. The same class also serves as the merged definition, where Key and
        /// Title hold joined values. Its collections start empty, so the catalog initializers can
        /// add to them.
        /// </summary>
        public sealed class BusinessTypeDefinition
        {
            public MelroliaBusinessType Type;
            public string Key;
            public string Icon;
            public string Title;
            public string Note;
            /// <summary>
            /// FeatureBundle and SectorNavGroups use default comparers and are case-sensitive,
            /// unlike the case-insensitive form-key sets.
            /// </summary>
            public Dictionary<string, bool> FeatureBundle = new Dictionary<string, bool>();
            public HashSet<string> SectorNavGroups = new HashSet<string>();
            public HashSet<string> ChartFamilies = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Usage counts from ReadSectorUsage; a zero means either no records or no table.
        /// </summary>
        public sealed class SectorUsage
        {
            public int OpenRestaurantOrders;
            public int OpenRestaurantSessions;
            public int OpenProductionOrders;
            public int ProductionOrders;
            public int ActiveInstallmentPlans;
            public int TrackedSerialUnits;
            public int LiveSerials;
        }

        /// <summary>
        /// Outcome of evaluating a change: a refusal message, or the effective flags and the
        /// chart-family delta with their notes. The collection references are readonly, and
        /// EvaluateCombined and ApplyChartFamilyDelta fill their contents.
        /// </summary>
        public sealed class BusinessTypeChangeResult
        {
            public MelroliaBusinessType Type;
            public string RefusalMessage;
            /// <summary>
            /// A result counts as refused when RefusalMessage is non-blank; the flags and family
            /// collections are then empty.
            /// </summary>
            public bool IsRefused => !string.IsNullOrWhiteSpace(RefusalMessage);
            public readonly List<string> KeptFlagNotes = new List<string>();
            public readonly Dictionary<string, bool> EffectiveBundle = new Dictionary<string, bool>();
            public readonly List<string> KeptFamilyNotes = new List<string>();
            public readonly List<string> HiddenFamilyNotes = new List<string>();
            public readonly List<string> AddedFamilyNotes = new List<string>();
            public readonly HashSet<string> KeptFamilies = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> HiddenFamilies = new HashSet<string>(StringComparer.Ordinal);
            public readonly HashSet<string> AddedFamilies = new HashSet<string>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Thrown by SetSelection when evaluation refuses, carrying the refusal text as its
        /// message.
        /// </summary>
        public sealed class BusinessTypeChangeRefusedException : InvalidOperationException
        {
            public BusinessTypeChangeRefusedException(string message) : base(message)
            {
            }
        }
    }

    /// <summary>Display helpers of a business type.</summary>
    public static class DaqiqBusinessTypeExtensions
    {
        /// <summary>The type's title from its definition, else its enum name.</summary>
        public static string DisplayName(this MelroliaBusinessType type) =>
            MelroliaBusinessTypeService.GetDefinition(type)?.Title ?? type.ToString();
    }
}
