/*
 * Integration tests that insert their own rows straight into the shared test database with
 * MySql.Data commands, then run the program's cost-center, chart, journal and voucher classes
 * against those rows and check what the classes read back. Each database test calls TestDb.Apply
 * first. Each one tags its names and codes with a random ten-character string so that runs can
 * share one database, and it deletes what it inserted in a finally block. Tests that depend on the
 * signed-in company change a program setting through reflection and restore the saved value
 * afterwards. The tests from the expense catalog onward need no database: they build DataTables, a
 * spreadsheet or a lookup editor in memory.
 */
using System;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor;
using RalveDor.AppClasses.Accounts.Chart;
using RalveDor.AppClasses.Expenses;
using RalveDor.AppClasses.Revenues;
using RalveDor.Models;
using Xunit;

namespace RalveDor.Tests
{
    /// <summary>
    /// Rules the accounts and ledger jobs rest on, through the program's own classes: the cost centers
    /// (CostCenter), the chart's duplicate check and root code (Account), the journal lines (Regs) and
    /// the vouchers (Sanad) on MariaDB, plus the expense/revenue account catalogs and voucher types.
    /// </summary>
    public class AccountsTests
    {
        /// <summary>
        /// Every test here opens its own connection with this string; the classes under test
        /// connect on their own.
        /// </summary>
        private static readonly string Conn = TestDb.ConnectionString;

        private static long Exec(MySqlConnection con, string sql, params object[] values)
        {
            using (var cmd = new MySqlCommand(sql, con))
            {
                // Parameter names are built from the loop index, so the SQL text must use @p0
                // upward in the same order as the values are passed.
                for (int i = 0; i < values.Length; i++)
                    cmd.Parameters.AddWithValue("@p" + i, values[i]);
                cmd.ExecuteNonQuery();
                return cmd.LastInsertedId;
            }
        }

        /// <summary>The signed-in company (AppSettings2.CompanyID, internal to the program), as the sign-in sets it.</summary>
        private static int Company
        {
            // Both accessors fetch the settings object again on each access, so a value set here
            // is what the program's classes read on their next call.
            get { return (int)Settings()["CompanyID"]; }
            set { Settings()["CompanyID"] = value; }
        }

        /// <summary>
        /// Finds the App.AppSettings2 type in the assembly that holds CostCenter and reads its
        /// static Default property by reflection. If the type or the property were missing, the
        /// chained calls would throw a NullReferenceException instead of returning null.
        /// </summary>
        private static System.Configuration.ApplicationSettingsBase Settings() =>
            (System.Configuration.ApplicationSettingsBase)typeof(CostCenter).Assembly.GetType("App.AppSettings2")
                .GetProperty("Default").GetValue(null);

        /// <summary>
        /// Ten hex characters taken from a new Guid. They are added to names and codes so that rows
        /// from other runs do not collide, and so that the cleanup LIKE patterns and EndsWith
        /// filters can find this run's rows again.
        /// </summary>
        private static string Tag() => Guid.NewGuid().ToString("N").Substring(0, 10);

        /// <summary>A cost center row as FrmCostCenter lists it: its business entity (name, code) and the center.</summary>
        private static int AddCenter(MySqlConnection con, int companyId, string name, string code, string type, int? parentId)
        {
            // The business entity goes in first because the center reuses the entity's
            // auto-increment id as its CostCenterID. The code is stored on both rows.
            int id = (int)Exec(con, "INSERT INTO businessentity (BusinessCompanyID, BusinessEntityNameAr, BusinessEntityCodeAr) VALUES (@p0, @p1, @p2)", companyId, name, code);
            // A missing parent is written as DBNull so that the column holds SQL NULL rather than
            // zero, which is how the root center is stored.
            Exec(con, "INSERT INTO costcenter (CostCenterID, CostCenterCode, CostCenterType, ParentCostCenterID) VALUES (@p0, @p1, @p2, @p3)",
                id, code, type, parentId.HasValue ? (object)parentId.Value : DBNull.Value);
            return id;
        }

