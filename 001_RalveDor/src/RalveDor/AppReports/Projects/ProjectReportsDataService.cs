/*
 * Builds the DataTables behind the project reports: a picker list of projects, a statement for
 * each project, a financial position table and WIP balances. Each public method opens its own
 * DatabaseAccess, runs SQL assembled from UiStrings fragments and CenterResultSql expressions, and
 * shapes the result into a table. The statement path runs an opening-figures query and a movements
 * query, then walks each opening row, takes that center's movements from the second result in
 * memory, and appends opening, movement, period-total and closing rows through AddStatementRow.
 * The lookup, position and WIP results pass through MapProjectStatuses, which rewrites status text
 * and rebuilds a display-text column when one is present. Nothing is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RalveDor.AppForms.Projects;
using RalveDor.Classes;
using MySql.Data.MySqlClient;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppReports.Projects
{
    /// <summary>
    /// Has no fields, so calls share no state and each public method opens and disposes its own
    /// database access.
    /// </summary>
    public sealed class ProjectReportsDataService
    {
        /// <summary>
        /// Returns the id, code and name of centers with NeedProject=1, ordered by code and then
        /// name. With includeAllRow, a row of id 0 with a blank code stands for all projects.
        /// </summary>
        public DataTable LoadProjectsLookup(bool includeAllRow)
        {
            // The connection stays open until MapProjectStatuses has returned, because the mapping
            // runs inside this using block.
            using (var db = new DatabaseAccess())
            {
                // In MySQL an ORDER BY after a UNION ALL sorts the whole union. The all-projects
                // row's empty code therefore sorts ahead of any non-empty, non-null code. The
                // first SELECT yields no row when the flag parameter is 0.
                var lookup = db.GetData(
                    @"SELECT 0 AS CenterID, '' AS CenterCode, ?AllProjects AS CenterName FROM DUAL WHERE ?IncludeAllRow = 1
UNION ALL SELECT CenterID, CenterCode, CenterName FROM centers WHERE NeedProject=1 ORDER BY CenterCode, CenterName",
                    new[] { new MySqlParameter("?IncludeAllRow", includeAllRow ? 1 : 0),
                        new MySqlParameter("?AllProjects", RalveDor.AppForms.WpfNative.Reports.ReportOptions.AllProjects) });
                // Leaves the table as it is unless it has a status column of type string.
                return MapProjectStatuses(lookup);
            }
        }

        /// <summary>الكشف التاريخي لمشروع واحد على قيد التنفيذ — مدين / دائن / رصيد مرحَّل.</summary>
        public DataTable LoadProjectStatement(int projectCenterId, DateTime dateFrom, DateTime dateTo)
        {
            // The table's columns are fixed before any query runs, so an empty result still
            // returns a typed table with zero rows.
            var dt = InitProjectStatementTable();
            // Both bounds are cut to midnight. dateTo then becomes an upper bound one day later: a
            // dateTo at any time on day N gives a bound of midnight on day N+1, so a filter of the
            // form "< bound" would take in all of day N.
            dateFrom = dateFrom.Date;
            dateTo = dateTo.Date;

            using (var db = new DatabaseAccess())
            {
                // The WIP parent code is read from the database first, because it is bound below
                // as the VarChar parameter named by WipParentParam.
                var wipParent = CenterResultSql.ResolveWipParentCode(db);
                var wipCond = CenterResultSql.WipCondition(
                    UiStrings.WipAccountExpr(), UiStrings.WipCodeExpr(), UiStrings.WipParentParam());
                // The revenue, cost and fund expressions are SQL text fragments, not values. The
                // cost and both fund fragments embed wipCond, so they all depend on the same WIP
                // parent parameter.
                var revExpr = CenterResultSql.RevenueExpr(
                    UiStrings.AccountCodeColumn(), UiStrings.DebitColumn(), UiStrings.CreditColumn());
                var costExpr = CenterResultSql.CostExpr(
                    UiStrings.AccountCodeColumn(), UiStrings.DebitColumn(), UiStrings.CreditColumn(), wipCond);
                var fundDebitExpr = CenterResultSql.FinancialDebitExpr(
                    UiStrings.AccountCodeColumn(), UiStrings.DebitColumn(), wipCond);
                var fundCreditExpr = CenterResultSql.FinancialCreditExpr(
                    UiStrings.AccountCodeColumn(), UiStrings.CreditColumn(), wipCond);
                // Both queries below end with this life-to-date condition followed by the
                // posted-entries clause. Any change here affects the opening figures and the
                // movements together.
                var ltd = CenterResultSql.ProjectLifeToDateCondition(
                    UiStrings.JournalAlias(),
                    UiStrings.ProjectDocumentAlias(),
                    UiStrings.ProjectCenterColumn());

                // One parameter set serves both queries, so each SQL string may refer only to
                // these four names.
                var wipParams = new[]
                {
                    new MySqlParameter("?ProjectCenterId", projectCenterId),
                    new MySqlParameter("?DateFrom", dateFrom),
                    new MySqlParameter("?DateToExclusive", dateTo.AddDays(1)),
                    new MySqlParameter(UiStrings.WipParentParam(), MySqlDbType.VarChar) { Value = wipParent },
                };

                // Returns one row per center, carrying code, name, contract number and previous
                // debit and credit. These rows drive the outer loop, so a center missing here gets
                // no statement rows at all.
                var netWipSql =
                    UiStrings.PreviousSqlHead() + revExpr + UiStrings.PreviousSqlCostPart() + costExpr + UiStrings.PreviousSqlFilter() +
                    ltd + PostedEntriesSqlFilter.Clause(UiStrings.JournalAlias()) + UiStrings.PreviousSqlTail();

                // Returns the movement lines for all matching centers in one result. These are
                // split per center later in memory rather than by a query per center.
                var movesSql =
                    UiStrings.MovesSqlHead() + revExpr + UiStrings.MovesSqlCostPart() + costExpr +
                    UiStrings.MovesSqlDebitPart() + fundDebitExpr + UiStrings.MovesSqlCreditPart() + fundCreditExpr + UiStrings.MovesSqlFilter() +
                    ltd + PostedEntriesSqlFilter.Clause(UiStrings.JournalAlias()) + UiStrings.MovesSqlTail();

                // The two queries run one after the other on the same connection and are not
                // wrapped in a transaction.
                var prev = db.GetData(netWipSql, wipParams);
                var moves = db.GetData(movesSql, wipParams);

                // Each center writes its rows as one contiguous block: an opening row, its
                // movement rows in the order given by MovesSortOrder, a period-total row and a
                // closing row.
                foreach (DataRow pr in prev.Rows)
                {
                    var centerId = ToInt(pr[UiStrings.CenterIdColumn()]);
                    var code = Convert.ToString(pr[UiStrings.CenterCodeColumn()]);
                    var name = Convert.ToString(pr[UiStrings.CenterNameColumn()]);
                    var contractNo = Convert.ToString(pr[UiStrings.ContractNoColumn()]);
                    var prevDebit = ToDecimal(pr[UiStrings.PreviousDebitColumn()]);
                    var prevCredit = ToDecimal(pr[UiStrings.PreviousCreditColumn()]);
                    // The running balance starts as debit minus credit. For example, previous
                    // debit 1000 and credit 400 start it at 600.
                    var runningBalance = prevDebit - prevCredit;
                    // The opening row carries the full previous debit and credit. Its balance and
                    // running balance both equal that starting figure.
                    AddStatementRow(dt, centerId, code, name,
                        rowDate: null, docNo: string.Empty, docType: string.Empty, contractNo: contractNo,
                        narration: UiStrings.OpeningNarrationPrefix() + dateFrom.ToString(UiStrings.DateFormat(), CultureInfo.InvariantCulture) + UiStrings.OpeningNarrationSuffix(), rowType: UiStrings.OpeningRowType(),
                        debit: prevDebit, credit: prevCredit, balance: runningBalance,
                        amount: null, financialLabel: null, runningBalance: runningBalance, sortKey: UiStrings.OpeningSortKey());

                    // These accumulators are reset for each center. The period totals feed the
                    // period-total and closing rows, and the three cost totals feed the narration
                    // of the period-total row.
                    decimal periodDebit = 0, periodCredit = 0;
                    decimal materialTotalForProject = 0, earnedTotalForProject = 0, otherCostTotalForProject = 0;
                    // DataTable.Select filters the in-memory movements with a filter expression
                    // built from a prefix and the numeric center id, sorted by MovesSortOrder.
                    var drCenter = moves.Select($"{UiStrings.CenterFilterPrefix()}{centerId}", UiStrings.MovesSortOrder());
                    foreach (var mr in drCenter)
                    {
                        // The fund debit column is read as residual and the fund credit column as
                        // wipPart. Null values become 0 through ToDecimal.
                        var residual = ToDecimal(mr[UiStrings.FundDebitColumn()]);
                        var wipPart = ToDecimal(mr[UiStrings.FundCreditColumn()]);
                        var costAmount = ToDecimal(mr[UiStrings.CostAmountColumn()]);
                        var otherAmount = ToDecimal(mr[UiStrings.OtherAmountColumn()]);
                        var kind = ToInt(mr[UiStrings.DocumentKindColumn()]);
                        // A line counts as a fund movement when either fund side is nonzero.
                        // Otherwise its amount is the larger of the cost and other columns: cost
                        // 120 and other 0 give 120.
                        var hasFund = residual != 0 || wipPart != 0;
                        var cost = Math.Max(costAmount, otherAmount);
                        // Lines with no fund amount and a zero cost are dropped and add nothing to
                        // any total.
                        if (!hasFund && cost == 0) continue;

                        // The note falls back in order from the document narration to the
                        // description. After cleaning, it falls back to the document-kind label,
                        // so a note that cleans to blank still shows a label.
                        var note = Convert.ToString(mr[UiStrings.DocumentNarrationColumn()]);
                        if (string.IsNullOrWhiteSpace(note))
                            note = Convert.ToString(mr[UiStrings.DescriptionColumn()]);
                        note = JournalNoteDisplay.Clean(note);
                        var docKindLabel = CenterResultSql.DocumentKindName(kind);
                        if (string.IsNullOrWhiteSpace(note))
                            note = docKindLabel;

                        // A null journal date becomes a null row date, which AddStatementRow
                        // stores as DBNull.
                        DateTime? jd = mr[UiStrings.JournalDateColumn()] != DBNull.Value
                            ? Convert.ToDateTime(mr[UiStrings.JournalDateColumn()])
                            : (DateTime?)null;

                        // A line with fund amounts takes only this branch. Its cost, if any, is
                        // not added to the three cost totals.
                        if (hasFund)
                        {
                            // For example, running 600 with residual 250 and wipPart 100 gives a
                            // net of 150 and a new running balance of 750. The period totals grow
                            // by 250 and 100.
                            var net = residual - wipPart;
                            runningBalance += net;
                            periodDebit += residual;
                            periodCredit += wipPart;

                            // A zero side is passed as null, so that column shows DBNull rather
                            // than 0. The mirror columns still receive 0 for it.
                            AddStatementRow(dt, centerId, code, name,
                                rowDate: jd,
                                docNo: Convert.ToString(mr[UiStrings.DocumentNoColumn()]),
                                docType: Convert.ToString(mr[UiStrings.DocumentTypeColumn()]),
                                contractNo: contractNo,
                                narration: note,
                                rowType: docKindLabel,
                                debit: residual != 0 ? residual : (decimal?)null,
                                credit: wipPart != 0 ? wipPart : (decimal?)null,
                                balance: net,
                                amount: null, financialLabel: null, runningBalance: runningBalance, sortKey: UiStrings.MovementSortKey(),
                                referenceId: ToInt(mr[UiStrings.ReferenceIdColumn()]));
                        }
                        else
                        {
                            // Kind 5 adds to the material total and kind 4 to the earned total.
                            // Every other kind adds to the other-cost total.
                            if (kind == 5) materialTotalForProject += cost;
                            else if (kind == 4) earnedTotalForProject += cost;
                            else otherCostTotalForProject += cost;

                            // Cost lines carry only an amount and a financial label, with debit,
                            // credit and balance left null. They carry the running balance
                            // unchanged, because they do not move it.
                            AddStatementRow(dt, centerId, code, name,
                                rowDate: jd,
                                docNo: Convert.ToString(mr[UiStrings.DocumentNoColumn()]),
                                docType: Convert.ToString(mr[UiStrings.DocumentTypeColumn()]),
                                contractNo: contractNo,
                                narration: note,
                                rowType: docKindLabel,
                                debit: null, credit: null, balance: null,
                                amount: cost, financialLabel: CenterResultSql.FinancialLabel(kind), runningBalance: runningBalance, sortKey: UiStrings.ItemSortKey(),
                                referenceId: ToInt(mr[UiStrings.ReferenceIdColumn()]));
                        }
                    }

                    // Only nonzero totals produce a line, each formatted with AmountFormat under
                    // the invariant culture. When all three are zero, EmptyValueText is used
                    // instead of the detail list.
                    var milestoneLines = new List<string>();
                    if (materialTotalForProject != 0)
                        milestoneLines.Add(UiStrings.MaterialTotalLabel() + materialTotalForProject.ToString(UiStrings.AmountFormat(), CultureInfo.InvariantCulture));
                    if (earnedTotalForProject != 0)
                        milestoneLines.Add(UiStrings.EarnedTotalLabel() + earnedTotalForProject.ToString(UiStrings.AmountFormat(), CultureInfo.InvariantCulture));
                    if (otherCostTotalForProject != 0)
                        milestoneLines.Add(UiStrings.OtherCostTotalLabel() + otherCostTotalForProject.ToString(UiStrings.AmountFormat(), CultureInfo.InvariantCulture));

                    // The period-total row has a null running balance, so AddStatementRow derives
                    // its result word from the period balance. With period debit 250 and credit
                    // 100, that balance is 150.
                    AddStatementRow(dt, centerId, code, name,
                        rowDate: null, docNo: string.Empty, docType: string.Empty, contractNo: contractNo,
                        narration: UiStrings.PeriodTotalNarration() + (milestoneLines.Count > 0 ? UiStrings.PeriodTotalDetailPrefix() + string.Join(UiStrings.ArabicWordsSeparator(), milestoneLines) : UiStrings.EmptyValueText()),
                        rowType: UiStrings.PeriodTotalRowType(),
                        debit: periodDebit, credit: periodCredit, balance: periodDebit - periodCredit,
                        amount: null, financialLabel: null, runningBalance: null, sortKey: UiStrings.TotalField());

                    // The closing row adds the previous and period sides. With 1000/400 previous
                    // and 250/100 in the period it shows 1250 and 500 with a running balance of
                    // 750. A positive balance picks the debit label, a negative one the credit
                    // label and zero the zero label.
                    AddStatementRow(dt, centerId, code, name,
                        rowDate: null, docNo: string.Empty, docType: string.Empty, contractNo: contractNo,
                        narration: (runningBalance > 0 ? UiStrings.DebitBalanceLabel() : runningBalance < 0 ? UiStrings.CreditBalanceLabel() : UiStrings.ZeroBalanceLabel()) + UiStrings.ClosingDatePrefix() +
                                   dateTo.ToString(UiStrings.DateFormat(), CultureInfo.InvariantCulture),
                        rowType: UiStrings.ClosingRowType(),
                        debit: prevDebit + periodDebit, credit: prevCredit + periodCredit, balance: runningBalance,
                        amount: null, financialLabel: null, runningBalance: runningBalance, sortKey: UiStrings.ClosingSortKey());
                }
            }

            // Rows stay in insertion order. The sort-key column lets a consumer tell opening,
            // movement, item, total and closing rows apart.
            return dt;
        }

        /// <summary>قائمة المركز المالي للمشاريع قيد التنفيذ.</summary>
        public DataTable LoadProjectPosition(int projectCenterId, DateTime asOfDate)
        {
            // The ledger figures are loaded and the connection is disposed before the table is
            // built, so no connection stays open while rows are filled.
            List<ProjectLedgerFigures> fin;
            DataTable dt;
            using (var db = new DatabaseAccess())
            {
                fin = ProjectLedgerFigures.Load(db, asOfDate, projectCenterId);
            }

            // Each ProjectLedgerFigures entry becomes exactly one row in the list's order. An
            // empty list yields an empty table with its columns in place.
            dt = InitProjectPositionTable();
            foreach (var f in fin)
            {
                var row = dt.NewRow();
                row[UiStrings.CenterIdColumn()] = f.CenterId;
                row[UiStrings.CenterCodeColumn()] = f.CenterCode;
                row[UiStrings.CenterNameColumn()] = f.CenterName;
                row[UiStrings.ParentNameColumn()] = f.ParentName;
                row[UiStrings.StatusColumn()] = f.Status;
                row[UiStrings.ContractNoColumn()] = f.ContractNo;
                row[UiStrings.ContractValueColumn()] = f.ContractValue;
                row[UiStrings.EstimatedTotalCostColumn()] = f.EstimatedTotalCost;
                row[UiStrings.StoredCompletionPercentColumn()] = f.StoredCompletionPercent;
                row[UiStrings.RevenueMethodColumn()] = f.RevenueMethod;
                row[UiStrings.ProjectManagerColumn()] = f.ProjectManager;
                row[UiStrings.LocationColumn()] = f.Location;
                row[UiStrings.CustomerNameColumn()] = f.CustomerName;
                // Missing start or end dates are stored as DBNull, because the DateTime columns
                // cannot hold a null DateTime?.
                row[UiStrings.StartDateColumn()] = f.StartDate.HasValue ? (object)f.StartDate.Value : DBNull.Value;
                row[UiStrings.EndDateColumn()] = f.EndDate.HasValue ? (object)f.EndDate.Value : DBNull.Value;
                row[UiStrings.WipAccountCodeColumn()] = f.WipAccountCode;
                row[UiStrings.WipAccountNameColumn()] = f.WipAccountName;
                row[UiStrings.CostIncurredColumn()] = f.CostIncurred;
                row[UiStrings.ContractRevenueColumn()] = f.ContractRevenue;
                row[UiStrings.WipBalanceColumn()] = f.WipBalance;
                row[UiStrings.CustomerBalanceColumn()] = f.CustomerBalance;
                row[UiStrings.BilledToDateColumn()] = f.BilledToDate;
                row[UiStrings.CollectionsToDateColumn()] = f.CollectionsToDate;
                row[UiStrings.AdvancesBalanceColumn()] = f.AdvancesBalance;
                row[UiStrings.RevenueRecognizedColumn()] = f.RevenueRecognized;
                row[UiStrings.ContractAssetBalanceColumn()] = f.ContractAssetBalance;
                row[UiStrings.BillingBalanceColumn()] = f.BillingBalance;
                row[UiStrings.LossProvisionBalanceColumn()] = f.LossProvisionBalance;
                row[UiStrings.MaintenanceProvisionBalanceColumn()] = f.MaintenanceProvisionBalance;
                row[UiStrings.RetentionReceivableBalanceColumn()] = f.RetentionReceivableBalance;
                row[UiStrings.ProvisionsNetColumn()] = f.ProvisionsNet;
                row[UiStrings.IncidentalRevenueColumn()] = f.IncidentalRevenue;
                row[UiStrings.GrossProfitToDateColumn()] = f.GrossProfitToDate;
                row[UiStrings.ProfitToDateColumn()] = f.ProfitToDate;
                row[UiStrings.MarginPercentColumn()] = f.MarginPercent;
                row[UiStrings.CompletionPercentColumn()] = f.CompletionPercent;
                row[UiStrings.ExpectedProfitColumn()] = f.ExpectedProfit;
                row[UiStrings.EstimatedCostToCompleteColumn()] = f.EstimatedCostToComplete;
                row[UiStrings.RemainingPerformanceObligationColumn()] = f.RemainingPerformanceObligation;
                // The closing customer balance column is filled from the same CustomerBalance
                // figure as the customer balance column.
                row[UiStrings.ClosingCustomerBalanceColumn()] = f.CustomerBalance;
                row[UiStrings.NetFundingPositionColumn()] = f.NetFundingPosition;
                row[UiStrings.NetContractPositionColumn()] = f.NetContractPosition;
                row[UiStrings.CostToContractPercentColumn()] = f.CostToContractPercent;
                dt.Rows.Add(row);
            }

            // The status column is created as a string here, so MapProjectStatuses does translate
            // it in this table.
            return MapProjectStatuses(dt);
        }

        /// <summary>
        /// Column types matter to MapProjectStatuses and to assignment: the center id is int, the
        /// descriptive fields are string, the two dates are DateTime and every figure is decimal.
        /// </summary>
        private static DataTable InitProjectPositionTable()
        {
            var dt = new DataTable(UiStrings.PositionTableName());
            dt.Columns.Add(UiStrings.CenterIdColumn(), typeof(int));
            foreach (var col in new[]
            {
                UiStrings.CenterCodeColumn(), UiStrings.CenterNameColumn(), UiStrings.ParentNameColumn(), UiStrings.StatusColumn(),
                UiStrings.ContractNoColumn(), UiStrings.RevenueMethodColumn(), UiStrings.ProjectManagerColumn(), UiStrings.LocationColumn(),
                UiStrings.CustomerNameColumn(), UiStrings.WipAccountCodeColumn(), UiStrings.WipAccountNameColumn()
            })
                dt.Columns.Add(col, typeof(string));
            dt.Columns.Add(UiStrings.StartDateColumn(), typeof(DateTime));
            dt.Columns.Add(UiStrings.EndDateColumn(), typeof(DateTime));
            foreach (var col in new[]
            {
                UiStrings.ContractValueColumn(), UiStrings.EstimatedTotalCostColumn(), UiStrings.StoredCompletionPercentColumn(), UiStrings.CostIncurredColumn(), UiStrings.ContractRevenueColumn(),
                UiStrings.WipBalanceColumn(), UiStrings.CustomerBalanceColumn(), UiStrings.BilledToDateColumn(), UiStrings.CollectionsToDateColumn(), UiStrings.AdvancesBalanceColumn(),
                UiStrings.RevenueRecognizedColumn(), UiStrings.ContractAssetBalanceColumn(), UiStrings.BillingBalanceColumn(), UiStrings.LossProvisionBalanceColumn(), UiStrings.MaintenanceProvisionBalanceColumn(),
                UiStrings.RetentionReceivableBalanceColumn(), UiStrings.ProvisionsNetColumn(), UiStrings.IncidentalRevenueColumn(), UiStrings.GrossProfitToDateColumn(), UiStrings.ProfitToDateColumn(),
                UiStrings.MarginPercentColumn(), UiStrings.CompletionPercentColumn(), UiStrings.ExpectedProfitColumn(), UiStrings.EstimatedCostToCompleteColumn(), UiStrings.RemainingPerformanceObligationColumn(),
                UiStrings.ClosingCustomerBalanceColumn(), UiStrings.NetFundingPositionColumn(), UiStrings.NetContractPositionColumn(), UiStrings.CostToContractPercentColumn()
            })
                dt.Columns.Add(col, typeof(decimal));
            return dt;
        }

        /// <summary>
        /// Uses two connections in sequence: one only to resolve the WIP parent code, and a second
        /// to run the balance query.
        /// </summary>
        public DataTable LoadProjectWipBalances(int projectCenterId, DateTime asOfDate)
        {
            string parentCode;
            using (var db = new DatabaseAccess())
            {
                parentCode = CenterResultSql.ResolveWipParentCode(db);
            }
            var wipCond = CenterResultSql.WipCondition(UiStrings.WipAccountExpr(), UiStrings.WipCodeExpr(), UiStrings.WipParentParam());
            var ltd = CenterResultSql.ProjectLifeToDateCondition(UiStrings.JournalAlias(), UiStrings.ProjectDocumentAlias(), UiStrings.ProjectCenterColumn());
            // wipCond is spliced into the SQL three times, and every copy refers to the same WIP
            // parent parameter bound below.
            var sql =
                UiStrings.WipSqlHead() + wipCond + UiStrings.WipSqlSecondPart() + wipCond + UiStrings.WipSqlThirdPart() + wipCond + UiStrings.WipSqlFilter() +
                ltd + PostedEntriesSqlFilter.Clause(UiStrings.JournalAlias()) + UiStrings.WipSqlTail();

            using (var db = new DatabaseAccess())
            {
                // The as-of date is cut to midnight before binding. The result is then passed
                // through the status mapping.
                return MapProjectStatuses(db.GetData(sql, new[]
                {
                    new MySqlParameter("?ProjectCenterId", projectCenterId),
                    new MySqlParameter("?AsOfDate", asOfDate.Date),
                    new MySqlParameter(UiStrings.WipParentParam(), MySqlDbType.VarChar) { Value = parentCode }
                }));
            }
        }

        /// <summary>
        /// Translates stored status values in place through
        /// ProjectProfileService.ProjectStatusToArabic and returns the same table instance.
        /// </summary>
        private static DataTable MapProjectStatuses(DataTable dt)
        {
            // A null table, a table without a status column or one whose status column is not a
            // string comes back untouched.
            if (dt == null || !dt.Columns.Contains(UiStrings.StatusColumn()))
                return dt;

            var statusCol = dt.Columns[UiStrings.StatusColumn()];
            if (statusCol.DataType != typeof(string))
                return dt;

            // ReadOnly is cleared and MaxLength set to -1, meaning no limit. The translated text
            // can then be written even if the column arrived with a length or read-only setting.
            statusCol.ReadOnly = false;
            statusCol.MaxLength = -1;
            // The display-text column is rebuilt only when it, the code and the name columns all
            // exist and the display column is a string.
            var hasCache = dt.Columns.Contains(UiStrings.DisplayTextColumn())
                && dt.Columns.Contains(UiStrings.CenterCodeColumn())
                && dt.Columns.Contains(UiStrings.CenterNameColumn())
                && dt.Columns[UiStrings.DisplayTextColumn()].DataType == typeof(string);
            if (hasCache)
            {
                dt.Columns[UiStrings.DisplayTextColumn()].ReadOnly = false;
                dt.Columns[UiStrings.DisplayTextColumn()].MaxLength = -1;
            }

            foreach (DataRow row in dt.Rows)
            {
                // Deleted rows are skipped because reading their current values throws. Rows with
                // a null status keep their null and their display text.
                if (row.RowState == DataRowState.Deleted || row[statusCol] == DBNull.Value)
                    continue;

                var arabic = ProjectProfileService.ProjectStatusToArabic(Convert.ToString(row[statusCol]));
                row[statusCol] = arabic;
                // The display text is rebuilt as code, separator, name, separator and translated
                // status, so it matches the new status value.
                if (hasCache)
                    row[UiStrings.DisplayTextColumn()] = Convert.ToString(row[UiStrings.CenterCodeColumn()]) + UiStrings.PayTypeSeparator() + Convert.ToString(row[UiStrings.CenterNameColumn()]) + UiStrings.StatusSeparator() + arabic;
            }

            return dt;
        }

        /// <summary>
        /// Sets up the statement columns. The fund debit, fund credit, balance and amount columns
        /// carry the report figures, while the mirror columns hold the same figures with the sides
        /// swapped, as filled by AddStatementRow.
        /// </summary>
        private static DataTable InitProjectStatementTable()
        {
            return new DataTable(UiStrings.StatementTableName())
            {
                Columns =
                {
                    { UiStrings.CenterIdColumn(), typeof(int) },
                    { UiStrings.CenterCodeColumn(), typeof(string) },
                    { UiStrings.CenterNameColumn(), typeof(string) },
                    { UiStrings.JournalDateColumn(), typeof(DateTime) },
                    { UiStrings.DocumentNoColumn(), typeof(string) },
                    { UiStrings.ExtraReferenceColumn(), typeof(string) },
                    { UiStrings.NotesColumn(), typeof(string) },
                    { UiStrings.DocumentTypeColumn(), typeof(string) },
                    { UiStrings.ContractNoColumn(), typeof(string) },
                    { UiStrings.DescriptionColumn(), typeof(string) },
                    { UiStrings.MirrorDebitColumn(), typeof(decimal) },
                    { UiStrings.MirrorCreditColumn(), typeof(decimal) },
                    { UiStrings.MirrorNetColumn(), typeof(decimal) },
                    { UiStrings.MirrorBalanceColumn(), typeof(decimal) },
                    { UiStrings.ResultWordColumn(), typeof(string) },
                    { UiStrings.SortKeyColumn(), typeof(string) },
                    { UiStrings.RowTypeColumn(), typeof(string) },
                    { UiStrings.FundDebitColumn(), typeof(decimal) },
                    { UiStrings.FundCreditColumn(), typeof(decimal) },
                    { UiStrings.BalanceColumn(), typeof(decimal) },
                    { UiStrings.AmountColumn(), typeof(decimal) },
                    { UiStrings.FinancialLabelColumn(), typeof(string) },
                    { UiStrings.RunningBalanceColumn(), typeof(decimal) },
                    { UiStrings.ReferenceIdColumn(), typeof(int) }
                }
            };
        }

        /// <summary>
        /// Fills every statement column for one row and appends it. Null strings become empty
        /// strings, null numbers and dates become DBNull, and the extra-reference and notes columns
        /// are always set to empty.
        /// </summary>
        private static void AddStatementRow(DataTable dt, int centerId, string code, string name,
            DateTime? rowDate, string docNo, string docType, string contractNo, string narration,
            string rowType, decimal? debit, decimal? credit, decimal? balance,
            decimal? amount, string financialLabel, decimal? runningBalance, string sortKey,
            int? referenceId = null)
        {
            var row = dt.NewRow();
            row[UiStrings.CenterIdColumn()] = centerId;
            row[UiStrings.CenterCodeColumn()] = code ?? string.Empty;
            row[UiStrings.CenterNameColumn()] = name ?? string.Empty;
            row[UiStrings.JournalDateColumn()] = rowDate.HasValue ? (object)rowDate.Value : DBNull.Value;
            row[UiStrings.DocumentNoColumn()] = docNo ?? string.Empty;
            // referenceId defaults to null, so opening, total and closing rows store DBNull.
            // Movement rows pass ToInt of the column, which is 0 when the source value is null.
            row[UiStrings.ReferenceIdColumn()] = referenceId.HasValue ? (object)referenceId.Value : DBNull.Value;
            row[UiStrings.ExtraReferenceColumn()] = string.Empty;
            row[UiStrings.NotesColumn()] = string.Empty;
            row[UiStrings.DocumentTypeColumn()] = docType ?? string.Empty;
            row[UiStrings.ContractNoColumn()] = contractNo ?? string.Empty;
            row[UiStrings.DescriptionColumn()] = narration ?? string.Empty;
            row[UiStrings.RowTypeColumn()] = rowType ?? string.Empty;
            row[UiStrings.FundDebitColumn()] = debit.HasValue ? (object)debit.Value : DBNull.Value;
            row[UiStrings.FundCreditColumn()] = credit.HasValue ? (object)credit.Value : DBNull.Value;
            row[UiStrings.BalanceColumn()] = balance.HasValue ? (object)balance.Value : DBNull.Value;
            row[UiStrings.AmountColumn()] = amount.HasValue ? (object)amount.Value : DBNull.Value;
            // A null financial label is stored as DBNull rather than an empty string.
            row[UiStrings.FinancialLabelColumn()] = (object)financialLabel ?? DBNull.Value;
            row[UiStrings.RunningBalanceColumn()] = runningBalance.HasValue ? (object)runningBalance.Value : DBNull.Value;
            // The mirror columns swap the sides and treat null as 0. Debit 250 and credit 100 give
            // mirror debit 100, mirror credit 250 and mirror net -150. The mirror balance is the
            // negated running balance, or DBNull when that is null.
            row[UiStrings.MirrorDebitColumn()] = credit.GetValueOrDefault();
            row[UiStrings.MirrorCreditColumn()] = debit.GetValueOrDefault();
            row[UiStrings.MirrorNetColumn()] = credit.GetValueOrDefault() - debit.GetValueOrDefault();
            row[UiStrings.MirrorBalanceColumn()] = runningBalance.HasValue ? (object)(-runningBalance.Value) : DBNull.Value;
            // A non-empty financial label is used as the result word. Otherwise the word is
            // derived from the running balance, falling back to the balance, then to 0 when both
            // are null.
            row[UiStrings.ResultWordColumn()] = string.IsNullOrEmpty(financialLabel)
                ? CenterResultSql.ResultWord(runningBalance ?? balance.GetValueOrDefault())
                : financialLabel;
            // A null sort key defaults to the movement key.
            row[UiStrings.SortKeyColumn()] = sortKey ?? UiStrings.MovementSortKey();
            dt.Rows.Add(row);
        }

        /// <summary>
        /// Null and DBNull both map to 0. Other values go through Convert.ToInt32, which throws for
        /// values it cannot convert or that fall outside the int range.
        /// </summary>
        private static int ToInt(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            return Convert.ToInt32(value);
        }

        private static decimal ToDecimal(object value)
        {
            // Null and DBNull both map to 0, so missing amounts sum as zero in the totals. Any
            // other value goes through Convert.ToDecimal.
            if (value == null || value == DBNull.Value) return 0;
            return Convert.ToDecimal(value);
        }
    }
}
