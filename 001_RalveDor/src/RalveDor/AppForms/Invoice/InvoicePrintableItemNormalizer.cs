/*
 * Prepares an invoice-lines DataTable for report printing by editing it in place and returning the
 * same instance. NormalizeForInvoiceReports first adds the text columns the reports read and can
 * drop zero-value rows. It then loads unit-of-measure drilldown text for the whole table in one
 * query. For each row it writes a formatted quantity, resolves the printed item name through a
 * composition lookup cached across rows, and appends drilldown, measure and zero-value text.
 * Exceptions from queries and rows go into one shared list rather than being thrown, and one log
 * entry summarises them at the end.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;
using MessageTexts = Messages.MessageTexts;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// Normalizes invoice rows for report printing: formats quantities and resolves the
    /// printed item name for composed items (composition 1 and composition 2).
    /// </summary>
    public static class InvoicePrintableItemNormalizer
    {
        /// <summary>
        /// Returns the table it was given, modified in place; a null table comes back as null.
        /// Values are read through ordered lists of candidate column names, so tables of different
        /// shapes work as long as one candidate of each group is present.
        /// </summary>
        public static DataTable NormalizeForInvoiceReports(DataTable table)
        {
            if (table == null) return table;

            // These columns are added before any writes because SetValue silently skips columns
            // the table lacks. A column is added as string only when missing, so an existing
            // column keeps its type.
            EnsureColumn(table, UiStrings.InvoiceItemNameField());
            EnsureColumn(table, UiStrings.QtyDisplayField());
            EnsureColumn(table, UiStrings.QtyTextField());
            EnsureColumn(table, UiStrings.UnitDrilldownField());

            // Optional print-time filter: when enabled and the invoice also holds other
            // rows, the zero-value marked rows are dropped before reports consume the table.
            if (MelroliaSettingsService.GetBool(UiStrings.HideZeroValueRowsSettingKey(), false))
            {
                // Live rows are copied into a list first so that marked rows can be removed from
                // the table without disturbing this enumeration.
                var dataRows = table.Rows.Cast<DataRow>().Where(r =>
                    r != null && r.RowState != DataRowState.Deleted && r.RowState != DataRowState.Detached).ToList();
                var markedRows = dataRows.Where(IsZeroValueMarkedRow).ToList();
                // Marked rows are removed only when some, but not all, rows are marked, so the
                // invoice never loses every line. With three rows and one marked, that row is
                // removed; with two rows that are both marked, both stay.
                if (markedRows.Count > 0 && markedRows.Count < dataRows.Count)
                {
                    foreach (var markedRow in markedRows)
                    {
                        table.Rows.Remove(markedRow);
                    }
                }
            }

            // Any failure must not break report generation — it is logged and the
            // values resolved so far are returned.
            var compositionCache = new Dictionary<string, ProductCompositionInfo>(StringComparer.OrdinalIgnoreCase);
            // One error list is passed to the drilldown query, the measure print builder and the
            // composition lookup, and the per-row catch also adds to it. It is read once, after
            // the loop, to build the log entry.
            var queryErrors = new List<Exception>();
            bool drilldownQueryFailed;
            // One query serves all rows. If it fails, drilldownQueryFailed is true and every row
            // gets the unavailable text instead of a per-row match.
            var uomDrilldownEntries = ResolveUomDrilldownLines(table, queryErrors, out drilldownQueryFailed);
            var measurePrint = RalveDor.AppClasses.Items.Measure.InvoiceMeasurePrint.Build(table, queryErrors);
            if (measurePrint != null)
            {
                // The notes column is created only when measure printing is active; otherwise the
                // table gets no such column.
                EnsureColumn(table, UiStrings.NotesField());
            }

            foreach (DataRow row in table.Rows)
            {
                // Deleted and detached rows are skipped because reading their values would throw.
                if (row == null || row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) continue;

                try
                {
                    // Takes the first nonzero quantity among the candidate columns, or 0 when none
                    // has one.
                    decimal rawQty = FirstDecimal(row, UiStrings.QuantityField(), UiStrings.QuantityAltField(), UiStrings.RawQuantityField(), UiStrings.LineQuantityField(), UiStrings.MatQuantityField());
                    string qtyDisplay = FormatSmartQty(rawQty);
                    SetValue(row, UiStrings.QtyDisplayField(), qtyDisplay);
                    SetValue(row, UiStrings.QtyTextField(), qtyDisplay);
                    // The quantity column may be numeric. This overload writes the formatted text
                    // to string or object columns and the raw number to numeric columns.
                    SetValue(row, UiStrings.MatQuantityField(), qtyDisplay, rawQty);

                    // The name is resolved before drilldown and measure text are appended, so that
                    // text follows the cleaned name and not the stored one.
                    string rawInvoiceItemName = ResolveRawInvoiceItemName(row, compositionCache, queryErrors);
                    string uomDrilldownText = drilldownQueryFailed
                        ? UiStrings.UnitDrilldownUnavailableText()
                        : ResolveUomDrilldownForRow(row, uomDrilldownEntries);
                    SetValue(row, UiStrings.UnitDrilldownField(), uomDrilldownText);

                    string measureFields = measurePrint == null
                        ? string.Empty
                        : measurePrint.TextFor(row);
                    if (measurePrint != null)
                    {
                        SetValue(row, UiStrings.NotesField(), measureFields);
                    }

                    if (!string.IsNullOrWhiteSpace(uomDrilldownText))
                    {
                        // The drilldown block is appended only when the name does not already
                        // contain the drilldown marker, which keeps it from appearing twice.
                        if ((rawInvoiceItemName ?? string.Empty).IndexOf(UiStrings.UnitDrilldownMarker(), StringComparison.Ordinal) < 0)
                        {
                            // When the resolved name is blank, the item code becomes the base. If
                            // both are blank, the text starts with a newline, which the Trim
                            // further down removes.
                            string baseName = FirstNonBlank(new[] { rawInvoiceItemName, FirstString(row, UiStrings.ItemCodeField()) });
                            rawInvoiceItemName = baseName + System.Environment.NewLine + uomDrilldownText;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(measureFields))
                    {
                        // Measure text is checked for by its full content before appending, for
                        // the same reason as the drilldown check above.
                        if ((rawInvoiceItemName ?? string.Empty).IndexOf(measureFields, StringComparison.Ordinal) < 0)
                        {
                            string baseName = FirstNonBlank(new[] { rawInvoiceItemName, FirstString(row, UiStrings.ItemCodeField()) });
                            rawInvoiceItemName = baseName + System.Environment.NewLine + measureFields;
                        }
                    }

                    // The zero-value suffix is added once at most. It is skipped when the name
                    // already contains the label or title text, compared without regard to case.
                    if (IsZeroValueMarkedRow(row) && !string.IsNullOrWhiteSpace(rawInvoiceItemName)
                        && rawInvoiceItemName.IndexOf(UiStrings.ZeroValueLabelText(), StringComparison.OrdinalIgnoreCase) < 0
                        && rawInvoiceItemName.IndexOf(UiStrings.ZeroValueTitleText(), StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        rawInvoiceItemName = rawInvoiceItemName.Trim() + UiStrings.ZeroValueSuffixText();
                    }

                    // A blank resolved name leaves both name columns as they were.
                    if (!string.IsNullOrWhiteSpace(rawInvoiceItemName))
                    {
                        rawInvoiceItemName = rawInvoiceItemName.Trim();
                        SetValue(row, UiStrings.InvoiceItemNameField(), rawInvoiceItemName);
                        // The item code column also receives the printed name. The null raw value
                        // means a numeric item code column is left unchanged.
                        SetValue(row, UiStrings.ItemCodeField(), rawInvoiceItemName, null);
                    }
                }
                catch (Exception ex)
                {
                    // A failing row is recorded and the loop continues, so one bad row does not
                    // stop the rest from being normalised.
                    queryErrors.Add(ex);
                }
            }

            if (queryErrors.Count > 0)
            {
                // A failed drilldown query adds exactly one exception, and it is subtracted here;
                // the rest of the list, including composition lookup errors, counts as row errors.
                // Example: drilldown failed and two more exceptions were added gives a count of 3
                // and rowErrors of 2. The detail text then holds the drilldown-failed text, the
                // separator, and the rows prefix, 2 and suffix.
                int rowErrors = queryErrors.Count - (drilldownQueryFailed ? 1 : 0);
                if (rowErrors < 0) rowErrors = 0;
                string modulePartyText = string.Empty;
                if (drilldownQueryFailed) modulePartyText = UiStrings.UnitDrilldownFailedText();
                if (rowErrors > 0)
                {
                    if (modulePartyText.Length > 0) modulePartyText += UiStrings.ListSeparatorText();
                    modulePartyText += UiStrings.RowsPrefixText() + rowErrors.ToString(CultureInfo.InvariantCulture) + UiStrings.RowsSuffixText();
                }
                // Only the first collected exception is logged, together with the summary text;
                // the table is still returned for printing.
                MelroliaErrorHandling.TryLogException(
                    queryErrors[0],
                    MelroliaErrorCategory.Reporting,
                    UiStrings.NormalizeOperationText(),
                    null,
                    UiStrings.NormalizePartialFailureText(),
                    UiStrings.NormalizeFailureDetailPrefix() + modulePartyText + UiStrings.SentenceEndText(),
                    null,
                    null,
                    null,
                    MelroliaErrorSeverity.Error);
            }

            return table;
        }

        /// <summary>
        /// Builds one entry per invoice, detail and line group from the audit tables. It reports
        /// failure through the out flag instead of throwing.
        /// </summary>
        private static List<UomDrilldownEntry> ResolveUomDrilldownLines(DataTable table, List<Exception> errors, out bool queryFailed)
        {
            queryFailed = false;
            var output = new List<UomDrilldownEntry>();
            try
            {
                var detailIds = new List<int>();
                var invoiceIds = new List<int>();

                // Ids come from either candidate column per row; values of zero or below are not
                // collected.
                foreach (DataRow row in table.AsEnumerable())
                {
                    if (row.RowState == DataRowState.Deleted) continue;
                    int detailId = FirstInt(row, UiStrings.DetailIdField(), UiStrings.MatPartDetailIdField());
                    int invoiceId = FirstInt(row, UiStrings.InvoiceIdField(), UiStrings.InvoiceIdAltField());
                    if (detailId > 0) detailIds.Add(detailId);
                    if (invoiceId > 0) invoiceIds.Add(invoiceId);
                }

                // Duplicates are removed so each id appears once in its IN list.
                detailIds = detailIds.Distinct().ToList();
                invoiceIds = invoiceIds.Distinct().ToList();
                // With no ids there is no query. The empty list is returned and queryFailed stays
                // false.
                if (detailIds.Count == 0 && invoiceIds.Count == 0) return output;

                var clauses = new List<string>();
                if (detailIds.Count > 0)
                    clauses.Add(UiStrings.DetailIdInSqlPrefix() + string.Join(UiStrings.SqlListSeparator(), detailIds) + UiStrings.CloseParenText());
                if (invoiceIds.Count > 0)
                    clauses.Add(UiStrings.InvoiceIdInSqlPrefix() + string.Join(UiStrings.SqlListSeparator(), invoiceIds) + UiStrings.CloseParenText());

                using (var db = new DatabaseAccess())
                {
                    // If either table is missing, the drilldown is empty rather than failed. Rows
                    // then print without drilldown text and nothing is logged for it.
                    if (!MelroliaSchemaProbeCache.TableExists(db, UiStrings.UomAuditTableName()) ||
                        !MelroliaSchemaProbeCache.TableExists(db, UiStrings.OriginalItemCaptureTableName()))
                    {
                        return output;
                    }

                    // Rows are grouped on invoice, detail and line number. Grouping keeps the
                    // query's order within each group, so units are listed in ORDER BY order.
                    var rows = db.GetData(UiStrings.UomDrilldownSelectSql() + string.Join(UiStrings.SqlOrSeparator(), clauses) + UiStrings.UomDrilldownOrderBySql(), null)
                        .AsEnumerable()
                        .GroupBy(row => new
                        {
                            InvoiceID = Convert.ToInt32(row[UiStrings.InvoiceIdField()]),
                            DetailID = Convert.ToInt32(row[UiStrings.DetailIdField()]),
                            LineNo = Convert.ToInt32(row[UiStrings.LineNoField()])
                        });

                    foreach (var group in rows)
                    {
                        // Each unit name is followed by its capture time in parentheses, formatted
                        // with the display time format. A null capture time gives the name alone.
                        string text = string.Join(UiStrings.DrilldownItemSeparator(), group.Select(row =>
                            Convert.ToString(row[UiStrings.UnitNameField()]) +

                            (row[UiStrings.CapturedOnField()] == DBNull.Value
                                ? ""
                                : MessageTexts.SpaceOpenParenText() + Convert.ToDateTime(row[UiStrings.CapturedOnField()])
                                    .ToString(UiStrings.DisplayTimeFormat()) + UiStrings.CloseParenText())));

                        output.Add(new UomDrilldownEntry {
                            InvoiceID = group.Key.InvoiceID,
                            DetailID = group.Key.DetailID,
                            LineNo = group.Key.LineNo,
                            Text = UiStrings.UomDrilldownLabel() + text
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception marks the whole drilldown as failed, including a conversion
                // failure on a null id inside the grouping. Entries added before the failure stay
                // in the list, but the caller checks the flag first.
                queryFailed = true;
                if (errors != null) errors.Add(ex);
            }
            return output;
        }

        /// <summary>
        /// Matches by detail id first. When that gives nothing, it matches by the invoice id and
        /// line number pair; the first matching entry wins.
        /// </summary>
        private static string ResolveUomDrilldownForRow(DataRow row, List<UomDrilldownEntry> entries)
        {
            if (entries == null || entries.Count == 0) return string.Empty;

            int detailId = FirstInt(row, UiStrings.DetailIdField(), UiStrings.MatPartDetailIdField());
            if (detailId > 0)
            {
                var match = entries.FirstOrDefault(entry => entry.DetailID == detailId);
                if (match != null) return match.Text;
            }

            int invoiceId = FirstInt(row, UiStrings.InvoiceIdField(), UiStrings.InvoiceIdAltField());
            int lineNo = FirstInt(row, UiStrings.LineNoField(), UiStrings.LineNoAltField(), UiStrings.LineNoAlt2Field());
            var lineMatch = entries.FirstOrDefault(entry => entry.InvoiceID == invoiceId && entry.LineNo == lineNo);
            return lineMatch == null ? string.Empty : lineMatch.Text;
        }

        private static string ResolveRawInvoiceItemName(
            DataRow row,
            Dictionary<string, ProductCompositionInfo> compositionCache,
            List<Exception> errors)
        {
            // The stored name comes from the first non-blank candidate. InvoiceItemName comes
            // first, so a name written by an earlier pass takes priority.
            string sourcePickerText = FirstString(row, UiStrings.InvoiceItemNameField(), UiStrings.ItemCodeField(), UiStrings.MatPartField(), UiStrings.PickerTextField(), UiStrings.ItemNameAltField());
            int unitId = FirstInt(row, UiStrings.UnitIdField(), UiStrings.UnitIdAltField());
            int compositionId = FirstInt(row, UiStrings.CompositionIdField());
            int compositionTypeFromDetail = FirstInt(row, UiStrings.CompositionTypeField());
            int compositionTypeFromMatPartDetail = FirstInt(row, UiStrings.MatPartCompositionTypeField());
            int pickerMode = FirstInt(row, UiStrings.PickerModeField());
            // The detail composition type wins when positive; only otherwise is it inferred.
            // Mat-part type 1 or picker mode 2 gives 1, and type 2 or picker mode 3 gives 2. A row
            // with mat-part type 1 and picker mode 3 gets 1, because that branch is tested first.
            if (compositionTypeFromDetail <= 0)
            {
                if (compositionTypeFromMatPartDetail == 1 || pickerMode == 2)
                {
                    compositionTypeFromDetail = 1;
                }
                else if (compositionTypeFromMatPartDetail == 2 || pickerMode == 3)
                {
                    compositionTypeFromDetail = 2;
                }
            }

            // No composition evidence on the row → the stored name stays intact.
            if (compositionId <= 0 && compositionTypeFromMatPartDetail != 1 && compositionTypeFromMatPartDetail != 2
                && pickerMode != 2 && pickerMode != 3)
            {
                // A row whose only evidence is a positive detail composition type also returns
                // here, because that value is not part of the test.
                return sourcePickerText;
            }

            // The lookup returns null when there is no unit id, no matching row, or a query
            // failure. Empty strings are then used for the database-derived names.
            var cachedComp = ResolveProductComposition(unitId, compositionId, compositionTypeFromDetail, compositionCache, errors);
            string parentCanonical = cachedComp == null ? string.Empty : FirstNonBlank(new[] { cachedComp.ParentItemName });
            string pickerCaption = cachedComp == null ? string.Empty : FirstNonBlank(new[] { cachedComp.PickerCaption, cachedComp.CompositionName });
            // The type taken from the row wins over the type stored in the database.
            int compositionType = compositionTypeFromDetail > 0 ? compositionTypeFromDetail : (cachedComp == null ? 0 : cachedComp.CompositionType);

            if (compositionType == 2)
            {
                // Composition 2: print the canonical item name; only when it is empty
                // fall back to the cleaned stored name, then the cleaned picker caption.
                if (!string.IsNullOrWhiteSpace(parentCanonical))
                {
                    return CleanTechnicalCompositionAffixes(parentCanonical);
                }

                string rawName = CleanTechnicalCompositionAffixes(sourcePickerText);
                // A candidate is accepted only if, after cleaning, it is neither blank nor exactly
                // one of the technical words.
                if (!IsTechnicalCompositionDisplayName(rawName)) return rawName;

                string pickerName = CleanTechnicalCompositionAffixes(pickerCaption);
                if (!IsTechnicalCompositionDisplayName(pickerName)) return pickerName;

                // Last resort: the first non-blank raw value is cleaned and returned even if it is
                // technical.
                return CleanTechnicalCompositionAffixes(FirstNonBlank(new[]
                {
                    sourcePickerText,
                    pickerCaption,
                    parentCanonical
                }));
            }
            else if (compositionType == 1)
            {
                // Composition 1: print the stored (manufactured) item name, then the
                // picker caption, then the canonical item name.
                string rawName = CleanTechnicalCompositionAffixes(sourcePickerText);
                if (!IsTechnicalCompositionDisplayName(rawName)) return rawName;
                string captionName = CleanTechnicalCompositionAffixes(pickerCaption);
                if (!IsTechnicalCompositionDisplayName(captionName)) return captionName;
                if (!string.IsNullOrWhiteSpace(parentCanonical)) return CleanTechnicalCompositionAffixes(parentCanonical);
                // Reached only when the canonical name is blank, so the result may be empty.
                return CleanTechnicalCompositionAffixes(FirstNonBlank(new[] { sourcePickerText, pickerCaption }));
            }
            else
            {
                string rawName = CleanTechnicalCompositionAffixes(sourcePickerText);
                if (!IsTechnicalCompositionDisplayName(rawName)) return rawName;
                string captionName = CleanTechnicalCompositionAffixes(pickerCaption);
                if (!IsTechnicalCompositionDisplayName(captionName)) return captionName;
                // For an unknown type, this final fallback puts the canonical name first, unlike
                // the composition 1 branch.
                return CleanTechnicalCompositionAffixes(FirstNonBlank(new[]
                {
                    parentCanonical,
                    sourcePickerText,
                    pickerCaption
                }));
            }
        }

        /// <summary>
        /// Strips known technical / source-of-origin labels from an item name. Handles both
        /// suffix labels and prefix tags that are followed by a separator.
        /// </summary>
        public static string CleanTechnicalCompositionAffixes(string raw)
        {
            // Blank input gives an empty string, never null.
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            string cleaned = raw.Trim();
            string[] suffixes =
            {
                UiStrings.ComponentsSuffix(), UiStrings.ComponentsSuffixAlt(), UiStrings.CompositionSuffix(), UiStrings.CompositionSuffixAlt(),
                UiStrings.RawMaterialsSuffix(), UiStrings.RawMaterialsSuffixAlt(), UiStrings.PackagingSuffix(), UiStrings.PackagingSuffixAlt()
            };
            bool changed = true;
            // The suffix pass repeats until a full pass strips nothing, so stacked labels come off
            // one at a time. After each strip, trailing spaces, dashes, middle dots and colons are
            // removed. A suffix is kept when removing it would leave nothing, so a name that is
            // only a label survives.
            while (changed && cleaned.Length > 0)
            {
                changed = false;
                foreach (var suffix in suffixes)
                {
                    if (cleaned.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    {
                        var trimmed = cleaned.Substring(0, cleaned.Length - suffix.Length).TrimEnd(' ', '-', '–', '—', '·', ':');
                        if (trimmed.Length > 0)
                        {
                            cleaned = trimmed;
                            changed = true;
                        }
                    }
                }
            }

            string[] prefixes =
            {
                UiStrings.CompositePrefix(), UiStrings.CompositePrefixAlt(), UiStrings.CompositeTag(), UiStrings.CompoundPrefix(),
                UiStrings.CompoundTag(), UiStrings.ComponentPrefix(), UiStrings.ComponentTag(), UiStrings.ComponentPrefixAlt(),
                UiStrings.RawMaterialPrefix(), UiStrings.RawMaterialPrefixAlt(), UiStrings.PackagingPrefix(), UiStrings.PackagingPrefixAlt(),
                UiStrings.IngredientsTag(), UiStrings.IngredientsPrefix(), UiStrings.ComponentsWord(), UiStrings.IngredientsWord(),
                UiStrings.MaterialsWord()
            };
            // A prefix is removed only when it is followed by a dash, colon, pipe or slash and by
            // text after that separator. A matching prefix without a separator is passed over, and
            // the break means at most one prefix is removed.
            foreach (var prefix in prefixes)
            {
                if (cleaned.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    var rest = cleaned.Substring(prefix.Length).TrimStart();
                    if (rest.Length > 0 && (rest[0] == '-' || rest[0] == '–' || rest[0] == '—' || rest[0] == ':' || rest[0] == '|' || rest[0] == '/'))
                    {
                        var afterSep = rest.Substring(1).Trim();
                        if (afterSep.Length > 0)
                        {
                            cleaned = afterSep;
                            break;
                        }
                    }
                }
            }

            return cleaned.Trim();
        }

        private static ProductCompositionInfo ResolveProductComposition(
            int unitId,
            int compositionId,
            int compositionType,
            Dictionary<string, ProductCompositionInfo> compositionCache,
            List<Exception> errors)
        {
            // Without a unit id there is no query, and nothing is cached.
            if (unitId <= 0) return null;

            // The key combines all three inputs. Example: unit 15, composition 0 and type 2 give
            // "15", separator, "0", separator, "2".
            string cacheKey = unitId.ToString(CultureInfo.InvariantCulture) + UiStrings.CacheKeySeparator() + compositionId.ToString(CultureInfo.InvariantCulture) + UiStrings.CacheKeySeparator() + compositionType.ToString(CultureInfo.InvariantCulture);
            ProductCompositionInfo cached;
            // A hit can return a cached null, which means an earlier lookup for this key found
            // nothing or failed.
            if (compositionCache != null && compositionCache.TryGetValue(cacheKey, out cached)) return cached;

            ProductCompositionInfo info = null;
            try
            {
                var dt = new DataTable();
                var db = new DatabaseAccess();
                db.GetData(
                    UiStrings.ProductCompositionSql(),
                    new[]
                    {
                        new MySqlParameter(UiStrings.ParamUnitId(), unitId),
                        new MySqlParameter(UiStrings.ParamCompositionId(), compositionId),
                        new MySqlParameter(UiStrings.ParamCompositionType(), compositionType)
                    },
                    dt);

                // Only the first returned row is used. A database null in any column becomes an
                // empty string through Convert.ToString.
                if (dt.Rows.Count > 0)
                {
                    var r = dt.Rows[0];
                    info = new ProductCompositionInfo
                    {
                        ParentItemName    = Convert.ToString(r[UiStrings.ItemNameField()] ?? string.Empty),
                        CompositionType    = ToInt(r[UiStrings.CompositionTypeField()]),
                        CompositionName    = Convert.ToString(r[UiStrings.CompositionNameField()] ?? string.Empty),
                        PickerCaption      = Convert.ToString(r[UiStrings.PickerCaptionField()] ?? string.Empty)
                    };
                }
            }
            catch (Exception ex)
            {
                if (errors != null) errors.Add(ex);
            }

            // Null results are cached too, so within one normalisation run a key that found
            // nothing or failed is not queried again.
            if (compositionCache != null) compositionCache[cacheKey] = info;
            return info;
        }

        public static string FormatSmartQty(decimal value)
        {
            // Rounds to four places with midpoints away from zero. Example: 2.00005 becomes
            // 2.0001, which is not whole and gets the decimal format; 3.00004 becomes 3.0000,
            // which equals its truncation and gets the integer format. Invariant culture keeps the
            // decimal separator fixed.
            value = decimal.Round(value, 4, MidpointRounding.AwayFromZero);
            if (value == decimal.Truncate(value))
                return value.ToString(UiStrings.IntegerNumberFormat(), CultureInfo.InvariantCulture);
            return value.ToString(UiStrings.DecimalNumberFormat(), CultureInfo.InvariantCulture);
        }

        private static bool IsTechnicalCompositionDisplayName(string value)
        {
            // A blank value counts as technical, so the caller moves on to its next candidate.
            if (string.IsNullOrWhiteSpace(value)) return true;
            string normalized = value.Trim();
            string[] technicalRoots =
            {
                UiStrings.ComponentsWord(),
                UiStrings.CompositeTag(),
                UiStrings.CompoundTag(),
                UiStrings.ComponentTag(),
                UiStrings.PackagingWord(),
                UiStrings.MaterialsWord(),
                UiStrings.RawMaterialsWord(),
                UiStrings.CompositionWord(),
                UiStrings.CompositionTypeWord(),
                UiStrings.IngredientsTag(),
                UiStrings.IngredientWord(),
                UiStrings.IngredientWordAlt(),
                UiStrings.ComponentWord(),
                UiStrings.ComponentWordAlt()
            };
            // This is a whole-name match that ignores case, not a substring match; a name that
            // merely contains one of these words is accepted.
            return technicalRoots.Any(token => string.Equals(normalized, token, StringComparison.OrdinalIgnoreCase));
        }

        private static void EnsureColumn(DataTable table, string columnName)
        {
            if (table == null || string.IsNullOrWhiteSpace(columnName)) return;
            if (!table.Columns.Contains(columnName)) table.Columns.Add(columnName, typeof(string));
        }

        private static void SetValue(DataRow row, string columnName, string value)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName)) return;
            // Null is written as an empty string.
            row[columnName] = value ?? string.Empty;
        }

        private static void SetValue(DataRow row, string columnName, string value, decimal? rawDecimal)
        {
            if (row == null || row.Table == null || !row.Table.Columns.Contains(columnName)) return;
            var col = row.Table.Columns[columnName];
            // Read-only and expression columns are skipped, since assigning to them throws.
            if (col.ReadOnly || col.Expression.Length > 0) return;
            if (col.DataType == typeof(string) || col.DataType == typeof(object))
            {
                row[columnName] = value ?? string.Empty;
                return;
            }
            // Non-numeric, non-text columns such as dates are left unchanged, and so is any column
            // when no raw value is given.
            if (!rawDecimal.HasValue || !IsNumericColumnType(col.DataType)) return;
            // ChangeType follows Convert rules. A value of 2.5 into an int column stores 2,
            // rounded to even; 300 into a byte column overflows, which is caught, and the cell
            // keeps its value.
            try { row[columnName] = Convert.ChangeType(rawDecimal.Value, col.DataType, CultureInfo.InvariantCulture); }
            catch (OverflowException) { }
        }

        private static bool IsNumericColumnType(Type type)
        {
            return type == typeof(decimal) || type == typeof(double) || type == typeof(float) ||
                   type == typeof(int) || type == typeof(long) || type == typeof(short) || type == typeof(byte);
        }

        private static string FirstString(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null) return string.Empty;
            foreach (var col in columns)
            {
                // Missing columns, DBNull and blank values are skipped; the first usable value is
                // returned trimmed.
                if (string.IsNullOrWhiteSpace(col) || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value) continue;
                var s = Convert.ToString(row[col] ?? string.Empty);
                if (!string.IsNullOrWhiteSpace(s)) return s.Trim();
            }
            return string.Empty;
        }

        private static decimal FirstDecimal(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null) return 0m;
            foreach (var col in columns)
            {
                if (string.IsNullOrWhiteSpace(col) || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value) continue;
                decimal d = ToDecimal(row[col]);
                // A zero counts as missing. Example: quantity 0 with the next candidate at 5
                // returns 5, so a result of 0 means every candidate is zero or absent.
                if (d != 0m) return d;
            }
            return 0m;
        }

        private static int FirstInt(DataRow row, params string[] columns)
        {
            if (row == null || row.Table == null || columns == null) return 0;
            foreach (var col in columns)
            {
                if (string.IsNullOrWhiteSpace(col) || !row.Table.Columns.Contains(col) || row[col] == DBNull.Value) continue;
                int i = ToInt(row[col]);
                // Zero is skipped the same way as in FirstDecimal.
                if (i != 0) return i;
            }
            return 0;
        }

        private static int ToInt(object value)
        {
            if (value == null || value == DBNull.Value) return 0;
            int i;
            // Parses the invariant text with NumberStyles.Any first, then the current-culture text
            // with default style. Text with a nonzero fraction, such as 12.5, fails both and gives
            // 0.
            if (int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out i))
            {
                return i;
            }
            if (int.TryParse(Convert.ToString(value), out i))
            {
                return i;
            }
            return 0;
        }

        private static decimal ToDecimal(object value)
        {
            if (value == null || value == DBNull.Value) return 0m;
            // Decimal values are returned as they are. Other values are parsed in invariant
            // culture first, then current culture, and unparseable input gives 0.
            if (value is decimal) return (decimal)value;
            decimal d;
            if (decimal.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            if (decimal.TryParse(Convert.ToString(value), NumberStyles.Any, CultureInfo.CurrentCulture, out d))
            {
                return d;
            }
            return 0m;
        }

        private static bool IsZeroValueMarkedRow(DataRow row)
        {
            // Deleted and detached rows are never marked.
            if (row?.Table == null || row.RowState == DataRowState.Deleted || row.RowState == DataRowState.Detached) return false;
            decimal price = FirstDecimal(row, UiStrings.PriceField(), UiStrings.PriceAltField(), UiStrings.UnitPriceField(), UiStrings.PriceDisplayField(), UiStrings.SalePriceField());
            decimal total = FirstDecimal(row, UiStrings.TotalField(), UiStrings.NetTotalField(), UiStrings.AmountField(), UiStrings.LineTotalField());
            // Any nonzero price or total means the row is not marked; both column groups must be
            // zero or missing.
            if (price != 0m || total != 0m) return false;

            // The flag marks the row when it is boolean true, or when its trimmed text equals the
            // numeric on token or, ignoring case, the text on token.
            if (row.Table.Columns.Contains(UiStrings.ZeroValueFlagField()) && row[UiStrings.ZeroValueFlagField()] != DBNull.Value)
            {
                object flag = row[UiStrings.ZeroValueFlagField()];
                if (flag is bool && (bool)flag) return true;
                var marker = Convert.ToString(flag ?? string.Empty).Trim();
                if (marker == UiStrings.FlagOnNumberText() || string.Equals(marker, UiStrings.FlagOnText(), StringComparison.OrdinalIgnoreCase)) return true;
            }

            // Without a flag match, the row is marked only if its name contains the marker or
            // title text.
            string itemName = FirstString(row, UiStrings.ItemTitleField(), UiStrings.ItemTitleAltField(), UiStrings.ItemCodeField(), UiStrings.InvoiceItemNameField());
            return !string.IsNullOrWhiteSpace(itemName)
                   && (itemName.IndexOf(UiStrings.ZeroValueMarkerText(), StringComparison.OrdinalIgnoreCase) >= 0
                       || itemName.IndexOf(UiStrings.ZeroValueTitleText(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        private static string FirstNonBlank(params string[] values)
        {
            if (values == null) return string.Empty;
            foreach (var value in values)
            {
                // The first non-blank value is returned trimmed.
                if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
            }
            return string.Empty;
        }

        /// <summary>
        /// Holds the first row returned by the composition query. Its string properties are empty
        /// rather than null when the database value is null.
        /// </summary>
        private sealed class ProductCompositionInfo
        {
            public int CompositionType { get; set; }
            public string ParentItemName { get; set; }
            public string CompositionName { get; set; }
            public string PickerCaption { get; set; }
        }

        /// <summary>
        /// Holds one drilldown group. Text already starts with the drilldown label.
        /// </summary>
        private sealed class UomDrilldownEntry
        {
            public int InvoiceID { get; set; }
            public int DetailID { get; set; }
            public int LineNo { get; set; }
            public string Text { get; set; }
        }
    }
}