        /// <summary>
        /// Cleans up in dependent-first order: centers, then entities, then the company row. The
        /// first statement must run while the entities still exist, because it finds the centers
        /// through them.
        /// </summary>
        private static void DropCenters(MySqlConnection con, params int[] companies)
        {
            foreach (int c in companies)
            {
                // The multi-table DELETE removes only the costcenter rows (alias cc);
                // businessentity serves only to select them by company.
                Exec(con, "DELETE cc FROM costcenter cc JOIN businessentity eb ON eb.BusinessEntityID = cc.CostCenterID WHERE eb.BusinessCompanyID = @p0", c);
                Exec(con, "DELETE FROM businessentity WHERE BusinessCompanyID = @p0", c);
                Exec(con, "DELETE FROM businesscompany WHERE BusinessCompanyID = @p0", c);
            }
        }

        /// <summary>The cost-center screen lists the company's centers with their Arabic type and parent, and numbers the next one.</summary>
        [Fact]
        public void CostCentersOfTheCompanyAreListedAndNumbered()
        {
            TestDb.Apply();
            // The current company is saved here so the finally block can restore it for any later
            // test that reads the same setting.
            int savedCompany = Company;
            string tag = Tag();
            using (var con = new MySqlConnection(Conn))
            {
                con.Open();
                // A fresh company isolates this test's centers, because Data_Get lists only the
                // signed-in company's rows.
                int company = (int)Exec(con, "INSERT INTO businesscompany (BusinessCompanyNameAr) VALUES (@p0)", "co-" + tag);
                try
                {
                    var center = new CostCenter();
                    // Type codes come from MapTypeFromArabic rather than literals, so the stored
                    // values are whatever the class maps the Arabic names to. The listing is then
                    // expected to map them back to the same Arabic text.
                    string general = center.MapTypeFromArabic("عام");
                    int root = AddCenter(con, company, "root-" + tag, "8100001", general, null);
                    int child = AddCenter(con, company, "child-" + tag, "8100002", center.MapTypeFromArabic("معاملات"), root);
                    // The company is switched only after the inserts, because AddCenter takes the
                    // company explicitly and only the listing depends on the setting.
                    Company = company;

                    center.Data_Get();
                    // Exactly two rows shows that the listing holds nothing but this new company's
                    // centers.
                    Assert.Equal(2, center.Dt_Get.Rows.Count);
                    DataRow first = center.Dt_Get.Select("CenterName = 'root-" + tag + "'").Single();
                    DataRow second = center.Dt_Get.Select("CenterName = 'child-" + tag + "'").Single();
                    Assert.Equal("8100001", first["CenterCode"]);
                    Assert.Equal("عام", first["CenterTypeAr"]);
                    Assert.Equal("معاملات", second["CenterTypeAr"]);
                    // ParentID may come back as another numeric type, so it is converted before it
                    // is compared with the int id.
                    Assert.Equal(root, Convert.ToInt32(second["ParentID"]));

                    // The next code follows the highest numeric code, across companies.
                    Assert.True(int.Parse(center.GenerateNextCenterCode()) > 8100002);

                    // Another company's list does not show them.
                    Company = company + 1000000;
                    // An id one million above the new company's id is taken as one no company
                    // uses, so the same Data_Get call must now return an empty table.
                    center.Data_Get();
                    Assert.Empty(center.Dt_Get.Rows);
                }
                finally
                {
                    // Restored before the rows are dropped, and also when an assertion above has
                    // failed.
                    Company = savedCompany;
                    DropCenters(con, company);
                }
            }
        }

