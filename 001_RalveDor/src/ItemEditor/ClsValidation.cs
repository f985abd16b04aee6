namespace ItemEditor
{
    /// <summary>Limits of the alternate-barcode dialog.</summary>
    internal static class ClsValidation
    {
        /// <summary>The width of the barcode columns in the schema (VARCHAR(100)).</summary>
        public const int MaxBarcodeLength = 100;
        /// <summary>No limit on the number of alternates was shipped, so none applies.</summary>
        public const int MaxAlternateBarcodes = int.MaxValue;
    }
}
