/*
 * Dashboard enums and part keys: chart kinds and shapes, column and number kinds, KPI status,
 * series fields, tab codes and value states.
 */
namespace RalveDor.Classes
{
    public enum DashboardChartKind
    {
        Bar = 0,
        Line = 1,
        Area = 2,
        Donut = 3,
        HorizontalBar = 4,
    }

    /// <summary>
    /// This is not a renumbering of DashboardChartKind: Area is 2 there but 1 here, and Line has no
    /// shape. A cast between the two does not keep the name.
    /// </summary>
    public enum DashboardChartShape
    {
        Columns = 0,
        Area = 1,
        HorizontalBars = 2,
        Donut = 3,
    }

    public enum DashboardColumnKind
    {
        Text = 0,
        Money = 1,
        Quantity = 2,
        Count = 3,
        Percent = 4,
        Date = 5,
    }

    /// <summary>
    /// NotComputed (3) and Info (4) come after Weak, so a number above Weak does not mean a worse
    /// rating.
    /// </summary>
    public enum DashboardKpiStatus
    {
        Good = 0,
        Average = 1,
        Weak = 2,
        NotComputed = 3,
        Info = 4,
    }

    public enum DashboardNumberKind
    {
        Money = 0,
        Quantity = 1,
        Count = 2,
        Percent = 3,
    }

    /// <summary>
    /// String keys naming dashboard parts, each a literal starting with the dash. prefix.
    /// </summary>
    public static class DashboardParts
    {
        public const string FiscalYear = "dash.fiscalyear";
        public const string BalanceKpis = "dash.balancekpis";
        public const string OfficialTotals = "dash.officialtotals";
        public const string RegulatoryDeferral = "dash.regdeferral";
    }

    public enum DashboardSeriesField
    {
        Value = 0,
        Value2 = 1,
        Value3 = 2,
    }

    public enum DashboardTabCode
    {
        Overview = 0,
        Financial = 1,
        Projects = 2,
        Cash = 3,
        Debts = 4,
        Customers = 5,
        Items = 6,
        Currencies = 7,
        Suppliers = 8,
        Users = 9,
        Time = 10,
    }

    public enum DashboardValueState
    {
        Ok = 0,
        Unavailable = 1,
        NotApplicable = 2,
    }
}
