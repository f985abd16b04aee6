namespace ItemCatalog.Views
{
    /// <summary>
    /// The key SanadReviewControl passes wherever a form name is asked (permissions, cost-center scope,
    /// error source). Its value was not shipped, so it is its own name.
    /// </summary>
    internal static class LoginValues
    {
        public const string UserId = "UserId";
    }
}
