namespace RalveDor.AppReports.Accounts
{
    // The classic menu checks these report screens by their class name (typeof(...).Name); the
    // screens themselves are the WPF hosts named beside each. Only the name is used.

    /// <summary>Journal book; the screen is FrmJournalBookWpfHost.</summary>
    public sealed class RptKashefRegs
    {
    }

    /// <summary>Trial balance; the screen is FrmTrialBalanceWpfHost.</summary>
    public sealed class RptKashefMizanMorajaa
    {
    }

    /// <summary>Balance sheet; the screens are FrmBalanceSheetWpfHost and FrmBalanceSheetInterimWpfHost.</summary>
    public sealed class RptBalanceSheetComparison
    {
    }
}

namespace RalveDor.AppReports.Inventory
{
    /// <summary>Stock by store; the screen is FrmInventoryByStoreSummaryWpfHost. Only the name is used.</summary>
    public sealed class RptInventoryByStoreSummary
    {
    }
}

namespace RalveDor.AppForms.Settings
{
    /// <summary>System log; the screen is FrmSystemLogWpfHost. Only the name is used.</summary>
    public sealed class FrmSystemLogViewer
    {
    }
}
