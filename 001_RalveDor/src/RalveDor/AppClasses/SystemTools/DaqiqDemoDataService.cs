/*
 * Builds preview data for a demo setup chosen by DaqiqBusinessType. Nothing is written anywhere.
 * GetDemoDataSummary collects a ModelDemoSummary from four sources: the type definition (title and
 * icon), the default categories and units from DaqiqModelDefaultsService, the item catalogue from
 * CreateDemoItems, and the partner lists from CreatePartners. All of these are flattened into
 * display strings. The catalogue and partner builders make new lists on every call and share no
 * state, so calls can come in any order. The two public operations that would act on demo data
 * throw a user-facing exception whenever they are called.
 */
using RalveDor.AppClasses.DataTools;
using RalveDor.AppClasses.DatabaseTools;
using RalveDor.AppClasses.DataAccess;
using RalveDor.AppClasses.LicenseSecurity;
using RalveDor.AppClasses.Session;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using Products;
using System;
using System.Collections.Generic;
using RalveDor.Views.Components;

namespace RalveDor.AppClasses.SystemTools
{
    /// <summary>
    /// Static entry point for demo-data previews. Its helpers read only their argument and the
    /// localized string accessors. Repeated calls for the same type therefore give equal content,
    /// as long as the UiStrings methods return the same text.
    /// </summary>
    public static class DaqiqDemoDataService
    {
        private static readonly object SyncLock = new object();

        /// <summary>
        /// Gets the summary by filling one ModelDemoSummary step by step: the header from the type
        /// definition, then categories, units, sample item names, partners and a fixed transaction
        /// list. Categories, units, items and partners come in the order their sources produce
        /// them. Every collection except Transactions is appended to, so the Add calls need
        /// Categories, Units, SampleItems and Partners to exist already when the object is created.
        /// Nothing here filters duplicates, so a name given twice by a source appears twice.
        /// </summary>
        public static ModelDemoSummary GetDemoDataSummary(DaqiqBusinessType type)
        {
            // The definition supplies only Title and Icon. Type is copied from the argument rather
            // than from the definition, so the summary echoes whatever value the caller passed.
            var definition = DaqiqBusinessTypeService.GetDefinition(type);
            // The header fields are set in the initializer. The list members are left to
            // ModelDemoSummary's own construction and are filled by the loops below.
            var result = new ModelDemoSummary
            {
                Type = type,
                ModelTitle = definition.Title,
                ModelIcon = definition.Icon
            };

            // Only CategoryName is kept from each default category. Any other fields on those
            // records are dropped for the preview.
            foreach (var category in DaqiqModelDefaultsService.GetDefaultCategoriesForType(type))
                result.Categories.Add(category.CategoryName);

            // Same reduction for units: each default unit contributes just its UnitName, in source
            // order.
            foreach (var unit in DaqiqModelDefaultsService.GetDefaultUnitsForType(type))
                result.Units.Add(unit.UnitName);

            // CreateDemoItems builds full ProductRecord objects with prices, units and sizes, but
            // the summary reads only Name. Every branch of that method adds twenty rows, so twenty
            // names are appended for any type.
            foreach (var item in CreateDemoItems(type))
                result.SampleItems.Add(item.Name);

            // The tuple is deconstructed by position. Customers come first and suppliers second,
            // matching the order of the names CreatePartners returns.
            var (customers, suppliers) = CreatePartners(type);
            // Each customer name is shown with the kIS suffix appended directly, with no separator
            // added here. Any spacing must already be part of the localized suffix.
            foreach (var customer in customers)
                result.Partners.Add(customer + Localization2.UiStrings.kIS());

            // Suppliers get the kIs suffix and are appended after all customers, in one shared
            // Partners list. With ten customers and five suppliers from every branch of
            // CreatePartners, Partners gains fifteen entries: indices 0–9 are customers and 10–14
            // are suppliers.
            foreach (var supplier in suppliers)
                result.Partners.Add(supplier + Localization2.UiStrings.kIs());

            // Transactions is replaced with a new four-entry list rather than appended to. Any
            // content the summary object started with is discarded. These four strings do not
            // depend on type, so every business type shows the same transaction preview.
            result.Transactions = new List<string>
            {
                Localization2.UiStrings.kIT(),
                Localization2.UiStrings.kIt(),
                Localization2.UiStrings.kIU(),
                Localization2.UiStrings.kIu()
            };

            // The returned summary holds only strings and the echoed type. No ProductRecord or
            // partner object leaves this method.
            return result;
        }

