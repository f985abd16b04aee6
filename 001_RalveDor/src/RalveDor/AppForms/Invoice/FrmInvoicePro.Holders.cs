using System.Collections.Generic;
using System.Data;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        // Small by-ref holders the screen's helpers fill and read.
        private struct SaleModeTableHolder { public DataTable dt; }
        private struct ColumnTableHolderWithFlag { public DataTable dt; }
        private struct ColumnSetup { public DataTable dt; }
        private struct DetailsDataBag { public DataTable dtDet; }
        private struct DetailsBuildState { public DataRow row; public List<string> parts; }

        private struct CurrencyConversion
        {
            public bool uiAmountsAreForeign;
            public FrmInvoicePro owner;
            public int currencyId;
            public int baseCurrencyId;
            public decimal rate;
        }

        /// <summary>Unsaved-changes flag of the open invoice.</summary>
        private sealed class InvoiceState { public bool IsDirty; }

        /// <summary>Header and detail tables the load worker hands to LoadInvoiceCompleted (read there as Header/Details).</summary>
        private sealed class InvoiceDetailsPair<THeader, TDetails>
        {
            public InvoiceDetailsPair(THeader header, TDetails details) { Header = header; Details = details; }
            public THeader Header { get; }
            public TDetails Details { get; }
        }

        private enum InvoicePaperType { A4, A4Official, A5, Pos80, Pos80Barcode }

        private enum BarcodeSearchResult { AddedSuccessfully, NotFoundAndRefused, NotFoundAndCancelled, NotFoundNoPermission, Error }
    }
}
