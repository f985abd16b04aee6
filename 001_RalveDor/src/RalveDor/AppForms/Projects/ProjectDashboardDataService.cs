/*
 * Loads the figures behind the project dashboard directly from the ledger tables. LoadCostByKind
 * builds one SQL statement that joins each project center to five aggregated subqueries: wages,
 * materials, subcontractors, other, and recognition-transfer cost. It maps each row into a
 * ProjectCostByKind, whose computed properties derive total, variance and consumption.
 * LoadRecentOperations instead reads a year of the project statement from the reports service and
 * reduces it to creation and correction lines, newest first. Both convert database nulls to empty
 * strings or zero through the private Text and Decimal helpers.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using RalveDor.Classes;

namespace RalveDor.AppForms.Projects
{
    /// <summary>
    /// تقسيم تكلفة المشروع بالنوع: أجور، مواد، مقاولو باطن، وأخرى، مع الموازنة.
    /// </summary>
    public sealed class ProjectCostByKind
    {
        public int CenterId { get; internal set; }

        public string CenterCode { get; internal set; }

        public string CenterName { get; internal set; }

        public string Status { get; internal set; }

        public string RevenueMethod { get; internal set; }

        public decimal Wages { get; internal set; }

        public decimal Materials { get; internal set; }

        public decimal Subcontractors { get; internal set; }

        public decimal Other { get; internal set; }

        /// <summary>
        /// Sum of the four stored buckets. The recognition-transfer amount reaches it through
        /// Other, where LoadCostByKind adds it.
        /// </summary>
        public decimal Total
        {
            get { return this.Wages + this.Materials + this.Subcontractors + this.Other; }
        }

        public decimal Budget { get; internal set; }

        /// <summary>فرق الموازنة: مقدر − مصروف.</summary>
        public decimal Variance
        {
            // Negative when spending exceeds the budget: a budget of 100,000 with a total of
            // 120,000 gives −20,000.
            get { return this.Budget - this.Total; }
        }

        public decimal ConsumedPercent
        {
            // Delegates to the alert rules, so the dashboard and the alerts share the same
            // rounding and return 0 for a zero budget.
            get { return ProjectAlertRules.BudgetConsumedPercent(this.Total, this.Budget); }
        }

        /// <summary>عنوان اختيار المشروع — الكود إن وُجد ثم الاسم.</summary>
        public string Caption
        {
            get
            {
                // Example: code "P-01" and name "Tower" give "P-01 – Tower". A blank code gives
                // the name alone, and a blank code with a null name gives an empty string.
                return string.IsNullOrWhiteSpace(this.CenterCode) ? (this.CenterName ?? string.Empty) : (this.CenterCode + " – " + this.CenterName);
            }
        }
    }

    /// <summary>حركة حديثة على المشروع لسجل المشروع.</summary>
    public sealed class ProjectRecentOperation
    {
        public int RegHeadID { get; internal set; }

        public DateTime? Date { get; internal set; }

        public string Document { get; internal set; }

        public string Description { get; internal set; }

        /// <summary>فاتورة أو دفعة أو تصحيح.</summary>
        public string Effect { get; internal set; }

        public decimal Amount { get; internal set; }

        /// <summary>هل تؤثر الحركة في نتيجة المشروع.</summary>
        public bool AffectsResult { get; internal set; }
    }

    public static class ProjectDashboardDataService
    {
        // رموز فئات التكلفة: 31 أجور، 32 مواد، 34 مقاولو باطن.
        private const string FamilyWages = "31";
        private const string FamilyMaterials = "32";
        private const string FamilySubcontractors = "34";

        public static List<ProjectCostByKind> LoadCostByKind(int centerId, DateTime asOf)
        {
            // Opens and disposes its own connection; the other overload lets a caller share one
            // DatabaseAccess.
            using (DatabaseAccess database = new DatabaseAccess())
            {
                return LoadCostByKind(database, centerId, asOf);
            }
        }

        public static List<ProjectCostByKind> LoadCostByKind(DatabaseAccess db, int centerId, DateTime asOf)
        {
            if (db == null)
            {
                throw new ArgumentNullException("db");
            }

            List<ProjectCostByKind> output = new List<ProjectCostByKind>();
            // A database without the center table yields an empty list instead of a query error.
            if (!DaqiqSchemaProbeCache.TableExists(db, "tblDefCenter"))
            {
                return output;
            }

            ProjectLedgerAccounts accounts = ProjectLedgerAccounts.Resolve(db);
            string stdWipRoot = CenterResultSql.ResolveWipParentCode(db);
            string wipCondition = CenterResultSql.WipCondition("h2", "h3", "@wip");
            string projectCondition = CenterResultSql.ProjectLifeToDateCondition("posted-value", "CONTRACT_ID", "pid");
            string coaNotIn = accounts.ExcludedCostAccountsSqlList;
            // Head-side filter: the entry head is tagged with @centerId, extended by the WIP
            // condition text, and the account's GL code must be outside the excluded cost accounts
            // list.
            string bookedNet = "(h3.ESLamMk = @centerId" + wipCondition + " AND a.GL_Code NOT IN " + coaNotIn + ")";
            string revCondition = "h2.ESLamMk = @centerId" + wipCondition;
            // Cost families are matched on the invoice type's family code. IFNULL turns entries
            // with no invoice type into '', so they fall through to the other bucket.
            string wagesCondition = "(IFNULL(t.FamilyCode, '') = '" + FamilyWages + "')";
            string materialsCondition = "(IFNULL(t.FamilyCode, '') = '" + FamilyMaterials + "')";
            string subcontractorsCondition = "(IFNULL(t.FamilyCode, '') = '" + FamilySubcontractors + "')";
            string recognitionLeg = ProjectLedgerAccounts.RecognitionTransferLegCondition(
                "CONTRACT_ID", wipCondition, "@recRevProjectValue", accounts.RecognizedCost);
            // The cost buckets exclude the recognition-transfer leg, which the extra subquery sums
            // on its own, so each line lands in exactly one bucket.
            string revDetail = "NOT (" + recognitionLeg + ")";

            // Each subquery sums debit minus credit per h3.ESLamMk and is LEFT JOINed on that id,
            // so a project with no matching entries still appears with IFNULL zeros. The other
            // bucket takes what none of the three families match. The extra bucket skips the
            // invoice-type join and the account-side condition and keeps only recognition-transfer
            // lines.
            string sql = "SELECT p.ID AS CenterID, p.CenterCode, p.CenterDesc AS CenterName, "
                + "p.ProjectStatus AS Status, p.RevenueRecognitionMethod AS RevenueMethod, "
                + "IFNULL(p.EstimatedTotalCost, 0) AS Budget, "
                + "IFNULL(wages.Amt, 0) AS Wages, IFNULL(materials.Amt, 0) AS Materials, "
                + "IFNULL(subcontractors.Amt, 0) AS Subcontractors, "
                + "IFNULL(other.Amt, 0) AS Other, IFNULL(extra.Amt, 0) AS ExtraCost "
                + "FROM tblDefCenter p "
                + "LEFT JOIN (SELECT h3.ESLamMk AS pid, SUM(a.DebitAmt - a.CreditAmt) AS Amt "
                + "FROM tblDefAccountDet a INNER JOIN tblDefAccount h2 ON h2.GL_CodeID = a.GL_CodeID "
                + "INNER JOIN tblDefRegHead h3 ON h3.RegHeadID = a.RegHeadID "
                + "LEFT JOIN tblDefInvType t ON t.InvTypeID = h3.InvTypeID "
                + "WHERE h3.RegDate < @asOf AND "
                + bookedNet + " AND " + revDetail + " AND " + revCondition + " AND " + wagesCondition
                + " GROUP BY h3.ESLamMk) wages ON wages.pid = p.ID "
                + "LEFT JOIN (SELECT h3.ESLamMk AS pid, SUM(a.DebitAmt - a.CreditAmt) AS Amt "
                + "FROM tblDefAccountDet a INNER JOIN tblDefAccount h2 ON h2.GL_CodeID = a.GL_CodeID "
                + "INNER JOIN tblDefRegHead h3 ON h3.RegHeadID = a.RegHeadID "
                + "LEFT JOIN tblDefInvType t ON t.InvTypeID = h3.InvTypeID "
                + "WHERE h3.RegDate < @asOf AND "
                + bookedNet + " AND " + revDetail + " AND (h2.ESLamMk = @centerId" + wipCondition + ") AND " + materialsCondition
                + " GROUP BY h3.ESLamMk) materials ON materials.pid = p.ID "
                + "LEFT JOIN (SELECT h3.ESLamMk AS pid, SUM(a.DebitAmt - a.CreditAmt) AS Amt "
                + "FROM tblDefAccountDet a INNER JOIN tblDefAccount h2 ON h2.GL_CodeID = a.GL_CodeID "
                + "INNER JOIN tblDefRegHead h3 ON h3.RegHeadID = a.RegHeadID "
                + "LEFT JOIN tblDefInvType t ON t.InvTypeID = h3.InvTypeID "
                + "WHERE h3.RegDate < @asOf AND "
                + bookedNet + " AND " + revDetail + " AND " + revCondition + " AND " + subcontractorsCondition
                + " GROUP BY h3.ESLamMk) subcontractors ON subcontractors.pid = p.ID "
                + "LEFT JOIN (SELECT h3.ESLamMk AS pid, SUM(a.DebitAmt - a.CreditAmt) AS Amt "
                + "FROM tblDefAccountDet a INNER JOIN tblDefAccount h2 ON h2.GL_CodeID = a.GL_CodeID "
                + "INNER JOIN tblDefRegHead h3 ON h3.RegHeadID = a.RegHeadID "
                + "LEFT JOIN tblDefInvType t ON t.InvTypeID = h3.InvTypeID "
                + "WHERE h3.RegDate < @asOf AND "
                + bookedNet + " AND " + revDetail + " AND " + revCondition
                + " AND NOT " + wagesCondition + " AND NOT " + materialsCondition + " AND NOT " + subcontractorsCondition
                + " GROUP BY h3.ESLamMk) other ON other.pid = p.ID "
                + "LEFT JOIN (SELECT h3.ESLamMk AS pid, SUM(a.DebitAmt - a.CreditAmt) AS Amt "
                + "FROM tblDefAccountDet a INNER JOIN tblDefAccount h2 ON h2.GL_CodeID = a.GL_CodeID "
                + "INNER JOIN tblDefRegHead h3 ON h3.RegHeadID = a.RegHeadID "
                + "WHERE h3.RegDate < @asOf AND "
                + bookedNet + " AND " + recognitionLeg
                + " GROUP BY h3.ESLamMk) extra ON extra.pid = p.ID "
                + "WHERE " + projectCondition + PostedEntriesSqlFilter.Clause("posted-value") + " ORDER BY p.CenterDesc";

            // @asOf is midnight of the day after asOf, and every subquery uses RegDate < @asOf, so
            // the whole asOf day is included whatever its time of day.
            DataTable table = db.GetData(sql,
                new MySql.Data.MySqlClient.MySqlParameter("@centerId", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = centerId },
                new MySql.Data.MySqlClient.MySqlParameter("@asOf", MySql.Data.MySqlClient.MySqlDbType.DateTime) { Value = asOf.Date.AddDays(1) },
                new MySql.Data.MySqlClient.MySqlParameter("@wip", MySql.Data.MySqlClient.MySqlDbType.VarChar) { Value = stdWipRoot },
                new MySql.Data.MySqlClient.MySqlParameter("@recRevProjectValue", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = accounts.RecognizedCost });

            foreach (DataRow row in table.Rows)
            {
                // ExtraCost has no property of its own and is folded into Other, so Total includes
                // it.
                output.Add(new ProjectCostByKind
                {
                    CenterId = Convert.ToInt32(row["CenterID"], CultureInfo.InvariantCulture),
                    CenterCode = Text(row["CenterCode"]),
                    CenterName = Text(row["CenterName"]),
                    Status = Text(row["Status"]),
                    RevenueMethod = Text(row["RevenueMethod"]),
                    Budget = Decimal(row["Budget"]),
                    Wages = Decimal(row["Wages"]),
                    Materials = Decimal(row["Materials"]),
                    Subcontractors = Decimal(row["Subcontractors"]),
                    Other = Decimal(row["Other"]) + Decimal(row["ExtraCost"]),
                });
            }

            return output;
        }

        /// <summary>
        /// أقرب حركات المشروع خلال السنة الأخيرة من كشف حساب المشروع: فواتير ودفعات وتصحيحات.
        /// </summary>
        public static List<ProjectRecentOperation> LoadRecentOperations(int centerId, int take)
        {
            // Non-positive ids throw before any data is read.
            if (centerId <= 0)
            {
                throw new ArgumentOutOfRangeException("centerId");
            }

            DateTime todayDate = DateTime.Today;
            // The window runs from one year before today to today, both passed as dates without a
            // time part.
            DataTable table = new RalveDor.AppReports.Projects.ProjectReportsDataService().LoadProjectStatement(
                centerId,
                todayDate.AddYears(-1),
                todayDate);
            List<ProjectRecentOperation> rows = new List<ProjectRecentOperation>();
            if (table == null)
            {
                return rows;
            }

            foreach (DataRow source in table.Rows)
            {
                string kind = Text(source["LedgerKind"]);
                // Only creation and correction lines are kept; every other ledger kind is skipped.
                if (kind != "إنشاء" && kind != "تصحيح")
                {
                    continue;
                }

                decimal debit = Decimal(source["Debit"]);
                decimal credit = Decimal(source["Credit"]);
                decimal costAmount = Decimal(source["CostSignedAmount"]);
                // مرجع القيد المصدر — صفر إن لم يُعرف.
                int regHeadId = 0;
                // The column may be absent from the statement table; that case and a null value
                // both leave the reference at 0.
                if (table.Columns.Contains("SourceRegHeadID") && source["SourceRegHeadID"] != DBNull.Value)
                {
                    regHeadId = Convert.ToInt32(source["SourceRegHeadID"], CultureInfo.InvariantCulture);
                }

                // Document falls back to ReceiptNo when RegNo is blank, and Description does the
                // same when RegTxt is blank.
                ProjectRecentOperation row = new ProjectRecentOperation
                {
                    RegHeadID = regHeadId,
                    Date = source["RegDate"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(source["RegDate"], CultureInfo.InvariantCulture),
                    Document = FirstNonBlank(Text(source["RegNo"]), Text(source["ReceiptNo"])),
                    Description = FirstNonBlank(Text(source["RegTxt"]), Text(source["ReceiptNo"])),
                };

                if (kind == "إنشاء")
                {
                    row.AffectsResult = true;
                    // Example: debit 1,500 with credit 500 gets the combined invoice-and-payment
                    // label and amount 1,000. A line with both sides zero falls to the payment
                    // branch with amount 0.
                    if (debit != 0m && credit != 0m)
                    {
                        row.Effect = "فاتورة + دفعة";
                        row.Amount = debit - credit;
                    }
                    else if (debit != 0m)
                    {
                        row.Effect = "فاتورة";
                        row.Amount = debit;
                    }
                    else
                    {
                        row.Effect = "دفعة";
                        row.Amount = credit;
                    }
                }
                else
                {
                    // Corrections are marked as not affecting the result and carry the signed cost
                    // amount instead of debit or credit.
                    row.AffectsResult = false;
                    row.Effect = FirstNonBlank(Text(source["EntryNature"]), "تصحيح");
                    row.Amount = costAmount;
                }

                rows.Add(row);
            }

            // Rows without a date sort as DateTime.MinValue and end up last; OrderByDescending is
            // stable, so equal dates keep statement order. A take of zero or less still returns
            // one row when any exist.
            return rows
                .OrderByDescending(row => row.Date ?? DateTime.MinValue)
                .Take(Math.Max(1, take))
                .ToList();
        }

        private static string FirstNonBlank(string first, string second)
        {
            // A whitespace-only first value counts as blank, and a null second value becomes an
            // empty string.
            return !string.IsNullOrWhiteSpace(first) ? first : (second ?? string.Empty);
        }

        private static string Text(object value)
        {
            // Null and DBNull map to an empty string; anything else converts with invariant
            // culture.
            return value == null || value == DBNull.Value ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static decimal Decimal(object value)
        {
            // Null and DBNull map to 0, which is how missing LEFT JOIN sums and blank amounts
            // reach callers as zero.
            return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }
    }
}
