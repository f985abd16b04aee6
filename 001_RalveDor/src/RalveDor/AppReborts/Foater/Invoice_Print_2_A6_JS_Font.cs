/*
 * Holds read-only data for invoice output: a totals row, a named set of colors, and the labels and
 * keys that describe one invoice kind. Palette and kind objects can be filled only inside this
 * assembly through internal setters, and both fall back to other text in ToString.
 */
using System.Drawing;

namespace RalveDor.AppReborts.Foater
{
    /// <summary>
    /// Immutable: all four values are fixed by the constructor.
    /// </summary>
    public sealed class ModernTotalsEntry
    {
        public ModernTotalsEntry(ModernTotalsField field, string caption, decimal amount, bool isFinal)
        {
            Field = field;
            Caption = caption;
            Amount = amount;
            IsFinal = isFinal;
        }

        public ModernTotalsField Field { get; }

        public string Caption { get; }

        public decimal Amount { get; }

        public bool IsFinal { get; }
    }

    public sealed class ModernInvoicePalette
    {
        public string Id { get; internal set; }

        public string DisplayName { get; internal set; }

        public Color Primary { get; internal set; }

        public Color Accent { get; internal set; }

        public Color Deep { get; internal set; }

        public Color Rule { get; internal set; }

        public Color Soft { get; internal set; }

        public Color Border { get; internal set; }

        public Color TableLine { get; internal set; }

        public Color AccentSoft { get; internal set; }

        public Color AccentInk { get; internal set; }

        /// <summary>
        /// Falls back from DisplayName to Id to an empty string, so it never returns null.
        /// </summary>
        public override string ToString()
        {
            return DisplayName ?? Id ?? string.Empty;
        }
    }

    public sealed class ModernInvoiceKindInfo
    {
        public ModernInvoiceKind Kind { get; internal set; }

        public string DisplayName { get; internal set; }

        public string Title { get; internal set; }

        public string PartyLabel { get; internal set; }

        public string NumberLabel { get; internal set; }

        public string DefaultPaletteId { get; internal set; }

        public string TemplateKey { get; internal set; }

        public string PaletteKey { get; internal set; }

        public override string ToString()
        {
            // Returns an empty string rather than null when DisplayName is unset.
            return DisplayName ?? string.Empty;
        }
    }
}
