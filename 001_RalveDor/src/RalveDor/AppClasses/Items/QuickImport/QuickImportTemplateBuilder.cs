/*
 * Builds the Excel templates users fill in for quick import, using ClosedXML: a workbook for one
 * profile through Save, fixed recipes-only and bundles-only workbooks, and the suggested file
 * names for each. Every Save method checks the path, adds sheets to a new XLWorkbook in a fixed
 * order (data sheets first, then a right-to-left help sheet) and writes the file with SaveAs.
 * Profile-specific content is picked by matching QuickImportProfile.Key against sector keys taken
 * from UiStrings. One base-column index links BaseHeaders, BaseLegacyHeaders, SampleFor, Column
 * and Description, so all five must stay aligned. Help sheets are written from top to bottom by
 * small writers that take the current row by ref, advance it, and size each row with a
 * character-count estimate.
 */
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;
using RalveDor.AppClasses.SystemTools;
using Localization2;
using Messages;

namespace RalveDor.AppClasses.Items.QuickImport
{
    /// <summary>
    /// Builds the Excel import templates for the Quick Import framework: an RTL
    /// data sheet with sample rows plus a help sheet per profile, and the
    /// recipes-only and bundles-only workbooks.
    /// </summary>
    public static class QuickImportTemplateBuilder
    {
        public const string DataSheetName = "البيانات";
        public const string HelpSheetName = "تعليمات";

        /// <summary>
        /// Twelve base headers, written in this order to columns 1 to 12 of the item sheet; profile
        /// extra columns start at column 13. The same index selects a value from the arrays
        /// SampleFor returns and a case in Column and Description. Reordering or adding an entry
        /// therefore means changing all of those together.
        /// </summary>
        public static readonly string[] BaseHeaders =
        {
            UiStrings.XI(), UiStrings.fIq(), UiStrings.abW(), UiStrings.fIR(), UiStrings.fIr(), UiStrings.fIS(),
            UiStrings.fIs(), UiStrings.fIT(), UiStrings.fIt(), UiStrings.fIU(), UiStrings.fIu(), UiStrings.Ha()
        };
        /// <summary>
        /// Parallel to BaseHeaders: entry i goes in the last cell of help-table row i. Both arrays
        /// must keep the same length and order, or the help loop pairs a header with the wrong
        /// legacy name or indexes past the end.
        /// </summary>
        public static readonly string[] BaseLegacyHeaders =
        {
            UiStrings.MZ(), UiStrings.My(), UiStrings.ItemCodeField(), UiStrings.QuantityAltField(), UiStrings.aXZ(), UiStrings.aXz(),
            UiStrings.axA(), UiStrings.axa(), UiStrings.axB(), UiStrings.ayb(), UiStrings.fIA(), UiStrings.HA()
        };

        /// <summary>
        /// Shared palette. HeaderFill backs base header cells. SectorFill with SectorText marks
        /// profile-specific columns on data and help sheets. SectionFill sits behind the white
        /// section titles, MutedText with italics marks sample rows, and TableHeadFill backs the
        /// help-table header row and some data headers.
        /// </summary>
        private static readonly XLColor HeaderFill    = XLColor.FromArgb(0xE8, 0xEC, 0xF4);
        private static readonly XLColor SectorFill    = XLColor.FromArgb(0xDB, 0xEA, 0xFE);
        private static readonly XLColor SectorText    = XLColor.FromArgb(0x1D, 0x4E, 0xD8);
        private static readonly XLColor SectionFill   = XLColor.FromArgb(0x1F, 0x29, 0x37);
        private static readonly XLColor MutedText     = XLColor.FromArgb(0x6B, 0x72, 0x80);
        private static readonly XLColor TableHeadFill = XLColor.FromArgb(0xF3, 0xF4, 0xF6);

        public static string SuggestedFileName(QuickImportProfile profile)
        {
            // A null profile passes a null title to the name helper here, where Save would throw
            // for a null profile; what the helper then returns is decided by the helper.
            return MelroliaImportTemplateInfo.BuildArabicFileName(
                UiStrings.KSI(), profile?.Title);
        }

        /// <summary>Suggested save filename for the Recipes-only workbook.</summary>
        public static string SuggestedRecipesOnlyFileName()
        {
            return MelroliaImportTemplateInfo.BuildArabicFileName(
                UiStrings.KSi(), UiStrings.KSJ());
        }

        /// <summary>Suggested save filename for the Bundles-only workbook.</summary>
        public static string SuggestedBundlesOnlyFileName()
        {
            return MelroliaImportTemplateInfo.BuildArabicFileName(
                UiStrings.KSj(), UiStrings.KSK());
        }

        /// <summary>
        /// Writes the recipes workbook (recipe sheet + sizes sheet) followed by
        /// its help sheet.
        /// </summary>
        public static void SaveRecipesOnlyTemplate(string path)
        {
            // Checked before any workbook is created, so a blank or whitespace path fails with a
            // localized ArgumentException and no file is written.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new System.ArgumentException(UiStrings.KSk(), nameof(path));
            }

            // The using block disposes the workbook even when SaveAs throws, for example on an
            // invalid path; the exception still reaches the caller.
            using (XLWorkbook workbook = new XLWorkbook())
            {
                // Data sheets come first: the recipe sheet and sizes sheet without formula
                // columns, then the help sheet. The help sheet gets only the file name with the
                // directory removed, which it prints in its info line.
                AddRecipeSheet(workbook, includeFormulaColumn: false);
                AddRecipesOnlyReadmeSheet(workbook, System.IO.Path.GetFileName(path));
                workbook.SaveAs(path);
            }
        }

        /// <summary>
        /// Writes the bundles workbook (bundle sheet + bundle items sheet)
        /// followed by its help sheet.
        /// </summary>
        public static void SaveBundlesOnlyTemplate(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new System.ArgumentException(UiStrings.KSk(), nameof(path));
            }

