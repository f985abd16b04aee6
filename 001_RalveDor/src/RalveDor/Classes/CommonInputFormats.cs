namespace RalveDor.Classes
{
    /// <summary>Input formats named by StandardGridPrintExportService.cs: the date format the date editors' masks use.</summary>
    public static class CommonInputFormats
    {
        public const string DateInputFormat = "yyyy-MM-dd";
    }
}
