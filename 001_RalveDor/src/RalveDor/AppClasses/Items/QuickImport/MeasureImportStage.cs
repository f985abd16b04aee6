/*
 * Imports measured items (length or area) from quick-import rows in three phases that share one
 * row parser. ApplyParsedRow rewrites a converted row in place: it turns per-measure sale and cost
 * prices and opening stock into base-unit values and looks up the base unit id. Validate parses
 * the source row again and appends problems to the check context without changing the row.
 * AfterCorePosted runs inside the caller's MySQL transaction once the core item and its base unit
 * exist, and adds carton and skid pack units with derived barcodes and prices before inserting the
 * item's measure record. ReadMeasure is the parser all three use, and it collects every problem
 * into a list instead of stopping at the first.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.Classes;
using RalveDor.Models;
using MySql.Data.MySqlClient;
using MessageTexts = Messages.MessageTexts;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>
    /// A quick-import stage that only touches rows with a value in the length column; other rows
    /// pass through each entry point unchanged.
    /// </summary>
    public sealed class MeasureImportStage : QuickRowStageBase
    {
        // مفاتيح أعمدة القياس في الصف المحوَّل.
        public const string FieldInventoryBase = "MsInventoryBase";
        public const string FieldKind = "MsKind";
        public const string FieldLength = "MsLength";
        public const string FieldWidth = "MsWidth";
        public const string FieldThickness = "MsThickness";
        public const string FieldPiecesPerCarton = "MsPiecesPerCarton";
        public const string FieldCartonsPerSkid = "MsCartonsPerSkid";
        public const string FieldSellLoose = "MsSellLoose";
        public const string FieldPricePerMeasure = "MsPricePerMeasure";
        public const string FieldCostPerMeasure = "MsCostPerMeasure";
        public const string FieldOpeningMeasure = "MsOpeningMeasure";
        public const string FieldOpeningCartons = "MsOpeningCartons";
        public const string FieldCartonBarcode = "MsCartonBarcode";
        public const string FieldSkidBarcode = "MsSkidBarcode";

        public override string Name => UiStrings.MeasureStageName();

        /// <summary>
        /// Builds a new array on each call, one column per measure field, each with its current
        /// header, an older header, the row field key and help text; both barcode columns share the
        /// generic optional help text.
        /// </summary>
        public static QuickImportColumn[] Columns()
        {
            return new[]
            {
                Column(UiStrings.InventoryBaseHeader(), MessageTexts.InventoryBaseLegacyHeader(), MessageTexts.InventoryBaseField(),
                    MessageTexts.InventoryBaseHelp()),
                Column(UiStrings.KindHeader(), UiStrings.KindLegacyHeader(), UiStrings.KindField(),
                    MessageTexts.KindHelp()),
                Column(MessageTexts.LengthHeader(), UiStrings.LengthLegacyHeader(), UiStrings.LengthField(), MessageTexts.LengthHelp()),
                Column(MessageTexts.WidthHeader(), UiStrings.WidthLegacyHeader(), UiStrings.WidthField(), MessageTexts.WidthHelp()),
                Column(MessageTexts.ThicknessHeader(), UiStrings.ThicknessLegacyHeader(), UiStrings.ThicknessField(), MessageTexts.ThicknessHelp()),
                Column(MessageTexts.PiecesPerCartonHeader(), MessageTexts.PiecesPerCartonLegacyHeader(), UiStrings.PiecesPerCartonField(),
                    MessageTexts.PiecesPerCartonHelp()),
                Column(MessageTexts.CartonsPerSkidHeader(), MessageTexts.CartonsPerSkidLegacyHeader(), UiStrings.CartonsPerSkidField(),
                    MessageTexts.CartonsPerSkidHelp()),
                Column(MessageTexts.SellLooseHeader(), MessageTexts.SellLooseLegacyHeader(), UiStrings.SellLooseField(), MessageTexts.SellLooseHelp()),
                Column(UiStrings.QuantityHeader(), MessageTexts.PricePerMeasureLegacyHeader(), UiStrings.PricePerMeasureField(),
                    MessageTexts.PricePerMeasureHelp()),
                Column(MessageTexts.CostHeader(), MessageTexts.CostLegacyHeader(), UiStrings.CostField(),
                    MessageTexts.CostHelp()),
                Column(MessageTexts.OpeningMeasureHeader(), MessageTexts.OpeningMeasureLegacyHeader(), UiStrings.OpeningMeasureField(),
                    MessageTexts.OpeningMeasureHelp()),
                Column(MessageTexts.OpeningCartonsHeader(), MessageTexts.OpeningCartonsLegacyHeader(), UiStrings.OpeningCartonsField(),
                    MessageTexts.OpeningCartonsHelp()),
                Column(MessageTexts.CartonBarcodeHeader(), MessageTexts.CartonBarcodeLegacyHeader(), UiStrings.CartonBarcodeField(), MessageTexts.OptionalHelp()),
                Column(MessageTexts.SkidBarcodeHeader(), MessageTexts.SkidBarcodeLegacyHeader(), UiStrings.SkidBarcodeField(), MessageTexts.OptionalHelp()),
            };
        }

        private static QuickImportColumn Column(string header, string legacyHeader, string field,
            string helpText = null)
        {
            return new QuickImportColumn { Header = header, LegacyHeader = legacyHeader, Field = field, HelpText = helpText };
        }

        /// <summary>
        /// Yields the field keys lazily in the same order as Columns, rebuilding the column array
        /// on each enumeration.
        /// </summary>
        public static IEnumerable<string> Fields()
        {
            foreach (var column in Columns())
            {
                yield return column.Field;
            }
        }

        // الصف ينتمي لهذه الوحدة إذا حمل قيمة في عمود الطول.
        public static bool IsMeasureRow(DataRow row)
        {
            return ReadText(row, UiStrings.LengthField()).Length > 0;
        }

        /// <summary>
        /// Holds one row's parsed measure values; MeasurePerPiece stays 0 when the kind is unknown
        /// or the length is missing, and callers use that 0 as the signal that nothing can be
        /// derived.
        /// </summary>
        private sealed class ParsedMeasure
        {
            public string BaseName;
            /// <summary>
            /// True when the base unit name is classified as any measure unit rather than an
            /// arbitrary name, meaning stock and prices are counted in measure, not in pieces.
            /// </summary>
            public bool MetreBase;
            public MeasureKind Kind;
            public decimal Length;
            public decimal? Width;
            public decimal? Thickness;
            public int PiecesPerCarton;
            public int CartonsPerSkid;
            /// <summary>
            /// Null means the sheet left the cell empty, so AfterCorePosted falls back to the
            /// stored setting.
            /// </summary>
            public bool? SellLoose;
            public decimal MeasurePerPiece;

            /// <summary>
            /// Measure contained in one base unit: 1 when the base is itself a measure unit, or one
            /// piece's measure when the base is counted in pieces.
            /// </summary>
            public decimal PerBase => MetreBase ? 1m : MeasurePerPiece;

            /// <summary>
            /// Converts a piece count into base-unit quantity, rounded to 7 places. With
            /// MeasurePerPiece 2.5 and a metre base, 4 pieces give 4 × 2.5 / 1 = 10; with a piece
            /// base, PerBase is 2.5 as well, so the result stays 4.
            /// </summary>
            public decimal ScaleToBase(decimal pieces)
            {
                return Math.Round(pieces * MeasurePerPiece / PerBase, 7, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// Parses the measure cells in a fixed order and keeps going after each failure, so one
        /// call can report every problem with the row; the returned object is always filled as far
        /// as the cells allow.
        /// </summary>
        private static ParsedMeasure ReadMeasure(DataRow row, List<string> errors, string itemName)
        {
            // Prefix added to every message so each error names the item; a null item name becomes
            // empty text.
            string location = MessageTexts.ItemErrorPrefix() + (itemName ?? string.Empty) + UiStrings.ItemErrorSuffix();
            var measure = new ParsedMeasure();

            string kindText = ReadText(row, UiStrings.KindField());
            // Empty kind text defaults to Length. Word forms match anywhere in the text,
            // single-character codes must match exactly and internal names ignore case; the length
            // tests run first, so text containing both words counts as Length.
            measure.Kind = kindText.Length == 0 || kindText.Contains(UiStrings.LengthKindWord())
                || kindText == UiStrings.OneCode() || kindText.Equals(MessageTexts.LengthKindInternal(), StringComparison.OrdinalIgnoreCase)
                ? MeasureKind.Length
                : kindText.Contains(MessageTexts.AreaKindWord())
                || kindText == UiStrings.TwoCode() || kindText.Equals(MessageTexts.AreaKindInternal(), StringComparison.OrdinalIgnoreCase)
                    ? MeasureKind.Area
                    : MeasureKind.None;
            if (measure.Kind == MeasureKind.None)
            {
                errors.Add(location + MessageTexts.UnknownKindLead() + kindText
                              + MessageTexts.UnknownKindTail());
            }
            measure.Length = ParseDecimal(row, UiStrings.LengthField(), UiStrings.LengthLabel(), location, errors) ?? 0m;
            // A missing or unparseable length arrives here as 0 and is reported as required, next
            // to any parse error already added.
            if (measure.Length <= 0m)
            {
                errors.Add(location + MessageTexts.LengthRequiredError());
            }
            measure.Width = ParseDecimal(row, UiStrings.WidthField(), UiStrings.WidthLabel(), location, errors);
            // Width is only required for area; for length items a width is parsed and kept but not
            // checked.
            if (measure.Kind == MeasureKind.Area && (!measure.Width.HasValue || measure.Width.Value <= 0m))
            {
                errors.Add(location + MessageTexts.WidthRequiredError());
            }
            measure.Thickness = ParseDecimal(row, UiStrings.ThicknessField(), MessageTexts.ThicknessLabel(), location, errors);
            measure.PiecesPerCarton = ParseInt(row, UiStrings.PiecesPerCartonField(), MessageTexts.PiecesPerCartonHeader(), location, errors);
            measure.CartonsPerSkid = ParseInt(row, UiStrings.CartonsPerSkidField(), MessageTexts.CartonsPerSkidHeader(), location, errors);
            // A skid is counted in cartons, so skids per row are only meaningful when a carton
            // holds more than one piece.
            if (measure.CartonsPerSkid > 0 && measure.PiecesPerCarton <= 1)
            {
                errors.Add(location + MessageTexts.SkidNeedsPiecesError());
            }
            string sellText = ReadText(row, UiStrings.SellLooseField());
            if (sellText.Length > 0)
            {
                // Accepted yes/no forms are a local word, the codes 1 and 0, and the yes/no and
                // true/false texts ignoring case; anything else is an error and SellLoose stays
                // null.
                if (sellText == UiStrings.YesWord() || sellText == UiStrings.OneCode() || sellText.Equals(UiStrings.YesText(), StringComparison.OrdinalIgnoreCase) || sellText.Equals(UiStrings.TrueText(), StringComparison.OrdinalIgnoreCase))
                {
                    measure.SellLoose = true;
                }
                else if (sellText == UiStrings.NoWord() || sellText == UiStrings.ZeroCode() || sellText.Equals(UiStrings.NoText(), StringComparison.OrdinalIgnoreCase) || sellText.Equals(UiStrings.FalseText(), StringComparison.OrdinalIgnoreCase))
                {
                    measure.SellLoose = false;
                }
                else
                {
                    errors.Add(location + MessageTexts.SellLooseValueError());
                }
            }
            // Selling only by carton needs a real carton; this test only fires on an explicit no,
            // not on an empty cell.
            if (measure.SellLoose == false && measure.PiecesPerCarton <= 1)
            {
                errors.Add(location + MessageTexts.CartonSaleNeedsPiecesError());
            }

            // Guards the calculator against an unknown kind or a non-positive length, leaving
            // MeasurePerPiece at 0 for callers to detect.
            if (measure.Kind != MeasureKind.None && measure.Length > 0)
            {
                measure.MeasurePerPiece = MeasureCalculator.MeasurePerPiece(measure.Kind, measure.Length, measure.Width);
            }

            // الوحدة التي يُسعَّر ويُحسب بها.
            string baseName = ReadText(row, MessageTexts.InventoryBaseField());
            // An empty base cell is treated as the unknown-unit text, which
            // CanonicalMeasureBaseName then maps to itself.
            if (baseName.Length == 0)
            {
                baseName = UiStrings.UnknownUnitText();
            }
            MeasureUnitNameKind nameKind = MeasureUnitNames.Classify(baseName);
            measure.MetreBase = nameKind != MeasureUnitNameKind.ArbitraryName;
            string baseAlias = CanonicalMeasureBaseName(baseName);
            // Measure-based items take the kind's title as the base name, so the sheet's own
            // spelling only survives for arbitrary names that have a canonical alias.
            measure.BaseName = measure.MetreBase
                ? MeasureCalculator.KindTitle(measure.Kind)
                : (baseAlias ?? UiStrings.UnknownUnitText());
            // A metre name that does not say whether it is linear or square cannot serve an area
            // item.
            if (nameKind == MeasureUnitNameKind.AmbiguousMetre && measure.Kind == MeasureKind.Area)
            {
                errors.Add(location + MessageTexts.AmbiguousMetreAreaError());
            }
            // Rejects a base unit whose name states the opposite kind from the kind column, for
            // example an area unit on a length item.
            if (nameKind == MeasureUnitNameKind.Area && measure.Kind == MeasureKind.Length
                || nameKind == MeasureUnitNameKind.Length && measure.Kind == MeasureKind.Area)
            {
                errors.Add(location + MessageTexts.KindMismatchError());
            }
            if (nameKind == MeasureUnitNameKind.ArbitraryName && baseAlias == null)
            {
                errors.Add(location + MessageTexts.UnknownBaseNameError());
            }

            return measure;
        }

        /// <summary>
        /// Maps accepted spellings of the three known base names to one canonical text each and
        /// returns null for anything else. Input is trimmed and one letter variant is unified
        /// before comparing, so both spellings of the same word match.
        /// </summary>
        private static string CanonicalMeasureBaseName(string baseName)
        {
            string value = (baseName ?? string.Empty).Trim().Replace('ه', 'ة');
            if (value == UiStrings.UnknownUnitText() || value == MessageTexts.UnknownUnitAlias())
            {
                return UiStrings.UnknownUnitText();
            }
            if (value == UiStrings.LinearMetreText() || value == MessageTexts.LinearMetreInternal() || value == MessageTexts.LinearMetreAlias())
            {
                return UiStrings.LinearMetreText();
            }
            if (value == UiStrings.AreaUnitText() || value == MessageTexts.AreaUnitInternal())
            {
                return UiStrings.AreaUnitText();
            }
            return null;
        }

        /// <summary>
        /// Returns null without an error for an empty cell, and null with an error for text that
        /// does not parse or is negative. Digits are normalized, the Arabic decimal separator
        /// becomes a dot and the unit suffix is removed before parsing.
        /// </summary>
        private static decimal? ParseDecimal(DataRow row, string field, string label, string location, List<string> errors)
        {
            string text = QuickImportText.NormalizeDigits(ReadText(row, field)).Replace('٫', '.').Replace(UiStrings.UnitSuffix(), string.Empty).Trim();
            if (text.Length == 0)
            {
                return null;
            }
            // NumberStyles.Number with the invariant culture accepts thousands separators and a
            // leading sign, so "1,250.5" parses as 1250.5, while "-3" parses and is then rejected
            // by the sign test.
            if (!decimal.TryParse(text, System.Globalization.NumberStyles.Number, CultureInfo.InvariantCulture, out decimal value)
                || value < 0m)
            {
                errors.Add(location + UiStrings.BadFieldLead() + label + MessageTexts.BadFieldValueSeparator() + text);
                return null;
            }
            return value;
        }

        /// <summary>
        /// Returns 0 for an empty cell and also after any error, so callers cannot tell a blank
        /// from a rejected value by the result alone.
        /// </summary>
        private static int ParseInt(DataRow row, string field, string label, string location, List<string> errors)
        {
            decimal? value = ParseDecimal(row, field, label, location, errors);
            if (!value.HasValue)
            {
                return 0;
            }
            // Accepts values such as "12.0" as 12 but rejects 12.5 and anything above 100000,
            // which also keeps the int cast below from overflowing.
            if (value.Value != decimal.Truncate(value.Value) || value.Value > 100000m)
            {
                errors.Add(location + UiStrings.BadFieldLead() + label + MessageTexts.WholeNumberError());
                return 0;
            }
            return (int)value.Value;
        }

        /// <summary>
        /// يكمل الصف المحوَّل: يحوّل سعر البيع والتكلفة إلى وحدة التسعير، ويحسب الرصيد
        /// الافتتاحي، ويعيّن معرّف الوحدة الأساسية. لا يكتب في قاعدة البيانات.
        /// </summary>
        public static List<string> ApplyParsedRow(DataRow row, string qtyColumn)
        {
            var errors = new List<string>();
            if (row == null || !IsMeasureRow(row))
            {
                return errors;
            }

            string itemName = ReadText(row, UiStrings.ItemCodeField());
            ParsedMeasure m = ReadMeasure(row, errors, itemName);
            // A zero MeasurePerPiece means ReadMeasure already recorded why, and every later step
            // divides by it, so the method stops here.
            if (m.MeasurePerPiece <= 0m)
            {
                return errors;   // ما تعذر حساب قطعة الحساب لخطأ مذكور
            }
            string location = MessageTexts.ItemErrorPrefix() + itemName + UiStrings.ItemErrorSuffix();

            // Prices above 0 overwrite the row's sale and purchase price with a per-base-unit
            // value; empty or zero cells leave the existing row values alone.
            decimal? sell = ParseDecimal(row, UiStrings.PricePerMeasureField(), UiStrings.QuantityHeader(), location, errors);
            if (sell.HasValue && sell.Value > 0m)
            {
                row[UiStrings.SalePriceField()] = MeasureCalculator.UnitPriceFromMeasurePrice(sell.Value, 1m, m.PerBase);
            }

            decimal? cost = ParseDecimal(row, UiStrings.CostField(), MessageTexts.CostHeader(), location, errors);
            if (cost.HasValue && cost.Value > 0m)
            {
                row[UiStrings.PurchasePriceField()] = MeasureCalculator.UnitPriceFromMeasurePrice(cost.Value, 1m, m.PerBase);
            }

            decimal? opening = ParseDecimal(row, UiStrings.OpeningMeasureField(), MessageTexts.OpeningMeasureHeader(), location, errors);
            int openingCartons = ParseInt(row, UiStrings.OpeningCartonsField(), MessageTexts.OpeningCartonsHeader(), location, errors);
            // An opening measure takes priority over opening cartons. It is divided by the measure
            // per piece (7 / 2.5 = 2.8 before CeilPieces), and the piece count is scaled back to
            // base units, replacing the row quantity.
            if (opening.HasValue && opening.Value > 0m)
            {
                row[qtyColumn] = m.ScaleToBase(MeasureCalculator.CeilPieces(opening.Value / m.MeasurePerPiece));
            }
            else if (openingCartons > 0)
            {
                if (m.PiecesPerCarton <= 1)
                {
                    errors.Add(location + MessageTexts.OpeningCartonsNeedPiecesError());
                }
                else
                {
                    // Unlike an opening measure, carton stock is added on top of any quantity the
                    // row already holds; a DBNull quantity counts as 0.
                    decimal qty = row[qtyColumn] == DBNull.Value ? 0m
                        : Convert.ToDecimal(row[qtyColumn], CultureInfo.InvariantCulture);
                    row[qtyColumn] = m.ScaleToBase(openingCartons * m.PiecesPerCarton) + qty;
                }
            }

            // Converts the final base quantity back into pieces; with a metre base and 2.5 per
            // piece, 10 gives 4 pieces and passes, but 9 gives 3.6 and is reported. With a piece
            // base the quantity itself must be whole.
            decimal sourceBeforeRound = (row[qtyColumn] == DBNull.Value ? 0m
                : Convert.ToDecimal(row[qtyColumn], CultureInfo.InvariantCulture)) * m.PerBase / m.MeasurePerPiece;
            if (Math.Abs(sourceBeforeRound - Math.Round(sourceBeforeRound)) > 0.000001m)
            {
                errors.Add(location + MessageTexts.FractionalPiecesError());
            }

            // The lookup only runs when parsing found no errors and the table has a base unit id
            // column, so an invalid row never reaches the database.
            if (errors.Count == 0 && row.Table.Columns.Contains(UiStrings.BaseUnitIdField()))
            {
                using (var db = new DatabaseAccess())
                {
                    object id = db.ExecuteScalar(MessageTexts.BaseUnitIdQuery(),
                        new[] { Par(UiStrings.NameParam(), m.BaseName) });
                    // A missing unit is reported rather than created; the row keeps whatever base
                    // unit id it already had.
                    if (id == null || id == DBNull.Value)
                    {
                        errors.Add(location + MessageTexts.BaseUnitMissingLead() + m.BaseName + MessageTexts.BaseUnitMissingTail());
                    }
                    else
                    {
                        row[UiStrings.BaseUnitIdField()] = Convert.ToInt32(id);
                        if (row.Table.Columns.Contains(UiStrings.ItemNameField()))
                        {
                            row[UiStrings.ItemNameField()] = m.BaseName;
                        }
                    }
                }
            }
            return errors;
        }

        /// <summary>
        /// Adds errors to ctx.Errors and never throws. The price, cost and opening cells are parsed
        /// only for their error messages, and their results are discarded.
        /// </summary>
        public override void Validate(QuickRowCheckContext ctx)
        {
            if (ctx == null || !IsMeasureRow(ctx.SourceRow))
            {
                return;
            }
            var errors = new List<string>();
            ParsedMeasure measure = ReadMeasure(ctx.SourceRow, errors, ctx.ItemName);
            string location = MessageTexts.ItemErrorPrefix() + ctx.ItemName + UiStrings.ItemErrorSuffix();
            ParseDecimal(ctx.SourceRow, UiStrings.PricePerMeasureField(), UiStrings.QuantityHeader(), location, errors);
            ParseDecimal(ctx.SourceRow, UiStrings.CostField(), MessageTexts.CostHeader(), location, errors);
            ParseDecimal(ctx.SourceRow, UiStrings.OpeningMeasureField(), MessageTexts.OpeningMeasureHeader(), location, errors);
            ParseInt(ctx.SourceRow, UiStrings.OpeningCartonsField(), MessageTexts.OpeningCartonsHeader(), location, errors);
            // Measured items are limited to stock and raw-material types, judged by the effective
            // type the context supplies.
            if (ctx.EffectiveItemType != ItemTypePolicy.Stock && ctx.EffectiveItemType != ItemTypePolicy.RawMaterial)
            {
                errors.Add(MessageTexts.ItemErrorPrefix() + ctx.ItemName + MessageTexts.ItemTypeNotMeasurableError());
            }
            // Same whole-piece test as ApplyParsedRow, applied to the quantity the context
            // reports; it is skipped when MeasurePerPiece is 0 because that error is already
            // listed.
            if (measure.MeasurePerPiece > 0m)
            {
                decimal pieces = ctx.Quantity * measure.PerBase / measure.MeasurePerPiece;
                if (Math.Abs(pieces - Math.Round(pieces)) > 0.000001m)
                {
                    errors.Add(MessageTexts.ItemErrorPrefix() + ctx.ItemName + MessageTexts.FractionalQuantityError());
                }
            }
            ctx.Errors.AddRange(errors);
        }

        /// <summary>
        /// Throws user-facing errors to stop the save. It needs the saved item and base unit ids,
        /// so it does nothing when either is not positive. Every query uses the caller's
        /// transaction.
        /// </summary>
        public override void AfterCorePosted(QuickRowSaveContext ctx)
        {
            if (ctx == null || ctx.ItemId <= 0 || ctx.ItemUnitId <= 0 || !IsMeasureRow(ctx.SourceRow))
            {
                return;
            }
            var errors = new List<string>();
            ParsedMeasure measure = ReadMeasure(ctx.SourceRow, errors, ctx.ItemName);
            // At save time only the first parse error is shown, since the throw aborts the whole
            // row.
            if (errors.Count > 0)
            {
                throw UserError(errors[0]);
            }
            if (measure.MeasurePerPiece <= 0m)
            {
                throw UserError(MessageTexts.ItemErrorPrefix() + ctx.ItemName + MessageTexts.MeasurePerPieceMissingError());
            }

            MySqlTransaction tx = ctx.Transaction;
            // An item that already has a measure record is not changed; the stored record is
            // loaded only to check its pack factors, and otherwise the row ends with a warning.
            if (ScalarInt(tx, MessageTexts.ExistingMeasureQuery(), Par(UiStrings.ItemIdParam(), ctx.ItemId)) > 0)
            {
                string packError = MeasureCalculator.UnconfirmedPackFactorError(MeasureItemService.Load(tx, ctx.ItemId));
                if (packError != null)
                {
                    throw UserError(packError);
                }
                ctx.AddWarning(MessageTexts.ItemErrorPrefix() + ctx.ItemName + MessageTexts.MeasureAlreadySetWarning());
                return;
            }

            decimal baseFactor = ScalarDecimal(tx, MessageTexts.UnitFactorQuery(), Par(UiStrings.IdParam(), ctx.ItemUnitId));
            // Pack factors and prices below are computed against the base unit, so a base whose
            // factor is not exactly 1 is rejected, with the factor shown in the message.
            if (baseFactor != 1m)
            {
                throw UserError(MessageTexts.ItemErrorPrefix() + ctx.ItemName + MessageTexts.UnitFactorNotOneLead()
                    + baseFactor.ToString(UiStrings.FactorFormat(), CultureInfo.InvariantCulture) + UiStrings.ClosingText());
            }

            string baseUnitName;
            using (var command = new MySqlCommand(MessageTexts.UnitNameQuery(), tx.Connection, tx))
            {
                command.Parameters.Add(Par(UiStrings.IdParam(), ctx.ItemUnitId));
                baseUnitName = Convert.ToString(command.ExecuteScalar());
            }

            // A one-unit description of the item lets the calculator check the posted quantity for
            // whole pieces and decide whether the stored base unit name is a measure unit.
            var info = new MeasureItemInfo
            {
                Spec = new MeasureSpec { Kind = measure.Kind, MeasurePerPiece = measure.MeasurePerPiece }
            };
            info.SetUnits(new[] { new MeasureUnit { Factor = 1m, UnitName = baseUnitName } });
            MeasureCalculator.GuardWholeBaseQuantity(info, ctx.Quantity, false);
            // The base unit already saved must agree with the sheet on whether stock is counted in
            // measure or in pieces.
            if (info.BaseIsMeasureUnit != measure.MetreBase)
            {
                throw MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(MessageTexts.BaseUnitKindMismatchError()));
            }

            DataRow source = ctx.SourceRow;
            // The price order here is the order AddPackUnit reads by index: four sale prices, then
            // purchase. Missing columns or nulls count as 0.
            decimal[] prices =
            {
                ReadDecimal(source, UiStrings.SalePriceField()),
                ReadDecimal(source, UiStrings.SecondPriceField()),
                ReadDecimal(source, UiStrings.ThirdPriceField()),
                ReadDecimal(source, UiStrings.FourthPriceField()),
                ReadDecimal(source, UiStrings.PurchasePriceField())
            };

            int? cartonUnitId = null;
            // A carton is created only when it holds more than one piece; its factor is the
            // carton's pieces in base units.
            if (measure.PiecesPerCarton > 1)
            {
                cartonUnitId = AddPackUnit(ctx, UiStrings.CartonUnitName(), measure.ScaleToBase(measure.PiecesPerCarton),
                    ReadText(source, UiStrings.CartonBarcodeField()), UiStrings.CartonBarcodeSuffix(), prices);
            }
            // The skid factor is pieces per carton times cartons per skid, for example 12 × 40 =
            // 480 pieces, scaled to base units.
            if (measure.CartonsPerSkid > 0 && measure.PiecesPerCarton > 1)
            {
                AddPackUnit(ctx, UiStrings.SkidUnitName(), measure.ScaleToBase(measure.PiecesPerCarton * measure.CartonsPerSkid),
                    ReadText(source, UiStrings.SkidBarcodeField()), UiStrings.SkidBarcodeSuffix(), prices);
            }

            // The carton becomes the default unit only when loose sales are off and a carton unit
            // exists; otherwise the default is stored as null.
            bool sellLoose = measure.SellLoose.HasValue ? measure.SellLoose.Value : DefaultSellLoose(tx);
            object defaultUnit = !sellLoose && cartonUnitId.HasValue ? (object)cartonUnitId.Value : DBNull.Value;
            using (var command = new MySqlCommand(MessageTexts.InsertMeasureQuery(), tx.Connection, tx))
            {
                command.Parameters.Add(Par(UiStrings.ItemParam(), ctx.ItemId));
                command.Parameters.Add(Par(UiStrings.KindParam(), (int)measure.Kind));
                command.Parameters.Add(Par(UiStrings.LengthParam(), measure.Length));
                // Width is stored only for area items, and thickness only when it is above 0; each
                // is otherwise null.
                command.Parameters.Add(Par(UiStrings.WidthParam(),
                    measure.Kind == MeasureKind.Area && measure.Width.HasValue ? (object)measure.Width.Value : DBNull.Value));
                command.Parameters.Add(Par(UiStrings.ThicknessParam(),
                    measure.Thickness.HasValue && measure.Thickness.Value > 0m ? (object)measure.Thickness.Value : DBNull.Value));
                command.Parameters.Add(Par(MessageTexts.MeasurePerPieceParam(), measure.MeasurePerPiece));
                command.Parameters.Add(Par(MessageTexts.DefaultUnitParam(), defaultUnit));
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Returns the id of the item's pack unit for this factor, reusing an existing one with the
        /// same factor instead of inserting a duplicate.
        /// </summary>
        private static int AddPackUnit(QuickRowSaveContext ctx, string unitName, decimal factor, string barcodeText,
            string barcodeSuffix, decimal[] prices)
        {
            MySqlTransaction tx = ctx.Transaction;
            int existing = ScalarInt(tx, MessageTexts.ExistingPackUnitQuery(),
                Par(UiStrings.ItemIdParam(), ctx.ItemId), Par(UiStrings.FactorParam(), factor));
            if (existing > 0)
            {
                return existing;
            }

            // The shared unit name is looked up first and created only when the lookup finds no
            // id.
            int unitId = ScalarInt(tx, MessageTexts.UnitIdByNameQuery(), Par(UiStrings.NameParam(), unitName));
            if (unitId <= 0)
            {
                unitId = ScalarInt(tx, MessageTexts.EnsureUnitQuery(), Par(UiStrings.NameParam(), unitName));
            }

            string barcode = ResolveBarcode(ctx, barcodeText, barcodeSuffix, factor);
            int newId;
            using (var command = new MySqlCommand(MessageTexts.InsertPackUnitQuery(), tx.Connection, tx))
            {
                command.Parameters.Add(Par(UiStrings.RefCodeParam(), ClsMain.Instance.GetRefCode()));
                command.Parameters.Add(Par(UiStrings.ItemParam(), ctx.ItemId));
                command.Parameters.Add(Par(UiStrings.UnitIdParam(), unitId));
                command.Parameters.Add(Par(UiStrings.BarcodeParam(), barcode));
                command.Parameters.Add(Par(UiStrings.ConversionParam(), factor));
                // Each price is the base-unit price times the factor, rounded to 7 places; a base
                // price of 0 gives 0.
                command.Parameters.Add(Par(MessageTexts.SalePriceParam(), Math.Round(prices[0] * factor, 7)));
                command.Parameters.Add(Par(MessageTexts.SecondPriceParam(), Math.Round(prices[1] * factor, 7)));
                command.Parameters.Add(Par(MessageTexts.ThirdPriceParam(), Math.Round(prices[2] * factor, 7)));
                command.Parameters.Add(Par(MessageTexts.FourthPriceParam(), Math.Round(prices[3] * factor, 7)));
                command.Parameters.Add(Par(UiStrings.PurchasePriceParam(), Math.Round(prices[4] * factor, 7)));
                try
                {
                    newId = Convert.ToInt32(command.ExecuteScalar(), CultureInfo.InvariantCulture);
                }
                catch (MySqlException ex) when (ex.Number == 1062)
                {
                    throw UserError(MessageTexts.ItemErrorPrefix() + ctx.ItemName + MessageTexts.DuplicateBarcodeLead() + unitName
                        + UiStrings.BarcodeSeparator() + barcode + MessageTexts.DuplicateBarcodeTail(), ex);
                }
            }
            // Recording the barcode lets a later pack unit in the same save, such as the skid
            // after the carton, see it as taken before it is committed.
            ctx.AddedBarcodes.Add(barcode);
            return newId;
        }

        /// <summary>
        /// An explicit barcode is kept as given but must be free. Otherwise a code is built from
        /// the item's barcode, or a prefix plus the item id, then the marker, the suffix and the
        /// factor; a taken candidate gets the marker and a counter starting at 2, and the counter
        /// rises until a free code is found.
        /// </summary>
        private static string ResolveBarcode(QuickRowSaveContext ctx, string barcode, string suffix, decimal factor)
        {
            barcode = (barcode ?? string.Empty).Trim();
            if (barcode.Length > 0)
            {
                if (BarcodeTaken(ctx, barcode))
                {
                    throw UserError(MessageTexts.ItemErrorPrefix() + ctx.ItemName + MessageTexts.BarcodeTakenLead() + barcode
                        + MessageTexts.BarcodeTakenTail());
                }
                return barcode;
            }

            string stem = (ctx.Barcode ?? string.Empty).Trim();
            if (stem.Length == 0)
            {
                stem = UiStrings.GeneratedBarcodePrefix() + ctx.ItemId.ToString(CultureInfo.InvariantCulture);
            }
            string candidate = stem + UiStrings.EmptyMarker() + suffix + factor.ToString(CultureInfo.InvariantCulture);
            int attempt = 2;
            while (BarcodeTaken(ctx, candidate))
            {
                candidate = stem + UiStrings.EmptyMarker() + suffix + factor.ToString(CultureInfo.InvariantCulture)
                    + UiStrings.EmptyMarker() + attempt.ToString(CultureInfo.InvariantCulture);
                attempt++;
            }
            return candidate;
        }

        /// <summary>
        /// A barcode counts as taken if it is in the caller's used set, in this save's added set or
        /// in the database as seen through the open transaction.
        /// </summary>
        private static bool BarcodeTaken(QuickRowSaveContext ctx, string barcode)
        {
            if (ctx.UsedBarcodes != null && ctx.UsedBarcodes.Contains(barcode))
            {
                return true;
            }
            if (ctx.AddedBarcodes.Contains(barcode))
            {
                return true;
            }
            return ScalarInt(ctx.Transaction, MessageTexts.BarcodeCountQuery(), Par(UiStrings.BarcodeLookupParam(), barcode)) > 0;
        }

        /// <summary>
        /// A missing or empty setting means loose sales are allowed; only the zero code or false,
        /// ignoring case, turns them off.
        /// </summary>
        private static bool DefaultSellLoose(MySqlTransaction tx)
        {
            using (var command = new MySqlCommand(MessageTexts.SettingValueQuery(), tx.Connection, tx))
            {
                command.Parameters.Add(Par(UiStrings.SettingKeyParam(), UiStrings.SellLooseSettingKey()));
                object value = command.ExecuteScalar();
                string text = value == null || value == DBNull.Value
                    ? string.Empty
                    : Convert.ToString(value, CultureInfo.InvariantCulture).Trim();
                return text != UiStrings.ZeroCode() && !text.Equals(UiStrings.FalseText(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Returns 0 when the row is null, lacks the column or holds DBNull, so absent prices
        /// become 0 pack prices.
        /// </summary>
        private static decimal ReadDecimal(DataRow row, string column)
        {
            if (row == null || !row.Table.Columns.Contains(column) || row[column] == DBNull.Value)
            {
                return 0m;
            }
            return Convert.ToDecimal(row[column], CultureInfo.InvariantCulture);
        }

        private static InvalidOperationException UserError(string message, Exception inner = null)
        {
            return MelroliaErrorHandling.MarkUserFacing(new InvalidOperationException(message, inner));
        }

        /// <summary>
        /// Null values are sent as DBNull so the parameter is bound as SQL NULL.
        /// </summary>
        private static MySqlParameter Par(string name, object value)
        {
            return new MySqlParameter(name, value ?? DBNull.Value);
        }

        /// <summary>
        /// Returns 0 for a missing row or a null result, which callers read as not found.
        /// </summary>
        private static int ScalarInt(MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            using (var command = new MySqlCommand(sql, tx.Connection, tx))
            {
                command.Parameters.AddRange(pars);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Returns 0 for a missing row or a null result; for the unit factor check that makes a
        /// missing unit fail the factor test.
        /// </summary>
        private static decimal ScalarDecimal(MySqlTransaction tx, string sql, params MySqlParameter[] pars)
        {
            using (var command = new MySqlCommand(sql, tx.Connection, tx))
            {
                command.Parameters.AddRange(pars);
                object value = command.ExecuteScalar();
                return value == null || value == DBNull.Value ? 0m : Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
