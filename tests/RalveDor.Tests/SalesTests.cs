/*
 * Exercises the sales and purchase logic in two ways: pure calculators (invoice totals,
 * installment schedules, replenishment math, landed-cost allocation, interest amortization) are
 * called directly with fixed inputs, and the services that read and write MySQL run against the
 * test database. Database tests call TestDb.Apply first, then seed rows through the Scalar and
 * Insert helpers. Each helper call opens its own connection outside any transaction, so seeded
 * rows are committed before the service reads them. Seeded keys come from random numbers, GUID
 * tags or far-off years so rows from earlier runs do not collide; only the two
 * amortization-schedule tests delete their rows afterwards.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System;
using System.Reflection;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.LettersOfCredit;
using RalveDor.AppClasses.Replenishment;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using Xunit;
using static RalveDor.AppClasses.LettersOfCredit.LetterOfCreditEngine;

namespace RalveDor.Tests
{
    /// <summary>
    /// Sales and purchases: invoice totals, installments, discount plans, import orders, letters of
    /// credit, through the classes their screens call.
    /// </summary>
    public class SalesTests
    {
        /// <summary>
        /// Runs one statement on a fresh connection and returns the first column of the first row
        /// as a long. A missing row or SQL NULL gives 0, so a SUM over no rows reads as 0.
        /// Convert.ToInt64 rounds a fractional value, so decimal totals checked through this helper
        /// must be whole numbers, as 1000, 360 and 30000 are.
        /// </summary>
        private static long Scalar(string sql, params MySqlParameter[] ps)
        {
            using (var cn = new MySqlConnection(TestDb.ConnectionString))
            using (var cmd = new MySqlCommand(sql, cn))
            {
                cn.Open();
                cmd.Parameters.AddRange(ps);
                object v = cmd.ExecuteScalar();
                return v == null || v == DBNull.Value ? 0L : Convert.ToInt64(v);
            }
        }

        private static int Insert(string sql, params MySqlParameter[] ps)
        {
            // The batch ends with SELECT LAST_INSERT_ID(), so the scalar comes from that second
            // statement. For a multi-row INSERT MySQL reports the id of the first row inserted;
            // several callers ignore the returned id.
            return (int)Scalar(sql + "; SELECT LAST_INSERT_ID();", ps);
        }

        // ---- Sales invoice: the totals the invoice screen and its print share ----

        [Fact]
        public void SalesInvoice_NetPaidRemainingAndChange_FollowDiscountExpensesTaxAndWithholding()
        {
            // A sale with the customer bearing the expenses, a fixed tax amount and a 10%
            // withholding rate, paid 1200.
            var input = new InvoiceTotalsComputation.Input
            {
                InvoiceType = 1, TotalAmount = 1000m, Discount = 100m, Additions = 50m, Expenses = 30m,
                ExpensesBearerId = InvoiceNetCalculator.BearerCustomer, TaxAmount = 90m, WithholdingPercent = 10m, Paid = 1200m
            };

            var paidInFull = InvoiceTotalsComputation.Compute(input);
            // Expected figures: base 980 = 1000 - 100 + 50 + 30; net 1070 adds the 90 tax;
            // withholding 98 is 10% of the 980 base; payable 972 = 1070 - 98.
            Assert.Equal(980m, paidInFull.TaxableBase);
            Assert.Equal(1070m, paidInFull.Net);
            Assert.Equal(98m, paidInFull.Withholding);
            Assert.Equal(972m, paidInFull.NetPayable);
            // Of the 1200 paid only the 972 due is booked, and the 228 excess is returned as
            // change.
            Assert.Equal(972m, paidInFull.PaidAccounting);
            Assert.Equal(228m, paidInFull.ChangeDue);
            // Pay type 0 means paid in full; 1 follows below for the 472 left after paying 500,
            // and 2 for nothing paid.
            Assert.Equal(0, InvoiceTotalsComputation.ResolvePayTypeId(paidInFull));

            input.Paid = 500m;
            var partial = InvoiceTotalsComputation.Compute(input);
            Assert.Equal(472m, partial.Remaining);
            Assert.Equal(1, InvoiceTotalsComputation.ResolvePayTypeId(partial));
            // Validate takes the input, the computed output, two flags and a cash box id; with the
            // first flag true, the second false and box 0 the partial payment raises no error.
            Assert.Empty(InvoiceTotalsComputation.Validate(input, partial, true, false, 0));
            // Partial payment where the screen does not allow it, and no cash box chosen.
            Assert.Equal(2, InvoiceTotalsComputation.Validate(input, partial, false, true, 0).Count);

            // The company bears the expenses: they leave the customer's amount.
            input.ExpensesBearerId = InvoiceNetCalculator.BearerCompany;
            // Moving the 30 of expenses to the company drops the base back to 950, and with
            // nothing paid the pay type becomes 2.
            input.Paid = 0m;
            var credit = InvoiceTotalsComputation.Compute(input);
            Assert.Equal(950m, credit.TaxableBase);
            Assert.Equal(2, InvoiceTotalsComputation.ResolvePayTypeId(credit));
        }

        [Fact]
        public void SalesInvoice_DiscountAboveTheGoods_IsRefusedAndCappedInTheTotals()
        {
            // Discount 150 exceeds goods of 100.
            var input = new InvoiceTotalsComputation.Input { InvoiceType = 1, TotalAmount = 100m, Discount = 150m, TaxAmount = 5m };

            var output = InvoiceTotalsComputation.Compute(input);

            // The base is capped at 0 instead of going negative, so net is the 5 of tax alone, and
            // Validate reports exactly one error.
            Assert.Equal(0m, output.TaxableBase);
            Assert.Equal(5m, output.Net);
            Assert.Single(InvoiceTotalsComputation.Validate(input, output, true, false, 0));
            // The percent form is checked as well: the output is computed without any discount, so
            // the single error is expected from the input's 120% alone.
            Assert.Single(InvoiceTotalsComputation.Validate(
                new InvoiceTotalsComputation.Input { InvoiceType = 1, TotalAmount = 100m, DiscountPercent = 120m },
                InvoiceTotalsComputation.Compute(new InvoiceTotalsComputation.Input { InvoiceType = 1, TotalAmount = 100m }),
                true, false, 0));
        }

        // ---- Purchase invoice and return ----

        [Fact]
        public void PurchaseInvoice_ExpensesStayOffTheSupplierAmount_AndAReturnTakesNoWithholding()
        {
            // For a purchase (type 0) the expenses stay out of the supplier amount even with the
            // customer-side bearer.
            var purchase = new InvoiceTotalsComputation.Input
            {
                InvoiceType = 0, TotalAmount = 1000m, Discount = 100m, Additions = 50m, Expenses = 30m,
                ExpensesBearerId = InvoiceNetCalculator.BearerCustomer, WithholdingAmount = 20m
            };
            var output = InvoiceTotalsComputation.Compute(purchase);
            // Base 950 = 1000 - 100 + 50, and 930 payable is that base less the fixed withholding
            // amount of 20.
            Assert.Equal(950m, output.TaxableBase);
            Assert.Equal(930m, output.NetPayable);
            Assert.Empty(InvoiceTotalsComputation.Validate(purchase, output, true, false, 0));
            Assert.Equal(InvoiceAccountNature.Supplier, InvoiceAccountNaturePolicy.ExpectedFor(0));

            // Type 2, the purchase return, keeps the 20 withholding amount and now draws one
            // validation error; type 3, the sales return, expects a customer account.
            purchase.InvoiceType = 2;
            Assert.Single(InvoiceTotalsComputation.Validate(purchase, InvoiceTotalsComputation.Compute(purchase), true, false, 0));
            Assert.Equal(InvoiceAccountNature.Supplier, InvoiceAccountNaturePolicy.ExpectedFor(2));
            Assert.Equal(InvoiceAccountNature.Customer, InvoiceAccountNaturePolicy.ExpectedFor(3));
        }

        [Fact]
        public void Returns_LinkedToTheWrongOrigin_AreRefusedInTheSave()
        {
            TestDb.Apply();
            // All origin rows share account 5 and date 10 March; the third is a sales return (type
            // 3) that points at the sale.
            string insert = "INSERT INTO invoice (InvoiceCode, InvoiceType, InvoiceDate, AccID, OriginInvoiceID) VALUES (@c, @t, '2026-03-10', 5, @o)";
            int sale = Insert(insert, new MySqlParameter("@c", "S-1"), new MySqlParameter("@t", 1), new MySqlParameter("@o", DBNull.Value));
            // Casting 0 to object selects the value constructor; a bare 0 literal converts to
            // MySqlDbType and would bind the type overload instead.
            int purchase = Insert(insert, new MySqlParameter("@c", "P-1"), new MySqlParameter("@t", (object)0), new MySqlParameter("@o", DBNull.Value));
            int earlierReturn = Insert(insert, new MySqlParameter("@c", "R-1"), new MySqlParameter("@t", 3), new MySqlParameter("@o", sale));

            // Builds a return with the given type, origin, account and date and runs the origin
            // check inside a transaction that is never committed, returning the message of the
            // InvalidOperationException the check must throw.
            string Refusal(int type, int originId, int accId, DateTime date)
            {
                var ret = new RalveDor.Invoice { InvoiceType = type, OriginInvoiceID = originId, AccID = accId, InvoiceDate = date };
                using (var cn = new MySqlConnection(TestDb.ConnectionString))
                {
                    cn.Open();
                    using (var tx = cn.BeginTransaction())
                        return Assert.Throws<InvalidOperationException>(() => new InvoiceReturnOriginService().ValidateReturnAgainstOrigin(ret, tx)).Message;
                }
            }

            var day = new DateTime(2026, 3, 12);
            // Each call breaks one rule with the rest valid: a sales return against a purchase, a
            // purchase return against a sale, account 6 against the origin's 5, a date of 9 March
            // before the origin's 10 March, a return of a return, and an origin id no row has.
            Assert.Contains("فاتورة مبيعات", Refusal(3, purchase, 5, day));
            Assert.Contains("فاتورة مشتريات", Refusal(2, sale, 5, day));
            Assert.Contains("يجب أن يطابق", Refusal(3, sale, 6, day));
            Assert.Contains("لا يمكن أن يسبق", Refusal(3, sale, 5, new DateTime(2026, 3, 9)));
            Assert.Contains("مرتجع من مرتجع", Refusal(3, earlierReturn, 5, day));
            Assert.Contains("غير موجودة", Refusal(3, int.MaxValue, 5, day));
        }

        // ---- Damaged-goods write-off (stock issue, type 5) ----

        [Fact]
        public void DamagedWriteOff_IsOutboundWithAnyAccount_AndTakesNoWithholding()
        {
            // Type 5 counts as outbound stock but not as a sale, and any account code is accepted
            // for it.
            Assert.True(DaqiqInvoiceKinds.IsOutbound(5));
            Assert.False(DaqiqInvoiceKinds.IsSale(5));
            Assert.True(InvoiceAccountNaturePolicy.IsCompatible(5, "any-code"));

            var input = new InvoiceTotalsComputation.Input
            {
                InvoiceType = 5, TotalAmount = 200m, Expenses = 10m, ExpensesBearerId = InvoiceNetCalculator.BearerCustomer, WithholdingAmount = 5m
            };
            // The 10 of expenses stays out of the 200 base even with the customer bearer, and the
            // withholding amount of 5 draws exactly one validation error.
            var output = InvoiceTotalsComputation.Compute(input);
            Assert.Equal(200m, output.TaxableBase);
            Assert.Single(InvoiceTotalsComputation.Validate(input, output, true, false, 0));
        }

        // ---- Installment sales ----

        private static RalveDor.Invoice CreditSale(int invoiceId, decimal remaining)
        {
            // An in-memory credit sale (pay type 2) whose remainder a plan must cover; the later
            // test clears InstallmentPlanResolved and passes no draft, and the amount from
            // pending_invoice_installments is then checked instead.
            return new RalveDor.Invoice
            {
                InvoiceID = invoiceId, InvoiceType = 1, InvoicePayType = 2, Rimining = remaining,
                InstallmentPlanResolved = true, InvoiceDate = new DateTime(2026, 1, 31)
            };
        }

        /// <summary>
        /// Commits only when SavePlanForInvoice returns; an exception skips Commit and disposing
        /// the transaction rolls it back, which is why refused saves leave no plan rows.
        /// </summary>
        private static void SavePlan(RalveDor.Invoice inv, InstallmentPlanDraft draft)
        {
            using (var cn = new MySqlConnection(TestDb.ConnectionString))
            {
                cn.Open();
                using (var tx = cn.BeginTransaction())
                {
                    new InvoiceInstallmentService().SavePlanForInvoice(inv, draft, tx);
                    tx.Commit();
                }
            }
        }

        [Fact]
        public void Installments_PlanSavedWithTheInvoice_SplitsTheRemainderOverTheMonths()
        {
            TestDb.Apply();
            // A random id above 900,000,000 keeps runs apart, since a second active plan on the
            // same invoice is refused.
            int invoiceId = 900000000 + new Random().Next(0, 90000000);
            var draft = new InstallmentPlanDraft { MonthsCount = 3, FirstDueDate = new DateTime(2026, 1, 31) };
            // Three monthly lines for 1000 starting 31 January.
            draft.Lines = InvoiceInstallmentService.GenerateSchedule(1000m, 3, draft.FirstDueDate, 0m);

            SavePlan(CreditSale(invoiceId, 1000m), draft);

            var id = new MySqlParameter("@id", invoiceId);
            // The saved plan records the full 1000 as scheduled and stores all three lines.
            Assert.Equal(1000, Scalar("SELECT TotalScheduledBC FROM InstallmentPlans WHERE InvoiceID=@id AND Status='Active'", id));
            Assert.Equal(3, Scalar("SELECT COUNT(*) FROM InstallmentPlanLines l JOIN InstallmentPlans p ON p.PlanID=l.PlanID WHERE p.InvoiceID=@id", new MySqlParameter("@id", invoiceId)));
            // 1000 / 3 at three decimals leaves 0.001 over; the schedule puts it on the middle
            // line so the three still sum to 1000.
            Assert.Equal(new[] { 333.333m, 333.334m, 333.333m }, draft.Lines.Select(l => l.AmountBC));
            // From 31 January each month keeps day 31, and February 2026, with 28 days, is clamped
            // to its last day.
            Assert.Equal(new[] { 31, 28, 31 }, draft.Lines.Select(l => l.DueDate.Day));

            // A second active plan for the same invoice is refused.
            var again = Assert.Throws<InvalidOperationException>(() => SavePlan(CreditSale(invoiceId, 1000m), draft));
            // Saving the same draft again must fail, and the message is expected to contain #1.
            Assert.Contains("#1", again.Message);
        }

        [Fact]
        public void Installments_CashInvoiceOrWrongTotal_IsRefusedWithoutWriting()
        {
            TestDb.Apply();
            // Another random range, so these refusals start from an invoice with no plan.
            int invoiceId = 800000000 + new Random().Next(0, 90000000);
            var draft = new InstallmentPlanDraft { MonthsCount = 2, FirstDueDate = new DateTime(2026, 3, 1) };
            draft.Lines = InvoiceInstallmentService.GenerateSchedule(500m, 2, draft.FirstDueDate, 0m);

            var cash = CreditSale(invoiceId, 500m);
            // Pay type 0 is a cash invoice, which takes no plan.
            cash.InvoicePayType = 0;
            Assert.Throws<InvalidOperationException>(() => SavePlan(cash, draft));
            // A remainder of 600 against lines summing to 500 is refused, with 600 named in the
            // message.
            var mismatch = Assert.Throws<InvalidOperationException>(() => SavePlan(CreditSale(invoiceId, 600m), draft));
            Assert.Contains("600", mismatch.Message);
            var purchase = CreditSale(invoiceId, 500m);
            // Type 0, a purchase, is refused as well.
            purchase.InvoiceType = 0;
            Assert.Throws<InvalidOperationException>(() => SavePlan(purchase, draft));

            // None of the three refusals may leave a plan row behind.
            Assert.Equal(0, Scalar("SELECT COUNT(*) FROM InstallmentPlans WHERE InvoiceID=@id", new MySqlParameter("@id", invoiceId)));

            // Installments taken from the invoice later: the pending amount must still be the remainder.
            Insert("INSERT INTO pending_invoice_installments (InvoiceID, Rimining) VALUES (@id, 700)", new MySqlParameter("@id", invoiceId));
            var fromInvoice = CreditSale(invoiceId, 500m);
            fromInvoice.InstallmentPlanResolved = false;
            // With no draft the pending 700 must equal the invoice's remainder: 500 is refused
            // naming 700, and 700 saves.
            Assert.Contains("700", Assert.Throws<InvalidOperationException>(() => SavePlan(fromInvoice, null)).Message);
            fromInvoice.Rimining = 700m;
            SavePlan(fromInvoice, null);
        }

        [Fact]
        public void Installments_InterestProfilesOfThePlanDialog_PriceTheRemainder()
        {
            TestDb.Apply();
            // The GUID tag lets the filter below pick out just these two profiles among any other
            // active ones.
            string tag = "t-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            int pct = Insert("INSERT INTO InstallmentInterestProfiles (ProfileName, Mode, RatePercent, IsActive) VALUES (@n, @m, 2.5, 1)",
                new MySqlParameter("@n", tag + "-pct"), new MySqlParameter("@m", InstallmentInterestProfile.MODE_PERCENT));
            int bracket = Insert("INSERT INTO InstallmentInterestProfiles (ProfileName, Mode, BracketSizeBC, BracketFeeBC, BracketRule, IsActive) VALUES (@n, @m, 1000, 10, 'Ceil', 1)",
                new MySqlParameter("@n", tag + "-bracket"), new MySqlParameter("@m", InstallmentInterestProfile.MODE_BRACKET));

            var profiles = InvoiceInstallmentService.LoadActiveProfiles().Where(p => p.ProfileName.StartsWith(tag)).ToList();

            Assert.Equal(2, profiles.Count);
            // Percent mode: 2.5% of 1000 is 25.
            Assert.Equal(25m, InvoiceInstallmentService.ComputeInterest(profiles.Single(p => p.ProfileID == pct), 1000m));
            // Bracket mode: 2500 in brackets of 1000 under Ceil makes 3 brackets at 10 each, 30; a
            // negative amount prices at 0.
            Assert.Equal(30m, InvoiceInstallmentService.ComputeInterest(InvoiceInstallmentService.LoadProfile(bracket), 2500m));
            Assert.Equal(0m, InvoiceInstallmentService.ComputeInterest(InvoiceInstallmentService.LoadProfile(bracket), -1m));
        }

        [Fact]
        public void Installments_EditedLine_RebalancesTheRest_AndAnOverrunIsRefused()
        {
            // 300 over three lines gives 100 each before the edit.
            var lines = InvoiceInstallmentService.GenerateSchedule(300m, 3, new DateTime(2030, 1, 10), 0m);
            lines[0].AmountBC = 120m;

            InvoiceInstallmentService.RebalanceAfterEdit(lines, 0, 300m);

            Assert.Equal(new[] { 120m, 90m, 90m }, lines.Select(l => l.AmountBC));
            // 400 on one line already exceeds the 300 total, so rebalancing throws.
            lines[0].AmountBC = 400m;
            Assert.Throws<InvalidOperationException>(() => InvoiceInstallmentService.RebalanceAfterEdit(lines, 0, 300m));
            // Restores a valid schedule before the paid amounts are checked.
            lines[0].AmountBC = 120m;

            // 150 paid is applied in line order: 120 fills the first, 30 goes to the second,
            // nothing reaches the third.
            InvoiceInstallmentService.RefreshDerivedStatuses(lines, 150m);
            Assert.Equal(new[] { 120m, 30m, 0m }, lines.Select(l => l.PaidBC));
        }

        // ---- Discount plans ----

        [Fact]
        public void DiscountPlan_CoversItsDatesStoresAndCategories()
        {
            var plan = new DiscountPlanDef
            {
                DateFrom = new DateTime(2026, 5, 1), DateTo = new DateTime(2026, 5, 10), StoreID = 3,
                ScopeMode = CDataAccess.DISCOUNT_SCOPE_CATEGORIES, CategoryIds = new HashSet<int> { 7 }
            };

            // DateTo covers its whole last day: 23:00 on 10 May is in, midnight of 11 May is out.
            Assert.True(plan.CoversDate(new DateTime(2026, 5, 10, 23, 0, 0)));
            Assert.False(plan.CoversDate(new DateTime(2026, 5, 11)));
            Assert.True(plan.CoversStore(3));
            Assert.False(plan.CoversStore(4));
            Assert.True(plan.CoversCategory(7));
            Assert.False(plan.CoversCategory(8));
            // Exclude mode inverts the category list, and StoreID 0 makes the plan cover every
            // store.
            plan.ScopeMode = CDataAccess.DISCOUNT_SCOPE_EXCLUDE;
            plan.StoreID = 0;
            Assert.False(plan.CoversCategory(7));
            Assert.True(plan.CoversCategory(8));
            Assert.True(plan.CoversStore(4));
        }

        // ---- Replenishment and import orders ----

        [Fact]
        public void ImportOrder_LinkedReceipt_FulfilsEachOrderLineUpToItsQuantity()
        {
            TestDb.Apply();
            // A random order id; the receipt and item unit ids derive from it so each run writes
            // its own rows.
            int order = 700000000 + new Random().Next(0, 90000000);
            int receipt = order + 1;
            int unitA = order, unitB = order + 2;
            var o = new MySqlParameter("@o", order);
            var r = new MySqlParameter("@r", receipt);
            Insert("INSERT INTO purchase_invoice_details (InvoiceID, ItemUnitID, Quantity, InvoiceDetailsOrder) VALUES (@o, @a, 10, 1), (@o, @b, 4, 2)",
                o, new MySqlParameter("@a", unitA), new MySqlParameter("@b", unitB));
            Insert("INSERT INTO purchase_invoice_details (InvoiceID, ItemUnitID, Quantity) VALUES (@r, @a, 6), (@r, @b, 4)",
                r, new MySqlParameter("@a", unitA), new MySqlParameter("@b", unitB));
            var service = new PurchaseOrderTrackingService();

            // Receipt 6 of A against 10 ordered and 4 of B against 4 ordered: each order line is
            // filled up to its quantity, 6 + 4 = 14.
            var first = service.LinkPurchaseInvoice(order, receipt, 1);

            Assert.Equal(2, first.MatchedLines);
            Assert.Equal(14m, first.MatchedQty);
            Assert.Equal(14, Scalar("SELECT SUM(f.fulfilled_qty) FROM purchase_order_fulfillment f JOIN purchase_invoice_details d ON d.id = f.order_detail_id WHERE d.InvoiceID = @o", new MySqlParameter("@o", order)));
            // Linking the same receipt a second time matches no line, and both receipt lines come
            // back unmatched.
            var again = service.LinkPurchaseInvoice(order, receipt, 1);
            Assert.Equal(0, again.MatchedLines);
            Assert.Equal(2, again.UnmatchedLines);
            // An order linked to itself is refused, and so is a receipt id with no detail rows.
            Assert.Equal("Order and receipt cannot be the same invoice.", service.LinkPurchaseInvoice(order, order, 1).Message);
            Assert.Equal("No matching items between the selected order and receipt.", service.LinkPurchaseInvoice(order, order + 5, 1).Message);

            // The screen finds the receipt by its number; a cancelled (status 4) invoice is skipped.
            string code = "PI-" + order;
            // Two purchase invoices share the code; the second has status 4.
            int live = Insert("INSERT INTO purchase_invoices (InvoiceCode, InvoiceStatus) VALUES (@c, 0)", new MySqlParameter("@c", code));
            Insert("INSERT INTO purchase_invoices (InvoiceCode, InvoiceStatus) VALUES (@c, 4)", new MySqlParameter("@c", code));
            // Surrounding spaces are trimmed and the status 4 row is passed over; an empty code
            // resolves to 0.
            Assert.Equal(live, service.ResolvePurchaseInvoiceId(" " + code + " "));
            Assert.Equal(0, service.ResolvePurchaseInvoiceId(""));
        }

        [Fact]
        public void ImportOrder_PartlyReceivedLine_IsFulfilledOnlyUpToItsRemainder()
        {
            TestDb.Apply();
            int order = 800000000 + new Random().Next(0, 90000000);
            int receipt = order + 1;
            // One order line of 10 for a single unit; its id is kept for the fulfilment rows.
            int line = Insert("INSERT INTO purchase_invoice_details (InvoiceID, ItemUnitID, Quantity) VALUES (@o, @a, 10)",
                new MySqlParameter("@o", order), new MySqlParameter("@a", order));
            // The receipt holds two lines of 6 for that same unit, 12 in all.
            Insert("INSERT INTO purchase_invoice_details (InvoiceID, ItemUnitID, Quantity) VALUES (@r, @a, 6), (@r, @a, 6)",
                new MySqlParameter("@r", receipt), new MySqlParameter("@a", order));
            // 4 of the 10 ordered came with an earlier receipt.
            Insert("INSERT INTO purchase_order_fulfillment (order_detail_id, receipt_invoice_detail_id, fulfilled_qty) VALUES (@d, 0, 4)",
                new MySqlParameter("@d", line));

            // Only the 6 still open on the line are fulfilled, so its fulfilled total reaches
            // exactly 10.
            var result = new PurchaseOrderTrackingService().LinkPurchaseInvoice(order, receipt, 1);

            Assert.Equal(6m, result.MatchedQty);
            Assert.Equal(10, Scalar("SELECT SUM(fulfilled_qty) FROM purchase_order_fulfillment WHERE order_detail_id = @d", new MySqlParameter("@d", line)));
        }

        [Fact]
        public void ItemReplenishmentProfile_BulkSetAndReset_ShowInTheConfiguredGrid()
        {
            TestDb.Apply();
            string tag = "rp-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // A random header id; the two units take it and the next number as their ids.
            int header = new Random().Next(100000000, 900000000);
            Insert("INSERT INTO items (ItemName, ItemHeaderID, ItemHeaderName, ItemHeaderCode) VALUES (@n, @h, @n, @n)",
                new MySqlParameter("@n", tag), new MySqlParameter("@h", header));
            int u1 = header, u2 = header + 1;
            Insert("INSERT INTO item_units (ID, ItemHeaderID, UnitPositionNo) VALUES (@a, @h, 1), (@b, @h, 2)",
                new MySqlParameter("@a", u1), new MySqlParameter("@b", u2), new MySqlParameter("@h", header));
            var service = new ItemReplenishmentProfileService();

            // The 0 in the id list is not counted, so only the two real units are affected.
            var set = service.BulkUpdate(ItemReplenishmentProfileService.FieldSafety, 12, new[] { u1, u2, 0 }, 1);

            Assert.Equal(2, set.Affected);
            // With the last argument true only units holding a stored profile are listed; both now
            // show 12 safety days.
            var configured = service.GetProfiles(tag, 0, true);
            Assert.Equal(new[] { 12, 12 }, configured.Rows.Cast<DataRow>().Select(r => Convert.ToInt32(r["SafetyDays"])));
            // Resetting u1 drops it from the configured view, leaving u2, while the unfiltered
            // call still lists both units.
            Assert.Equal(1, service.ResetToDefaults(new[] { u1 }));
            Assert.Equal(u2, Convert.ToInt32(service.GetProfiles(tag, 0, true).Rows.Cast<DataRow>().Single()["ItemUnitID"]));
            Assert.Equal(2, service.GetProfiles(tag, 0, false).Rows.Count);
            // A field outside the service's known fields is refused, and a list with no valid id
            // reports 0 valid rows.
            Assert.Equal("Unknown field.", service.BulkUpdate("ItemName", 1, new[] { u1 }, 1).Message);
            Assert.Equal("0 valid rows selected.", service.BulkUpdate(ItemReplenishmentProfileService.FieldSafety, 1, new[] { -1 }, 1).Message);
        }

        [Fact]
        public void Replenishment_SuggestsTheShortfallOnTheSupplierMultiple_UnlessAShipmentArrivesFirst()
        {
            // 360 consumed over 180 active days, 100 on hand, 50 on order, a 30-day lead time, 10
            // safety days, 60 coverage days and an order multiple of 12.
            var input = new ReplenishmentMath.Input
            {
                ConsumedQty = 360m, WindowDays = 180, ActiveDays = 180, OnHandQty = 100m, OnOrderQty = 50m,
                LeadTimeDays = 30, SafetyDays = 10, CoverageDays = 60, OrderMultiple = 12m, Today = new DateTime(2026, 1, 1),
                NextArrivalDate = new DateTime(2026, 3, 15)
            };

            var late = ReplenishmentMath.Compute(input);
            // Usage is 360 / 180 = 2 a day; reorder point 80 = 2 × (30 + 10); 100 on hand lasts 50
            // days, so stock runs out on 20 February, before the 15 March arrival.
            Assert.Equal(2m, late.AvgDailyUsage);
            Assert.Equal(80m, late.ReorderPointQty);
            Assert.Equal(new DateTime(2026, 2, 20), late.ProjectedStockoutDate);
            // 60 is a multiple of 12; it fits a target of 2 × (30 + 10 + 60) = 200 less the 150 on
            // hand and on order, 50, rounded up to 60.
            Assert.Equal(60m, late.SuggestedQty);
            Assert.Equal(DaqiqReplenishment.UrgencyStockoutBeforeArrival, late.Urgency);

            // With the shipment due 20 January, before the stockout, nothing is suggested and the
            // item counts as covered.
            input.NextArrivalDate = new DateTime(2026, 1, 20);
            var covered = ReplenishmentMath.Compute(input);
            Assert.Equal(0m, covered.SuggestedQty);
            Assert.Equal(DaqiqReplenishment.UrgencyCovered, covered.Urgency);
            // 7 is raised to 24, the smallest multiple of 12 that is not below 20.
            Assert.Equal(24m, ReplenishmentMath.ApplyOrderConstraints(7m, 12m, 20m));
        }

        // ---- WhatsApp campaigns: the offer message each recipient gets ----

        [Fact]
        public void WhatsAppCampaign_MessageNamesTheRecipient_UnderEitherPlaceholder()
        {
            TestDb.Apply();

            // Both placeholders take the recipient's name, an unknown placeholder stays as written
            // and the outer spaces are trimmed.
            string message = RalveDor.AppClasses.Sharing.WhatsAppCampaignService.RenderCampaignMessage(
                "سالم", "خصم", "  {{اسم_الزبون}} / {{اسم_الحساب}} / {{مجهول}}  ");

            Assert.Equal("سالم / سالم / {{مجهول}}", message);
        }

        // ---- Letters of credit ----

        private static LetterOfCreditService.LetterOfCreditHeader Lc(int supplierId, DateTime issue)
        {
            // FOB 10 × 30 + 5 × 40 = 500 with one expense of 100, allocated by value at a rate of
            // 50; expiry three months after issue.
            return new LetterOfCreditService.LetterOfCreditHeader
            {
                SupplierAccountId = supplierId, IssueDate = issue, ExpiryDate = issue.AddMonths(3),
                AllocationMethod = CostAllocationMethod.ByValue, ExchangeRate = 50m,
                Items = new List<LetterOfCreditItem>
                {
                    new LetterOfCreditItem { ItemName = "A", ItemCode = "A1", Quantity = 10m, UnitPriceFob = 30m },
                    new LetterOfCreditItem { ItemName = "B", ItemCode = "B1", Quantity = 5m, UnitPriceFob = 40m }
                },
                Expenses = new List<LetterOfCreditExpense> { new LetterOfCreditExpense { Amount = 100m } }
            };
        }

        [Fact]
        public void LetterOfCredit_DraftsOfOneMonth_AreNumberedInTurnWithTheirLandedCost()
        {
            TestDb.Apply();
            int supplier = Insert("INSERT INTO sub_accounts (sub_account_name_ar) VALUES ('مورد اختبار')");
            // A random year from 2100 to 2899 and a random month give the run its own month, so
            // the two drafts should get consecutive numbers.
            var issue = new DateTime(2100 + new Random().Next(0, 800), new Random().Next(1, 13), 5);
            var service = new LetterOfCreditService(new DatabaseAccess());

            var first = service.SaveLetterOfCredit(Lc(supplier, issue), 1);
            var second = service.SaveLetterOfCredit(Lc(supplier, issue), 1);

            Assert.True(first.Success, first.Message);
            Assert.True(second.Success, second.Message);
            var saved = service.GetLettersOfCredit(LetterOfCreditService.StatusDraft)
                .Where(h => h.SupplierAccountId == supplier).OrderBy(h => h.LcCode).ToList();
            Assert.Equal(2, saved.Count);
            Assert.All(saved, h => Assert.StartsWith($"LC-{issue:yyyy-MM}-", h.LcCode));
            // Substring(11) skips the 11-character prefix LC-yyyy-MM- to compare the running
            // numbers.
            Assert.Equal(int.Parse(saved[0].LcCode.Substring(11)) + 1, int.Parse(saved[1].LcCode.Substring(11)));
            Assert.Equal("مورد اختبار", saved[0].SupplierName);
            Assert.Equal(500m, saved[0].TotalFobAmount);
            // By value, items worth 300 and 200 take 60 and 40 of the 100; landed 600 = 500 + 100.
            Assert.Equal(600m, saved[0].TotalLandedCost);
            Assert.Equal(new[] { 60m, 40m }, saved[0].Items.Select(i => i.AllocatedExpenses));
            // The first item lands at 300 + 60 = 360, and the header total 30000 is 600 at the
            // rate of 50.
            Assert.Equal(360m, Scalar("SELECT total_landed_cost FROM letters_of_credit_items WHERE lc_id = @id AND line_no = 1", new MySqlParameter("@id", saved[0].LcId)));
            Assert.Equal(30000m, Scalar("SELECT total_landed_cost_egp FROM letters_of_credit WHERE lc_id = @id", new MySqlParameter("@id", saved[0].LcId)));
            // A draft cannot be shipped before it is issued.
            var ship = service.ShipLetterOfCredit(saved[0].LcId, 1);
            // Shipping returns a failure result instead of throwing.
            Assert.False(ship.Success);
            Assert.Equal("يمكن تحويل الأعتماد إلى بضاعة مشحونة في حالة صادر وقيد معتمد فقط.", ship.Message);
        }

        [Fact]
        public void LetterOfCredit_WithoutSupplierOrUnknown_IsNeitherSavedNorIssued()
        {
            TestDb.Apply();
            var service = new LetterOfCreditService(new DatabaseAccess());

            // Supplier id 0 means none was chosen, so the save is refused.
            var result = service.SaveLetterOfCredit(Lc(0, DateTime.Today), 1);

            Assert.False(result.Success);
            Assert.Equal("يرجى اختيار المورد قبل حفظ الأعتماد المستندي.", result.Message);
            // An id no letter of credit has is refused on issue.
            var issue = service.IssueLetterOfCredit(int.MaxValue, 10m, 1, 1);
            Assert.False(issue.Success);
            Assert.Equal("الأعتماد المستندي غير موجود.", issue.Message);
        }

        [Fact]
        public void LetterOfCredit_ExpensesSpreadByQuantity_AddUpExactly()
        {
            var items = new List<LetterOfCreditItem>
            {
                new LetterOfCreditItem { ItemUnitId = 1, Quantity = 1m, UnitPriceFob = 10m },
                new LetterOfCreditItem { ItemUnitId = 2, Quantity = 1m, UnitPriceFob = 20m },
                new LetterOfCreditItem { ItemUnitId = 3, Quantity = 1m, UnitPriceFob = 30m }
            };

            // Equal quantities split 100 into thirds at four decimals: 33.3333 twice, with the
            // last item taking 33.3334 so the total stays 100; landed cost is 60 FOB + 100.
            LandedCostAllocationResult result = AllocateLandedCosts(items, 100m, CostAllocationMethod.ByQuantity);

            Assert.Equal(new[] { 33.3333m, 33.3333m, 33.3334m }, result.Items.Select(i => i.AllocatedExpenses));
            Assert.Equal(100m, result.Items.Sum(i => i.AllocatedExpenses));
            Assert.Equal(160m, result.TotalLandedCost);
            // The input items are expected to stay untouched; allocations come back only in the
            // result.
            Assert.Equal(0m, items[0].AllocatedExpenses);
        }

        [Fact]
        public void LetterOfCredit_GoldenTestOfTheProgram_Passes()
        {
            // The details text becomes the assertion message, so a failure shows what differed.
            Assert.True(ValidateGoldenTest(out string details), details);
        }

        [Fact]
        public void LetterOfCredit_NegativeExpenses_LandAtFobValue()
        {
            var items = new[] { new LetterOfCreditItem { Quantity = 2m, UnitPriceFob = 5m, WeightKg = 0m } };

            // Negative expenses count as 0, so 2 × 5 FOB lands at 10, 5 a unit; zero weights under
            // ByWeight raise no error.
            LandedCostAllocationResult result = AllocateLandedCosts(items, -50m, CostAllocationMethod.ByWeight);

            Assert.Equal(0m, result.TotalExpenses);
            Assert.Equal(10m, result.TotalLandedCost);
            Assert.Equal(5m, result.Items[0].UnitLandedCost);
        }

        // ---- Installment interest amortization ----

        [Fact]
        public void InstallmentInterest_SpreadOverMonths_LastSliceTakesTheRemainder()
        {
            // 100 over 3 months at three decimals: the first two slices take 33.333 and the last
            // the 33.334 left over, unlike the installment schedule, which puts its extra on the
            // middle line.
            var slices = InstallmentInterestAmortizationRules.BuildSchedule(100m, 3, new DateTime(2026, 1, 31));

            Assert.Equal(new[] { 33.333m, 33.333m, 33.334m }, slices.Select(x => x.AmountBC));
            Assert.Equal(100m, InstallmentInterestAmortizationRules.SumOf(slices));
            Assert.Equal(new[] { 1, 2, 3 }, slices.Select(x => x.Month));
            // Having recognized 120 of 100 leaves 0 rather than a negative amount.
            Assert.Equal(0m, InstallmentInterestAmortizationRules.RemainingToRecognize(100m, 120m));
        }

        [Fact]
        public void InstallmentInterest_PreviewOfAMonth_CatchesUpPendingSlices_ButAnUnopenedPeriodBlocksPosting()
        {
            TestDb.Apply();
            int plan = Insert("INSERT INTO installment_interest_amortization_plans (inv_id, inv_code, acc_name, status, amortization_mode) VALUES (1, 'INV-T', 'عميل', @p, @m)",
                new MySqlParameter("@p", InstallmentInterestDeferralService.StatusPending), new MySqlParameter("@m", InstallmentInterestDeferralService.ModeDeferred));
            // Stays 0 until the guard row is inserted, so an earlier failure makes the cleanup
            // delete target id 0.
            int guard = 0;
            try
            {
                // Three pending slices in January, February and March 1990.
                Insert("INSERT INTO installment_interest_amortization_schedule (plan_id, seq_no, period_year, period_month, amount_bc, status) VALUES (@id, 1, 1990, 1, 10.5, @p), (@id, 2, 1990, 2, 10.5, @p), (@id, 3, 1990, 3, 11, @p)",
                    new MySqlParameter("@id", plan), new MySqlParameter("@p", InstallmentInterestDeferralService.StatusPending));

                var preview = InstallmentInterestDeferralService.BuildPreview(1990, 2);

                // A February preview catches up January's slice with February's, 10.5 + 10.5 = 21,
                // and leaves March out.
                Assert.Equal(new[] { 1, 2 }, preview.Lines.Where(l => l.PlanID == plan).Select(l => l.PeriodMonth));
                Assert.Equal(21m, preview.Total);
                // Posting is blocked and the reason names the February month end.
                Assert.False(preview.CanPost);
                Assert.Contains("1990/02/28", preview.BlockReason);

                // A carried-forward guard row starting 10 February moves the cutoff to that date,
                // and its unlock reason appears in the new block reason.
                guard = Insert("INSERT INTO melrolia_fiscal_period_transition_guards (ran_on, period_start_date, was_carried_forward, unlock_reason) VALUES ('1990-02-10', '1990-02-10', 1, 'opening')");
                var carried = InstallmentInterestDeferralService.BuildPreview(1990, 2);
                Assert.Equal(new DateTime(1990, 2, 10), carried.CutoffMonthEnd);
                Assert.False(carried.CanPost);
                Assert.Contains("opening", carried.BlockReason);
            }
            finally
            {
                // Cleanup runs even after a failed assertion, deleting schedule rows before their
                // plan.
                Scalar("DELETE FROM installment_interest_amortization_schedule WHERE plan_id = @id", new MySqlParameter("@id", plan));
                Scalar("DELETE FROM installment_interest_amortization_plans WHERE plan_id = @id", new MySqlParameter("@id", plan));
                Scalar("DELETE FROM melrolia_fiscal_period_transition_guards WHERE id = @id", new MySqlParameter("@id", guard));
            }
        }

        [Fact]
        public void InstallmentInterest_ExpectedDeferredBalance_LeavesOutReleasedSlices()
        {
            TestDb.Apply();
            // The baseline absorbs any pending slices already stored, so only the change from this
            // plan is asserted.
            decimal before = InstallmentInterestDeferralService.ExpectedDeferredBalance();
            int plan = Insert("INSERT INTO installment_interest_amortization_plans (inv_id, inv_code, acc_name, status, amortization_mode) VALUES (1, 'INV-D', 'عميل', @p, @m)",
                new MySqlParameter("@p", InstallmentInterestDeferralService.StatusPending), new MySqlParameter("@m", InstallmentInterestDeferralService.ModeDeferred));
            try
            {
                Insert("INSERT INTO installment_interest_amortization_schedule (plan_id, seq_no, period_year, period_month, amount_bc, status) VALUES (@id, 1, 1991, 1, 40, @a), (@id, 2, 1991, 2, 30, @p), (@id, 3, 1991, 3, 30, @p)",
                    new MySqlParameter("@id", plan), new MySqlParameter("@a", InstallmentInterestDeferralService.StatusAmortized),
                    new MySqlParameter("@p", InstallmentInterestDeferralService.StatusPending));

                // The 40 already amortized is left out; the two pending 30s add 60.
                Assert.Equal(before + 60m, InstallmentInterestDeferralService.ExpectedDeferredBalance());
            }
            finally
            {
                Scalar("DELETE FROM installment_interest_amortization_schedule WHERE plan_id = @id", new MySqlParameter("@id", plan));
                Scalar("DELETE FROM installment_interest_amortization_plans WHERE plan_id = @id", new MySqlParameter("@id", plan));
            }
        }

        [Fact]
        public void InstallmentInterest_ZeroMonths_IsRefused()
        {
            // A schedule over zero months is refused with an exception rather than returning no
            // slices.
            Assert.Throws<InvalidOperationException>(() => InstallmentInterestAmortizationRules.BuildSchedule(0m, 0, DateTime.Today));
        }

        // ---- POS payments: split payments, the calculator, delivery calls ----

        [Fact]
        public void SplitPayments_OfOneMethodOnOneCashBox_AreSavedAsOneSplitWithTheWholeNet()
        {
            var splits = new List<InvoicePaymentSplit>
            {
                new InvoicePaymentSplit { CashBoxID = 4, Amount = 500m, PaymentMethodID = 2 },
                new InvoicePaymentSplit { CashBoxID = 4, Amount = 300m, PaymentMethodID = 2 }
            };
            // Found by name; if the private method is renamed GetMethod returns null and the
            // Invoke below fails.
            MethodInfo normalize = typeof(InvoiceMultiCashBoxRepository).GetMethod("NormalizeSplitsForPersistence", BindingFlags.NonPublic | BindingFlags.Static);

            // Two splits on cash box 4 with method 2 merge into one of 800, whose net settlement
            // is the whole 800.
            var saved = Assert.Single((List<InvoicePaymentSplit>)normalize.Invoke(null, new object[] { splits }));
            Assert.Equal(800m, saved.Amount);
            Assert.Equal(800m, saved.NetSettlementAmount);
        }

        [Fact]
        public void PosCalculator_SecondOperatorInARow_ReplacesTheFirst()
        {
            using (var calculator = new FrmPosCalculator())
            {
                // Key presses go through the private click handler, invoked with the key text as
                // its one argument.
                MethodInfo press = typeof(FrmPosCalculator).GetMethod("BtnNum_Click", BindingFlags.NonPublic | BindingFlags.Instance);
                // × pressed right after + replaces it, so the sequence works out as 5 × 3 = 15.
                foreach (string key in new[] { "5", "+", "×", "3", "=" })
                    press.Invoke(calculator, new object[] { key });

                Assert.Equal(15m, calculator.ResultValue);
            }
        }

        [Fact]
        public void DeliveryCall_NumberWithTheCountryCode_IsStoredAsTheLocalPhone()
        {
            // The country code 98 or 0098 is dropped and a single leading 0 kept, whether or not a
            // 0 already follows the code and whatever spaces split the groups.
            Assert.Equal("09121234567", TelephonyIncomingCallService.NormalizePhone("989121234567"));
            Assert.Equal("09121234567", TelephonyIncomingCallService.NormalizePhone("0098 0912 123 4567"));
            Assert.Equal("09121234567", TelephonyIncomingCallService.NormalizePhone("0098 912 123 4567"));
        }
    }
}
