/*
 * Holds one database entry for display: its name, company name and last-used flag.
 */
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.Classes;

namespace RalveDor.AppForms.Settings
{
    public sealed class DbCardModel
    {
        public string DbName { get; set; }
        public string CompanyName { get; set; }
        public bool IsLastUsed { get; set; }
    }
}