        /// <summary>The save checks refuse a parent that is the center itself, one of its descendants, a missing one or another company's, and a repeated name of the same type.</summary>
        [Fact]
        public void CostCenterParentAndDuplicateChecksRefuseMistakes()
        {
            TestDb.Apply();
            int savedCompany = Company;
            string tag = Tag();
            using (var con = new MySqlConnection(Conn))
            {
                con.Open();
                int company = (int)Exec(con, "INSERT INTO businesscompany (BusinessCompanyNameAr) VALUES (@p0)", "co-" + tag);
                // The second company owns a center that must be refused as a parent for this
                // company's centers.
                int other = (int)Exec(con, "INSERT INTO businesscompany (BusinessCompanyNameAr) VALUES (@p0)", "other-" + tag);
                try
                {
                    var center = new CostCenter();
                    string general = center.MapTypeFromArabic("عام");
                    // The centers form the chain a → b → c. Here a is the root, so c is a
                    // descendant of a two levels down, which the cycle case below uses.
                    int a = AddCenter(con, company, "a-" + tag, "a" + tag, general, null);
                    int b = AddCenter(con, company, "b-" + tag, "b" + tag, general, a);
                    int c = AddCenter(con, company, "c-" + tag, "c" + tag, general, b);
                    int foreign = AddCenter(con, other, "f-" + tag, "f" + tag, general, null);
                    Company = company;

                    // The arguments are (parent, center): putting c under a is allowed, and an
                    // accepted choice leaves the message empty.
                    Assert.True(center.IsValidParentSelection(a, c, out string ok));
                    Assert.Equal(string.Empty, ok);
                    // A null parent means the center has no parent, and that is accepted.
                    Assert.True(center.IsValidParentSelection(null, a, out _));

                    // In the second call, c as the parent of a would close the loop a → b → c → a.
                    Assert.False(center.IsValidParentSelection(a, a, out string self));
                    Assert.False(center.IsValidParentSelection(c, a, out string cycle));
                    // int.MaxValue is used as an id that no center has, which gives the
                    // missing-parent case.
                    Assert.False(center.IsValidParentSelection(int.MaxValue, a, out string missing));
                    Assert.False(string.IsNullOrEmpty(self));
                    // Three distinct messages show that the self, descendant and missing-parent
                    // cases are each reported separately.
                    Assert.Equal(3, new[] { self, cycle, missing }.Distinct().Count());
                    Assert.False(center.IsValidParentSelection(foreign, a, out string otherCompany));
                    Assert.Equal("مركز التكلفة المختار ينتمي لشركة مختلفة", otherCompany);

                    // The same name under the same type is a duplicate, under another type it is not.
                    center.CenterName = "  b-" + tag + " ";
                    center.CenterType = "عام";
                    // Normalize runs before the checks, and the insert check then finds b even
                    // though the name carries spaces at both ends.
                    center.Normalize();
                    Assert.True(center.IsDuplicateForInsert());
                    // With CenterID set to b, the update check does not count b's own row, so its
                    // own name is not a duplicate.
                    center.CenterID = b;
                    Assert.False(center.IsDuplicateForUpdate());
                    // Changing only the type and normalising again frees the same name, so
                    // duplicates are judged per name and type together.
                    center.CenterType = "معاملات";
                    center.Normalize();
                    Assert.False(center.IsDuplicateForInsert());
                }
                finally
                {
                    Company = savedCompany;
                    DropCenters(con, company, other);
                }
            }
        }

        /// <summary>A new account's name or code that is taken is a duplicate (the name compared as it is stored), and a root account gets a free code.</summary>
        [Fact]
        public void ChartRefusesTakenNamesAndCodesAndNumbersARootAccount()
        {
            TestDb.Apply();
            string tag = Tag();
            using (var con = new MySqlConnection(Conn))
            {
                con.Open();
                try
                {
                    // Both codes start with "t" plus the tag, so the LIKE pattern in the finally
                    // block removes both; the second code is the first with a trailing 1.
                    Exec(con, "INSERT INTO tblaccounts (AccountCode, AccLevel, AccountName, IsMainAccount) VALUES (@p0, 1, @p1, 1), (@p2, 2, @p3, 0)",
                        "t" + tag, "cash " + tag, "t" + tag + "1", "bank " + tag);
                    // The name has extra spaces at both ends and in the middle, yet it still
                    // matches the stored name "cash <tag>".
                    var account = new Account { AccountCode = "x" + tag, AccountName = "  cash   " + tag + " " };
                    Assert.True(account.IsDuplicateForInsert());
                    // A free name with a free code passes. Giving the account the second row's
                    // code then makes it a duplicate again, so the code is checked on its own,
                    // apart from the name.
                    account.AccountName = "safe " + tag;
                    Assert.False(account.IsDuplicateForInsert());
                    account.AccountCode = "t" + tag + "1";
                    Assert.True(account.IsDuplicateForInsert());

                    var root = new Account();
                    // Get_AccCode fills AccountCode on an account with no parent. The code is
                    // parsed as a long, so it must be all digits and above zero, and the count
                    // query confirms that no stored account holds it yet.
                    root.Get_AccCode();
                    Assert.True(long.Parse(root.AccountCode) > 0);
                    Assert.Equal(0L, Convert.ToInt64(new MySqlCommand("SELECT COUNT(*) FROM tblaccounts WHERE AccountCode = '" + root.AccountCode + "'", con).ExecuteScalar()));
                }
                finally
                {
                    // One pattern removes every account this run inserted.
                    Exec(con, "DELETE FROM tblaccounts WHERE AccountCode LIKE @p0", "t" + tag + "%");
                }
            }
        }

