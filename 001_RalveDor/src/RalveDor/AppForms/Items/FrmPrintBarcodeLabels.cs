namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// The barcode-label screen under the name its callers use (and its permission key): the
    /// screen itself is FrmBarcodeLabelsWpf, the native WPF host written for it.
    /// </summary>
    public class FrmPrintBarcodeLabels : WpfNative.FrmBarcodeLabelsWpf
    {
    }
}
