/*
 * Keeps the acc_tree2 chart of accounts consistent when an account gains or loses children. A
 * parent becomes a header (is_header=1) only if no posting references it. It goes back to a
 * posting account once its last child leaves, unless UasChart2026Catalog marks its code as a
 * header. DescribePostingUsage builds the readable list of referencing modules by probing each
 * table and column in PostingUsages plus two group tables, and PrepareParentForChild uses that
 * list to refuse the change. Every method runs on the caller's connection and transaction, so the
 * checks and updates commit or roll back together.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using RalveDor.AppClasses.Accounts.Chart;
using MySql.Data.MySqlClient;
using RalveDor.Models;

namespace RalveDor.AppClasses.Accounts
{
    public static class AccountHierarchyRules
    {
        /// <summary>
        /// Each entry holds a table, a column, a user-facing label and, optionally, extra SQL
        /// appended to the WHERE clause. Several entries share a label (bank, items_genralinfo,
        /// ware_genralinfo) and are reported once.
        /// </summary>
        private static readonly string[][] PostingUsages = new[]
        {
            new[] { "cust_master", "account_id", "العملاء" },
            new[] { "suppliers", "category_id", "الموردون" },
            new[] { "sales_invoice_hdr", "cus_account_id", "فواتير البيع" },
            new[] { "purch_invoice_hdr", "sup_account_id", "فواتير الشراء" },
            new[] { "purch_invoice_hdr", "deb_account_id", "فواتير الشراء - الحساب المدين" },
            new[] { "purch_return_bill_hdr", "deb_account_id", "مرتجع الشراء" },
            new[] { "purch_return_bill_hdr", "cred_account_id", "مرتجع الشراء - الحساب الدائن" },
            new[] { "pos_invoice_hdr", "Account_ID", "المبيعات النقطية", " AND `Account_ID` IS NOT NULL" },
            new[] { "pos_invoice", "Account_ID", "نقاط البيع" },
            new[] { "inv_dockey", "sales_dbt_account_id", "حركة المخزون" },
            new[] { "voucher_dockey", "Account_ID", "سندات الصندوق" },
            new[] { "daily_jor_docdata", "Account_ID", "قيود اليومية" },
            new[] { "sanads", "osool_account_id", "السندات" },
            new[] { "caset_dockey", "cred_account_id", "سندات الفروع" },
            new[] { "caset_dockey", "deb_account_id2", "سندات الفروع - الحساب المدين" },
            new[] { "opc_detailed_dockey", "op_cat_deb", "التحويل بين الحسابات" },
            new[] { "opc_dockey", "cred_account_id", "التحويلات المركبة" },
            new[] { "bills_dockey", "bank_id", "أوراق القبض والدفع - البنك" },
            new[] { "bills_dockey", "doubtful_collecting_account_id", "أوراق القبض والدفع - مشكوك في تحصيلها" },
            new[] { "bills_dockey", "remit_bank_account_id", "أوراق القبض والدفع - برسم التحصيل" },
            new[] { "bills_dockey", "discount_account_id", "أوراق القبض والدفع - الخصم" },
            new[] { "bills_dockey", "protested_account_id", "أوراق القبض والدفع - المحتجة" },
            new[] { "terminals", "depit_id", "الصناديق" },
            new[] { "reconciliation_statement", "reconcilliation_account_id", "الملاحظات الختامية" },
            new[] { "item_set_or_associated_dockey", "debit_idd", "برامج ومعاملات مخصصة - الحساب المدين" },
            new[] { "item_set_or_associated_dockey", "cost_draf_account_id_before", "برامج ومعاملات مخصصة - التكلفة قبل" },
            new[] { "item_set_or_associated_dockey", "cost_draf_account_id_after", "برامج ومعاملات مخصصة - التكلفة بعد" },
            new[] { "item_set_or_associated_dockey", "return_account_id", "برامج ومعاملات مخصصة - المرتجع" },
            new[] { "bank", "b_account_id", "الحسابات البنكية" },
            new[] { "bank", "c_account_id", "الحسابات البنكية" },
            new[] { "bank", "bank_account_id", "الحسابات البنكية" },
            new[] { "items_genralinfo", "machine_enter_acnt_id", "الأصناف" },
            new[] { "items_genralinfo", "machine_out_acnt_id", "الأصناف" },
            new[] { "items_genralinfo", "cost_acnt_id", "الأصناف" },
            new[] { "ware_genralinfo", "sales_account_id", "إعدادات البرنامج" },
            new[] { "ware_genralinfo", "sales_returns_account_id", "إعدادات البرنامج" },
            new[] { "ware_genralinfo", "sales_invoice_cost_account_id", "إعدادات البرنامج" },
            new[] { "ware_genralinfo", "sales_invoice_tax_account_id", "إعدادات البرنامج" },
            new[] { "sanads_movements", "Account_ID", "حركات السندات" },
            new[] { "items_makeupex_rq", "debit_idd", "تركيب الأصناف" },
            new[] { "items_makeupex_rq", "credit_idd", "تركيب الأصناف" },
            new[] { "items_makeup_rq", "credit_idd", "تجميع الأصناف" },
            new[] { "supporting_license", "supporting_licence_cus_account", "التراخيص الداعمة" },
            new[] { "pos_station", "cus_id", "محطات البيع" },
            new[] { "case_defcategory_store", "cus_id", "الحسابات الافتتاحية" },
            new[] { "case_defcategory_store", "sup_id", "الحسابات الافتتاحية" },
            new[] { "purch_invoice_expense_rq", "sup_id", "مصروفات الشراء" },
            new[] { "gcratecase3", "sup_id", "أسعار الصرف" }
        };

        /// <summary>
        /// Returns null when nothing references the account. Otherwise it returns one joined string
        /// of module labels, followed by the debit-group and credit-group names the account belongs
        /// to.
        /// </summary>
        public static string DescribePostingUsage(MySqlConnection con, MySqlTransaction tx, int accountId)
        {
            var modules = new List<string>();

            foreach (var usage in PostingUsages)
            {
                // Missing tables or columns are skipped, so the same list works on databases that
                // lack some of them.
                if (!ColumnExists(con, tx, usage[0], usage[1]))
                    continue;

                string mod = usage.Length > 3 ? usage[3] : string.Empty;
                // Example for the pos_invoice_hdr entry: SELECT COUNT(1) FROM `pos_invoice_hdr`
                // WHERE `Account_ID`=@AccountId AND `Account_ID` IS NOT NULL.
                string sql = $"SELECT COUNT(1) FROM `{usage[0]}` WHERE `{usage[1]}`=@AccountId{mod}";
                // The Contains check keeps a shared label from appearing twice.
                if (CountSql(con, tx, sql, accountId) > 0 && !modules.Contains(usage[2]))
                    modules.Add(usage[2]);
            }

            if (TableExists(con, tx, "account_group_det"))
            {
                using (var cmd = new MySqlCommand(
                    "SELECT g.Grp_Name FROM account_group_det d JOIN account_group_chart g ON g.Id = d.Grp_ID WHERE d.Account_ID=@AccountId",
                    con, tx))
                {
                    cmd.Parameters.AddWithValue("@AccountId", accountId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        // One prefixed entry is added per matching group row; these are not
                        // de-duplicated.
                        while (reader.Read())
                            modules.Add("مجموعة مدينة: " + Convert.ToString(reader[0], CultureInfo.InvariantCulture));
                    }
                }
            }

            if (TableExists(con, tx, "gassat"))
            {
                using (var cmd = new MySqlCommand(
                    "SELECT g.Grp_Name FROM gassat d JOIN account_group_chart g ON g.Id = d.Grp_ID WHERE d.Account_ID=@AccountId",
                    con, tx))
                {
                    cmd.Parameters.AddWithValue("@AccountId", accountId);
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                            modules.Add("مجموعة دائنة: " + Convert.ToString(reader[0], CultureInfo.InvariantCulture));
                    }
                }
            }

            // Null signals "unused", which is what PrepareParentForChild tests for.
            return modules.Count == 0 ? null : string.Join("، ", modules.ToArray());
        }

        /// <summary>
        /// Turns the parent into a header account before a child is attached, or throws a
        /// user-facing error if it cannot.
        /// </summary>
        public static void PrepareParentForChild(MySqlConnection con, MySqlTransaction tx, int parentId)
        {
            if (con == null) throw new ArgumentNullException("con");
            // A non-positive id is treated as having no parent, so there is nothing to prepare.
            if (parentId <= 0) return;

            string code = null;
            string name = null;
            bool isHeader = false;

            using (var cmd = new MySqlCommand(
                "SELECT AcCode, AcName, is_header FROM acc_tree2 WHERE AcID=@AccountId",
                con, tx))
            {
                cmd.Parameters.AddWithValue("@AccountId", parentId);
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        code = Convert.ToString(reader[0], CultureInfo.InvariantCulture);
                        name = Convert.ToString(reader[1], CultureInfo.InvariantCulture);
                        // Only a stored 1 counts as header; NULL or any other value is treated as
                        // a posting account.
                        isHeader = reader[2] != DBNull.Value && Convert.ToInt32(reader[2], CultureInfo.InvariantCulture) == 1;
                    }
                }
            }

            // Convert.ToString turns a NULL AcCode into an empty string, so code stays null only
            // when no row was found.
            if (code == null)
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException("الحساب الأب غير موجود."));

            // An existing header needs no usage check and no update.
            if (isHeader)
                return;

            // Usage is checked only when an account would change from posting to header; a
            // referenced account cannot become a parent.
            string usage = DescribePostingUsage(con, tx, parentId);
            if (usage != null)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "لا يمكن تحويل الحساب الأب " + code + " - " + name +
                    " إلى حساب فرعي لأنه مستخدم في: " + usage +
                    ". يجب استعمال حساب فرعي بديل قبل تنفيذ هذا التحويل."));
            }

            using (var cmd = new MySqlCommand("UPDATE acc_tree2 SET is_header=1 WHERE AcID=@AccountId", con, tx))
            {
                cmd.Parameters.AddWithValue("@AccountId", parentId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Reverts the former parent to a posting account after a child is moved away or removed,
        /// but only when no children remain.
        /// </summary>
        public static void SettleParentAfterChildLeft(MySqlConnection con, MySqlTransaction tx, int parentId)
        {
            if (con == null) throw new ArgumentNullException("con");
            if (parentId <= 0) return;

            int children = CountSql(con, tx, "SELECT COUNT(1) FROM acc_tree2 WHERE parent=@AccountId", parentId);
            // Any remaining child keeps the parent a header.
            if (children > 0) return;

            string code;
            using (var cmd = new MySqlCommand("SELECT AcCode FROM acc_tree2 WHERE AcID=@AccountId", con, tx))
            {
                cmd.Parameters.AddWithValue("@AccountId", parentId);
                object value = cmd.ExecuteScalar();
                // A missing account or NULL code leaves the flag as it is.
                if (value == null || value == DBNull.Value)
                    return;
                code = Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
            }

            RalveDor.AppClasses.Accounts.Chart.UasChart2026Entry entry;
            // Codes the catalog lists as headers stay headers even with no children.
            if (UasChart2026Catalog.TryGet(code, out entry) && entry != null && entry.IsHeader)
                return;

            using (var cmd = new MySqlCommand("UPDATE acc_tree2 SET is_header=0 WHERE AcID=@AccountId", con, tx))
            {
                cmd.Parameters.AddWithValue("@AccountId", parentId);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns 0 both for a top-level account (NULL parent) and for an id not found in
        /// acc_tree2.
        /// </summary>
        public static int CurrentParentOf(MySqlConnection con, MySqlTransaction tx, int accountId)
        {
            using (var cmd = new MySqlCommand(
                "SELECT IFNULL(parent, 0) FROM acc_tree2 WHERE AcID=@AccountId",
                con, tx))
            {
                cmd.Parameters.AddWithValue("@AccountId", accountId);
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Counts accounts that have at least one child but are not flagged as headers; a NULL
        /// is_header counts as 0. DISTINCT makes each such parent count once.
        /// </summary>
        public static int CountLeafAccountsWithChildren(MySqlConnection con, MySqlTransaction tx)
        {
            return CountSql(con, tx,
                @"SELECT COUNT(1)
              FROM acc_tree2 p
              INNER JOIN (SELECT DISTINCT parent FROM acc_tree2 WHERE parent > 0) c ON c.parent=p.AcID
              WHERE IFNULL(p.is_header,0)=0 AND p.AcID<>@AccountId", 0);
        }

        private static int CountSql(MySqlConnection con, MySqlTransaction tx, string sql, int accountId)
        {
            using (var cmd = new MySqlCommand(sql, con, tx))
            {
                cmd.Parameters.AddWithValue("@AccountId", accountId);
                object value = cmd.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Looks only in the current schema (DATABASE()), using the caller's transaction.
        /// </summary>
        private static bool TableExists(MySqlConnection con, MySqlTransaction tx, string tableName)
        {
            using (var cmd = new MySqlCommand(
                @"SELECT COUNT(1) FROM INFORMATION_SCHEMA.TABLES
  WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME=@TableName",
                con, tx))
            {
                cmd.Parameters.AddWithValue("@TableName", tableName);
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }

        /// <summary>
        /// Same current-schema lookup as TableExists, matched on both table and column name.
        /// </summary>
        private static bool ColumnExists(MySqlConnection con, MySqlTransaction tx, string tableName, string columnName)
        {
            using (var cmd = new MySqlCommand(
                @"SELECT COUNT(1) FROM INFORMATION_SCHEMA.COLUMNS
  WHERE TABLE_SCHEMA=DATABASE() AND TABLE_NAME=@TableName AND COLUMN_NAME=@ColumnName",
                con, tx))
            {
                cmd.Parameters.AddWithValue("@TableName", tableName);
                cmd.Parameters.AddWithValue("@ColumnName", columnName);
                return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
            }
        }
    }
}
