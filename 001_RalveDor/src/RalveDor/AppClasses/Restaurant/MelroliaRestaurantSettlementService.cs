/*
 * Turns a restaurant order, or one split part of an order, into a fully paid sales invoice.
 * SettleOrder and SettleSplit follow the same pipeline. Each checks permission and schema, loads
 * the order, and resolves the fiscal year, revenue account, cash box, store and user. Each then
 * builds invoice detail rows, computes VAT and net, and chooses payment splits. The save runs
 * inside one database transaction that locks and re-checks the order or split rows before linking
 * them to the new invoice. The split posting context is set inside that transaction and cleared in
 * a finally block, after which hidden-account notification and the customer phone directory run,
 * and the private helpers trim text to the column lengths used on storage.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using RalveDor.AppForms.Invoice;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses.Accounts.Chart;

namespace RalveDor.AppClasses.Restaurant
{
    /// <summary>
    /// Holds no fields, so the two settle methods share no state and depend on each other only
    /// through the private helpers and the database rows they read and write.
    /// </summary>
    public static class MelroliaRestaurantSettlementService
    {
        /// <summary>
        /// Returns a new DatabaseAccess on every call. SettleSplit uses it for the split and
        /// split-line reads that happen before the transaction opens, so those reads take no row
        /// locks.
        /// </summary>
        private static DatabaseAccess Db() { return new DatabaseAccess(); }

        /// <summary>
        /// Settles a whole, unsplit order into one invoice and returns its id, code, net and
        /// warnings. When customSplits is non-empty, it replaces the single default payment and
        /// must sum to the net within 0.005. Otherwise paymentMethodKind picks one account or cash
        /// payment for the full net, and paymentMethodId is copied onto it. Failures surface as
        /// InvalidOperationException.
        /// </summary>
        public static RestaurantSettlementResult SettleOrder(long orderId, List<InvoicePaymentSplit> customSplits = null, string paymentMethodKind = "Cash", int paymentMethodId = 0)
        {
            // Settlement needs the Add right on the multi-invoice sales permission. A missing
            // permission record is treated the same as having no right.
            RalveDor.Permission.PermissionRecord p = RalveDor.Permission.PermissionService.For(RalveDor.Permission.CommandPermissionCatalog.Sales_MultiInvoiceMode);
            if (p == null || !p.CanAdd)
                throw new System.InvalidOperationException("لا توجد صلاحية فاتورة المطعم." + System.Environment.NewLine + "تحتاج إلى صلاحية الإضافة.");

            // Runs before any restaurant table is queried, so the order, split and session reads
            // below come after whatever schema setup it performs.
            MelroliaRestaurantTableService.EnsureSchema();

            RestaurantOrderInfo order = MelroliaRestaurantOrderService.GetOrder(orderId);
            if (order.Status == RestaurantOrderStatus.Cancelled)
                throw new System.InvalidOperationException("الطلبية ملغاة ولا يمكن تسويتها.");
            // This unlocked check gives an early message. The same condition is tested again under
            // a row lock inside the transaction, because another settlement can link the order
            // between this read and the save.
            if (order.InvoiceID > 0)
                throw new System.InvalidOperationException("الطلبية مرتبطة بالفاتورة رقم " + order.InvoiceID + " مسبقاً.");
            // A split order that still has split rows must be settled part by part through
            // SettleSplit. An order flagged IsSplit with no split rows left falls through and is
            // settled as a whole.
            if (order.IsSplit && MelroliaRestaurantSplitService.GetSplits(orderId).Count > 0)
                throw new System.InvalidOperationException("الطلبية مقسّمة. سوِّ كل جزء من الزر (تسوية جزء) أو ألغِ التقسيم أولاً.");

            // The line list is read once here. Inside the transaction its count and total quantity
            // are compared with the locked order row to detect edits made in between.
            List<RestaurantOrderLine> lines = MelroliaRestaurantOrderService.GetLines(orderId);
            if (lines.Count == 0) throw new System.InvalidOperationException("لا توجد أصناف في الطلبية.");

            // This one timestamp drives the fiscal year lookup and the invoice date. Through
            // InvoiceDate it also sets the business day in PersistAdvancedKindFieldsRobust, so all
            // three agree.
            System.DateTime now = System.DateTime.Now;
            int fiscalYearId = new FiscalYear().GetFiscalYearIdByDate(now);
            if (fiscalYearId <= 0)
                throw new System.InvalidOperationException("لا توجد سنة مالية مفتوحة لتاريخ اليوم.");

            // A result of zero or less means no sales revenue account is configured in posting
            // settings, and settlement stops before any invoice is built.
            int accRevenueId = new RalveDor.AppForms.Settings.PostingAccountSettingsService().ResolveAccount(RalveDor.AppForms.Settings.AccountCodes.SalesRevenue, 0);
            if (accRevenueId <= 0)
                throw new System.InvalidOperationException("لم يتم تحديد حساب المبيعات في إعدادات الترحيل.\r\nاختر بطاقة «المبيعات» في شجرة الحسابات.");

            int cashBoxId;
            // Reading the setting can throw. The error is rethrown as InvalidOperationException
            // with the original as inner exception and passed through MarkUserFacing.
            try { cashBoxId = global::App.AppSettings2.Default.AccCashBoxID; }
            catch (System.Exception ex) { throw MelroliaErrorHandling.MarkUserFacing(new System.InvalidOperationException("معرف صندوق النقد غير موجود في الإعدادات.", ex)); }
            if (cashBoxId <= 0)
                throw new System.InvalidOperationException("صندوق النقد غير محدد في إعدادات البرنامج.\r\nاضبط صندوق النقد في إعدادات النظام.");

            // The id written as xStore on every detail row and as StoreID on the invoice comes
            // from GetDefaultCompanyId. That method takes the lowest company id and falls back to
            // the lowest branch id.
            int storeId = GetDefaultCompanyId();
            if (storeId <= 0)
                throw new System.InvalidOperationException("لم يتم العثور على مستودع.");

            int userId;
            try { userId = global::App.AppSettings2.Default.CurrentUserID; }
            catch (System.Exception ex) { throw MelroliaErrorHandling.MarkUserFacing(new System.InvalidOperationException("معرف المستخدم الحالي غير موجود في الإعدادات.", ex)); }
            if (userId <= 0)
                throw MelroliaErrorHandling.MarkUserFacing(new System.InvalidOperationException("المستخدم الحالي غير محدد.\r\nسجّل الدخول مجدداً أو اضبط المستخدم الحالي."));

            RalveDor.Invoice inv = new RalveDor.Invoice();
            // Fills inv.Dt_Details with the table that the rows below are added to. The column
            // check that follows stops settlement before any row is written if xTotal or xNetTotal
            // is absent.
            inv.Data_Get_NewInvoiceDetails();

            if (!inv.Dt_Details.Columns.Contains("xTotal") || !inv.Dt_Details.Columns.Contains("xNetTotal"))
                throw new System.InvalidOperationException("أعمدة تفاصيل الفاتورة (xTotal/xNetTotal) غير موجودة." + System.Environment.NewLine + "تحقق من الإصدار.");

            int lineNo = 0;
            decimal subtotal = 0m;
            // Every line needs a quantity above zero and a price of zero or more. A line priced at
            // 0 is accepted and adds nothing to subtotal.
            foreach (RestaurantOrderLine line in lines)
            {
                if (line.Qty <= 0m)
                    throw new System.InvalidOperationException("كمية الصنف في الطلبية " + order.OrderID + " غير صالحة: " + line.ItemName + "." + System.Environment.NewLine + "الكمية يجب أن تكون أكبر من صفر.");
                if (line.UnitPrice < 0m)
                    throw new System.InvalidOperationException("سعر الصنف في الطلبية " + order.OrderID + " غير صالح: " + line.ItemName + "." + System.Environment.NewLine + "السعر يجب أن يكون قيمة موجبة.");
                lineNo++;
                // LineTotal is copied unchanged into both xTotal and xNetTotal, with xDiscount 0,
                // so the order discount is applied only at invoice level. Example: a line with
                // LineTotal 15 writes 15 to both columns and adds 15 to subtotal.
                decimal lineNetTotal = line.LineTotal;
                DataRow r = inv.Dt_Details.NewRow();
                r["xItemUnitID"] = line.ItemUnitID;
                r["xStore"] = storeId;
                r["xLineNo"] = lineNo;
                r["xQty"] = line.Qty;
                r["xPrice"] = line.UnitPrice;
                r["xDiscount"] = 0m;
                r["xTotal"] = lineNetTotal;
                r["xNetTotal"] = lineNetTotal;
                r["IsFree"] = false;
                r["xItemNotes"] = line.ItemName ?? string.Empty;
                inv.Dt_Details.Rows.Add(r);
                subtotal += lineNetTotal;
            }

            InvoiceSaleMode saleMode = MapKindToSaleMode(order.Kind);
            // Uses the trimmed customer name when there is one, otherwise the fallback label. The
            // result is cut to 75 characters in either case.
            string resolvedAccName = ResolveRestaurantAccountName(order, "حساب المطعم");
            string phone = NormalizePhoneForStorage(order.CustomerPhone);
            // A null address becomes empty. The address is trimmed before being cut to 150
            // characters.
            string delivAddr = NormalizeDatabaseVarcharForStorage((order.DeliveryAddress ?? string.Empty).Trim(), 150);

            inv.FiscalYearID = fiscalYearId;
            inv.InvoiceType = InvoiceTypePolicy.Sale;
            inv.InvoicePayType = 0;
            inv.InvoiceDate = now;
            inv.InvoiceCode = string.Empty;
            inv.UsePosNumberingScope = false;
            inv.SaleMode = (int)saleMode;
            inv.AccID = accRevenueId;
            inv.CashBoxID = cashBoxId;
            inv.StoreID = storeId;
            inv.UserID = userId;
            inv.AccName = resolvedAccName;
            inv.Phone = phone;
            inv.Address = delivAddr;
            inv.Notes = BuildRestaurantInvoiceNotes(order);

            // A positive service charge is carried as invoice expenses with bearer id 1, and the
            // net below adds expenses only when the bearer is 1. With no charge, the existing
            // bearer id is passed through NormalizeBearer instead.
            if (order.EffectiveServiceCharge > 0m)
            {
                inv.Expenses = order.EffectiveServiceCharge;
                inv.ExpensesBearerId = 1;
            }
            else
            {
                inv.ExpensesBearerId = InvoiceNetCalculator.NormalizeBearer(inv.ExpensesBearerId);
            }

            // Re-reads the rows just written. It stops on a null amount, on a row whose xTotal
            // differs from xNetTotal, or on a sum that does not match subtotal, so the discount,
            // VAT and net below rest on balanced lines.
            decimal sumLineAmounts = 0m;
            foreach (DataRow r in inv.Dt_Details.Rows)
            {
                if (r["xTotal"] == System.DBNull.Value || r["xNetTotal"] == System.DBNull.Value)
                    throw new System.InvalidOperationException("بيانات الصنف في الطلبية " + order.OrderID + " غير مكتملة: نقص في المبلغ الإجمالي أو الصافي." + System.Environment.NewLine + "أعد إدخال بيانات الصنف.");
                decimal xt = System.Convert.ToDecimal(r["xTotal"]);
                decimal xn = System.Convert.ToDecimal(r["xNetTotal"]);
                if (xt != xn)
                    throw new System.InvalidOperationException("تعذر ترحيل الطلبية " + order.OrderID + " لأن مبلغ الصنف غير متوازن: المبلغ الإجمالي " + xt.ToString("0.###") + " لا يساوي الصافي " + xn.ToString("0.###") + "." + System.Environment.NewLine + "أصلح السعر أو الكمية ثم أعد التسوية.");
                sumLineAmounts += xn;
            }

            if (sumLineAmounts != subtotal)
                throw new System.InvalidOperationException("مجموع إجماليات الأصناف (" + sumLineAmounts.ToString("0.###") + ") لا يساوي مجموع الطلبية " + order.OrderID + " (" + subtotal.ToString("0.###") + ")." + System.Environment.NewLine + "أعد حساب الطلبية.");

            // The discount must lie between 0 and subtotal inclusive. Example: with subtotal 50, a
            // discount of 50 is accepted and one of 60 is refused.
            if (order.DiscountAmount < 0m || order.DiscountAmount > subtotal)
                throw new System.InvalidOperationException("خصم الطلبية " + order.OrderID + " (" + order.DiscountAmount.ToString("0.###") + ") خارج حدود الإجمالي (" + subtotal.ToString("0.###") + ") أو سالب." + System.Environment.NewLine + "عدّل قيمة الخصم قبل التسوية.");

            inv.TotalDiscount = order.DiscountAmount;

            // The expected VAT is computed from the detail rows, invoice type, discount and date,
            // and becomes TaxAmount further down unless one of the consistency checks stops
            // settlement first.
            InvoiceVatService vatSvc = new InvoiceVatService();
            InvoiceVatService.VatComputation vat = vatSvc.ComputeExpected(
                inv.Dt_Details, inv.InvoiceType, inv.TotalDiscount, true, inv.InvoiceDate, false);

            // Guards against a VAT result of zero on a positive subtotal when VAT applies. A
            // positive taxable basis with zero tax stops settlement at once. Otherwise, if the
            // discounted total is still positive, the lines are checked for any non-zero rate.
            if (vat.Applicable && vat.ExpectedTax <= 0m && subtotal > 0m)
            {
                if (vat.TaxableBasis > 0m)
                    throw VatFail(order, subtotal, vat,
                        "الضريبة الناتجة صفر مع وجود قاعدة ضريبية " + vat.TaxableBasis.ToString("0.###") + ".");

                if (subtotal - inv.TotalDiscount > 0m)
                {
                    // Rates are keyed by item unit id, and lines with no entry in the map are
                    // skipped. Example: a 40 line at 15% and a 60 line at 0% give 40 here, which
                    // is above zero, so settlement stops with a VAT error.
                    Dictionary<int, decimal> lineRates = vatSvc.GetLineRatesForDisplay(inv.Dt_Details);
                    decimal nonZeroOrExemptLines = 0m;
                    foreach (DataRow r in inv.Dt_Details.Rows)
                    {
                        decimal lineRate;
                        if (!lineRates.TryGetValue(System.Convert.ToInt32(r["xItemUnitID"]), out lineRate)) continue;
                        if (lineRate > 0m)
                            nonZeroOrExemptLines += System.Convert.ToDecimal(r["xNetTotal"]);
                    }
                    if (nonZeroOrExemptLines > 0m)
                        throw VatFail(order, subtotal, vat,
                            "الضريبة الناتجة صفر مع وجود أصناف بمعدل " + nonZeroOrExemptLines.ToString("0.###") + " ر.ي ضمن الفاتورة.");
                }
            }

            // The opposite mismatch also stops settlement: a positive expected tax with a taxable
            // basis of zero or less.
            if (vat.ExpectedTax > 0m && vat.TaxableBasis <= 0m)
                throw new System.InvalidOperationException(
                    "طلبية المطعم " + order.OrderID + ": إجمالي الفاتورة (" + subtotal.ToString("0.###") + "). ضريبة " + vat.ExpectedTax.ToString("0.###") + " مع قاعدة ضريبية صفر." + System.Environment.NewLine + "راجع إعدادات الضريبة وأنواع الأصناف ثم أعد التسوية.");

            inv.TaxAmount = vat.ExpectedTax;

            // Example: subtotal 100, discount 10 and tax 13.50 give 103.50. A service charge of 5
            // with bearer 1 raises the net to 108.50.
            decimal net = subtotal - inv.TotalDiscount + inv.TaxAmount;
            if (inv.ExpensesBearerId == 1 && inv.Expenses > 0m)
                net += inv.Expenses;

            // TotalAmount keeps the pre-discount subtotal, while PaidAmount is the full net and
            // nothing remains due, so every settled invoice is recorded as fully paid.
            inv.TotalAmount = subtotal;
            inv.PaidAmount = net;
            inv.Rimining = 0m;

            // Every payment split built below is stamped with this shift id. Inside the
            // transaction, EnsureShiftOpenForPosting checks the same shift again before the
            // invoice is saved.
            long shiftId = PosShiftService.GetOrOpenCurrentShift(userId, cashBoxId, 0m);
            if (shiftId <= 0)
                throw new System.InvalidOperationException("فشل فتح شيفت الصندوق. تحقق من اتصال قاعدة البيانات.");

            List<InvoicePaymentSplit> splits;
            // The caller's split objects are used and changed in place. Each gets the shift id,
            // and account-kind splits lose their cash-drawer flag and cash box id.
            if (customSplits != null && customSplits.Count > 0)
            {
                decimal splitSum = customSplits.Sum(s => s.Amount);
                // Example: with a net of 108.50, splits of 60 and 48.50 pass. Splits totalling
                // 108.49 differ by 0.01, which is above 0.005, so settlement is refused.
                if (System.Math.Abs(splitSum - net) > 0.005m)
                    throw new System.InvalidOperationException(
                        "مجموع أجزاء الدفع (" + splitSum.ToString("0.##") + ") لا يساوي صافي الفاتورة (" + net.ToString("0.##") + ").");
                splits = customSplits;
                foreach (InvoicePaymentSplit s in splits)
                {
                    s.ShiftID = shiftId;
                    if (string.Equals(s.MethodKind, InvoicePaymentSplit.MethodKindAccount, System.StringComparison.OrdinalIgnoreCase))
                    {
                        s.IsCashDrawer = false;
                        s.CashBoxID = 0;
                        // An account-kind split without a settlement account gets the default bank
                        // account from posting settings, resolved through the same call as the
                        // single account payment below.
                        if (s.SettlementAccountID <= 0)
                            s.SettlementAccountID = new RalveDor.AppForms.Settings.PostingAccountSettingsService().ResolveRequiredAccount(
                                RalveDor.AppForms.Settings.AccountCodes.BankDefault,
                                "البنك الافتراضي",
                                1726,
                                "حساب البنك الافتراضي",
                                true);
                    }
                }
            }
            else if (string.Equals(paymentMethodKind, InvoicePaymentSplit.MethodKindAccount, System.StringComparison.OrdinalIgnoreCase))
            {
                // Account payment with no custom splits: one split for the whole net, settled to
                // the default bank account, with no cash box and no cash drawer.
                int defBankId = new RalveDor.AppForms.Settings.PostingAccountSettingsService().ResolveRequiredAccount(
                    RalveDor.AppForms.Settings.AccountCodes.BankDefault,
                    "البنك الافتراضي",
                    1726,
                    "حساب البنك الافتراضي",
                    true);
                splits = new List<InvoicePaymentSplit>
                {
                    new InvoicePaymentSplit
                    {
                        PaymentMethodID = paymentMethodId,
                        CashBoxID = 0,
                        SettlementAccountID = defBankId,
                        Amount = net,
                        PayMethod = "بنك / منصة",
                        MethodKind = InvoicePaymentSplit.MethodKindAccount,
                        IsCashDrawer = false,
                        SettlementStatus = "posted",
                        ShiftID = shiftId
                    }
                };
            }
            else
            {
                // Cash payment is the fallback for any other paymentMethodKind. The configured
                // cash box serves as both CashBoxID and SettlementAccountID, and the split is
                // flagged as cash drawer.
                splits = new List<InvoicePaymentSplit>
                {
                    new InvoicePaymentSplit
                    {
                        PaymentMethodID = paymentMethodId,
                        CashBoxID = cashBoxId,
                        SettlementAccountID = cashBoxId,
                        Amount = net,
                        PayMethod = "نقد",
                        MethodKind = InvoicePaymentSplit.MethodKindCashBox,
                        IsCashDrawer = true,
                        SettlementStatus = "posted",
                        ShiftID = shiftId
                    }
                };
            }

            // The finally block clears the posting context whether the transaction completes or
            // throws, so stale splits are not left registered for this invoice.
            try
            {
                // Every read and write from the locked re-check through linking the order and
                // session uses the conn and tx passed to this callback.
                inv.xClsDb.InTransaction((conn, tx) =>
                {
                    // FOR UPDATE locks the order row for the rest of the transaction. A concurrent
                    // settlement of the same order waits here and then reads the state this one
                    // leaves.
                    using (MySqlCommand chkSql = new MySqlCommand(
                        "SELECT StatusID, InvoiceID, LinesCount, TotalQty, IsSplit, InvoiceID FROM tbl_RestaurantOrder WHERE OrderID=@oid FOR UPDATE", conn, tx))
                    {
                        chkSql.Parameters.AddWithValue("@oid", orderId);
                        using (MySqlDataReader dr = chkSql.ExecuteReader())
                        {
                            if (!dr.Read())
                                throw new System.InvalidOperationException("الطلبية غير موجودة.");
                            // A null status is read as 0. The invoice, line count, quantity and
                            // split columns are converted without null checks.
                            int chkStatus = dr.IsDBNull(0) ? 0 : System.Convert.ToInt32(dr.GetValue(0));
                            long chkInvId = System.Convert.ToInt64(dr.GetValue(1));
                            int chkLines = System.Convert.ToInt32(dr.GetValue(2));
                            decimal chkQty = System.Convert.ToDecimal(dr.GetValue(3));
                            bool chkIsSplit = System.Convert.ToInt32(dr.GetValue(4)) != 0;
                            int chkInvId2 = System.Convert.ToInt32(dr.GetValue(5));
                            if (chkInvId > 0)
                                throw new System.InvalidOperationException("الطلبية مرتبطة بالفاتورة مسبقاً. تم إلغاء العملية.");
                            // Status 9 is refused here, and the link update below writes status 9.
                            // An order settled earlier is therefore refused by this test as well
                            // as by the invoice id test.
                            if (chkStatus == 9)
                                throw new System.InvalidOperationException("الطلبية ملغاة ولا يمكن تسويتها.");
                            if (chkIsSplit || chkInvId2 > 0)
                                throw new System.InvalidOperationException("تم تسوية الطلبية أو تقسيمها بواسطة عملية أخرى. أعد تحميل الشاشة.");
                            // The lines read before the transaction must still match the locked
                            // row. Example: 3 lines totalling 5 units read earlier, against a row
                            // showing 4 lines, means the order was edited, and settlement stops.
                            decimal lQty = 0m;
                            foreach (RestaurantOrderLine l in lines) lQty += l.Qty;
                            if (chkLines != lines.Count || chkQty != lQty)
                                throw new System.InvalidOperationException("بيانات الطلبية تغيّرت أثناء التسوية.\r\nأعد تحميل الشاشة ثم حاول مجدداً.");
                        }
                    }

                    // The split posting context is set before the invoice is saved. It is set
                    // again after the save with the invoice id and ref as they stand then.
                    InvoicePaymentSplitPostingContext.SafeSetForInvoice(inv.InvoiceID, inv.InvoiceRef, splits, RalveDor.AppForms.Settings.AccountCodes.RevenueStandardSales);

                    PosShiftService.EnsureShiftOpenForPosting(shiftId, tx);
                    // A false return from the save stops the transaction callback with an
                    // exception. Nothing after this point runs for a failed save.
                    if (!inv.SaveInvoiceInTransaction(tx, false))
                        throw new System.InvalidOperationException("فشل إنشاء الفاتورة.");

                    // Runs after the save because it writes tblInvoiceAdvanced rows keyed by
                    // inv.InvoiceID.
                    PersistAdvancedKindFieldsRobust(inv, order, shiftId, resolvedAccName, conn, tx);

                    // Stores the payment splits against the saved invoice under the standard sales
                    // revenue rule key, then refreshes the posting context with the same splits.
                    InvoiceMultiCashBoxRepository.SaveInvoicePaymentSplits(inv.InvoiceID, splits, RalveDor.AppForms.Settings.AccountCodes.RevenueStandardSales, tx);
                    InvoicePaymentSplitPostingContext.SetForInvoice(inv.InvoiceID, inv.InvoiceRef, splits);

                    // The WHERE clause only matches an order that is still unlinked and not at
                    // status 9. Zero affected rows means another process got there first, and the
                    // throw stops the transaction callback.
                    using (MySqlCommand linkSql = new MySqlCommand(
                        "UPDATE tbl_RestaurantOrder SET InvoiceID=@iid, StatusID=9, UpdatedAt=NOW() WHERE OrderID=@oid AND InvoiceID=0 AND StatusID<>9", conn, tx))
                    {
                        linkSql.Parameters.AddWithValue("@iid", inv.InvoiceID);
                        linkSql.Parameters.AddWithValue("@oid", orderId);
                        if (linkSql.ExecuteNonQuery() == 0)
                            throw new System.InvalidOperationException("الطلبية مرتبطة بالفاتورة مسبقاً. تم إلغاء العملية.");
                    }

                    // A dine-in session tied to the order is linked to the same invoice. Orders
                    // with SessionID 0 skip this update.
                    if (order.SessionID > 0)
                    {
                        using (MySqlCommand seSql = new MySqlCommand(
                            "UPDATE tbl_RestaurantDiningSession SET InvoiceID=@iid WHERE SessionID=@sid", conn, tx))
                        {
                            seSql.Parameters.AddWithValue("@iid", inv.InvoiceID);
                            seSql.Parameters.AddWithValue("@sid", order.SessionID);
                            seSql.ExecuteNonQuery();
                        }
                    }
                });
            }
            finally
            {
                // Both the current context and the per-invoice entry are cleared, so a later
                // settlement in the same process starts without these splits.
                InvoicePaymentSplitPostingContext.ClearCurrent();
                InvoicePaymentSplitPostingContext.ClearForInvoice(inv.InvoiceID, inv.InvoiceRef);
            }

            // Runs only after the transaction callback returns without throwing, using the account
            // ids the invoice collected while posting.
            ChartFamilyService.NotifyIfPostedOnHidden(inv.PostedAccountIds);

            // Runs outside the transaction, and any error it raises is swallowed inside the
            // helper, so a directory failure never changes the returned result.
            PersistCustomerDirectoryPhoneForSettlement(order);

            // ToList copies the invoice's warnings into a new list, and a null list becomes an
            // empty one.
            List<string> warnings = (inv.AdvancedWarnings ?? new List<string>()).ToList();

            return new RestaurantSettlementResult
            {
                InvoiceID = inv.InvoiceID,
                InvoiceCode = inv.InvoiceCode ?? string.Empty,
                Net = net,
                Warnings = warnings
            };
        }

        /// <summary>
        /// Settles one split part of an order into its own invoice. The payment arguments behave as
        /// in SettleOrder. When the last pending split is settled, the order itself is linked to
        /// that split's invoice and moved to status 9.
        /// </summary>
        public static RestaurantSettlementResult SettleSplit(long splitId, List<InvoicePaymentSplit> customSplits = null, string paymentMethodKind = "Cash", int paymentMethodId = 0)
        {
            RalveDor.Permission.PermissionRecord p = RalveDor.Permission.PermissionService.For(RalveDor.Permission.CommandPermissionCatalog.Sales_MultiInvoiceMode);
            if (p == null || !p.CanAdd)
                throw new System.InvalidOperationException("لا توجد صلاحية فاتورة المطعم." + System.Environment.NewLine + "تحتاج إلى صلاحية الإضافة.");

            MelroliaRestaurantTableService.EnsureSchema();

            // The split row is read without a lock for the early checks and amounts. Its status is
            // read again under FOR UPDATE inside the transaction.
            DataTable splitDt = new DataTable();
            Db().GetData(
                "SELECT SplitID, SplitIndex, OrderID, PayableAmount, ServiceChargeAmount, Status, InvoiceID " +
                "FROM tbl_RestaurantOrderSplit WHERE SplitID=@sid",
                new MySqlParameter[] { new MySqlParameter("@sid", splitId) },
                splitDt);
            if (splitDt.Rows.Count == 0)
                throw new System.InvalidOperationException("الجزء رقم " + splitId + " غير موجود.");

            DataRow splitRow = splitDt.Rows[0];
            // Convert.ToString turns a DBNull status into an empty string, and the settled test
            // ignores case.
            string splitStatus = System.Convert.ToString(splitRow["Status"]) ?? "";
            if (string.Equals(splitStatus, "settled", System.StringComparison.OrdinalIgnoreCase))
                throw new System.InvalidOperationException("الجزء رقم " + splitRow["SplitIndex"]?.ToString() + " مُسوَّى بالفعل.");

            long orderId = System.Convert.ToInt64(splitRow["OrderID"]);
            int splitIndex = System.Convert.ToInt32(splitRow["SplitIndex"]);
            // PayableAmount is the split's subtotal for its lines. ServiceChargeAmount becomes
            // invoice expenses further down, and tax is computed on top.
            decimal splitSubtotal = System.Convert.ToDecimal(splitRow["PayableAmount"]);
            decimal splitSvcCharge = System.Convert.ToDecimal(splitRow["ServiceChargeAmount"]);

            RestaurantOrderInfo order = MelroliaRestaurantOrderService.GetOrder(orderId);
            if (order.Status == RestaurantOrderStatus.Cancelled)
                throw new System.InvalidOperationException("الطلبية ملغاة ولا يمكن تسويتها.");

            System.DateTime now = System.DateTime.Now;
            int fiscalYearId = new FiscalYear().GetFiscalYearIdByDate(now);
            if (fiscalYearId <= 0)
                throw new System.InvalidOperationException("لا توجد سنة مالية مفتوحة لتاريخ اليوم.");

            int accRevenueId = new RalveDor.AppForms.Settings.PostingAccountSettingsService().ResolveAccount(RalveDor.AppForms.Settings.AccountCodes.SalesRevenue, 0);
            if (accRevenueId <= 0)
                throw new System.InvalidOperationException("لم يتم تحديد حساب المبيعات في إعدادات الترحيل.\r\nاختر بطاقة «المبيعات» في شجرة الحسابات.");

            int cashBoxId;
            try { cashBoxId = global::App.AppSettings2.Default.AccCashBoxID; }
            catch (System.Exception ex) { throw MelroliaErrorHandling.MarkUserFacing(new System.InvalidOperationException("معرف صندوق النقد غير موجود في الإعدادات.", ex)); }
            if (cashBoxId <= 0)
                throw new System.InvalidOperationException("صندوق النقد غير محدد في إعدادات البرنامج.");

            int storeId = GetDefaultCompanyId();
            if (storeId <= 0)
                throw new System.InvalidOperationException("لم يتم العثور على مستودع.");

            int userId;
            try { userId = global::App.AppSettings2.Default.CurrentUserID; }
            catch (System.Exception ex) { throw MelroliaErrorHandling.MarkUserFacing(new System.InvalidOperationException("معرف المستخدم الحالي غير موجود في الإعدادات.", ex)); }
            if (userId <= 0)
                throw new System.InvalidOperationException("المستخدم الحالي غير محدد.\r\nسجّل الدخول مجدداً أو اضبط المستخدم الحالي.");

            // The column aliases match the invoice detail column names. ORDER BY SplitLineID keeps
            // the lines in their stored order when line numbers are assigned.
            DataTable linesDt = new DataTable();
            Db().GetData(
                "SELECT sl.ItemID, sl.ItemUnitID AS xItemUnitID, sl.Qty, sl.UnitPrice AS xPrice, sl.LineTotal, sl.ItemName AS xItemNotes " +
                "FROM tbl_RestaurantOrderSplitLine sl " +
                "WHERE sl.SplitID=@sid ORDER BY sl.SplitLineID",
                new MySqlParameter[] { new MySqlParameter("@sid", splitId) },
                linesDt);

            RalveDor.Invoice inv = new RalveDor.Invoice();
            inv.Data_Get_NewInvoiceDetails();

            int lineNo = 0;
            decimal subtotal = 0m;
            // Stored split lines are copied as they are. When a split has no lines of its own, the
            // order's lines are scaled by the split's share of the order net instead.
            if (linesDt.Rows.Count > 0)
            {
                foreach (DataRow lr in linesDt.Rows)
                {
                    lineNo++;
                    decimal lt = System.Convert.ToDecimal(lr["LineTotal"]);
                    DataRow r = inv.Dt_Details.NewRow();
                    r["xItemUnitID"] = System.Convert.ToInt32(lr["xItemUnitID"]);
                    r["xStore"] = storeId;
                    r["xLineNo"] = lineNo;
                    r["xQty"] = System.Convert.ToDecimal(lr["Qty"]);
                    r["xPrice"] = System.Convert.ToDecimal(lr["xPrice"]);
                    r["xDiscount"] = 0m;
                    r["xTotal"] = lt;
                    r["xNetTotal"] = lt;
                    r["IsFree"] = false;
                    r["xItemNotes"] = System.Convert.ToString(lr["xItemNotes"]) ?? string.Empty;
                    inv.Dt_Details.Rows.Add(r);
                    subtotal += lt;
                }
            }
            else
            {
                List<RestaurantOrderLine> orderLines = MelroliaRestaurantOrderService.GetLines(orderId);
                // The ratio is the split subtotal over the order net, or 1 when the order net is
                // zero or less. Example: a split of 40 from an order net of 100 gives 0.4.
                decimal ratio = order.NetTotal > 0m ? (splitSubtotal / order.NetTotal) : 1m;
                foreach (RestaurantOrderLine line in orderLines)
                {
                    lineNo++;
                    // Priced lines take quantity LineTotal × ratio ÷ UnitPrice to 6 places;
                    // unpriced lines take Qty × ratio. Example: LineTotal 30, price 10, ratio 0.4
                    // gives 1.2 units and a total of 12.00. The floors 0.000001 and 0.0001 stop a
                    // quantity of zero.
                    decimal qty = line.UnitPrice > 0m
                        ? System.Math.Max(0.000001m, System.Math.Round(line.LineTotal * ratio / line.UnitPrice, 6, System.MidpointRounding.AwayFromZero))
                        : System.Math.Max(0.0001m, System.Math.Round(line.Qty * ratio, 6, System.MidpointRounding.AwayFromZero));
                    decimal lt = System.Math.Round(qty * line.UnitPrice, 2, System.MidpointRounding.AwayFromZero);
                    DataRow r = inv.Dt_Details.NewRow();
                    r["xItemUnitID"] = line.ItemUnitID;
                    r["xStore"] = storeId;
                    r["xLineNo"] = lineNo;
                    r["xQty"] = qty;
                    r["xPrice"] = line.UnitPrice;
                    r["xDiscount"] = 0m;
                    r["xTotal"] = lt;
                    r["xNetTotal"] = lt;
                    r["IsFree"] = false;
                    r["xItemNotes"] = line.ItemName ?? string.Empty;
                    inv.Dt_Details.Rows.Add(r);
                    subtotal += lt;
                }
                // Rounding can leave the scaled lines off the split amount, so the whole
                // difference goes onto the last line. Example: lines summing to 9.99 against a
                // split of 10.00 add 0.01 to the last line's totals, and subtotal becomes 10.00.
                if (inv.Dt_Details.Rows.Count > 0 && System.Math.Abs(subtotal - splitSubtotal) > 0m)
                {
                    decimal diff = splitSubtotal - subtotal;
                    DataRow last = inv.Dt_Details.Rows[inv.Dt_Details.Rows.Count - 1];
                    decimal adjusted = System.Convert.ToDecimal(last["xTotal"]) + diff;
                    last["xTotal"] = adjusted;
                    last["xNetTotal"] = adjusted;
                    subtotal += diff;
                    decimal lineUnitPrice = System.Convert.ToDecimal(last["xPrice"]);
                    if (lineUnitPrice > 0m)
                    {
                        // The last line's quantity is recomputed from its new total. Example: 3.34
                        // at a price of 3 gives 1.113333.
                        decimal adjustedQty = System.Math.Round(adjusted / lineUnitPrice, 6, System.MidpointRounding.AwayFromZero);
                        last["xQty"] = adjustedQty;
                        // If quantity × price rounded to 3 places misses the adjusted total by
                        // more than 0.001, the price is re-derived from total ÷ quantity to 4
                        // places. In the 3.34 example the product rounds to 3.340, so the price
                        // stays 3.
                        if (adjustedQty > 0m && System.Math.Abs(System.Math.Round(adjustedQty * lineUnitPrice, 3, System.MidpointRounding.AwayFromZero) - adjusted) > 0.001m)
                            last["xPrice"] = System.Math.Round(adjusted / adjustedQty, 4, System.MidpointRounding.AwayFromZero);
                    }
                    else
                    {
                        // With a zero price, quantity cannot be derived, so the line becomes 1
                        // unit priced at the adjusted total.
                        last["xQty"] = 1m;
                        last["xPrice"] = adjusted;
                    }
                }
            }

            InvoiceSaleMode saleMode = MapKindToSaleMode(order.Kind);
            string splitAccName = ResolveRestaurantAccountName(order, "جزء مطعم");
            string phone = NormalizePhoneForStorage(order.CustomerPhone);
            string delivAddr = NormalizeDatabaseVarcharForStorage((order.DeliveryAddress ?? string.Empty).Trim(), 150);

            inv.FiscalYearID = fiscalYearId;
            inv.InvoiceType = InvoiceTypePolicy.Sale;
            inv.InvoicePayType = 0;
            inv.InvoiceDate = now;
            inv.InvoiceCode = string.Empty;
            inv.UsePosNumberingScope = false;
            inv.SaleMode = (int)saleMode;
            inv.AccID = accRevenueId;
            inv.CashBoxID = cashBoxId;
            inv.StoreID = storeId;
            inv.UserID = userId;
            inv.AccName = splitAccName;
            inv.Phone = phone;
            inv.Address = delivAddr;
            // Dine-in orders with a table name are labelled by table; all others by KindTitle,
            // plus the customer name when there is one. The note then prefixes the split index and
            // order id.
            string refLabel = order.Kind == RestaurantOrderKind.DineIn && order.TableName.Length > 0
                ? "طاولة " + order.TableName
                : order.KindTitle + (order.CustomerName.Length > 0 ? " — " + order.CustomerName : string.Empty);
            inv.Notes = "تسوية جزء رقم " + splitIndex + " من طلبية مطعم رقم " + order.OrderID + " — " + refLabel + ".";

            // The split's own service charge is carried as expenses with bearer 1. With no charge,
            // the bearer goes through NormalizeBearer.
            if (splitSvcCharge > 0m)
            {
                inv.Expenses = splitSvcCharge;
                inv.ExpensesBearerId = 1;
            }
            else
            {
                inv.ExpensesBearerId = InvoiceNetCalculator.NormalizeBearer(inv.ExpensesBearerId);
            }

            // A split invoice carries no discount, so VAT and net are computed on the full split
            // subtotal.
            decimal splitDiscount = 0m;
            inv.TotalDiscount = splitDiscount;

            InvoiceVatService vatSvc = new InvoiceVatService();
            InvoiceVatService.VatComputation vat = vatSvc.ComputeExpected(
                inv.Dt_Details, inv.InvoiceType, inv.TotalDiscount, true, inv.InvoiceDate, false);

            inv.TaxAmount = vat.ExpectedTax;

            // Example: subtotal 40, service charge 2 with bearer 1, and tax 6.30 give a net of
            // 48.30.
            decimal net = subtotal + (inv.ExpensesBearerId == 1 ? inv.Expenses : 0m) + inv.TaxAmount;

            inv.TotalAmount = subtotal;
            inv.PaidAmount = net;
            inv.Rimining = 0m;

            long shiftId = PosShiftService.GetOrOpenCurrentShift(userId, cashBoxId, 0m);
            if (shiftId <= 0)
                throw new System.InvalidOperationException("فشل فتح شيفت الصندوق. تحقق من اتصال قاعدة البيانات.");

            List<InvoicePaymentSplit> splits;
            if (customSplits != null && customSplits.Count > 0)
            {
                decimal splitSum = customSplits.Sum(s => s.Amount);
                // Uses the same 0.005 tolerance as SettleOrder. The message does not include the
                // two amounts.
                if (System.Math.Abs(splitSum - net) > 0.005m)
                    throw new System.InvalidOperationException(
                        "مجموع أجزاء الدفع لا يساوي صافي الجزء.");
                splits = customSplits;
                foreach (InvoicePaymentSplit s in splits)
                {
                    s.ShiftID = shiftId;
                    if (string.Equals(s.MethodKind, InvoicePaymentSplit.MethodKindAccount, System.StringComparison.OrdinalIgnoreCase))
                    {
                        s.IsCashDrawer = false;
                        s.CashBoxID = 0;
                        if (s.SettlementAccountID <= 0)
                            s.SettlementAccountID = new RalveDor.AppForms.Settings.PostingAccountSettingsService().ResolveRequiredAccount(
                                RalveDor.AppForms.Settings.AccountCodes.BankDefault,
                                "البنك الافتراضي",
                                1726,
                                "حساب البنك الافتراضي",
                                true);
                    }
                }
            }
            else if (string.Equals(paymentMethodKind, InvoicePaymentSplit.MethodKindAccount, System.StringComparison.OrdinalIgnoreCase))
            {
                int defBankId = new RalveDor.AppForms.Settings.PostingAccountSettingsService().ResolveRequiredAccount(
                    RalveDor.AppForms.Settings.AccountCodes.BankDefault,
                    "البنك الافتراضي",
                    1726,
                    "حساب البنك الافتراضي",
                    true);
                splits = new List<InvoicePaymentSplit>
                {
                    new InvoicePaymentSplit
                    {
                        PaymentMethodID = paymentMethodId,
                        CashBoxID = 0,
                        SettlementAccountID = defBankId,
                        Amount = net,
                        PayMethod = "بنك / منصة",
                        MethodKind = InvoicePaymentSplit.MethodKindAccount,
                        IsCashDrawer = false,
                        SettlementStatus = "posted",
                        ShiftID = shiftId
                    }
                };
            }
            else
            {
                splits = new List<InvoicePaymentSplit>
                {
                    new InvoicePaymentSplit
                    {
                        PaymentMethodID = paymentMethodId,
                        CashBoxID = cashBoxId,
                        SettlementAccountID = cashBoxId,
                        Amount = net,
                        PayMethod = "نقد",
                        MethodKind = InvoicePaymentSplit.MethodKindCashBox,
                        IsCashDrawer = true,
                        SettlementStatus = "posted",
                        ShiftID = shiftId
                    }
                };
            }

            try
            {
                inv.xClsDb.InTransaction((conn, tx) =>
                {
                    // Locks the split row and re-reads its order id and status. Another settlement
                    // or a cancellation made since the early read stops this one.
                    long splitOrderId = 0;
                    using (MySqlCommand chkSplit = new MySqlCommand(
                        "SELECT OrderID, Status FROM tbl_RestaurantOrderSplit WHERE SplitID=@sid FOR UPDATE", conn, tx))
                    {
                        chkSplit.Parameters.AddWithValue("@sid", splitId);
                        using (MySqlDataReader sdr = chkSplit.ExecuteReader())
                        {
                            if (!sdr.Read())
                                throw new System.InvalidOperationException("الجزء غير موجود.");
                            splitOrderId = System.Convert.ToInt64(sdr["OrderID"]);
                            string st = System.Convert.ToString(sdr["Status"]);
                            if (string.Equals(st, "settled", System.StringComparison.OrdinalIgnoreCase))
                                throw new System.InvalidOperationException("الجزء مُسوَّى بالفعل. أعد تحميل الشاشة.");
                            if (string.Equals(st, "cancelled", System.StringComparison.OrdinalIgnoreCase))
                                throw new System.InvalidOperationException("الجزء ملغى. أعد تحميل الشاشة.");
                        }
                    }

                    // Locks the order row too. An order at status 9, or one tied to a dining
                    // session, is refused before the invoice is saved.
                    if (splitOrderId > 0)
                    {
                        using (MySqlCommand chkOrd = new MySqlCommand(
                            "SELECT StatusID, SessionID FROM tbl_RestaurantOrder WHERE OrderID=@oid FOR UPDATE", conn, tx))
                        {
                            chkOrd.Parameters.AddWithValue("@oid", splitOrderId);
                            using (MySqlDataReader dr = chkOrd.ExecuteReader())
                            {
                                if (!dr.Read())
                                    throw new System.InvalidOperationException("الطلبية غير موجودة.");
                                int status = dr.IsDBNull(0) ? 0 : System.Convert.ToInt32(dr.GetValue(0));
                                long sessionId = System.Convert.ToInt64(dr.GetValue(1));
                                if (status == 9)
                                    throw new System.InvalidOperationException("لا يمكن تسوية جزء من طلبية مُلغاة.");
                                if (sessionId > 0)
                                    throw new System.InvalidOperationException("الطلبية مرتبطة بجلسة طاولة. لا يمكن تسوية جزء منها هنا.");
                            }
                        }
                    }

                    InvoicePaymentSplitPostingContext.SafeSetForInvoice(inv.InvoiceID, inv.InvoiceRef, splits, RalveDor.AppForms.Settings.AccountCodes.RevenueStandardSales);

                    PosShiftService.EnsureShiftOpenForPosting(shiftId, tx);
                    if (!inv.SaveInvoiceInTransaction(tx, false))
                        throw new System.InvalidOperationException("فشل إنشاء الفاتورة.");

                    PersistAdvancedKindFieldsRobust(inv, order, shiftId, splitAccName, conn, tx);

                    InvoiceMultiCashBoxRepository.SaveInvoicePaymentSplits(inv.InvoiceID, splits, RalveDor.AppForms.Settings.AccountCodes.RevenueStandardSales, tx);
                    InvoicePaymentSplitPostingContext.SetForInvoice(inv.InvoiceID, inv.InvoiceRef, splits);

                    // Marks the split settled with the user, the paymentMethodKind argument as
                    // passed, the net as amount received and the tax. The InvoiceID=0 condition
                    // keeps an already linked split from being overwritten.
                    using (MySqlCommand linkSql = new MySqlCommand(
                        "UPDATE tbl_RestaurantOrderSplit SET InvoiceID=@iid, Status='settled', SettledByUserID=@user, " +
                        "PaymentMethodKind=@pmk, AmountReceived=@recv, TaxAmount=@tax, SettledAt=NOW() " +
                        "WHERE SplitID=@sid AND InvoiceID=0", conn, tx))
                    {
                        linkSql.Parameters.AddWithValue("@iid", inv.InvoiceID);
                        linkSql.Parameters.AddWithValue("@user", userId);
                        linkSql.Parameters.AddWithValue("@pmk", paymentMethodKind);
                        linkSql.Parameters.AddWithValue("@recv", net);
                        linkSql.Parameters.AddWithValue("@tax", inv.TaxAmount);
                        linkSql.Parameters.AddWithValue("@sid", splitId);
                        linkSql.ExecuteNonQuery();
                    }

                    // Counts splits still pending for the order. When this one was the last, the
                    // order is linked to this split's invoice and set to status 9, but only if it
                    // is still unlinked and not already at status 9.
                    using (MySqlCommand cntSql = new MySqlCommand(
                        "SELECT COUNT(*) FROM tbl_RestaurantOrderSplit WHERE OrderID=@oid AND Status='pending'", conn, tx))
                    {
                        cntSql.Parameters.AddWithValue("@oid", orderId);
                        int pendingCount = System.Convert.ToInt32(cntSql.ExecuteScalar());
                        if (pendingCount == 0)
                        {
                            using (MySqlCommand updSql = new MySqlCommand(
                                "UPDATE tbl_RestaurantOrder SET InvoiceID=@iid, StatusID=9, UpdatedAt=NOW() " +
                                "WHERE OrderID=@oid AND InvoiceID=0 AND StatusID<>9", conn, tx))
                            {
                                updSql.Parameters.AddWithValue("@iid", inv.InvoiceID);
                                updSql.Parameters.AddWithValue("@oid", orderId);
                                updSql.ExecuteNonQuery();
                            }
                            if (order.SessionID > 0)
                            {
                                using (MySqlCommand seSql = new MySqlCommand(
                                    "UPDATE tbl_RestaurantDiningSession SET InvoiceID=@iid WHERE SessionID=@sid", conn, tx))
                                {
                                    seSql.Parameters.AddWithValue("@iid", inv.InvoiceID);
                                    seSql.Parameters.AddWithValue("@sid", order.SessionID);
                                    seSql.ExecuteNonQuery();
                                }
                            }
                        }
                    }
                });
            }
            finally
            {
                InvoicePaymentSplitPostingContext.ClearCurrent();
                InvoicePaymentSplitPostingContext.ClearForInvoice(inv.InvoiceID, inv.InvoiceRef);
            }

            ChartFamilyService.NotifyIfPostedOnHidden(inv.PostedAccountIds);

            PersistCustomerDirectoryPhoneForSettlement(order);

            List<string> warnings = (inv.AdvancedWarnings ?? new List<string>()).ToList();

            return new RestaurantSettlementResult
            {
                InvoiceID = inv.InvoiceID,
                InvoiceCode = inv.InvoiceCode ?? string.Empty,
                Net = net,
                Warnings = warnings
            };
        }

        /// <summary>
        /// Builds, but does not throw, the VAT error for SettleOrder. The message shows the order
        /// id, the subtotal, the default rate and the given detail text, and the caller throws it.
        /// </summary>
        private static System.InvalidOperationException VatFail(RestaurantOrderInfo order, decimal subtotal, InvoiceVatService.VatComputation vat, string detail)
        {
            return new System.InvalidOperationException(
                "طلبية المطعم " + order.OrderID +
                ": إجمالي الفاتورة (" + subtotal.ToString("0.###") + ")." +
                " النتيجة: صافي الفاتورة " + vat.DefaultRate.ToString("0.##") + "%" + System.Environment.NewLine +
                detail + " لن يتم الترحيل." + System.Environment.NewLine +
                "تحقق من إعدادات الضريبة في شريط الشاشة ومن الأنواع الضريبية للأصناف ثم أعد التسوية.");
        }

        /// <summary>
        /// Takeaway maps to TakeAway, and both delivery kinds map to Delivery. DineIn and any other
        /// kind fall to Hall.
        /// </summary>
        private static InvoiceSaleMode MapKindToSaleMode(RestaurantOrderKind kind)
        {
            switch (kind)
            {
                case RestaurantOrderKind.Takeaway: return InvoiceSaleMode.TakeAway;
                case RestaurantOrderKind.Delivery: return InvoiceSaleMode.Delivery;
                case RestaurantOrderKind.AppDelivery: return InvoiceSaleMode.Delivery;
                default:                           return InvoiceSaleMode.Hall;
            }
        }

        /// <summary>
        /// A null order or a blank name falls back to fallbackLabel. Both paths are cut to 75
        /// characters.
        /// </summary>
        private static string ResolveRestaurantAccountName(RestaurantOrderInfo order, string fallbackLabel)
        {
            string customerName = order != null ? (order.CustomerName ?? string.Empty).Trim() : string.Empty;
            if (customerName.Length > 0)
                return NormalizeDatabaseVarcharForStorage(customerName, 75);
            return NormalizeDatabaseVarcharForStorage(fallbackLabel ?? string.Empty, 75);
        }

        /// <summary>
        /// Phones of 20 characters or fewer are kept as trimmed. Longer ones go through the
        /// directory's NormalizePhone and are cut to 20, or the trimmed text is cut to 20 if
        /// normalizing yields nothing.
        /// </summary>
        private static string NormalizePhoneForStorage(string phone)
        {
            string trimmed = (phone ?? string.Empty).Trim();
            if (trimmed.Length == 0)
                return string.Empty;

            if (trimmed.Length <= 20)
                return trimmed;

            string normalized = RalveDor.AppClasses.Invoice.CustomerPhoneDirectoryService.NormalizePhone(trimmed);
            if (normalized.Length > 0)
                return NormalizeDatabaseVarcharForStorage(normalized, 20);

            return NormalizeDatabaseVarcharForStorage(trimmed, 20);
        }

        /// <summary>
        /// Prefers the trimmed table name cut to 50 characters. It falls back to the numeric
        /// TableID as invariant text, and otherwise returns empty.
        /// </summary>
        private static string ResolveTableNumber(RestaurantOrderInfo order)
        {
            if (order == null)
                return string.Empty;

            if (!string.IsNullOrWhiteSpace(order.TableName))
                return NormalizeDatabaseVarcharForStorage(order.TableName.Trim(), 50);

            if (order.TableID > 0)
                return order.TableID.ToString(System.Globalization.CultureInfo.InvariantCulture);

            return string.Empty;
        }

        /// <summary>
        /// Null or empty input becomes an empty string, and anything longer than maxLength keeps
        /// only its first maxLength characters.
        /// </summary>
        private static string NormalizeDatabaseVarcharForStorage(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            if (value.Length <= maxLength)
                return value;

            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// Writes the restaurant fields of tblInvoiceAdvanced for a saved invoice inside the
        /// caller's transaction. SaveHeaderExtras writes the extras first. The UPDATE then sets
        /// shift, sale mode, table name, customer, phone, address and notes, storing NULL for blank
        /// text.
        /// </summary>
        private static void PersistAdvancedKindFieldsRobust(
            RalveDor.Invoice inv,
            RestaurantOrderInfo order,
            long shiftId,
            string resolvedAccName,
            MySqlConnection conn,
            MySqlTransaction tx)
        {
            InvoiceSaleMode saleMode = MapKindToSaleMode(order != null ? order.Kind : RestaurantOrderKind.DineIn);

            System.Nullable<System.DateTime> invDateNullable = inv.InvoiceDate;
            // The business day is the invoice date with its time dropped, or today when the date
            // is null.
            System.DateTime businessDay = (invDateNullable.HasValue ? invDateNullable.GetValueOrDefault() : System.DateTime.Now).Date;

            int? dailyOrderNo = null;
            // The order id becomes the daily order number only when it fits in an int and no other
            // invoice on the same business day already uses it. Otherwise the number stays null.
            if (order != null && order.OrderID > 0 && order.OrderID <= int.MaxValue)
            {
                int orderIdInt = (int)order.OrderID;
                using (MySqlCommand existsSql = new MySqlCommand(
                    "SELECT COUNT(*) FROM tblInvoiceAdvanced WHERE BusinessDay=@bd AND InvoiceID<>@iid AND DailyOrderNo=@don",
                    conn, tx))
                {
                    existsSql.Parameters.AddWithValue("@bd", businessDay);
                    existsSql.Parameters.AddWithValue("@iid", inv.InvoiceID);
                    existsSql.Parameters.AddWithValue("@don", orderIdInt);
                    if (System.Convert.ToInt32(existsSql.ExecuteScalar() ?? 0) <= 0)
                        dailyOrderNo = orderIdInt;
                }
            }

            // Keeps only the digits of the table text and parses them. Example: T12 gives 12. A
            // name with no digits fails to parse, leaving 0, so TableID is used instead.
            string tableNoText = ResolveTableNumber(order);
            int tableNo = 0;
            if (!string.IsNullOrEmpty(tableNoText))
            {
                int.TryParse(new string(System.Linq.Enumerable.ToArray(
                    System.Linq.Enumerable.Where(tableNoText, System.Char.IsDigit))),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out tableNo);
            }

            if (tableNo <= 0 && order != null && order.TableID > 0)
                tableNo = order.TableID;

            string phone = NormalizePhoneForStorage(order != null ? order.CustomerPhone : null);
            string address = NormalizeDatabaseVarcharForStorage((order != null ? (order.DeliveryAddress ?? string.Empty).Trim() : string.Empty), 150);
            string notesTrim = NormalizeDatabaseVarcharForStorage((order != null ? (order.Notes ?? string.Empty).Trim() : string.Empty), 500);

            // The table number is kept only for Hall sales; takeaway and delivery store 0.
            InvoiceOrderContextData extras = new InvoiceOrderContextData
            {
                SaleMode = saleMode,
                BusinessDay = businessDay,
                DailyOrderNo = dailyOrderNo,
                TableNo = saleMode == InvoiceSaleMode.Hall ? tableNo : 0,
                CustomerName = resolvedAccName ?? string.Empty,
                Phone = phone,
                Address = address,
                OrderNotes = notesTrim
            };

            InvoiceAdvancedPersistenceService advSvc = new InvoiceAdvancedPersistenceService();
            // The header extras are saved first, and the UPDATE below then overwrites these
            // columns for the same invoice id, including the shift id that the extras object does
            // not carry.
            advSvc.SaveHeaderExtras(inv.InvoiceID, inv.InvoiceDate, extras, tx);

            using (MySqlCommand sqlAdv = new MySqlCommand(
                "UPDATE tblInvoiceAdvanced SET " +
                "ShiftID = @shift, " +
                "SaleMode = @mode, " +
                "TableName = @tblName, " +
                "CustomerName = @cust, " +
                "Phone = @phone, " +
                "Address = @addr, " +
                "OrderNotes = @notes " +
                "WHERE InvoiceID = @iid",
                conn, tx))
            {
                sqlAdv.Parameters.AddWithValue("@shift", shiftId);
                sqlAdv.Parameters.AddWithValue("@mode", (int)saleMode);
                // Blank text is stored as NULL rather than as an empty string, and that applies to
                // every text column in this UPDATE.
                sqlAdv.Parameters.AddWithValue("@tblName", string.IsNullOrWhiteSpace(tableNoText) ? (object)System.DBNull.Value : tableNoText);
                sqlAdv.Parameters.AddWithValue("@cust", string.IsNullOrWhiteSpace(resolvedAccName) ? (object)System.DBNull.Value : resolvedAccName);
                sqlAdv.Parameters.AddWithValue("@phone", string.IsNullOrWhiteSpace(phone) ? (object)System.DBNull.Value : phone);
                sqlAdv.Parameters.AddWithValue("@addr", string.IsNullOrWhiteSpace(address) ? (object)System.DBNull.Value : address);
                sqlAdv.Parameters.AddWithValue("@notes", string.IsNullOrWhiteSpace(notesTrim) ? (object)System.DBNull.Value : notesTrim);
                sqlAdv.Parameters.AddWithValue("@iid", inv.InvoiceID);
                sqlAdv.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Records the order's phone, name, address and notes in the customer phone directory.
        /// Orders without a phone are skipped. Any exception is caught and ignored so the
        /// settlement result is still returned.
        /// </summary>
        private static void PersistCustomerDirectoryPhoneForSettlement(RestaurantOrderInfo order)
        {
            if (order == null || string.IsNullOrWhiteSpace(order.CustomerPhone))
                return;

            try
            {
                string nameTrim = (order.CustomerName ?? string.Empty).Trim();
                RalveDor.AppClasses.Invoice.CustomerPhoneDirectoryService.RecordContactFromInvoice(
                    order.CustomerPhone,
                    nameTrim,
                    order.DeliveryAddress,
                    order.Notes);
            }
            catch
            {
            }
        }

        private static string BuildRestaurantInvoiceNotes(RestaurantOrderInfo order)
        {
            // Dine-in orders with a table name are labelled by table; all others by KindTitle,
            // plus the customer name when there is one. The note ends with the order id and that
            // label.
            string refLabel = order.Kind == RestaurantOrderKind.DineIn && order.TableName.Length > 0
                ? "طاولة " + order.TableName
                : order.KindTitle + (order.CustomerName.Length > 0 ? " — " + order.CustomerName : string.Empty);

            return "طلبية مطعم رقم " + order.OrderID + " — " + refLabel + ".";
        }

        /// <summary>
        /// Returns the lowest tbl_CompanyInfo id when that query yields a value. Otherwise it
        /// checks the company count, then tries the lowest tbl_Branchs id, and returns 0 when
        /// neither query finds a row.
        /// </summary>
        private static int GetDefaultCompanyId()
        {
            DatabaseAccess db = new DatabaseAccess();
            object obj = db.ExecuteScalar(
                "SELECT ID FROM tbl_CompanyInfo ORDER BY ID LIMIT 1", null);
            if (obj != null && obj != System.DBNull.Value)
                return System.Convert.ToInt32(obj);

            object cnt = db.ExecuteScalar(
                "SELECT COUNT(*) FROM tbl_CompanyInfo", null);
            long n = cnt == null || cnt == System.DBNull.Value ? 0 : System.Convert.ToInt64(cnt);
            // More than one company row at this point throws a user-facing error instead of
            // returning an id.
            if (n > 1)
                throw MelroliaErrorHandling.MarkUserFacing(new System.InvalidOperationException(
                    "يوجد أكثر من شركة في النظام (" + n + ") وتم اختيار الشركة ذات المعرف الأقل." +
                    System.Environment.NewLine +
                    "هذا قد يؤثر على نماذج الفواتير. راجع إدارة الشركات."));

            // Falls back to the lowest branch id. A result of 0 makes both settle methods stop
            // with the warehouse-not-found error.
            object branchObj = db.ExecuteScalar(
                "SELECT ID FROM tbl_Branchs ORDER BY ID LIMIT 1", null);
            if (branchObj != null && branchObj != System.DBNull.Value)
                return System.Convert.ToInt32(branchObj);
            return 0;
        }
    }
}

namespace RalveDor.AppForms.Settings
{
    /// <summary>Posting rules the restaurant settlement resolves: sales revenue is the invoice rule; the others were not shipped and each is its own name.</summary>
    public static class AccountCodes
    {
        /// <summary>
        /// Must stay a compile-time constant, so it aliases the invoice sales revenue rule key
        /// directly. Both settle methods resolve their revenue account through it.
        /// </summary>
        public const string SalesRevenue = PostingRuleKeys.InvoiceSalesRevenue;
        /// <summary>
        /// Key passed with the payment splits to both the posting context and the split repository.
        /// </summary>
        public const string RevenueStandardSales = "RevenueStandardSales";
        /// <summary>
        /// Key used to resolve the default bank account for account-kind payments.
        /// </summary>
        public const string BankDefault = "BankDefault";
    }
}
