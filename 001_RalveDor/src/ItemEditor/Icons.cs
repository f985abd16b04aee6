namespace ItemEditor
{
    // Names their callers use whose values were not shipped: each returns its own name.
    public static partial class Icons
    {
        public const string ArrowDown = "ArrowDown";
        public const string StatusWarning = "StatusWarning";
    }
}
namespace ItemEditor
{
    // Help links the item editor's error log names; their text was not shipped: each returns its own name.
    public static partial class MelroliaDocUrls
    {
        public const string InfoSchemaColumns = "InfoSchemaColumns";
        public const string MySqlSelect = "MySqlSelect";
    }
}
namespace ItemEditor
{
    // Operation keys the item editor names whose text was not shipped: each returns its own name.
    public static partial class FormOperationCatalog
    {
        public const string ProductCat = "ProductCat";
    }
}
