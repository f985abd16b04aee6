/*
 * Combines the system-wide multi-currency switch from MultiCurrencyUiService with per-form actions
 * checked through PermissionService to answer currency questions for a form.
 */
using RalveDor.Permission;

namespace RalveDor.Classes
{
    /// <summary>
    /// Separates feature gates (multi-currency enabled) from actor capabilities (UseForeignCurrency / OverrideExchangeRate)
    /// so services can query policy without UI concerns.
    /// </summary>
    public sealed class DocumentCurrencyPermissionService
    {
        private readonly MultiCurrencyUiService _currencyUi;

        public DocumentCurrencyPermissionService(DatabaseAccess db)
        {
            _currencyUi = new MultiCurrencyUiService(db);
        }

        public bool IsFeatureAvailable()
        {
            return _currencyUi.IsCurrencyFeatureAvailable();
        }

        public bool IsSystemMultiCurrencyEnabled()
        {
            return _currencyUi.IsSystemMultiCurrencyEnabled();
        }

        public bool CanUseForeignCurrency(string formName)
        {
            // When multi-currency is off, this returns false whatever the user's rights, so
            // PermissionService is never asked.
            if (!IsSystemMultiCurrencyEnabled())
            {
                return false;
            }
            return PermissionService.Has(formName, PermAction.UseForeignCurrency);
        }

        public bool CanOverrideExchangeRate(string formName)
        {
            if (!IsSystemMultiCurrencyEnabled())
            {
                return false;
            }
            // Overriding a rate also needs foreign-currency use, so holding only
            // OverrideExchangeRate returns false; the system check runs again inside
            // CanUseForeignCurrency.
            if (!CanUseForeignCurrency(formName))
            {
                return false;
            }
            return PermissionService.Has(formName, PermAction.OverrideExchangeRate);
        }
    }
}