        /// <summary>A new account's phone that an existing account holds as "(021) 555-12" is a duplicate of "02155512".</summary>
        [Fact]
        public void AccountPhoneWithClosingParenthesisIsADuplicate()
        {
            TestDb.Apply();
            string tag = Tag();
            using (var con = new MySqlConnection(Conn))
            {
                con.Open();
                try
                {
                    // The stored phone keeps its brackets, space and dash, while the search passes
                    // the digits with a single space. The match on that pair shows that the guard
                    // compares the digits alone.
                    int id = (int)Exec(con, "INSERT INTO regaccounts (AccountCode, AccountName, Phone) VALUES (@p0, @p1, '(021) 555-12')", "r" + tag, "shop " + tag);
                    var hit = RalveDor.Classes.AccountDuplicateGuard.Find(null, "new " + tag, "021 55512");
                    Assert.NotNull(hit);
                    // The hit reports which existing row matched, by its id.
                    Assert.Equal(id, hit.ExistingAccountID);
                }
                finally
                {
                    Exec(con, "DELETE FROM regaccounts WHERE AccountCode = @p0", "r" + tag);
                }
            }
        }

        /// <summary>An entry's lines load in order without the deleted one, with their totals; an unbalanced entry fails the balance check, and a used code is a duplicate.</summary>
        [Fact]
        public void JournalEntryLinesLoadWithTheirTotalsAndBalance()
        {
            TestDb.Apply();
            string tag = Tag();
            using (var con = new MySqlConnection(Conn))
            {
                con.Open();
                // Two accounts from acc_tree. The assertions check their names through the
                // detail_acc column.
                long cash = Exec(con, "INSERT INTO acc_tree (acc_code, acc_name) VALUES (@p0, @p1)", "c" + tag, "cash " + tag);
                long sales = Exec(con, "INSERT INTO acc_tree (acc_code, acc_name) VALUES (@p0, @p1)", "s" + tag, "sales " + tag);
                long balanced = Exec(con, "INSERT INTO transaction_head (reg_head_code, reg_acc_id) VALUES (@p0, @p1)", "J" + tag, cash);
                // This head carries a deletion date, so its code counts as free in the duplicate
                // check below, although its lines are still read by head id.
                long unbalanced = Exec(con, "INSERT INTO transaction_head (reg_head_code, reg_acc_id, reg_deleted_date) VALUES (@p0, @p1, NOW())", "D" + tag, cash);
                try
                {
                    // reg_m holds the debit and reg_d the credit, as the unbalanced entry below
                    // shows: its debit of 100 sits in reg_m and its credit of 99.5 in reg_d.
                    const string line = "INSERT INTO transaction_details (reg_head_id, reg_serial, reg_acc_id, reg_m, reg_d, reg_notes, reg_deleted_date) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6)";
                    // The serials go in out of order (2 before 1), and serial 3 is marked deleted.
                    // The load must therefore sort by serial and leave out deleted lines.
                    Exec(con, line, balanced, 2, sales, 0m, 150.25m, "sale", DBNull.Value);
                    Exec(con, line, balanced, 1, cash, 150.25m, 0m, "cash in", DBNull.Value);
                    Exec(con, line, balanced, 3, cash, 99m, 0m, "removed", DateTime.Now);
                    Exec(con, line, unbalanced, 1, cash, 100m, 0m, "cash", DBNull.Value);
                    Exec(con, line, unbalanced, 2, sales, 0m, 99.5m, "sale", DBNull.Value);

                    var regs = new Regs { RegHeadID = (int)balanced };
                    regs.Data_Get_Details();
                    Assert.Equal(2, regs.Dt_Details.Rows.Count);
                    // Row 0 is serial 1 (cash), although it was inserted second, which proves the
                    // sort.
                    Assert.Equal("cash " + tag, regs.Dt_Details.Rows[0]["detail_acc"]);
                    Assert.Equal("sales " + tag, regs.Dt_Details.Rows[1]["detail_acc"]);
                    // The deleted line of 99 is not counted: the debit stays at 150.25 rather than
                    // 249.25, and it equals the credit.
                    Assert.Equal(150.25m, regs.GetTotalDebit());
                    Assert.Equal(150.25m, regs.GetTotalCredit());
                    Assert.True(regs.ValidateBalance());

                    var off = new Regs { RegHeadID = (int)unbalanced };
                    off.Data_Get_Details();
                    // A debit of 100 against a credit of 99.5 leaves 0.5, so ValidateBalance
                    // returns false.
                    Assert.Equal(100m - 99.5m, off.GetTotalDebit() - off.GetTotalCredit());
                    Assert.False(off.ValidateBalance());

                    // A code in use is a duplicate; a deleted entry's code is free again.
                    Assert.True(new Regs { RegHeadCode = "J" + tag }.IsDuplicateForInsert());
                    // The "D" code belongs to the head with a deletion date, so it is not taken.
                    Assert.False(new Regs { RegHeadCode = "D" + tag }.IsDuplicateForInsert());
                    // The same code, given together with the id of its own head, is not a
                    // duplicate on update.
                    Assert.False(new Regs { RegHeadCode = "J" + tag, RegHeadID = (int)balanced }.IsDuplicateForUpdate());
                }
                finally
                {
                    // Lines are deleted before heads, and heads before accounts, so no row is left
                    // pointing at a removed parent.
                    Exec(con, "DELETE FROM transaction_details WHERE reg_head_id IN (@p0, @p1)", balanced, unbalanced);
                    Exec(con, "DELETE FROM transaction_head WHERE reg_head_id IN (@p0, @p1)", balanced, unbalanced);
                    Exec(con, "DELETE FROM acc_tree WHERE acc_id IN (@p0, @p1)", cash, sales);
                }
            }
        }

