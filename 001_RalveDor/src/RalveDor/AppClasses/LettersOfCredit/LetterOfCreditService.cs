/*
 * Carries a letter of credit from draft to received stock. It saves a draft row with its item
 * lines, then posts balanced journal entries at issue, for each added expense, at shipping and at
 * receipt, and when goods are received it writes inventory movements and cost layers. Each posting
 * step reloads the header, refuses the wrong status, runs its writes on one shared connection and
 * transaction, and ends by rewriting the status column and meta_json. Items, expenses and entry
 * ids travel in meta_json, and every change re-runs LetterOfCreditEngine.AllocateLandedCosts so
 * item landed costs follow the expense total. Any exception inside the work becomes a failed
 * OperationResult carrying the exception message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using Newtonsoft.Json.Linq;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppClasses.LettersOfCredit
{
    /// <summary>
    /// خدمة الأعتمادات المستندية.
    /// جدول الأعتمادات المعزولة فقط ولا تكتب في sub_accounts
    /// ولا في الجداول المحاسبية الأصلية قبل التفعيل.
    /// </summary>
    public sealed class LetterOfCreditService
    {
        /// <summary>
        /// Database access used for the transactional work (InTransaction) and for the plain reads
        /// in GetLettersOfCredit and GetLetterOfCreditById; it is set once in the constructor and
        /// cannot be null afterwards.
        /// </summary>
        private readonly DatabaseAccess _db;

        /// <summary>
        /// Values stored in the integer status column. The flow here moves Draft to Issued in
        /// IssueLetterOfCredit, Issued to Shipped in ShipLetterOfCredit, and Issued or Shipped to
        /// Received in ReceiveLetterOfCredit; Cancelled is only tested, where it blocks
        /// AddLandedExpense.
        /// </summary>
        public const int StatusDraft = 0;
        public const int StatusIssued = 1;
        public const int StatusShipped = 2;
        public const int StatusReceived = 3;
        public const int StatusCancelled = 4;

        public LetterOfCreditService(DatabaseAccess db)
        {
            // A null DatabaseAccess is rejected at construction, so no later method has to check
            // _db before using it.
            _db = db ?? throw new ArgumentNullException(nameof(db));
        }

        /// <summary>
        /// Inserts a new draft when header.LcId is zero or less, otherwise updates the row with
        /// that id; in both cases the item lines are deleted and written again. The header object
        /// is changed in place: Items and the totals are replaced by the allocation result and, for
        /// a new row, LcId and LcCode are filled in. No journal entry is posted by this method.
        /// </summary>
        public OperationResult SaveLetterOfCredit(
            LetterOfCreditHeader header,
            int currentUserId)
        {
            // Success starts false, so each early return below reports failure with only a message
            // set.
            OperationResult res = new OperationResult();

            if (header == null)
            {
                // Checked first because every later line dereferences header.
                res.Message = "بيانات الأعتماد المستندي غير مكتملة.";
                return res;
            }

            // The supplier is the one required field; the supplier account id also becomes the
            // credit side at shipping or receipt when meta_json holds no bank account id.
            if (header.SupplierAccountId <= 0)
            {
                res.Message =
                    "يرجى اختيار المورد قبل حفظ الأعتماد المستندي.";
                return res;
            }

            try
            {
                List<LetterOfCreditEngine.LetterOfCreditItem> items =
                    header.Items;

                // A null Expenses list counts as zero. Example: expenses of 3,000 and 1,500 give
                // 4,500 to spread over the items.
                decimal initialExpenses =
                    header.Expenses == null
                        ? 0m
                        : header.Expenses.Sum(x => x.Amount);

                // Allocation runs before the transaction so the stored totals, the item landed
                // costs and meta_json all come from one result; TotalLandedCost is then
                // TotalFobAmount plus TotalExpenses.
                LetterOfCreditEngine.LandedCostAllocationResult allocation =
                    LetterOfCreditEngine.AllocateLandedCosts(
                        items,
                        initialExpenses,
                        header.AllocationMethod);

                header.Items = allocation.Items;
                header.TotalFobAmount = allocation.TotalFobAmount;
                header.TotalExpenses = allocation.TotalExpenses;

                // Copied into locals because the lambda below assigns them; the insert branch
                // replaces both with the new id and generated code, and the item loop after it
                // reads the updated lcId.
                int lcId = header.LcId;
                string genCode = header.LcCode;

                // meta_json holds neither the id nor the code, so building it before a new row
                // gets its id loses nothing.
                JObject jo = BuildMetaJson(header);

                // Every command inside is created with the conn and tran handed in here, so code
                // generation, the header write and the item lines share one transaction.
                _db.InTransaction((conn, tran) =>
                {
                    // Only new drafts get a generated code; the update branch leaves lc_code as
                    // stored.
                    if (lcId <= 0)
                    {
                        int year = header.IssueDate.Year;
                        int month = header.IssueDate.Month;

                        // Placeholder only; the query block below always overwrites it with the
                        // real sequence number.
                        genCode =
                            $"LC-{year:D4}-{month:D2}-000";

                        // Finds the highest three-digit suffix already used in the issue month,
                        // read from the last three characters of lc_code. Example: if the month's
                        // highest code ends in 007, the new code ends in 008. The sequence
                        // restarts each month because the LIKE pattern contains both year and
                        // month.
                        using (MySqlCommand cmd =
                            new MySqlCommand(
                                @"SELECT MAX(CAST(RIGHT(lc_code, 3) AS UNSIGNED))
                                  FROM letters_of_credit
                                  WHERE lc_code LIKE @pattern",
                                conn,
                                tran))
                        {
                            cmd.Parameters.Add(
                                new MySqlParameter(
                                    "@pattern",
                                    MySqlDbType.VarChar)
                                {
                                    Value =
                                        $"LC-{year:D4}-{month:D2}-%"
                                });

                            object r = cmd.ExecuteScalar();

                            int next = 1;

                            // MAX over no matching rows yields NULL, seen here as DBNull, which
                            // keeps next at 1 so the first code of a month ends in 001.
                            if (r != null &&
                                r != DBNull.Value)
                            {
                                next =
                                    Convert.ToInt32(r) + 1;
                            }

                            genCode =
                                $"LC-{year:D4}-{month:D2}-{next:D3}";
                        }

                        // The letter type picks which posting rule key is written into
                        // product_code: the capital-assets key or the goods key.
                        string mapping =
                            header.LcType ==
                            LetterOfCreditEngine.LetterOfCreditType.CapitalAssets
                                ? PostingTypes.CapitalLetterOfCredit
                                : PostingTypes.LetterOfCredit;

                        // The column list and the VALUES list are in the same order, and each
                        // parameter is bound by name, so the order of the Add calls below does not
                        // matter.
                        using (MySqlCommand cmd =
                            new MySqlCommand(
                                @"INSERT INTO letters_of_credit
                                    (
                                        lc_code,
                                        title,
                                        product_code,
                                        supplier_account_id,
                                        cost_center_id,
                                        issue_date,
                                        acceptance_date,
                                        expiry_date,
                                        currency_id,
                                        exchange_rate,
                                        total_fob_amount,
                                        total_landed_cost,
                                        total_landed_cost_egp,
                                        status,
                                        notes,
                                        meta_json,
                                        created_by
                                    )
                                  VALUES
                                    (
                                        @code,
                                        @title,
                                        @prod,
                                        @supp,
                                        @cc,
                                        @issue,
                                        @acc,
                                        @expiry,
                                        @cur,
                                        @rate,
                                        @fob,
                                        @cost,
                                        @costEgp,
                                        @status,
                                        @notes,
                                        @meta,
                                        @uid
                                    );
                                  SELECT LAST_INSERT_ID();",
                                conn,
                                tran))
                        {
                            cmd.Parameters.Add(
                                new MySqlParameter("@code",
                                MySqlDbType.VarChar) { Value = genCode });

                            // A blank or whitespace title becomes a generated label made from the
                            // new code; any other title is trimmed.
                            cmd.Parameters.Add(
                                new MySqlParameter("@title",
                                MySqlDbType.VarChar)
                                {
                                    Value =
                                        string.IsNullOrWhiteSpace(
                                            header.Title)
                                            ? "اعتماد مستندي #" +
                                                genCode
                                            : header.Title.Trim()
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@prod",
                                MySqlDbType.VarChar)
                                {
                                    Value = mapping
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@supp",
                                MySqlDbType.Int32)
                                {
                                    Value =
                                        header.SupplierAccountId
                                });

                            // A cost center of zero or less is stored as NULL rather than 0.
                            cmd.Parameters.Add(
                                new MySqlParameter("@cc",
                                MySqlDbType.Int32)
                                {
                                    Value =
                                        header.CostCenterId > 0
                                            ? (object)
                                                header.CostCenterId
                                            : DBNull.Value
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@issue",
                                MySqlDbType.Date)
                                {
                                    Value =
                                        header.IssueDate.Date
                                });

                            // acceptance_date is filled from IssueDate, both here and in the
                            // update branch.
                            cmd.Parameters.Add(
                                new MySqlParameter("@acc",
                                MySqlDbType.Date)
                                {
                                    Value =
                                        header.IssueDate.Date
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@expiry",
                                MySqlDbType.Date)
                                {
                                    Value =
                                        header.ExpiryDate.Date
                                });

                            // Currency id and exchange rate fall back to 1 when not positive, so a
                            // new row never gets a zero or negative rate.
                            cmd.Parameters.Add(
                                new MySqlParameter("@cur",
                                MySqlDbType.Int32)
                                {
                                    Value =
                                        header.CurrencyId > 0
                                            ? (object)header.CurrencyId
                                            : 1
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@rate",
                                MySqlDbType.Decimal)
                                {
                                    Value =
                                        header.ExchangeRate > 0
                                            ? (object)header.ExchangeRate
                                            : 1m
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@fob",
                                MySqlDbType.Decimal)
                                {
                                    Value =
                                        header.TotalFobAmount
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@cost",
                                MySqlDbType.Decimal)
                                {
                                    Value =
                                        header.TotalLandedCost
                                });

                            // The _egp total is TotalLandedCost times the rate, with 1 used when
                            // the rate is not positive. Example: 10,000 at rate 30 stores 300,000;
                            // at rate 0 it stores 10,000.
                            cmd.Parameters.Add(
                                new MySqlParameter("@costEgp",
                                MySqlDbType.Decimal)
                                {
                                    Value =
                                        header.TotalLandedCost *
                                        (header.ExchangeRate > 0
                                            ? header.ExchangeRate
                                            : 1m)
                                });

                            // Written as compact JSON text; MapLetterOfCreditHeader parses it back
                            // whenever the row is loaded.
                            cmd.Parameters.Add(
                                new MySqlParameter("@meta",
                                MySqlDbType.LongText)
                                {
                                    Value =
                                        jo.ToString(
                                            Newtonsoft.Json.Formatting.None)
                                });

                            // Status is taken from the header as given; a new header's int default
                            // is 0, which equals StatusDraft.
                            cmd.Parameters.Add(
                                new MySqlParameter("@status",
                                MySqlDbType.Int32)
                                {
                                    Value =
                                        header.Status
                                });

                            // Null notes become SQL NULL, while an empty string is stored as empty
                            // text.
                            cmd.Parameters.Add(
                                new MySqlParameter("@notes",
                                MySqlDbType.VarChar)
                                {
                                    Value =
                                        (object)header.Notes ??
                                        DBNull.Value
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@uid",
                                MySqlDbType.Int32)
                                {
                                    Value = currentUserId
                                });

                            // The command text ends with SELECT LAST_INSERT_ID(), so ExecuteScalar
                            // returns the new lc_id; it is copied into the header and the result
                            // so callers see the id and code without reloading.
                            lcId =
                                Convert.ToInt32(
                                    cmd.ExecuteScalar());

                            header.LcId = lcId;
                            header.LcCode = genCode;

                            res.LcId = lcId;
                            res.LcCode = genCode;
                        }
                    }
                    else
                    {
                        // Updates only title, supplier, cost center, dates, totals, notes and
                        // meta_json; lc_code, product_code, currency, exchange rate, status and
                        // created_by keep their stored values. Only the insert branch fills
                        // res.LcId and res.LcCode.
                        using (MySqlCommand cmd =
                            new MySqlCommand(
                                @"UPDATE letters_of_credit
                                  SET title=@title,
                                      supplier_account_id=@supp,
                                      cost_center_id=@cc,
                                      issue_date=@issue,
                                      acceptance_date=@acc,
                                      expiry_date=@expiry,
                                      total_fob_amount=@fob,
                                      total_landed_cost=@cost,
                                      total_landed_cost_egp=@costEgp,
                                      meta_json=@meta,
                                      notes=@notes,
                                      update_date=NOW(),
                                      updated_by=@uid
                                  WHERE lc_id=@id",
                                conn,
                                tran))
                        {
                            // Unlike the insert, a blank title is stored here as an empty string,
                            // not as a generated label.
                            cmd.Parameters.Add(
                                new MySqlParameter("@title",
                                MySqlDbType.VarChar)
                                {
                                    Value =
                                            (header.Title?.Trim() ??
                                             string.Empty)
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@supp",
                                MySqlDbType.Int32)
                                {
                                    Value =
                                        header.SupplierAccountId
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@cc",
                                MySqlDbType.Int32)
                                {
                                    Value =
                                        header.CostCenterId > 0
                                            ? (object)
                                                header.CostCenterId
                                            : DBNull.Value
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@issue",
                                MySqlDbType.Date)
                                {
                                    Value =
                                        header.IssueDate.Date
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@acc",
                                MySqlDbType.Date)
                                {
                                    Value =
                                        header.IssueDate.Date
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@expiry",
                                MySqlDbType.Date)
                                {
                                    Value =
                                        header.ExpiryDate.Date
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@fob",
                                MySqlDbType.Decimal)
                                {
                                    Value =
                                        header.TotalFobAmount
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@cost",
                                MySqlDbType.Decimal)
                                {
                                    Value =
                                        header.TotalLandedCost
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@costEgp",
                                MySqlDbType.Decimal)
                                {
                                    Value =
                                        header.TotalLandedCost *
                                        (header.ExchangeRate > 0
                                            ? header.ExchangeRate
                                            : 1m)
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@meta",
                                MySqlDbType.LongText)
                                {
                                    Value =
                                        jo.ToString(
                                            Newtonsoft.Json.Formatting.None)
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@notes",
                                MySqlDbType.VarChar)
                                {
                                    Value =
                                        (object)header.Notes ??
                                        DBNull.Value
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@uid",
                                MySqlDbType.Int32)
                                {
                                    Value = currentUserId
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@id",
                                MySqlDbType.Int32)
                                {
                                    Value = lcId
                                });

                            cmd.ExecuteNonQuery();
                        }
                    }

                    // Item lines are replaced wholesale: every existing line for the letter is
                    // deleted and the current Items list is inserted again, so line numbers run 1,
                    // 2, 3 in list order after each save.
                    using (MySqlCommand cmd =
                        new MySqlCommand(
                            "DELETE FROM letters_of_credit_items WHERE lc_id=@id",
                            conn,
                            tran))
                    {
                        cmd.Parameters.Add(
                            new MySqlParameter("@id",
                            MySqlDbType.Int32)
                            {
                                Value = lcId
                            });

                        cmd.ExecuteNonQuery();
                    }

                    int line = 1;

                    // header.Items is the allocated list at this point, so each row carries its
                    // share of landed cost.
                    foreach (LetterOfCreditEngine.LetterOfCreditItem it in header.Items)
                    {
                        object itemUnitParam =
                            DBNull.Value;

                        // An item unit id is stored only when it exists in item_units; a zero or
                        // unknown id is saved as NULL while the line itself is still written.
                        if (it.ItemUnitId > 0)
                        {
                            using (MySqlCommand qCheck =
                                new MySqlCommand(
                                    "SELECT COUNT(*) FROM item_units WHERE item_unit_id=@id",
                                    conn,
                                    tran))
                            {
                                qCheck.Parameters.Add(
                                    new MySqlParameter(
                                        "@id",
                                        MySqlDbType.Int32)
                                    {
                                        Value =
                                            it.ItemUnitId
                                    });

                                // The row count decides whether the id is kept; ?? 0 treats a null
                                // scalar as no match.
                                if (Convert.ToInt32(
                                    qCheck.ExecuteScalar() ?? 0) > 0)
                                {
                                    itemUnitParam =
                                        it.ItemUnitId;
                                }
                            }
                        }

                        using (MySqlCommand cmd =
                            new MySqlCommand(
                                @"INSERT INTO letters_of_credit_items
                                    (
                                        lc_id,
                                        line_no,
                                        item_unit_id,
                                        item_name,
                                        quantity,
                                        unit_price_fob,
                                        total_landed_cost,
                                        notes
                                    )
                                  VALUES
                                    (
                                        @id,
                                        @line,
                                        @item,
                                        @name,
                                        @qty,
                                        @price,
                                        @total,
                                        @notes
                                    )",
                                conn,
                                tran))
                        {
                            cmd.Parameters.Add(
                                new MySqlParameter("@id",
                                MySqlDbType.Int32)
                                {
                                    Value = lcId
                                });

                            // line++ passes the current number and then advances it for the next
                            // item.
                            cmd.Parameters.Add(
                                new MySqlParameter("@line",
                                MySqlDbType.Int32)
                                {
                                    Value = line++
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@item",
                                MySqlDbType.Int32)
                                {
                                    Value = itemUnitParam
                                });

                            // Name and code are joined into one text; an item named Bolt with code
                            // B-7 is stored as 'Bolt [ B-7 ]'.
                            cmd.Parameters.Add(
                                new MySqlParameter("@name",
                                MySqlDbType.VarChar)
                                {
                                    Value =
                                        it.ItemName +
                                        " [ " +
                                        it.ItemCode +
                                        " ]"
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@qty",
                                MySqlDbType.Decimal)
                                {
                                    Value = it.Quantity
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@price",
                                MySqlDbType.Decimal)
                                {
                                    Value =
                                        it.UnitPriceFob
                                });

                            cmd.Parameters.Add(
                                new MySqlParameter("@total",
                                MySqlDbType.Decimal)
                                {
                                    Value =
                                        it.TotalLandedCost
                                });

                            // The per-unit landed cost is kept here only as text with four
                            // decimals; the full item objects, including this cost, are kept in
                            // meta_json.
                            cmd.Parameters.Add(
                                new MySqlParameter("@notes",
                                MySqlDbType.VarChar)
                                {
                                    Value =
                                        "تكلفة واردة: " +
                                        it.UnitLandedCost
                                            .ToString("N4")
                                });

                            cmd.ExecuteNonQuery();
                        }
                    }
                });

                // Reached only when the transaction lambda has finished without throwing.
                res.Success = true;
                res.Message =
                    "تم حفظ مسودة الأعتماد المستندي بنجاح.";
            }
            catch (Exception ex)
            {
                // Any exception from code generation, the inserts or the updates becomes a failed
                // result carrying its message; nothing is rethrown to the caller.
                res.Success = false;
                res.Message =
                    "فشل حفظ الأعتماد المستندي: " +
                    ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Moves a draft to issued. It posts a memo entry that debits the memo account and credits
        /// the clearing account for the FOB total and, when both a fee and a bank account are
        /// given, a fee entry that debits a fee account and credits that bank. The fee then joins
        /// the expense list, landed costs are reallocated, and status, landed cost and meta_json
        /// are saved.
        /// </summary>
        public OperationResult IssueLetterOfCredit(
            int lcId,
            decimal openingFeeAmount,
            int paymentBankAccountId,
            int currentUserId)
        {
            OperationResult res = new OperationResult
            {
                LcId = lcId
            };

            // The header is read before and outside the transaction; the status check below works
            // on this snapshot.
            LetterOfCreditHeader header =
                GetLetterOfCreditById(lcId);

            if (header == null)
            {
                res.Message =
                    "الأعتماد المستندي غير موجود.";

                return res;
            }

            // Only a draft can be issued; any other status returns this message with Success still
            // false.
            if (header.Status != StatusDraft)
            {
                res.Message =
                    "يمكن تفعيل الأعتماد المستندي فقط من حالة المسودة.";

                return res;
            }

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    // The fiscal year comes from the issue date, so both entries are dated on and
                    // placed in that year rather than today's.
                    int fiscalYearId =
                        new FiscalYear()
                            .EnsureOpenYearForDate(
                                header.IssueDate.Date);

                    // Both accounts are found by name lookups inside the transaction; if none of
                    // the three names match, ResolveAccountByNames throws and the issue fails
                    // before any entry is saved.
                    int lcMemoAccount =
                        ResolveAccountByNames(
                            conn,
                            tran,
                            "حساب مذكرة الاعتماد المستندي",
                            "الميزانية",
                            "مذكرة");

                    int lcClearingAccount =
                        ResolveAccountByNames(
                            conn,
                            tran,
                            "حساب مقابل الاعتماد المستندي",
                            "الحسابات الختامية",
                            "المصروفات");

                    // The entry is built in memory: header fields are set, InitializeDetailsTable
                    // prepares the detail rows that AddLcDetail fills, and
                    // SaveManualRegInTransaction writes it on the shared connection and
                    // transaction. Type 6 and this status text are used for every entry this class
                    // posts.
                    Regs memoReg = new Regs
                    {
                        RegHeadType = 6,
                        CreatedDate =
                            header.IssueDate.Date,
                        FiscalYearID = fiscalYearId,
                        UserID = currentUserId,
                        RegHeadStatus = "معتمد",
                        RegHeadNotes =
                            "إصدار الأعتماد المستندي " +
                            header.LcCode +
                            " بقيمة FOB " +
                            header.TotalFobAmount.ToString("N2")
                    };

                    memoReg.InitializeDetailsTable();

                    // Debit and credit carry the same FOB amount, so the memo entry balances.
                    // Example: FOB 50,000 gives a 50,000 debit to the memo account and a 50,000
                    // credit to the clearing account.
                    AddLcDetail(
                        memoReg,
                        lcMemoAccount,
                        header.TotalFobAmount,
                        0m,
                        "اعتماد مستندي " + header.LcCode,
                        1,
                        header.CostCenterId);

                    AddLcDetail(
                        memoReg,
                        lcClearingAccount,
                        0m,
                        header.TotalFobAmount,
                        "مقابل الاعتماد المستندي " + header.LcCode,
                        2,
                        header.CostCenterId);

                    memoReg.SaveManualRegInTransaction(
                        false,
                        conn,
                        tran);

                    // RegHeadID and RegHeadCode are read only after saving; the id becomes
                    // ContraRegHeadId and the code is returned to the caller.
                    int memoRegId = memoReg.RegHeadID;
                    string memoRegCode = memoReg.RegHeadCode;

                    int expenseRegId = 0;

                    // The fee entry needs both a positive amount and a payment account; with
                    // either one missing, issuing goes ahead with the memo entry alone and no fee
                    // expense is added.
                    if (openingFeeAmount > 0 &&
                        paymentBankAccountId > 0)
                    {
                        // A fresh settings service is created for this call and used only by
                        // ResolvePostingAccount.
                        RalveDor.AppForms.Settings
                            .PostingAccountSettingsService
                                accountSettings =
                                    new RalveDor.AppForms.Settings
                                        .PostingAccountSettingsService();

                        bool isCapitalFeeLc =
                            header.LcType ==
                            LetterOfCreditEngine.LetterOfCreditType.CapitalAssets;

                        // Capital-asset and goods letters use different settings keys, fallback
                        // ids and names; ResolvePostingAccount tries the settings first and falls
                        // back to the name lookups.
                        int openingFeeAccount =
                            isCapitalFeeLc
                                ? ResolvePostingAccount(
                                    conn,
                                    tran,
                                    accountSettings,
                                    SettingsPostingTypes
                                        .CapitalLetterOfCreditOpeningFee,
                                    213,
                                    "مصاريف الأعتماد المستندي (أصل)",
                                    "الموازنة",
                                    "الاصول الثابتة")
                                : ResolvePostingAccount(
                                    conn,
                                    tran,
                                    accountSettings,
                                    SettingsPostingTypes
                                        .LetterOfCreditOpeningFee,
                                    647,
                                    "مصروفات تسوية الأعتمادات المستندية",
                                    "الموازنات التقديرية الثابتة",
                                    "حسابات الموازنه الثابتة");

                        // The fee entry shares the issue date, fiscal year and status text with
                        // the memo entry, but it is saved as a separate entry with its own code.
                        Regs feeReg = new Regs
                        {
                            RegHeadType = 6,
                            CreatedDate =
                                header.IssueDate.Date,
                            FiscalYearID = fiscalYearId,
                            UserID = currentUserId,
                            RegHeadStatus = "معتمد",
                            RegHeadNotes =
                                "مصروفات فتح الاعتماد المستندي " +
                                header.LcCode
                        };

                        feeReg.InitializeDetailsTable();

                        AddLcDetail(
                            feeReg,
                            openingFeeAccount,
                            openingFeeAmount,
                            0m,
                            "مصروفات فتح اعتماد " +
                            header.LcCode,
                            1,
                            header.CostCenterId);

                        // The bank account is credited directly by the id given, with no lookup or
                        // existence check in this method.
                        AddLcDetail(
                            feeReg,
                            paymentBankAccountId,
                            0m,
                            openingFeeAmount,
                            "سداد مصروفات الاعتماد " +
                            header.LcCode,
                            2,
                            header.CostCenterId);

                        feeReg.SaveManualRegInTransaction(
                            false,
                            conn,
                            tran);

                        expenseRegId =
                            feeReg.RegHeadID;

                        // The fee joins the expense list with ExpenseId 1 and the fee entry's code
                        // as reference, so the reallocation below spreads it over the items.
                        header.Expenses.Add(
                            new LetterOfCreditEngine.LetterOfCreditExpense
                            {
                                ExpenseId = 1,
                                ExpenseType =
                                    "مصروفات فتح الاعتماد",
                                Amount =
                                    openingFeeAmount,
                                ExpenseDate =
                                    header.IssueDate,
                                ReferenceNo =
                                    feeReg.RegHeadCode,
                                Notes =
                                    "مصروفات خارج تكلفة البضاعة"
                            });
                    }

                    // Status and entry ids change in memory first so that BuildMetaJson below
                    // captures the entry ids; the status column itself is set from StatusIssued in
                    // the update.
                    header.Status =
                        StatusIssued;

                    header.ContraRegHeadId =
                        memoRegId;

                    // ExpenseRegHeadId keeps its loaded value when no fee entry was posted.
                    if (expenseRegId > 0)
                    {
                        header.ExpenseRegHeadId =
                            expenseRegId;
                    }

                    // Reallocation now includes the fee. Example: FOB 100,000 with no earlier
                    // expenses and a 2,000 fee gives TotalExpenses 2,000 and TotalLandedCost
                    // 102,000, which is the value written to total_landed_cost.
                    LetterOfCreditEngine.LandedCostAllocationResult allocation =
                        LetterOfCreditEngine
                            .AllocateLandedCosts(
                                header.Items,
                                header.Expenses.Sum(x => x.Amount),
                                header.AllocationMethod);
                    header.Items = allocation.Items;
                    header.TotalFobAmount = allocation.TotalFobAmount;
                    header.TotalExpenses = allocation.TotalExpenses;

                    // This builds meta_json with items, expenses and the entry ids, using the keys
                    // that MapLetterOfCreditHeader reads back.
                    JObject jo =
                        BuildMetaJson(header);

                    // Status, recomputed landed cost and the meta JSON holding the entry ids are
                    // written in the same transaction as both entries.
                    using (MySqlCommand cmd =
                        new MySqlCommand(
                            @"UPDATE letters_of_credit
                              SET status=@status,
                                  total_landed_cost=@cost,
                                  meta_json=@meta
                              WHERE lc_id=@id",
                            conn,
                            tran))
                    {
                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@status",
                                MySqlDbType.Int32)
                            {
                                Value = StatusIssued
                            });

                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@cost",
                                MySqlDbType.Decimal)
                            {
                                Value =
                                    header
                                        .TotalLandedCost
                            });

                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@meta",
                                MySqlDbType.LongText)
                            {
                                Value =
                                    jo.ToString(
                                        Newtonsoft.Json
                                            .Formatting.None)
                            });

                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@id",
                                MySqlDbType.Int32)
                            {
                                Value = lcId
                            });

                        cmd.ExecuteNonQuery();
                    }

                    // The memo entry's id and code are returned; the fee entry id is kept only in
                    // meta_json as expense_reg_head_id.
                    res.RegHeadId = memoRegId;
                    res.RegHeadCode = memoRegCode;
                });

                res.Success = true;
                res.Message =
                    "تم فتح الاعتماد المستندي وتسجيل حساب المذكرة بنجاح. رقم قيد استلحاق الاعتماد هو: " + res.RegHeadCode + ".";
            }
            catch (Exception ex)
            {
                // Only exceptions thrown inside the try end here; the header load at the top of
                // the method runs outside it.
                res.Success = false;
                res.Message =
                    "تعذر فتح الاعتماد المستندي: " +
                    ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Posts one paid expense against a letter that is neither received nor cancelled (drafts
        /// are accepted), appends it to the expense list and reallocates landed costs. The entry,
        /// dated today, debits an expense account chosen by the letter's status and type and
        /// credits the payment account given.
        /// </summary>
        public OperationResult AddLandedExpense(
            int lcId,
            string expenseType,
            decimal amount,
            int paymentAccountId,
            string notes,
            int currentUserId)
        {
            OperationResult res =
                new OperationResult
                {
                    LcId = lcId
                };

            // Zero and negative amounts are rejected before the letter is even loaded.
            if (amount <= 0)
            {
                res.Message =
                    "قيمة المصروف يجب أن تكون أكبر من صفر.";

                return res;
            }

            LetterOfCreditHeader header =
                GetLetterOfCreditById(lcId);

            if (header == null)
            {
                res.Message =
                    "الأعتماد المستندي غير موجود.";

                return res;
            }

            if (header.Status == StatusReceived ||
                header.Status == StatusCancelled)
            {
                res.Message =
                    "لا يمكن إضافة مصروفات لاعتماد تم استلامه أو إلغاؤه.";

                return res;
            }

            // The payment account is used by id as the credit line, so it must be chosen before
            // anything is posted.
            if (paymentAccountId <= 0)
            {
                res.Message =
                    "اختر حساب الخزينة/البنك الذي تم منه دفع المصروف.";

                return res;
            }

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    // Unlike issuing, the fiscal year and the entry date come from today, not from
                    // the issue date.
                    int fiscalYearId =
                        new FiscalYear()
                            .EnsureOpenYearForDate(
                                DateTime.Today);

                    RalveDor.AppForms.Settings
                        .PostingAccountSettingsService accountSettings =
                            new RalveDor.AppForms.Settings
                                .PostingAccountSettingsService();

                    int expenseAccountId;

                    // After shipping, the expense is debited to an account looked up first by the
                    // same primary name as the in-transit account ShipLetterOfCredit debits, so
                    // both reach one account when that name exists; before shipping it goes to the
                    // opening-fee account from settings.
                    if (header.Status == StatusShipped)
                    {
                        expenseAccountId =
                            header.LcType ==
                            LetterOfCreditEngine.LetterOfCreditType.CapitalAssets
                                ? ResolveAccountByNames(
                                    conn,
                                    tran,
                                    "اعتمادات أصول ثابتة مشحونة",
                                    "مصاريف الأعتماد المستندي (أصل)",
                                    "الموازنة")
                                : ResolveAccountByNames(
                                    conn,
                                    tran,
                                    "اعتمادات مستندية تحت الشحن",
                                    "مصروفات تسوية الأعتمادات المستندية",
                                    "الموازنات التقديرية الثابتة");
                    }
                    else
                    {
                        expenseAccountId =
                            header.LcType ==
                            LetterOfCreditEngine.LetterOfCreditType.CapitalAssets
                                ? ResolvePostingAccount(
                                    conn,
                                    tran,
                                    accountSettings,
                                    SettingsPostingTypes
                                        .CapitalLetterOfCreditOpeningFee,
                                    213,
                                    "مصاريف الأعتماد المستندي (أصل)",
                                    "الموازنة",
                                    "الاصول الثابتة")
                                : ResolvePostingAccount(
                                    conn,
                                    tran,
                                    accountSettings,
                                    SettingsPostingTypes
                                        .LetterOfCreditOpeningFee,
                                    647,
                                    "مصروفات تسوية الأعتمادات المستندية",
                                    "الموازنات التقديرية الثابتة",
                                    "حسابات الموازنه الثابتة");
                    }

                    // The entry note joins the expense type text with the letter code.
                    Regs reg = new Regs
                    {
                        RegHeadType = 6,
                        CreatedDate = DateTime.Today,
                        FiscalYearID = fiscalYearId,
                        UserID = currentUserId,
                        RegHeadStatus = "معتمد",
                        RegHeadNotes =
                            "مصروف " +
                            expenseType +
                            " للاعتماد المستندي " +
                            header.LcCode
                    };

                    reg.InitializeDetailsTable();

                    // A balanced two-line entry: the expense account is debited and the payment
                    // account credited with the same amount.
                    AddLcDetail(
                        reg,
                        expenseAccountId,
                        amount,
                        0m,
                        expenseType +
                        " - اعتماد " +
                        header.LcCode,
                        1,
                        header.CostCenterId);

                    AddLcDetail(
                        reg,
                        paymentAccountId,
                        0m,
                        amount,
                        "سداد " +
                        expenseType +
                        " - اعتماد " +
                        header.LcCode,
                        2,
                        header.CostCenterId);

                    reg.SaveManualRegInTransaction(
                        false,
                        conn,
                        tran);

                    // ExpenseId is the count before adding plus one: with two expenses already
                    // listed, the new one gets 3. The entry code becomes the reference, and null
                    // notes become an empty string.
                    header.Expenses.Add(
                        new LetterOfCreditEngine.LetterOfCreditExpense
                        {
                            ExpenseId =
                                header.Expenses.Count + 1,
                            ExpenseType =
                                expenseType,
                            Amount =
                                amount,
                            ExpenseDate =
                                DateTime.Today,
                            ReferenceNo =
                                reg.RegHeadCode,
                            Notes =
                                notes ?? string.Empty
                        });

                    // All expenses, old and new, are spread again. Example: FOB 100,000 with 5,000
                    // of expenses plus a new 2,000 makes TotalExpenses 7,000 and TotalLandedCost
                    // 107,000. TotalFobAmount keeps its loaded value here.
                    LetterOfCreditEngine.LandedCostAllocationResult allocation =
                        LetterOfCreditEngine.AllocateLandedCosts(
                            header.Items,
                            header.Expenses.Sum(x => x.Amount),
                            header.AllocationMethod);
                    header.Items = allocation.Items;
                    header.TotalExpenses = allocation.TotalExpenses;

                    JObject jo =
                        BuildMetaJson(header);

                    // Only total_landed_cost and meta_json change; the status column keeps its
                    // value.
                    using (MySqlCommand cmd =
                        new MySqlCommand(
                            @"UPDATE letters_of_credit
                              SET total_landed_cost=@cost,
                                  meta_json=@meta
                              WHERE lc_id=@id",
                            conn,
                            tran))
                    {
                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@cost",
                                MySqlDbType.Decimal)
                            {
                                Value =
                                    header
                                        .TotalLandedCost
                            });

                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@meta",
                                MySqlDbType.LongText)
                            {
                                Value =
                                    jo.ToString(
                                        Newtonsoft.Json
                                            .Formatting.None)
                            });

                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@id",
                                MySqlDbType.Int32)
                            {
                                Value = lcId
                            });

                        cmd.ExecuteNonQuery();
                    }

                    // The expense entry's id and code are returned to the caller.
                    res.RegHeadId = reg.RegHeadID;
                    res.RegHeadCode = reg.RegHeadCode;
                });

                res.Success = true;
                res.Message =
                    "تم تسجيل مصروف الاعتماد المستندي وإعادة نسبته إلى أسطر الاستيراد. رقم القيد: " + res.RegHeadCode + ".";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message =
                    "تعذر تسجيل مصروف الاعتماد: " +
                    ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Moves an issued letter to shipped with one entry of up to four lines: when FOB is
        /// positive, the contra account is debited and the bank or supplier credited for FOB; then
        /// the in-transit account is debited and the contra account credited for the full landed
        /// cost.
        /// </summary>
        public OperationResult ShipLetterOfCredit(
            int lcId,
            int currentUserId)
        {
            OperationResult res = new OperationResult { LcId = lcId };
            LetterOfCreditHeader header = GetLetterOfCreditById(lcId);

            if (header == null)
            {
                res.Message = "الأعتماد المستندي غير موجود.";
                return res;
            }

            // Only an issued letter can be shipped; a draft must be issued first, and a shipped or
            // received letter is refused.
            if (header.Status != StatusIssued)
            {
                res.Message = "يمكن تحويل الأعتماد إلى بضاعة مشحونة في حالة صادر وقيد معتمد فقط.";
                return res;
            }

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    // The lock check for today's date runs first, before any account lookup or
                    // entry is built.
                    MelroliaPostingLockService.EnsureDateNotLocked(
                        DateTime.Today,
                        tran);

                    int fiscalYearId =
                        new FiscalYear().EnsureOpenYearForDate(
                            DateTime.Today);

                    // In-transit and contra accounts are found by name only, with no settings
                    // lookup; the letter type decides which names are tried.
                    int shippedBalanceAccount =
                        header.LcType ==
                        LetterOfCreditEngine.LetterOfCreditType.CapitalAssets
                            ? ResolveAccountByNames(
                                conn,
                                tran,
                                "اعتمادات أصول ثابتة مشحونة",
                                "الموازنة",
                                "الاصول الثابتة")
                            : ResolveAccountByNames(
                                conn,
                                tran,
                                "اعتمادات مستندية تحت الشحن",
                                "الموازنات التقديرية الثابتة",
                                "البحيرة");

                    // This contra account is debited for FOB and credited for the landed cost, so
                    // it ends with a net credit equal to TotalExpenses, also when the FOB pair is
                    // skipped.
                    int contraAccount =
                        header.LcType ==
                        LetterOfCreditEngine.LetterOfCreditType.CapitalAssets
                            ? ResolveAccountByNames(
                                conn,
                                tran,
                                "مصاريف الأعتماد المستندي (أصل)",
                                "الموازنة",
                                "الاصول الثابتة")
                            : ResolveAccountByNames(
                                conn,
                                tran,
                                "مصروفات تسوية الأعتمادات المستندية",
                                "الموازنات التقديرية الثابتة",
                                "البحيرة");

                    Regs reg = new Regs
                    {
                        RegHeadType = 6,
                        CreatedDate = DateTime.Today,
                        FiscalYearID = fiscalYearId,
                        UserID = currentUserId,
                        RegHeadStatus = "معتمد",
                        RegHeadNotes =
                            "تحويل اعتماد مستندي " + header.LcCode + " إلى بضاعة مشحونة"
                    };

                    reg.InitializeDetailsTable();
                    int lineNo = 0;

                    if (header.TotalFobAmount > 0)
                    {
                        // The bank account id from meta_json takes priority over the supplier;
                        // with neither set the method throws, and the entry is never saved.
                        int supplierCreditAccountId = header.BankAccountId > 0
                            ? header.BankAccountId
                            : header.SupplierAccountId;

                        if (supplierCreditAccountId <= 0)
                        {
                            throw new InvalidOperationException(
                                "الاعتماد المستندي لا يحتوي على حساب مورد أو بنك لدائنيته. لا يمكن تسجيل القيد.");
                        }

                        // lineNo += 1 both advances and passes the number, so lines are numbered 1
                        // to 4, or 1 to 2 when FOB is zero and this pair is skipped.
                        AddLcDetail(reg, contraAccount, header.TotalFobAmount, 0m,
                            "إزالة حجز الاعتماد المستندي " + header.LcCode, lineNo += 1, header.CostCenterId);

                        AddLcDetail(reg, supplierCreditAccountId, 0m, header.TotalFobAmount,
                            "الاعتراف بالمستحق للمورد بموجب الاعتماد المستندي " + header.LcCode, lineNo += 1, header.CostCenterId);
                    }

                    // Trace with FOB 100,000 and expenses 7,000: contra is debited 100,000 and
                    // credited 107,000, the supplier is credited 100,000 and the in-transit
                    // account is debited 107,000, so debits and credits both total 207,000.
                    AddLcDetail(reg, shippedBalanceAccount, header.TotalLandedCost, 0m, "استلام أصل بضاعة اعتماد بتكلفة مستوردة " + header.LcCode, lineNo += 1, header.CostCenterId);
                    AddLcDetail(reg, contraAccount, 0m, header.TotalLandedCost, "إغلاق مقابل الاعتماد المستندي " + header.LcCode + " عند الشحن", lineNo += 1, header.CostCenterId);

                    // Saved before the status update, so a failing save stops the method before
                    // the status change is written.
                    reg.SaveManualRegInTransaction(false, conn, tran);

                    // Status changes in memory first so that the meta JSON and the status column
                    // are written in one update.
                    header.Status = StatusShipped;

                    JObject jo =
                        BuildMetaJson(header);
                    using (MySqlCommand cmd = new MySqlCommand(
                        "UPDATE letters_of_credit SET status=@status, meta_json=@meta WHERE lc_id=@id",
                        conn,
                        tran))
                    {
                        cmd.Parameters.Add(new MySqlParameter("@status", MySqlDbType.Int32) { Value = StatusShipped });
                        cmd.Parameters.Add(new MySqlParameter("@meta", MySqlDbType.LongText) { Value = jo.ToString(Newtonsoft.Json.Formatting.None) });
                        cmd.Parameters.Add(new MySqlParameter("@id", MySqlDbType.Int32) { Value = lcId });
                        cmd.ExecuteNonQuery();
                    }

                    res.RegHeadId = reg.RegHeadID;
                    res.RegHeadCode = reg.RegHeadCode;
                });

                res.Success = true;
                res.Message = "تم تحويل الاعتماد المستندي إلى بضاعة مشحونة وفي الطريق إلى المخزن الاستيرادي. رقم القيد: " + res.RegHeadCode + ".";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message = "تعذر تنفيذ الشحن: " + ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Receives an issued or shipped letter: posts a receipt entry into inventory, posts a
        /// second entry that reverses the issue memo entry, and for goods letters with items adds
        /// stock movements and either cost layers or sadad_items rows, all before marking the
        /// letter received. The result returns the receipt entry.
        /// </summary>
        public OperationResult ReceiveLetterOfCredit(
            int lcId,
            int warehouseStoreId,
            int targetInventoryAccountId,
            int currentUserId)
        {
            OperationResult res = new OperationResult { LcId = lcId };

            LetterOfCreditHeader header =
                GetLetterOfCreditById(lcId);

            if (header == null)
            {
                res.Message =
                    "الأعتماد المستندي غير موجود.";

                return res;
            }

            // Receiving straight from issued is allowed; in that case the receipt entry also
            // carries the supplier recognition that shipping would have posted.
            if (header.Status != StatusIssued &&
                header.Status != StatusShipped)
            {
                res.Message =
                    "يمكن استلام الاعتماد فقط من الحالتين الصادرة أو المشحونة.";

                return res;
            }

            try
            {
                _db.InTransaction((conn, tran) =>
                {
                    MelroliaPostingLockService.EnsureDateNotLocked(
                        DateTime.Today,
                        tran);

                    int fiscalYearId =
                        new FiscalYear()
                            .EnsureOpenYearForDate(
                                DateTime.Today);

                    RalveDor.AppForms.Settings
                        .PostingAccountSettingsService accountSettings =
                            new RalveDor.AppForms.Settings
                                .PostingAccountSettingsService();

                    int contraAccount = 0;

                    // The contra account follows the current status: a shipped letter credits an
                    // account found by the same primary name as the in-transit account debited at
                    // shipping, while an issued letter credits the opening-fee account from
                    // settings.
                    if (header.Status == StatusShipped)
                    {
                        contraAccount =
                            header.LcType ==
                            LetterOfCreditEngine.LetterOfCreditType.CapitalAssets
                                ? ResolveAccountByNames(
                                    conn,
                                    tran,
                                    "اعتمادات أصول ثابتة مشحونة",
                                    "مصاريف الأعتماد المستندي (أصل)",
                                    "الموازنة")
                                : ResolveAccountByNames(
                                    conn,
                                    tran,
                                    "اعتمادات مستندية تحت الشحن",
                                    "مصروفات تسوية الأعتمادات المستندية",
                                    "الموازنات التقديرية الثابتة");
                    }
                    else
                    {
                        contraAccount =
                            header.LcType ==
                            LetterOfCreditEngine.LetterOfCreditType.CapitalAssets
                                ? ResolvePostingAccount(
                                    conn,
                                    tran,
                                    accountSettings,
                                    SettingsPostingTypes
                                        .CapitalLetterOfCreditOpeningFee,
                                    213,
                                    "مصاريف الأعتماد المستندي (أصل)",
                                    "الموازنة",
                                    "الاصول الثابتة")
                                : ResolvePostingAccount(
                                    conn,
                                    tran,
                                    accountSettings,
                                    SettingsPostingTypes
                                        .LetterOfCreditOpeningFee,
                                    647,
                                    "مصروفات تسوية الأعتمادات المستندية",
                                    "الموازنات التقديرية الثابتة",
                                    "حسابات الموازنه الثابتة");
                    }

                    // A positive targetInventoryAccountId is always used as given; otherwise
                    // capital assets use a name lookup and goods use the InventoryFifo settings
                    // key with its fallbacks.
                    int inventoryAccount =
                        targetInventoryAccountId > 0
                            ? targetInventoryAccountId
                            : header.LcType ==
                              LetterOfCreditEngine.LetterOfCreditType.CapitalAssets
                                ? ResolveAccountByNames(
                                    conn,
                                    tran,
                                    "أصول ثابتة مستلمة من الأعتماد",
                                    "letters_of_credit_capital_received",
                                    "الاصول الثابتة")
                                : ResolvePostingAccount(
                                    conn,
                                    tran,
                                    accountSettings,
                                    SettingsPostingTypes
                                        .InventoryFifo,
                                    644,
                                    "المخزون السلعي",
                                    "الموازنات التقديرية الثابتة",
                                    "حسابات الموازنه الثابتة");

                    // The receipt entry note shows the landed cost with two decimals.
                    Regs reg = new Regs
                    {
                        RegHeadType = 6,
                        CreatedDate = DateTime.Today,
                        FiscalYearID = fiscalYearId,
                        UserID = currentUserId,
                        RegHeadStatus = "معتمد",
                        RegHeadNotes =
                            "استلام وتسوية اعتماد مستندي " +
                            header.LcCode +
                            " بقيمة " +
                            header.TotalLandedCost
                                .ToString("N2")
                    };

                    reg.InitializeDetailsTable();
                    // Numbering is shared across both pairs: 1 to 4 for an issued letter with
                    // positive FOB, 1 to 2 otherwise.
                    int lineNo = 0;

                    // This pair is the same FOB supplier recognition that ShipLetterOfCredit
                    // posts, added only when the letter goes from issued straight to received; a
                    // shipped letter had it posted at shipping.
                    if (header.Status == StatusIssued &&
                        header.TotalFobAmount > 0)
                    {
                        int linkedSupplierAccountId =
                            header.BankAccountId > 0
                                ? header.BankAccountId
                                : header.SupplierAccountId;

                        if (linkedSupplierAccountId <= 0)
                        {
                            throw new InvalidOperationException(
                                "الاعتماد المستندي لا يحتوي على حساب مورد أو بنك/حساب داخل شجرة الحسابات. لا يمكن إغلاق قيد الاستلام.");
                        }

                        AddLcDetail(reg, contraAccount, header.TotalFobAmount, 0m, "إزالة حجز الاعتماد المستندي " + header.LcCode, lineNo += 1, header.CostCenterId);
                        AddLcDetail(reg, linkedSupplierAccountId, 0m, header.TotalFobAmount, "الاعتراف بالمستحق للمورد بموجب الاعتماد المستندي " + header.LcCode, lineNo += 1, header.CostCenterId);
                    }

                    // The landed cost moves from the contra account into inventory. Example: a
                    // landed cost of 107,000 gives a 107,000 debit to inventory and a 107,000
                    // credit to the contra account, after the optional FOB pair.
                    AddLcDetail(reg, inventoryAccount, header.TotalLandedCost, 0m, "استلام مخزون اعتماد بتكلفة مستوردة " + header.LcCode, lineNo += 1, header.CostCenterId);
                    AddLcDetail(reg, contraAccount, 0m, header.TotalLandedCost, "إغلاق حساب الاعتماد المشحون " + header.LcCode, lineNo += 1, header.CostCenterId);

                    reg.SaveManualRegInTransaction(
                        false,
                        conn,
                        tran);
                    // Kept for the result and passed to the cost layers and sadad_items rows as
                    // their entry link.
                    int receiptRegHeadId = reg.RegHeadID;
                    string receiptRegHeadCode = reg.RegHeadCode;

                    // Both accounts are looked up with the names used at issue, so this entry
                    // mirrors the memo entry with the current FOB total: it debits the clearing
                    // account and credits the memo account. Example: an issue memo of 50,000 is
                    // closed by a 50,000 debit to clearing and a 50,000 credit to memo.
                    int lcClearingAccount =
                        ResolveAccountByNames(
                            conn,
                            tran,
                            "حساب مقابل الاعتماد المستندي",
                            "الحسابات الختامية",
                            "المصروفات");

                    int lcMemoAccount =
                        ResolveAccountByNames(
                            conn,
                            tran,
                            "حساب مذكرة الاعتماد المستندي",
                            "الميزانية",
                            "مذكرة");

                    Regs expenseReg = new Regs
                    {
                        RegHeadType = 6,
                        CreatedDate = DateTime.Today,
                        FiscalYearID = fiscalYearId,
                        UserID = currentUserId,
                        RegHeadStatus = "معتمد",
                        RegHeadNotes =
                            "قيد تحميل مصروفات الاعتماد " +
                            header.LcCode +
                            " عند الاستلام"
                    };

                    expenseReg.InitializeDetailsTable();

                    AddLcDetail(
                        expenseReg,
                        lcClearingAccount,
                        header.TotalFobAmount,
                        0m,
                        "تحميل إجمالي مصروفات الاعتماد " + header.LcCode,
                        1,
                        header.CostCenterId);

                    AddLcDetail(
                        expenseReg,
                        lcMemoAccount,
                        0m,
                        header.TotalFobAmount,
                        "إغلاق حساب المقابل عند الاستلام " + header.LcCode,
                        2,
                        header.CostCenterId);

                    // This second entry is saved separately with its own code; its id is not
                    // returned or kept in the header.
                    expenseReg.SaveManualRegInTransaction(
                        false,
                        conn,
                        tran);

                    // Stock is only touched for goods letters that have items; capital-asset
                    // letters and empty item lists get the entries but no stock rows.
                    if (header.LcType ==
                        LetterOfCreditEngine.LetterOfCreditType.Goods &&
                        header.Items != null &&
                        header.Items.Count > 0)
                    {
                        int storeId = 0;

                        // A given store id is used only if it exists in stores; otherwise the
                        // first row of an unordered LIMIT 1 query is used, and with no stores at
                        // all the receipt throws.
                        if (warehouseStoreId > 0)
                        {
                            using (MySqlCommand cmd =
                                new MySqlCommand(
                                    "SELECT store_id FROM stores WHERE store_id=@id",
                                    conn,
                                    tran))
                            {
                                cmd.Parameters.AddWithValue(
                                    "@id",
                                    warehouseStoreId);

                                object r =
                                    cmd.ExecuteScalar();

                                if (r != null && r != DBNull.Value)
                                {
                                    storeId = Convert.ToInt32(r);
                                }
                            }
                        }

                        if (storeId <= 0)
                        {
                            using (MySqlCommand cmd =
                                new MySqlCommand(
                                    "SELECT store_id FROM stores LIMIT 1",
                                    conn,
                                    tran))
                            {
                                object r =
                                    cmd.ExecuteScalar();

                                if (r != null && r != DBNull.Value)
                                {
                                    storeId = Convert.ToInt32(r);
                                }
                            }
                        }

                        if (storeId <= 0)
                        {
                            throw new InvalidOperationException(
                                "لا يوجد مخزن مستورد متاح.");
                        }

                        // Read once, so every item in this receipt goes the same way: a cost layer
                        // through ItemCostingEngine or a direct sadad_items row.
                        bool isItemCostingEnabled = ItemCostingEngine.IsEnabled(tran);

                        foreach (LetterOfCreditEngine.LetterOfCreditItem it in header.Items)
                        {
                            // Lines without a unit id, with a zero or negative quantity, or whose
                            // unit id is missing from item_units are skipped with no message;
                            // their cost is still part of the entries above, but no stock row is
                            // written for them.
                            if (it.ItemUnitId <= 0 ||
                                it.Quantity <= 0)
                            {
                                continue;
                            }

                            using (MySqlCommand qCheck =
                                new MySqlCommand(
                                    "SELECT COUNT(*) FROM item_units WHERE item_unit_id=@id",
                                    conn,
                                    tran))
                            {
                                qCheck.Parameters.AddWithValue(
                                    "@id",
                                    it.ItemUnitId);

                                if (Convert.ToInt32(
                                    qCheck.ExecuteScalar()) <= 0)
                                {
                                    continue;
                                }
                            }

                            // One inflow row per line: item_id holds the item unit id, qty_in the
                            // quantity, cost_in the allocated unit landed cost, and source_type
                            // 'LC' with source_id the letter id links the row back to this letter.
                            using (MySqlCommand movementCmd =
                                new MySqlCommand(
                                    @"INSERT INTO inventory_movements
                                        (
                                            item_id,
                                            store_id,
                                            movement_date,
                                            qty_in,
                                            qty_out,
                                            cost_in,
                                            cost_out,
                                            source_type,
                                            source_id,
                                            remarks,
                                            created_by,
                                            cost_center_id
                                        )
                                      VALUES
                                        (
                                            @item,
                                            @store,
                                            @dt,
                                            @in,
                                            0,
                                            @cost,
                                            0,
                                            'LC',
                                            @sourceId,
                                            @notes,
                                            @uid,
                                            @cc
                                        )",
                                    conn,
                                    tran))
                            {
                                movementCmd.Parameters.AddWithValue(
                                    "@item",
                                    it.ItemUnitId);

                                movementCmd.Parameters.AddWithValue(
                                    "@store",
                                    storeId);

                                movementCmd.Parameters.AddWithValue(
                                    "@dt",
                                    DateTime.Today);

                                movementCmd.Parameters.AddWithValue(
                                    "@in",
                                    it.Quantity);

                                movementCmd.Parameters.AddWithValue(
                                    "@cost",
                                    it.UnitLandedCost);

                                movementCmd.Parameters.AddWithValue(
                                    "@sourceId",
                                    lcId);

                                movementCmd.Parameters.AddWithValue(
                                    "@notes",
                                    "استلام بضاعة اعتماد مستندي " +
                                    header.LcCode);

                                // A user id of zero or less is recorded as 1.
                                movementCmd.Parameters.AddWithValue(
                                    "@uid",
                                    currentUserId > 0
                                        ? currentUserId
                                        : 1);

                                movementCmd.Parameters.AddWithValue(
                                    "@cc",
                                    header.CostCenterId > 0
                                        ? (object)header.CostCenterId
                                        : DBNull.Value);

                                movementCmd.ExecuteNonQuery();
                            }

                            // The cost layer is keyed by item unit and store and gets the
                            // quantity, the allocated unit landed cost, today's date, the goods
                            // posting key, the letter id, the receipt entry id and the item name.
                            if (isItemCostingEnabled)
                            {
                                ItemCostingEngine.AddLayerForInflow(
                                    tran,
                                    it.ItemUnitId,
                                    storeId,
                                    it.Quantity,
                                    it.UnitLandedCost,
                                    0m,
                                    DateTime.Today,
                                    PostingTypes.LetterOfCredit,
                                    lcId,
                                    receiptRegHeadId,
                                    it.ItemName);
                            }
                            else
                            {
                                // Used when item costing is off: the same quantity and unit cost
                                // go to sadad_items, tagged 'LC' with the letter id and the
                                // receipt entry id.
                                using (MySqlCommand sadCmd =
                                    new MySqlCommand(
                                        @"INSERT INTO sadad_items
                                            (
                                                item_unit_id,
                                                store_id,
                                                start_date,
                                                quantity,
                                                cost,
                                                source_type,
                                                source_id,
                                                reg_head_id
                                            )
                                          VALUES
                                            (
                                                @item,
                                                @store,
                                                @dt,
                                                @qty,
                                                @cost,
                                                'LC',
                                                @sourceId,
                                                @reg
                                            )",
                                        conn,
                                        tran))
                                {
                                    sadCmd.Parameters.Add(new MySqlParameter("@item", MySqlDbType.Int32) { Value = it.ItemUnitId });
                                    sadCmd.Parameters.Add(new MySqlParameter("@store", MySqlDbType.Int32) { Value = storeId });
                                    sadCmd.Parameters.Add(new MySqlParameter("@dt", MySqlDbType.Date) { Value = DateTime.Today });
                                    sadCmd.Parameters.Add(new MySqlParameter("@qty", MySqlDbType.Decimal) { Value = it.Quantity });
                                    sadCmd.Parameters.Add(new MySqlParameter("@cost", MySqlDbType.Decimal) { Value = it.UnitLandedCost });
                                    sadCmd.Parameters.Add(new MySqlParameter("@sourceId", MySqlDbType.Int32) { Value = lcId });
                                    sadCmd.Parameters.Add(new MySqlParameter("@reg", MySqlDbType.Int32) { Value = receiptRegHeadId });

                                    sadCmd.ExecuteNonQuery();
                                }
                            }
                        }
                    }

                    // Status and receipt entry id are set last, after all entries and stock rows,
                    // and saved together with the meta JSON in one update.
                    header.Status = StatusReceived;
                    header.ReceiptRegHeadId =
                        receiptRegHeadId;

                    JObject jo =
                        BuildMetaJson(header);

                    using (MySqlCommand cmd =
                        new MySqlCommand(
                            @"UPDATE letters_of_credit
                              SET status=@status,
                                  meta_json=@meta
                              WHERE lc_id=@id",
                            conn,
                            tran))
                    {
                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@status",
                                MySqlDbType.Int32)
                            {
                                Value = StatusReceived
                            });

                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@meta",
                                MySqlDbType.LongText)
                            {
                                Value =
                                    jo.ToString(
                                        Newtonsoft.Json
                                            .Formatting.None)
                            });

                        cmd.Parameters.Add(
                            new MySqlParameter(
                                "@id",
                                MySqlDbType.Int32)
                            {
                                Value = lcId
                            });

                        cmd.ExecuteNonQuery();
                    }

                    // Only the receipt entry's id and code are returned.
                    res.RegHeadId =
                        receiptRegHeadId;

                    res.RegHeadCode =
                        receiptRegHeadCode;
                });

                res.Success = true;
                res.Message = "تم استلام وتسوية الاعتماد المستندي. قيد الاستلام " + res.RegHeadCode + " في الخيار تحليل مفصل للموازنات و + قيد تحميل مصروفات الاعتماد في الخيار سند عادي.";
            }
            catch (Exception ex)
            {
                res.Success = false;
                res.Message =
                    "تعذر تنفيذ الاستلام: " +
                    ex.Message;
            }

            return res;
        }

        /// <summary>
        /// Result of every public operation in this class. Success stays false until an operation
        /// completes; failure paths set only Message, and LcId, LcCode, RegHeadId and RegHeadCode
        /// are filled as each method reaches them.
        /// </summary>
        public sealed class OperationResult
        {
            public bool Success { get; set; }
            public string Message { get; set; } =
                string.Empty;
            public int LcId { get; set; }
            public string LcCode { get; set; } =
                string.Empty;
            public int RegHeadId { get; set; }
            public string RegHeadCode { get; set; } =
                string.Empty;
        }

        /// <summary>
        /// In-memory letter of credit passed into and out of this service. Column-backed fields
        /// come from letters_of_credit; type, bank account, entry ids, expense total, allocation
        /// method, items and expenses come from meta_json.
        /// </summary>
        public sealed class LetterOfCreditHeader
        {
            public int LcId { get; set; }
            public string LcCode { get; set; } =
                string.Empty;
            public string Title { get; set; } =
                string.Empty;
            public LetterOfCreditEngine.LetterOfCreditType LcType { get; set; } =
                LetterOfCreditEngine.LetterOfCreditType.Goods;
            public int SupplierAccountId { get; set; }
            public string SupplierName { get; set; } =
                string.Empty;
            public int BankAccountId { get; set; }
            public string BankName { get; set; } =
                string.Empty;
            public int CostCenterId { get; set; }
            public DateTime IssueDate { get; set; }
            public DateTime ExpiryDate { get; set; }
            public DateTime? LatestShippingDate { get; set; }
            public int CurrencyId { get; set; } = 1;
            public string CurrencyCode { get; set; } = "EGP";
            public decimal ExchangeRate { get; set; } = 1m;
            public decimal TotalFobAmount { get; set; }
            public decimal TotalExpenses { get; set; }
            /// <summary>
            /// Computed each time from FOB plus expenses; 100,000 and 7,000 give 107,000. The
            /// total_landed_cost column is written from it but is not read back by
            /// MapLetterOfCreditHeader.
            /// </summary>
            public decimal TotalLandedCost =>
                TotalFobAmount + TotalExpenses;
            /// <summary>
            /// These defaults mean a header without meta_json is a goods letter allocated by value,
            /// in currency id 1 at rate 1.
            /// </summary>
            public LetterOfCreditEngine.CostAllocationMethod AllocationMethod { get; set; } = LetterOfCreditEngine.CostAllocationMethod.ByValue;
            public int Status { get; set; }
            public int ContraRegHeadId { get; set; }
            public int ExpenseRegHeadId { get; set; }
            public int ReceiptRegHeadId { get; set; }
            public string Notes { get; set; } = string.Empty;
            /// <summary>
            /// Both lists start empty so Sum and Add work on a new header; MapLetterOfCreditHeader
            /// replaces them with the lists from meta_json.
            /// </summary>
            public List<LetterOfCreditEngine.LetterOfCreditItem> Items { get; set; } = new List<LetterOfCreditEngine.LetterOfCreditItem>();
            public List<LetterOfCreditEngine.LetterOfCreditExpense> Expenses { get; set; } = new List<LetterOfCreditEngine.LetterOfCreditExpense>();
        }

        #region [DB Helpers]

        /// <summary>
        /// Lists letters, newest id first, optionally only those with one status; supplier names
        /// come from a left join, so a missing sub-account gives an empty name instead of dropping
        /// the row.
        /// </summary>
        public List<LetterOfCreditHeader> GetLettersOfCredit(
            int? status = null)
        {
            List<LetterOfCreditHeader> list =
                new List<LetterOfCreditHeader>();

            DataTable dt = new DataTable();

            string sql =
                @"SELECT l.lc_id,
                         l.lc_code,
                         l.title,
                         l.supplier_account_id,
                         IFNULL(s.sub_account_name_ar, '') AS supplier_name,
                         l.cost_center_id,
                         l.issue_date,
                         l.expiry_date,
                         l.currency_id,
                         l.exchange_rate,
                         l.total_fob_amount,
                         l.status,
                         l.notes,
                         l.meta_json
                  FROM letters_of_credit l
                  LEFT JOIN sub_accounts s
                      ON s.sub_account_id=l.supplier_account_id
                  WHERE 1=1";

            // Stays null when no filter is given; WHERE 1=1 lets the status condition be appended
            // with AND in either case.
            MySqlParameter[] prms = null;

            if (status.HasValue)
            {
                sql += " AND l.status=@st";

                prms = new[]
                {
                    new MySqlParameter(
                        "@st",
                        MySqlDbType.Int32)
                    {
                        Value = status.Value
                    }
                };
            }

            sql += " ORDER BY l.lc_id DESC";

            _db.GetData(sql, prms, dt);

            foreach (DataRow dr in dt.Rows)
            {
                var r = MapLetterOfCreditHeader(dr);

                if (r != null)
                {
                    list.Add(r);
                }
            }

            return list;
        }

        /// <summary>
        /// Loads one letter by id through _db.GetData, outside any transaction; every operation
        /// method starts from this read.
        /// </summary>
        public LetterOfCreditHeader GetLetterOfCreditById(
            int lcId)
        {
            DataTable dt = new DataTable();

            string sql =
                @"SELECT l.lc_id,
                         l.lc_code,
                         l.title,
                         l.supplier_account_id,
                         IFNULL(s.sub_account_name_ar, '') AS supplier_name,
                         l.cost_center_id,
                         l.issue_date,
                         l.expiry_date,
                         l.currency_id,
                         l.exchange_rate,
                         l.total_fob_amount,
                         l.status,
                         l.notes,
                         l.meta_json
                  FROM letters_of_credit l
                  LEFT JOIN sub_accounts s
                      ON s.sub_account_id=l.supplier_account_id
                  WHERE l.lc_id=@id
                  LIMIT 1";

            _db.GetData(
                sql,
                new[]
                {
                    new MySqlParameter(
                        "@id",
                        MySqlDbType.Int32)
                    {
                        Value = lcId
                    }
                },
                dt);

            // No row gives null, which each operation method turns into its not-found message.
            if (dt.Rows.Count == 0)
            {
                return null;
            }

            return MapLetterOfCreditHeader(dt.Rows[0]);
        }

        /// <summary>
        /// Builds a header from a row of either query. Required columns go through Convert and
        /// throw on NULL; supplier and cost center map NULL to 0, and Convert.ToString turns NULL
        /// text into an empty string.
        /// </summary>
        private LetterOfCreditHeader MapLetterOfCreditHeader(DataRow dr)
        {
            var header = new LetterOfCreditHeader
            {
                LcId = Convert.ToInt32(dr["lc_id"]),
                LcCode = Convert.ToString(dr["lc_code"]),
                Title = Convert.ToString(dr["title"]),
                SupplierAccountId = dr["supplier_account_id"] != DBNull.Value ? Convert.ToInt32(dr["supplier_account_id"]) : 0,
                SupplierName = Convert.ToString(dr["supplier_name"]),
                CostCenterId = dr["cost_center_id"] != DBNull.Value ? Convert.ToInt32(dr["cost_center_id"]) : 0,
                IssueDate = Convert.ToDateTime(dr["issue_date"]),
                ExpiryDate = Convert.ToDateTime(dr["expiry_date"]),
                CurrencyId = Convert.ToInt32(dr["currency_id"]),
                ExchangeRate = Convert.ToDecimal(dr["exchange_rate"]),
                TotalFobAmount = Convert.ToDecimal(dr["total_fob_amount"]),
                Status = Convert.ToInt32(dr["status"]),
                Notes = Convert.ToString(dr["notes"])
            };

            string metaJson = Convert.ToString(dr["meta_json"]);
            // An empty or whitespace meta_json leaves the column values and class defaults in
            // place.
            if (!string.IsNullOrWhiteSpace(metaJson))
            {
                // Malformed JSON is swallowed by the empty catch below: properties set before the
                // failing key stay, the rest keep their column or default values, and the header
                // is still returned.
                try
                {
                    JObject jo = JObject.Parse(metaJson);
                    // Each key is applied only when present, so a JSON without some keys keeps the
                    // defaults for those properties.
                    if (jo["lc_type"] != null) header.LcType = (LetterOfCreditEngine.LetterOfCreditType)Convert.ToInt32(jo["lc_type"]);
                    if (jo["bank_account_id"] != null) header.BankAccountId = Convert.ToInt32(jo["bank_account_id"]);
                    if (jo["contra_reg_head_id"] != null) header.ContraRegHeadId = Convert.ToInt32(jo["contra_reg_head_id"]);
                    if (jo["expense_reg_head_id"] != null) header.ExpenseRegHeadId = Convert.ToInt32(jo["expense_reg_head_id"]);
                    if (jo["receipt_reg_head_id"] != null) header.ReceiptRegHeadId = Convert.ToInt32(jo["receipt_reg_head_id"]);
                    if (jo["total_expenses"] != null) header.TotalExpenses = Convert.ToDecimal(jo["total_expenses"]);
                    if (jo["allocation_method"] != null) header.AllocationMethod = (LetterOfCreditEngine.CostAllocationMethod)Convert.ToInt32(jo["allocation_method"]);

                    // Items and expenses replace the default lists entirely; a null
                    // deserialization falls back to an empty list.
                    if (jo["items"] is JArray jItems) header.Items = jItems.ToObject<List<LetterOfCreditEngine.LetterOfCreditItem>>() ?? new List<LetterOfCreditEngine.LetterOfCreditItem>();
                    if (jo["expenses"] is JArray jExps) header.Expenses = jExps.ToObject<List<LetterOfCreditEngine.LetterOfCreditExpense>>() ?? new List<LetterOfCreditEngine.LetterOfCreditExpense>();
                }
                catch { }
            }

            return header;
        }

        /// <summary>
        /// Tries the posting settings first: with a settings object and a non-blank key,
        /// settings.ResolveAccount gets the key, fallback id and fallback title, and a positive id
        /// is used as is. Otherwise, or on zero or less, the fallback title, tree and parent names
        /// go through ResolveAccountByNames.
        /// </summary>
        private int ResolvePostingAccount(MySqlConnection conn, MySqlTransaction tran, PostingAccountSettingsService settings, string postingKey, int fallbackSubId, string fallbackTitle, string fallbackTree, string fallbackParent)
        {
            if (settings != null && !string.IsNullOrWhiteSpace(postingKey))
            {
                int accId = settings.ResolveAccount(postingKey, fallbackSubId, fallbackTitle);
                if (accId > 0) return accId;
            }
            return ResolveAccountByNames(conn, tran, fallbackTitle, fallbackTree, fallbackParent);
        }

        /// <summary>
        /// Finds a sub-account id in three tries, stopping at the first hit: an exact match on
        /// primaryName, an exact match on secondaryName, then names starting with namePrefix. Each
        /// query uses LIMIT 1 without ORDER BY, so when several accounts match, the database picks
        /// one. With no match it throws InvalidOperationException, which propagates out of the
        /// caller's transaction lambda to its catch.
        /// </summary>
        private int ResolveAccountByNames(
            MySqlConnection conn,
            MySqlTransaction tran,
            string primaryName,
            string secondaryName,
            string namePrefix)
        {
            using (MySqlCommand cmd =
                new MySqlCommand(
                    @"SELECT s.sub_account_id
                      FROM sub_accounts s
                      WHERE s.sub_account_name_ar=@code
                      LIMIT 1",
                    conn,
                    tran))
            {
                cmd.Parameters.Add(
                    new MySqlParameter(
                        "@code",
                        MySqlDbType.VarChar)
                    {
                        Value = primaryName
                    });

                object r = cmd.ExecuteScalar();

                if (r != null && r != DBNull.Value)
                {
                    return Convert.ToInt32(r);
                }
            }

            using (MySqlCommand cmd =
                new MySqlCommand(
                    @"SELECT s.sub_account_id
                      FROM sub_accounts s
                      WHERE s.sub_account_name_ar=@code
                      LIMIT 1",
                    conn,
                    tran))
            {
                cmd.Parameters.Add(
                    new MySqlParameter(
                        "@code",
                        MySqlDbType.VarChar)
                    {
                        Value = secondaryName
                    });

                object r = cmd.ExecuteScalar();

                if (r != null && r != DBNull.Value)
                {
                    return Convert.ToInt32(r);
                }
            }

            // A trailing % is appended for LIKE, so a prefix P matches any account name that
            // begins with P.
            using (MySqlCommand cmd =
                new MySqlCommand(
                    @"SELECT s.sub_account_id
                      FROM sub_accounts s
                      WHERE s.sub_account_name_ar LIKE @prefix
                      LIMIT 1",
                    conn,
                    tran))
            {
                cmd.Parameters.Add(
                    new MySqlParameter(
                        "@prefix",
                        MySqlDbType.VarChar)
                    {
                        Value = namePrefix + "%"
                    });

                object r = cmd.ExecuteScalar();

                if (r != null && r != DBNull.Value)
                {
                    return Convert.ToInt32(r);
                }
            }

            // The message names only the first two names; the prefix is not included.
            throw new InvalidOperationException(
                "لا يوجد حساب على الأقل " +
                primaryName +
                " داخل " +
                secondaryName +
                ".");
        }

        /// <summary>
        /// Builds meta_json with the keys that MapLetterOfCreditHeader reads back.
        /// </summary>
        private static JObject BuildMetaJson(LetterOfCreditHeader header)
        {
            // Dates are written as yyyy-MM-dd text and a missing latest shipping date as JSON
            // null. Status, code and id are not in the JSON and live only in their columns. Null
            // item or expense lists serialize as empty arrays, and both arrays must round-trip
            // through ToObject in MapLetterOfCreditHeader.
            return new JObject
            {
                ["lc_type"] = (int)header.LcType,
                ["bank_account_id"] = header.BankAccountId,
                ["expiry_date"] = header.ExpiryDate.ToString("yyyy-MM-dd"),
                ["latest_shipping_date"] = header.LatestShippingDate.HasValue
                    ? header.LatestShippingDate.Value.ToString("yyyy-MM-dd")
                    : null,
                ["allocation_method"] = (int)header.AllocationMethod,
                ["total_fob_amount"] = header.TotalFobAmount,
                ["total_expenses"] = header.TotalExpenses,
                ["total_landed_cost"] = header.TotalLandedCost,
                ["contra_reg_head_id"] = header.ContraRegHeadId,
                ["expense_reg_head_id"] = header.ExpenseRegHeadId,
                ["receipt_reg_head_id"] = header.ReceiptRegHeadId,
                ["expenses"] = JArray.FromObject(
                    header.Expenses ?? new List<LetterOfCreditEngine.LetterOfCreditExpense>()),
                ["items"] = JArray.FromObject(
                    header.Items ?? new List<LetterOfCreditEngine.LetterOfCreditItem>())
            };
        }

        /// <summary>
        /// Appends one detail row to the entry's Dt_Details table, so InitializeDetailsTable must
        /// have run first, as each caller does. Column names come from nameof on RegsDetail
        /// properties. Callers pass the amount on one side and 0 on the other; the row status is
        /// the text 1, the reference is empty, and a non-positive cost center is stored as 0.
        /// </summary>
        private void AddLcDetail(
            Regs reg,
            int accountId,
            decimal debit,
            decimal credit,
            string note,
            int lineNo,
            int costCenterId)
        {
            var row =
                reg.Dt_Details.NewRow();

            row[nameof(
                RegsDetail.SubAccID)] =
                accountId;

            row[nameof(
                RegsDetail.RegLineDebit)] =
                debit;

            row[nameof(
                RegsDetail.RegLineCredit)] =
                credit;

            row[nameof(
                RegsDetail.RegLineNotes)] =
                note;

            row[nameof(
                RegsDetail.RegLineStatus)] =
                "1";

            row[nameof(
                RegsDetail.RegLineNo)] =
                lineNo;

            row[nameof(
                RegsDetail.RegLineReference)] =
                string.Empty;

            row[nameof(
                RegsDetail.RegistrationCostCenterId)] =
                costCenterId > 0
                    ? costCenterId
                    : 0;

            reg.Dt_Details.Rows.Add(row);
        }

        #endregion [DB Helpers]
    }
}

namespace RalveDor.AppClasses.LettersOfCredit
{
    /// <summary>Posting types of a letter of credit: the goods and the capital-assets rule keys.</summary>
    public static class PostingTypes
    {
        /// <summary>
        /// Both keys are written as product_code by SaveLetterOfCredit according to the letter
        /// type; the goods key is also the posting type given to cost layers on receipt.
        /// </summary>
        public const string LetterOfCredit = RalveDor.AppForms.Settings.PostingRuleKeys.LetterOfCreditGoods;
        public const string CapitalLetterOfCredit = RalveDor.AppForms.Settings.PostingRuleKeys.LetterOfCreditAssets;
    }

    // Names their callers use whose values were not shipped: each returns its own name.
    public static class SettingsPostingTypes
    {
        /// <summary>
        /// Passed as postingKey to ResolvePostingAccount; being non-blank, each one sends the
        /// lookup to the settings service before the name fallbacks are tried.
        /// </summary>
        public const string CapitalLetterOfCreditOpeningFee = "CapitalLetterOfCreditOpeningFee";
        public const string InventoryFifo = "InventoryFifo";
        public const string LetterOfCreditOpeningFee = "LetterOfCreditOpeningFee";
    }
}
