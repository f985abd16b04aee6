namespace RalveDor.AppForms.WpfNative
{
    /// <summary>
    /// Named by the print builders' <c>using static</c>; none of its callers reads a member yet,
    /// so it holds none.
    /// </summary>
    public static class SystemConstants
    {
    }
}