        /// <summary>The tree journal template's summary row totals the debit and credit columns over all rows.</summary>
        [Fact]
        public void TreeJournalTemplateTotalsTheDebitAndCreditColumns()
        {
            // A unique file name in the temp folder keeps parallel runs apart, and the finally
            // block deletes the file.
            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "tree-" + Tag() + ".xlsx");
            var nodes = new System.Collections.Generic.List<RalveDor.AppClasses.TreeJournal.TreeJournalNode>
            {
                new RalveDor.AppClasses.TreeJournal.TreeJournalNode { AccountId = 1, AccountCode = "101", AccountName = "cash", Debit = 100m },
                new RalveDor.AppClasses.TreeJournal.TreeJournalNode { AccountId = 2, AccountCode = "401", AccountName = "sales", Credit = 60m }
            };
            try
            {
                RalveDor.AppClasses.TreeJournal.TreeSheetJournalExcelService.ExportTemplate(
                    new RalveDor.AppClasses.TreeJournal.TreeJournalTemplateOptions { OutputPath = path }, nodes, null);
                using (var book = new ClosedXML.Excel.XLWorkbook(path))
                {
                    // The formulas are recalculated so that the summary cells hold values computed
                    // from the two node rows, rather than whatever was cached in the file.
                    book.RecalculateAllFormulas();
                    var sheet = book.Worksheet(RalveDor.AppClasses.TreeJournal.TreeSheetJournalExcelService.DataSheetName);
                    // Row 4 is the summary row: column 3 holds the total debit of 100, column 6
                    // the total credit of 60, and column 8 their difference, 100 − 60 = 40.
                    Assert.Equal(100d, sheet.Cell(4, 3).Value.GetNumber());
                    Assert.Equal(60d, sheet.Cell(4, 6).Value.GetNumber());
                    Assert.Equal(40d, sheet.Cell(4, 8).Value.GetNumber());
                }
            }
            finally
            {
                System.IO.File.Delete(path);
            }
        }

