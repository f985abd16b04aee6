/*
 * Keys and enums shared by the report screens: comparison column keys, validation, date and
 * comparison modes, output actions and results, gates, chip tones, column kinds and row kinds.
 */
using System;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public static class ComparisonKeys
    {
        public const string Current = "Current";
        public const string Previous = "Previous";
        public const string OpeningPrevious = "OpeningPrevious";
        public const string Change = "Change";
        public const string ChangePercent = "ChangePercent";
        /// <summary>Hidden layout property key and value named by RptComprehensiveIncomeComparison.cs: each returns its own name.</summary>
        public const string Layout = nameof(Layout);
        public const string StackedLayout = nameof(StackedLayout);
    }

    /// <summary>
    /// Clean, Ready, Valid, Verified and Success all equal Ok, and Empty equals None. Enum.ToString
    /// on Ok may therefore print any of these names, so compare by value.
    /// </summary>
    public enum ReportValidationStatus { None, Ok, Info, Warning, Danger, Clean = Ok, Ready = Ok, Valid = Ok, Verified = Ok, Success = Ok, Empty = None }

    public enum ReportDateMode { Range, AsOf }

    public enum ReportComparisonMode { Automatic, FiscalYear, None }

    public enum ReportOutputAction { Preview, Print, Pdf, Excel, Export }

    public enum ReportOutputStatus { Done, Cancelled, Denied, NoData, Failed }

    public enum ReportOfficialGate { None, ConfirmOnDanger, BlockOnDanger }

    /// <summary>
    /// Accent and Active equal Info and Caution equals Warning, so they share those tones; Neutral
    /// is 0, the default.
    /// </summary>
    public enum ReportChipTone { Neutral, Info, Success, Warning, Danger, Accent = Info, Active = Info, Caution = Warning }

    public enum ReportColumnKind { Text, Code, Amount, Percent, Date, Integer }

    public enum ReportCommandDensity { Full, Compact, Tiny }

    public enum ReportEmptyKind { Idle, NoData, Error }

    public enum ReportLookupKind { None, Store, ItemCategory, User, Item, CashBox }

    /// <summary>
    /// Several names share a value: GrandTotal is Grand; Document, Normal and Regular are Item;
    /// Summary, Totals, TotalsBalance and Opening are Total. A switch listing both Item and
    /// Document is a duplicate-case compile error.
    /// </summary>
    public enum StatementRowKind { Section, Header, Item, Deduct, Net, Total, Grand, Leaf, Detail, Subtotal, Row, Line, Level, Meta, Column, Diagnostic, Ledger, Aggregate, SubLedger, Entity, Parent, EntityGroup, GrandTotal = Grand,
        // Later names of the same kinds in the statement screens.
        Document = Item, Normal = Item, Regular = Item, Summary = Total, Totals = Total, TotalsBalance = Total, Opening = Total }
}
