/*
 * Moves the whole balance of a clearing account to another account by posting a two-line journal
 * entry, and reports that account's current state. GetInfo resolves the clearing account through
 * the posting settings, then reads its display text and its balance. PostClearing checks its
 * arguments, calls GetInfo and checks the destination with a scalar query. It then reads the
 * balance again inside a transaction before it builds and posts the entry. Both methods stop early
 * when IsApplicable is false, which is the case when ChartStandardResolver.Current is Uas2026. The
 * audit record is written after the transaction, and a failure there is logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using RalveDor.AppClasses.Accounts.Chart;
using MySql.Data.MySqlClient;

namespace RalveDor.Models
{
    /// <summary>
    /// تصفية حسابات التسوية بين المشتريات والمواد - التصميم التقليدي فقط.
    /// التصميم 2026 يرسمل المصاريف في كلفة المخزون، وبالتالي لا يحتوي حساب تسوية متبقياً.
    /// </summary>
    public static class CapitalizedExpenseClearingService
    {
        /// <summary>
        /// Result of GetInfo. AccountID stays 0 when no account resolves. IsApplicable is set to
        /// false only on the early return for the excluded chart standard.
        /// </summary>
        public sealed class ClearingInfo
        {
            public int AccountID { get; set; }
            public string AccountDisplay { get; set; } = string.Empty;
            public decimal Balance { get; set; }
            public bool IsApplicable { get; set; } = true;
        }

        public const string NotApplicableMessage = "على الدليل المحاسبي الموحد 2026 تُرسمل مصاريف الشراء في كلفة المخزون مباشرة، فلا حساب وسيط يُصفّى.";

        /// <summary>
        /// Evaluated on every access, so a change in the resolved chart standard takes effect on
        /// the next call.
        /// </summary>
        public static bool IsApplicable => ChartStandardResolver.Current != ChartStandard.Uas2026;

        public static ClearingInfo GetInfo()
        {
            var info = new ClearingInfo();

            if (!IsApplicable)
            {
                info.IsApplicable = false;
                info.AccountDisplay = Localization2.UiStrings.Bet();
                return info;
            }

            var settings = new AppForms.Settings.PostingAccountSettingsService();
            // A non-positive ID means no clearing account resolved. The method then returns the
            // default empty display text and a zero balance.
            info.AccountID = settings.ResolveAccount(Localization2.UiStrings.BeU(), 0, Localization2.UiStrings.Beu());
            if (info.AccountID <= 0)
                return info;

            using (var db = new Classes.DatabaseAccess())
            {
                DataTable dt = db.GetData(Localization2.UiStrings.BeV(), new[] { new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = info.AccountID } });
                // When the lookup returns no row, the text falls back to a prefix followed by the
                // numeric ID. For example, ID 512 gives the prefix plus 512.
                info.AccountDisplay = dt.Rows.Count > 0
                    ? Convert.ToString(dt.Rows[0][Localization2.UiStrings.Bev()])
                    : Localization2.UiStrings.BCh() + info.AccountID;

                object balanceObj = db.ExecuteScalar(Localization2.UiStrings.BeW(), new[] { new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = info.AccountID } });
                // A null scalar counts as zero. The value is kept to four decimals, with halves
                // rounded away from zero, so 0.00005 becomes 0.0001.
                info.Balance = decimal.Round(Convert.ToDecimal(balanceObj ?? 0m), 4, MidpointRounding.AwayFromZero);
            }

            return info;
        }

        public static int PostClearing(int destinationAccountId, string reason, int userId)
        {
            if (!IsApplicable)
            {
                throw new InvalidOperationException(Localization2.UiStrings.Bet());
            }

            reason = (reason ?? string.Empty).Trim();
            // A null reason is treated as empty. After trimming, the reason must be at least ten
            // characters, so a null reason fails here.
            if (reason.Length < 10)
            {
                throw new InvalidOperationException(Localization2.UiStrings.Bew());
            }
            if (destinationAccountId <= 0)
            {
                throw new InvalidOperationException(Localization2.UiStrings.BeX());
            }

            var info = GetInfo();
            if (info.AccountID <= 0)
            {
                throw new InvalidOperationException(Localization2.UiStrings.Bex());
            }
            if (destinationAccountId == info.AccountID)
            {
                throw new InvalidOperationException(Localization2.UiStrings.BeY());
            }
            // A balance under one cent in magnitude, such as 0.004, counts as already cleared and
            // is rejected.
            if (Math.Abs(info.Balance) < 0.01m)
            {
                throw new InvalidOperationException(Localization2.UiStrings.Bey());
            }

            using (var db = new Classes.DatabaseAccess())
            {
                // A null result stops the clearing before any transaction starts, and so does a
                // result that converts to true.
                object okObj = db.ExecuteScalar(Localization2.UiStrings.BeZ(), new[] { new MySqlParameter(Localization2.UiStrings.adn(), MySqlDbType.Int32) { Value = destinationAccountId } });
                if (okObj == null)
                {
                    throw new InvalidOperationException(Localization2.UiStrings.Bez());
                }
                if (Convert.ToBoolean(okObj))
                {
                    throw new InvalidOperationException(Localization2.UiStrings.BFA());
                }
            }

            var regs = new Regs();
            int headId = 0;

            regs.xClsDb.InTransaction((conn, tx) =>
            {
                decimal currentBalance;
                // The balance is read again on the transaction's own connection and tx. The posted
                // amount comes from this read, not from the earlier GetInfo value.
                using (var cmd = new MySqlCommand(Localization2.UiStrings.BeW(), conn, tx))
                {
                    cmd.Parameters.AddWithValue(Localization2.UiStrings.adn(), info.AccountID);
                    currentBalance = Math.Round(Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m), 4, MidpointRounding.AwayFromZero);
                }

                if (Math.Abs(currentBalance) < 0.01m)
                {
                    throw new InvalidOperationException(Localization2.UiStrings.Lrn());
                }

                int fyId = new FiscalYear().EnsureOpenFiscalYearOrThrow(DateTime.Today, regs.xClsDb);
                var abs = Math.Abs(currentBalance);
                var note = Localization2.UiStrings.LrO() + info.AccountDisplay + Localization2.UiStrings.Lro() + abs.ToString(Localization2.UiStrings.hm()) + Localization2.UiStrings.bLX() + reason;

                // The sign of currentBalance picks the sides. For 1250.5, the clearing account is
                // credited 1250.5 and the destination is debited 1250.5. For -300, the clearing
                // account is debited 300 and the destination is credited 300. Both lines carry the
                // same amount, so the entry balances.
                var lines = new List<Regs.RegPostingLine>
                {
                    new Regs.RegPostingLine { AccID = info.AccountID, Debit = currentBalance < 0m ? abs : 0m, Credit = currentBalance > 0m ? abs : 0m, RegType = Localization2.UiStrings.EW(), Notes = note, NoPaper = Localization2.UiStrings.LrP(), LineNo = 1 },
                    new Regs.RegPostingLine { AccID = destinationAccountId, Debit = currentBalance > 0m ? abs : 0m, Credit = currentBalance < 0m ? abs : 0m, RegType = Localization2.UiStrings.EW(), Notes = note, NoPaper = Localization2.UiStrings.LrP(), LineNo = 2 },
                };

                headId = regs.PostFromLines(
                    Classes.ClsMain.Instance.GetRefCode(),
                    3,
                    note,
                    Localization2.UiStrings.Oa(),
                    userId,
                    fyId,
                    null,
                    DateTime.Now,
                    lines,
                    false,
                    tx);

                // A non-positive head ID is treated as a failed posting and is thrown from inside
                // the transaction body.
                if (headId <= 0)
                {
                    throw new InvalidOperationException(Localization2.UiStrings.Lrp());
                }
            });

            try
            {
                // The audit text uses the balance that GetInfo read before the transaction, not
                // currentBalance.
                new Classes.AuditTrailService().Log(
                    Localization2.UiStrings.BFa(),
                    Localization2.UiStrings.aEa(),
                    headId.ToString(),
                    Localization2.UiStrings.BFB() + info.AccountDisplay + Localization2.UiStrings.BFb() + Math.Abs(info.Balance).ToString(Localization2.UiStrings.hm()) + Localization2.UiStrings.BFC() + destinationAccountId + Localization2.UiStrings.ayq() + reason,
                    userId);
            }
            catch (Exception ex)
            {
                // An audit failure is logged here and swallowed, so an entry that was already
                // posted still returns its head ID.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Accounting,
                    Localization2.UiStrings.BFc(),
                    null,
                    Localization2.UiStrings.BFD(),
                    Localization2.UiStrings.BFd(),
                    null,
                    Localization2.UiStrings.aEa(),
                    headId.ToString());
            }

            return headId;
        }
    }
}