        /// <summary>The quick voucher screen lists the vouchers newest first and opens one by id; a code in use is refused; the lines add up.</summary>
        [Fact]
        public void VouchersAreListedOpenedByIdAndCheckedForTakenCodes()
        {
            TestDb.Apply();
            string tag = Tag();
            using (var con = new MySqlConnection(Conn))
            {
                con.Open();
                // Cash box 7, center 3 and user 1 are fixed in the SQL text, while the reference,
                // code, date, type and notes vary per voucher; the opened voucher is later checked
                // against all of them.
                const string head = "INSERT INTO accsanad (ShRef, ShCode, ShDate, ShType, ShCashBoxID, ShNotes, CenterID, UserID) VALUES (@p0, @p1, @p2, @p3, 7, @p4, 3, 1)";
                long receipt = Exec(con, head, 9001L, "R" + tag, new DateTime(2026, 3, 2), SanadTypePolicy.Receipt, "receipt " + tag);
                // The payment has the later date and also the later id.
                long payment = Exec(con, head, 9002L, "P" + tag, new DateTime(2026, 3, 5), SanadTypePolicy.Payment, "payment " + tag);
                try
                {
                    var sanad = new Sanad();
                    sanad.Data_Get();
                    // The shared table may hold other vouchers, so only the rows whose code ends
                    // with this run's tag are kept, in the order Data_Get returned them.
                    var ours = sanad.Dt_Get.Rows.Cast<DataRow>().Where(r => Convert.ToString(r["ShCode"]).EndsWith(tag)).ToList();
                    Assert.Equal(2, ours.Count);
                    // The payment coming first puts the newer voucher at the top of the list.
                    Assert.Equal("P" + tag, ours[0]["ShCode"]);

                    // Only ShID is set before Data_Get_WithID, which loads the other fields from
                    // the stored row.
                    var opened = new Sanad { ShID = (int)receipt };
                    opened.Data_Get_WithID();
                    Assert.Equal("R" + tag, opened.ShCode);
                    Assert.Equal(SanadTypePolicy.Receipt, opened.ShType);
                    Assert.Equal(9001L, opened.ShRef);
                    Assert.Equal(3, opened.CenterID);
                    Assert.Equal(7, opened.ShCashBoxID);

                    // Its own code is taken for a new voucher but not when it updates itself.
                    // After switching to the payment's code, the update check finds the other
                    // voucher.
                    Assert.True(opened.IsDuplicateForInsert());
                    Assert.False(opened.IsDuplicateForUpdate());
                    opened.ShCode = "P" + tag;
                    Assert.True(opened.IsDuplicateForUpdate());

                    opened.AddDetailRow(11, 40.5m, "a");
                    opened.AddDetailRow(12, 59.5m, "b");
                    // The two detail amounts add up: 40.5 + 59.5 = 100.
                    Assert.Equal(100m, opened.GetTotalAmount());
                }
                finally
                {
                    Exec(con, "DELETE FROM accsanad WHERE ShID IN (@p0, @p1)", receipt, payment);
                }
            }
        }
        /// <summary>
        /// Builds a table with a string code, an int id and a string name, using column names the
        /// caller chooses, so one helper serves both the expense and the revenue catalogs. The rows
        /// array is read three items at a time as code, id and name, so its length must be a
        /// multiple of three.
        /// </summary>
        private static DataTable SubAccounts(string codeColumn, string idColumn, string nameColumn, params object[] rows)
        {
            var table = new DataTable();
            table.Columns.Add(codeColumn, typeof(string));
            table.Columns.Add(idColumn, typeof(int));
            table.Columns.Add(nameColumn, typeof(string));
            for (int i = 0; i < rows.Length; i += 3)
                table.Rows.Add(rows[i], rows[i + 1], rows[i + 2]);
            return table;
        }

