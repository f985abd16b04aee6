/*
 * Error category and severity for the app's error reporting, with project-wide Melrolia aliases.
 */
global using MelroliaErrorCategory = RalveDor.Models.DaqiqErrorCategory;
global using MelroliaErrorSeverity = RalveDor.Models.DaqiqErrorSeverity;
namespace RalveDor.Models
{
    /// <summary>
    /// General is 0 and so the default category; UNKNOWN is a separate member at 18.
    /// </summary>
    public enum DaqiqErrorCategory
    {
        General = 0,
        Validation = 1,
        Business = 2,
        Database = 3,
        Printing = 4,
        Posting = 5,
        Inventory = 6,
        Currency = 7,
        Concurrency = 8,
        Ui = 9,
        Accounting = 10,
        Security = 11,
        Reporting = 12,
        Startup = 13,
        Activation = 14,
        Integration = 15,
        Audit = 16,
        Data = 17,
        UNKNOWN = 18
    }

    /// <summary>
    /// Starts at 1, so 0 names no severity; numbers rise from Info 1 to Critical 4.
    /// </summary>
    public enum DaqiqErrorSeverity
    {
        Info = 1,
        Warning = 2,
        Error = 3,
        Critical = 4
    }
}