            using (XLWorkbook workbook = new XLWorkbook())
            {
                // Adds the bundles sheet and the bundle-items sheet, in that order, before the
                // help sheet.
                AddBundleSheet(workbook);
                AddBundlesOnlyReadmeSheet(workbook, System.IO.Path.GetFileName(path));
                workbook.SaveAs(path);
            }
        }

        public static void Save(QuickImportProfile profile, string path)
        {
            // The path is checked before the profile, so a call with a blank path and a null
            // profile reports the path.
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new System.ArgumentException(UiStrings.KSk(), nameof(path));
            }
            if (profile == null)
            {
                throw new System.ArgumentNullException(nameof(profile));
            }

            using (XLWorkbook workbook = new XLWorkbook())
            {
                // The item sheet is always the first sheet and the help sheet always the last. A
                // recipe-and-sizes pair goes between them for just two sector keys: one gets the
                // formula columns, the other the plain three- and six-column layout. Every other
                // profile gets no recipe sheets.
                AddItemSheet(workbook, profile);
                if (HasSector(profile, UiStrings.Krn()))
                {
                    AddRecipeSheet(workbook, includeFormulaColumn: true);
                }
                else if (HasSector(profile, UiStrings.jbO()))
                {
                    AddRecipeSheet(workbook);
                }
                AddReadmeSheet(workbook, profile, System.IO.Path.GetFileName(path));
                workbook.SaveAs(path);
            }
        }

        /// <summary>
        /// Writes header row 1, then sample rows, then number formats, a frozen header and column
        /// widths. The column count is the twelve base headers plus the profile's extra columns,
        /// and every range and width loop below uses that total.
        /// </summary>
        private static void AddItemSheet(XLWorkbook workbook, QuickImportProfile profile)
        {
            IXLWorksheet ws = workbook.Worksheets.Add(UiStrings.Fcl());
            ws.RightToLeft = true;

            // A profile with no extra-column list gets an empty one, so the sheet then has exactly
            // the base columns.
            List<QuickImportColumn> extras = profile.ExtraColumns ?? new List<QuickImportColumn>();
            int total = BaseHeaders.Length + extras.Count;

            // Header row: base fields (neutral) then sector-specific fields (tinted).
            for (int i = 0; i < BaseHeaders.Length; i++)
            {
                IXLCell cell = ws.Cell(1, i + 1);
                cell.Value = BaseHeaders[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = HeaderFill;
            }
            for (int i = 0; i < extras.Count; i++)
            {
                // Extras start right after the base headers: with twelve base headers, extra i
                // goes to column 13 + i, in sector colours.
                IXLCell cell = ws.Cell(1, BaseHeaders.Length + i + 1);
                cell.Value = extras[i].Header;
                cell.Style.Font.Bold = true;
                cell.Style.Font.FontColor = SectorText;
                cell.Style.Fill.BackgroundColor = SectorFill;
            }

            // Sample rows.
            if (HasSector(profile, UiStrings.Krn()))
            {
                // For this sector the sheet gets three sample rows (sheet rows 2 to 4) from fixed
                // arrays of fifteen values each, in place of the single SampleFor row. Its extra
                // columns are filled from these arrays, not from GetExtraSample.
                string empty = UiStrings.EmptyValueText();
                object[][] rows =
                {
                    new object[] { empty, UiStrings.KSL(), UiStrings.KSl(), 5000, 5, 0, empty, empty, empty, empty, UiStrings.KSM(), UiStrings.IEe(), UiStrings.KdR(), UiStrings.KSM(), UiStrings.KdR() },
                    new object[] { empty, UiStrings.KSm(), UiStrings.KSN(), 3000, 35, 0, empty, empty, empty, empty, UiStrings.KSM(), UiStrings.IEe(), UiStrings.KdR(), UiStrings.KSM(), UiStrings.KdR() },
                    new object[] { empty, UiStrings.KSn(), UiStrings.KSO(), empty, empty, 14000, empty, empty, empty, empty, UiStrings.KSo(), UiStrings.IEe(), UiStrings.KSP(), UiStrings.HPS(), UiStrings.jY() }
                };
                for (int r = 0; r < rows.Length; r++)
                {
                    object[] sample = rows[r];
                    // Writes at most total values per row. With twelve base headers and two extra
                    // columns, total is 14 and the fifteenth value is dropped; with more than
                    // three extra columns, the cells after the fifteenth stay blank.
                    for (int i = 0; i < System.Math.Min(sample.Length, total); i++)
                    {
                        SetCellSample(ws.Cell(2 + r, i + 1), sample[i]);
                    }
                }
                // Runs after the sample loop, so this formula replaces the value the third sample
                // row wrote to column 5 of sheet row 4.
                ws.Cell(4, 5).FormulaA1 = UiStrings.KSp();

                // Rows 2 to 4 across every column are styled grey and italic so they read as
                // examples, not data.
                IXLRange admNote = ws.Range(2, 1, 4, total);
                admNote.Style.Font.FontColor = MutedText;
                admNote.Style.Font.Italic = true;
            }
            else
            {
                // One sample row: the twelve SampleFor values fill columns 1 to 12, then each
                // extra column gets the sample that GetExtraSample gives for its field key.
                object[] sample = SampleFor(profile);

                for (int i = 0; i < sample.Length; i++)
                {
                    SetCellSample(ws.Cell(2, i + 1), sample[i]);
                }
                for (int i = 0; i < extras.Count; i++)
                {
                    // Assigned directly as a string, not through SetCellSample, so each extra
                    // sample is stored as text even in columns that get a number format below.
                    ws.Cell(2, BaseHeaders.Length + i + 1).Value = GetExtraSample(profile, extras[i].Field);
                }
                IXLRange note = ws.Range(2, 1, 2, total);
                note.Style.Font.FontColor = MutedText;
                note.Style.Font.Italic = true;
            }

            // Column 1 and each extra column whose field IsNumericField lists get the same format
            // string; base columns 2 to 12 keep the default.
            ws.Column(1).Style.NumberFormat.Format = UiStrings.bGf();
            for (int i = 0; i < extras.Count; i++)
            {
                if (IsNumericField(extras[i].Field))
                {
                    ws.Column(BaseHeaders.Length + i + 1).Style.NumberFormat.Format = UiStrings.bGf();
                }
            }

            ws.SheetView.FreezeRows(1);
            // Widths are fitted to the contents of rows 1 and 2 only, then raised to at least 14.
            // The loop never narrows a column, so a long header keeps its fitted width. For the
            // three-row sector, rows 3 and 4 do not affect widths.
            ws.Columns(1, total).AdjustToContents(1, 2);
            for (int c = 1; c <= total; c++)
            {
                if (ws.Column(c).Width < 14)
                {
                    ws.Column(c).Width = 14;
                }
            }
        }

        /// <summary>
        /// Field keys whose extra columns get the number format in AddItemSheet; that is its only
        /// caller. SampleShort and FieldNote check field keys on their own.
        /// </summary>
        private static bool IsNumericField(string field)
        {
            return field == UiStrings.awQ()
                || field == UiStrings.fIB()
                || field == UiStrings.fIb()
                || field == UiStrings.KSQ()
                || field == UiStrings.fIc()
                || field == UiStrings.fID()
                || field == UiStrings.cvk()
                || field == UiStrings.KSq()
                || field == UiStrings.fIC()
                || field == UiStrings.cvL();
        }

        /// <summary>
        /// Only boxed int and double are written as numbers. Null becomes the shared empty-value
        /// text. Anything else, including other numeric types such as long or decimal, is written
        /// through ToString as text.
        /// </summary>
        private static void SetCellSample(IXLCell cell, object value)
        {
            if (value == null)
            {
                cell.Value = UiStrings.EmptyValueText();
                return;
            }
            if (value is System.Int32)
            {
                int numericValue = (System.Int32)value;
                cell.Value = numericValue;
                return;
            }
            if (value is System.Double)
            {
                double numericValue = (System.Double)value;
                cell.Value = numericValue;
                return;
            }

            cell.Value = value.ToString();
        }

        /// <summary>
        /// Returns twelve values, one per BaseHeaders position, for the profile key; every branch
        /// keeps that length. AddItemSheet writes them to columns 1 to 12, and AddReadmeSheet reads
        /// samples[i] for each base header, so a shorter array would throw there. Numbers are boxed
        /// ints so SetCellSample writes them as numbers.
        /// </summary>
        private static object[] SampleFor(QuickImportProfile profile)
        {
            string key = profile.Key;
            string empty = UiStrings.EmptyValueText();

            if (key == UiStrings.Krn())
            {
                return new object[]
                {
                    empty, UiStrings.KSn(), UiStrings.KSO(), empty,
                    10500, 14000, empty, empty, empty,
                    empty, UiStrings.KSo(), UiStrings.IEe()
                };
            }
            if (key == UiStrings.BXk())
            {
                return new object[]
                {
                    empty, UiStrings.KSR(), UiStrings.KSr(), 100, 250,
                    350, 320, 330, 300,
                    empty, UiStrings.KSS(), UiStrings.IEe()
                };
            }
            if (key == UiStrings.jbO())
            {
                return new object[]
                {
                    empty, UiStrings.KSs(), UiStrings.KST(), 2, 250000, 300000,
                    285000, 290000, 280000,
                    UiStrings.BEW(), UiStrings.KSt(), UiStrings.IEe()
                };
            }
            if (key == UiStrings.GqN())
            {
                return new object[]
                {
                    empty, UiStrings.KSU(), UiStrings.KSu(), 24, 1500,
                    2000, 1800, 1900, 1750,
                    empty, UiStrings.KSV(), UiStrings.IEe()
                };
            }
            if (key == UiStrings.Krw())
            {
                return new object[]
                {
                    empty, UiStrings.KSv(), UiStrings.KSW(), 50, 800, 1200,
                    1000, 1100, 950,
                    empty, UiStrings.Kgf(), UiStrings.IEe()
                };
            }
            if (key == UiStrings.Krz())
            {
                return new object[]
                {
                    empty, UiStrings.KSw(), UiStrings.KSX(), empty,
                    empty, 25000, empty, empty, empty,
                    empty, empty, UiStrings.IEe()
                };
            }
            if (key == UiStrings.ijj())
            {
                return new object[]
                {
                    empty, UiStrings.KSx(), UiStrings.KSY(), empty,
                    empty, empty, empty, empty, empty,
                    empty, UiStrings.ibv(), UiStrings.IEe()
                };
            }
            // Fallback row for any key not matched above.
            return new object[]
            {
                empty, UiStrings.KSy(), UiStrings.KSZ(), 10, 1000, 1250,
                1150, 1200, 1100, UiStrings.KSz(),
                UiStrings.Fha(), UiStrings.IEe()
            };
        }

        /// <summary>Sample value for an extras column in a profile's template.</summary>
        private static string GetExtraSample(QuickImportProfile profile, string field)
        {
            // Each field key maps to one sample text. For the first two keys the text also depends
            // on the sector, tested in the order written, with a general text when no sector
            // matches. Unknown field keys give an empty string, which AddReadmeSheet replaces with
            // its placeholder text.
            if (field == UiStrings.mf())
            {
                if (HasSector(profile, UiStrings.BXk()))
                {
                    return UiStrings.KsF();
                }
                if (HasSector(profile, UiStrings.jbO()))
                {
                    return UiStrings.Ksf();
                }
                if (HasSector(profile, UiStrings.GqN()))
                {
                    return UiStrings.aBl();
                }
                if (HasSector(profile, UiStrings.Krw()))
                {
                    return UiStrings.KsG();
                }
                if (HasSector(profile, UiStrings.Krz()))
                {
                    return UiStrings.Ksg();
                }
                if (HasSector(profile, UiStrings.ijj()))
                {
                    return UiStrings.KsH();
                }
                if (HasSector(profile, UiStrings.Krn()))
                {
                    return UiStrings.KSP();
                }
                return UiStrings.Ksh();
            }
            if (field == UiStrings.ItemNameField())
            {
                if (HasSector(profile, UiStrings.BXk()))
                {
                    return UiStrings.KsI();
                }
                if (HasSector(profile, UiStrings.Krw()))
                {
                    return UiStrings.Kgf();
                }
                if (HasSector(profile, UiStrings.Krz()))
                {
                    return UiStrings.lk();
                }
                if (HasSector(profile, UiStrings.Krn()))
                {
                    return UiStrings.HPS();
                }
                return UiStrings.UnknownUnitText();
            }
            if (field == UiStrings.fkG())
            {
                // Uses the display name of the profile's default item type, or of type 0 when the
                // profile is null.
                return ItemTypePolicy.GetDisplayName(profile != null ? profile.DefaultItemType : 0);
            }
            if (field == UiStrings.awQ())
            {
                return UiStrings.Ksi();
            }
            if (field == UiStrings.cvL())
            {
                return UiStrings.KsJ();
            }
            if (field == UiStrings.cvk())
            {
                return UiStrings.Ksj();
            }
            if (field == UiStrings.fIB())
            {
                return UiStrings.KsK();
            }
            if (field == UiStrings.epk())
            {
                return UiStrings.CAh();
            }
            if (field == UiStrings.fIb())
            {
                // Case-insensitive like HasSector: the sector checked here gets a blank sample,
                // and every other profile gets the same text.
                if (!string.Equals(profile.Key, UiStrings.Krw(), System.StringComparison.OrdinalIgnoreCase))
                {
                    return UiStrings.Ksk();
                }
                return string.Empty;
            }
            if (field == UiStrings.fIC())
            {
                return UiStrings.KsL();
            }
            if (field == UiStrings.fIc())
            {
                return UiStrings.Ksl();
            }
            if (field == UiStrings.KsB())
            {
                return UiStrings.jmR();
            }
            if (field == UiStrings.KsA())
            {
                return UiStrings.Egr();
            }
            if (field == UiStrings.Ksa())
            {
                return UiStrings.KsM();
            }
            if (field == UiStrings.Ksb())
            {
                return UiStrings.Hab();
            }
            if (field == UiStrings.Ksc())
            {
                return UiStrings.BBt();
            }
            if (field == UiStrings.Ksd())
            {
                return UiStrings.isq();
            }
            if (field == UiStrings.KsC())
            {
                return UiStrings.aj();
            }
            if (field == UiStrings.KsD())
            {
                return UiStrings.Ksm();
            }
            if (field == UiStrings.KsE())
            {
                return UiStrings.KsN();
            }
            if (field == UiStrings.Kse())
            {
                return UiStrings.DLU();
            }
            return string.Empty;
        }

        /// <summary>Whether the profile's key matches the given sector key.</summary>
        private static bool HasSector(QuickImportProfile profile, string sectorKey)
        {
            // Ordinal, case-insensitive match on Key, so a key that differs only in letter case
            // still selects the sector. It reads profile.Key, so callers must pass a non-null
            // profile.
            return string.Equals(profile.Key, sectorKey, System.StringComparison.OrdinalIgnoreCase);
        }

        private static void AddReadmeSheet(XLWorkbook workbook, QuickImportProfile profile, string fileName)
        {
            // Builds the profile help sheet from top to bottom: a heading, info lines, then six
            // titled sections with one blank row between each. Every writer takes the row counter
            // by ref, writes at the current row and advances it; the row++ after each section
            // leaves the spacer row. Columns 1 to 6 get fixed widths so merged text and the
            // six-column field table line up.
            IXLWorksheet ws = workbook.Worksheets.Add(UiStrings.IEF());
            ws.RightToLeft = true;

            // Sheet-wide default font, set before any cell is written so every writer below
            // inherits it.
            ws.Style.Font.FontName = UiStrings.IK();
            ws.Style.Font.FontSize = 11;

            ws.Column(1).Width = 5;
            ws.Column(2).Width = 26;
            ws.Column(3).Width = 16;
            ws.Column(4).Width = 92;
            ws.Column(5).Width = 22;
            ws.Column(6).Width = 20;

            // Resolved once and passed to the type-help and import-note enumerators, which put it
            // inside their text.
            string typeName = ItemTypePolicy.GetDisplayName(profile.DefaultItemType);
            int row = 1;

            WriteHeading(ws, ref row, UiStrings.Ksn() + profile.Icon + UiStrings.FieldSeparator() + profile.Title);
            // Skips the first line the shared header helper returns and any blank lines; the other
            // lines are written grey under the heading.
            foreach (string line in MelroliaImportTemplateInfo.HeaderLines(string.Empty, profile.Title).Skip(1))
            {
                if (!string.IsNullOrWhiteSpace(line))
                {
                    WriteLine(ws, ref row, line, true);
                }
            }
            WriteLine(ws, ref row, UiStrings.KsO() + fileName, true);
            row++;

            WriteSectionTitle(ws, ref row, UiStrings.Kso());
            foreach (string line in EnumerateTypeHelpLines(profile, typeName))
            {
                WriteLine(ws, ref row, line, false);
            }
            row++;

            WriteSectionTitle(ws, ref row, UiStrings.KsP());
            // Notes are numbered from 1 in the order EnumerateImportNotes yields them; the
            // post-increment writes 1 for the first note.
            int number = 1;
            foreach (string line in EnumerateImportNotes(profile, typeName))
            {
                WriteTableRow(ws, ref row, (number++).ToString(), line);
            }
            row++;

            // Field table: base columns first, then the profile's extra columns (tinted).
            WriteSectionTitle(ws, ref row, UiStrings.Ksp());
            // Header row of the six-column field table, one label for each of the six values that
            // every row below writes.
            WriteCells(ws, ref row, UiStrings.BCh(), UiStrings.KsQ(), UiStrings.Ksq(), UiStrings.dSU(), UiStrings.fMO(), UiStrings.KsR());
            object[] samples = SampleFor(profile);
            for (int i = 0; i < BaseHeaders.Length; i++)
            {
                // A sample that is null or turns into an empty string shows a placeholder text
                // instead of a blank cell.
                string sample = samples[i] == null || samples[i].ToString().Length == 0 ? UiStrings.Ksr() : samples[i].ToString();
                WriteTableRow(ws, ref row, false, (i + 1).ToString(), BaseHeaders[i], Column(profile, i), Description(profile, i), sample, BaseLegacyHeaders[i]);
            }
            // Extra rows continue the numbering after the base rows. With twelve base headers idx
            // starts at 12 and is incremented before writing, so the first extra column is
            // numbered 13, the same as its column number on the item sheet.
            int idx = BaseHeaders.Length;
            foreach (QuickImportColumn column in profile.ExtraColumns ?? new List<QuickImportColumn>())
            {
                string sample = GetExtraSample(profile, column.Field);
                idx++;
                // tinted = true shows extra columns in the sector colours. Their description joins
                // the trimmed profile help text, a separator and the per-field note. A null help
                // text or legacy header becomes empty text.
                WriteTableRow(ws, ref row, true,
                    idx.ToString(),
                    column.Header,
                    SampleShort(column.Field),
                    (column.HelpText ?? string.Empty).Trim() + UiStrings.FieldSeparator() + FieldNote(column.Field),
                    sample.Length == 0 ? UiStrings.Ksr() : sample,
                    column.LegacyHeader ?? string.Empty);
            }
            row++;

            WriteSectionTitle(ws, ref row, UiStrings.KsS());
            foreach (string line in EnumerateExtraHelpLines(profile))
            {
                // Bulleted sections put the same marker text in the number column on every line,
                // unlike the numbered import notes.
                WriteTableRow(ws, ref row, UiStrings.dPz(), line);
            }
            row++;

            WriteSectionTitle(ws, ref row, UiStrings.Kss());
            foreach (string line in EnumerateFieldNotes(profile))
            {
                WriteTableRow(ws, ref row, UiStrings.dPz(), line);
            }
            row++;

            WriteSectionTitle(ws, ref row, UiStrings.GCH());
            foreach (string line in EnumerateWorkflowSteps())
            {
                WriteTableRow(ws, ref row, UiStrings.dPz(), line);
            }

            // Freezes the heading row.
            ws.SheetView.FreezeRows(1);
        }

        private static void WriteHeading(IXLWorksheet ws, ref int row, string text)
        {
            // The heading text and style go on the top-left cell, which the merge across columns 1
            // to 6 keeps as the merged content. The height is fixed at 28, not estimated, so a
            // long heading gets no extra lines.
            IXLCell cell = ws.Cell(row, 1);
            cell.Value = text;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 15;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Range(row, 1, row, 6).Merge();
            ws.Row(row).Height = 28;
            row++;
        }

        private static void WriteSectionTitle(IXLWorksheet ws, ref int row, string text)
        {
            // A section band across columns 1 to 6: white bold text on the dark fill, with a fixed
            // height of 22.
            ws.Range(row, 1, row, 6).Merge();
            IXLCell cell = ws.Cell(row, 1);
            cell.Value = text;
            cell.Style.Font.Bold = true;
            cell.Style.Font.FontSize = 12;
            cell.Style.Font.FontColor = XLColor.White;
            cell.Style.Fill.BackgroundColor = SectionFill;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            ws.Row(row).Height = 22;
            row++;
        }

        private static void WriteTableRow(IXLWorksheet ws, ref int row, string number, string text)
        {
            // Two-part row: a number or marker centred in column 1, and wrapped text in column 2
            // merged through column 6. Height comes from Estimate at 150 characters per line; 320
            // characters give 3 lines and a height of 52.5.
            IXLCell numCell = ws.Cell(row, 1);
            numCell.Value = number;
            numCell.Style.Font.Bold = true;
            numCell.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            numCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

            IXLCell textCell = ws.Cell(row, 2);
            textCell.Value = text;
            textCell.Style.Alignment.WrapText = true;
            textCell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;

            ws.Range(row, 2, row, 6).Merge();
            ws.Row(row).Height = Estimate(text, 150);
            row++;
        }

        private static void WriteLine(IXLWorksheet ws, ref int row, string text, bool muted)
        {
            // A full-width line merged across columns 1 to 6; muted lines get the grey text
            // colour. Height is estimated at 155 characters per line.
            IXLCell cell = ws.Cell(row, 1);
            cell.Value = text;
            cell.Style.Alignment.WrapText = true;
            cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
            if (muted)
            {
                cell.Style.Font.FontColor = MutedText;
            }

            ws.Range(row, 1, row, 6).Merge();
            ws.Row(row).Height = Estimate(text, 155);
            row++;
        }

        private static void WriteCells(IXLWorksheet ws, ref int row, params string[] cells)
        {
            // Bold, bordered table-header cells written from column 1, one per argument, with a
            // fixed row height of 20.
            for (int i = 0; i < cells.Length; i++)
            {
                IXLCell cell = ws.Cell(row, i + 1);
                cell.Value = cells[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = TableHeadFill;
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }
            ws.Row(row).Height = 20;
            row++;
        }

        private static void WriteTableRow(IXLWorksheet ws, ref int row, bool tinted, params string[] cells)
        {
            // Cells go to columns 1, 2, 3 and on in argument order; null cells become empty, and
            // all are wrapped and bordered. Column 2 is bold, and in sector colour when tinted.
            // Height is estimated from the fourth cell, which holds the description in the field
            // table, at 78 characters per line. Calls with fewer than four cells get one line.
            for (int i = 0; i < cells.Length; i++)
            {
                IXLCell cell = ws.Cell(row, i + 1);
                cell.Value = cells[i] ?? string.Empty;
                cell.Style.Alignment.WrapText = true;
                cell.Style.Alignment.Vertical = XLAlignmentVerticalValues.Top;
                cell.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                if (tinted)
                {
                    cell.Style.Fill.BackgroundColor = SectorFill;
                }
            }
            ws.Cell(row, 2).Style.Font.Bold = true;
            if (tinted)
            {
                ws.Cell(row, 2).Style.Font.FontColor = SectorText;
            }
            ws.Row(row).Height = Estimate(cells.Length > 3 ? cells[3] : string.Empty, 78);
            row++;
        }

        private static double Estimate(string text, int charsPerLine)
        {
            // Estimates wrapped row height from character count: lines = max(1, ceil(length /
            // charsPerLine)) and height = 16.5 per line plus 3. Null or empty text counts as one
            // line, giving 19.5; 100 characters at 78 per line give 2 lines, or 36. Only
            // characters are counted, so line breaks inside the text add no lines.
            string value = text ?? string.Empty;
            int charCount = value.Length;
            int lines = System.Math.Max(1, (int)System.Math.Ceiling(charCount / (double)charsPerLine));
            return 16.5 * lines + 3;
        }

        /// <summary>Help lines describing the item type of the profile.</summary>
        private static IEnumerable<string> EnumerateTypeHelpLines(QuickImportProfile p, string typeName)
        {
            // Yields two lines for the first sector that matches in this chain; the last branch
            // covers every other key. Most second lines put the item-type name between two message
            // parts.
            if (HasSector(p, UiStrings.Krn()))
            {
                yield return MessageTexts.ase();
                yield return MessageTexts.asF();
            }
            else if (HasSector(p, UiStrings.BXk()))
            {
                yield return MessageTexts.asf();
                yield return MessageTexts.asG() + typeName + MessageTexts.asg();
            }
            else if (HasSector(p, UiStrings.jbO()))
            {
                yield return MessageTexts.asH();
                yield return MessageTexts.ash() + typeName + MessageTexts.asI();
            }
            else if (HasSector(p, UiStrings.GqN()))
            {
                yield return MessageTexts.asi();
                yield return MessageTexts.ash() + typeName + UiStrings.eP();
            }
            else if (HasSector(p, UiStrings.Krw()))
            {
                yield return MessageTexts.asJ();
                yield return MessageTexts.ash() + typeName + MessageTexts.asj();
            }
            else if (HasSector(p, UiStrings.ijj()))
            {
                yield return MessageTexts.asK();
                yield return MessageTexts.ash() + typeName + MessageTexts.ask();
            }
            else if (HasSector(p, UiStrings.Krz()))
            {
                yield return MessageTexts.asL();
                yield return MessageTexts.ash() + typeName + MessageTexts.asl();
            }
            else
            {
                yield return MessageTexts.asM();
                yield return MessageTexts.ash() + typeName + MessageTexts.asm();
            }
        }

        /// <summary>Numbered import notes shown on the help sheet.</summary>
        private static IEnumerable<string> EnumerateImportNotes(QuickImportProfile p, string typeName)
        {
            // Seven notes are always yielded and up to five more depend on the sector; a profile
            // matching none of the conditional keys gets notes 1 to 7. One sector key also changes
            // the text of the second and last notes. The yield order sets the numbering on the
            // help sheet.
            yield return MessageTexts.aTa() + p.Title + MessageTexts.aTB();
            yield return MessageTexts.aTb() + (HasSector(p, UiStrings.Krz()) ? MessageTexts.aTC() : string.Empty);
            yield return MessageTexts.aTc() + typeName + MessageTexts.aTD();
            if (HasSector(p, UiStrings.Krw()))
            {
                yield return MessageTexts.aTd();
            }
            if (HasSector(p, UiStrings.Krz()))
            {
                yield return MessageTexts.aTE();
            }
            yield return MessageTexts.aTe();
            if (HasSector(p, UiStrings.BXk()))
            {
                yield return MessageTexts.aTF();
            }
            if (HasSector(p, UiStrings.jbO()))
            {
                yield return MessageTexts.aTf();
            }
            if (HasSector(p, UiStrings.GqN()))
            {
                yield return MessageTexts.aTG();
            }
            yield return MessageTexts.aTg();
            yield return MessageTexts.aTH();
            yield return MessageTexts.aTh() + (HasSector(p, UiStrings.Krz()) ? MessageTexts.aTi() : MessageTexts.aTI());
        }

        private static string Column(QuickImportProfile p, int index)
        {
            // Short column-kind text by 0-based base position. Only positions 2, 3 and 4 differ
            // from the default; for the size sector, positions 3 and 4 swap their texts.
            bool sizeSector = HasSector(p, UiStrings.Krz());

            switch (index)
            {
                case 2: return UiStrings.Hyh();
                case 3: return sizeSector ? UiStrings.KsT() : UiStrings.ijb();
                case 4: return sizeSector ? UiStrings.ijb() : UiStrings.Kst();
                default: return UiStrings.ijb();
            }
        }

        private static string Description(QuickImportProfile p, int index)
        {
            // Description text by 0-based base position, so it must stay aligned with BaseHeaders.
            // Position 0 puts sector-specific parts between a fixed start and end, and positions 6
            // to 8 share one text. Position 11, the last base header, and any higher index get the
            // default.
            bool sizeSector = HasSector(p, UiStrings.Krz());
            bool localSector = HasSector(p, UiStrings.jbO());
            bool processedSector = HasSector(p, UiStrings.Krw());
            bool importedSector = HasSector(p, UiStrings.GqN());
            bool productSector = HasSector(p, UiStrings.BXk());

            switch (index)
            {
                case 0: return UiStrings.KsU() + (importedSector ? UiStrings.Ksu() : string.Empty) + (processedSector ? UiStrings.KsV() : string.Empty) + UiStrings.Ksv();
                case 1: return UiStrings.KsW();
                case 2: return UiStrings.Ksw();
                case 3:
                    if (sizeSector) return UiStrings.KsX();
                    if (localSector) return UiStrings.Ksx();
                    if (processedSector) return UiStrings.KsY();
                    if (productSector) return UiStrings.Ksy();
                    return UiStrings.KsZ();
                case 4:
                    if (sizeSector) return UiStrings.Ksz();
                    return UiStrings.KTA();
                case 5: return (sizeSector ? UiStrings.KTB() : UiStrings.KTa()) + UiStrings.KTb();
                case 6:
                case 7:
                case 8: return UiStrings.KTC();
                case 9: return UiStrings.KTc();
                case 10:
                    if (localSector) return UiStrings.KTD();
                    if (processedSector) return UiStrings.KTd();
                    if (productSector) return UiStrings.KTE();
                    return UiStrings.KTe();
                default: return UiStrings.KTF();
            }
        }

        private static string SampleShort(string field)
        {
            // Short kind text for an extra column in the field table. Fields that match nothing
            // get the default text, and one key listed below returns that same text.
            if (field == UiStrings.awQ() || field == UiStrings.cvL()) return UiStrings.KTf();
            if (field == UiStrings.fIB()) return UiStrings.ijb();
            if (field == UiStrings.fIc() || field == UiStrings.fID()) return UiStrings.KTG();
            return UiStrings.ijb();
        }

        /// <summary>Extra note appended to the description of an extras column.</summary>
        private static string FieldNote(string field)
        {
            // Note added after the help text of an extra column in the field table; an unknown
            // field adds nothing after the separator.
            if (field == UiStrings.awQ()) return UiStrings.KTH();
            if (field == UiStrings.cvL()) return UiStrings.KTh();
            if (field == UiStrings.cvk()) return UiStrings.KTI();
            if (field == UiStrings.fIB()) return UiStrings.KTi();
            if (field == UiStrings.epk()) return UiStrings.KTJ();
            if (field == UiStrings.fIb()) return UiStrings.KTj();
            if (field == UiStrings.fIC()) return UiStrings.KTK();
            if (field == UiStrings.fIc()) return UiStrings.KTk();
            if (field == UiStrings.fID()) return UiStrings.KTL();
            if (field == UiStrings.KsB()) return UiStrings.KTl();
            if (field == UiStrings.KsA()) return UiStrings.KTM();
            if (field == UiStrings.Ksa()) return UiStrings.KTm();
            if (field == UiStrings.Ksc() || field == UiStrings.Ksd()) return UiStrings.KTN();
            if (field == UiStrings.KsC()) return UiStrings.KTn();
            if (field == UiStrings.KsD() || field == UiStrings.KsE()) return UiStrings.KTO();
            if (field == UiStrings.Kse()) return UiStrings.KTo();
            if (field == UiStrings.KTg()) return UiStrings.KTP();
            if (field == UiStrings.KSQ() || field == UiStrings.KSq()) return UiStrings.KTp();
            return string.Empty;
        }

        /// <summary>The profile's own help lines followed by sector-specific ones.</summary>
        private static IEnumerable<string> EnumerateExtraHelpLines(QuickImportProfile p)
        {
            // The profile's own lines come first; a null list is allowed and blank lines are
            // skipped. Then one set of sector lines follows, chosen by the first key that matches,
            // with a general line for every other key.
            if (p.ExtraHelpLines != null)
            {
                foreach (string line in p.ExtraHelpLines)
                {
                    if (!string.IsNullOrWhiteSpace(line))
                    {
                        yield return line;
                    }
                }
            }

            if (HasSector(p, UiStrings.BXk()))
            {
                yield return MessageTexts.asN();
                yield return MessageTexts.asn();
                yield return MessageTexts.asO();
                yield return MessageTexts.aso();
            }
            else if (HasSector(p, UiStrings.jbO()))
            {
                yield return MessageTexts.asP();
                yield return MessageTexts.asp();
                yield return MessageTexts.asQ();
            }
            else if (HasSector(p, UiStrings.GqN()))
            {
                yield return MessageTexts.asq();
            }
            else if (HasSector(p, UiStrings.Krw()))
            {
                yield return MessageTexts.asR();
            }
            else if (HasSector(p, UiStrings.ijj()))
            {
                yield return MessageTexts.asr();
            }
            else if (HasSector(p, UiStrings.Krz()))
            {
                yield return MessageTexts.asS();
            }
            else
            {
                yield return MessageTexts.ass();
            }
        }

        /// <summary>General field notes plus a sector-specific closing note.</summary>
        private static IEnumerable<string> EnumerateFieldNotes(QuickImportProfile p)
        {
            // Eight fixed notes for every profile, then one closing note made from a shared prefix
            // and a text picked by the first sector that matches.
            yield return MessageTexts.asT();
            yield return MessageTexts.ast();
            yield return MessageTexts.asU();
            yield return MessageTexts.asu();
            yield return MessageTexts.asV();
            yield return MessageTexts.asv();
            yield return MessageTexts.asW();
            yield return MessageTexts.asw();

            string prefix = MessageTexts.asX();
            if (HasSector(p, UiStrings.BXk()))
            {
                yield return prefix + MessageTexts.asx();
            }
            else if (HasSector(p, UiStrings.jbO()))
            {
                yield return prefix + MessageTexts.asY();
            }
            else if (HasSector(p, UiStrings.GqN()))
            {
                yield return prefix + MessageTexts.asy();
            }
            else if (HasSector(p, UiStrings.Krw()))
            {
                yield return prefix + MessageTexts.asZ();
            }
            else if (HasSector(p, UiStrings.ijj()))
            {
                yield return prefix + MessageTexts.asz();
            }
            else if (HasSector(p, UiStrings.Krz()))
            {
                yield return prefix + MessageTexts.aTA();
            }
            else
            {
                yield return prefix + UiStrings.El();
            }
        }

        /// <summary>Step-by-step import workflow shown at the end of the help sheet.</summary>
        private static IEnumerable<string> EnumerateWorkflowSteps()
        {
            // Ten steps, the same for every profile.
            yield return MessageTexts.aSz();
            yield return MessageTexts.asA();
            yield return MessageTexts.asa();
            yield return MessageTexts.asB();
            yield return MessageTexts.asb();
            yield return MessageTexts.asC();
            yield return MessageTexts.asc();
            yield return MessageTexts.asD();
            yield return MessageTexts.asd();
            yield return MessageTexts.asE();
        }

        /// <summary>
        /// Writes the recipe sheet and the sizes sheet to <paramref name="workbook"/>.
        /// <paramref name="includeFormulaColumn"/> adds the formula columns to both sheets.
        /// </summary>
        private static void AddRecipeSheet(XLWorkbook workbook, bool includeFormulaColumn = false)
        {
            // Recipe sheet: three headers, or four when includeFormulaColumn is set, with the
            // fourth (index 3) tinted as the formula column. The sizes sheet added after it
            // follows the same switch, with six or eight headers.
            IXLWorksheet ws = workbook.Worksheets.Add(UiStrings.fjx());
            ws.RightToLeft = true;

            string[] headers = includeFormulaColumn
                ? new[] { UiStrings.fKA(), UiStrings.KTQ(), UiStrings.fKe(), UiStrings.KTq() }
                : new[] { UiStrings.fKA(), UiStrings.KTQ(), UiStrings.fKe() };
            for (int i = 0; i < headers.Length; i++)
            {
                IXLCell cell = ws.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = (i == 3) ? SectorFill : HeaderFill;
                if (i == 3) cell.Style.Font.FontColor = SectorText;
            }

            // Single sample row. The text in column 1 is also written to column 1 of both sizes
            // sample rows and appears in the item sheet's sector sample rows, so the examples
            // point to each other.
            ws.Cell(2, 1).Value = UiStrings.KSn();
            ws.Cell(2, 2).Value = UiStrings.KTR();
            ws.Cell(2, 3).Value = 1;
            if (includeFormulaColumn)
            {
                // Only with the formula column; with three headers, column 4 is left unwritten.
                ws.Cell(2, 4).FormulaA1 = UiStrings.KTr();
            }

            // The styling range is sized from headers.Length, so it covers 3 or 4 columns to match
            // the header row.
            IXLRange note = ws.Range(2, 1, 2, headers.Length);
            note.Style.Font.FontColor = MutedText;
            note.Style.Font.Italic = true;

            ws.Column(1).Style.NumberFormat.Format = UiStrings.bGf();

            ws.SheetView.FreezeRows(1);
            ws.Column(1).Width = 22;
            ws.Column(2).Width = 38;
            ws.Column(3).Width = 16;
            if (includeFormulaColumn)
            {
                ws.Column(4).Width = 28;
            }

            // Sizes sheet.
            IXLWorksheet sizes = workbook.Worksheets.Add(UiStrings.fjY());
            // Second sheet of the pair, added right after the recipe sheet so the two sit side by
            // side in the workbook.
            sizes.RightToLeft = true;

            // Six base headers, plus two tinted formula headers (indices 6 and 7) when
            // includeFormulaColumn is set. Index 2 gets the table-head fill instead of the header
            // fill.
            string[] sizeHeaders = includeFormulaColumn
                ? new[] { UiStrings.fKA(), UiStrings.fKF(), UiStrings.KTS(), UiStrings.Xj(), UiStrings.fKl(), UiStrings.Hoo(), UiStrings.KTs(), UiStrings.KTT() }
                : new[] { UiStrings.fKA(), UiStrings.fKF(), UiStrings.KTS(), UiStrings.Xj(), UiStrings.fKl(), UiStrings.Hoo() };
            for (int i = 0; i < sizeHeaders.Length; i++)
            {
                IXLCell cell = sizes.Cell(1, i + 1);
                cell.Value = sizeHeaders[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = i >= 6 ? SectorFill : (i == 2 ? TableHeadFill : HeaderFill);
                if (i >= 6) cell.Style.Font.FontColor = SectorText;
            }

            // Two sample rows that share the recipe text in column 1 and differ in columns 2 to 5.
            // When enabled, each row gets its own pair of formulas in columns 7 and 8.
            sizes.Cell(2, 1).Value = UiStrings.KSn();
            sizes.Cell(2, 2).Value = UiStrings.KSL();
            sizes.Cell(2, 3).Value = UiStrings.KTt();
            sizes.Cell(2, 4).Value = 130;
            sizes.Cell(2, 5).Value = 2;
            sizes.Cell(2, 6).Value = UiStrings.aK();
            if (includeFormulaColumn)
            {
                sizes.Cell(2, 7).FormulaA1 = UiStrings.KTU();
                sizes.Cell(2, 8).FormulaA1 = UiStrings.KTu();
            }
            sizes.Cell(3, 1).Value = UiStrings.KSn();
            sizes.Cell(3, 2).Value = UiStrings.KSm();
            sizes.Cell(3, 3).Value = UiStrings.KTV();
            sizes.Cell(3, 4).Value = 90;
            sizes.Cell(3, 5).Value = 3;
            sizes.Cell(3, 6).Value = UiStrings.aK();
            if (includeFormulaColumn)
            {
                sizes.Cell(3, 7).FormulaA1 = UiStrings.KTv();
                sizes.Cell(3, 8).FormulaA1 = UiStrings.KTW();
            }

            // Covers rows 2 to 3 across 6 or 8 columns, matching the header count.
            IXLRange sizeNote = sizes.Range(2, 1, 3, sizeHeaders.Length);
            sizeNote.Style.Font.FontColor = MutedText;
            sizeNote.Style.Font.Italic = true;

            // Columns 1 and 2 get the same format string used for first columns on the other
            // sheets.
            sizes.Column(1).Style.NumberFormat.Format = UiStrings.bGf();
            sizes.Column(2).Style.NumberFormat.Format = UiStrings.bGf();

            sizes.SheetView.FreezeRows(1);
            sizes.Column(1).Width = 22;
            sizes.Column(2).Width = 22;
            sizes.Column(3).Width = 34;
            sizes.Column(4).Width = 15;
            sizes.Column(5).Width = 15;
            sizes.Column(6).Width = 14;
            if (includeFormulaColumn)
            {
                sizes.Column(7).Width = 24;
                sizes.Column(8).Width = 26;
            }
        }

        private static void AddRecipesOnlyReadmeSheet(XLWorkbook workbook, string fileName)
        {
            // Recipes-only help: a heading, the file-name line and one section of four rows. It
            // uses the same font and column widths as the profile help sheet, so the writers'
            // merges and height estimates give the same layout.
            IXLWorksheet ws = workbook.Worksheets.Add(UiStrings.IEF());
            ws.RightToLeft = true;
            ws.Style.Font.FontName = UiStrings.IK();
            ws.Style.Font.FontSize = 11;

            ws.Column(1).Width = 5;
            ws.Column(2).Width = 26;
            ws.Column(3).Width = 16;
            ws.Column(4).Width = 92;
            ws.Column(5).Width = 22;
            ws.Column(6).Width = 20;

            int row = 1;

            WriteHeading(ws, ref row, UiStrings.KTw());
            WriteLine(ws, ref row, UiStrings.KsO() + fileName, true);
            row++;

            WriteSectionTitle(ws, ref row, UiStrings.KTX());
            WriteTableRow(ws, ref row, UiStrings.Ro(), UiStrings.KTx());
            WriteTableRow(ws, ref row, UiStrings.BBt(), UiStrings.KTY());
            WriteTableRow(ws, ref row, UiStrings.bdM(), UiStrings.KTy());
            WriteTableRow(ws, ref row, UiStrings.bdm(), UiStrings.KTZ());

            ws.SheetView.FreezeRows(1);
        }

        /// <summary>
        /// Writes the bundle sheet and the bundle items sheet to <paramref name="workbook"/>.
        /// </summary>
        private static void AddBundleSheet(XLWorkbook workbook)
        {
            // Bundle sheet: six headers with index 3 tinted, and one grey sample row whose fourth
            // value is written as a number.
            IXLWorksheet ws = workbook.Worksheets.Add(UiStrings.fKy());
            ws.RightToLeft = true;

            string[] headers = { UiStrings.KTz(), UiStrings.Hgm(), UiStrings.KtA(), UiStrings.Kta(), UiStrings.IzB(), UiStrings.cQP() };
            for (int i = 0; i < headers.Length; i++)
            {
                IXLCell cell = ws.Cell(1, i + 1);
                cell.Value = headers[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = (i == 3) ? SectorFill : HeaderFill;
                if (i == 3) cell.Style.Font.FontColor = SectorText;
            }

            // The sample's column 1 text is repeated in column 1 of each bundle-items sample row,
            // which links the examples across the two sheets.
            ws.Cell(2, 1).Value = UiStrings.KtB();
            ws.Cell(2, 2).Value = UiStrings.Ktb();
            ws.Cell(2, 3).Value = UiStrings.KSs();
            ws.Cell(2, 4).Value = 300000;
            ws.Cell(2, 5).Value = UiStrings.IEe();
            ws.Cell(2, 6).Value = UiStrings.aj();

            ws.Range(2, 1, 2, headers.Length).Style.Font.FontColor = MutedText;
            ws.Range(2, 1, 2, headers.Length).Style.Font.Italic = true;

            ws.Column(1).Style.NumberFormat.Format = UiStrings.bGf();
            ws.Column(3).Style.NumberFormat.Format = UiStrings.bGf();

            ws.SheetView.FreezeRows(1);
            ws.Column(1).Width = 22;
            ws.Column(2).Width = 44;
            ws.Column(3).Width = 24;
            ws.Column(4).Width = 18;
            ws.Column(5).Width = 28;
            ws.Column(6).Width = 12;

            // Bundle items sheet.
            IXLWorksheet items = workbook.Worksheets.Add(UiStrings.fKZ());
            items.RightToLeft = true;

            // Items-sheet headers: six columns, with index 2 in the table-head fill and none
            // tinted.
            string[] itemHeaders = { UiStrings.KtC(), UiStrings.Ktc(), UiStrings.KTS(), UiStrings.Xj(), UiStrings.KtD(), UiStrings.Ha() };
            for (int i = 0; i < itemHeaders.Length; i++)
            {
                IXLCell cell = items.Cell(1, i + 1);
                cell.Value = itemHeaders[i];
                cell.Style.Font.Bold = true;
                cell.Style.Fill.BackgroundColor = (i == 2) ? TableHeadFill : HeaderFill;
            }

            // Three sample rows of six values each, one per header. They are written through
            // SetCellSample, so the quantity 1 stays numeric.
            object[][] rows =
            {
                new object[] { UiStrings.KtB(), UiStrings.Ktd(), UiStrings.KtE(), 1, UiStrings.aj(), UiStrings.IEe() },
                new object[] { UiStrings.KtB(), UiStrings.Kte(), UiStrings.KtF(), 1, UiStrings.aj(), UiStrings.IEe() },
                new object[] { UiStrings.KtB(), UiStrings.Ktf(), UiStrings.KtG(), 1, UiStrings.aj(), UiStrings.IEe() }
            };
            for (int r = 0; r < rows.Length; r++)
            {
                for (int c = 0; c < itemHeaders.Length; c++)
                {
                    SetCellSample(items.Cell(2 + r, c + 1), rows[r][c]);
                }
            }

            // Rows 2 to 4 across all six columns are styled as examples.
            items.Range(2, 1, 4, itemHeaders.Length).Style.Font.FontColor = MutedText;
            items.Range(2, 1, 4, itemHeaders.Length).Style.Font.Italic = true;

            items.Column(1).Style.NumberFormat.Format = UiStrings.bGf();
            items.Column(2).Style.NumberFormat.Format = UiStrings.bGf();

            items.SheetView.FreezeRows(1);
            items.Column(1).Width = 22;
            items.Column(2).Width = 24;
            items.Column(3).Width = 36;
            items.Column(4).Width = 14;
            items.Column(5).Width = 16;
            items.Column(6).Width = 26;
        }

        private static void AddBundlesOnlyReadmeSheet(XLWorkbook workbook, string fileName)
        {
            // Same layout as the recipes-only help sheet, filled with the bundle texts.
            IXLWorksheet ws = workbook.Worksheets.Add(UiStrings.IEF());
            ws.RightToLeft = true;
            ws.Style.Font.FontName = UiStrings.IK();
            ws.Style.Font.FontSize = 11;

            ws.Column(1).Width = 5;
            ws.Column(2).Width = 26;
            ws.Column(3).Width = 16;
            ws.Column(4).Width = 92;
            ws.Column(5).Width = 22;
            ws.Column(6).Width = 20;

            int row = 1;

            WriteHeading(ws, ref row, UiStrings.Ktg());
            WriteLine(ws, ref row, UiStrings.KsO() + fileName, true);
            row++;

            WriteSectionTitle(ws, ref row, UiStrings.KtH());
            WriteTableRow(ws, ref row, UiStrings.Ro(), UiStrings.Kth());
            WriteTableRow(ws, ref row, UiStrings.BBt(), UiStrings.KtI());
            WriteTableRow(ws, ref row, UiStrings.bdM(), UiStrings.Kti());
            WriteTableRow(ws, ref row, UiStrings.bdm(), UiStrings.KtJ());

            ws.SheetView.FreezeRows(1);
        }
    }
}
