/*
 * Two import stages run on each imported row, both on the save context's open transaction so their
 * SQL commits or rolls back with the rest of the row. ScalePluStage checks a PLU column before
 * saving, then writes the value to itemunit after the core rows are posted, zero-padded to the
 * latest numbering rule's length; ReverseIdentityArtifacts sets it back to NULL.
 * ServiceAccountsStage resolves revenue and expense account codes to ids after posting and inserts
 * a services row, or only warns when the item already has one. Problems found in Validate are
 * appended to ctx.Errors, while problems found while saving are thrown as exceptions.
 */
using System;
using RalveDor.AppForms.Invoice;
using RalveDor.Models;
using MySql.Data.MySqlClient;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>
    /// Per-unit PLU column value into itemunit.ScalePLU.
    /// Only scale items may carry a value, and it must be digits only. Values shorter than the
    /// PLU length of the numbering rules are left-padded with zeros.
    /// </summary>
    public sealed class ScalePluStage : QuickRowStageBase
    {
        public const string FieldPlu = "ScalePLU";

        /// <summary>
        /// Effective item type that may carry a PLU; any other type with a non-empty PLU fails
        /// ValidatePluValue.
        /// </summary>
        private const int ScaleItemType = 5;

        public override string Name => "Scale PLU";

        /// <summary>
        /// Field is "PLU", the same key that Validate and AfterCorePosted pass to ReadText; it is
        /// not the FieldPlu constant.
        /// </summary>
        public static QuickImportColumn[] Columns() => new[]
        {
            new QuickImportColumn
            {
                Header = "PLU",
                LegacyHeader = "PLU",
                Field = "PLU",
                HelpText = "رقم الميزان لهذا العنصر ووحدته بعد ترك أول خانتين وؤضع مسافه مكانها"
            }
        };

        /// <summary>
        /// An empty PLU yields no error for any item type, so the column is optional even for scale
        /// items.
        /// </summary>
        public override void Validate(QuickRowCheckContext ctx)
        {
            if (ctx == null) return;
            string plu = ReadText(ctx.SourceRow, "PLU");
            string err = ValidatePluValue(plu, ctx.ItemName, ctx.EffectiveItemType);
            if (err != null) ctx.Errors.Add(err);
        }

        public override void AfterCorePosted(QuickRowSaveContext ctx)
        {
            // Without a posted item unit id there is no itemunit row to update, so the stage does
            // nothing.
            if (ctx == null || ctx.ItemUnitId <= 0) return;

            string plu = ReadText(ctx.SourceRow, "PLU");
            if (plu.Length == 0) return;

            // The same check as Validate runs again at save time, but a failure is thrown here
            // instead of being collected.
            string err = ValidatePluValue(plu, ctx.ItemName, ctx.EffectiveItemType);
            if (err != null) throw new InvalidOperationException(err);

            int kindMasterId;
            int pluDigits;
            ReadKindMasterNumberingRules(ctx.Transaction, out kindMasterId, out pluDigits);

            // A missing numbering rule row stops the save even when the PLU itself is valid.
            if (kindMasterId <= 0)
                throw new InvalidOperationException(
                    "العنصر " + ctx.ItemName + ": لا يمكن تحديد قاعدة ترقيم الاصناف لانه لا يوجد رقم قاعدة." + Environment.NewLine +
                    "تأكد من وجود قاعدة افتراضيه بالمسلسل المضبوط في جدول Qr الخاص بالموازين");

            // Example: with pluDigits 5, "42" becomes "00042", while "123456" is already long
            // enough and stays as is; a pluDigits of 0 turns padding off.
            string pluToStore = pluDigits > 0 && plu.Length < pluDigits
                ? plu.PadLeft(pluDigits, '0')
                : plu;

            try
            {
                // The padded value is written onto the posted unit row inside the caller's
                // transaction.
                using (MySqlCommand cmd = new MySqlCommand(
                    "UPDATE itemunit SET ScalePLU=@plu " +
                    "WHERE ID=@iu", ctx.Transaction.Connection, ctx.Transaction))
                {
                    cmd.Parameters.Add(new MySqlParameter("@iu", MySqlDbType.Int32) { Value = ctx.ItemUnitId });
                    cmd.Parameters.Add(new MySqlParameter("@ikm", MySqlDbType.Int32) { Value = kindMasterId });
                    cmd.Parameters.Add(new MySqlParameter("@plu", MySqlDbType.VarChar) { Value = pluToStore });
                    cmd.Parameters.Add(new MySqlParameter("@pluUserName", MySqlDbType.VarChar)
                    {
                        Value = (string.IsNullOrWhiteSpace(ctx.ItemName) ? (object)DBNull.Value : ctx.ItemName.Trim())
                    });
                    cmd.ExecuteNonQuery();
                }
            }
            catch (MySqlException dupEx) when (dupEx.Number == 1062)
            {
                // MySQL error 1062 is a duplicate key error, meaning another unit already holds
                // this PLU; it is rethrown as a user-facing message that wraps the original
                // exception.
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                    "العنصر " + ctx.ItemName + " فأن رقم الميزان " + pluToStore +
                    " مستخدم سابقآ." + Environment.NewLine +
                    "عليك تغيير جدول الميزان او حذف عنصر الميزان المكرر.", dupEx));
            }
        }

        /// <summary>
        /// Returns null when the value is acceptable, otherwise an error text. An empty value
        /// passes for every type. For a scale item every character must satisfy char.IsDigit, so
        /// "12A" fails, and digits from other Unicode scripts also pass. A non-empty value on any
        /// other type always fails.
        /// </summary>
        private static string ValidatePluValue(string plu, string itemName, int effectiveItemType)
        {
            if (string.IsNullOrEmpty(plu)) return null;
            if (effectiveItemType == ScaleItemType)
            {
                for (int i = 0; i < plu.Length; i++)
                {
                    if (!char.IsDigit(plu[i]))
                        return "العنصر " + itemName + " فأن رقم الميزان " + plu +
                               " يجب أن يكون ارقاما فقط.";
                }
                return null;
            }
            return "العنصر " + itemName + " فأن عمود الميزان يجب أن يتكون من بادئة، ثم مسافة، ثم أرقام. " +
                   "القيمة المرسلة هي: " + plu + "." + Environment.NewLine +
                   "عليك استخدام حرف آخر للرقم المسلسل للمجموعة أو العنصر، واترك الرقم المسلسل حصريآ بأرقام.";
        }

        /// <summary>
        /// Clears the PLU of one unit inside the given transaction and does nothing when there is
        /// no transaction or no valid unit id.
        /// </summary>
        public override void ReverseIdentityArtifacts(
            MySqlTransaction transaction,
            int itemId,
            int itemUnitId)
        {
            if (transaction == null || itemUnitId <= 0) return;

            using (MySqlCommand cmd = new MySqlCommand(
                "UPDATE itemunit SET ScalePLU=NULL WHERE ID=@iu",
                transaction.Connection,
                transaction))
            {
                cmd.Parameters.Add(new MySqlParameter("@iu", MySqlDbType.Int32) { Value = itemUnitId });
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the most recent itmemastertakkm row id and PLU digits (0 if unknown).
        /// </summary>
        private static void ReadKindMasterNumberingRules(
            MySqlTransaction txn,
            out int kindMasterId,
            out int pluDigits)
        {
            // Both values stay 0 when the table has no rows, and AfterCorePosted treats that as no
            // rule.
            kindMasterId = 0;
            pluDigits = 0;
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT ID, NLPLU FROM itmemastertakkm ORDER BY ID DESC LIMIT 1", txn.Connection, txn))
            using (MySqlDataReader r = cmd.ExecuteReader())
            {
                // Only the row with the highest ID is read, so that row alone decides the padding.
                if (r.Read())
                {
                    kindMasterId = Convert.ToInt32(r["ID"]);
                    // A NULL NLPLU gives 0, which turns padding off.
                    pluDigits = r["NLPLU"] == DBNull.Value ? 0 : Convert.ToInt32(r["NLPLU"]);
                }
            }
        }
    }

    /// <summary>
    /// Service item accounts: resolves the revenue and expense account codes of a row
    /// and writes them to the services table.
    /// </summary>
    public sealed class ServiceAccountsStage : QuickRowStageBase
    {
        public const string FieldRevenueCode = "RevenueAccCode";
        public const string FieldExpenseCode = "ExpenseAccCode";

        public override string Name => "Service accounts";

        public static QuickImportColumn[] Columns() => new[]
        {
            new QuickImportColumn
            {
                Header = "كود حساب الايراد (الخدمة) RevenueAccCode",
                LegacyHeader = "RevenueAccCode",
                Field = "RevenueAccCode",
                HelpText = "كود حساب الايراد للخدمه"
            },
            new QuickImportColumn
            {
                Header = "كود حساب المصروف (الخدمة) ExpenseAccCode",
                LegacyHeader = "ExpenseAccCode",
                Field = "ExpenseAccCode",
                HelpText = "كود حساب المصروف الخاص بالخدمه"
            }
        };

        /// <summary>
        /// There are no pre-save checks; every account rule is applied in AfterCorePosted.
        /// </summary>
        public override void Validate(QuickRowCheckContext ctx)
        {
        }

        public override void AfterCorePosted(QuickRowSaveContext ctx)
        {
            if (ctx == null || ctx.ItemId <= 0) return;

            string revCode = ReadText(ctx.SourceRow, "RevenueAccCode");
            string expCode = ReadText(ctx.SourceRow, "ExpenseAccCode");

            // When both codes are empty the row is accepted for non-service items and refused for
            // service items.
            if (revCode.Length == 0 && expCode.Length == 0)
            {
                if (ctx.EffectiveItemType == (int)ItemType.Services)
                    throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(
                        "العنصر " + ctx.ItemName + " نوعه خدمه ولذلك يجب تحديد حسابات الايراد والمصروف." + Environment.NewLine +
                        "لم تدخل الحسابات فيجب تغيير نوع الصنف او تحديد حساب الايراد والمصروف."));
                return;
            }

            // Any code on a non-service item is an error, even if only one of the two codes is
            // filled.
            if (ctx.EffectiveItemType != (int)ItemType.Services)
                throw new InvalidOperationException(
                    "العنصر " + ctx.ItemName + " غير مصنف كخدمه لذلك لا يمكن أن يكون له حساب ايراد الخدمه" + Environment.NewLine +
                    "عليك تغيير نوع العنصر الى خدمه أو حذف الحساب الخاص بالايراد والمصروف");

            InvoiceItemBehaviorResolverService behavior = new InvoiceItemBehaviorResolverService();
            // Each code is resolved separately: an empty code gives 0 and an unknown code throws,
            // so one of the two ids may still be 0 below.
            int revenueId = ResolveServiceAccount(behavior, revCode, ctx.ItemName, "كود حساب الايراد");
            int expenseId = ResolveServiceAccount(behavior, expCode, ctx.ItemName, "كود حساب المصروف");

            // An existing services row is left untouched and only a warning is added, so importing
            // the same item again does not insert a second row.
            if (HasServicesRow(ctx.Transaction, ctx.ItemId))
            {
                ctx.AddWarning(
                    "العنصر " + ctx.ItemName + " لديه سجل في services توجد لك ثلاث اختيارات فقط." + Environment.NewLine +
                    "١- اما أن تعطي تنبيه ما بعد النسخ كصنف خدمات مع حسابات ايراد ومصروف اذا أعطيتها قيم." + Environment.NewLine +
                    "٢- أو تقوم بحذف سجل العنصر في جدول  services." + Environment.NewLine +
                    "٣- أو تقوم باستخدام أداة تصليح اخرى موجودة في هذا الملف لمسح جميع السجلات غير المتطابقة في جدول services ولكن هذا قد يحذف حسابات موجوده فعليآ.");
                return;
            }

            // UseFullInfo is 1 only when the expense account resolved and the revenue account did
            // not. For example, an empty revenue code with a found expense code gives 1, and two
            // found codes give 0.
            bool hasUseful = expenseId > 0 && revenueId <= 0;
            using (MySqlCommand cmd = new MySqlCommand(
                "INSERT INTO services (ItemId, RevenueAccId, ExpenseAccId, Remarks, UseFullInfo) " +
                "VALUES (@iid, @rev, @exp, @rem, @useful)", ctx.Transaction.Connection, ctx.Transaction))
            {
                cmd.Parameters.Add(new MySqlParameter("@iid", MySqlDbType.Int32) { Value = ctx.ItemId });
                // Ids of 0 or less are stored as NULL rather than 0.
                cmd.Parameters.Add(new MySqlParameter("@rev", MySqlDbType.Int32)
                {
                    Value = (revenueId > 0 ? (object)revenueId : DBNull.Value)
                });
                cmd.Parameters.Add(new MySqlParameter("@exp", MySqlDbType.Int32)
                {
                    Value = (expenseId > 0 ? (object)expenseId : DBNull.Value)
                });
                // The Remarks value records that the row came from the quick import.
                cmd.Parameters.Add(new MySqlParameter("@rem", MySqlDbType.VarChar) { Value = "QuickItemImport" });
                cmd.Parameters.Add(new MySqlParameter("@useful", MySqlDbType.Int32) { Value = (hasUseful ? 1 : 0) });
                cmd.ExecuteNonQuery();
            }
        }

        private static int ResolveServiceAccount(
            InvoiceItemBehaviorResolverService behavior,
            string code,
            string itemName,
            string label)
        {
            // A blank or whitespace-only code returns 0 without a lookup.
            if (string.IsNullOrWhiteSpace(code)) return 0;
            // The lookup is made by code with 0 as its second argument, and any result of 0 or
            // less is treated as not found.
            int id = behavior.ResolveAccountIdByCode(code, 0);
            if (id <= 0)
                throw new InvalidOperationException(
                    "العنصر " + itemName + ": الحساب الموجود في عمود " + label +
                    " والذي قيمته = " + code + " غير موجود في دليل الحسابات" + Environment.NewLine +
                    "لا يمكن تسجيله كخدمة في الجدول كقيمة فارغة");
            return id;
        }

        private static bool HasServicesRow(MySqlTransaction txn, int itemId)
        {
            using (MySqlCommand cmd = new MySqlCommand(
                "SELECT 1 FROM services WHERE ItemId=@i LIMIT 1", txn.Connection, txn))
            {
                cmd.Parameters.Add(new MySqlParameter("@i", MySqlDbType.Int32) { Value = itemId });
                object res = cmd.ExecuteScalar();
                // ExecuteScalar returns null when no row matches, and the DBNull check covers a
                // null column value.
                return res != null && res != DBNull.Value;
            }
        }
    }
}