        [Fact]
        public void ExpenseEntryTakesTheCategorysFirstCodeThatExists()
        {
            // The name is given padded and in capitals and still finds the category.
            ExpenseCategory food = ExpenseCategoryCatalog.Find(" FOOD ");
            Assert.NotNull(food);
            // Only the second guide code of "food" exists, and a stray account comes first in the table.
            DataTable accounts = SubAccounts("AccountCode", "IdT_SubAccount", "AccountName",
                "99", 5, "other", " " + food.AccountCodes[1] + " ", 41, "meals");
            // Resolution picks id 41 although the padded code sits second in the table. Codes are
            // therefore trimmed and matched by value, not by row position.
            ExpenseAccountResolution r = ExpenseCategoryCatalog.Resolve(food, accounts);
            Assert.True(r.IsResolved);
            Assert.Equal(41, r.AccountId);
            Assert.Equal(food.AccountCodes[1], r.AccountCode);
            // FromGuideCode marks a match on one of the category's own codes, as opposed to an
            // account the user picked.
            Assert.True(r.FromGuideCode);

            // Once the first guide code exists too, it wins whatever the row order.
            accounts.Rows.Add(food.AccountCodes[0], 40, "food");
            // The first guide code, added last, still wins, so the priority follows the order of
            // AccountCodes and not the order of the rows.
            Assert.Equal(40, ExpenseCategoryCatalog.Resolve(food, accounts).AccountId);
        }

        [Fact]
        public void ExpenseEntryLeavesUnknownOrMissingChoicesUnresolved()
        {
            // The table holds a single account with id 7, which the user-choice calls below are
            // checked against.
            DataTable accounts = SubAccounts("AccountCode", "IdT_SubAccount", "AccountName", "1", 7, "cash");
            Assert.Null(ExpenseCategoryCatalog.Find("no-such-category"));
            Assert.False(ExpenseCategoryCatalog.Resolve(null, accounts).IsResolved);
            // FromUserChoice resolves only an id that is present in the table: 0 and 8 fail, and 7
            // succeeds without being flagged as a guide-code match.
            Assert.False(ExpenseCategoryCatalog.FromUserChoice(0, accounts).IsResolved);
            Assert.False(ExpenseCategoryCatalog.FromUserChoice(8, accounts).IsResolved);
            ExpenseAccountResolution chosen = ExpenseCategoryCatalog.FromUserChoice(7, accounts);
            Assert.Equal(7, chosen.AccountId);
            Assert.False(chosen.FromGuideCode);
            // Without the id column there is nothing to resolve, and no exception.
            var noId = new DataTable();
            noId.Columns.Add("AccountCode");
            // The table has a code column but no id column, so the first category has nothing to
            // resolve to.
            Assert.False(ExpenseCategoryCatalog.Resolve(ExpenseCategoryCatalog.All[0], noId).IsResolved);
        }

        [Fact]
        public void RevenueEntryResolvesByCodePriorityAndSkipsDeletedRows()
        {
            RevenueCategory salary = RevenueCategoryCatalog.Find("Salary");
            // The revenue catalog reads the columns Code, ID and Name, unlike the expense table's
            // names.
            DataTable accounts = SubAccounts("Code", "ID", "Name",
                salary.AccountCodes[0], 11, "first", salary.AccountCodes[1], 12, "second");
            // AcceptChanges makes the rows Unchanged, so the Delete below marks row 0 as Deleted
            // and keeps it in the table instead of removing an Added row outright. The resolver
            // must skip that row and fall back to the second code, id 12.
            accounts.AcceptChanges();
            Assert.Equal(11, RevenueCategoryCatalog.Resolve(salary, accounts).AccountId);
            accounts.Rows[0].Delete();
            Assert.Equal(12, RevenueCategoryCatalog.Resolve(salary, accounts).AccountId);
            // A negative id is not resolved.
            Assert.False(RevenueCategoryCatalog.FromUserChoice(-1, accounts).IsResolved);
        }

