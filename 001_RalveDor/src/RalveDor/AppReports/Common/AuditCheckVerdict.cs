/*
 * Audit check results, numbered from Pass (0) to Critical (3).
 */
namespace RalveDor.AppReports.Common
{
    public enum AuditCheckVerdict
    {
        Pass = 0,
        Info = 1,
        Warning = 2,
        Critical = 3,
    }
}
