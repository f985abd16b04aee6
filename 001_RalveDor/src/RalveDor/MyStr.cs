namespace RalveDor
{
    /// <summary>Two-language text written inline by its callers: the program's screens are Arabic
    /// (right to left), so the Arabic wording is the one shown.</summary>
    public static class MyStr
    {
        public static string s(string arabic, string english) => arabic;
    }
}
