/*
 * Reads one cost center's posted journal lines and project item-log rows from MySQL and builds two
 * report models: a spend breakdown split into six kinds, and a client statement built from one row
 * per journal document. LoadSpendBreakdown and LoadClientStatement each open their own
 * DatabaseAccess and share LoadLedgerLines. The breakdown also reads item consumption through
 * LoadItemConsumptionRows on the same handler. Lines are classified by account-code prefixes and
 * by account ids taken from ProjectLedgerAccounts and the settings tables. Each loader first
 * checks that the tables it needs exist and returns an empty model when they do not, and small
 * static helpers parse, total and format quantities and amounts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using App;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using MySql.Data.MySqlClient;

namespace RalveDor.AppReports.Projects
{
    /// <summary>
    /// جلب بيانات «مصدر الإنفاق» من قيود المشروع، والكميات من سجل أصناف المشروع ونص حركات الأجور،
    /// وكشف حساب العميل. التقسيم المالي مبني على بادئات شجرة الحسابات.
    /// </summary>
    public sealed class ProjectInsightsDataService
    {
        /// <summary>
        /// Used for every numeric and date conversion, so database values and numbers parsed from
        /// note text do not depend on the user's culture.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Captures two numbers from a wages line note: group 1 after "العدد" and group 2 after
        /// "أيام", separated by ×. The character class accepts digits, dots and commas. Parsing
        /// later uses the invariant culture with NumberStyles.Number, so a comma is read as a group
        /// separator, not a decimal point.
        /// </summary>
        private static readonly Regex WagesQuantityPattern = new Regex(
            @"العدد\s+([\d\.,]+)\s*\×\s*أيام\s+([\d\.,]+)",
            RegexOptions.Compiled);

        /// <summary>
        /// The six kind keys index both buckets and documentBuckets with ordinal comparison, so
        /// they must stay distinct. Callers can compare ProjectSpendKindRow.Key against these
        /// public constants.
        /// </summary>
        public const string KindWages = "wages";
        public const string KindMaterials = "materials";
        public const string KindConcrete = "concrete";
        public const string KindSubcontractors = "subcontractors";
        public const string KindEquipment = "equipment";
        public const string KindOther = "other";

        /// <summary>
        /// The SQL adds the dateFrom lower bound only when sinceProjectStart is true; when it is
        /// false, lines are read from the beginning up to asOf. The same flag decides whether
        /// LedgerCostIncurred is filled at the end.
        /// </summary>
        public ProjectSpendBreakdown LoadSpendBreakdown(
            int centerId, DateTime dateFrom, DateTime asOf, bool sinceProjectStart)
        {
            using (var handler = new DatabaseAccess())
            {
                var result = new ProjectSpendBreakdown();
                // Without the facility details table, the result comes back with its defaults and
                // no kind rows.
                if (!DaqiqSchemaProbeCache.TableExists(handler, RalveDor.AppClasses.AccDB_Tables.Facility.FacilityDetails.TABLE_NAME)) return result;

                // Resolved once and passed to LoadLedgerLines, where it also supplies the excluded
                // cost-account list used by the cost-row flag.
                var accounts = ProjectLedgerAccounts.Resolve(handler);
                var ledgerRows = LoadLedgerLines(handler, centerId, dateFrom, asOf, sinceProjectStart, accounts);
                // Passing 0 for item unit and category turns off both filters, because the SQL
                // tests "@itemId = 0 OR …" and "@catId = 0 OR …".
                var itemRows = LoadItemConsumptionRows(handler, centerId, 0, 0, dateFrom, asOf, sinceProjectStart);
                // A line counts as cash when its account code starts with any of these roots, as
                // tested by IsUnder.
                var cashRoots = CashFlowRuleRepository.ResolveCashAndEquivalentsRoots(
                    RalveDor.AppClasses.Accounts.Chart.UasChartMap.Position.CashAndEquivalents.Code,
                    RalveDor.AppClasses.Accounts.Chart.UasChartMap.Position.CashAndEquivalents.Name);
                var wagesExpenseIds = LoadWagesExpenseAccountIds(handler);
                var inventoryPrefixes = RalveDor.AppClasses.Accounts.Chart.UasChartMap.Position.Inventory.Prefixes;
                // Counts the distinct center ids found in the ledger rows and the item rows, and
                // is 0 when both lists are empty. Item rows take their center from the facility
                // line, not from the journal head, so the two sources can name different centers.
                result.ProjectCount = ledgerRows.Select(x => x.CenterId).Concat(itemRows.Select(x => x.CenterId)).Distinct().Count();

                // Heads that post at least one line to the recognized-cost account. When
                // RecognizedCost is 0 or less the set stays empty, and no line is treated as a
                // transfer at the check further down.
                var recognizedCostHeadIds = new HashSet<int>(ledgerRows
                    .Where(x => accounts.RecognizedCost > 0 && x.AccountId == accounts.RecognizedCost)
                    .Select(x => x.RegHeadId));
                // One row per kind, each with a fixed title and basis text. Amount collects the
                // signed value of every cost line classified into that kind.
                var buckets = new Dictionary<string, ProjectSpendKindRow>(StringComparer.Ordinal)
                {
                    { KindWages, new ProjectSpendKindRow(){Key = KindWages, Title = "أجور العمالة — القوى العاملة", Basis = "CN: مصروف الأجور · الكمية من إقرارات التشغيل"} },
                    { KindMaterials, new ProjectSpendKindRow(){Key = KindMaterials, Title = "الخامات — مستخلص المخزن", Basis = "CN: الأعمال تحت التنفيذ · الكمية من سجل الأصناف"} },
                    { KindConcrete, new ProjectSpendKindRow(){Key = KindConcrete, Title = "الخرسانة الجاهزة", Basis = "جذر حساب الخرسانة الجاهزة"} },
                    { KindSubcontractors, new ProjectSpendKindRow(){Key = KindSubcontractors, Title = "مقاولو الباطن", Basis = "جذر حساب المقاولين من الباطن"} },
                    { KindEquipment, new ProjectSpendKindRow(){Key = KindEquipment, Title = "الآلات والمعدات — إهلاك المشروع", Basis = "مصروف إهلاك يخص الأصول المباشرة للمشروع"} },
                    { KindOther, new ProjectSpendKindRow(){Key = KindOther, Title = "مصروفات أخرى", Basis = "تكلفة مباشرة لا تخضع إلى النوعيات السابقة"} }
                };
                // For each kind, documents are keyed by RegHeadId, so several lines of one journal
                // merge into a single document entry with a summed amount.
                var documentBuckets = new Dictionary<string, Dictionary<int, ProjectSpendDocument>>(StringComparer.Ordinal);
                foreach (var key in buckets.Keys) documentBuckets[key] = new Dictionary<int, ProjectSpendDocument>();

                // totalCost takes every cost line, including those later diverted into
                // wipBasketTransfers. Because the transfers are added to Other further down, the
                // six kind amounts sum back to totalCost, except when a transfer total under half
                // a unit is dropped.
                decimal totalCost = 0m, materialLedger = 0m, wipBasketTransfers = 0m;
                var wagesRowCount = 0;
                var wagesCoveredCount = 0;
                decimal workerDaysTotal = 0m;

                // Kept as separate sums so the subcontractor retention outstanding can be computed
                // as credit minus debit at the end.
                decimal retentionPayableCredit = 0m, retentionPayableDebit = 0m;
                // Net credit (credit minus debit) on accounts under the chart's inventory
                // prefixes, reported as InventoryCreditTotal.
                decimal waitingCreditTotal = 0m;

                // Cash documents keyed by head id. Payments come from credits on cash accounts and
                // receipts from debits, so a single line with both a debit and a credit adds to
                // both lists.
                var cashBuckets = new Dictionary<int, ProjectSpendDocument>();
                var collectionBuckets = new Dictionary<int, ProjectSpendDocument>();
                foreach (var row in ledgerRows)
                {
                    // The cash, inventory and retention checks run on every line before the cost
                    // filter, so lines that are not cost rows still count toward those totals.
                    if (IsUnder(row.AccountCode, cashRoots))
                    {
                        if (row.Credit > 0m)
                        {
                            result.CashPaid += row.Credit;
                            AddDocument(cashBuckets, row, row.Credit, null);
                        }
                        if (row.Debit > 0m)
                        {
                            result.CashReceived += row.Debit;
                            AddDocument(collectionBuckets, row, row.Debit, null);
                        }
                    }

                    if (IsUnder(row.AccountCode, inventoryPrefixes)) waitingCreditTotal += row.Credit - row.Debit;

                    if (accounts.RetentionPayable > 0 && row.AccountId == accounts.RetentionPayable)
                    {
                        retentionPayableCredit += row.Credit;
                        retentionPayableDebit += row.Debit;
                    }

                    // IsCostRow comes from the SQL cost-line condition built in LoadLedgerLines.
                    // Only flagged lines reach totalCost and the kind buckets.
                    if (!row.IsCostRow) continue;
                    // The value is added exactly as returned, so a negative Net lowers totalCost,
                    // the kind amount and the document amount.
                    var signed = row.Net;
                    totalCost += signed;
                    // In a document that touches the recognized-cost account, the recognized-cost
                    // line itself, or a credit line flagged as WIP, is collected as a basket
                    // transfer. It is kept out of the kind buckets and their document lists.
                    if (recognizedCostHeadIds.Contains(row.RegHeadId)
                        && ((accounts.RecognizedCost > 0 && row.AccountId == accounts.RecognizedCost) || (row.IsWip && row.Credit > 0m)))
                    {
                        wipBasketTransfers += signed;
                        continue;
                    }

                    var kind = ClassifyLedgerRow(row, wagesExpenseIds);
                    // Holds the materials amount as the ledger reports it, before any concrete
                    // cost is moved out of the materials bucket. It is returned as
                    // MaterialsLedgerAmount.
                    if (kind == KindMaterials) materialLedger += signed;
                    string quantityText = null;

                    // Only positive wages lines are counted and parsed. Reversals and zero lines
                    // affect neither the coverage counts nor the worker-day total, although their
                    // amount still reaches the bucket.
                    if (kind == KindWages && signed > 0m)
                    {
                        wagesRowCount++;
                        // Only the line note is parsed here; the head note is not consulted.
                        if (TryExtractWagesQuantity(row.LineNotes, out var workerDays))
                        {
                            wagesCoveredCount++;
                            workerDaysTotal += workerDays;
                            // Becomes this line's quantity on its document. AddDocument joins
                            // quantities with "؛ " when one journal holds several parsed wages
                            // lines.
                            quantityText = FormatDecimalForQuantity(workerDays) + " عدد-يوم";
                        }
                    }

                    buckets[kind].Amount += signed;
                    AddDocument(documentBuckets[kind], row, signed, quantityText);
                }

                // itemsCostTotal covers both concrete and non-concrete item rows. Concrete rows
                // are also totalled separately and their quantities are grouped by unit name.
                decimal itemsCostTotal = 0m, concreteCost = 0m;
                var itemInvoices = new HashSet<string>(StringComparer.Ordinal);
                var itemQty = new Dictionary<string, decimal>(StringComparer.Ordinal);
                var concreteQty = new Dictionary<string, decimal>(StringComparer.Ordinal);
                foreach (var it in itemRows)
                {
                    itemsCostTotal += it.TotalCost;
                    // Rows with no unit name share one fixed label, so their quantities still add
                    // together instead of being lost under an empty key.
                    var unit = string.IsNullOrWhiteSpace(it.UnitName) ? "بدون وحدة" : it.UnitName;
                    if (it.IsConcrete)
                    {
                        concreteCost += it.TotalCost;
                        AddToTotals(concreteQty, unit, it.Quantity);
                        // Only concrete rows add to this set. The key is "I" plus the invoice id
                        // when the journal has an invoice, otherwise "R" plus the head id, so
                        // invoice 12 and head 12 count as two distinct documents.
                        itemInvoices.Add(it.InvoiceId <= 0 ? ("R" + it.RegHeadId.ToString(Inv)) : ("I" + it.InvoiceId.ToString(Inv)));
                    }
                    else
                    {
                        AddToTotals(itemQty, unit, it.Quantity);
                    }
                }

                // Totals under 0.005 are treated as zero. A larger transfer total is added to
                // Other, and a note reports the amount.
                if (Math.Abs(wipBasketTransfers) >= 0.005m)
                {
                    buckets[KindOther].Amount += wipBasketTransfers;
                    result.Notes.Add("الأعمال النوعية المنشأة من سجل الأصول أضافت " + FormatMoneySigned(wipBasketTransfers) + " لهذا البند من ناتج قيود التفرقة وبذلك تتساوى مع إجمالي الحركات التي يعرضها كشف الأصول.");
                }
                var concreteBucket = buckets[KindConcrete];
                var materialsBucket = buckets[KindMaterials];
                // Concrete cost from the item log is moved out of materials only when its size
                // fits inside the materials amount (within 0.005) and has the same sign. Example:
                // materials 10,000 and concrete 3,000 give concrete 3,000 and materials 7,000.
                // With concrete 12,000, or a materials amount of zero (Math.Sign 0), the else
                // branch runs and the amounts stay where they are.
                if (concreteCost != 0m)
                {
                    if (Math.Abs(concreteCost) <= Math.Abs(materialsBucket.Amount) + 0.005m
                        && Math.Sign(concreteCost) == Math.Sign(materialsBucket.Amount))
                    {
                        concreteBucket.Amount = concreteCost;
                        materialsBucket.Amount -= concreteCost;
                        // The concrete document count comes from the distinct invoice/head keys,
                        // not from a ledger document list. The final loop skips concrete so this
                        // value is kept.
                        concreteBucket.DocumentCount = itemInvoices.Count;
                        concreteBucket.QuantityText = JoinQuantityTexts(concreteQty);
                    }
                    else
                    {
                        // No ledger line is ever classified as concrete, so in this branch the
                        // concrete amount keeps its initial value while its quantities are still
                        // shown.
                        concreteBucket.QuantityText = JoinQuantityTexts(concreteQty);
                        concreteBucket.QuantityUnavailableReason = "تعذّر فصل تكلفة بنود الخرسانة عن حسابات الخامات بدقة في ترحيل هذه القيود.";
                        result.Notes.Add("تم حصر " + FormatMoneySigned(concreteCost) +
                            " ضمن الخرسانة الجاهزة. وبقيت " + FormatMoneySigned(materialsBucket.Amount) +
                            " ضمن الخامات لأن مقدار الخرسانة والخامات لا يطابقان حسابات التكلفة المرحّلة بدقة في هذه القيود.");
                        // Because the concrete cost stays inside materials, the materials quantity
                        // text merges both sets of units so that it matches the amount shown.
                        materialsBucket.QuantityText = JoinQuantityTexts(Merge(itemQty, concreteQty));
                    }
                }
                else
                {
                    concreteBucket.QuantityUnavailableReason = "لا يوجد ترحيل تكلفة من سجل الأصناف إلى حساب الخرسانة في هذه القيود.";
                }
                // Runs only when the fallback branch above did not already set the materials
                // quantity. The reason chosen depends on whether the materials amount is zero.
                if (string.IsNullOrEmpty(materialsBucket.QuantityText))
                {
                    materialsBucket.QuantityText = JoinQuantityTexts(itemQty);
                    if (string.IsNullOrEmpty(materialsBucket.QuantityText))
                        materialsBucket.QuantityUnavailableReason = materialsBucket.Amount == 0m
                            ? "لا توجد حركات مستخلص مخزن في هذه القيود."
                            : "لم يُنشأ مستخلص المخزن عند الترحيل، لذلك لا يتوافر رقم دقيق للكمية المصروفة.";
                }

                var wagesBucket = buckets[KindWages];
                // There are four outcomes: no positive wages lines; every line parsed; some lines
                // parsed; none parsed. Example: 5 lines with 3 parsed show the worker-day total
                // plus a reason reading "2 من 5".
                if (wagesRowCount == 0)
                {
                    wagesBucket.QuantityUnavailableReason = wagesBucket.Amount == 0m
                        ? "لا توجد حركات أجور في هذه القيود."
                        : "لا توجد حركة أجور لها عدد أيام وأجر فردي في نص الحركة.";
                }
                else if (wagesCoveredCount == wagesRowCount)
                {
                    wagesBucket.QuantityText = FormatDecimalForQuantity(workerDaysTotal) + " عدد-يوم";
                }
                else if (wagesCoveredCount > 0)
                {
                    wagesBucket.QuantityText = FormatDecimalForQuantity(workerDaysTotal) + " عدد-يوم";
                    wagesBucket.QuantityUnavailableReason = (wagesRowCount - wagesCoveredCount).ToString(Inv) + " من " + wagesRowCount.ToString(Inv) + " حركة أجور لا تحتوي نصاً قابلاً للحساب.";
                }
                else
                {
                    wagesBucket.QuantityUnavailableReason = "إقرارات التشغيل بلا عدد أيام مصرّح به في هذه الحركات.";
                }

                // These three kinds never carry quantities, so each always gets the same fixed
                // reason text.
                foreach (var key in new[] { KindSubcontractors, KindEquipment, KindOther })
                    buckets[key].QuantityUnavailableReason =
                        "هذا القيد لا يحتوي على حركة كمية مخزنية؛ الرقم الظاهر هو قيمة مستخلص فعلي من القيد.";

                // Set on the subcontractor row only. It stays 0 when no retention-payable account
                // was resolved.
                buckets[KindSubcontractors].RetentionOutstanding = retentionPayableCredit - retentionPayableDebit;

                // Documents are ordered by date, then by head id. DocumentCount is taken from this
                // list for every kind except concrete, which was counted from the item log.
                foreach (var kv in buckets)
                {
                    var orderedDocs = documentBuckets[kv.Key].Values
                        .OrderBy(d => d.Date).ThenBy(d => d.RegHeadId).ToList();
                    kv.Value.Documents.AddRange(orderedDocs);
                    if (kv.Key != KindConcrete)
                        kv.Value.DocumentCount = orderedDocs.Count;
                }
                // Fixed display order, independent of the order in which the dictionary was built.
                result.Kinds.AddRange(new[]
                {
                    buckets[KindMaterials], buckets[KindConcrete], buckets[KindWages],
                    buckets[KindSubcontractors], buckets[KindEquipment], buckets[KindOther]
                });

                result.TotalCost = totalCost;
                result.MaterialsLedgerAmount = materialLedger;
                result.ItemsCostTotal = itemsCostTotal;
                result.InventoryCreditTotal = waitingCreditTotal;

                result.CashPaidDocuments.AddRange(cashBuckets.Values.OrderBy(x => x.Date).ThenBy(x => x.RegHeadId));
                result.CashReceivedDocuments.AddRange(collectionBuckets.Values.OrderBy(x => x.Date).ThenBy(x => x.RegHeadId));

                // In the other mode, LedgerCostIncurred keeps its default. The sum covers every
                // figures row loaded for this center as of asOf.
                if (sinceProjectStart)
                {
                    var figures = ProjectLedgerFigures.Load(handler, asOf, centerId).ToList();
                    result.LedgerCostIncurred = figures.Sum(x => x.CostIncurred);
                }

                return result;
            }
        }

        /// <summary>
        /// Checks run in order and the first match wins. Example: a "CO2…" code is subcontractors
        /// even if its id is a wages account, while a wages id with a "CO12…" code is wages. A null
        /// code is treated as empty and falls to Other unless the line is WIP or its id is a wages
        /// account.
        /// </summary>
        private static string ClassifyLedgerRow(LedgerLine2 row, ISet<int> wagesExpenseIds)
        {
            var code = row.AccountCode ?? string.Empty;
            if (row.IsWip) return KindMaterials;
            if (code.StartsWith("CN", StringComparison.Ordinal)) return KindWages;
            if (code.StartsWith("CO2", StringComparison.Ordinal)) return KindSubcontractors;
            if (wagesExpenseIds.Contains(row.AccountId)) return KindWages;
            if (code.StartsWith("CO12", StringComparison.Ordinal)) return KindEquipment;
            if (code.StartsWith("CR5", StringComparison.Ordinal)) return KindMaterials;
            return KindOther;
        }

        /// <summary>
        /// Combines wages account ids from two settings tables and skips any table that is missing.
        /// If both are absent the set is empty, and only the "CN" prefix then yields wages.
        /// </summary>
        private static ISet<int> LoadWagesExpenseAccountIds(DatabaseAccess handler)
        {
            var ids = new HashSet<int>();
            if (DaqiqSchemaProbeCache.TableExists(handler, BaseSystemSettingsService.TABLE_NAME)) AddWagesIds(ids, handler.GetData(
                "SELECT SUB_AC_ID FROM " + BaseSystemSettingsService.TABLE_NAME));
            if (DaqiqSchemaProbeCache.TableExists(handler, HrSystemSettingsService.TABLE_NAME)) AddWagesIds(ids, handler.GetData(
                "SELECT WAGES_COST_ACCOUNT_ID AS SUB_AC_ID FROM " + HrSystemSettingsService.TABLE_NAME +
                " WHERE WAGES_COST_ACCOUNT_ID IS NOT NULL"));
            return ids;
        }

        /// <summary>
        /// Skips a null table and null cells. Duplicate ids across the two tables collapse in the
        /// set.
        /// </summary>
        private static void AddWagesIds(HashSet<int> ids, DataTable dt)
        {
            if (dt == null) return;
            foreach (DataRow r in dt.Rows)
                if (r["SUB_AC_ID"] != DBNull.Value) ids.Add(Convert.ToInt32(r["SUB_AC_ID"], Inv));
        }

        /// <summary>
        /// The first line of a head creates the document: its notes come from the head note, or the
        /// line note when the head note is blank. Its kind comes from the source label or, failing
        /// that, from the head type, and the notes fall back to the kind name when the cleaned text
        /// is empty. Later lines of the same head only add to the amount and append a quantity.
        /// </summary>
        private static void AddDocument(Dictionary<int, ProjectSpendDocument> bucket,
            LedgerLine2 row, decimal amount, string quantityText)
        {
            if (!bucket.TryGetValue(row.RegHeadId, out var doc))
            {
                var note = JournalNoteDisplay.Clean(string.IsNullOrWhiteSpace(row.HeadNotes) ? row.LineNotes : row.HeadNotes);
                var documentKind = ResolveKindFromLabel(row.SourceDocType) ?? CenterResultSql.DocumentKindName(row.RegHeadType);
                doc = new ProjectSpendDocument
                {
                    RegHeadId = row.RegHeadId, RegHeadCode = row.RegHeadCode, Date = row.Date,
                    RegHeadType = row.RegHeadType, DocKind = documentKind, Notes = string.IsNullOrWhiteSpace(note) ? documentKind : note,
                    CenterCode = row.CenterCode, CenterName = row.CenterName
                };
                bucket[row.RegHeadId] = doc;
            }
            doc.Amount += amount;
            if (!string.IsNullOrEmpty(quantityText))
                doc.QuantityText = string.IsNullOrEmpty(doc.QuantityText) ? quantityText : doc.QuantityText + "؛ " + quantityText;
        }

        /// <summary>
        /// Only labels starting with "system:" (any letter case) are mapped. The rest of the label
        /// is trimmed and then matched case-sensitively. Example: "SYSTEM: LABOR_TIMESHEET" matches
        /// the timesheet case, while "system:labor_timesheet" returns null.
        /// </summary>
        internal static string ResolveKindFromLabel(string sourceDocType)
        {
            if (string.IsNullOrWhiteSpace(sourceDocType)) return null;
            const string prefix = "system:";
            if (!sourceDocType.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return null;
            var key = sourceDocType.Substring(prefix.Length).Trim();
            switch (key)
            {
                case "MATERIAL_ISSUE": return "مستخلص مخزن";
                case "PRECAST_CONCRETE_ISSUE": return "مستخلص خرسانة جاهزة";
                case "WIP_DIRECT_JOURNAL": return "قيد إنشاء إداري مباشر";
                case "SUBCONTRACTOR_STATEMENT": return "مستخلص مقاول باطن";
                case "LABOR_TIMESHEET": return "إقرار تشغيل عمالة";
                case "EQUIPMENT_DEPRECIATION": return "قيد إهلاك معدات";
                default: return null; // لا نكشف مباشرةً عن مفاتيح داخلية غير معروفة.
            }
        }

        /// <summary>
        /// Returns false for a blank note, no match, either number failing to parse, or a product
        /// that is not positive. In the last case workerDays still holds the product, for example
        /// 0.
        /// </summary>
        private static bool TryExtractWagesQuantity(string notes, out decimal workerDays)
        {
            workerDays = 0m;
            if (string.IsNullOrWhiteSpace(notes)) return false;
            var m = WagesQuantityPattern.Match(notes);
            if (!m.Success) return false;
            if (!decimal.TryParse(m.Groups[1].Value, NumberStyles.Number, Inv, out var workers)) return false;
            if (!decimal.TryParse(m.Groups[2].Value, NumberStyles.Number, Inv, out var days)) return false;
            // This is workers times days, e.g. 4 × 6 = 24.
            workerDays = workers * days;
            return workerDays > 0m;
        }

        /// <summary>
        /// Opens its own connection. itemUnitId is resolved to its item before the item filter is
        /// applied.
        /// </summary>
        public List<ProjectItemConsumption> LoadItemConsumption(
            int centerId, int itemUnitId, int categoryId, DateTime dateFrom, DateTime asOf, bool sinceProjectStart)
        {
            using (var handler = new DatabaseAccess())
                return LoadItemConsumptionRows(handler, centerId, itemUnitId, categoryId, dateFrom, asOf, sinceProjectStart);
        }

        /// <summary>
        /// Returns an empty list when the facility details or project item-log table is missing.
        /// Otherwise it joins each log row to its facility line through the head id and keeps heads
        /// of types 5, 7 and 21 for the center up to asOf.
        /// </summary>
        internal List<ProjectItemConsumption> LoadItemConsumptionRows(
            DatabaseAccess handler, int centerId, int itemUnitId, int categoryId,
            DateTime dateFrom, DateTime asOf, bool sinceProjectStart)
        {
            var result = new List<ProjectItemConsumption>();
            if (!DaqiqSchemaProbeCache.TableExists(handler, RalveDor.AppClasses.AccDB_Tables.Facility.FacilityDetails.TABLE_NAME) || !DaqiqSchemaProbeCache.TableExists(handler, RalveDor.AppClasses.AccDB_Tables.Inventory.ProjectItemLog.TABLE_NAME)) return result;

            var ledgerJoin = "JOIN " + RalveDor.AppClasses.AccDB_Tables.Facility.FacilityDetails.TABLE_NAME + " ld ON ld.REG_HD_ID = l.ITEM_UNIT_HEAD_ID";
            // The extra center-equality condition is added only when the unit transaction table
            // exists. The non-null item condition below always applies.
            if (DaqiqSchemaProbeCache.TableExists(handler, RalveDor.AppClasses.AccDB_Tables.Inventory.UnitTransaction.TABLE_NAME))
                ledgerJoin += " AND ld.ITEM_IN_CENTER_ID = ld.CENTER_ID";
            ledgerJoin += " AND ld.REG_ITEMS_ID IS NOT NULL";
            var sql =
                "SELECT c.COST_CENTER_ID, c.COST_CENTER_CODE, c.COST_CENTER_NAME, " +
                "i.ITEMS_ID, i.ITEMS_CODE, i.ITEMS_NAME, IFNULL(i.CATEGORY_ID,0) AS CATEGORY_ID, cat.CATEGORY_NAME, IFNULL(u.AR_NAME,'') AS UNIT_NAME, " +
                "l.ITEM_UNIT_QTY AS QTY, l.ITEM_UNIT_COST, l.ITEM_UNIT_COST * l.ITEM_UNIT_QTY AS TOTAL_COST, " +
                "r.REG_HD_DDATE, r.REG_HD_ID, r.REG_HD_CODE, r.REG_HD_TYPE, r.REG_HD_NOTE, l.ITEM_UNIT_HEAD_ID, l.ITEM_UNIT_ORDER, l.ITEM_UNIT_STORE_ID, s.STORE_NAME, " +
                "IFNULL(r.INVOICES_HD_ID,0) AS INVOICES_HD_ID, IFNULL(inv.INVOICES_HD_CODE,'') AS INVOICES_HD_CODE, IFNULL(i.IS_CONCRETE_ITEM,0) AS IS_CONCRETE_ITEM " +
                "FROM " + RalveDor.AppClasses.AccDB_Tables.Inventory.ProjectItemLog.TABLE_NAME + " l " +
                ledgerJoin +
                " JOIN REG_HD r ON r.REG_HD_ID = ld.REG_HD_ID " +
                "JOIN COST_CENTER c ON c.COST_CENTER_ID = ld.CENTER_ID " +
                "JOIN ITEMS i ON i.ITEMS_ID = ld.REG_ITEMS_ID " +
                "LEFT JOIN ITEMS_CATEGORIES cat ON cat.CATEGORY_ID = i.CATEGORY_ID " +
                "LEFT JOIN ITEMS_UNITES u ON u.ITEM_UNIT_ID = ld.REG_ITEMS_UNIT_ID " +
                "LEFT JOIN STORE s ON s.STORE_ID = l.ITEM_UNIT_STORE_ID " +
                "LEFT JOIN " + RalveDor.AppClasses.AccDB_Tables.Facility.Invoice.TABLE_NAME + " inv ON inv.INVOICES_HD_ID = r.INVOICES_HD_ID " +
                "WHERE r.COST_CENTER_ID = @cid AND r.REG_HD_DDATE <= @asOf " +
                "AND r.REG_HD_TYPE IN (5, 7, 21) " +
                "AND (@itemId = 0 OR i.ITEMS_ID = @itemId) AND (@catId = 0 OR i.CATEGORY_ID = @catId)";
            // As in the ledger query, the lower date bound applies only when sinceProject is 1.
            // Rows are ordered by date, head and log line order.
            sql +=
                " AND (@sinceProject = 0 OR r.REG_HD_DDATE >= @fromDate) " +
                "ORDER BY r.REG_HD_DDATE, r.REG_HD_ID, l.ITEM_UNIT_ORDER";

            // 0 keeps the item filter off. An item unit id that finds no item yields -1, so the
            // filter stays on instead of falling back to all items.
            var itemId = 0;
            if (itemUnitId > 0)
            {
                var itemObj = handler.ExecuteScalar(
                    "SELECT ITEMS_ID FROM " + RalveDor.AppClasses.AccDB_Tables.Inventory.ItemUnit.TABLE_NAME + " WHERE ITEM_UNIT_ID=@id",
                    new MySqlParameter("@id", MySqlDbType.Int32) { Value = itemUnitId });
                itemId = itemObj == null || itemObj == DBNull.Value ? -1 : Convert.ToInt32(itemObj, Inv);
            }

            foreach (DataRow r in handler.GetData(sql,
                new MySqlParameter("@cid", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@asOf", MySqlDbType.Date) { Value = asOf.Date },
                new MySqlParameter("@fromDate", MySqlDbType.Date) { Value = dateFrom == DateTime.MinValue ? new DateTime(1900,1,1) : dateFrom.Date },
                new MySqlParameter("@sinceProject", MySqlDbType.Int32) { Value = sinceProjectStart ? 1 : 0 },
                new MySqlParameter("@itemId", MySqlDbType.Int32) { Value = itemId },
                new MySqlParameter("@catId", MySqlDbType.Int32) { Value = categoryId }).Rows)
            {
                // Type 21 rows are negated in both quantity and total cost, while UnitCost stays
                // positive. Example: quantity 3 at 100 gives Quantity -3 and TotalCost -300, so
                // returns reduce every total built from these rows.
                int regType = Convert.ToInt32(r["REG_HD_TYPE"], Inv);
                decimal sign = (regType == 21) ? -1m : 1m;
                result.Add(new ProjectItemConsumption
                {
                    CenterId = Convert.ToInt32(r["COST_CENTER_ID"], Inv),
                    CenterCode = Str(r["COST_CENTER_CODE"]),
                    CenterName = Str(r["COST_CENTER_NAME"]),
                    ItemId = Convert.ToInt32(r["ITEMS_ID"], Inv),
                    ItemCode = Str(r["ITEMS_CODE"]),
                    ItemName = Str(r["ITEMS_NAME"]),
                    CategoryId = Convert.ToInt32(r["CATEGORY_ID"], Inv),
                    CategoryName = Str(r["CATEGORY_NAME"]),
                    UnitName = Str(r["UNIT_NAME"]),
                    Quantity = Num(r["QTY"]) * sign,
                    UnitCost = Num(r["ITEM_UNIT_COST"]),
                    TotalCost = Num(r["TOTAL_COST"]) * sign,
                    Date = Convert.ToDateTime(r["REG_HD_DDATE"], Inv),
                    DocKind = regType == 21 ? "مستخلص مرتجع مخزني" : regType == 7 ? "فاتورة مشتريات" : "مستخلص مخزني",
                    StoreName = Str(r["STORE_NAME"]),
                    RegHeadId = Convert.ToInt32(r["REG_HD_ID"], Inv),
                    RegHeadCode = Str(r["REG_HD_CODE"]),
                    InvoiceId = Convert.ToInt32(r["INVOICES_HD_ID"], Inv),
                    InvoiceCode = Str(r["INVOICES_HD_CODE"]),
                    IsConcrete = Convert.ToInt32(r["IS_CONCRETE_ITEM"], Inv) == 1,
                    Notes = JournalNoteDisplay.Clean(Str(r["REG_HD_NOTE"]))
                });
            }
            return result;
        }

        /// <summary>
        /// Throws for a center id of 0 or less. Returns an empty statement when the table is
        /// missing or no figures row exists for the center. Otherwise each journal document becomes
        /// at most one row, chosen by the first branch that matches its movements.
        /// </summary>
        public ProjectClientStatement LoadClientStatement(int centerId, DateTime asOf)
        {
            if (centerId <= 0) throw new ArgumentOutOfRangeException(nameof(centerId));
            using (var handler = new DatabaseAccess())
            {
                var result = new ProjectClientStatement();
                if (!DaqiqSchemaProbeCache.TableExists(handler, RalveDor.AppClasses.AccDB_Tables.Facility.FacilityDetails.TABLE_NAME)) return result;

                var figures = ProjectLedgerFigures.Load(handler, asOf, centerId).FirstOrDefault();
                if (figures == null) return result;
                result.Figures = figures;

                var accounts = ProjectLedgerAccounts.Resolve(handler);
                // An id of 0 turns off matching for that account. The advance account comes from
                // the project figures when set there, and otherwise from the resolved ledger
                // accounts.
                int customerAccountId = figures.CustomerAccountId ?? 0;
                int advanceAccountId = figures.AdvancesAccountId > 0 ? figures.AdvancesAccountId : accounts.AdvancesReceived;
                int billingAccountId = accounts.Billing;
                int retentionAccountId = accounts.RetentionReceivable;
                // Contract fields are filled first and do not depend on the rows built below.
                LoadClientStatementContractParameters(handler, figures, result);

                // Passing MinValue with sinceProjectStart true sets the lower bound to 1900-01-01,
                // so all posted lines up to asOf are read. Groups are ordered by the date of their
                // first line, then by head id.
                var grouped = LoadLedgerLines(handler, centerId, DateTime.MinValue, asOf, true, accounts)
                    .GroupBy(x => x.RegHeadId)
                    .OrderBy(g => g.First().Date)
                    .ThenBy(g => g.Key);

                // ledgerBalance follows the customer account across emitted rows only.
                // runningGross accumulates certificate and sales-invoice rows and gives
                // CumulativeGross.
                decimal ledgerBalance = 0m, runningGross = 0m;
                int seq = 0;
                foreach (var document in grouped)
                {
                    var first = document.First();
                    decimal billed = 0m, billedReversal = 0m, retained = 0m, retentionReleased = 0m;
                    decimal advanceRecovered = 0m, advanceReceived = 0m;
                    decimal invoiceDebit = 0m, invoiceCredit = 0m;
                    // For each tracked account, debits and credits are summed separately. A line
                    // whose account id equals more than one of the tracked ids adds to each
                    // matching pair.
                    foreach (var row in document)
                    {
                        if (billingAccountId > 0 && row.AccountId == billingAccountId) { billed += row.Credit; billedReversal += row.Debit; }
                        if (retentionAccountId > 0 && row.AccountId == retentionAccountId) { retained += row.Debit; retentionReleased += row.Credit; }
                        if (advanceAccountId > 0 && row.AccountId == advanceAccountId) { advanceRecovered += row.Debit; advanceReceived += row.Credit; }
                        if (customerAccountId > 0 && row.AccountId == customerAccountId) { invoiceDebit += row.Debit; invoiceCredit += row.Credit; }
                    }

                    var gross = billed - billedReversal;
                    // Used only by the sales-invoice branch; the branches are tried in order
                    // below.
                    var isInvoiceDocument = first.RegHeadType == DaqiqRegHeadKinds.SaleInvoice || first.RegHeadType == DaqiqRegHeadKinds.SaleReturnInvoice;
                    ProjectClientStatementRow item;
                    // A document with any billing movement of 0.005 or more always becomes a
                    // certificate row, even if it also moves advances, retention or cash. Example:
                    // billing credit 50,000, retention debit 5,000, advance debit 10,000 and
                    // customer debit 35,000 give Gross 50,000, RetentionHeld 5,000,
                    // AdvanceRecovered 10,000 and NetBilled 35,000.
                    if (Math.Abs(gross) >= 0.005m)
                    {
                        // مستخلص ترحيلة المقاول أو مردودها.
                        seq++;
                        runningGross += gross;
                        item = new ProjectClientStatementRow
                        {
                            RegHeadId = first.RegHeadId, RegHeadCode = first.RegHeadCode, Date = first.Date, Notes = JournalNoteDisplay.Clean(string.IsNullOrWhiteSpace(first.HeadNotes) ? first.LineNotes : first.HeadNotes),
                            Seq = seq,
                            Kind = gross < 0m ? "مردود مستخلص" : "مستخلص",
                            Gross = gross, CumulativeGross = runningGross,
                            RetentionHeld = retained - retentionReleased == 0 ? (decimal?)null : retained - retentionReleased,
                            AdvanceRecovered = advanceRecovered - advanceReceived == 0 ? (decimal?)null : advanceRecovered - advanceReceived,
                            NetBilled = customerAccountId > 0 ? (invoiceDebit - invoiceCredit) : (decimal?)null
                        };
                        // Negative gross adds to CertificatesGross but not to CertificateCount, so
                        // a reversal lowers the value without lowering the count.
                        result.CertificateCount += gross > 0 ? 1 : 0;
                        result.CertificatesGross += gross;
                        result.RetentionHeld += retained - retentionReleased;
                        result.AdvancesRecovered += advanceRecovered - advanceReceived;
                        result.NetBilled += invoiceDebit - invoiceCredit;
                    }
                    else if (isInvoiceDocument && customerAccountId > 0
                        && Math.Abs(invoiceDebit - invoiceCredit) >= 0.005m)
                    {
                        // Sales invoices and returns that carry no certificate billing.
                        seq++;
                        var invoiceNetBilled = invoiceDebit - invoiceCredit;
                        runningGross += invoiceNetBilled;
                        item = new ProjectClientStatementRow
                        {
                            RegHeadId = first.RegHeadId, RegHeadCode = first.RegHeadCode, Date = first.Date,
                            Notes = JournalNoteDisplay.Clean(string.IsNullOrWhiteSpace(first.HeadNotes) ? first.LineNotes : first.HeadNotes), Seq = seq,
                            Kind = first.RegHeadType == DaqiqRegHeadKinds.SaleReturnInvoice ? "مرتجع مبيعات" : "فاتورة مبيعات",
                            Gross = invoiceNetBilled,
                            CumulativeGross = runningGross,
                            NetBilled = invoiceNetBilled
                        };
                        result.InvoicesNet += invoiceNetBilled;
                        result.NetBilled += invoiceNetBilled;
                    }
                    else if (advanceReceived - advanceRecovered >= 0.005m)
                    {
                        // Document creating the project advance liability.
                        item = new ProjectClientStatementRow
                        {
                            RegHeadId = first.RegHeadId,
                            RegHeadCode = first.RegHeadCode,
                            Date = first.Date,
                            Notes = JournalNoteDisplay.Clean(string.IsNullOrWhiteSpace(first.HeadNotes) ? first.LineNotes : first.HeadNotes),
                            Kind = "سلفة مستلمة",
                            AdvanceReceived = advanceReceived - advanceRecovered
                        };
                        result.AdvancesReceived += advanceReceived - advanceRecovered;
                        if (customerAccountId > 0 && Math.Abs(invoiceDebit - invoiceCredit) >= 0.005m)
                        {
                            item.Collected = invoiceCredit - invoiceDebit;
                            result.Collected += invoiceCredit - invoiceDebit;
                        }
                    }
                    else if ((customerAccountId > 0 && invoiceCredit - invoiceDebit >= 0.005m)
                        || retentionReleased - retained >= 0.005m)
                    {
                        // Cash collection and/or certificate retention release.
                        decimal collected = customerAccountId > 0 ? invoiceCredit - invoiceDebit : 0m;
                        decimal releaseAmount = retentionReleased - retained;
                        item = new ProjectClientStatementRow
                        {
                            RegHeadId = first.RegHeadId, RegHeadCode = first.RegHeadCode, Date = first.Date, Notes = JournalNoteDisplay.Clean(string.IsNullOrWhiteSpace(first.HeadNotes) ? first.LineNotes : first.HeadNotes),
                            Kind = collected > 0 && releaseAmount > 0 ? "تحصيل وإفراج ضمان" : releaseAmount > 0 ? "إفراج ضمان" : "تحصيل",
                            Collected = collected == 0 ? (decimal?)null : collected,
                            RetentionReleased = releaseAmount > 0 ? releaseAmount : (decimal?)null
                        };
                        result.Collected += collected;
                        if (releaseAmount > 0) result.RetentionReleased += releaseAmount;
                    }
                    else if (customerAccountId > 0 && Math.Abs(invoiceDebit - invoiceCredit) >= 0.005m)
                    {
                        // Manual receipt/payment affecting the customer account only.
                        item = new ProjectClientStatementRow
                        {
                            RegHeadId = first.RegHeadId, RegHeadCode = first.RegHeadCode, Date = first.Date, Notes = JournalNoteDisplay.Clean(string.IsNullOrWhiteSpace(first.HeadNotes) ? first.LineNotes : first.HeadNotes),
                            Kind = ResolveKindFromLabel(first.SourceDocType) ?? (invoiceDebit > invoiceCredit ? "قيد مدين على العميل" : "إثبات دائن للعميل"),
                            NetBilled = invoiceDebit - invoiceCredit
                        };
                        result.NetBilled += invoiceDebit - invoiceCredit;
                    }
                    else if (advanceRecovered - advanceReceived >= 0.005m)
                    {
                        // Recovery of a project advance outside a certificate.
                        item = new ProjectClientStatementRow
                        {
                            RegHeadId = first.RegHeadId, RegHeadCode = first.RegHeadCode, Date = first.Date, Notes = JournalNoteDisplay.Clean(string.IsNullOrWhiteSpace(first.HeadNotes) ? first.LineNotes : first.HeadNotes),
                            Kind = "استرداد سلفة",
                            AdvanceRecovered = advanceRecovered - advanceReceived
                        };
                        result.AdvancesRecovered += advanceRecovered - advanceReceived;
                    }
                    else
                    {
                        // Only documents with none of the movements above are skipped. Every
                        // document whose customer net is 0.005 or more meets some branch, so the
                        // running balance misses only smaller nets.
                        continue;
                    }

                    // Balance is filled only when a customer account is known; otherwise every
                    // row's Balance stays unset.
                    if (customerAccountId > 0)
                    {
                        ledgerBalance += invoiceDebit - invoiceCredit;
                        item.Balance = ledgerBalance;
                    }
                    result.Rows.Add(item);
                }

                // BalanceDue is taken from the account card in the figures, not from the computed
                // sequence. A difference of 0.01 or more adds a warning note.
                if (customerAccountId > 0)
                {
                    result.BalanceDue = figures.CustomerBalance;
                    if (Math.Abs(ledgerBalance - figures.CustomerBalance) >= 0.01m)
                        result.Notes.Add("تحذير: إجمالي تسلسل حساب العميل (" + FormatMoneySigned(ledgerBalance) +
                            ") لا يطابق رصيد كارت الحساب (" + FormatMoneySigned(figures.CustomerBalance) + "). يرجى مراجعة قيد غير معروف أو مرجعاً ناقصاً.");
                }
                else
                {
                    result.BalanceUnavailableReason = "لم يُحدّد حساب مدين/دائن للعميل في إعدادات المشروع؛ تم حجب الرصيد المحسوب لأن تسلسل المستخلصات لا يمثل رصيد العميل.";
                    result.Notes.Add(result.BalanceUnavailableReason + "");
                }
                // Both checks compare the statement's outstanding retention and advance amounts
                // with the card balances, using a 0.01 tolerance, and add a warning note when they
                // differ.
                if (Math.Abs(result.RetentionOutstanding - figures.RetentionReceivableBalance) >= 0.01m)
                    result.Notes.Add("تحذير: رصيد تحصيل الضمان من الكشف (" + FormatMoneySigned(result.RetentionOutstanding) +
                        ") يختلف عن كارت حساب الضمان (" + FormatMoneySigned(figures.RetentionReceivableBalance) + ").");
                if (Math.Abs(result.AdvancesOutstanding - figures.AdvancesBalance) >= 0.01m)
                    result.Notes.Add("تحذير: رصيد السلف غير المستردة في الكشف (" + FormatMoneySigned(result.AdvancesOutstanding) +
                        ") يختلف عن كارت حساب السلف (" + FormatMoneySigned(figures.AdvancesBalance) + ").");
                return result;
            }
        }

        /// <summary>
        /// Sets defaults first, so they stay in place when there is no contract id or contract
        /// table. Only the first returned row is read. Null percentages and date stay null, and a
        /// null price type or status is turned into 0 before it is mapped.
        /// </summary>
        private static void LoadClientStatementContractParameters(DatabaseAccess handler, ProjectLedgerFigures figures, ProjectClientStatement result)
        {
            result.ContractTypeText = "؛أintéressaient";
            result.PricingText = string.Empty;
            result.ContractStatusText = string.Empty;

            // A contract id that is null or 0 or less, or a missing contracts table, returns with
            // the defaults.
            if (!figures.ContractId.HasValue || figures.ContractId.Value <= 0
                || !DaqiqSchemaProbeCache.TableExists(handler, RalveDor.AppClasses.AccDB_Tables.Facility.Contracts.TABLE_NAME))
                return;

            var params1 = new[] { new MySqlParameter("@id", MySqlDbType.Int32) { Value = figures.ContractId.Value } };
            var dt = handler.GetData("SELECT SIGN_TYPE, PRICE_TYPE, RET_VALUE, ADV_VALUE, REC_AD_VALUE, CONTRACT_NET_VALUE, CONST_FROM_DATE, CONTRACT_STATUS FROM " +
                RalveDor.AppClasses.AccDB_Tables.Facility.Contracts.TABLE_NAME + " WHERE CONTRACT_ID=@id", params1);
            if (dt == null || dt.Rows.Count == 0) return;
            var r = dt.Rows[0];

            result.ContractTypeText = ContractSignDisplayType(Str(r["SIGN_TYPE"]));
            result.PricingText = PricingDisplayType(r["PRICE_TYPE"] == DBNull.Value ? 0 : Convert.ToInt32(r["PRICE_TYPE"], Inv));
            result.ContractRetentionPercent = r["RET_VALUE"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["RET_VALUE"], Inv);
            result.ContractAdvancePercent = r["ADV_VALUE"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["ADV_VALUE"], Inv);
            result.ContractAdvanceRecoveryPercent = r["REC_AD_VALUE"] == DBNull.Value ? (decimal?)null : Convert.ToDecimal(r["REC_AD_VALUE"], Inv);
            result.ContractDate = r["CONST_FROM_DATE"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["CONST_FROM_DATE"], Inv);
            result.ContractStatusText = ContractStatusDisplay(r["CONTRACT_STATUS"] == DBNull.Value ? 0 : Convert.ToInt32(r["CONTRACT_STATUS"], Inv));
        }

        /// <summary>
        /// The code is trimmed and upper-cased with the invariant culture before matching, so " a1
        /// " matches the A1 case. A null code becomes empty and falls to the default.
        /// </summary>
        private static string ContractSignDisplayType(string code)
        {
            switch ((code ?? string.Empty).Trim().ToUpperInvariant())
            {
                case "A1": return "؛أintéressaئ";
                case "B2": return "صادرات مك{ص";
                case "PURCHASE": return "أintéres";
                case "SALES": return "int{";
                case "BILLING": return "Czدخi";
                case "TEMP_WORKS": return "؛أintéresssأ";
                default: return "؛أintéressaient";
            }
        }

        /// <summary>
        /// Only types 1 to 3 have text; any other value, including the 0 used for a null column,
        /// returns an empty string.
        /// </summary>
        private static string PricingDisplayType(int type)
        {
            switch (type)
            {
                case 1: return "롞كx";
                case 2: return ")=em+hx)";
                case 3: return "cإ،Uy==x";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Statuses 0 to 5 have text; anything else returns empty. Because a null column is turned
        /// into 0 by the caller, a null status shows the case-0 text.
        /// </summary>
        private static string ContractStatusDisplay(int status)
        {
            switch (status)
            {
                case 0: return "نكl{x";
                case 1: return "_=[passed";
                case 2: return "समुद्र";
                case 3: return "Exe{x//";
                case 4: return "int{";
                case 5: return "out{تح{k";
                default: return string.Empty;
            }
        }

        /// <summary>
        /// IS_WIP and IS_COST_ROW are computed in SQL from conditions built by CenterResultSql. A
        /// cost row has no item id, no sub-project DESC_ID, is not WIP, is not on an excluded
        /// account, and has a nonzero debit or credit. The project life-to-date condition and the
        /// posted-entries filter are appended to the WHERE clause as SQL text.
        /// </summary>
        internal static List<LedgerLine2> LoadLedgerLines(
            DatabaseAccess handler, int centerId, DateTime dateFrom, DateTime asOf, bool sinceProjectStart, ProjectLedgerAccounts accounts)
        {
            var parentCode = CenterResultSql.ResolveWipParentCode(handler);
            var wipCondition = CenterResultSql.WipCondition("ch", "a", "@wipParentCode");
            var lifeToDateCondition = CenterResultSql.ProjectLifeToDateCondition(
                "rh.REG_HD_CODE", "rh.REG_HD_TYPE", "rd.REG_ITEMS_ID");
            // This list is spliced directly into a NOT IN clause, so it must be a valid
            // comma-separated SQL list.
            var excluded = accounts.ExcludedCostAccountsSqlList;
            var costLineCondition =
                "rd.REG_ITEMS_ID IS NULL AND COALESCE(sph.DESC_ID, 0) = 0 AND NOT (" + wipCondition + ") " +
                "AND rd.AC_ID NOT IN (" + excluded + ") " +
                "AND (rd.REG_DET_DEBIT <> 0 OR rd.REG_DET_CREDIT <> 0)";

            var sql =
                "SELECT rd.COST_CENTER_ID, c.COST_CENTER_CODE, c.COST_CENTER_NAME, rd.REG_HD_ID, rh.REG_HD_CODE, rh.REG_HD_TYPE, rh.REG_HD_NOTE, " +
                "rd.REG_DET_NOTE, rd.AC_ID, s.AC_CODE, s.AC_NAME, s.AC_TYPE, rh.REG_HD_DDATE, " +
                "rd.REG_DET_DEBIT, rd.REG_DET_CREDIT, " +
                "CASE WHEN " + wipCondition + " THEN 1 ELSE 0 END AS IS_WIP, " +
                "CASE WHEN " + costLineCondition + " THEN 1 ELSE 0 END AS IS_COST_ROW, " +
                "x.SOURCE_DOC_TYPE " +
                "FROM REG_DET rd " +
                "JOIN REG_HD rh ON rh.REG_HD_ID = rd.REG_HD_ID " +
                "JOIN COST_CENTER c ON c.COST_CENTER_ID = rd.COST_CENTER_ID " +
                "JOIN ACCOUNTS_STRUCTURE s ON s.AC_ID = rd.AC_ID " +
                "LEFT JOIN SUB_PROJECTS sph ON sph.SUB_PROJECT_ID = rh.STOCKHOLDER_PROJECT_ID " +
                "LEFT JOIN DOCUMENT_CENTER_MOVEMENTS_EXTENSION x ON x.REG_HD_ID = rh.REG_HD_ID " +
                "WHERE rd.COST_CENTER_ID = @cid AND rh.REG_HD_DDATE <= @asOf " +
                "AND (@sinceProject = 0 OR rh.REG_HD_DDATE >= @fromDate)" +
                lifeToDateCondition +
                PostedEntriesSqlFilter.Clause("rh.REG_HD_CODE") +
                " ORDER BY rh.REG_HD_DDATE, rd.REG_HD_ID, rd.REG_DET_ID";

            // @wipParentCode fills the placeholder that WipCondition put into both the IS_WIP and
            // IS_COST_ROW expressions.
            var dt = handler.GetData(sql,
                new MySqlParameter("@cid", MySqlDbType.Int32) { Value = centerId },
                new MySqlParameter("@asOf", MySqlDbType.Date) { Value = asOf.Date },
                new MySqlParameter("@fromDate", MySqlDbType.Date) { Value = dateFrom == DateTime.MinValue ? new DateTime(1900,1,1) : dateFrom.Date },
                new MySqlParameter("@sinceProject", MySqlDbType.Int32) { Value = sinceProjectStart ? 1 : 0 },
                new MySqlParameter("@wipParentCode", MySqlDbType.VarChar) { Value = parentCode });
            // Capacity is preset to the row count, since every returned row becomes exactly one
            // line.
            var result = new List<LedgerLine2>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
            {
                result.Add(new LedgerLine2
                {
                    CenterId = Convert.ToInt32(r["COST_CENTER_ID"], Inv), CenterCode = Str(r["COST_CENTER_CODE"]), CenterName = Str(r["COST_CENTER_NAME"]),
                    RegHeadId = Convert.ToInt32(r["REG_HD_ID"], Inv), RegHeadCode = Str(r["REG_HD_CODE"]), Date = Convert.ToDateTime(r["REG_HD_DDATE"], Inv),
                    RegHeadType = Convert.ToInt32(r["REG_HD_TYPE"], Inv), SourceDocType = Str(r["SOURCE_DOC_TYPE"]), HeadNotes = Str(r["REG_HD_NOTE"]), LineNotes = Str(r["REG_DET_NOTE"]),
                    AccountId = Convert.ToInt32(r["AC_ID"], Inv), AccountCode = Str(r["AC_CODE"]), AccountName = Str(r["AC_NAME"]), AccountType = Str(r["AC_TYPE"]),
                    Debit = Num(r["REG_DET_DEBIT"]), Credit = Num(r["REG_DET_CREDIT"]), IsWip = Convert.ToInt32(r["IS_WIP"], Inv) == 1,
                    IsCostRow = Convert.ToInt32(r["IS_COST_ROW"], Inv) == 1
                });
            }
            return result;
        }

        /// <summary>
        /// Ordinal prefix test: a null or empty code, or a null roots array, returns false, and
        /// empty roots are skipped. Example: code "1101" is under root "11" but not under "12".
        /// </summary>
        private static bool IsUnder(string code, string[] roots)
        {
            if (string.IsNullOrEmpty(code) || roots == null) return false;
            foreach (var root in roots)
                if (!string.IsNullOrEmpty(root) && code.StartsWith(root, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// TryGetValue leaves existing at 0 for a new unit, so the first quantity simply becomes
        /// the total.
        /// </summary>
        private static void AddToTotals(Dictionary<string, decimal> totals, string unit, decimal qty)
        {
            totals.TryGetValue(unit, out var existing);
            totals[unit] = existing + qty;
        }

        /// <summary>
        /// Copies the first dictionary before adding, so neither input is changed. Units present in
        /// both have their quantities summed.
        /// </summary>
        private static Dictionary<string, decimal> Merge(Dictionary<string, decimal> first, Dictionary<string, decimal> second)
        {
            var merged = new Dictionary<string, decimal>(first, StringComparer.Ordinal);
            foreach (var pair in second) AddToTotals(merged, pair.Key, pair.Value);
            return merged;
        }

        /// <summary>
        /// Returns null for null, empty or all-zero totals. Otherwise it orders units by absolute
        /// quantity, joins up to four with "؛ ", and appends " +N" for the rest. Example: six
        /// nonzero units show the four largest followed by " +2".
        /// </summary>
        internal static string JoinQuantityTexts(Dictionary<string, decimal> totals)
        {
            if (totals == null || totals.Count == 0) return null;

            var ordered = totals
                .Where(x => x.Value != 0m)
                .OrderByDescending(x => Math.Abs(x.Value))
                .Select(x => FormatDecimalForQuantity(x.Value) + " " + x.Key)
                .ToList();

            if (ordered.Count == 0) return null;
            if (ordered.Count <= 4) return string.Join("؛ ", ordered);
            return string.Join("؛ ", ordered.Take(4)) + " +" + (ordered.Count - 4).ToString(Inv);
        }

        /// <summary>
        /// Whole numbers use N0 and others use N4. Example: 1500 becomes "1,500" and 2.5 becomes
        /// "2.5000".
        /// </summary>
        internal static string FormatDecimalForQuantity(decimal v) => v == Math.Truncate(v) ? v.ToString("N0", Inv) : v.ToString("N4", Inv);
        /// <summary>
        /// A negative amount is shown as its absolute value in parentheses, followed by a fixed
        /// suffix. Non-negative amounts are formatted as they are.
        /// </summary>
        internal static string FormatMoneySigned(decimal v) =>
            v < 0 ? "(" + DaqiqFormats.FormatMoney(-v, 0) + ") مدين صافي تخفيض" : DaqiqFormats.FormatMoney(v, 0);
        /// <summary>
        /// Both helpers map null and DBNull to a neutral value, an empty string or 0, so optional
        /// columns never throw during conversion.
        /// </summary>
        private static string Str(object o) => o == null || o == DBNull.Value ? string.Empty : Convert.ToString(o, Inv);
        private static decimal Num(object o) => o == null || o == DBNull.Value ? 0m : Convert.ToDecimal(o, Inv);
    }
}
