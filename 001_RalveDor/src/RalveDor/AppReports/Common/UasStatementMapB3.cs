/*
 * Defines chart-of-accounts families for an income statement report. Each family pairs a parent
 * account code with its child codes and is marked required or optional. AllFamilies passes this
 * class's own type to UasChartMap.EnumerateFamilies and returns the name and family pairs that
 * method yields.
 */
using RalveDor.AppClasses.Accounts.Chart;
using System.Collections.Generic;

namespace RalveDor.AppReports.Common
{
    public static class UasStatementMapB3
    {
        public static IEnumerable<KeyValuePair<string, ChartFamily>> AllFamilies()
        {
            return UasChartMap.EnumerateFamilies(typeof(UasStatementMapB3));
        }
        /// <summary>
        /// Only the activity revenue family (71, with children 7101 to 7104) is created required;
        /// the other seven are optional. In the numeric families, each child code extends its
        /// parent code, as 7401 sits under 74. Purchases and discounts instead uses A17101 as both
        /// parent and sole child.
        /// </summary>
        public static class IncomeStatement
        {
            //إيرادات الأنشطة (نشاط افتراضي)	71	7101–7104
            public static readonly ChartFamily ActivityRevenueCore = ChartFamily.CreateRequired("71",
                new string[] { "7101", "7102", "7103", "7104" });

            //أعمال منشأة للنفس	76	7601
            public static readonly ChartFamily SelfConstructedWorks = ChartFamily.CreateOptional("76", new[] { "7601" });

            //انتاج محول الى مخزن 	78	7801
            public static readonly ChartFamily ProductionTransferredToStores = ChartFamily.CreateOptional("78", new[] { "7801" });

            //مبيعات السكراب	75	7501
            public static readonly ChartFamily ScrapSales = ChartFamily.CreateOptional("75", new[] { "7501" });

            //مصروفات التشغيل : اجور تشغيل الانتاج	85	8501
            public static readonly ChartFamily ProductionFees = ChartFamily.CreateOptional("85", new[] { "8501" });

            //مصروفات التمويل	91	9111
            public static readonly ChartFamily FinanceCosts = ChartFamily.CreateOptional("91", new[] { "9111" });

            //إيرادات أخرى	74	7401، 7402
            public static readonly ChartFamily OtherRevenue = ChartFamily.CreateOptional("74",
                new[] { "7401", "7402" });

            //المشتريات والخصم المكتسب	A17101	A17101
            public static readonly ChartFamily PurchasesAndDiscounts = ChartFamily.CreateOptional("A17101", new[] { "A17101" });
        }
    }
}