        [Fact]
        public void VoucherTypesNameReceiptPaymentAndOthers()
        {
            // There are exactly two named types. AllTypes lists payment first and receipt second,
            // and GetTypeName returns each entry's Value.
            Assert.Equal(2, SanadTypePolicy.AllTypes.Count);
            Assert.Equal(SanadTypePolicy.AllTypes[0].Value, SanadTypePolicy.GetTypeName(SanadTypePolicy.Payment));
            Assert.Equal(SanadTypePolicy.AllTypes[1].Value, SanadTypePolicy.GetTypeName(SanadTypePolicy.Receipt));
            // A type number outside the list still gets a name that contains the number.
            Assert.Contains("7", SanadTypePolicy.GetTypeName(7));
            string sql = SanadTypePolicy.BuildTypeSqlCase("h.ShType");
            // BuildTypeSqlCase wraps the given column in a SQL CASE expression whose first branch
            // is WHEN 1 and which closes with END, so it can be embedded in a SELECT.
            Assert.StartsWith("CASE h.ShType WHEN 1 THEN ", sql);
            Assert.EndsWith(" END", sql);
        }

        [Fact]
        public void ChartAnalyticCodesAreTheParentPlusZeroAndOneDigit()
        {
            // An analytic code is the parent code followed by exactly two digits, the first of
            // them zero. "1130" + "05" passes, "1130" + "15" fails on the non-zero digit, "1130" +
            // "5" fails on the length, and null fails without throwing.
            Assert.True(UasChart2026Catalog.IsAnalyticSuffix("113005", "1130"));
            Assert.False(UasChart2026Catalog.IsAnalyticSuffix("113015", "1130"));
            Assert.False(UasChart2026Catalog.IsAnalyticSuffix("11305", "1130"));
            Assert.False(UasChart2026Catalog.IsAnalyticSuffix(null, "1130"));
        }

        /// <summary>
        /// An account lookup set up with the balance column (AccountLookupUiHelper, as the account
        /// pickers call it) still shows that column when its popup opens.
        /// </summary>
        [Fact]
        public void AccountLookupKeepsItsBalanceColumnWhenThePopupOpens()
        {
            var accounts = new DataTable();
            // The columns are named by the localized strings so that the names match the ones the
            // helper looks up.
            foreach (var name in new[] { Localization2.UiStrings.z(), Localization2.UiStrings.aa(), Localization2.UiStrings.ab(), Localization2.UiStrings.ac(), Localization2.UiStrings.ad() })
                accounts.Columns.Add(name);
            using (var editor = new DevExpress.XtraEditors.GridLookUpEdit())
            {
                editor.Properties.DataSource = accounts;
                // The helper is applied before ShowPopup, so the assertion shows whether opening
                // the popup keeps the column layout the helper set.
                AccountLookupUiHelper.ApplyCompactAccountLookup(editor, true);
                editor.ShowPopup();
                Assert.True(editor.Properties.View.Columns[Localization2.UiStrings.ad()].Visible);
            }
        }

        /// <summary>
        /// The first search in an account lookup adds its search columns to the source table and
        /// leaves the table's unsaved edits, deletions and new rows pending for a later save.
        /// </summary>
        [Fact]
        public void AccountLookupSearchKeepsUnsavedRowsPending()
        {
            var accounts = new DataTable();
            accounts.Columns.Add(Localization2.UiStrings.z());
            accounts.Columns.Add(Localization2.UiStrings.aa());
            foreach (var code in new[] { "1", "2", "3" })
                accounts.Rows.Add(code, "صندوق " + code);
            // AcceptChanges first, followed by one edit, one deletion and one addition, gives the
            // four rows four different states.
            accounts.AcceptChanges();
            accounts.Rows[0][1] = "بنك";
            accounts.Rows[1].Delete();
            accounts.Rows.Add("4", "مصرف");

            // EnsureNormalizedColumns is private and static, so it is invoked by reflection with
            // the table as its only argument.
            typeof(AccountLookupUiHelper).GetMethod("EnsureNormalizedColumns", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { accounts });

            // In row order the states are Modified, Deleted, Unchanged and Added. A call to
            // AcceptChanges or RejectChanges on the table would have reset all of them.
            Assert.Equal(new[] { DataRowState.Modified, DataRowState.Deleted, DataRowState.Unchanged, DataRowState.Added }, accounts.Rows.Cast<DataRow>().Select(r => r.RowState).ToArray());
        }
    }
}
