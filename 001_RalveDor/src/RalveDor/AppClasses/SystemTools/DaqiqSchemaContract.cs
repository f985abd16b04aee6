/*
 * Checks a live database against the schema the application expects, and stops schema-changing SQL
 * from running during normal operation. The global alias lets the whole project use this class
 * under the name MelroliaSchemaContract. The Validate methods throw InvalidOperationException with
 * an installation-fault message when a table, column, index or foreign key is absent. The Has
 * probes return false instead of throwing. DescribeMissingOptionalTemplateColumns turns the Has
 * probes into a list of human-readable feature labels. Every existence check goes through
 * DaqiqSchemaProbeCache, and GuardRuntimeSql logs and rejects DDL text before the caller can
 * execute it.
 */
global using MelroliaSchemaContract = RalveDor.AppClasses.SystemTools.DaqiqSchemaContract;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.SystemTools
{
    public static class DaqiqSchemaContract
    {
        public const string CurrentVersion = "3.3.5";
        private const string UpgradeHint = "هذا خلل تنصيب - أعد إنشاء القاعدة من ملف القالب الرسمي للإصدار الحالي، أو أبلغ الدعم الفني.";

        public const string ChartFamilyTable = "accounts";

        /// <summary>Table names the module gates probe, as their own SQL names them.</summary>
        public static class Tables
        {
            public const string ContractProjects = "contract_projects";
        }
        public const string ChartFamilyColumn = "UasFamily";
        public const string FiscalYearsTable = "fiscal_years";
        public const string FiscalYearOriginKindColumn = "OriginKind";
        public const string FiscalYearIncorporationDateColumn = "IncorporationDate";
        public const string FiscalYearIncorporationDocRefColumn = "IncorporationDocRef";
        public const string FiscalYearSourceOpeningBatchColumn = "SourceOpeningBatchRef";
        public const string ItemsShowInPosColumn = "ShowInPos";
        public const string CompositionBundleSalePriceColumn = "BundleSalePrice";
        public const string ProjectMeasurementsTable = "daqiq_project_measurements";
        public const string ProjectMaintenancePercentColumn = "MaintenanceProvisionPercent";
        public const string ContractCostPlusColumn = "CostPlusPercent";
        public const string MeasurementContractLineColumn = "ContractLineID";
        public const string MeasurementCertificateColumn = "CertificateRegHeadID";
        public const string StoreTransferCostCenterColumn = "CostCenterID";
        public const string ContractsTable = "daqiq_contracts";
        public const string ContractLinesTable = "daqiq_contract_lines";
        public const string ContractMilestonesTable = "daqiq_contract_milestones";
        public const string ContractAmendmentsTable = "daqiq_contract_amendments";
        public const string ContractTextsTable = "daqiq_contract_texts";
        public const string ContractTemplatesTable = "daqiq_contract_templates";
        public const string ContractClausesTable = "daqiq_contract_clauses";
        public const string ContractRegisterView = "vw_contract_register";
        public const string WarrantyPoliciesTable = "daqiq_warranty_policies";
        public const string WarrantyRegistrationsTable = "daqiq_warranty_registrations";
        public const string WarrantyStatusView = "vw_warranty_status";
        public const string AssetCardsTable = "daqiq_asset_cards";
        public const string AssetClassesTable = "daqiq_asset_classes";
        public const string AssetEventsTable = "daqiq_asset_events";
        public const string DepreciationRunsTable = "daqiq_depreciation_runs";
        public const string ProjectProfilesContractColumn = "ContractID";
        public const string WarrantyPolicyColumn = "WarrantyPolicyID";
        public const string MeasureSpecsTable = "item_measure_specs";
        public const string InvoiceDetailMeasuresTable = "invoice_detail_measures";
        public const string TransferLineMeasureColumn = "RequestedMeasure";
        public const string PackFactorConfirmedAtColumn = "PackFactorConfirmedAt";
        public const string PackFactorConfirmedByColumn = "PackFactorConfirmedBy";
        public const string FiscalYearStatementsTable = "fiscal_year_statements";
        public const string RelatedPartyTypeColumn = "RelatedPartyType";
        public const string RelatedPartyNoteColumn = "RelatedPartyNote";
        public const string CostCentersTable = "costcenters";
        public const string CostCenterFunctionColumn = "CenterFunction";
        public const string CostCenterParentForeignKey = "FK_costcenters_parent";
        public const string JournalApprovedByColumn = "ApprovedBy";
        public const string JournalApprovedAtColumn = "ApprovedAt";

        /// <summary>
        /// The DDL keyword must begin the string or follow a semicolon, with only whitespace in
        /// between. For example, "UPDATE t SET a=1; drop table t" matches because IgnoreCase is
        /// set, while "CREATE INDEX ix ON t(a)" does not match because only the five TABLE forms
        /// are listed. Without the Multiline option, ^ anchors only at the very start of the
        /// string.
        /// </summary>
        private static readonly Regex SchemaMutationRegex = new Regex(
            @"(^|;)\s*(?:ALTER\s+TABLE|DROP\s+TABLE|CREATE\s+TABLE|RENAME\s+TABLE|TRUNCATE\s+TABLE)\b",
            RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

        /// <summary>
        /// All twelve names must exist on AssetCardsTable for HasAssetCardExtendedColumns, and
        /// therefore HasAssetEventsSchema, to return true.
        /// </summary>
        public static readonly string[] AssetCardExtendedColumns =
        {
            "UsefulLifeMonths", "SalvageValue", "AccumulatedDepreciation",
            "LastDepreciationPeriodRef", "IsFullyDepreciated", "AssetStatus",
            "ConstructionState", "RemainingConstructionCost", "ExpectedValueAfterConstruction",
            "CapitalizationCeiling", "CompletionDate", "CapitalizationJournalRef"
        };

        /// <summary>
        /// HasDepreciationRunCancelColumns checks these three columns on DepreciationRunsTable, and
        /// all of them must be present.
        /// </summary>
        public static readonly string[] DepreciationRunCancelColumns =
        {
            "CancelledAt", "CancellationReason", "CancellationJournalRef"
        };

        /// <summary>
        /// HasReadyMixSchema needs every one of these nine tables. A single missing table makes the
        /// whole ready-mix schema count as absent.
        /// </summary>
        public static readonly string[] ReadyMixTables =
        {
            "oplcrypt_ready_mix_setting", "oplcrypt_ready_mix_plants", "oplcrypt_ready_mix_mixers",
            "oplcrypt_ready_mix_concrete_grades", "oplcrypt_ready_mix_raw_materials",
            "oplcrypt_ready_mix_transit_mixers", "oplcrypt_ready_mix_transit_records",
            "oplcrypt_ready_mix_orders", "oplcrypt_ready_mix_daily_readings"
        };

        /// <summary>
        /// A null db returns without any check. Otherwise the presence of the setup_registration
        /// table stands for the whole official schema having been installed, and its absence
        /// throws.
        /// </summary>
        public static void ValidateApplicationSchema(DatabaseAccess db, bool force = false)
        {
            if (db == null) return;
            if (!DaqiqSchemaProbeCache.TableExists(db, "setup_registration"))
                throw new InvalidOperationException("قاعدة البيانات غير مهيأة بالمخطط الرسمي. هذا خلل تنصيب - أعد إنشاء القاعدة من ملف القالب الرسمي للإصدار الحالي، أو أبلغ الدعم الفني.");
        }

        /// <summary>
        /// Null or blank inputs return silently rather than throw. A missing table throws first, so
        /// no column probes run against it.
        /// </summary>
        public static void ValidateRequiredColumns(DatabaseAccess db, string tableName, params string[] columns)
        {
            if (db == null || string.IsNullOrWhiteSpace(tableName) || columns == null || columns.Length == 0) return;
            if (!DaqiqSchemaProbeCache.TableExists(db, tableName))
                throw new InvalidOperationException("مخطط قاعدة البيانات لا يحتوي جدول " + tableName + ". هذا خلل تنصيب - أعد إنشاء القاعدة من ملف القالب الرسمي للإصدار الحالي، أو أبلغ الدعم الفني.");
            // Collects every missing column before throwing, so one exception reports them all.
            // For example, with columns ("A", "", "B") where only B is absent, the blank entry is
            // skipped and the message lists just "B".
            var missing = new List<string>();
            foreach (var c in columns)
            {
                if (string.IsNullOrWhiteSpace(c)) continue;
                if (!DaqiqSchemaProbeCache.ColumnExists(db, tableName, c)) missing.Add(c);
            }
            // The Arabic plural suffix is appended only when more than one column is missing. Join
            // separates the names with ", ".
            if (missing.Count > 0)
                throw new InvalidOperationException("جدول " + tableName + " ينقصه العمود" + (missing.Count == 1 ? "" : "ات") + ": " + Join(missing) + ". هذا خلل تنصيب - أعد إنشاء القاعدة من ملف القالب الرسمي للإصدار الحالي، أو أبلغ الدعم الفني.");
        }

        /// <summary>
        /// Works like ValidateRequiredColumns, but probes index names on the given table. Blank
        /// index names are skipped, and all missing indexes are reported in one exception.
        /// </summary>
        public static void ValidateRequiredIndexes(DatabaseAccess db, string tableName, params string[] indexes)
        {
            if (db == null || string.IsNullOrWhiteSpace(tableName) || indexes == null || indexes.Length == 0) return;
            if (!DaqiqSchemaProbeCache.TableExists(db, tableName))
                throw new InvalidOperationException("مخطط قاعدة البيانات لا يحتوي جدول " + tableName + ". هذا خلل تنصيب - أعد إنشاء القاعدة من ملف القالب الرسمي للإصدار الحالي، أو أبلغ الدعم الفني.");
            var missing = new List<string>();
            foreach (var index in indexes)
            {
                if (string.IsNullOrWhiteSpace(index)) continue;
                if (!DaqiqSchemaProbeCache.IndexExists(db, tableName, index)) missing.Add(index);
            }
            if (missing.Count > 0)
                throw new InvalidOperationException("جدول " + tableName + " ينقصه الفهرس" + (missing.Count == 1 ? "" : "ات") + ": " + Join(missing) + ". هذا خلل تنصيب - أعد إنشاء القاعدة من ملف القالب الرسمي للإصدار الحالي، أو أبلغ الدعم الفني.");
        }

        /// <summary>
        /// Foreign keys are probed by constraint name alone, with no table argument, so each name
        /// must be unique enough for DaqiqSchemaProbeCache.ForeignKeyExists to find it.
        /// </summary>
        public static void ValidateRequiredForeignKeys(DatabaseAccess db, params string[] foreignKeys)
        {
            if (db == null || foreignKeys == null || foreignKeys.Length == 0) return;
            var missing = new List<string>();
            foreach (var fk in foreignKeys)
            {
                if (string.IsNullOrWhiteSpace(fk)) continue;
                if (!DaqiqSchemaProbeCache.ForeignKeyExists(db, fk)) missing.Add(fk);
            }
            if (missing.Count > 0)
                throw new InvalidOperationException("المخطط يفتقد القيد المرجعي" + (missing.Count == 1 ? "" : "ات") + ": " + Join(missing) + ". هذا خلل تنصيب - أعد إنشاء القاعدة من ملف القالب الرسمي للإصدار الحالي، أو أبلغ الدعم الفني.");
        }

        /// <summary>
        /// Uses literal names equal to ChartFamilyTable and ChartFamilyColumn. It calls the cache
        /// directly without ColumnExistsSafe, so any exception from the probe reaches the caller.
        /// </summary>
        public static bool HasChartFamilyColumn(DatabaseAccess db)
        {
            if (db == null) return false;
            return DaqiqSchemaProbeCache.ColumnExists(db, "accounts", "UasFamily");
        }

        /// <summary>
        /// Returns an empty list for a null db, and one label per absent optional feature
        /// otherwise. Callers can show these labels instead of failing outright.
        /// </summary>
        public static IList<string> DescribeMissingOptionalTemplateColumns(DatabaseAccess db)
        {
            var missing = new List<string>();
            if (db == null) return missing;

            if (!HasChartFamilyColumn(db)) missing.Add("دليل الحسابات - نوع قطاع الحساب");
            if (!HasContractsSchema(db)) missing.Add("العقود والمخزون للمشاريع - جداول التعاقدات");
            if (!HasWarrantySchema(db)) missing.Add("الضمان والقطع - جداول الضمان");
            if (!HasAssetEventsSchema(db)) missing.Add("الأصول - جداول الجرد والإهلاك");
            // The else-if means the pack-factor confirmation columns are only examined once the
            // measure tables exist. A database lacking the whole measure schema therefore gets one
            // label, not two.
            if (!HasMeasureSchema(db)) missing.Add("وحدة القياس المتعددة - جداول القياس");
            else if (!HasPackFactorConfirmationColumns(db)) missing.Add("وحدة القياس المتعددة - عدّادات بدء التشغيل");
            if (!HasReadyMixSchema(db)) missing.Add("محطة الخلاطات - أدوات المحطة");
            if (!HasRelatedPartyColumns(db)) missing.Add("دليل الحسابات - حقول الطرف ذي العلاقة");
            if (!HasCostCenterFunctionColumn(db)) missing.Add("مراكز الكلفة - حقل الوظيفة");
            if (!HasFiscalYearStatementsSchema(db)) missing.Add("محرك القوائم المالية - جدول التوقيعات");
            // Checks the same two columns as HasJournalApproverColumns, but through
            // ColumnExistsSafe, so a probe exception here becomes a missing label instead of
            // propagating.
            if (!ColumnExistsSafe(db, "journal_head", "ApprovedBy") || !ColumnExistsSafe(db, "journal_head", "ApprovedAt"))
                missing.Add("ترحيل اليومية - حقول الاعتماد");
            if (!HasProjectEngineSchema(db)) missing.Add("محرك المشاريع - إعداد المشاريع والقياسات");
            if (!HasItemShowInPosColumn(db)) missing.Add("نقاط البيع - إظهار المادة");
            if (!HasBundleSalePriceColumn(db)) missing.Add("الباقة التجارية - سعر البيع المستقل");
            if (!HasFiscalYearExtendedMetadataColumns(db))
                missing.Add("فترات السجل المالي - نوع الفترة");
            // The kitchen-station columns are only reported when the daqiq_kitchen_stations table
            // itself exists. A database without that table gets no kitchen label at all.
            if (TablesExist(db, new[] { "daqiq_kitchen_stations" }) && !HasKitchenStationMultiWindowColumns(db))
                missing.Add("شاشة المطبخ - محطات الطباعة المتعددة");
            return missing;
        }

        /// <summary>
        /// All four fiscal_years metadata columns must exist. The &amp;&amp; chain stops probing at
        /// the first missing one.
        /// </summary>
        public static bool HasFiscalYearExtendedMetadataColumns(DatabaseAccess db)
        {
            return ColumnExistsSafe(db, "fiscal_years", "OriginKind")
                && ColumnExistsSafe(db, "fiscal_years", "IncorporationDate")
                && ColumnExistsSafe(db, "fiscal_years", "IncorporationDocRef")
                && ColumnExistsSafe(db, "fiscal_years", "SourceOpeningBatchRef");
        }

        public static bool HasItemShowInPosColumn(DatabaseAccess db)
        {
            return ColumnExistsSafe(db, "items", "ShowInPos");
        }

        public static bool HasBundleSalePriceColumn(DatabaseAccess db)
        {
            return ColumnExistsSafe(db, "composition", "BundleSalePrice");
        }

        /// <summary>
        /// Spans five columns across four tables: project profiles, contracts, measurements and
        /// store transfers. The project engine only counts as installed when all five are present.
        /// </summary>
        public static bool HasProjectEngineSchema(DatabaseAccess db)
        {
            return ColumnExistsSafe(db, "daqiq_project_profiles", "MaintenanceProvisionPercent")
                && ColumnExistsSafe(db, "daqiq_contracts", "CostPlusPercent")
                && ColumnExistsSafe(db, "daqiq_project_measurements", "ContractLineID")
                && ColumnExistsSafe(db, "daqiq_project_measurements", "CertificateRegHeadID")
                && ColumnExistsSafe(db, "store_transfer", "CostCenterID");
        }

        /// <summary>
        /// Requires all seven contract tables, plus the ContractID link column on
        /// daqiq_project_profiles.
        /// </summary>
        public static bool HasContractsSchema(DatabaseAccess db)
        {
            return TablesExist(db, ContractsTable, ContractLinesTable, ContractMilestonesTable, ContractAmendmentsTable, ContractTextsTable, ContractTemplatesTable, ContractClausesTable)
                && ColumnExistsSafe(db, "daqiq_project_profiles", "ContractID");
        }

        /// <summary>
        /// Besides its own two tables, warranty support needs the contract templates and texts
        /// tables, and a WarrantyPolicyID column on both invoice and handover heads.
        /// </summary>
        public static bool HasWarrantySchema(DatabaseAccess db)
        {
            return TablesExist(db, WarrantyPoliciesTable, WarrantyRegistrationsTable, ContractTemplatesTable, ContractTextsTable)
                && ColumnExistsSafe(db, "daqiq_invoice_heads", "WarrantyPolicyID")
                && ColumnExistsSafe(db, "daqiq_handover_heads", "WarrantyPolicyID");
        }

        /// <summary>
        /// Checks the tables first, then the extended card columns, then the cancel columns. Each
        /// step only runs if the previous one passed.
        /// </summary>
        public static bool HasAssetEventsSchema(DatabaseAccess db)
        {
            return TablesExist(db, AssetEventsTable, DepreciationRunsTable)
                && HasAssetCardExtendedColumns(db)
                && HasDepreciationRunCancelColumns(db);
        }

        /// <summary>
        /// Returns false at the first absent column. ColumnExistsSafe turns probe exceptions into
        /// false as well.
        /// </summary>
        public static bool HasAssetCardExtendedColumns(DatabaseAccess db)
        {
            foreach (var c in AssetCardExtendedColumns)
            {
                if (!ColumnExistsSafe(db, AssetCardsTable, c)) return false;
            }
            return true;
        }

        /// <summary>
        /// Probes a single asset-card column by name for callers that need one column rather than
        /// the full extended set.
        /// </summary>
        public static bool HasAssetCardColumn(DatabaseAccess db, string column)
        {
            return ColumnExistsSafe(db, AssetCardsTable, column);
        }

        public static bool HasDepreciationRunCancelColumns(DatabaseAccess db)
        {
            foreach (var c in DepreciationRunCancelColumns)
            {
                if (!ColumnExistsSafe(db, DepreciationRunsTable, c)) return false;
            }
            return true;
        }

        public static bool HasMeasureSchema(DatabaseAccess db)
        {
            return TablesExist(db, MeasureSpecsTable, InvoiceDetailMeasuresTable)
                && ColumnExistsSafe(db, "daqiq_invoice_details", "SecondaryUnitQty")
                && ColumnExistsSafe(db, "daqiq_invoice_details", "SecondaryRevenueAccountID")
                && ColumnExistsSafe(db, "daqiq_invoice_details", "SecondaryCostAccountID");
        }

        /// <summary>
        /// Unlike most Has probes, this one calls DaqiqSchemaProbeCache directly with no try/catch,
        /// so a failing probe throws to the caller instead of returning false.
        /// </summary>
        public static bool HasPackFactorConfirmationColumns(DatabaseAccess db)
        {
            if (db == null) return false;
            return DaqiqSchemaProbeCache.ColumnExists(db, MeasureSpecsTable, PackFactorConfirmedAtColumn)
                && DaqiqSchemaProbeCache.ColumnExists(db, MeasureSpecsTable, PackFactorConfirmedByColumn);
        }

        public static bool HasRelatedPartyColumns(DatabaseAccess db)
        {
            return ColumnExistsSafe(db, "accounts", RelatedPartyTypeColumn)
                && ColumnExistsSafe(db, "accounts", RelatedPartyNoteColumn);
        }

        public static bool HasCostCenterFunctionColumn(DatabaseAccess db)
        {
            return ColumnExistsSafe(db, "costcenters", CostCenterFunctionColumn);
        }

        public static bool HasFiscalYearStatementsSchema(DatabaseAccess db)
        {
            return TablesExist(db, FiscalYearStatementsTable);
        }

        /// <summary>
        /// Like HasPackFactorConfirmationColumns, this skips the exception guard, so probe errors
        /// propagate.
        /// </summary>
        public static bool HasJournalApproverColumns(DatabaseAccess db)
        {
            if (db == null) return false;
            return DaqiqSchemaProbeCache.ColumnExists(db, "journal_head", JournalApprovedByColumn)
                && DaqiqSchemaProbeCache.ColumnExists(db, "journal_head", JournalApprovedAtColumn);
        }

        public static bool HasReadyMixSchema(DatabaseAccess db)
        {
            return TablesExist(db, ReadyMixTables);
        }

        public static bool HasKitchenStationMultiWindowColumns(DatabaseAccess db)
        {
            return ColumnExistsSafe(db, "daqiq_kitchen_stations", "PrintChannelsText")
                && ColumnExistsSafe(db, "daqiq_kitchen_stations", "TicketPageWidthMm")
                && ColumnExistsSafe(db, "daqiq_kitchen_stations", "TicketPageHeightMm");
        }

        /// <summary>
        /// Returns false for a null db or a null array, but true for an empty array because the
        /// loop never runs. It stops at the first missing table, and any exception during probing
        /// also yields false.
        /// </summary>
        public static bool TablesExist(DatabaseAccess db, params string[] tables)
        {
            if (db == null || tables == null) return false;
            try
            {
                foreach (var t in tables)
                {
                    if (!DaqiqSchemaProbeCache.TableExists(db, t)) return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps the cache probe so that any exception reads as "column absent". Most Has probes
        /// build on this method.
        /// </summary>
        public static bool ColumnExistsSafe(DatabaseAccess db, string table, string column)
        {
            if (db == null) return false;
            try
            {
                return DaqiqSchemaProbeCache.ColumnExists(db, table, column);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Forwards to DaqiqBackupEngine.InvalidateSessionSchemaCache. This class holds no cache of
        /// its own.
        /// </summary>
        public static void InvalidateCache()
        {
            DaqiqBackupEngine.InvalidateSessionSchemaCache();
        }

        /// <summary>
        /// Returns sql unchanged when it is blank or matches no DDL pattern, so callers can wrap
        /// every statement in this method. The critical error is logged before the throw, so the
        /// blocked attempt is recorded even if a caller catches the exception.
        /// </summary>
        public static string GuardRuntimeSql(DatabaseAccess db, string sql)
        {
            if (string.IsNullOrWhiteSpace(sql) || !SchemaMutationRegex.IsMatch(sql)) return sql;
            DaqiqErrorHandling.TryLogException(new InvalidOperationException("حجب تغيير بنية قاعدة البيانات من جلسة تشغيل يومية: " + Snippet(sql)), DaqiqErrorCategory.Database, "DaqiqSchemaContract.GuardRuntimeSql", null, "حجب أمر تغيير مخطط من تشغيل يومية", "استخدم بوابة ترقية مخصصة تعمل تحت نسخة أمان قبل التنفيذ.", null, null, null, DaqiqErrorSeverity.Critical);
            throw new InvalidOperationException("تم إيقاف أمر DDL غير مصرح داخل جلسة التشغيل اليومي.");
        }

        /// <summary>
        /// Joins the names with ", " and no trailing separator. For example, ["A", "B"] becomes "A,
        /// B".
        /// </summary>
        private static string Join(List<string> list)
        {
            var b = new StringBuilder();
            foreach (var item in list)
            {
                if (b.Length > 0) b.Append(", ");
                b.Append(item);
            }
            return b.ToString();
        }

        /// <summary>
        /// Null becomes empty, and the text is trimmed before measuring. Text longer than 200
        /// characters is cut to its first 200 characters plus "...", so a 250-character statement
        /// logs as 203 characters.
        /// </summary>
        private static string Snippet(string sql)
        {
            sql = (sql ?? string.Empty).Trim();
            if (sql.Length > 200) return sql.Substring(0, 200) + "...";
            return sql;
        }
    }
}
