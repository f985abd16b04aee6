/*
 * Builds and caches the list of quick-import profiles, each pairing a key with a default item
 * type, optional row stages and its columns, and decides which of them a company is offered. All()
 * builds the list once under a lock and keeps it until Invalidate clears it; the static
 * constructor hooks Invalidate to database-context and business-type changes. ForBusinessType
 * filters the cached list for one business type, ForCurrentBusinessType merges those results over
 * every selected type, and ResolveInitialKey picks the starting profile from the saved choice, a
 * type-based suggestion or the first valid entry. RememberChoice writes the choice back through
 * the settings service and logs, rather than rethrows, two known storage errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>
    /// Central profile registry, persistent last choice and per-sector
    /// filtering for the unified Quick Import wizard.
    ///
    /// The profile list is computed lazily and rebuilt whenever the database
    /// context or the business type changes. All reads/writes of the
    /// 'last profile' setting go through
    /// <see cref="Models.DaqiqSettingsService"/>, so they respect user scope.
    /// </summary>
    public static class QuickImportProfileService
    {
        // Stable profile keys.
        public const string GeneralKey = "General";
        /// <summary>
        /// Profile keys are compared case-insensitively in the filtering sets, in ByKey and in
        /// ResolveInitialKey, while the empty-menu fallbacks look up GeneralKey with exact
        /// equality. The measures profile uses the literal "Measures" throughout instead of a
        /// constant.
        /// </summary>
        public const string RestaurantRecipesKey = "RestaurantRecipes";
        public const string PharmacyKey = "Pharmacy";
        public const string DevicesKey = "Devices";
        public const string MarketKey = "Market";
        public const string WeightedKey = "Weighted";
        public const string ServicesKey = "Services";
        public const string TilesKey = "Tiles";

        /// <summary>
        /// Setting name under which RememberChoice stores, and ResolveInitialKey reads back, the
        /// last chosen profile key.
        /// </summary>
        public const string LastProfileSettingKey = "QuickImport.LastProfile";

        /// <summary>
        /// Lock object shared by All and Invalidate, so a rebuild and a reset never interleave. A
        /// null _all means the list is rebuilt on the next All call.
        /// </summary>
        private static readonly object Sync = new object();
        private static List<QuickImportProfile> _all;

        /// <summary>
        /// A static constructor runs before the first member access, so both invalidation hooks are
        /// registered before any list is cached.
        /// </summary>
        static QuickImportProfileService()
        {
            // Database context or business type changed -> rebuild.
            global::RalveDor.Classes.MelroliaDatabaseContext.Register(
                nameof(QuickImportProfileService), Invalidate);
            AppClasses.SystemTools.MelroliaBusinessTypeService.RegisterTypeInvalidator(
                nameof(QuickImportProfileService), Invalidate);
        }

        /// <summary>
        /// Only clears the cache. The next All call rebuilds it and re-reads the measure module
        /// gate, while lists already handed to callers keep their old contents.
        /// </summary>
        public static void Invalidate()
        {
            lock (Sync) { _all = null; }
        }

        // Builds the sector columns followed by the common trailing columns.
        private static List<QuickImportColumn> Cols(params QuickImportColumn[] sectorCols)
        {
            // Sector columns come first, then the three shared columns. Cols() therefore yields
            // just sale_price, input_cost and running_quantity, and a sector passing two columns
            // yields five. A null or empty array adds nothing before the shared three.
            var cols = new List<QuickImportColumn>();
            if (sectorCols != null && sectorCols.Length > 0)
            {
                cols.AddRange(sectorCols);
            }
            cols.Add(new QuickImportColumn { Header = "سعر المفرق", LegacyHeader = "Sale Price", Field = "sale_price", HelpText = "السعر البيع الرئيسية للصنف" });
            cols.Add(new QuickImportColumn { Header = "كلفة إدخال الصنف", LegacyHeader = "Input Cost", Field = "input_cost", HelpText = "كلفة إدخال الصنف الرئيسية" });
            cols.Add(new QuickImportColumn { Header = "الكمية", LegacyHeader = "Quantity", Field = "running_quantity", HelpText = "الرصيد الحالي بالوحدة الأصلية" });
            return cols;
        }

        public static IReadOnlyList<QuickImportProfile> All()
        {
            // The whole check-and-build runs inside the lock, so concurrent first callers build
            // the list only once. Every later call returns the same instance until Invalidate.
            lock (Sync)
            {
                if (_all != null) return _all;

                // The entry order here is the order seen later: ForBusinessType keeps it when
                // filtering, and AllKnownSectorColumns keeps the first column met per header.
                _all = new List<QuickImportProfile>
                {
                    // ---------------- General ----------------
                    new QuickImportProfile
                    {
                        // General has no stages and only the shared columns. It is built
                        // unconditionally, which the fallbacks in ForBusinessType and ByKey rely
                        // on.
                        Key = GeneralKey,
                        Title = "عام",
                        Icon = "إدخال صنف جديد",
                        DefaultItemType = ItemTypePolicy.Stock,
                        ExtraColumns = Cols()
                    },

                    // ---------------- Restaurant recipes ----------------
                    new QuickImportProfile
                    {
                        Key = RestaurantRecipesKey,
                        Title = "وصفات المطعم",
                        Icon = "وصفات الطعام",
                        DefaultItemType = ItemTypePolicy.Recipe,
                        ExtraColumns = Cols(),
                        ExtraHelpLines = new List<string>
                        {
                            "تصل كمية الوصفة غداً، فيُعرَض المطابق صفة في الجدول والتحديث يُحوّله تلقائياً.",
                            "ثمن إنتاج الوصفة = التكلفة الإجمالية لمكوّناتها من إضافات خاصة → وصفة.",
                            "الكمية الافتتاحية تُضاف ككمية واردة (وصفة المكوّن تنخفض بما تُنتجه).",
                            "يُكتب رمز الوصفة في عمود الباركود."
                        }
                    },

                    // ---------------- Pharmacy ----------------
                    new QuickImportProfile
                    {
                        Key = PharmacyKey,
                        Title = "أدوية الصيدلية",
                        Icon = "أدوية الصيدلية",
                        DefaultItemType = ItemTypePolicy.ExpiryStock,
                        Stages = new List<IQuickRowStage> { new BatchStage() },
                        ExtraColumns = Cols(BatchStage.Columns().ToArray()),
                        ExtraHelpLines = new List<string>
                        {
                            "تاريخ الصلاحية: yyyy-MM-dd. القالب المدمج يحسب الكمية بالوحدة الأصلية باستثناء الأعمدة المحمية."
                        }
                    },

                    // ---------------- Detailed devices (serials live here) ----------------
                    new QuickImportProfile
                    {
                        Key = DevicesKey,
                        Title = "أجهزة بتفاصيل",
                        Icon = "أجهزة بتفاصيل",
                        DefaultItemType = ItemTypePolicy.Stock,
                        Stages = new List<IQuickRowStage> { new SerialStage() },
                        ExtraColumns = Cols(SerialStage.Columns().ToArray()),
                        ExtraHelpLines = new List<string>
                        {
                            "أرقام تسلسل متعدّدة: افصل بينها بفاصلة ( , ) أو فاصلة منقوطة ( ; ).",
                            "الكمية = عدد الأرقام المُدخلة. لا تضع قيم الكمية والكلفة من القالب المدمج."
                        }
                    },

                    // ---------------- Market ----------------
                    new QuickImportProfile
                    {
                        Key = MarketKey,
                        Title = "محلات السوبر ماركت",
                        Icon = "سوبر ماركت",
                        DefaultItemType = ItemTypePolicy.Stock,
                        Stages = new List<IQuickRowStage> { new ExtraBarcodesStage() },
                        ExtraColumns = Cols(ExtraBarcodesStage.Columns().ToArray()),
                        ExtraHelpLines = new List<string>
                        {
                            "باركودات إضافية: افصل بينها بفاصلة ( , ) أو فاصلة منقوطة ( ; )."
                        }
                    },

                    // ---------------- Weighted products (scale) ----------------
                    new QuickImportProfile
                    {
                        Key = WeightedKey,
                        Title = "منتجات موزونة",
                        Icon = "منتجات الموازين",
                        DefaultItemType = ItemTypePolicy.WeightedStock,
                        Stages = new List<IQuickRowStage> { new ScalePluStage(), new ExtraBarcodesStage() },
                        ExtraColumns = Cols(ScalePluStage.Columns().Concat(ExtraBarcodesStage.Columns()).ToArray()),
                        ExtraHelpLines = new List<string>
                        {
                            "إذا ضبط السماح بتغيير تفاصيل المنتج مفعّل في إعدادات الموازين، نتائج الجهاز تطغى على قيم هذا الملف عند فتح شاشة الميزان.",
                            "رقم الجهاز PLU اختياري. لا قيمة قصوى لعدد خانات PLU؛ قصر العدد على مفتاحي الدالة المؤقتة والثابتة مسموح أيضاً.",
                            "رمز التخزين في الميزان اختياري؛ لكل رمز بطاقة إعداد تغذية مستقلة."
                        }
                    },

                    // ---------------- Service accounts ----------------
                    new QuickImportProfile
                    {
                        Key = ServicesKey,
                        Title = "حسابات الخدمات",
                        Icon = "حسابات الخدمات",
                        DefaultItemType = ItemTypePolicy.Service,
                        Stages = new List<IQuickRowStage> { new ServiceAccountsStage() },
                        ExtraColumns = Cols(ServiceAccountsStage.Columns().ToArray()),
                        ExtraHelpLines = new List<string>
                        {
                            "لا كلفة إدخال ولا حركة مخزون لهذا النوع.",
                            "الحسابات الافتتاحية للخدمات العامة: جهة الحساب (CrDr) وتاريخ الحقيقية ضمن القالب المدمج.",
                            "تسجيل / ملاحظة تتوجّه إلى حساب افتتاحيتها.",
                            "رقم تعريف نموذج العقد (MachineNode) يربط الحساب بتتبّع النماذج."
                        }
                    }
                };

                // The measures profile is offered only when the measure
                // module is enabled.
                if (Items.Measure.MeasureModuleGate.IsEnabled())
                {
                    // The gate is read only while the list is built, so switching the module on or
                    // off shows up only after Invalidate. When added, this profile sits last.
                    _all.Add(new QuickImportProfile
                    {
                        Key = "Measures",
                        Title = "القياس والوحدات",
                        Icon = "دراسة المشاريع",
                        DefaultItemType = ItemTypePolicy.Stock,
                        Stages = new List<IQuickRowStage> { new MeasureImportStage() },
                        ExtraColumns = Cols(MeasureImportStage.Columns().ToArray()),
                        ExtraHelpLines = new List<string>
                        {
                            "أدخل ArticleID للصنف بدل استخدام الاسم. افصل بين القيم النصية بفاصلة منقوطة، والمدى المعدني من 10 إلى 12.",
                            "الكمية 1.50 تحول إلى 150 وحدة معيار عندما يكون Multiplier=100."
                        }
                    });
                }

                return _all;
            }
        }

        /// <summary>
        /// Profiles valid for the company's selected business type(s).
        /// Developer Mode (session unlock) — or the Comprehensive type, which
        /// is deliberately "everything" — returns the full list.
        /// </summary>
        public static IReadOnlyList<QuickImportProfile> ForBusinessType(
            AppClasses.SystemTools.DaqiqBusinessType type)
        {
            // Developer session unlock or Comprehensive returns the whole cached list. That list
            // includes Measures only if the module was enabled when it was built.
            var all = All();
            if (AppClasses.SystemTools.MelroliaDeveloperGate.IsSessionUnlocked
                || type == AppClasses.SystemTools.DaqiqBusinessType.Comprehensive)
            {
                return all;
            }

            // Each case builds a case-insensitive set of allowed keys. A key with no profile in
            // All, such as Measures when the module is off, simply matches nothing.
            ISet<string> allowedKeys;
            switch (type)
            {
                // With the measure module off, Tiles ends up with only General and Services.
                case AppClasses.SystemTools.DaqiqBusinessType.Tiles:
                    allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        "Measures", GeneralKey, ServicesKey
                    };
                    break;

                case AppClasses.SystemTools.DaqiqBusinessType.Pharmacy:
                    allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        PharmacyKey, GeneralKey, ServicesKey
                    };
                    break;

                case AppClasses.SystemTools.DaqiqBusinessType.Restaurant:
                    allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        RestaurantRecipesKey, GeneralKey, ServicesKey, MarketKey
                    };
                    break;

                case AppClasses.SystemTools.DaqiqBusinessType.Retail:
                    allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        GeneralKey, MarketKey, WeightedKey, DevicesKey, ServicesKey
                    };
                    break;

                case AppClasses.SystemTools.DaqiqBusinessType.Manufacturing:
                case AppClasses.SystemTools.DaqiqBusinessType.ReadyMixConcrete:
                    allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        RestaurantRecipesKey, GeneralKey, ServicesKey
                    };
                    break;

                case AppClasses.SystemTools.DaqiqBusinessType.Contracting:
                    allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        GeneralKey, ServicesKey
                    };
                    break;

                // Accounting offices get only Services while inventory and warehouses are hidden,
                // otherwise General and Services.
                case AppClasses.SystemTools.DaqiqBusinessType.AccountingOffice:
                    if (!AppClasses.SystemTools.MelroliaBusinessTypeService
                            .IsInventoryAndWarehousesVisible())
                    {
                        allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            ServicesKey
                        };
                    }
                    else
                    {
                        allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                        {
                            GeneralKey, ServicesKey
                        };
                    }
                    break;

                case AppClasses.SystemTools.DaqiqBusinessType.General:
                // Unlisted types share the General set. Measures is added only when the module
                // gate is on at the time of this call.
                default:
                    allowedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                    {
                        GeneralKey, ServicesKey, MarketKey, DevicesKey, WeightedKey
                    };
                    if (Items.Measure.MeasureModuleGate.IsEnabled())
                    {
                        allowedKeys.Add("Measures");
                    }
                    break;
            }

            // The result follows All's order, not the set's. Retail, for example, gives General,
            // Devices, Market, Weighted, Services.
            var filtered = all.Where(p => allowedKeys.Contains(p.Key)).ToList();
            // Never leave the user with an empty menu.
            if (filtered.Count == 0)
            {
                // First cannot fail here because General is always in All.
                filtered.Add(all.First(p => p.Key == GeneralKey));
            }
            return filtered;
        }

        /// <summary>Union over all of the company's selected types (a company
        /// can be both e.g. Restaurant and Tiles).</summary>
        public static IReadOnlyList<QuickImportProfile> ForCurrentBusinessType()
        {
            // Profiles from each selected type are concatenated, and GroupBy keeps the first
            // profile per key in order of first appearance. Restaurant plus Tiles with the module
            // on gives General, RestaurantRecipes, Market, Services, Measures. If no types are
            // selected, the result is empty.
            return RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.SelectedTypes
                .SelectMany(ForBusinessType)
                .GroupBy(p => p.Key)
                .Select(g => g.First())
                .ToList();
        }

        public static QuickImportProfile ByKey(string key)
        {
            var all = All();
            // Matching is case-insensitive, so "pharmacy" finds Pharmacy. A null or unknown key
            // falls back to General instead of returning null.
            return all.FirstOrDefault(p =>
                       string.Equals(p.Key, key, System.StringComparison.OrdinalIgnoreCase))
                ?? all.First(p => p.Key == GeneralKey);
        }

        /// <summary>Profile suggested solely by the selected business type.</summary>
        public static string SuggestedKeyForCurrentBusinessType()
        {
            // When inventory and warehouses are hidden, Services is suggested whatever the type.
            if (!AppClasses.SystemTools.MelroliaBusinessTypeService
                .IsInventoryAndWarehousesVisible())
            {
                return ServicesKey;
            }

            // Looks up the definition of the current type. A missing definition or blank key leads
            // to General.
            var current = AppClasses.SystemTools.MelroliaBusinessTypeService.GetDefinition(
                AppClasses.SystemTools.MelroliaBusinessTypeService.Current);
            if (current == null || string.IsNullOrWhiteSpace(current.Key))
            {
                return GeneralKey;
            }

            // Compares the definition key directly with the Pharmacy profile key.
            if (string.Equals(
                    current.Key,
                    PharmacyKey,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                return PharmacyKey;
            }

            // Restaurant, manufacturing and ready-mix concrete types all map to the recipes
            // profile.
            if (string.Equals(
                    current.Key, AppClasses.SystemTools.MelroliaBusinessTypeService.RestaurantKey,
                    System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    current.Key, AppClasses.SystemTools.MelroliaBusinessTypeService.ManufacturingKey,
                    System.StringComparison.OrdinalIgnoreCase)
                || string.Equals(
                    current.Key, AppClasses.SystemTools.MelroliaBusinessTypeService.ReadyMixConcreteKey,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                return RestaurantRecipesKey;
            }

            if (string.Equals(
                    current.Key, AppClasses.SystemTools.MelroliaBusinessTypeService.ContractingKey,
                    System.StringComparison.OrdinalIgnoreCase)
                && !AppClasses.SystemTools.MelroliaBusinessTypeService
                    .IsInventoryAndWarehousesVisible())
            {
                return ServicesKey;
            }

            // Measures is suggested only while the module gate is on. Otherwise the check falls
            // through to the setting below.
            if (string.Equals(
                    current.Key, "Measures",
                    System.StringComparison.OrdinalIgnoreCase)
                && Items.Measure.MeasureModuleGate.IsEnabled())
            {
                return "Measures";
            }

            // The flag under the services setting key, defaulting to false, chooses Devices when
            // true and General otherwise.
            return Models.DaqiqSettingsService.GetBool(
                       AppClasses.SystemTools.MelroliaBusinessTypeService.ServicesSettingKey, false)
                ? DevicesKey : GeneralKey;
        }

        /// <summary>Last used profile, but only if that profile is still
        /// valid for the current business type(s).</summary>
        public static string ResolveInitialKey()
        {
            // Steps, in order: the saved key if it is still in the merged valid list, then the
            // suggested key if valid, then the first valid profile, then General when the valid
            // list is empty.
            var valid = ForCurrentBusinessType();
            var saved = Models.DaqiqSettingsService.GetString(LastProfileSettingKey, string.Empty);
            if (!string.IsNullOrWhiteSpace(saved) && valid.Any(p =>
                    string.Equals(p.Key, saved, System.StringComparison.OrdinalIgnoreCase)))
            {
                // Returns the saved text as stored, with whatever casing it was saved in. ByKey
                // still resolves it because its match is case-insensitive.
                return saved;
            }
            var suggested = SuggestedKeyForCurrentBusinessType();
            if (valid.Any(p =>
                    string.Equals(p.Key, suggested, System.StringComparison.OrdinalIgnoreCase)))
            {
                return suggested;
            }
            // Reached when neither the saved nor the suggested key is valid. For example, a
            // Pharmacy-only company whose suggestion were Devices gets the first entry of its
            // list, General.
            return valid.FirstOrDefault()?.Key ?? GeneralKey;
        }

        public static void RememberChoice(string key)
        {
            // If reading the current user fails, the choice is stored with user id 0 after logging
            // at Info severity.
            int userId = 0;
            try { userId = global::App.AppSettings2.Default.CurrentUserID; }
            catch (System.Exception ex)
            {
                // Settings binding unavailable (rare) - record as system-level.
                Models.DaqiqErrorHandling.LogNonCritical(
                    ex, "Quick-import: settings access failed (recorded as system-level)",
                    Models.DaqiqErrorCategory.General, null, null,
                    Models.DaqiqErrorSeverity.Info);
                userId = 0;
            }

            try
            {
                // A null key is stored as General. Only MySqlException and
                // InvalidOperationException are caught and logged, so any other exception from Set
                // reaches the caller.
                Models.DaqiqSettingsService.Set(
                    LastProfileSettingKey, key ?? GeneralKey, userId,
                    "آخر ملف إدخال سريع مُستخدَم (واجهة الإدخال السريع)");
            }
            catch (MySql.Data.MySqlClient.MySqlException mex)
            {
                // Remembering the choice is cosmetic - degrade silently to the
                // log instead of failing the import.
                Models.DaqiqErrorHandling.LogNonCritical(
                    mex, "Quick-import: could not persist last profile",
                    Models.DaqiqErrorCategory.Database, null, null,
                    Models.DaqiqErrorSeverity.Info);
            }
            catch (System.InvalidOperationException iex)
            {
                Models.DaqiqErrorHandling.LogNonCritical(
                    iex, "Quick-import: could not persist last profile",
                    Models.DaqiqErrorCategory.Database, null, null,
                    Models.DaqiqErrorSeverity.Info);
            }
        }

        /// <summary>All known columns across every profile, one per
        /// header.</summary>
        public static IEnumerable<QuickImportColumn> AllKnownSectorColumns()
        {
            // Header comparison is case-insensitive, and the first column per header wins. The
            // three shared columns appended to every profile therefore appear once, led by
            // General's copies. Flattening is deferred until enumeration, but it runs over the
            // list All returned at call time.
            return All().SelectMany(p => p.ExtraColumns)
                .GroupBy(c => c.Header, System.StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First());
        }
    }
}
