/*
 * Tests for contracts, leases, project operations, payroll and investment property. Most drive a
 * service against the shared test database: they insert the rows it needs with raw SQL, then check
 * the service's results, Arabic messages and stored rows. The remaining tests call the calculation
 * engines and display helpers directly. The Sql helper opens a new connection for each statement,
 * so each insert stands on its own and the services see it through their own connections. The
 * Arabic messages are compared as exact text or by prefix, so changing a service's wording breaks
 * the matching assertion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Assets;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppClasses.Leases;
using RalveDor.AppClasses.Payroll;
using RalveDor.AppReports.Contracts;
using RalveDor.Classes;
using Xunit;

namespace RalveDor.Tests
{
    // Fixed assets, contracts, leases, projects and payroll: the services the screens call, against
    // MariaDB, and the rules they rest on. Records carry a Guid tag so the shared database can hold
    // them side by side.
    public class AssetsProjectsTests
    {
        /// <summary>
        /// Ten hex characters of a new Guid. They go into titles, codes and search text so each
        /// test can pick out its own rows.
        /// </summary>
        private static string NewTag() => Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>
        /// Runs one statement on a connection of its own and returns the first column of the first
        /// row, or null when there is no result set. Arguments are (name, value) pairs, with the @
        /// included in the name.
        /// </summary>
        private static object Sql(string sql, params (string, object)[] args)
        {
            using (var cn = new MySqlConnection(TestDb.ConnectionString))
            using (var cmd = new MySqlCommand(sql, cn))
            {
                foreach (var (name, value) in args) cmd.Parameters.AddWithValue(name, value);
                cn.Open();
                return cmd.ExecuteScalar();
            }
        }

        /// <summary>
        /// Inserts a user with an explicit id: Next(1, 1_000_000_000) yields 1 to 999,999,999, so
        /// the id falls between 100,001 and 1,000,099,999, still below int.MaxValue.
        /// </summary>
        private static int NewUser(int roleId)
        {
            // Seeding from a new Guid's hash keeps two users created in the same instant from
            // drawing the same id.
            int id = 100000 + new Random(Guid.NewGuid().GetHashCode()).Next(1, 1_000_000_000);
            Sql("INSERT INTO `user` (UserID, RoleID) VALUES (@u, @r)", ("@u", id), ("@r", roleId));
            return id;
        }

        // ---- Contracts register (FrmContractsWpfHost → ContractsRegisterWpfSurface → ContractService) ----

        [Fact]
        public void ContractRegisterShowsEachContractsStateAndTheBacklog()
        {
            TestDb.Apply();
            string tag = NewTag();
            Sql("INSERT INTO acc_head (AccNo, aName, NoAccounts) VALUES (@n, @a, 1)", ("@n", "P" + tag), ("@a", "Party " + tag));
            // The party's id is read back by its tagged AccNo, because Sql returns nothing for an
            // INSERT.
            int party = Convert.ToInt32(Sql("SELECT ID FROM acc_head WHERE AccNo = @n", ("@n", "P" + tag)));
            var db = new DatabaseAccess();
            var svc = new ContractService(db);
            // In progress, past its end with a milestone still open and 4,000 billed; approved but not yet started.
            var late = new ContractHeader { Title = "Late " + tag, PartyAccountID = party, CurrencyID = 1, ContractDate = new DateTime(2025, 1, 1), StartDate = new DateTime(2025, 1, 1), EndDate = new DateTime(2025, 12, 31), CurrentValue = 10_000m, CurrentValueBC = 10_000m, Status = ContractStatus.InProgress };
            // A start date 30 days after today keeps this contract not yet started on whatever day
            // the test runs.
            var future = new ContractHeader { Title = "Future " + tag, PartyAccountID = party, CurrencyID = 1, ContractDate = new DateTime(2025, 2, 1), StartDate = DateTime.Today.AddDays(30), CurrentValue = 5_000m, CurrentValueBC = 5_000m, Status = ContractStatus.Approved };
            // SaveDraft asks the schema probe first (EnsureOperational), so the headers go in through the
            // repository's InsertHeader that SaveDraft calls, in a transaction as there.
            db.InTransaction(delegate () { svc.Repository.InsertHeader(late, 1); svc.Repository.InsertHeader(future, 1); });
            // One milestone of 10,000, with 4,000 billed and marked partially billed, so the
            // register should show 4,000 billed and 10,000 − 4,000 = 6,000 still to bill.
            Sql("INSERT INTO ount_contractmilestones (ContractID, SeqNo, Title, Amount, BilledAmount, Status) VALUES (@c, 1, 'first', 10000, 4000, @s)",
                ("@c", late.ContractID), ("@s", (byte)ContractMilestoneStatus.PartiallyBilled));

            // Searching by the tag limits the register to this test's two contracts.
            var filter = new ContractRegisterFilter { SearchText = tag };
            var rows = svc.QueryRegister(filter);
            Assert.Equal(2, rows.Count);
            var l = rows.Single(r => r.ContractID == late.ContractID);
            // A contract with no code of its own is shown as "DRF-" followed by its id.
            Assert.Equal("DRF-" + late.ContractID, l.DraftCode);
            Assert.Equal("Party " + tag, l.PartyName);
            Assert.Equal("متخلف", l.DerivedState);
            Assert.Equal(4_000m, l.BilledToDate);
            Assert.Equal(6_000m, l.RemainingToBill);
            Assert.True(l.DaysOverdue > 0);
            Assert.Equal("معتمد — لم يبدأ", rows.Single(r => r.ContractID == future.ContractID).DerivedState);

            var stats = svc.GetRegisterStats(filter);
            // Both the in-progress contract and the approved one count as active.
            Assert.Equal(2, stats.ActiveCount);
            // The backlog adds the late contract's 6,000 still to bill to the whole 5,000 of the
            // contract that has not started.
            Assert.Equal(6_000m + 5_000m, stats.Backlog);
            // Adding a status narrows the same filter to the approved contract alone.
            filter.Statuses.Add(ContractStatus.Approved);
            Assert.Equal(future.ContractID, svc.QueryRegister(filter).Single().ContractID);
        }

        // A late contract's penalty stops at its cap: 1% of 10,000 a day for months, capped at 10%.
        [Fact]
        public void ContractRegisterCapsTheAccruedPenalty()
        {
            TestDb.Apply();
            string tag = NewTag();
            var db = new DatabaseAccess();
            var svc = new ContractService(db);
            // One per day on 10,000, as the comment above puts it at 1%, is 100 a day, and the end
            // date passed long ago. The cap of 10% of 10,000 is 1,000, which is reached after ten
            // days.
            var late = new ContractHeader { Title = "Penalty " + tag, CurrencyID = 1, ContractDate = new DateTime(2025, 1, 1), StartDate = new DateTime(2025, 1, 1), EndDate = new DateTime(2025, 6, 30), CurrentValue = 10_000m, CurrentValueBC = 10_000m, PenaltyPerDay = 1m, PenaltyCapPercent = 10m, Status = ContractStatus.InProgress };
            db.InTransaction(delegate () { svc.Repository.InsertHeader(late, 1); });

            var filter = new ContractRegisterFilter { SearchText = tag };
            // The register row and the stats report the same capped figure.
            Assert.Equal(1_000m, svc.QueryRegister(filter).Single().PenaltyAccrued);
            Assert.Equal(1_000m, svc.GetRegisterStats(filter).PenaltyAccrued);
        }

        // An amendment's approval moves the contract's value (UpdateCurrentValue); a header read before it
        // may not be saved over it.
        [Fact]
        public void ContractValueMovedByAnAmendmentIsNotUndoneByAnEarlierRead()
        {
            TestDb.Apply();
            string tag = NewTag();
            var db = new DatabaseAccess();
            var svc = new ContractService(db);
            var h = new ContractHeader { Title = "Value " + tag, CurrencyID = 1, ContractDate = new DateTime(2026, 1, 1), StartDate = new DateTime(2026, 1, 1), EndDate = new DateTime(2026, 12, 31), CurrentValue = 10_000m, CurrentValueBC = 10_000m, Status = ContractStatus.Approved };
            db.InTransaction(delegate () { svc.Repository.InsertHeader(h, 1); });
            // A copy read before the value moves, still holding 10,000 and the first end date.
            var earlier = svc.Repository.GetHeader(h.ContractID, false);

            // Moves the value to 12,000 in both currencies and sets a new end date, as an approved
            // amendment does.
            db.InTransaction(delegate () { svc.Repository.UpdateCurrentValue(h.ContractID, 12_000m, 12_000m, new DateTime(2027, 3, 31), 1); });

            // Saving the stale copy throws ContractRuleException. The read that follows shows that
            // the amended value and end date were kept.
            Assert.Throws<ContractRuleException>(() => db.InTransaction(delegate () { svc.Repository.UpdateHeader(earlier, 1); }));
            var now = svc.Repository.GetHeader(h.ContractID, false);
            Assert.Equal(12_000m, now.CurrentValue);
            Assert.Equal(new DateTime(2027, 3, 31), now.EndDate);
        }

        // Billing a milestone (ContractScheduleService.RecordBilling) first asks whether the invoice exists.
        [Fact]
        public void ContractBillingFindsAnInvoiceByItsInvoiceId()
        {
            TestDb.Apply();
            string tag = NewTag();
            // The new InvoiceID is one above the largest of acc_head's ids and the existing
            // invoice ids, so it equals no id in either table.
            Sql("INSERT INTO invoices (InvoiceID, InvoiceCode) SELECT GREATEST(COALESCE(MAX(a.ID), 0), (SELECT COALESCE(MAX(InvoiceID), 0) FROM invoices)) + 1, @c FROM acc_head a", ("@c", tag));
            int invoiceId = Convert.ToInt32(Sql("SELECT InvoiceID FROM invoices WHERE InvoiceCode = @c", ("@c", tag)));
            Assert.True(new ContractService(new DatabaseAccess()).Repository.InvoiceExists(invoiceId));
        }

        // A printed contract (ContractPrintService → ContractDocumentReport) names the other party, the
        // account name ContractService.Load puts on the document, in its signature block.
        [Fact]
        public void PrintedContractNamesTheOtherParty()
        {
            TestDb.Apply();
            var doc = new ContractDocument { Header = new ContractHeader { Title = "Print", ContractDate = new DateTime(2026, 1, 1) }, PartyName = "Party X" };
            var report = ContractDocumentReport.Build(doc, null, false);
            var texts = new List<string>();
            // Walks each control and, recursively, its children, so that text in nested containers
            // is collected too.
            void Collect(DevExpress.XtraReports.UI.XRControl c) { texts.Add(c.Text); foreach (var child in c.Controls) Collect(child); }
            foreach (var band in report.Bands) Collect(band);
            // The party line must match exactly: a label, then the PartyName set on the document.
            Assert.Contains("الطرف الآخر: Party X", texts);
        }

        // Rescheduling starts from the active plan's shares: a fixed 200 and two 50% rows of the
        // remaining 800 on 1,000 stay 200/400/400 when the plan is laid out again on the same value.
        [Fact]
        public void ContractPlanWithAFixedRowKeepsItsSharesWhenRescheduled()
        {
            // 1,000 less the fixed 200 leaves 800 for the percent rows, and 50% of 800 is 400 for
            // each.
            var plan = ContractScheduleService.AllocateByPercent(1_000m, new List<ContractMilestoneSpec>
            {
                new ContractMilestoneSpec { Title = "advance", Amount = 200m },
                new ContractMilestoneSpec { Title = "first", Percent = 50m },
                new ContractMilestoneSpec { Title = "handover", Percent = 50m }
            }, 2);
            // SpecsFromExisting turns the laid-out rows back into specs against the same 1,000,
            // and a second layout must give the same three amounts.
            var again = ContractScheduleService.AllocateByPercent(1_000m, ContractScheduleService.SpecsFromExisting(plan, 1_000m), 2);
            Assert.Equal(new[] { 200m, 400m, 400m }, again.Select(r => r.Amount).ToArray());
        }

        [Fact]
        public void ContractIsCheckedBeforeSaving()
        {
            TestDb.Apply();
            var svc = new ContractService(new DatabaseAccess());
            // The document breaks several rules at once: a blank title, no party, an end before
            // the start, a negative value and a line without a description. One call must
            // therefore report all of them, while the currency is set and its message must be
            // absent.
            var doc = new ContractDocument
            {
                Header = new ContractHeader { Title = " ", CurrencyID = 1, StartDate = new DateTime(2026, 5, 1), EndDate = new DateTime(2026, 4, 1), CurrentValue = -1m },
                Lines = new List<ContractLine> { new ContractLine { LineNo = 1, Description = "" } }
            };
            var errors = svc.ValidateForSave(doc);
            Assert.Contains("عنوان العقد مطلوب.", errors);
            Assert.Contains("اختر الطرف.", errors);
            Assert.Contains("تاريخ النهاية قبل تاريخ البداية.", errors);
            Assert.Contains("البند 1: الوصف مطلوب.", errors);
            Assert.Contains(errors, e => e.StartsWith("قيمة العقد لا تكون سالبة"));
            Assert.DoesNotContain("اختر العملة.", errors);

            // The templates screen checks a template the same way before it is written.
            var template = new ContractTemplate { TemplateCode = "T1", Name = "Sale", Body = "body", DocKind = 1 };
            // ValidateTemplate returns null for a valid template and otherwise a single message.
            // Once DocKind 6 is refused, blanking the name changes the message, so the name is
            // checked before the kind.
            Assert.Null(ContractTemplateStore.ValidateTemplate(template));
            template.DocKind = 6;
            Assert.Equal("نوع المستند غير صالح.", ContractTemplateStore.ValidateTemplate(template));
            template.Name = " ";
            Assert.Equal("اسم القالب مطلوب.", ContractTemplateStore.ValidateTemplate(template));
        }

        // The contract dates are typed in day/month/year; a two-digit year above 31 falls in the
        // 2000s too (DaqiqFormats, the date boxes' parser).
        [Fact]
        public void ContractDateTypedWithATwoDigitYearFallsInThe2000s()
        {
            Assert.Equal(new DateTime(2045, 5, 11), RalveDor.AppForms.WpfNative.DaqiqFormats.ParseDate("11/5/45"));
        }

        // ---- Project operations (ProjectExpenseDialog, AdvanceReceiptDialog ... → ProjectOperationsService.Post) ----

        [Fact]
        public void ProjectOperationIsRefusedWithoutAProjectCentre()
        {
            TestDb.Apply();
            // A center's id is its business entity's id (as the cost-center screen saves it).
            int branch = Convert.ToInt32(Sql("INSERT INTO businessentity (BusinessEntityNameAr) VALUES ('Branch'); SELECT LAST_INSERT_ID()"));
            // The center exists, but its type is Branch, which is not a project.
            Sql("INSERT INTO costcenter (costcenterid, centertype) VALUES (@i, 'Branch')", ("@i", branch));
            var svc = new RalveDor.AppForms.Projects.ProjectOperationsService();

            // With no center, Post refuses and asks for a project. With the branch center, it says
            // that the center is not a project.
            var none = svc.Post(new RalveDor.AppForms.Projects.ProjectOperationsService.ExpenseDraft { CenterID = 0 }, 1);
            Assert.False(none.Success);
            Assert.Equal("اختر المشروع لعرض المعاينة.", none.Message);
            var notProject = svc.Post(new RalveDor.AppForms.Projects.ProjectOperationsService.CollectionDraft { CenterID = branch }, 1);
            Assert.False(notProject.Success);
            Assert.Equal("مركز التكلفة المحدد ليس مشروعًا.", notProject.Message);
        }

        // ---- Lease contracts (FrmLeaseContracts → LeaseContractsWpfSurface → LeaseService) ----

        [Fact]
        public void LeaseContractsAreSavedListedAndAnExemptOneApprovedWithItsSchedule()
        {
            TestDb.Apply();
            string tag = NewTag();
            Sql("INSERT INTO accounts (AccountName, name, code) VALUES (@n, @n, @c)", ("@n", "Lessor " + tag), ("@c", "LS" + tag));
            int lessor = Convert.ToInt32(Sql("SELECT AccountID FROM accounts WHERE code = @c", ("@c", "LS" + tag)));
            // The lessor's id column is set equal to its AccountID, so either column leads to the
            // same row.
            Sql("UPDATE accounts SET id = AccountID WHERE AccountID = @a", ("@a", lessor));
            var svc = new LeaseService();

            // Thirty-six payments of 1,000 at 1% a month, starting on the 15th. The store runs six
            // payments of 500 at the same rate.
            var building = new Ifrs16LeaseEngine.LeaseParameters { LeaseTermMonths = 36, PeriodicPayment = 1000m, AnnualDiscountRatePercent = 12m, PeriodicDiscountRatePercent = 1m, StartDate = new DateTime(2026, 1, 15) };
            var store = new Ifrs16LeaseEngine.LeaseParameters { LeaseTermMonths = 6, PeriodicPayment = 500m, AnnualDiscountRatePercent = 12m, PeriodicDiscountRatePercent = 1m, StartDate = new DateTime(2026, 2, 1) };
            var r1 = svc.SaveLeaseContract(0, "Building " + tag, lessor, 0, 0, building, null, 1);
            var r2 = svc.SaveLeaseContract(0, "Store " + tag, lessor, 0, 0, store, "short", 1);
            Assert.True(r1.Success, r1.Message);
            Assert.True(r2.Success, r2.Message);
            Assert.StartsWith("LSC-2026-", r1.ContractNo);

            var rows = svc.GetLeaseContracts(null, tag).Rows.Cast<System.Data.DataRow>().ToList();
            Assert.Equal(2, rows.Count);
            var b = rows.Single(r => Convert.ToInt32(r["id"]) == r1.ContractId);
            Assert.Equal("Lessor " + tag, b["lessor_name"]);
            Assert.Equal(36, b["lease_term_months"]);
            // Thirty-six months from a start on the 15th ends on the 14th, three years later.
            Assert.Equal(new DateTime(2029, 1, 14), Convert.ToDateTime(b["end_date"]));
            Assert.Equal("IFRS 16", b["status_label"]);
            // The present value of 36 payments of 1,000 at 1% a month is above zero and below
            // their undiscounted sum of 36,000.
            Assert.True((decimal)b["initial_liability"] > 0m && (decimal)b["initial_liability"] < 36_000m);
            // Six months is a short lease: exempt, so approval books no asset and no entry, only the schedule.
            Assert.Equal("إعفاء", rows.Single(r => Convert.ToInt32(r["id"]) == r2.ContractId)["status_label"]);

            var approved = svc.ApproveLeaseContract(r2.ContractId, 1);
            Assert.True(approved.Success, approved.Message);
            // An AssetId of 0 shows that no asset was booked for the exempt lease.
            Assert.Equal(0, approved.AssetId);
            // One schedule row per month of the six-month term is stored.
            Assert.Equal(6L, Convert.ToInt64(Sql("SELECT COUNT(*) FROM lease_schedule WHERE lease_contract_id = @c", ("@c", r2.ContractId))));
            var schedule = svc.GetLeaseScheduleTable(r2.ContractId);
            Assert.Equal(6, schedule.Rows.Count);
            // Six payments of 500 come to 3,000. The precision argument of 0 compares the amounts
            // after rounding to whole units.
            Assert.Equal(3000m, schedule.Rows.Cast<System.Data.DataRow>().Sum(r => (decimal)r["payment_amount"]), 0);
            // The "0" status filter now matches only one of the two contracts, because approval
            // changed the store's status.
            Assert.Single(svc.GetLeaseContracts("0", tag).Rows.Cast<System.Data.DataRow>());

            // A contract is approved once.
            var again = svc.ApproveLeaseContract(r2.ContractId, 1);
            Assert.False(again.Success);
            Assert.Contains("يمكن اعتماد العقود الجديدة فقط", again.Message);
            // Interest is posted on an approved lease that IFRS 16 covers only.
            Assert.Contains("يجب اعتماد العقد قبل ترحيل الفوائد.", svc.PostMonthlyInterest(r1.ContractId, 1, new DateTime(2026, 2, 15), 1).Message);
            Assert.Contains("لا يمكن ترحيل الفوائد على عقد معفى من IFRS 16.", svc.PostMonthlyInterest(r2.ContractId, 1, new DateTime(2026, 3, 1), 1).Message);
            Assert.Equal("يرجى تحديد العقد والفترة.", svc.PostMonthlyInterest(r1.ContractId, 0, new DateTime(2026, 2, 15), 1).Message);
        }

        [Fact]
        public void LeaseContractIsCheckedBeforeSaving()
        {
            TestDb.Apply();
            var svc = new LeaseService();
            var p = new Ifrs16LeaseEngine.LeaseParameters { LeaseTermMonths = 24, PeriodicPayment = 100m, StartDate = new DateTime(2026, 1, 1) };
            // Each call breaks one rule, so the messages appear in the order the service checks
            // them: title, lessor, term, negative costs or incentives, then whether the contract
            // exists.
            Assert.Equal("يرجى إدخال عنوان العقد.", svc.SaveLeaseContract(0, " ", 5, 0, 0, p, null, 1).Message);
            Assert.Equal("يرجى اختيار جهة الإيجار.", svc.SaveLeaseContract(0, "x", 0, 0, 0, p, null, 1).Message);
            Assert.Equal("يرجى إدخال مدة الإيجار بالأشهر.", svc.SaveLeaseContract(0, "x", 5, 0, 0, new Ifrs16LeaseEngine.LeaseParameters { LeaseTermMonths = 0 }, null, 1).Message);
            p.LeaseIncentives = -1m;
            Assert.Equal("لا يمكن أن تكون التكاليف أو الحوافز سالبة.", svc.SaveLeaseContract(0, "x", 5, 0, 0, p, null, 1).Message);
            p.LeaseIncentives = 0m;
            // int.MaxValue is used as an id no contract has, and both save and approve report it
            // as missing.
            var missing = svc.SaveLeaseContract(int.MaxValue, "x", 5, 0, 0, p, null, 1);
            Assert.False(missing.Success);
            Assert.Contains("العقد غير موجود", missing.Message);
            Assert.Contains("العقد غير موجود", svc.ApproveLeaseContract(int.MaxValue, 1).Message);
        }

        // ---- Payroll (FrmPayroll → PayrollWpfSurface / NewPayrollRunDialog → PayrollService) ----

        [Fact]
        public void PayrollRunIsSavedFromTheActiveWorkersAndApprovedBySomeoneElse()
        {
            TestDb.Apply();
            string tag = NewTag();
            // Both users have role 1; one saves the run and the other approves it.
            int maker = NewUser(1), checker = NewUser(1);
            // A salary payable account row is inserted before the run is saved; the other payroll
            // tests insert the same row.
            Sql("INSERT INTO account (AddNum, AccountName, AccountNameEnglish, FixLevel, IsGroup) VALUES ('رواتب موظفين مستحقة الصرف', 'Salary Payable', 'Salary Payable', 3, 0)");
            // Worker C is inactive and must be left out. A has a basic of 100 and B none, so they
            // take the two default figures.
            Sql("INSERT INTO wp_worker (WorkerCode, FirstName, Nationality, Basic, IsActive) VALUES (@a, 'A', 1, 100, 1), (@b, 'B', 2, 0, 1), (@c, 'C', 2, 0, 0)",
                ("@a", tag + "-1"), ("@b", tag + "-2"), ("@c", tag + "-3"));
            var svc = new PayrollService();

            // The screen's draft: the active workers with their default figures (basic × 30, else 1,000,000).
            List<Ias19PayrollEngine.EmployeeSalaryInput> inputs = svc.GetActiveEmployeesForPayroll().Where(e => e.WorkerCode.StartsWith(tag)).ToList();
            // Only the two active workers carrying this tag are drafted.
            Assert.Equal(2, inputs.Count);
            var saved = svc.SavePayrollRun(0, "Payroll " + tag, 2026, 3, null, inputs, new Ias19PayrollEngine.PayrollParameters(), null, maker);
            Assert.True(saved.Success, saved.Message);
            // The code is PAY-, the year, the two-digit month and a three-digit sequence number.
            Assert.Matches(@"^PAY-2026-03-\d{3}$", saved.PayrollCode);

            var run = svc.GetPayrollRuns().Single(r => r.PayrollId == saved.PayrollId);
            Assert.Equal(2, run.EmployeeCount);
            // The gross is written as its parts: 3,000 is A's basic of 100 × 30, 1,000,000 is B's
            // default, and 200,000 and 150,000 are the further amounts the draft's default figures
            // add.
            Assert.Equal(3_000m + 200_000m + 1_000_000m + 150_000m, run.GrossTotal);
            // The end date is the last day of the run's month.
            Assert.Equal(new DateTime(2026, 3, 31), run.EndDate);
            Assert.Equal(PayrollService.StatusDraft, run.Status);
            var lines = svc.GetPayrollLines(saved.PayrollId);
            Assert.Equal(2, lines.Count);
            Assert.Equal(run.NetTotal, lines.Sum(l => l.NetPayable));
            // The net total equals the sum of the lines' net payables and is stored as a single
            // maturity row due on the last day of the month.
            Assert.Equal(run.NetTotal, Convert.ToDecimal(Sql("SELECT Amount FROM pay_payroll_matur WHERE PayrollID = @p AND Seq = 1 AND MaturityDate = '2026-03-31'", ("@p", saved.PayrollId))));

            // A draft is not posted to the ledger. Maker-checker: whoever saved the draft cannot
            // approve it; another supervisor can, once.
            Assert.Equal("لا يمكن ترحيل الرواتب إلا بعد اعتمادها من المشرف المخول.", svc.PostPayroll(saved.PayrollId, checker).Message);
            // Approval by the user who saved the draft is refused with the dual-control message.
            // The second user then succeeds, and a repeat approval reports that the run is already
            // approved.
            var own = svc.ApprovePayroll(saved.PayrollId, maker);
            Assert.False(own.Success);
            Assert.Contains("مبدأ الرقابة الثنائية", own.Message);
            Assert.True(svc.ApprovePayroll(saved.PayrollId, checker).Success);
            Assert.Equal(PayrollService.StatusApproved, svc.GetPayrollRuns().Single(r => r.PayrollId == saved.PayrollId).Status);
            Assert.Equal("بيان الرواتب معتمد من قبل وتم إقفاله مسبقاً.", svc.ApprovePayroll(saved.PayrollId, checker).Message);
        }

        [Fact]
        public void PayrollRunEditedAfterApprovalGoesBackForReview()
        {
            TestDb.Apply();
            string tag = NewTag();
            int maker = NewUser(1), checker = NewUser(1);
            Sql("INSERT INTO account (AddNum, AccountName, AccountNameEnglish, FixLevel, IsGroup) VALUES ('رواتب موظفين مستحقة الصرف', 'Salary Payable', 'Salary Payable', 3, 0)");
            var svc = new PayrollService();
            var parameters = new Ias19PayrollEngine.PayrollParameters();
            var one = new List<Ias19PayrollEngine.EmployeeSalaryInput> { new Ias19PayrollEngine.EmployeeSalaryInput { WorkerId = 1, WorkerCode = tag, DisplayName = "A", BasicSalary = 1000m } };
            var saved = svc.SavePayrollRun(0, tag, 2026, 5, null, one, parameters, null, maker);
            Assert.True(saved.Success, saved.Message);
            Assert.True(svc.ApprovePayroll(saved.PayrollId, checker).Success);
            // ApprovedBy records the user who approved the run.
            Assert.Equal((int?)checker, svc.GetPayrollRuns().Single(r => r.PayrollId == saved.PayrollId).ApprovedBy);

            // New figures on an approved run need a new approval before they can be posted.
            one[0].BasicSalary = 2000m;
            // Saving with the run's id edits the approved run. Its status drops to reviewed, not
            // to draft, and posting is refused until it is approved again.
            var edited = svc.SavePayrollRun(saved.PayrollId, tag, 2026, 5, null, one, parameters, null, maker);
            Assert.True(edited.Success, edited.Message);
            Assert.Equal(PayrollService.StatusReviewed, svc.GetPayrollRuns().Single(r => r.PayrollId == saved.PayrollId).Status);
            Assert.Equal("لا يمكن ترحيل الرواتب إلا بعد اعتمادها من المشرف المخول.", svc.PostPayroll(saved.PayrollId, checker).Message);
        }

        [Fact]
        public void PayrollRunIsRefusedWhenEmptyUnauthorisedOrPosted()
        {
            TestDb.Apply();
            string tag = NewTag();
            // The supervisor has role 1. The clerk has role 7 and, as the comment below states,
            // holds no payroll key.
            int supervisor = NewUser(1), clerk = NewUser(7);
            Sql("INSERT INTO account (AddNum, AccountName, AccountNameEnglish, FixLevel, IsGroup) VALUES ('رواتب موظفين مستحقة الصرف', 'Salary Payable', 'Salary Payable', 3, 0)");
            var svc = new PayrollService();
            var parameters = new Ias19PayrollEngine.PayrollParameters();
            var one = new List<Ias19PayrollEngine.EmployeeSalaryInput> { new Ias19PayrollEngine.EmployeeSalaryInput { WorkerId = 1, WorkerCode = tag, DisplayName = "A", BasicSalary = 1000m } };

            // An empty list of employees is refused before anything is saved.
            Assert.StartsWith("يجب إدراج سجلات رواتب الموظفين", svc.SavePayrollRun(0, tag, 2026, 4, null, new List<Ias19PayrollEngine.EmployeeSalaryInput>(), parameters, null, supervisor).Message);
            // A user of another role with no delegated payroll key may not create a run.
            Assert.StartsWith("لا توجد صلاحية إنشاء", svc.SavePayrollRun(0, tag, 2026, 4, null, one, parameters, null, clerk).Message);
            // A posted run is neither edited nor posted again.
            var saved = svc.SavePayrollRun(0, tag, 2026, 4, null, one, parameters, null, supervisor);
            Assert.True(saved.Success, saved.Message);
            // The status is set to posted directly in SQL, without a real posting, so that the
            // refusals below can be reached.
            Sql("UPDATE pay_payroll SET StatusCode = @s WHERE PayrollID = @p", ("@s", PayrollService.StatusPosted), ("@p", saved.PayrollId));
            Assert.StartsWith("لا يمكن تعديل بيان رواتب أصبح مرحلاً", svc.SavePayrollRun(saved.PayrollId, tag, 2026, 4, null, one, parameters, null, supervisor).Message);
            Assert.Equal("تم ترحيل قيود بيان الرواتب هذا مسبقاً.", svc.PostPayroll(saved.PayrollId, supervisor).Message);
        }
        [Fact]
        public void InvestmentPropertyCarryingAmountAndSurplus()
        {
            // The engine's own acceptance case: cost 500m, depreciation 50m, fair value 620m.
            decimal carrying = InvestmentPropertyEngine.CalculateCarryingAmount(500_000_000m, 50_000_000m, 0m);
            // The carrying amount is cost − depreciation − the third argument: 500m − 50m − 0 =
            // 450m. The surplus is fair value − carrying amount: 620m − 450m = 170m.
            Assert.Equal(450_000_000m, carrying);
            Assert.Equal(170_000_000m, InvestmentPropertyEngine.CalculateFairValueSurplus(620_000_000m, carrying));
            // Over-depreciation floors at zero; a deficit stays negative.
            Assert.Equal(0m, InvestmentPropertyEngine.CalculateCarryingAmount(100m, 80m, 30m));
            Assert.Equal(-50m, InvestmentPropertyEngine.CalculateFairValueSurplus(400m, 450m));
            // The engine's golden check passes its report out as the failure message.
            Assert.True(InvestmentPropertyEngine.RunGoldenTestUasC3020(out string report), report);
            // A negative cost is refused with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentOutOfRangeException>(() => InvestmentPropertyEngine.CalculateCarryingAmount(-1m, 0m, 0m));
        }

        [Fact]
        public void InvestmentPropertyValuationIsValidatedBeforeSaving()
        {
            var valuation = new InvestmentPropertyValuation { AssetId = 7, FairValue = 1000m, ValuerName = "valuer", HierarchyLevel = ValuationHierarchyLevel.Level2 };
            // A level-2 valuation with a valuer and a positive fair value passes without throwing.
            InvestmentPropertyEngine.ValidateValuation(valuation);

            // A level-3 valuation needs its significant inputs; a zero fair value and an unknown
            // level are refused.
            valuation.HierarchyLevel = ValuationHierarchyLevel.Level3;
            // A level-3 valuation without significant inputs throws. Once inputs are given, it
            // passes.
            Assert.Throws<InvalidOperationException>(() => InvestmentPropertyEngine.ValidateValuation(valuation));
            valuation.SignificantInputs = "cap rate 8.5%";
            InvestmentPropertyEngine.ValidateValuation(valuation);
            valuation.HierarchyLevel = (ValuationHierarchyLevel)9;
            Assert.Throws<InvalidOperationException>(() => InvestmentPropertyEngine.ValidateValuation(valuation));
            valuation.HierarchyLevel = ValuationHierarchyLevel.Level1;
            valuation.FairValue = 0m;
            Assert.Throws<InvalidOperationException>(() => InvestmentPropertyEngine.ValidateValuation(valuation));
        }

        [Fact]
        public void InvestmentPropertyCapRateSensitivity()
        {
            // The value is 620m × 8.5 / (8.5 + 0.5) = 585,555,555.56, a change of 585,555,555.56 −
            // 620,000,000 = −34,444,444.44.
            var (value, delta) = InvestmentPropertyEngine.CalculateSensitivity(620_000_000m, 8.5m, 0.5m);
            Assert.Equal(585_555_555.56m, value);
            Assert.Equal(-34_444_444.44m, delta);
            // A value of zero yields zero for both results.
            Assert.Equal((0m, 0m), InvestmentPropertyEngine.CalculateSensitivity(0m, 8.5m, 0.5m));
        }

        [Fact]
        public void ContractAmendmentKindsShowEachPart()
        {
            // A combined flags value gets a display name different from the name of its single
            // part.
            Assert.NotEqual(ContractDisplay.KindFlagsName(ContractAmendmentKind.Scope),
                ContractDisplay.KindFlagsName(ContractAmendmentKind.Scope | ContractAmendmentKind.Price));
            // The two superseded statuses share one display name.
            Assert.Equal(ContractDisplay.MilestoneStatusName(ContractMilestoneStatus.Superseded),
                ContractDisplay.MilestoneStatusName(ContractMilestoneStatus.SupersededByAmendment));
        }
        [Fact]
        public void LeaseScheduleRunsTheLiabilityDownToZero()
        {
            Assert.True(RalveDor.AppClasses.Leases.Ifrs16LeaseEngine.ValidateGoldenExample(out string report), report);
            var p = new RalveDor.AppClasses.Leases.Ifrs16LeaseEngine.LeaseParameters { LeaseTermMonths = 12, PeriodicPayment = 1000m, AnnualDiscountRatePercent = 12m, PeriodicDiscountRatePercent = 1m, StartDate = new DateTime(2026, 1, 1) };
            // Twelve monthly payments of 1,000 at 1% a month.
            var schedule = RalveDor.AppClasses.Leases.Ifrs16LeaseEngine.ComputeSchedule(p);
            Assert.Equal(12, schedule.Lines.Count);
            Assert.Equal(12000m, schedule.TotalPayments, 0); // the last payment absorbs the rounding
            // Interest is what the payments carry above the present value, and the last line
            // closes the liability.
            Assert.Equal(schedule.TotalPayments - schedule.InitialLiability, schedule.TotalInterest, 0);
            // Index 11 is the twelfth and last line, and its closing liability rounds to zero.
            Assert.Equal(0m, Math.Round(schedule.Lines[11].ClosingLiability, 0));
        }

        [Fact]
        public void PayrollNetIsGrossLessDeductions()
        {
            Assert.True(RalveDor.AppClasses.Payroll.Ias19PayrollEngine.ValidateGoldenTest(out string details), details);
            var parameters = new RalveDor.AppClasses.Payroll.Ias19PayrollEngine.PayrollParameters();
            var a = RalveDor.AppClasses.Payroll.Ias19PayrollEngine.CalculateEmployeeSalary(
                new RalveDor.AppClasses.Payroll.Ias19PayrollEngine.EmployeeSalaryInput { WorkerId = 1, BasicSalary = 1_000_000m, Allowances = 200_000m, AdvancesDeduction = 50_000m }, parameters);
            var b = RalveDor.AppClasses.Payroll.Ias19PayrollEngine.CalculateEmployeeSalary(
                new RalveDor.AppClasses.Payroll.Ias19PayrollEngine.EmployeeSalaryInput { WorkerId = 2, BasicSalary = 600_000m }, parameters);
            // 1,000,000 basic + 200,000 allowances = 1,200,000. The advance of 50,000 is one of
            // the deductions.
            Assert.Equal(1_200_000m, a.GrossSalary);
            Assert.Equal(a.GrossSalary - a.TotalDeductions, a.NetPayable);
            Assert.Equal(50_000m, a.EmployeeSocialSecurity); // 5% of the basic salary only
            var run = RalveDor.AppClasses.Payroll.Ias19PayrollEngine.SummarizePayroll(new[] { a, b });
            // The run's net is the sum of the two employees' nets.
            Assert.Equal(a.NetPayable + b.NetPayable, run.TotalNetPayable);
        }
    }
}
