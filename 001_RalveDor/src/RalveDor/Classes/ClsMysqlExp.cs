namespace RalveDor.Classes
{
    /// <summary>MySQL error message tokens (hidden-style holder: each member returns its own name).</summary>
    public static class ClsMysqlExp
    {
        public const string S0045_Error_Codes_with_Msg_Utf8_arEG = nameof(S0045_Error_Codes_with_Msg_Utf8_arEG);
    }
}
