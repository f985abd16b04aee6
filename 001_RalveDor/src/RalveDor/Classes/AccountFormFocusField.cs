/*
 * Which account form field is targeted for focus; None is 0, the default, and names no field.
 */
using System.Windows.Forms;
using System.Windows.Threading;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Core;
using RalveDor.AppClasses.Sync;
using RalveDor.AppForms.WpfNative.Components;
using MySql.Data.MySqlClient;

namespace RalveDor.Classes
{
    public enum AccountFormFocusField
    {
        None,
        AccountName,
        ParentAccount,
        AccountType,
        AccountCategory
    }
}
