/*
 * Nested helper types for the quick-add items surface. ImportContext carries import defaults,
 * lookup dictionaries and permission flags through Excel import. The WPF binding helpers format,
 * parse and validate decimal amounts and map booleans to visibility. The small holder classes
 * capture state for event handlers and background work. WorkbookImportJob reads a workbook,
 * decides whether it is a standalone recipe or bundle workbook or an item sheet, creates missing
 * categories and units, and then appends and evaluates rows into a temp table. BatchSaveRunner
 * checks the connection and runs the bulk save, while StatusUpdater posts its progress back to the
 * UI thread.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using RalveDor.AppClasses.Items.QuickImport;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    public sealed partial class ItemsQuickAddWpfSurface : UserControl
    {
        /// <summary>
        /// Mutable settings shared along the import path: default category, unit and store ids and
        /// names for rows that lack their own, lookup dictionaries keyed by normalized name, and
        /// permission flags. WorkbookImportJob adds entries to both dictionaries while importing,
        /// and replaces them entirely when lookups change.
        /// </summary>
        private sealed class ImportContext
        {
            public int CategoryId;

            public string CategoryName;

            public int UnitId;

            public string UnitName;

            public int StoreId;

            public string StoreName;

            public int DefaultItemType;

            /// <summary>
            /// Keys come from BulkQuickItemSaveService.NormalizeName. In ImportWorkbook, a key
            /// missing here causes a new category to be created in the database and added under
            /// that key.
            /// </summary>
            public Dictionary<string, AccountPickerOption> CategoryByNorm;

            public Dictionary<string, AccountPickerOption> UnitByNorm;

            public string SourceLabel;

            public int FirstRowKey;

            public bool CanChangePrice;

            /// <summary>
            /// ImportWorkbook calls ApplyStoreCosts for a companion recipe workbook only when this
            /// flag is true.
            /// </summary>
            public bool CanEditCost;

            public bool CanViewCost;

            public bool CanEdit;

            public decimal PriceTier1;

            public decimal PriceTier2;

            public decimal PriceTier3;

            public decimal PriceTier4;

            public ImportContext()
            {
            }
        }

        /// <summary>
        /// Converter for decimal cells. It formats a non-zero decimal with the lJ() format string
        /// and the invariant culture, and returns an empty string otherwise. Examples: 0m gives "",
        /// and a boxed int 5 also gives "" because it is not a decimal.
        /// </summary>
        private sealed class DecimalTextConverter : IValueConverter
        {
            /// <summary>
            /// One shared instance serves every binding, since the converter holds no state.
            /// </summary>
            public static readonly ItemsQuickAddWpfSurface.DecimalTextConverter Instance = new ItemsQuickAddWpfSurface.DecimalTextConverter();

            public object Convert(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            {
                if (!(value is decimal))
                {
                    return string.Empty;
                }
                decimal num = (Decimal)value;
                // Zero is shown as a blank cell rather than a formatted zero.
                if (!(num == 0m))
                {
                    return num.ToString(Localization2.UiStrings.lJ(), global::System.Globalization.CultureInfo.InvariantCulture);
                }
                return string.Empty;
            }

            /// <summary>
            /// Uses the same TryParseAmount as DecimalValidationRule. On failure it returns
            /// DependencyProperty.UnsetValue, so the binding passes no value back to the source
            /// property.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            {
                decimal dec;
                if (!ItemsQuickAddWpfSurface.TryParseAmount(value as string, out dec))
                {
                    return DependencyProperty.UnsetValue;
                }
                return dec;
            }
        }

        /// <summary>
        /// Rejects text that TryParseAmount cannot read and reports it with the lWZ() message. A
        /// valid value then goes through DecimalTextConverter.ConvertBack.
        /// </summary>
        private sealed class DecimalValidationRule : ValidationRule
        {
            public DecimalValidationRule()
            {
                // RawProposedValue makes the rule check the typed text before any conversion, so
                // it sees the string rather than a decimal.
                base.ValidationStep = ValidationStep.RawProposedValue;
            }

            public override ValidationResult Validate(object value, global::System.Globalization.CultureInfo cultureInfo)
            {
                decimal dec;
                if (!ItemsQuickAddWpfSurface.TryParseAmount(value as string, out dec))
                {
                    return new ValidationResult(false, Localization2.UiStrings.lWZ());
                }
                return ValidationResult.ValidResult;
            }
        }

        /// <summary>
        /// Maps a bool to Visibility. A null or non-bool value counts as false. Visible maps true
        /// to Visible, and Collapsed inverts the value first. Example: Collapsed.Convert(null)
        /// gives false, inverted to true, which returns Visibility.Visible.
        /// </summary>
        private sealed class VisibilityConverter : IValueConverter
        {
            private readonly bool _invert;

            public static readonly ItemsQuickAddWpfSurface.VisibilityConverter Visible = new ItemsQuickAddWpfSurface.VisibilityConverter(false);

            public static readonly ItemsQuickAddWpfSurface.VisibilityConverter Collapsed = new ItemsQuickAddWpfSurface.VisibilityConverter(true);

            /// <summary>
            /// The constructor is private, so only the Visible and Collapsed instances exist.
            /// </summary>
            private VisibilityConverter(bool v)
            {
                this._invert = v;
            }

            public object Convert(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            {
                bool flag = value is bool && (bool)value;
                if (this._invert)
                {
                    flag = !flag;
                }
                if (!flag)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }

            /// <summary>
            /// One-way only. Binding.DoNothing leaves the source untouched.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, global::System.Globalization.CultureInfo culture)
            {
                return global::System.Windows.Data.Binding.DoNothing;
            }
        }

        /// <summary>
        /// Holds one shared instance plus static delegate fields that call sites fill on first use
        /// with the `??` assignment pattern, as CatalogLoader does with PositiveIdFilter. Later
        /// calls then reuse the same delegate object instead of allocating a new one.
        /// </summary>
        [global::System.Serializable]
        private sealed class CachedDelegates
        {
            public static readonly ItemsQuickAddWpfSurface.CachedDelegates Instance2 = new ItemsQuickAddWpfSurface.CachedDelegates();

            /// <summary>
            /// Every field here starts as null. A call site must assign the field itself before
            /// use; nothing in this class assigns it.
            /// </summary>
            public static Func<int, bool> PositiveIdFilter;

            public static Func<int, bool> PositiveKeyFilter;

            public static Func<string, bool> HasTextFilter;

            public static Func<string, bool> NotBlankFilter;

            public static Func<DataRow, bool> AttachedRowFilter;

            public static Func<DataRowView, DataRow> ViewToRowSelector;

            public static Func<DataRow, bool> NotDeletedRowFilter;

            public static Func<DataRowView, DataRow> ViewRowSelector;

            public static Func<DataRow, bool> ActiveCheckedRowFilter;

            public static Func<global::ExcelDataReader.IExcelDataReader, global::ExcelDataReader.ExcelDataTableConfiguration> HeaderConfigSelector;

            public static Func<DataRow, int> IntKeySelector;

            public static Func<string, bool> NonEmptyTextFilter;

            public static Func<int, bool> PositiveIntFilter;

            public static Func<DataRow, bool> CategoryOrDefaultRowFilter;

            public static Func<DataRow, bool> UncheckedRowFilter;

            public static Func<DataRow, bool> KindDawRowFilter;

            public static Func<DataRow, bool> KindDPyRowFilter;

            public static Func<DataRow, bool> KindFiFRowFilter;

            public static Func<DataRow, bool> NotFlaggedRowFilter;

            public static Func<DataRow, decimal> DecimalValueSelector;

            public static Func<DataRow, string> StringValueSelector;

            public static Func<string, bool> BlankCheckFilter;

            internal bool IsPositive(int v)
            {
                return v > 0;
            }

            internal bool IsPositiveCount(int v)
            {
                return v > 0;
            }

            internal bool HasText(string v)
            {
                return !string.IsNullOrWhiteSpace(v);
            }

            internal bool IsNotBlankText(string v)
            {
                return !string.IsNullOrWhiteSpace(v);
            }

            /// <summary>
            /// True only for a row that is still in a table and is not marked deleted. Some filters
            /// here check row state before reading columns, because reading the values of a deleted
            /// row throws.
            /// </summary>
            internal bool IsAttachedNotDeleted(DataRow v)
            {
                if (v.RowState != DataRowState.Detached)
                {
                    return v.RowState != DataRowState.Deleted;
                }
                return false;
            }

            internal DataRow GetViewRow(DataRowView v)
            {
                return v.Row;
            }

            /// <summary>
            /// Row state is checked before the column is read, which avoids the deleted-row
            /// exception. The unboxing cast requires column fIe() to hold a real bool; DBNull would
            /// fail the cast.
            /// </summary>
            internal bool IsActiveAndChecked(DataRow v)
            {
                if (v.RowState != DataRowState.Detached && v.RowState != DataRowState.Deleted)
                {
                    return (bool)v[Localization2.UiStrings.fIe()];
                }
                return false;
            }

            internal DataRow GetViewRowChecked(DataRowView v)
            {
                return v.Row;
            }

            internal bool IsNotDeleted(DataRow v)
            {
                if (v.RowState != DataRowState.Detached)
                {
                    return v.RowState != DataRowState.Deleted;
                }
                return false;
            }

            /// <summary>
            /// With UseHeaderRow set, ExcelDataReader takes the first row of each sheet as the
            /// column names.
            /// </summary>
            internal global::ExcelDataReader.ExcelDataTableConfiguration CreateHeaderConfiguration(global::ExcelDataReader.IExcelDataReader v)
            {
                return new global::ExcelDataReader.ExcelDataTableConfiguration
                {
                    UseHeaderRow = true
                };
            }

            /// <summary>
            /// The unboxing cast needs column daQ() to hold exactly an int.
            /// </summary>
            internal int GetIntKey(DataRow v)
            {
                return (int)v[Localization2.UiStrings.daQ()];
            }

            /// <summary>
            /// Checks length only, so whitespace-only text counts as non-empty, unlike HasText and
            /// IsNotBlank.
            /// </summary>
            internal bool IsNonEmpty(string v)
            {
                return v.Length > 0;
            }

            internal bool IsPositiveKey(int v)
            {
                return v > 0;
            }

            /// <summary>
            /// True when column fId() equals cIc() or DAW(). The `as string` turns DBNull into
            /// null, which matches neither value.
            /// </summary>
            internal bool IsCategoryOrDefault(DataRow v)
            {
                string text = v[Localization2.UiStrings.fId()] as string;
                if (text != Localization2.UiStrings.cIc())
                {
                    return text == Localization2.UiStrings.DAW();
                }
                return true;
            }

            /// <summary>
            /// Same test as IsNotFlagged: the negation of the bool in column fIe().
            /// </summary>
            internal bool IsUnchecked(DataRow v)
            {
                return !(bool)v[Localization2.UiStrings.fIe()];
            }

            /// <summary>
            /// Each of the three Kind predicates compares column fId() with one value. A null or
            /// DBNull cell gives false.
            /// </summary>
            internal bool IsKindDaw(DataRow v)
            {
                return v[Localization2.UiStrings.fId()] as string == Localization2.UiStrings.DAW();
            }

            internal bool IsKindDPy(DataRow v)
            {
                return v[Localization2.UiStrings.fId()] as string == Localization2.UiStrings.DPy();
            }

            internal bool IsKindFiF(DataRow v)
            {
                return v[Localization2.UiStrings.fId()] as string == Localization2.UiStrings.fiF();
            }

            internal bool IsNotFlagged(DataRow v)
            {
                return !(bool)v[Localization2.UiStrings.fIe()];
            }

            /// <summary>
            /// The unboxing cast needs column cUK() to hold a decimal.
            /// </summary>
            internal decimal GetDecimalValue(DataRow v)
            {
                return (decimal)v[Localization2.UiStrings.cUK()];
            }

            internal string GetStringValue(DataRow v)
            {
                return v[Localization2.UiStrings.bpK()] as string;
            }

            internal bool IsNotBlank(string v)
            {
                return !string.IsNullOrWhiteSpace(v);
            }
        }

        /// <summary>
        /// Combo box key handler. When Enter is pressed and the trimmed text is non-empty and
        /// differs, ignoring case, from the selected option's name, the text is treated as a new
        /// entry and passed to quickAdd. Example: text " Box " with "box" selected does nothing;
        /// the same text with nothing selected calls quickAdd("Box").
        /// </summary>
        private sealed class ComboKeyHandler
        {
            public ComboBox combo;

            public Func<string, Task> quickAdd;

            public string operationName;

            public ItemsQuickAddWpfSurface owner;

            /// <summary>
            /// async void because it is attached as an event handler. Exceptions must be caught
            /// here, since no caller could observe them.
            /// </summary>
            internal async void OnComboKeyDown(object v, KeyEventArgs w)
            {
                if (w.Key == Key.Return)
                {
                    string text = (combo.Text ?? string.Empty).Trim();
                    if (text.Length != 0)
                    {
                        AccountPickerOption accountPickerOption = combo.SelectedItem as AccountPickerOption;
                        if (accountPickerOption == null || !string.Equals(accountPickerOption.Name, text, StringComparison.OrdinalIgnoreCase))
                        {
                            // Handled is set before the first await. After the await yields, the
                            // event routing has already finished, so setting it later would have
                            // no effect.
                            w.Handled = true;
                            try
                            {
                                await quickAdd(text);
                            }
                            catch (Exception ex)
                            {
                                // A failure is logged with operationName built into its messages,
                                // then shown to the user in an error dialog owned by the surface.
                                Models.DaqiqErrorHandling.TryLogException(ex, Models.DaqiqErrorCategory.Inventory, Messages.MessageTexts.BAs() + operationName, Localization2.UiStrings.aGO(), null, Messages.MessageTexts.BAT() + operationName + Localization2.UiStrings.El(), null, null, null, Models.DaqiqErrorSeverity.Error);
                                MelroliaDialogs.ErrorFromException(owner, operationName, Messages.MessageTexts.BAt() + operationName + Localization2.UiStrings.El(), Messages.MessageTexts.BAU(), ex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Per-button closure. Each click runs surface.ApplyFilter with this button's filterKey
        /// through RunGuarded. The Action is created on the first click and then reused.
        /// </summary>
        private sealed class FilterClickHandler
        {
            public ItemsQuickAddWpfSurface surface;

            public string filterKey;

            public Action refreshAction;

            internal void OnClick(object v, RoutedEventArgs w)
            {
                surface.RunGuarded(refreshAction ?? (refreshAction = ApplyFilter), Localization2.UiStrings.lWz());
            }

            internal void ApplyFilter()
            {
                surface.ApplyFilter(filterKey);
            }
        }

        /// <summary>
        /// Loads category, unit and store tables from the lookup cache, then a catalog snapshot,
        /// then asks the snapshot to EnsureDetails for the candidate unit ids of the grid inputs.
        /// snap must be assigned before that query runs, because ResolveCandidateUnitId reads it
        /// while the query is enumerated.
        /// </summary>
        private sealed class CatalogLoader
        {
            public DataTable dtCats;

            public DataTable dtUnits;

            public DataTable dtStores;

            public QuickItemCatalogSnapshot snap;

            public List<BulkQuickItemSaveService.RowInput> gridInputs;

            public Func<BulkQuickItemSaveService.RowInput, int> candidateSelector;

            internal void LoadCatalog()
            {
                dtCats = Classes.DaqiqLookupCacheService.GetItemCategories(false);
                dtUnits = Classes.DaqiqLookupCacheService.GetUnits(false);
                dtStores = Classes.DaqiqLookupCacheService.GetStores(false);
                snap = QuickItemCatalogSnapshot.Load(new Classes.DatabaseAccess());
                // Ids of zero or below are dropped. Example: inputs that resolve to 5, 0 and 12
                // give EnsureDetails the ids 5 and 12.
                snap.EnsureDetails(gridInputs.Select(candidateSelector ?? (candidateSelector = ResolveCandidateUnitId)).Where(ItemsQuickAddWpfSurface.CachedDelegates.PositiveIdFilter ?? (ItemsQuickAddWpfSurface.CachedDelegates.PositiveIdFilter = ItemsQuickAddWpfSurface.CachedDelegates.Instance2.IsPositive)));
            }

            internal int ResolveCandidateUnitId(BulkQuickItemSaveService.RowInput v)
            {
                return BulkQuickItemSaveService.CandidateUnitId(snap, v);
            }
        }

        /// <summary>
        /// Holds an id for predicates that look up the picker option with that Id.
        /// </summary>
        private sealed class IdMatcher
        {
            public int id;

            internal bool IsSameId(AccountPickerOption v)
            {
                return v.Id == id;
            }
        }

        /// <summary>
        /// Keeps strings that do not start with field followed by the bPE() separator, using
        /// ordinal comparison. Example: with field "X", any string starting with "X" plus that
        /// separator is filtered out.
        /// </summary>
        private sealed class LineFieldFilter
        {
            public string field;

            internal bool DoesNotStartWithPrefix(string v)
            {
                return !v.StartsWith(field + Localization2.UiStrings.bPE(), StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// Holds the chosen file path and the owning surface. IsGridBarcode checks a value against
        /// the surface's _gridBarcodes set.
        /// </summary>
        private sealed class FileContext
        {
            public string filePath;

            public ItemsQuickAddWpfSurface surface;

            internal bool IsGridBarcode(string v)
            {
                return surface._gridBarcodes.Contains(v);
            }
        }

        /// <summary>
        /// State for importing one workbook. The caller sets defaults, snap, opt, temp,
        /// gridBarcodes, typedBarcodes and fileSource before calling ImportWorkbook. Afterwards it
        /// reads either a standalone recipe or bundle DataSet, or the companion workbooks, added
        /// count, auto-created counts and refreshed lookups.
        /// </summary>
        private sealed class WorkbookImportJob
        {
            public DataSet standaloneRecipeWorkbook;

            public DataSet standaloneBundleWorkbook;

            public DataSet companionRecipeWorkbook;

            public DataSet companionBundleWorkbook;

            public string unhandledSectorCols;

            public ImportContext defaults;

            /// <summary>
            /// Counts only ids above zero. A negative id is still recorded in the dictionary, as Id
            /// 0, but is not counted.
            /// </summary>
            public int autoCreatedCats;

            public int autoCreatedUnits;

            /// <summary>
            /// Assigned only when ImportWorkbook created at least one category or unit; otherwise
            /// it stays null, like refreshedUnits and refreshedSnap.
            /// </summary>
            public List<AccountPickerOption> refreshedCats;

            public List<AccountPickerOption> refreshedUnits;

            public QuickItemCatalogSnapshot refreshedSnap;

            public QuickItemCatalogSnapshot snap;

            public HashSet<string> gridBarcodes;

            public BulkQuickItemSaveService.EvaluationOptions opt;

            public int added;

            public DataTable temp;

            public HashSet<string> typedBarcodes;

            public HashSet<int> importedKeys;

            public FileContext fileSource;

            public Func<string, bool> gridBarcodeTest;

            internal void ImportWorkbook()
            {
                DataSet ds = ItemsQuickAddWpfSurface.ReadExcelFile(fileSource.filePath);
                // A workbook with no sheets leaves every output field unset and added at 0.
                if (ds.Tables.Count == 0)
                {
                    return;
                }
                List<string> sheetNames = new List<string>();
                foreach (DataTable table in ds.Tables)
                {
                    sheetNames.Add(table.TableName);
                }
                bool isRecipeWorkbook = RecipeImportService.LooksLikeRecipeWorkbook(sheetNames);
                bool isBundleWorkbook = BundleImportService.LooksLikeBundleWorkbook(sheetNames);
                // The sheet named Fcl() is preferred. The first sheet is used as a fallback only
                // when the workbook looks like neither a recipe nor a bundle workbook, so a recipe
                // workbook's first sheet is never read as items.
                DataTable dataTable = ItemsQuickAddWpfSurface.FindTableByName(ds, Localization2.UiStrings.Fcl());
                if (dataTable == null && !isRecipeWorkbook && !isBundleWorkbook)
                {
                    dataTable = ds.Tables[0];
                }
                bool hasItemRows = ItemsQuickAddWpfSurface.HasNamedRows(dataTable);
                // A recipe or bundle workbook without item rows is handed back whole for separate
                // handling. The recipe test comes first, so when both tests match and there are no
                // item rows, only standaloneRecipeWorkbook is set.
                if (isRecipeWorkbook && !hasItemRows)
                {
                    standaloneRecipeWorkbook = ds;
                    return;
                }
                if (isBundleWorkbook && !hasItemRows)
                {
                    standaloneBundleWorkbook = ds;
                    return;
                }
                if (dataTable == null)
                {
                    return;
                }
                // Reaching this point means the workbook has item rows, so any recipe or bundle
                // sheets are kept as companions. Both companions can be set from the same DataSet.
                if (isRecipeWorkbook)
                {
                    companionRecipeWorkbook = ds;
                }
                if (isBundleWorkbook)
                {
                    companionBundleWorkbook = ds;
                }
                unhandledSectorCols = fileSource.surface.GetMatchingHeaderList(dataTable);
                ItemCategory itemCategory = new ItemCategory();
                Units units = new Units();
                bool lookupsChanged = false;
                foreach (DataRow row in dataTable.Rows)
                {
                    // Rows whose third cell (index 2) is an example name are skipped before any
                    // lookup work, so sample rows never create categories or units.
                    if (BulkQuickItemSaveService.IsExampleName(ItemsQuickAddWpfSurface.GetCellTextByIndex(row, 2)))
                    {
                        continue;
                    }
                    string categoryName = BulkQuickItemSaveService.NormalizeSpaces(ItemsQuickAddWpfSurface.GetCellByAliases(row, new string[] { Localization2.UiStrings.aXP(), Localization2.UiStrings.dtJ(), Localization2.UiStrings.eIa(), Localization2.UiStrings.CDC(), Localization2.UiStrings.aXo(), Localization2.UiStrings.mf() }));
                    if (categoryName.Length > 0)
                    {
                        string categoryNorm = BulkQuickItemSaveService.NormalizeName(categoryName);
                        // A database insert happens only for a normalized name that is not yet
                        // known. The dictionary is updated at once, so a later row with the same
                        // name is found there. Example: two rows naming the same category cause
                        // only one AddQuickCategoryToDb call.
                        if (categoryNorm.Length > 0 && !defaults.CategoryByNorm.ContainsKey(categoryNorm))
                        {
                            int categoryId = itemCategory.AddQuickCategoryToDb(categoryName);
                            // A result of 0 records nothing. A positive id is recorded and
                            // counted. A negative result is recorded with Id clamped to 0 by
                            // Math.Max and not counted.
                            if (categoryId != 0)
                            {
                                lookupsChanged = true;
                                if (categoryId > 0)
                                {
                                    autoCreatedCats++;
                                }
                                defaults.CategoryByNorm[categoryNorm] = new AccountPickerOption
                                {
                                    Id = Math.Max(0, categoryId),
                                    Name = categoryName
                                };
                            }
                        }
                    }
                    string unitName = BulkQuickItemSaveService.NormalizeSpaces(ItemsQuickAddWpfSurface.GetCellByAliases(row, new string[] { Localization2.UiStrings.XJ(), Localization2.UiStrings.fjW(), Localization2.UiStrings.MeasureKeyPrefix(), Localization2.UiStrings.ItemNameField() }));
                    // A row with no unit name skips only the unit step, since its category was
                    // already handled above.
                    if (unitName.Length <= 0)
                    {
                        continue;
                    }
                    string unitNorm = BulkQuickItemSaveService.NormalizeName(unitName);
                    if (unitNorm.Length > 0 && !defaults.UnitByNorm.ContainsKey(unitNorm))
                    {
                        int unitId = units.AddQuickUnitToDb(unitName);
                        if (unitId != 0)
                        {
                            lookupsChanged = true;
                            if (unitId > 0)
                            {
                                autoCreatedUnits++;
                            }
                            defaults.UnitByNorm[unitNorm] = new AccountPickerOption
                            {
                                Id = Math.Max(0, unitId),
                                Name = unitName
                            };
                        }
                    }
                }
                // If anything was added, the category and unit caches are marked dirty and read
                // again. The picker lists and both dictionaries are rebuilt from the reloaded
                // tables, replacing entries recorded with Id 0. The snapshot is reloaded, and opt
                // gets a new barcode allocator built on it.
                if (lookupsChanged)
                {
                    Classes.MelroliaCacheInvalidationService.MarkItemCategoriesDirty(Localization2.UiStrings.lwA());
                    Classes.MelroliaCacheInvalidationService.MarkUnitsDirty(Localization2.UiStrings.lwA());
                    DataTable itemCategories = Classes.DaqiqLookupCacheService.GetItemCategories(false);
                    DataTable unitsTable = Classes.DaqiqLookupCacheService.GetUnits(false);
                    refreshedCats = ItemsQuickAddWpfSurface.BuildPickerOptions(itemCategories, Localization2.UiStrings.Bze(), Localization2.UiStrings.mf());
                    refreshedUnits = ItemsQuickAddWpfSurface.BuildPickerOptions(unitsTable, Localization2.UiStrings.boR(), Localization2.UiStrings.ItemNameField());
                    defaults.CategoryByNorm = ItemsQuickAddWpfSurface.MapOptionsByNormalizedName(refreshedCats);
                    defaults.UnitByNorm = ItemsQuickAddWpfSurface.MapOptionsByNormalizedName(refreshedUnits);
                    refreshedSnap = QuickItemCatalogSnapshot.Load(new Classes.DatabaseAccess());
                    snap = refreshedSnap;
                    // The allocator receives IsGridBarcodeValue, which tests against gridBarcodes.
                    // The delegate is stored in gridBarcodeTest for reuse.
                    BarcodeAllocator barcodeAllocator = new BarcodeAllocator(snap, null, gridBarcodeTest ?? (gridBarcodeTest = IsGridBarcodeValue));
                    opt.AllocateBarcode = barcodeAllocator.Next;
                }
                // Rows are appended to temp using defaults, which may now contain the newly
                // created lookups. added is the count that AppendQuickItemRows returns.
                added = ItemsQuickAddWpfSurface.AppendQuickItemRows(dataTable, temp, defaults);
                // Store costs from a companion recipe workbook are applied only when cost editing
                // is allowed. This happens before EvaluateRows, so evaluation works with those
                // costs.
                if (companionRecipeWorkbook != null && defaults.CanEditCost)
                {
                    ItemsQuickAddWpfSurface.ApplyStoreCosts(temp, companionRecipeWorkbook, defaults.StoreId);
                }
                ItemsQuickAddWpfSurface.EvaluateRows(temp, snap, opt, defaults, gridBarcodes, typedBarcodes);
            }

            internal bool IsGridBarcodeValue(string v)
            {
                return gridBarcodes.Contains(v);
            }

            /// <summary>
            /// True when the row's daQ() key is not in importedKeys, its fhZ() flag is true, and
            /// its trimmed MZ() text is in typedBarcodes. A null or DBNull MZ() value becomes ""
            /// before the lookup.
            /// </summary>
            internal bool IsTypedBarcodeRow(DataRow v)
            {
                if (!importedKeys.Contains((int)v[Localization2.UiStrings.daQ()]) && (bool)v[Localization2.UiStrings.fhZ()])
                {
                    return typedBarcodes.Contains(((v[Localization2.UiStrings.MZ()] as string) ?? string.Empty).Trim());
                }
                return false;
            }
        }

        /// <summary>
        /// Holds a snapshot so a DataRow can be converted with ToRowInput and resolved to a
        /// candidate unit id.
        /// </summary>
        private sealed class EvaluationState
        {
            public QuickItemCatalogSnapshot snap;

            internal int ResolveCandidateUnitIdFromRow(DataRow v)
            {
                return BulkQuickItemSaveService.CandidateUnitId(snap, ItemsQuickAddWpfSurface.ToRowInput(v));
            }
        }

        private sealed class BatchSaveRunner
        {
            public bool connectionFailed;

            public BulkQuickItemSaveService.BatchSaveResult result;

            public DataTable work;

            public BulkQuickItemSaveService.SaveContext ctx;

            public ItemsQuickAddWpfSurface surface;

            public Action<BulkQuickItemSaveService.SaveProgressInfo> progressHandler;

            /// <summary>
            /// Checks the database connection first. If the check fails, it sets connectionFailed
            /// and leaves result null, so callers must test the flag before reading result.
            /// Otherwise the bulk save processes work with ctx and reports progress through
            /// ReportProgress.
            /// </summary>
            internal void RunSave()
            {
                Item item = new Item();
                if (!item.xClsDb.CheckConn())
                {
                    connectionFailed = true;
                    return;
                }
                result = new BulkQuickItemSaveService().Save(item, work, ctx, progressHandler ?? (progressHandler = ReportProgress));
            }

            /// <summary>
            /// Creates a new StatusUpdater for each report, so every queued update shows its own
            /// values. The label change is posted with Dispatcher.BeginInvoke, so only the UI
            /// thread touches the label. A null info is ignored.
            /// </summary>
            internal void ReportProgress(BulkQuickItemSaveService.SaveProgressInfo v)
            {
                StatusUpdater updater = new StatusUpdater
                {
                    owner = this,
                    info = v
                };
                if (updater.info != null)
                {
                    surface.Dispatcher.BeginInvoke(new Action(updater.UpdateStatusLabel));
                }
            }
        }

        private sealed class StatusUpdater
        {
            public BulkQuickItemSaveService.SaveProgressInfo info;

            public BatchSaveRunner owner;

            internal void UpdateStatusLabel()
            {
                // The label shows info.Message, or lwa() when the message is blank, followed by
                // the percent and then the saved and skipped counts formatted with FX().
                owner.surface._lblStatus.Text = (string.IsNullOrWhiteSpace(info.Message) ? Localization2.UiStrings.lwa() : info.Message) + Localization2.UiStrings.eHy() + info.Percent.ToString() + Localization2.UiStrings.lwB() + info.Saved.ToString(Localization2.UiStrings.FX()) + Localization2.UiStrings.lwb() + info.Skipped.ToString(Localization2.UiStrings.FX());
            }
        }

        /// <summary>
        /// Enumerates the rows of owner._rowsDt, yielding only those that are neither Deleted nor
        /// Detached. The state field tracks progress: -2 means created and not started, 0 means
        /// ready to begin, -3 means iterating, 1 means paused after yielding a row, and -1 means
        /// finished.
        /// </summary>
        private sealed class NonDeletedRowEnumerator : global::System.Collections.Generic.IEnumerable<DataRow>, global::System.Collections.IEnumerable, global::System.Collections.Generic.IEnumerator<DataRow>, global::System.IDisposable, global::System.Collections.IEnumerator
        {
            private int state;

            private DataRow current;

            private int initialThreadId;

            public ItemsQuickAddWpfSurface owner;

            private global::System.Collections.IEnumerator rowEnumerator;

            DataRow global::System.Collections.Generic.IEnumerator<DataRow>.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            object global::System.Collections.IEnumerator.Current
            {
                [global::System.Diagnostics.DebuggerHidden]
                get
                {
                    return this.current;
                }
            }

            /// <summary>
            /// The starting state is given by the caller. GetEnumerator creates fresh instances
            /// with state 0, ready for their first MoveNext.
            /// </summary>
            [global::System.Diagnostics.DebuggerHidden]
            public NonDeletedRowEnumerator(int v)
            {
                state = v;
                initialThreadId = global::System.Environment.CurrentManagedThreadId;
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.IDisposable.Dispose()
            {
                // The inner row enumerator is released only when iteration is in progress (state
                // -3 or 1). Afterwards the state is -2 whatever it was before.
                int num = this.state;
                if (num == -3 || num == 1)
                {
                    try
                    {
                    }
                    finally
                    {
                        this.ReleaseEnumerator();
                    }
                }
                this.rowEnumerator = null;
                this.state = -2;
            }

            bool global::System.Collections.IEnumerator.MoveNext()
            {
                try
                {
                    int num = this.state;
                    ItemsQuickAddWpfSurface itemsQuickAddWpfSurface = this.owner;
                    switch (num)
                    {
                        // The table's row collection is read on the first MoveNext, not at
                        // construction, so enumeration sees the rows present at that time.
                        case 0:
                            this.state = -1;
                            this.rowEnumerator = itemsQuickAddWpfSurface._rowsDt.Rows.GetEnumerator();
                            this.state = -3;
                            break;
                        case 1:
                            this.state = -3;
                            break;
                        default:
                            return false;
                    }
                    while (this.rowEnumerator.MoveNext())
                    {
                        DataRow dataRow = (DataRow)this.rowEnumerator.Current;
                        // Deleted and detached rows are skipped. Example: rows in the states
                        // Added, Deleted and Unchanged yield the first and third only.
                        if (dataRow.RowState != DataRowState.Deleted && dataRow.RowState != DataRowState.Detached)
                        {
                            this.current = dataRow;
                            this.state = 1;
                            return true;
                        }
                    }
                    // At the end, the inner enumerator is released and the state becomes -1, so
                    // any further MoveNext returns false at once.
                    this.ReleaseEnumerator();
                    this.rowEnumerator = null;
                    return false;
                }
                catch
                {
                    ((global::System.IDisposable)this).Dispose();
                    // The inner enumerator is disposed before the exception is rethrown, so a
                    // failing row read does not leave it open.
                    throw;
                }
            }

            private void ReleaseEnumerator()
            {
                this.state = -1;
                (this.rowEnumerator as global::System.IDisposable)?.Dispose();
            }

            [global::System.Diagnostics.DebuggerHidden]
            void global::System.Collections.IEnumerator.Reset()
            {
                // Reset is not supported; a new enumeration must be started through GetEnumerator.
                throw new global::System.NotSupportedException();
            }

            [global::System.Diagnostics.DebuggerHidden]
            global::System.Collections.Generic.IEnumerator<DataRow> global::System.Collections.Generic.IEnumerable<DataRow>.GetEnumerator()
            {
                NonDeletedRowEnumerator result;
                // The same instance is reused only when it has not started and is on the thread
                // that created it. Otherwise a fresh instance with the same owner is returned, so
                // separate enumerations never share state.
                if (state == -2 && initialThreadId == global::System.Environment.CurrentManagedThreadId)
                {
                    state = 0;
                    result = this;
                }
                else
                {
                    result = new NonDeletedRowEnumerator(0)
                    {
                        owner = owner
                    };
                }
                return result;
            }

            [global::System.Diagnostics.DebuggerHidden]
            global::System.Collections.IEnumerator global::System.Collections.IEnumerable.GetEnumerator()
            {
                return ((global::System.Collections.Generic.IEnumerable<DataRow>)this).GetEnumerator();
            }
        }
    }
}
