using System.Windows.Forms;
using RalveDor.AppClasses.Accounts;
using RalveDor.AppClasses.Backup;
using RalveDor.AppClasses.Core;
using RalveDor.AppClasses.Sync;
using MySql.Data.MySqlClient;
namespace RalveDor.Classes
{
    /// <summary>Kind of a duplicate found - used to phrase the warning clearly.</summary>
    public enum AccountDuplicateKind
    {
        /// <summary>
        /// None is first with value zero. This is not a flags enum: CodeAndName is its own member,
        /// and Phone is 4.
        /// </summary>
        None,
        Code,          // same account code already exists
        Name,          // same account name already exists
        CodeAndName,   // both code and name are already used
        Phone,         // same phone already used
        Unknown,       // a duplicate check that gave no kind (the account form's generic alert)
    }
}