        /// <summary>
        /// Returns a new list of twenty ProductRecord rows for the given type: one hard-coded
        /// branch each for Tiles, Pharmacy, Restaurant and Manufacturing, and a shared default
        /// branch for all other values. Names, categories and unit names come from localized
        /// accessors called at build time. The numbers are literals. Each row lists SalePrice1 to
        /// SalePrice4 from highest to lowest, all above BuyPrice. Keep that ordering when editing
        /// prices so the price tiers stay consistent.
        /// </summary>
        private static List<ProductRecord> CreateDemoItems(DaqiqBusinessType type)
        {
            // A new list on every call means the caller owns the result and can change it without
            // affecting later calls.
            var items = new List<ProductRecord>();

            // The switch has no fall-through. Each case ends in break, and a value with no case of
            // its own takes the default branch instead of producing an empty list.
            switch (type)
            {
                // The first ten Tiles rows set HasMeasure and the size fields. In each of them
                // MeasurePerPiece equals LengthCm × WidthCm / 10000, so a changed size should be
                // matched by a recomputed MeasurePerPiece.
                case DaqiqBusinessType.Tiles:
                    // Worked example: 120 cm × 60 cm = 7200 cm², and 7200 / 10000 = 0.72, the
                    // MeasurePerPiece given. UnitFactor 1.44 is exactly 2 × 0.72.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIV(), CategoryName = Localization2.UiStrings.kIc(), BaseUnitName = Localization2.UiStrings.Kgt(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1.44m, BuyPrice = 14000m, SalePrice1 = 18500m, SalePrice2 = 17500m, SalePrice3 = 16500m, SalePrice4 = 15500m, HasMeasure = true, LengthCm = 120m, WidthCm = 60m, ThicknessMm = 9m, MeasurePerPiece = 0.72m });
                    // Here 60 × 60 / 10000 = 0.36, and the same UnitFactor 1.44 is 4 × 0.36. The
                    // factor stays a whole multiple of the piece measure even though the piece is
                    // smaller than in the row above.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIv(), CategoryName = Localization2.UiStrings.kIC(), BaseUnitName = Localization2.UiStrings.Kgt(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1.44m, BuyPrice = 11000m, SalePrice1 = 14500m, SalePrice2 = 13500m, SalePrice3 = 13000m, SalePrice4 = 12500m, HasMeasure = true, LengthCm = 60m, WidthCm = 60m, ThicknessMm = 8.5m, MeasurePerPiece = 0.36m });
                    // SecondUnitName is null here, and again in two later rows, while the other
                    // rows give a string. Any code that consumes these records must accept a
                    // missing second unit. The factor of 1 goes with that, and 240 × 120 / 10000 =
                    // 2.88 matches MeasurePerPiece.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIW(), CategoryName = Localization2.UiStrings.kID(), BaseUnitName = Localization2.UiStrings.khr(), SecondUnitName = null, UnitFactor = 1m, BuyPrice = 180000m, SalePrice1 = 250000m, SalePrice2 = 235000m, SalePrice3 = 220000m, SalePrice4 = 210000m, HasMeasure = true, LengthCm = 240m, WidthCm = 120m, ThicknessMm = 20m, MeasurePerPiece = 2.88m });
                    // 80 × 80 / 10000 = 0.64, and UnitFactor 1.92 = 3 × 0.64.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIw(), CategoryName = Localization2.UiStrings.kId(), BaseUnitName = Localization2.UiStrings.Kgt(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1.92m, BuyPrice = 22000m, SalePrice1 = 28000m, SalePrice2 = 26500m, SalePrice3 = 25000m, SalePrice4 = 24000m, HasMeasure = true, LengthCm = 80m, WidthCm = 80m, ThicknessMm = 12m, MeasurePerPiece = 0.64m });
                    // 120 × 120 / 10000 = 1.44, and UnitFactor 2.88 = 2 × 1.44.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIX(), CategoryName = Localization2.UiStrings.kIC(), BaseUnitName = Localization2.UiStrings.Kgt(), SecondUnitName = Localization2.UiStrings.diN(), UnitFactor = 2.88m, BuyPrice = 17500m, SalePrice1 = 23000m, SalePrice2 = 22000m, SalePrice3 = 21000m, SalePrice4 = 20000m, HasMeasure = true, LengthCm = 120m, WidthCm = 120m, ThicknessMm = 10m, MeasurePerPiece = 1.44m });
                    // This row's base unit is UnknownUnitText and its UnitFactor is 9, not a
                    // multiple of the 0.18 measure. Its prices are 0.18 times round figures: 0.18
                    // × 9500 = 1710 buy and 0.18 × 13000 = 2340 for the first sale price.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIx(), CategoryName = Localization2.UiStrings.kIc(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 9m, BuyPrice = 1710m, SalePrice1 = 2340m, SalePrice2 = 2250m, SalePrice3 = 2160m, SalePrice4 = 2070m, HasMeasure = true, LengthCm = 60m, WidthCm = 30m, ThicknessMm = 8m, MeasurePerPiece = 0.18m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIY(), CategoryName = Localization2.UiStrings.kID(), BaseUnitName = Localization2.UiStrings.khr(), SecondUnitName = null, UnitFactor = 1m, BuyPrice = 130000m, SalePrice1 = 185000m, SalePrice2 = 175000m, SalePrice3 = 165000m, SalePrice4 = 155000m, HasMeasure = true, LengthCm = 260m, WidthCm = 140m, ThicknessMm = 20m, MeasurePerPiece = 3.64m });
                    // 30 × 30 / 10000 = 0.09, and UnitFactor 0.99 = 11 × 0.09. This is the only
                    // measured Tiles row whose factor is below 1.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIy(), CategoryName = Localization2.UiStrings.kIC(), BaseUnitName = Localization2.UiStrings.Kgt(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 0.99m, BuyPrice = 19000m, SalePrice1 = 26000m, SalePrice2 = 24500m, SalePrice3 = 23000m, SalePrice4 = 22000m, HasMeasure = true, LengthCm = 30m, WidthCm = 30m, ThicknessMm = 6m, MeasurePerPiece = 0.09m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIZ(), CategoryName = Localization2.UiStrings.kID(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = null, UnitFactor = 1m, BuyPrice = 15000m, SalePrice1 = 22000m, SalePrice2 = 20500m, SalePrice3 = 19500m, SalePrice4 = 18000m, HasMeasure = true, LengthCm = 120m, WidthCm = 30m, ThicknessMm = 30m, MeasurePerPiece = 0.36m });
                    // The prices again follow the 0.36 piece measure: 0.36 × 13500 = 4860 and 0.36
                    // × 17500 = 6300, down to 0.36 × 14800 = 5328 for the fourth tier. A change to
                    // the size would leave these prices out of step unless they are recomputed.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kIz(), CategoryName = Localization2.UiStrings.kIC(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 4m, BuyPrice = 4860m, SalePrice1 = 6300m, SalePrice2 = 5940m, SalePrice3 = 5580m, SalePrice4 = 5328m, HasMeasure = true, LengthCm = 60m, WidthCm = 60m, ThicknessMm = 10m, MeasurePerPiece = 0.36m });
                    // From here on the Tiles rows do not set HasMeasure, the size fields or
                    // MeasurePerPiece. Those properties keep whatever value ProductRecord gives
                    // them at construction.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiA(), CategoryName = Localization2.UiStrings.kIE(), BaseUnitName = Localization2.UiStrings.khS(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 6500m, SalePrice1 = 9000m, SalePrice2 = 8500m, SalePrice3 = 8000m, SalePrice4 = 7500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kia(), CategoryName = Localization2.UiStrings.kIE(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.diN(), UnitFactor = 4m, BuyPrice = 14000m, SalePrice1 = 19000m, SalePrice2 = 18000m, SalePrice3 = 17000m, SalePrice4 = 16000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiB(), CategoryName = Localization2.UiStrings.kIE(), BaseUnitName = Localization2.UiStrings.khS(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 7500m, SalePrice1 = 11000m, SalePrice2 = 10000m, SalePrice3 = 9500m, SalePrice4 = 9000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kib(), CategoryName = Localization2.UiStrings.kIE(), BaseUnitName = Localization2.UiStrings.KRb(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 2.5m, BuyPrice = 4500m, SalePrice1 = 7000m, SalePrice2 = 6500m, SalePrice3 = 6000m, SalePrice4 = 5500m });
                    // UnitFactor may be a fraction with no measure data. Here 0.125 ties the base
                    // unit to the second unit without any size fields behind it.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiC(), CategoryName = Localization2.UiStrings.kId(), BaseUnitName = Localization2.UiStrings.Kgt(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 0.125m, BuyPrice = 28000m, SalePrice1 = 38000m, SalePrice2 = 36000m, SalePrice3 = 34000m, SalePrice4 = 32000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kic(), CategoryName = Localization2.UiStrings.kIC(), BaseUnitName = Localization2.UiStrings.Kgt(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 0.16m, BuyPrice = 7000m, SalePrice1 = 10000m, SalePrice2 = 9500m, SalePrice3 = 9000m, SalePrice4 = 8500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiD(), CategoryName = Localization2.UiStrings.kIE(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.diN(), UnitFactor = 1m, BuyPrice = 32000m, SalePrice1 = 44000m, SalePrice2 = 42000m, SalePrice3 = 40000m, SalePrice4 = 38000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kid(), CategoryName = Localization2.UiStrings.kIE(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 4m, BuyPrice = 12000m, SalePrice1 = 16500m, SalePrice2 = 15500m, SalePrice3 = 14500m, SalePrice4 = 14000m });
                    // The largest Tiles factor is 50. Shown next to 12 and 4 in neighbouring rows,
                    // the factor is set per row and is not derived from anything else in this
                    // method.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiE(), CategoryName = Localization2.UiStrings.kIE(), BaseUnitName = Localization2.UiStrings.KRb(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 50m, BuyPrice = 18000m, SalePrice1 = 25000m, SalePrice2 = 23500m, SalePrice3 = 22000m, SalePrice4 = 21000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kie(), CategoryName = Localization2.UiStrings.kIE(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 12m, BuyPrice = 8500m, SalePrice1 = 12500m, SalePrice2 = 11500m, SalePrice3 = 11000m, SalePrice4 = 10500m });
                    // Twenty Tiles rows end here: ten with measurements and ten without.
                    break;

                // The Pharmacy rows use no measure fields. Their UnitFactor values range from 1 to
                // 40, with several base and second unit pairs.
                case DaqiqBusinessType.Pharmacy:
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiF(), CategoryName = Localization2.UiStrings.kIF(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.kht(), UnitFactor = 2m, BuyPrice = 1800m, SalePrice1 = 2500m, SalePrice2 = 2400m, SalePrice3 = 2300m, SalePrice4 = 2200m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kif(), CategoryName = Localization2.UiStrings.kIe(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.kht(), UnitFactor = 2m, BuyPrice = 7500m, SalePrice1 = 10500m, SalePrice2 = 10000m, SalePrice3 = 9500m, SalePrice4 = 9000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiG(), CategoryName = Localization2.UiStrings.kIG(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.kht(), UnitFactor = 4m, BuyPrice = 3200m, SalePrice1 = 4500m, SalePrice2 = 4250m, SalePrice3 = 4000m, SalePrice4 = 3800m });
                    // Unlike the rows above, the KsI accessor fills SecondUnitName here instead of
                    // BaseUnitName, and the factor is 1. The same accessor can sit on either side
                    // of a row.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kig(), CategoryName = Localization2.UiStrings.kIF(), BaseUnitName = Localization2.UiStrings.khV(), SecondUnitName = Localization2.UiStrings.KsI(), UnitFactor = 1m, BuyPrice = 4500m, SalePrice1 = 6500m, SalePrice2 = 6000m, SalePrice3 = 5800m, SalePrice4 = 5500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiH(), CategoryName = Localization2.UiStrings.kIG(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.kht(), UnitFactor = 3m, BuyPrice = 1500m, SalePrice1 = 2250m, SalePrice2 = 2100m, SalePrice3 = 2000m, SalePrice4 = 1900m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kih(), CategoryName = Localization2.UiStrings.kIf(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.kht(), UnitFactor = 2m, BuyPrice = 6000m, SalePrice1 = 8500m, SalePrice2 = 8000m, SalePrice3 = 7500m, SalePrice4 = 7200m });
                    // A factor of 12 against khs as the second unit. The same pairing with factor
                    // 12 appears again at the end of this branch.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiI(), CategoryName = Localization2.UiStrings.kIf(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 12m, BuyPrice = 2500m, SalePrice1 = 3750m, SalePrice2 = 3500m, SalePrice3 = 3300m, SalePrice4 = 3100m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kii(), CategoryName = Localization2.UiStrings.kIF(), BaseUnitName = Localization2.UiStrings.khu(), SecondUnitName = Localization2.UiStrings.KsI(), UnitFactor = 1m, BuyPrice = 1200m, SalePrice1 = 2000m, SalePrice2 = 1850m, SalePrice3 = 1750m, SalePrice4 = 1600m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiJ(), CategoryName = Localization2.UiStrings.kIF(), BaseUnitName = Localization2.UiStrings.khu(), SecondUnitName = Localization2.UiStrings.KsI(), UnitFactor = 1m, BuyPrice = 2200m, SalePrice1 = 3500m, SalePrice2 = 3200m, SalePrice3 = 3000m, SalePrice4 = 2800m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kij(), CategoryName = Localization2.UiStrings.kIF(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.KsI(), UnitFactor = 1m, BuyPrice = 1800m, SalePrice1 = 2750m, SalePrice2 = 2500m, SalePrice3 = 2400m, SalePrice4 = 2200m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiK(), CategoryName = Localization2.UiStrings.kIg(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.KsI(), UnitFactor = 1m, BuyPrice = 3000m, SalePrice1 = 5000m, SalePrice2 = 4500m, SalePrice3 = 4200m, SalePrice4 = 4000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kik(), CategoryName = Localization2.UiStrings.kIg(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.KsI(), UnitFactor = 1m, BuyPrice = 18000m, SalePrice1 = 26000m, SalePrice2 = 24500m, SalePrice3 = 23500m, SalePrice4 = 22000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiL(), CategoryName = Localization2.UiStrings.kIg(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 10m, BuyPrice = 14000m, SalePrice1 = 19500m, SalePrice2 = 18500m, SalePrice3 = 18000m, SalePrice4 = 17500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kil(), CategoryName = Localization2.UiStrings.kIg(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.KsI(), UnitFactor = 1m, BuyPrice = 38000m, SalePrice1 = 52000m, SalePrice2 = 49000m, SalePrice3 = 47000m, SalePrice4 = 45000m });
                    // Factor 40 is the largest in this branch. Its buy price of 1500 sits with the
                    // other low-priced rows rather than scaling with the factor.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiM(), CategoryName = Localization2.UiStrings.kIg(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 40m, BuyPrice = 1500m, SalePrice1 = 2500m, SalePrice2 = 2250m, SalePrice3 = 2100m, SalePrice4 = 2000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kim(), CategoryName = Localization2.UiStrings.kIg(), BaseUnitName = Localization2.UiStrings.khu(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 12m, BuyPrice = 1200m, SalePrice1 = 2000m, SalePrice2 = 1800m, SalePrice3 = 1700m, SalePrice4 = 1600m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiN(), CategoryName = Localization2.UiStrings.kIg(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 20m, BuyPrice = 1100m, SalePrice1 = 1750m, SalePrice2 = 1600m, SalePrice3 = 1500m, SalePrice4 = 1400m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kin(), CategoryName = Localization2.UiStrings.kIg(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 24m, BuyPrice = 1800m, SalePrice1 = 3000m, SalePrice2 = 2750m, SalePrice3 = 2500m, SalePrice4 = 2300m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiO(), CategoryName = Localization2.UiStrings.kIg(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.KsI(), UnitFactor = 1m, BuyPrice = 3200m, SalePrice1 = 4500m, SalePrice2 = 4200m, SalePrice3 = 4000m, SalePrice4 = 3800m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kio(), CategoryName = Localization2.UiStrings.kIf(), BaseUnitName = Localization2.UiStrings.KsI(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 12m, BuyPrice = 8500m, SalePrice1 = 11500m, SalePrice2 = 11000m, SalePrice3 = 10500m, SalePrice4 = 10000m });
                    // Pharmacy ends with twenty rows, the same count as every other branch.
                    break;

                // The Restaurant rows mostly pair the HPS and fjj accessors, sometimes as base and
                // second unit and sometimes the other way round. Most have UnitFactor 1.
                case DaqiqBusinessType.Restaurant:
                    // Worked margin: BuyPrice 7000 against SalePrice1 14000 is a two-to-one
                    // markup. The lower tiers step down by 500 each: 13500, 13000, 12500.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiP(), CategoryName = Localization2.UiStrings.kIh(), BaseUnitName = Localization2.UiStrings.HPS(), SecondUnitName = Localization2.UiStrings.fjj(), UnitFactor = 1m, BuyPrice = 7000m, SalePrice1 = 14000m, SalePrice2 = 13500m, SalePrice3 = 13000m, SalePrice4 = 12500m });
                    // This is the only Restaurant row with base unit khX, and its factor of 4
                    // converts to HPS. Its prices are the highest in the branch.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kip(), CategoryName = Localization2.UiStrings.kIH(), BaseUnitName = Localization2.UiStrings.khX(), SecondUnitName = Localization2.UiStrings.HPS(), UnitFactor = 4m, BuyPrice = 32000m, SalePrice1 = 60000m, SalePrice2 = 57000m, SalePrice3 = 55000m, SalePrice4 = 52000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiQ(), CategoryName = Localization2.UiStrings.kIh(), BaseUnitName = Localization2.UiStrings.HPS(), SecondUnitName = Localization2.UiStrings.fjj(), UnitFactor = 1m, BuyPrice = 8000m, SalePrice1 = 15000m, SalePrice2 = 14500m, SalePrice3 = 14000m, SalePrice4 = 13500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiq(), CategoryName = Localization2.UiStrings.kIH(), BaseUnitName = Localization2.UiStrings.HPS(), SecondUnitName = Localization2.UiStrings.fjj(), UnitFactor = 1m, BuyPrice = 5500m, SalePrice1 = 11000m, SalePrice2 = 10500m, SalePrice3 = 10000m, SalePrice4 = 9500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiR(), CategoryName = Localization2.UiStrings.kIH(), BaseUnitName = Localization2.UiStrings.HPS(), SecondUnitName = Localization2.UiStrings.fjj(), UnitFactor = 1m, BuyPrice = 4500m, SalePrice1 = 9000m, SalePrice2 = 8500m, SalePrice3 = 8000m, SalePrice4 = 7500m });
                    // The fjj accessor is the base unit here, with UnknownUnitText as the second
                    // unit and a factor of 8. This is the largest factor in this branch.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kir(), CategoryName = Localization2.UiStrings.kIH(), BaseUnitName = Localization2.UiStrings.fjj(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 8m, BuyPrice = 6000m, SalePrice1 = 13000m, SalePrice2 = 12500m, SalePrice3 = 12000m, SalePrice4 = 11500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiS(), CategoryName = Localization2.UiStrings.kIh(), BaseUnitName = Localization2.UiStrings.HPS(), SecondUnitName = Localization2.UiStrings.fjj(), UnitFactor = 1m, BuyPrice = 3500m, SalePrice1 = 7000m, SalePrice2 = 6500m, SalePrice3 = 6000m, SalePrice4 = 5500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kis(), CategoryName = Localization2.UiStrings.kIh(), BaseUnitName = Localization2.UiStrings.HPS(), SecondUnitName = Localization2.UiStrings.fjj(), UnitFactor = 1m, BuyPrice = 3000m, SalePrice1 = 6000m, SalePrice2 = 5500m, SalePrice3 = 5000m, SalePrice4 = 4800m });
                    // Base and second units are swapped compared with the HPS rows above (fjj
                    // base, HPS second), while the factor stays 1. A factor of 1 makes the
                    // direction of the pair immaterial for conversion by multiplication.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiT(), CategoryName = Localization2.UiStrings.kIh(), BaseUnitName = Localization2.UiStrings.fjj(), SecondUnitName = Localization2.UiStrings.HPS(), UnitFactor = 1m, BuyPrice = 2500m, SalePrice1 = 6000m, SalePrice2 = 5500m, SalePrice3 = 5000m, SalePrice4 = 4500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kit(), CategoryName = Localization2.UiStrings.kIh(), BaseUnitName = Localization2.UiStrings.fjj(), SecondUnitName = Localization2.UiStrings.HPS(), UnitFactor = 1m, BuyPrice = 1000m, SalePrice1 = 2500m, SalePrice2 = 2250m, SalePrice3 = 2000m, SalePrice4 = 1800m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiU(), CategoryName = Localization2.UiStrings.kIh(), BaseUnitName = Localization2.UiStrings.fjj(), SecondUnitName = Localization2.UiStrings.HPS(), UnitFactor = 1m, BuyPrice = 3000m, SalePrice1 = 6500m, SalePrice2 = 6000m, SalePrice3 = 5500m, SalePrice4 = 5000m });
                    // Factor 0.5 links khw to khW. This row and the next are the only Restaurant
                    // rows with a factor below 1.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiu(), CategoryName = Localization2.UiStrings.kII(), BaseUnitName = Localization2.UiStrings.khw(), SecondUnitName = Localization2.UiStrings.khW(), UnitFactor = 0.5m, BuyPrice = 1200m, SalePrice1 = 3500m, SalePrice2 = 3200m, SalePrice3 = 3000m, SalePrice4 = 2800m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiV(), CategoryName = Localization2.UiStrings.kII(), BaseUnitName = Localization2.UiStrings.khw(), SecondUnitName = Localization2.UiStrings.khW(), UnitFactor = 0.5m, BuyPrice = 1000m, SalePrice1 = 3000m, SalePrice2 = 2800m, SalePrice3 = 2600m, SalePrice4 = 2500m });
                    // From here the khw rows switch to UnknownUnitText as the second unit with
                    // factor 1.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiv(), CategoryName = Localization2.UiStrings.kII(), BaseUnitName = Localization2.UiStrings.khw(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 1400m, SalePrice1 = 4000m, SalePrice2 = 3800m, SalePrice3 = 3500m, SalePrice4 = 3200m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiW(), CategoryName = Localization2.UiStrings.kII(), BaseUnitName = Localization2.UiStrings.khw(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 800m, SalePrice1 = 2500m, SalePrice2 = 2300m, SalePrice3 = 2200m, SalePrice4 = 2000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiw(), CategoryName = Localization2.UiStrings.kII(), BaseUnitName = Localization2.UiStrings.khw(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 1100m, SalePrice1 = 3500m, SalePrice2 = 3200m, SalePrice3 = 3000m, SalePrice4 = 2800m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiX(), CategoryName = Localization2.UiStrings.kII(), BaseUnitName = Localization2.UiStrings.khw(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 250m, SalePrice1 = 1000m, SalePrice2 = 900m, SalePrice3 = 800m, SalePrice4 = 750m });
                    // Two rows use category kIi, placed between khw rows of category kII. Rows are
                    // not grouped by category, so no code may rely on their order matching
                    // categories.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kix(), CategoryName = Localization2.UiStrings.kIi(), BaseUnitName = Localization2.UiStrings.fjj(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 2500m, SalePrice1 = 6000m, SalePrice2 = 5500m, SalePrice3 = 5000m, SalePrice4 = 4800m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiY(), CategoryName = Localization2.UiStrings.kIi(), BaseUnitName = Localization2.UiStrings.fjj(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 3000m, SalePrice1 = 7000m, SalePrice2 = 6500m, SalePrice3 = 6000m, SalePrice4 = 5500m });
                    // The cheapest Restaurant row (200 buy, 500 first sale price) closes the
                    // branch at twenty rows.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiy(), CategoryName = Localization2.UiStrings.kII(), BaseUnitName = Localization2.UiStrings.khw(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 200m, SalePrice1 = 500m, SalePrice2 = 450m, SalePrice3 = 400m, SalePrice4 = 350m });
                    break;

                // The Manufacturing rows include prices with two decimal places. These come from
                // round package prices divided by a UnitFactor of 6.
                case DaqiqBusinessType.Manufacturing:
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiZ(), CategoryName = Localization2.UiStrings.kIj(), BaseUnitName = Localization2.UiStrings.KRb(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 12m, BuyPrice = 9000m, SalePrice1 = 12500m, SalePrice2 = 12000m, SalePrice3 = 11500m, SalePrice4 = 11000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kiz(), CategoryName = Localization2.UiStrings.kIj(), BaseUnitName = Localization2.UiStrings.KRb(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 12m, BuyPrice = 16000m, SalePrice1 = 21500m, SalePrice2 = 20500m, SalePrice3 = 19800m, SalePrice4 = 19000m });
                    // Worked example: 14000 / 6 = 2333.33 after rounding to cents, and 19000 / 6 =
                    // 3166.67. Multiplying back gives 13999.98 and 19000.02, so totals computed
                    // from these rows can differ from the round figures by a few cents.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJA(), CategoryName = Localization2.UiStrings.kIj(), BaseUnitName = Localization2.UiStrings.KRb(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 6m, BuyPrice = 2333.33m, SalePrice1 = 3166.67m, SalePrice2 = 3000.00m, SalePrice3 = 2916.67m, SalePrice4 = 2800.00m });
                    // Same derivation with factor 6: 11000 / 6 = 1833.33 and 15000 / 6 = 2500.00,
                    // written with explicit trailing zeros.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJa(), CategoryName = Localization2.UiStrings.kIj(), BaseUnitName = Localization2.UiStrings.KRb(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 6m, BuyPrice = 1833.33m, SalePrice1 = 2500.00m, SalePrice2 = 2416.67m, SalePrice3 = 2333.33m, SalePrice4 = 2250.00m });
                    // Factor 168 to the khv unit. It sits beside a factor of 5 to the same unit
                    // two rows later, so the factor belongs to each product rather than to the
                    // unit pair.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJB(), CategoryName = Localization2.UiStrings.kIj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khv(), UnitFactor = 168m, BuyPrice = 185000m, SalePrice1 = 245000m, SalePrice2 = 235000m, SalePrice3 = 225000m, SalePrice4 = 215000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJb(), CategoryName = Localization2.UiStrings.kIj(), BaseUnitName = Localization2.UiStrings.khZ(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 28000m, SalePrice1 = 38000m, SalePrice2 = 36000m, SalePrice3 = 34500m, SalePrice4 = 33000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJC(), CategoryName = Localization2.UiStrings.kIj(), BaseUnitName = Localization2.UiStrings.khZ(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 65000m, SalePrice1 = 88000m, SalePrice2 = 84000m, SalePrice3 = 80000m, SalePrice4 = 77000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJc(), CategoryName = Localization2.UiStrings.kIl(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khv(), UnitFactor = 5m, BuyPrice = 9000m, SalePrice1 = 13500m, SalePrice2 = 12500m, SalePrice3 = 12000m, SalePrice4 = 11500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJD(), CategoryName = Localization2.UiStrings.kIl(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khx(), UnitFactor = 25m, BuyPrice = 1800m, SalePrice1 = 2800m, SalePrice2 = 2600m, SalePrice3 = 2400m, SalePrice4 = 2200m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJd(), CategoryName = Localization2.UiStrings.kIl(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khx(), UnitFactor = 1m, BuyPrice = 24000m, SalePrice1 = 34000m, SalePrice2 = 32000m, SalePrice3 = 30000m, SalePrice4 = 29000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJE(), CategoryName = Localization2.UiStrings.kIl(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khx(), UnitFactor = 4m, BuyPrice = 6000m, SalePrice1 = 9000m, SalePrice2 = 8500m, SalePrice3 = 8000m, SalePrice4 = 7500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJe(), CategoryName = Localization2.UiStrings.kIk(), BaseUnitName = Localization2.UiStrings.khx(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 2m, BuyPrice = 3500m, SalePrice1 = 5500m, SalePrice2 = 5000m, SalePrice3 = 4800m, SalePrice4 = 4500m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJF(), CategoryName = Localization2.UiStrings.kIk(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khx(), UnitFactor = 1m, BuyPrice = 12000m, SalePrice1 = 18000m, SalePrice2 = 17000m, SalePrice3 = 16000m, SalePrice4 = 15000m });
                    // The most expensive Manufacturing row (380000 buy) has factor 1 and its own
                    // base unit khY.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJf(), CategoryName = Localization2.UiStrings.kIK(), BaseUnitName = Localization2.UiStrings.khY(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 380000m, SalePrice1 = 550000m, SalePrice2 = 520000m, SalePrice3 = 490000m, SalePrice4 = 470000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJG(), CategoryName = Localization2.UiStrings.kIK(), BaseUnitName = Localization2.UiStrings.KRb(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 45000m, SalePrice1 = 70000m, SalePrice2 = 66000m, SalePrice3 = 62000m, SalePrice4 = 59000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJg(), CategoryName = Localization2.UiStrings.kIj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khZ(), UnitFactor = 1m, BuyPrice = 18000m, SalePrice1 = 25000m, SalePrice2 = 23500m, SalePrice3 = 22500m, SalePrice4 = 21500m });
                    // Factor 1000 is the largest in the whole method. If code multiplies
                    // quantities by UnitFactor, this row gives the biggest products.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJH(), CategoryName = Localization2.UiStrings.kIk(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khx(), UnitFactor = 1000m, BuyPrice = 8000m, SalePrice1 = 12500m, SalePrice2 = 11500m, SalePrice3 = 11000m, SalePrice4 = 10500m });
                    // Factor 6 again: 16000 / 6 = 2666.67 and 22000 / 6 = 3666.67. The middle
                    // tiers are 3500.00, 3333.33 and 3166.67, which are 21000, 20000 and 19000
                    // divided by 6.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJh(), CategoryName = Localization2.UiStrings.kIj(), BaseUnitName = Localization2.UiStrings.KRb(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 6m, BuyPrice = 2666.67m, SalePrice1 = 3666.67m, SalePrice2 = 3500.00m, SalePrice3 = 3333.33m, SalePrice4 = 3166.67m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJI(), CategoryName = Localization2.UiStrings.kIL(), BaseUnitName = Localization2.UiStrings.khZ(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 1m, BuyPrice = 34000m, SalePrice1 = 48000m, SalePrice2 = 45000m, SalePrice3 = 43000m, SalePrice4 = 41000m });
                    // Manufacturing ends with twenty rows, a fifth category kIL appearing once,
                    // and a mix of khZ, KRb and UnknownUnitText base units.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJi(), CategoryName = Localization2.UiStrings.kIl(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khx(), UnitFactor = 1m, BuyPrice = 22000m, SalePrice1 = 31000m, SalePrice2 = 29500m, SalePrice3 = 28000m, SalePrice4 = 27000m });
                    break;

                // Every DaqiqBusinessType value other than the four named above, including any
                // value without a case of its own, lands here. Such a type still gets a full
                // twenty-row catalogue.
                default:
                    // Most default rows use UnknownUnitText as the base unit and khs as the second
                    // unit with factor 1, so quantities in both units match one to one.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJJ(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 320000m, SalePrice1 = 410000m, SalePrice2 = 395000m, SalePrice3 = 380000m, SalePrice4 = 370000m });
                    // One of two default rows whose second unit is HPi rather than khs. The other
                    // appears further down with category kJj.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJK(), CategoryName = Localization2.UiStrings.kJk(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.HPi(), UnitFactor = 1m, BuyPrice = 110000m, SalePrice1 = 165000m, SalePrice2 = 155000m, SalePrice3 = 145000m, SalePrice4 = 140000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJL(), CategoryName = Localization2.UiStrings.kJk(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 65000m, SalePrice1 = 98000m, SalePrice2 = 92000m, SalePrice3 = 88000m, SalePrice4 = 85000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJl(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 540000m, SalePrice1 = 660000m, SalePrice2 = 640000m, SalePrice3 = 625000m, SalePrice4 = 610000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJM(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 190000m, SalePrice1 = 255000m, SalePrice2 = 245000m, SalePrice3 = 235000m, SalePrice4 = 225000m });
                    // Factor 10 in a kJN-category row. Category kJN also has the two rows below
                    // where khs becomes the base unit.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJm(), CategoryName = Localization2.UiStrings.kJN(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 10m, BuyPrice = 14000m, SalePrice1 = 22000m, SalePrice2 = 20500m, SalePrice3 = 19500m, SalePrice4 = 18500m });
                    // The pairing is reversed here: khs is the base unit and UnknownUnitText the
                    // second, with factor 5. A row's direction must be read from its own fields.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJn(), CategoryName = Localization2.UiStrings.kJN(), BaseUnitName = Localization2.UiStrings.khs(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 5m, BuyPrice = 21000m, SalePrice1 = 28000m, SalePrice2 = 27000m, SalePrice3 = 26000m, SalePrice4 = 25000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJO(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.HPi(), UnitFactor = 1m, BuyPrice = 480000m, SalePrice1 = 590000m, SalePrice2 = 570000m, SalePrice3 = 555000m, SalePrice4 = 540000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJo(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 75000m, SalePrice1 = 105000m, SalePrice2 = 99000m, SalePrice3 = 94000m, SalePrice4 = 90000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJP(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 10m, BuyPrice = 32000m, SalePrice1 = 45000m, SalePrice2 = 42500m, SalePrice3 = 40500m, SalePrice4 = 39000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJp(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 85000m, SalePrice1 = 120000m, SalePrice2 = 114000m, SalePrice3 = 108000m, SalePrice4 = 104000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJQ(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 92000m, SalePrice1 = 125000m, SalePrice2 = 119000m, SalePrice3 = 114000m, SalePrice4 = 110000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJq(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 88000m, SalePrice1 = 122000m, SalePrice2 = 115000m, SalePrice3 = 110000m, SalePrice4 = 105000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJR(), CategoryName = Localization2.UiStrings.kJk(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 95000m, SalePrice1 = 145000m, SalePrice2 = 138000m, SalePrice3 = 130000m, SalePrice4 = 125000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJr(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 85000m, SalePrice1 = 120000m, SalePrice2 = 115000m, SalePrice3 = 110000m, SalePrice4 = 105000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJS(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 72000m, SalePrice1 = 105000m, SalePrice2 = 98000m, SalePrice3 = 94000m, SalePrice4 = 90000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJs(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 28000m, SalePrice1 = 42000m, SalePrice2 = 39000m, SalePrice3 = 37000m, SalePrice4 = 35000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJT(), CategoryName = Localization2.UiStrings.kJj(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 55000m, SalePrice1 = 80000m, SalePrice2 = 75000m, SalePrice3 = 72000m, SalePrice4 = 69000m });
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJt(), CategoryName = Localization2.UiStrings.kJk(), BaseUnitName = Localization2.UiStrings.UnknownUnitText(), SecondUnitName = Localization2.UiStrings.khs(), UnitFactor = 1m, BuyPrice = 36000m, SalePrice1 = 52000m, SalePrice2 = 49000m, SalePrice3 = 46500m, SalePrice4 = 44000m });
                    // The last default row reverses the pairing with factor 50, the largest in
                    // this branch. It brings the default catalogue to twenty rows.
                    items.Add(new ProductRecord { Name = Localization2.UiStrings.kJU(), CategoryName = Localization2.UiStrings.kJN(), BaseUnitName = Localization2.UiStrings.khs(), SecondUnitName = Localization2.UiStrings.UnknownUnitText(), UnitFactor = 50m, BuyPrice = 24000m, SalePrice1 = 34000m, SalePrice2 = 32000m, SalePrice3 = 30000m, SalePrice4 = 29000m });
                    break;
            }

