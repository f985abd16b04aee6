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

        private enum InvoicePaperType { A4, A4Official, A5, Pos80, Pos80Barcode }

        private enum BarcodeSearchResult { AddedSuccessfully, NotFoundAndRefused, NotFoundAndCancelled, NotFoundNoPermission, Error }
    }
}
