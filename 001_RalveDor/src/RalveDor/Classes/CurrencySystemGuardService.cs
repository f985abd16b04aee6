/*
 * Decides whether the base currency may change, using the current base id from a
 * MultiCurrencyDbCompat built over the same DatabaseAccess. A change is allowed only while six
 * tables named in CurrencyModuleConstants are all empty, checked with one COUNT(*) per table.
 * BuildLockedMessage supplies the text for the refused case.
 */
using System;
using System.Globalization;

namespace RalveDor.Classes
{
    public sealed class CurrencySystemGuardService
    {
        private readonly DatabaseAccess _db;
        private readonly MultiCurrencyDbCompat _compat;

        public CurrencySystemGuardService(DatabaseAccess db)
        {
            _db = db ?? throw new ArgumentNullException(nameof(db));
            _compat = new MultiCurrencyDbCompat(_db);
        }

        public int ResolveCurrentBaseCurrencyId()
        {
            return _compat.ResolveBaseCurrencyId();
        }

        public bool HasAnyOperationalActivity()
        {
            // The || chain short-circuits, so counting stops at the first table that has rows.
            return CountRows(CurrencyModuleConstants.SalesInvoices) > 0L ||
                   CountRows(CurrencyModuleConstants.PurchaseInvoices) > 0L ||
                   CountRows(CurrencyModuleConstants.CashMovements) > 0L ||
                   CountRows(CurrencyModuleConstants.BankMovements) > 0L ||
                   CountRows(CurrencyModuleConstants.AccountingVouchers) > 0L ||
                   CountRows(CurrencyModuleConstants.InventoryDocuments) > 0L;
        }

        public bool CanChangeBaseCurrency(int requestedBaseCurrencyId)
        {
            int currentBaseCurrencyId = ResolveCurrentBaseCurrencyId();
            // A non-positive id, or the id already in use as base, is treated as no change and
            // allowed even when activity exists.
            if (requestedBaseCurrencyId <= 0 || requestedBaseCurrencyId == currentBaseCurrencyId)
            {
                return true;
            }
            return !HasAnyOperationalActivity();
        }

        public bool CanChangeBaseFlag(int editingCurrencyId, bool requestedIsBase)
        {
            int currentBaseCurrencyId = ResolveCurrentBaseCurrencyId();
            // A non-positive editing id is treated as a new currency: it may always be non-base,
            // but may be marked base only with no activity.
            if (editingCurrencyId <= 0)
            {
                return !requestedIsBase || !HasAnyOperationalActivity();
            }

            // With base 3, editing 5 with true sets a new base and editing 3 with false removes
            // it; any other combination leaves the base as it is and passes.
            bool setsNewBase = requestedIsBase && editingCurrencyId != currentBaseCurrencyId;
            bool removesExistingBase = editingCurrencyId == currentBaseCurrencyId && !requestedIsBase;
            if (!setsNewBase && !removesExistingBase)
            {
                return true;
            }

            return !HasAnyOperationalActivity();
        }

        public string BuildLockedMessage()
        {
            return "لا يمكن تغيير العملة الأساسية بعد وجود حركات تشغيل أو محاسبة رسمية أو خزنة أو بنوك أو بضائع.";
        }

        private long CountRows(string tableName)
        {
            // The table name is checked as a SQL identifier because it is concatenated into the
            // query text and cannot be bound as a parameter.
            string safe = DatabaseAccess.EnsureSafeSqlIdentifier(tableName, "جدول العملات");
            object value = _db.ExecuteScalar("SELECT COUNT(*) FROM " + safe + ";", null);
            // The boxed COUNT type varies by provider, so each known type is converted; null or
            // DBNull counts as zero.
            if (value == null || value == DBNull.Value)
            {
                return 0L;
            }
            if (value is long)
            {
                return (long)value;
            }
            if (value is int)
            {
                return (int)value;
            }
            if (value is decimal)
            {
                return decimal.ToInt64((decimal)value);
            }
            ulong unsigned;
            if (value is ulong)
            {
                unsigned = (ulong)value;
                // Counts above long.MaxValue clamp to long.MaxValue instead of wrapping negative,
                // so the > 0 test still sees activity.
                if (unsigned <= long.MaxValue)
                {
                    return (long)unsigned;
                }
                return long.MaxValue;
            }
            long parsed;
            // Any other type is parsed from its invariant text; text that does not parse counts as
            // zero and so reads as no activity.
            if (long.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out parsed))
            {
                return parsed;
            }
            return 0L;
        }
    }
}
