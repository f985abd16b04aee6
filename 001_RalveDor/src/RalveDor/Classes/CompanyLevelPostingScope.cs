/*
 * Temporarily switches the session's current cost center to company level (0) for the life of a
 * using block, and puts the saved value back on disposal.
 */
using System;
using App;

namespace RalveDor.Classes
{
    public sealed class CompanyLevelPostingScope : IDisposable
    {
        private const int CompanyCostCenterId = 0;
        private readonly int _sessionCostCenterId;
        private readonly bool _overridden;

        public CompanyLevelPostingScope()
        {
            AppSettings2 settings = AppSettings2.Default;
            if (settings == null)
                return;

            _sessionCostCenterId = settings.CurrentCostCenterID;
            // Only an actual change is recorded; if the session was already at 0 or settings were
            // missing, Dispose leaves the setting untouched.
            _overridden = _sessionCostCenterId != CompanyCostCenterId;
            if (_overridden)
                settings.CurrentCostCenterID = CompanyCostCenterId;
        }

        public void Dispose()
        {
            if (_overridden && AppSettings2.Default != null)
                AppSettings2.Default.CurrentCostCenterID = _sessionCostCenterId;
        }
    }
}
