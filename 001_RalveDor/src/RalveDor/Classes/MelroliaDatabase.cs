namespace RalveDor.Classes
{
    /// <summary>
    /// Table names as Sanad's SQL writes them (MelroliaDatabase.SchemaQualified): the table in the
    /// database the connection already uses, quoted as an identifier.
    /// </summary>
    public static class MelroliaDatabase
    {
        public static string SchemaQualified(string tableName)
        {
            return "`" + tableName + "`";
        }
    }
}
