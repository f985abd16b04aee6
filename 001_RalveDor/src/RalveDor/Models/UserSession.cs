using RalveDor.Classes;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;
using System.Windows.Forms;
using RalveDor.AppClasses.Sync;
using RalveDor.AppClasses.Backup;
using RalveDor.AppClasses.Core;


namespace RalveDor.Models
{
}
