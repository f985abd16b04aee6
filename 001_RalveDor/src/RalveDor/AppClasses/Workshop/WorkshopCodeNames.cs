/*
 * Maps stored workshop codes to display text and offers that mapping as a WPF value converter for
 * bindings. Arabic trims its input and tests it against a fixed list of UiStrings codes in order,
 * returning the text paired with the first match. Unmatched input comes back as given. The later
 * namespaces only declare string constants whose values equal their own names.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using Localization2;

namespace RalveDor.AppClasses.Workshop
{
	public static class WorkshopCodeNames
	{
		/// <summary>
		/// A one-way converter. Null and DBNull display as empty text, and any other value is
		/// turned into an invariant-culture string before lookup.
		/// </summary>
		private sealed class CodeNameConverter : IValueConverter
		{
			public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
			{
				if (value != null && value != DBNull.Value)
				{
					// Numeric values convert the same way under any UI culture; 3 becomes "3".
					return WorkshopCodeNames.Arabic(System.Convert.ToString(value, CultureInfo.InvariantCulture));
				}
				return string.Empty;
			}

			public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
			{
				// Binding.DoNothing leaves the source untouched, so edits made through this
				// converter never write back.
				return System.Windows.Data.Binding.DoNothing;
			}
		}

		/// <summary>
		/// The converter holds no state, so one shared instance serves every binding.
		/// </summary>
		public static readonly IValueConverter Converter = new CodeNameConverter();

		/// <summary>Code of a fuel log, the default log type; its text was not shipped, so it is its own name.</summary>
		public const string LogTypeFuel = "LogTypeFuel";

		public static string Arabic(string code)
		{
			// Trimming applies to matching only; an unmatched code is returned untrimmed, and null
			// becomes empty.
			string text = (code ?? string.Empty).Trim();

			// The comparisons are exact, case-sensitive and ordinal, and they run top to bottom,
			// so the first matching line wins.
			if (text == UiStrings.EVN()) return UiStrings.BZw();
			if (text == UiStrings.fyK()) return UiStrings.JfI();
			if (text == UiStrings.cTJ()) return UiStrings.fYt();
			if (text == UiStrings.Gau()) return UiStrings.bAn();
			if (text == UiStrings.Gbk()) return UiStrings.JfG();
			if (text == UiStrings.Gbl()) return UiStrings.Jfg();
			if (text == UiStrings.EVO()) return UiStrings.Clj();
			if (text == UiStrings.JfD()) return UiStrings.JfE();
			if (text == UiStrings.Gbh()) return UiStrings.Jfe();
			if (text == UiStrings.avc()) return UiStrings.GAy();
			if (text == UiStrings.Elt()) return UiStrings.CCH();
			if (text == UiStrings.Gbi()) return UiStrings.JfF();
			if (text == UiStrings.BUa()) return UiStrings.fYY();
			if (text == UiStrings.auo()) return UiStrings.cyo();
			if (text == UiStrings.bxf()) return UiStrings.Jfh();
			if (text == UiStrings.fYw()) return UiStrings.fYW();
			if (text == UiStrings.fYv()) return UiStrings.fYV();
			if (text == UiStrings.Jfd()) return UiStrings.JfH();
			if (text == UiStrings.fYx()) return UiStrings.fYX();
			if (text == UiStrings.fYu()) return UiStrings.fYU();
			if (text == UiStrings.Gdj()) return UiStrings.JfJ();
			if (text == UiStrings.GdN()) return UiStrings.JfK();
			if (text == UiStrings.Gbj()) return UiStrings.Jff();
			if (text == UiStrings.ajq()) return UiStrings.ajR();
			if (text == UiStrings.fyl()) return UiStrings.Jfi();
			if (text == UiStrings.GdM()) return UiStrings.Jfj();
			if (text == UiStrings.GdL()) return UiStrings.Jfk();

			return code ?? string.Empty;
		}
	}
}

namespace RalveDor.AppClasses.Workshop
{
	// Names the vehicle log uses whose values were not shipped: each returns its own name.
	public static class WorkshopWorkOrderPostingService
	{
		public const string VehicleLogTotalSourceDocType = "VehicleLogTotalSourceDocType";
	}
}

namespace RalveDor.Models
{
	public static partial class AuditEntityTypes
	{
		public const string VehicleLog = "VehicleLog";
	}
}

namespace RalveDor.Security
{
	public static partial class MenuHostIds
	{
		public const string MenuAutoFleetGlobal = "MenuAutoFleetGlobal";
	}
}
