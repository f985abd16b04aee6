/*
 * Imports spreadsheet rows into the quick-add item grid and imports recipe sheets. Cells are
 * parsed by fixed column position or matched by header aliases with normalized comparison, then
 * turned into staged item rows that carry default or matched category, unit and type, parse
 * errors, stage messages and permission notes. ApplyStoreCosts reads the code, name, type and cost
 * columns that AppendQuickItemRows writes, and derives per-unit costs from recipe and recipe-line
 * sheets. EvaluateRows resolves candidate units against a catalog snapshot and writes an
 * evaluation onto each row, and LoadRowsIntoGrid appends rows to the grid's backing table with row
 * events suppressed. ImportRecipes saves recipe drafts, asking before replacing existing ones, and
 * reports counts, errors and warnings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppForms.Items
{
    public sealed partial class ItemsQuickAddWpfSurface : UserControl
    {
        /// <summary>
        /// Converts one cell into a decimal. A null, DBNull or blank cell counts as success with 0,
        /// so empty cells never produce parse errors. Numeric types convert directly. DateTime and
        /// bool cells fail. Anything else is turned into invariant text and passed to
        /// FormKit.TryParseUserDecimal. For example, a double 12.5 gives 12.5m and true, and DBNull
        /// gives 0 and true.
        /// </summary>
        private static bool TryParseCellDecimal(object value, out decimal d)
        {
            d = 0;
            if (value == null || value == DBNull.Value) return true;
            if (value is double dbl)
            {
                // Casting a NaN, infinite or out-of-range double to decimal throws
                // OverflowException, so those values are rejected here instead and reported as
                // parse failures.
                if (double.IsNaN(dbl) || double.IsInfinity(dbl) || dbl > (double)decimal.MaxValue || dbl < (double)decimal.MinValue)
                    return false;
                d = (decimal)dbl;
                return true;
            }
            if (value is decimal dec) { d = dec; return true; }
            if (value is int i) { d = i; return true; }
            if (value is long l) { d = l; return true; }
            if (value is float f)
            {
                // NaN and infinity have no decimal form, so they fail here instead of reaching the
                // cast.
                if (float.IsNaN(f) || float.IsInfinity(f)) return false;
                d = (decimal)f;
                return true;
            }
            // Rejects dates and booleans before the text fallback, so a date in a numeric column
            // becomes a parse error instead of being read from its text.
            if (value is DateTime || value is bool) return false;

            // Whitespace-only text is treated like an empty cell: it succeeds with 0.
            var s = (Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty).Trim();
            if (s.Length == 0) return true;
            return FormKit.TryParseUserDecimal(s, out d);
        }

        /// <summary>
        /// Returns the formatted text of the first matching column. The first pass tries exact
        /// column names in alias order. Only if none exists does the second pass compare normalized
        /// header text, going in column order, so the first table column whose normalized name
        /// equals any alias wins. When nothing matches, or the row, table or aliases are missing,
        /// it returns UiStrings.EmptyValueText().
        /// </summary>
        private static string GetCellByAliases(DataRow row, params string[] aliases)
        {
            if (row == null || row.Table == null || aliases == null || aliases.Length == 0) return UiStrings.EmptyValueText();
            var cols = row.Table.Columns;
            foreach (var alias in aliases)
            {
                if (string.IsNullOrWhiteSpace(alias)) continue;
                if (cols.Contains(alias)) return FormatCellText(row[alias]);
            }

            foreach (DataColumn col in cols)
            {
                var normalized = NormalizeHeaderText(col.ColumnName);
                // Skips columns whose names normalize to nothing, so they cannot match an alias
                // that also normalizes to nothing.
                if (normalized.Length == 0) continue;
                foreach (var alias in aliases)
                {
                    if (normalized == NormalizeHeaderText(alias))
                        return FormatCellText(row[col]);
                }
            }

            return UiStrings.EmptyValueText();
        }

        /// <summary>
        /// Maps free text to an item type code from 0 to 5. The input is normalized with
        /// NormalizeHeaderText, but the UiStrings aliases are compared as they are, so an alias can
        /// only match if it is already in normalized form. A blank or unmatched input returns false
        /// with type set to -1.
        /// </summary>
        private static bool TryParseItemType(string raw, out int type)
        {
            type = -1;
            if (string.IsNullOrWhiteSpace(raw)) return false;
            var v = NormalizeHeaderText(raw);

            // The checks run from 0 up to 5 and the first hit returns, so text that appears among
            // the aliases of two types resolves to the lower code.
            if (v == "0"
                || v == UiStrings.ItemType0Alias1()
                || v == UiStrings.ItemType0Alias2()
                || v == UiStrings.ItemType0Alias3())
            {
                type = 0;
                return true;
            }

            if (v == "1"
                || v == UiStrings.ItemType1Alias1()
                || v == UiStrings.ItemType1Alias2()
                || v == UiStrings.ItemType1Alias3()
                || v == UiStrings.ItemType1Alias4())
            {
                type = 1;
                return true;
            }

            if (v == "2"
                || v == UiStrings.ItemType2Alias1()
                || v == UiStrings.ItemType2Alias2()
                || v == UiStrings.ItemType2Alias3()
                || v == UiStrings.ItemType2Alias4()
                || v == UiStrings.ItemType2Alias5()
                || v == UiStrings.ItemType2Alias6()
                || v == UiStrings.ItemType2Alias7()
                || v == UiStrings.ItemType2Alias8()
                || v == UiStrings.ItemType2Alias9()
                || v == UiStrings.ItemType2Alias10())
            {
                type = 2;
                return true;
            }

            if (v == "3"
                || v == UiStrings.ItemType3Alias1()
                || v == UiStrings.ItemType3Alias2()
                || v == UiStrings.ItemType3Alias3()
                || v == UiStrings.ItemType3Alias4()
                || v == UiStrings.ItemType3Alias5()
                || v == UiStrings.ItemType3Alias6()
                || v == UiStrings.ItemType3Alias7()
                || v == UiStrings.ItemType3Alias8()
                || v == UiStrings.ItemType3Alias9())
            {
                type = 3;
                return true;
            }

            if (v == "4"
                || v == UiStrings.ItemType4Alias1()
                || v == UiStrings.ItemType4Alias2()
                || v == UiStrings.ItemType4Alias3()
                || v == UiStrings.ItemType4Alias4()
                || v == UiStrings.ItemType4Alias5())
            {
                type = 4;
                return true;
            }

            if (v == "5"
                || v == UiStrings.ItemType5Alias1()
                || v == UiStrings.ItemType5Alias2()
                || v == UiStrings.ItemType5Alias3()
                || v == UiStrings.ItemType5Alias4()
                || v == UiStrings.ItemType5Alias5())
            {
                type = 5;
                return true;
            }

            // On false, AppendQuickItemRows uses context.DefaultItemType and records that no type
            // was given.
            return false;
        }

        /// <summary>
        /// Starts a file import for the selected store. It stops if CanBeginAction refuses the
        /// import section. If no store has a positive id and store options exist, it selects the
        /// first option. If there is still no store, it shows a toast and stops. When the dialog is
        /// confirmed, ImportFileAsync is called with the chosen path and is not awaited here.
        /// </summary>
        private void ChooseImportFile()
        {
            if (!CanBeginAction(UiStrings.ItemsImportSectionKey())) return;

            if (GetSelectedId(_cboStore) <= 0 && _storeOptions.Count > 0)
                _cboStore.SelectedIndex = 0;

            // Checked again because the first option may itself lack a positive id.
            if (GetSelectedId(_cboStore) <= 0)
            {
                _toast.Show(UiStrings.SelectStoreFirstMessage(), false);
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Filter = UiStrings.ImportFileFilter(),
                Title = UiStrings.ImportFileDialogTitle()
            };
            // ShowDialog returns a nullable bool, so a cancelled dialog (false or null) ends the
            // action.
            if (dlg.ShowDialog() != true) return;
            ImportFileAsync(dlg.FileName);
        }

        /// <summary>
        /// Builds a lookup from BulkQuickItemSaveService.NormalizeName of each store name to its
        /// option. It skips null options, ids of 0 or less, blank names and names that normalize to
        /// nothing. Keys are compared ordinally, and when two stores normalize to the same key the
        /// first one is kept. Null input gives an empty map.
        /// </summary>
        private static Dictionary<string, AccountPickerOption> PrepareStoreCatalogByNormalizedName(IEnumerable<AccountPickerOption> options)
        {
            var map = new Dictionary<string, AccountPickerOption>(StringComparer.Ordinal);
            if (options == null) return map;

            foreach (var opt in options)
            {
                if (opt == null || opt.Id <= 0 || string.IsNullOrWhiteSpace(opt.Name)) continue;
                var key = BulkQuickItemSaveService.NormalizeName(opt.Name);
                if (key.Length == 0) continue;
                if (!map.ContainsKey(key)) map[key] = opt;
            }

            return map;
        }

        /// <summary>
        /// Returns true as soon as one row has non-blank text in column 2 that is not an example
        /// name, so a sheet holding only blank or example rows counts as having no items.
        /// </summary>
        private static bool HasNamedRows(DataTable table)
        {
            if (table == null || table.Rows.Count == 0) return false;
            foreach (DataRow row in table.Rows)
            {
                var name = GetCellTextByIndex(row, 2);
                if (string.IsNullOrWhiteSpace(name)) continue;
                if (BulkQuickItemSaveService.IsExampleName(name.Trim()))
                    continue;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Turns each source row into one new row of target and returns how many were added.
        /// Columns 0 to 11 are read by position and the rest by header alias. Target must already
        /// have every column written below, including each stage field. NumericFields must have at
        /// most six entries, matched in order to source columns 3 to 8.
        /// </summary>
        private static int AppendQuickItemRows(DataTable source, DataTable target, ImportContext context)
        {
            // Keys go up only for rows that are added. For example, with FirstRowKey 100 and three
            // source rows where the middle one is blank, the keys are 100 and 101, and the method
            // returns 2.
            var rowKey = context.FirstRowKey;
            var added = 0;
            foreach (DataRow src in source.Rows)
            {
                var code = GetCellTextByIndex(src, 0);
                var secondCode = GetCellTextByIndex(src, 1);
                var name = GetCellTextByIndex(src, 2);
                // Numeric cells stay as raw objects so TryParseCellDecimal can see whether the
                // sheet stored a number or text.
                var value3 = GetCellValueByIndex(src, 3);
                var value4 = GetCellValueByIndex(src, 4);
                var value5 = GetCellValueByIndex(src, 5);
                var value6 = GetCellValueByIndex(src, 6);
                var value7 = GetCellValueByIndex(src, 7);
                var value8 = GetCellValueByIndex(src, 8);
                var text9 = GetCellTextByIndex(src, 9);
                var text10 = GetCellTextByIndex(src, 10);
                var text11 = GetCellTextByIndex(src, 11);
                var extra1 = GetCellByAliases(src, UiStrings.Extra1Header(), UiStrings.Extra1Column());
                var extra2 = GetCellByAliases(src, UiStrings.Extra2Header(), UiStrings.Extra2Column());
                var extra3 = GetCellByAliases(src, UiStrings.Extra3Header(), UiStrings.Extra3Column());
                var extra4 = GetCellByAliases(src, UiStrings.Extra4Header(), UiStrings.Extra4Column());
                var limitText = GetCellByAliases(src, UiStrings.LimitHeader(), UiStrings.LimitColumn());
                var extra5 = GetCellByAliases(src, UiStrings.Extra5Header(), UiStrings.Extra5Column());
                var extra6 = GetCellByAliases(src, UiStrings.Extra6Header(), UiStrings.Extra6Column());
                var extra7 = GetCellByAliases(src, UiStrings.Extra7Header(), UiStrings.Extra7Column());
                var extra8 = GetCellByAliases(src, UiStrings.Extra8Header(), UiStrings.Extra8Column());

                // Each stage column is looked up by its current header or its legacy header and
                // stored under its Field name, which later doubles as the target column name.
                var stageValues = new Dictionary<string, string>();
                foreach (var column in MeasureImportStage.Columns())
                    stageValues[column.Field] = GetCellByAliases(src, column.Header, column.LegacyHeader);
                var hasStageValue = stageValues.Values.Any(s => !string.IsNullOrEmpty(s));

                // A row is skipped only when every positional, alias and stage value is empty. A
                // row with only a price in it is still added, with an empty name.
                if (code.Length == 0 && secondCode.Length == 0 && name.Length == 0
                    && FormatCellText(value3).Length == 0 && FormatCellText(value4).Length == 0 && FormatCellText(value5).Length == 0
                    && FormatCellText(value6).Length == 0 && FormatCellText(value7).Length == 0 && FormatCellText(value8).Length == 0
                    && text9.Length == 0 && text10.Length == 0 && text11.Length == 0
                    && extra1.Length == 0 && extra2.Length == 0 && extra3.Length == 0 && extra4.Length == 0
                    && limitText.Length == 0 && extra5.Length == 0 && extra6.Length == 0 && extra7.Length == 0 && extra8.Length == 0
                    && !hasStageValue)
                    continue;

                var categoryText = BulkQuickItemSaveService.NormalizeSpaces(GetCellByAliases(src,
                    UiStrings.CategoryHeader1(), UiStrings.CategoryHeader2(), UiStrings.CategoryHeader3(),
                    UiStrings.CategoryHeader4(), UiStrings.CategoryHeader5(), UiStrings.CategoryNameColumn()));
                var unitText = BulkQuickItemSaveService.NormalizeSpaces(GetCellByAliases(src,
                    UiStrings.UnitHeader1(), UiStrings.UnitHeader2(), UiStrings.MeasureKeyPrefix(), UiStrings.ItemNameField()));
                var typeText = GetCellByAliases(src,
                    UiStrings.ItemTypeHeader1(), UiStrings.ItemTypeHeader2(), UiStrings.ItemTypeHeader3(),
                    UiStrings.ItemTypeColumn(), UiStrings.ItemTypeHeader4());

                // Starts from the context default and switches category only when the text's
                // normalized key is in CategoryByNorm with a positive Id. Unknown category text
                // falls back to the default without any note.
                var categoryId = context.CategoryId;
                var categoryName = context.CategoryName ?? string.Empty;
                if (categoryText.Length > 0 && context.CategoryByNorm != null
                    && context.CategoryByNorm.TryGetValue(BulkQuickItemSaveService.NormalizeName(categoryText), out var category)
                    && category.Id > 0)
                {
                    categoryId = category.Id;
                    categoryName = category.Name;
                }

                var unitId = context.UnitId;
                var unitName = context.UnitName ?? string.Empty;
                if (unitText.Length > 0 && context.UnitByNorm != null
                    && context.UnitByNorm.TryGetValue(BulkQuickItemSaveService.NormalizeName(unitText), out var unit)
                    && unit.Id > 0)
                {
                    unitId = unit.Id;
                    unitName = unit.Name;
                }

                // ItemTypeGivenColumn keeps whether the type came from the sheet (true) or from
                // the default (false).
                var hasType = TryParseItemType(typeText, out var parsedType);
                var itemType = hasType ? parsedType : context.DefaultItemType;

                var row = target.NewRow();
                row[UiStrings.RowKeyColumn()] = rowKey++;
                row[UiStrings.SourceColumn()] = context.SourceLabel;
                row[UiStrings.ItemCodeField()] = BulkQuickItemSaveService.NormalizeSpaces(name);
                row[UiStrings.CodeColumn()] = code;
                row[UiStrings.FlagColumn()] = false;
                row[UiStrings.SecondCodeColumn()] = secondCode;
                row[UiStrings.CategoryIdColumn()] = categoryId;
                row[UiStrings.CategoryNameColumn()] = categoryName;
                row[UiStrings.UnitIdColumn()] = unitId;
                row[UiStrings.ItemNameField()] = unitName;
                row[UiStrings.StoreIdColumn()] = context.StoreId;
                row[UiStrings.StoreNameColumn()] = context.StoreName ?? string.Empty;
                row[UiStrings.ItemTypeColumn()] = itemType;
                row[UiStrings.ItemTypeGivenColumn()] = hasType;
                row[UiStrings.Text9Column()] = text9;
                row[UiStrings.Text10Column()] = text10;
                row[UiStrings.Text11Column()] = text11;
                row[UiStrings.Extra1Column()] = extra1;
                row[UiStrings.Extra2Column()] = extra2;
                row[UiStrings.Extra3Column()] = extra3;
                row[UiStrings.Extra4Column()] = extra4;
                row[UiStrings.LimitColumn()] = QuickImportText.ParsePositiveInt(limitText);
                row[UiStrings.Extra5Column()] = extra5;
                row[UiStrings.Extra6Column()] = extra6;
                row[UiStrings.Extra7Column()] = extra7;
                row[UiStrings.Extra8Column()] = extra8;
                foreach (var pair in stageValues)
                    row[pair.Key] = pair.Value;

                // A numeric cell that fails to parse is stored as 0 and recorded as "field,
                // separator, shown text". The cost text is replaced by HiddenValueText when the
                // user cannot view cost. ListSeparator inside the shown text is swapped for
                // FieldSeparator, so the joined error list can still be split on ListSeparator.
                var parseErrors = new List<string>();
                var numbers = new object[] { value3, value4, value5, value6, value7, value8 };
                for (var i = 0; i < NumericFields.Length; i++)
                {
                    // Indexes numbers by position in NumericFields, which ties each field to its
                    // source column.
                    if (TryParseCellDecimal(numbers[i], out var number))
                    {
                        row[NumericFields[i]] = number;
                    }
                    else
                    {
                        row[NumericFields[i]] = 0m;
                        var shown = NumericFields[i] == UiStrings.CostField() && !context.CanViewCost
                            ? UiStrings.HiddenValueText()
                            : FormatCellText(numbers[i]).Replace(UiStrings.ListSeparator(), UiStrings.FieldSeparator());
                        parseErrors.Add(NumericFields[i] + UiStrings.FieldValueSeparator() + shown);
                    }
                }
                row[UiStrings.ParseErrorsColumn()] = string.Join(UiStrings.ListSeparator(), parseErrors);
                // Runs after the numeric and stage fields are written, so ApplyParsedRow sees
                // parsed values. It also runs before the permission clearing below, so it still
                // sees prices and cost as given in the sheet.
                row[UiStrings.StageMessagesColumn()] = string.Join(Environment.NewLine, MeasureImportStage.ApplyParsedRow(row, UiStrings.StageContextKey()));

                var permissionNotes = new List<string>();
                // Without price permission, all four prices are zeroed if any one is positive, and
                // a single note is added. For example, Price2 = 5 with the others 0 clears all
                // four. The decimal casts need these columns to hold decimals.
                if (!context.CanChangePrice)
                {
                    if ((decimal)row[UiStrings.Price1Field()] > 0 || (decimal)row[UiStrings.Price2Field()] > 0
                        || (decimal)row[UiStrings.Price3Field()] > 0 || (decimal)row[UiStrings.Price4Field()] > 0)
                    {
                        row[UiStrings.Price1Field()] = 0m;
                        row[UiStrings.Price2Field()] = 0m;
                        row[UiStrings.Price3Field()] = 0m;
                        row[UiStrings.Price4Field()] = 0m;
                        permissionNotes.Add(UiStrings.PricesClearedMessage());
                    }
                }
                // Cost clearing depends on CanEditCost, separate from CanViewCost, which only
                // masks cost in error text.
                if (!context.CanEditCost && (decimal)row[UiStrings.CostField()] > 0)
                {
                    row[UiStrings.CostField()] = 0m;
                    permissionNotes.Add(UiStrings.CostClearedMessage());
                }
                row[UiStrings.PermissionNotesColumn()] = string.Join(UiStrings.ListSeparator(), permissionNotes);

                target.Rows.Add(row);
                added++;
            }

            return added;
        }

        /// <summary>
        /// Fills item costs from recipe sheets for the given store. Per-recipe yields come from the
        /// recipes sheet, and line costs (quantity × (1 + waste%) × component unit cost) are summed
        /// per recipe. Total divided by yield is written as the cost of the item row with that
        /// name. It does nothing if rows or the workbook are missing or either sheet cannot be
        /// found.
        /// </summary>
        private static void ApplyStoreCosts(DataTable rows, DataSet workbook, int storeId)
        {
            if (rows == null || rows.Rows.Count == 0 || workbook == null) return;

            var recipes = FindTableByName(workbook, UiStrings.RecipesSheetName());
            var lines = FindTableByName(workbook, UiStrings.RecipeLinesSheetName());
            if (recipes == null || lines == null) return;

            // Rows are indexed by code, second code and normalized name. Each kind has its own key
            // prefix so the three kinds cannot collide, and the first row to claim a key keeps it.
            var rowByKey = new Dictionary<string, DataRow>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow row in rows.Rows)
            {
                var code = (row[UiStrings.CodeColumn()] as string ?? string.Empty).Trim();
                var secondCode = (row[UiStrings.SecondCodeColumn()] as string ?? string.Empty).Trim();
                var name = BulkQuickItemSaveService.NormalizeName(row[UiStrings.ItemCodeField()] as string);
                if (code.Length > 0 && !rowByKey.ContainsKey(UiStrings.CodeKeyPrefix() + code))
                    rowByKey[UiStrings.CodeKeyPrefix() + code] = row;
                if (secondCode.Length > 0 && !rowByKey.ContainsKey(UiStrings.SecondCodeKeyPrefix() + secondCode))
                    rowByKey[UiStrings.SecondCodeKeyPrefix() + secondCode] = row;
                if (name.Length > 0 && !rowByKey.ContainsKey(UiStrings.NameKeyPrefix() + name))
                    rowByKey[UiStrings.NameKeyPrefix() + name] = row;
            }

            // The cost cache and database access are shared by every ResolveUnitCostForName call
            // in this pass.
            var dbCostCache = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            var db = new RalveDor.Classes.DatabaseAccess();

            var yieldByRecipe = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            // Recipe names are used as keys case-insensitively without further normalization.
            // Blank names, example names and yields that are unparsable or 0 or less are skipped,
            // and the first valid yield for a name is kept.
            foreach (DataRow recipe in recipes.Rows)
            {
                var recipeName = GetCellByAliases(recipe,
                    UiStrings.RecipeNameHeader1(), UiStrings.RecipeNameHeader2(), UiStrings.RecipeNameHeader3(),
                    UiStrings.RecipeNameHeader4(), UiStrings.RecipeNameHeader5(), UiStrings.RecipeNameHeader6(),
                    UiStrings.RecipeNameHeader7(), UiStrings.RecipeNameHeader8(), UiStrings.RecipeNameHeader9());
                if (recipeName.Length == 0 || BulkQuickItemSaveService.IsExampleName(recipeName)) continue;
                if (!FormKit.TryParseUserDecimal(GetCellByAliases(recipe, UiStrings.YieldHeader1(), UiStrings.YieldHeader2()), out var yieldQty)
                    || yieldQty <= 0)
                    continue;
                if (!yieldByRecipe.ContainsKey(recipeName)) yieldByRecipe[recipeName] = yieldQty;
            }

            // Lines only count for recipes that have a yield, so with no yields there is nothing
            // to compute.
            if (yieldByRecipe.Count == 0) return;

            var costByRecipe = new Dictionary<string, decimal>(StringComparer.OrdinalIgnoreCase);
            foreach (DataRow line in lines.Rows)
            {
                var recipeName = GetCellByAliases(line,
                    UiStrings.RecipeNameHeader1(), UiStrings.RecipeNameHeader2(), UiStrings.RecipeNameHeader3(),
                    UiStrings.RecipeNameHeader4(), UiStrings.RecipeNameHeader5(), UiStrings.RecipeNameHeader6(),
                    UiStrings.RecipeNameHeader7(), UiStrings.RecipeNameHeader8());
                var componentName = GetCellByAliases(line,
                    UiStrings.ComponentHeader1(), UiStrings.ComponentHeader2(), UiStrings.ComponentHeader3(),
                    UiStrings.ComponentHeader4(), UiStrings.ComponentHeader5(), UiStrings.ComponentHeader6(),
                    UiStrings.ComponentHeader7(), UiStrings.ComponentHeader8(), UiStrings.ComponentHeader9(),
                    UiStrings.ComponentHeader10(), UiStrings.ComponentHeader11(), UiStrings.ComponentHeader12());
                // Skips lines with a blank recipe or component, a recipe that has no yield,
                // example names, or a quantity that is unparsable or 0 or less.
                if (recipeName.Length == 0 || componentName.Length == 0 || !yieldByRecipe.ContainsKey(recipeName)) continue;
                if (BulkQuickItemSaveService.IsExampleName(recipeName) || BulkQuickItemSaveService.IsExampleName(componentName)) continue;
                if (!FormKit.TryParseUserDecimal(GetCellByAliases(line,
                        UiStrings.QuantityHeader1(), UiStrings.QuantityHeader2(), UiStrings.QuantityAltField(), UiStrings.QuantityField()), out var quantity)
                    || quantity <= 0)
                    continue;

                decimal wastePercent;
                // Waste is optional, and a negative value is raised to 0.
                FormKit.TryParseUserDecimal(GetCellByAliases(line,
                    UiStrings.WasteHeader1(), UiStrings.WasteHeader2(), UiStrings.WasteHeader3(),
                    UiStrings.WasteHeader4(), UiStrings.WasteHeader5()), out wastePercent);
                if (wastePercent < 0) wastePercent = 0;

                // Components without a positive unit cost add nothing. A recipe whose lines all
                // drop out gets no cost entry and keeps its current cost.
                var unitCost = ResolveUnitCostForName(componentName, storeId, rowByKey, dbCostCache, db);
                if (unitCost <= 0) continue;

                // For example, quantity 2, waste 10 and unit cost 3 give 2 × 1.1 × 3 = 6.6.
                var lineCost = quantity * (1m + wastePercent / 100m) * unitCost;
                costByRecipe.TryGetValue(recipeName, out var total);
                costByRecipe[recipeName] = total + lineCost;
            }

            foreach (var pair in costByRecipe)
            {
                if (pair.Value <= 0) continue;
                var targetRow = FindRowByName(pair.Key, rowByKey);
                if (targetRow == null) continue;
                // Rows of type 2 always take the derived cost and replace any cost they had. Rows
                // of other types take it only when their cost is 0 or less.
                if ((int)targetRow[UiStrings.ItemTypeColumn()] != 2 && (decimal)targetRow[UiStrings.CostField()] > 0) continue;

                var yieldQty = yieldByRecipe[pair.Key];
                // For example, total 6.6 with yield 4 gives 1.65, rounded to seven decimal places
                // with midpoints away from zero.
                var perUnit = Math.Round(pair.Value / yieldQty, 7, MidpointRounding.AwayFromZero);
                if (perUnit > 0) targetRow[UiStrings.CostField()] = perUnit;
            }
        }

        /// <summary>
        /// Evaluates every row of table against the snapshot. Each trimmed non-blank CodeColumn
        /// value is added to both caller-owned alias sets. A candidate unit id is resolved per row,
        /// and details for all positive ids are requested in one EnsureDetails call. Each row is
        /// then filled from its unit, or priced from its own cost with the four context tiers when
        /// it has no unit. Finally the row is evaluated and the result written back.
        /// </summary>
        private static void EvaluateRows(
            DataTable table,
            QuickItemCatalogSnapshot snap,
            BulkQuickItemSaveService.EvaluationOptions opts,
            ImportContext ctx,
            HashSet<string> seenCategoryAliases,
            HashSet<string> seenUnitAliases)
        {
            // Copies the rows into a list so that index i lines up with unitIds[i] in the loop
            // below.
            var rows = table.Rows.Cast<DataRow>().ToList();
            foreach (var row in rows)
            {
                var name = (row[UiStrings.CodeColumn()] as string ?? string.Empty).Trim();
                if (name.Length == 0) continue;
                seenCategoryAliases.Add(name);
                seenUnitAliases.Add(name);
            }

            // One EvaluationState, holding the snapshot, resolves the unit ids for all rows.
            var unitIds = rows.Select(new EvaluationState { snap = snap }.ResolveCandidateUnitIdFromRow).ToList();

            snap.EnsureDetails(unitIds.Where(id => id > 0));

            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                if (unitIds[i] > 0) FillRowFromUnit(snap, row, unitIds[i], ctx.CanViewCost);
                else ComputeRowSalePrices(row, (decimal)row[UiStrings.CostField()], ctx.PriceTier1, ctx.PriceTier2, ctx.PriceTier3, ctx.PriceTier4);

                var ev = BulkQuickItemSaveService.EvaluateRow(snap, ToRowInput(row), opts);
                WriteRowEvaluation(row, ev, ctx.CanEdit);
            }
        }

        /// <summary>
        /// Appends the rows of table to _rowsDt; existing rows are kept. Row events are suppressed
        /// during the copy, and the finally block turns them back on, clears the text filter and
        /// reattaches the view even if the copy throws. Duplicate analysis and the summary update
        /// run only after a successful load.
        /// </summary>
        private void LoadRowsIntoGrid(DataTable table)
        {
            // The grid is detached while rows are copied and reattached to _rowsDt.DefaultView in
            // the finally block.
            _grid.ItemsSource = null;
            _suppressRowEvents = true;
            try
            {
                _rowsDt.BeginLoadData();
                // ImportRow copies each row's values into _rowsDt, because a DataRow that belongs
                // to one table cannot be added to another.
                foreach (DataRow row in table.Rows) _rowsDt.ImportRow(row);
                _rowsDt.EndLoadData();
            }
            finally
            {
                _suppressRowEvents = false;
                _filter = string.Empty;
                _grid.ItemsSource = _rowsDt.DefaultView;
                FormKit.SafeRowFilter(_rowsDt, string.Empty);
            }

            AnalyzeBatchDuplicates();
            UpdateSummary();
        }

        /// <summary>
        /// Imports recipes from the workbook. Both the recipes sheet and the recipe-lines sheet
        /// must exist, or it only sets a status and shows a toast. Drafts are built and saved under
        /// the selected store, and the items cache is marked dirty. The user sees a summary, plus a
        /// details dialog when there are errors or warnings. Any exception is logged and shown as
        /// an error dialog.
        /// </summary>
        private void ImportRecipes(DataSet ds)
        {
            var recipesSheet = FindTableByName(ds, UiStrings.RecipesSheetName());
            var recipeLinesSheet = FindTableByName(ds, UiStrings.RecipeLinesSheetName());
            if (recipesSheet == null || recipeLinesSheet == null)
            {
                _lblStatus.Text = UiStrings.RecipeSheetsMissingStatus();
                _toast.Show(UiStrings.RecipeSheetsMissingToast(), false);
                return;
            }

            try
            {
                var result = new RalveDor.AppClasses.Items.QuickImport.RecipeImportResult();
                var db = new RalveDor.Classes.DatabaseAccess();
                var drafts = RalveDor.AppClasses.Items.QuickImport.RecipeImportService.BuildDrafts(recipesSheet, recipeLinesSheet, db, result);
                // Stays false when there are no drafts or none already exist, so the replace
                // question is only asked when existing recipes would be affected.
                var replaceExisting = false;
                if (drafts.Count > 0)
                {
                    var existing = RalveDor.AppClasses.Items.QuickImport.RecipeImportService.CountExistingRecipes(db, drafts);
                    if (existing > 0)
                    {
                        replaceExisting = MelroliaDialogs.Confirm(
                            this,
                            UiStrings.ReplaceRecipesTitle(),
                            UiStrings.ReplaceRecipesPrefix() + existing.ToString(UiStrings.IntegerFormat()) + UiStrings.ReplaceRecipesSuffix(),
                            UiStrings.ReplaceButtonText(),
                            UiStrings.KeepButtonText(),
                            true,
                            false);
                    }
                    RalveDor.AppClasses.Items.QuickImport.RecipeImportService.SaveDrafts(db, drafts, result, replaceExisting, GetSelectedId(_cboStore));
                    RalveDor.Classes.MelroliaCacheInvalidationService.MarkItemsDirty(UiStrings.RecipeImportCacheReason());
                }

                // The created and updated breakdown appears only when at least one recipe was
                // updated.
                var message = UiStrings.SavedPrefix() + result.Saved.ToString(UiStrings.IntegerFormat())
                    + (result.Updated > 0
                        ? UiStrings.CreatedPrefix() + result.Created.ToString(UiStrings.IntegerFormat()) + UiStrings.UpdatedPrefix() + result.Updated.ToString(UiStrings.IntegerFormat()) + UiStrings.ClosingParenthesis()
                        : string.Empty)
                    + UiStrings.SkippedPrefix() + result.Skipped.ToString(UiStrings.IntegerFormat());
                _lblStatus.Text = message;
                // The toast is marked successful only when at least one recipe was saved.
                _toast.Show(message, result.Saved > 0);

                if (result.Errors.Count > 0 || result.Warnings.Count > 0)
                {
                    var sb = new System.Text.StringBuilder();
                    if (result.Errors.Count > 0)
                    {
                        sb.AppendLine(UiStrings.ErrorsHeader());
                        // Lists at most 30 errors and gives the rest as a count. For example, 42
                        // errors show 30 lines plus a note for 12 more. Warnings are cut to 20
                        // with no count.
                        foreach (var e in result.Errors.Take(30)) sb.AppendLine(UiStrings.BulletPrefix() + e);
                        if (result.Errors.Count > 30) sb.AppendLine(UiStrings.MoreErrorsPrefix() + (result.Errors.Count - 30).ToString() + UiStrings.MoreErrorsSuffix());
                    }
                    if (result.Warnings.Count > 0)
                    {
                        if (sb.Length > 0) sb.AppendLine();
                        sb.AppendLine(UiStrings.WarningsHeader());
                        foreach (var w in result.Warnings.Take(20)) sb.AppendLine(UiStrings.BulletPrefix() + w);
                    }

                    // Shows a warning dialog when there is any error, and an information dialog
                    // when there are only warnings.
                    if (result.Errors.Count > 0)
                        MelroliaDialogs.Warn(this, UiStrings.RecipeImportTitle(), message, sb.ToString());
                    else
                        MelroliaDialogs.Info(this, UiStrings.RecipeImportTitle(), message, sb.ToString());
                }
            }
            catch (Exception ex)
            {
                // Logs the exception under the inventory category before updating the status and
                // showing the error dialog.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Inventory,
                    UiStrings.RecipeImportLogSource(),
                    UiStrings.ItemsModuleName(),
                    null,
                    UiStrings.RecipeImportLogAction(),
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                _lblStatus.Text = UiStrings.RecipeImportFailedStatus();
                MelroliaDialogs.ErrorFromException(
                    this,
                    UiStrings.RecipeImportTitle(),
                    UiStrings.RecipeImportFailedMessage(),
                    UiStrings.RecipeImportFailedHint(),
                    ex);
            }
        }
    }
}
