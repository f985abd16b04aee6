/*
 * Three-way invoice field visibility; Auto, being 0, is the enum's default.
 */
namespace RalveDor.AppClasses.Invoice
{
    public enum InvoiceFieldVisibilityMode
    {
        Auto = 0,
        AlwaysShow = 1,
        AlwaysHide = 2
    }
}
