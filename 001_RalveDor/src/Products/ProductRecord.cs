/*
 * Holds one product's data as plain settable properties: name, category and two unit names, a buy
 * price, four sale prices, a measure flag with three dimensions and a per-piece measure, and a
 * unit factor.
 */
using RalveDor.AppClasses.SystemTools;
using RalveDor.Classes;

namespace Products
{
	internal class ProductRecord
	{
		public string Name { get; set; }
		public string CategoryName { get; set; }
		public string BaseUnitName { get; set; }
		public string SecondUnitName { get; set; }
		public decimal BuyPrice { get; set; }
		public decimal SalePrice1 { get; set; }
		public decimal SalePrice2 { get; set; }
		public decimal SalePrice3 { get; set; }
		public decimal SalePrice4 { get; set; }
		/// <summary>
		/// Nothing here ties this flag to the dimension properties below, which stay at zero until
		/// set.
		/// </summary>
		public bool HasMeasure { get; set; }
		public decimal LengthCm { get; set; }
		public decimal WidthCm { get; set; }
		public decimal ThicknessMm { get; set; }
		public decimal MeasurePerPiece { get; set; }
		/// <summary>
		/// Only numeric property with a non-zero start value, so an unset record carries a factor
		/// of 1 rather than 0.
		/// </summary>
		public decimal UnitFactor { get; set; } = 1m;
	}
}
