using System.Globalization;
using RalveDor.Models;

namespace RalveDor.Classes
{
    /// <summary>System parameters by number, read from the settings store under that number.</summary>
    public static class ClsParam
    {
        public static bool IsTrue(double paramId) => DaqiqSettingsService.GetBool(paramId.ToString(CultureInfo.InvariantCulture));
    }
}
