using System.Collections.Generic;

namespace RalveDor.AppClasses.Accounts.Chart
{
    /// <summary>A chart-map line made of several families (NetLine, FixedCapitalRow...), walked by the chart map.</summary>
    public interface IChartFamilyGroup
    {
        IEnumerable<ChartFamily> Families();
    }
}
