/*
 * Carries a lookup outcome: a success flag, the result text and a location label.
 */
using System.Windows.Forms;
using MySql.Data.MySqlClient;
using Newtonsoft.Json;

namespace App.Transfers.Views
{
    internal sealed class LookupResult
    {
        public bool Success { get; set; }
        public string Text { get; set; }
        public string LocationDisplay { get; set; }
    }
}