            // The list is returned as built, in insertion order. GetDemoDataSummary keeps that
            // order when it copies names into SampleItems.
            return items;
        }

        /// <summary>
        /// Returns two new name lists chosen by type. Each branch, default included, adds exactly
        /// ten customers and five suppliers. The tuple element names Customers and Suppliers
        /// document the order, but the caller in this class deconstructs by position.
        /// </summary>
        private static (List<string> Customers, List<string> Suppliers) CreatePartners(DaqiqBusinessType type)
        {
            // Both lists start empty, and each switch branch fills them once with AddRange. No
            // value can yield empty lists, because default covers everything the named cases miss.
            var customers = new List<string>();
            var suppliers = new List<string>();

            // Same case layout as in CreateDemoItems: four named types and a default. A type that
            // gets its own item branch there needs a matching partner branch here, or it keeps the
            // default names.
            switch (type)
            {
                case DaqiqBusinessType.Tiles:
                    // Ten customer names for Tiles, added as one array so their order is fixed and
                    // becomes the order of the first ten Partners entries.
                    customers.AddRange(new[]
                    {
                        Localization2.UiStrings.kJu(), Localization2.UiStrings.kJV(), Localization2.UiStrings.kJv(), Localization2.UiStrings.kJW(), Localization2.UiStrings.kJw(), Localization2.UiStrings.kJX(), Localization2.UiStrings.kJx(), Localization2.UiStrings.kJY(), Localization2.UiStrings.kJy(), Localization2.UiStrings.kJZ()
                    });
                    // Five supplier names. GetDemoDataSummary appends these after the customers
                    // with a different suffix.
                    suppliers.AddRange(new[] {Localization2.UiStrings.kJz(), Localization2.UiStrings.kjA(), Localization2.UiStrings.kja(), Localization2.UiStrings.kjB(), Localization2.UiStrings.kjb()});
                    break;
                // Pharmacy follows the same ten-plus-five shape using its own accessors.
                case DaqiqBusinessType.Pharmacy:
                    customers.AddRange(new[]
                    {
                        Localization2.UiStrings.kjC(), Localization2.UiStrings.kjc(), Localization2.UiStrings.kjD(), Localization2.UiStrings.kjd(), Localization2.UiStrings.kjE(), Localization2.UiStrings.kje(), Localization2.UiStrings.kjF(), Localization2.UiStrings.kjf(), Localization2.UiStrings.kjG(), Localization2.UiStrings.kjg()
                    });
                    suppliers.AddRange(new[] {Localization2.UiStrings.kjH(), Localization2.UiStrings.kjh(), Localization2.UiStrings.kjI(), Localization2.UiStrings.kji(), Localization2.UiStrings.kjJ()});
                    break;
                // Restaurant partners, again ten customers and five suppliers.
                case DaqiqBusinessType.Restaurant:
                    customers.AddRange(new[]
                    {
                        Localization2.UiStrings.kjj(), Localization2.UiStrings.kjK(), Localization2.UiStrings.kjk(), Localization2.UiStrings.kjL(), Localization2.UiStrings.kjl(), Localization2.UiStrings.kjM(), Localization2.UiStrings.kjm(), Localization2.UiStrings.kjN(), Localization2.UiStrings.kjn(), Localization2.UiStrings.kjO()
                    });
                    suppliers.AddRange(new[] {Localization2.UiStrings.kjo(), Localization2.UiStrings.kjP(), Localization2.UiStrings.kjp(), Localization2.UiStrings.kjQ(), Localization2.UiStrings.kjq()});
                    break;
                // Manufacturing partners, same shape.
                case DaqiqBusinessType.Manufacturing:
                    customers.AddRange(new[]
                    {
                        Localization2.UiStrings.kjR(), Localization2.UiStrings.kjr(), Localization2.UiStrings.kjS(), Localization2.UiStrings.kjs(), Localization2.UiStrings.kjT(), Localization2.UiStrings.kjt(), Localization2.UiStrings.kjU(), Localization2.UiStrings.kju(), Localization2.UiStrings.kjV(), Localization2.UiStrings.kjv()
                    });
                    suppliers.AddRange(new[] {Localization2.UiStrings.kjW(), Localization2.UiStrings.kjw(), Localization2.UiStrings.kjX(), Localization2.UiStrings.kjx(), Localization2.UiStrings.kjY()});
                    break;
                // Default partners serve every unnamed type, mirroring the default item catalogue.
                default:
                    customers.AddRange(new[]
                    {
                        Localization2.UiStrings.kjy(), Localization2.UiStrings.kjZ(), Localization2.UiStrings.kjz(), Localization2.UiStrings.kKA(), Localization2.UiStrings.kKa(), Localization2.UiStrings.kKB(), Localization2.UiStrings.kKb(), Localization2.UiStrings.kKC(), Localization2.UiStrings.kKc(), Localization2.UiStrings.kKD()
                    });
                    suppliers.AddRange(new[] {Localization2.UiStrings.kKd(), Localization2.UiStrings.kKE(), Localization2.UiStrings.kKe(), Localization2.UiStrings.kKF(), Localization2.UiStrings.kKf()});
                    break;
            }

            // The tuple holds the two list references. The caller here only reads them and copies
            // the strings into the summary.
            return (customers, suppliers);
        }

        /// <summary>
        /// The declared tuple would report counts of items, customers, suppliers and transactions.
        /// The body never reaches a return, so every call ends in an exception.
        /// </summary>
        public static (int Items, int Customers, int Suppliers, int Transactions) InjectDemoDataForType(DaqiqBusinessType type)
        {
            // The InvalidOperationException carries the localized kKG message and is passed
            // through DaqiqErrorHandling.MarkUserFacing before being thrown. Callers must catch
            // it, and no demo data is read or written first.
            throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(Localization2.UiStrings.kKG()));
        }

        /// <summary>
        /// The bool result is never produced. Like InjectDemoDataForType, every call throws.
        /// </summary>
        public static bool SafeResetDemoData()
        {
            // Thrown after MarkUserFacing with the localized kKg message, before any reset work,
            // so calling it changes nothing.
            throw DaqiqErrorHandling.MarkUserFacing(new InvalidOperationException(Localization2.UiStrings.kKg()));
        }
    }
}
