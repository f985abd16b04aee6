using App;
using DevExpress.XtraBars.Ribbon;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Layout;
using RalveDor.AppData;
using RalveDor.AppReports.Common;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Repositories;
using DevExpress.LookAndFeel;
using DevExpress.Printing;
using DevExpress.Utils;
using DevExpress.XtraPrinting;
using DevExpress.XtraReports.UI;
using DevExpress.XtraCharts;
using RalveDor.AppForms.Repo;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using UserControl = System.Windows.Controls.UserControl;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Panel = System.Windows.Controls.Panel;
using TextBox = System.Windows.Controls.TextBox;
using FontFamily = System.Windows.Media.FontFamily;
using TextAlignment = DevExpress.XtraPrinting.TextAlignment;
using FontStyle = System.Drawing.FontStyle;

namespace RalveDor.AppForms.Items
{
    public partial class FrmRegsAddQuick : FrmTmp
        {
        #region ═══════════════════ PDF Export Helpers ═══════════════════

        /// <summary>
        /// بناء الترويسة الكاملة بتصميم رسمي
        /// </summary>
        private ReportHeaderBand BuildFormalHeader(float pageW)
        {
            var headerBand = new ReportHeaderBand
            {
                HeightF = 132f,
                KeepTogether = true
            };

            // ── الشعار ──
            var logo = DaqiqCompanyIdentity.Logo();
            if (logo != null)
            {
                headerBand.Controls.Add(new XRPictureBox
                {
                    LocationF = new PointFloat(0, 5),
                    SizeF = new SizeF(120, 80),
                    Sizing = ImageSizeMode.StretchImage,
                    Image = logo
                });
            }

            // ── اسم الشركة + العنوان + الهاتف ──
            float compX = pageW - 300;
            // The company block is anchored to the rightmost 300 units of the page, while the logo
            // takes the leftmost 120.
            float compY = 5;

            headerBand.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(compX, compY),
                SizeF = new SizeF(300, 28),
                Font = new DevExpress.Drawing.DXFont("Tahoma", 14, FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleLeft,
                Text = GetCompanyName(),
                ForeColor = Color.FromArgb(41, 128, 185)
            });
            compY += 28;

            headerBand.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(compX, compY),
                SizeF = new SizeF(300, 42),
                Font = new DevExpress.Drawing.DXFont("Tahoma", 10, FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleLeft,
                Multiline = true,
                CanGrow = true,
                WordWrap = true,
                Text = GetCompanyContact(),
                ForeColor = Color.FromArgb(64, 64, 64)
            });
            compY += 22;

            // ── عنوان المستند (وسط) ──
            headerBand.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(pageW * 0.25f, 32),
                SizeF = new SizeF(pageW * 0.50f, 34),
                Font = new DevExpress.Drawing.DXFont("Tahoma", 18, FontStyle.Bold),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = GetRegHeadTypeName() + " الغاء",
                ForeColor = Color.FromArgb(52, 73, 94)
            });

            // ── معلومات القيد ──
            headerBand.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(pageW * 0.10f, 68),
                SizeF = new SizeF(pageW * 0.80f, 22),
                Font = new DevExpress.Drawing.DXFont("Tahoma", 10.5f, FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = string.Format("الرقم: {0}   |   التاريخ: {1:yyyy-MM-dd}   |   العملة: دولار",
                    TxtRegHeadCode.Text, dtCreatedDate.DateTime, GetFiscalYearLabel()),
                ForeColor = Color.FromArgb(64, 64, 64)
            });
            // Notes are cleaned and trimmed, and blank notes print as NotSpecified, so the
            // narration label never ends empty.
            string headerNotes = JournalNoteDisplay.Clean(TxtRegHeadNotes.Text).Trim();
            string headerNarration = string.IsNullOrWhiteSpace(headerNotes) ? LocalizationService.NotSpecified : headerNotes;
            headerBand.Controls.Add(new XRLabel
            {
                LocationF = new PointFloat(pageW * 0.10f, 92),
                SizeF = new SizeF(pageW * 0.80f, 20),
                Font = new DevExpress.Drawing.DXFont("Tahoma", 10, FontStyle.Regular),
                TextAlignment = TextAlignment.MiddleCenter,
                Text = "البيان: " + headerNarration,
                ForeColor = Color.FromArgb(64, 64, 64)
            });

            // ── خط فاصل ──
            headerBand.Controls.Add(new XRLine
            {
                LocationF = new PointFloat(0, 120),
                SizeF = new SizeF(pageW, 3),
                LineWidth = 2,
                ForeColor = Color.FromArgb(52, 73, 94)
            });

            return headerBand;
        }

        /// <summary>
        /// بناء ترويسة مختصرة
        /// </summary>
        private ReportHeaderBand BuildSimpleHeader(float pageW)
        {
            // This shorter header is used for continuation pages. Its lowest label ends at
            // 82+18=100, inside the height of 112.
            return new ReportHeaderBand
            {
                HeightF = 112f,
                KeepTogether = true,
                Controls =
                {
                    new XRLabel
                    {
                        LocationF = new PointFloat(0, 5),
                        SizeF = new SizeF(pageW, 22),
                        Font = new DevExpress.Drawing.DXFont("Segoe UI", 11, FontStyle.Bold),
                        TextAlignment = TextAlignment.MiddleCenter,
                        Text = "يتبع ... " + GetCompanyName()
                    },
                    new XRLabel
                    {
                        LocationF = new PointFloat(0, 32),
                        SizeF = new SizeF(pageW, 24),
                        Font = new DevExpress.Drawing.DXFont("Segoe UI", 13, FontStyle.Bold),
                        TextAlignment = TextAlignment.MiddleCenter,
                        Text = GetRegHeadTypeName() + " الغاء"
                    },
                    new XRLabel
                    {
                        LocationF = new PointFloat(0, 58),
                        SizeF = new SizeF(pageW, 20),
                        Font = new DevExpress.Drawing.DXFont("Segoe UI", 10.5f, FontStyle.Regular),
                        TextAlignment = TextAlignment.MiddleCenter,
                        Text = string.Format("الرقم: {0}   |   التاريخ: {1:yyyy-MM-dd}   |   العملة: دولار",
                            TxtRegHeadCode.Text, dtCreatedDate.DateTime, GetFiscalYearLabel())
                    },
                    new XRLabel
                    {
                        LocationF = new PointFloat(0, 82),
                        SizeF = new SizeF(pageW, 18),
                        Font = new DevExpress.Drawing.DXFont("Segoe UI", 10, FontStyle.Regular),
                        TextAlignment = TextAlignment.MiddleCenter,
                        Text = "المرفقات: " + GetCurrencyLabel()
                    }
                }
            };
        }

        /// <summary>
        /// بناء رأس الجدول (Page Header) مع عنواين الأعمدة
        /// </summary>
        private PageHeaderBand BuildPageHeader(float pageW, bool isFirst)
        {
            // isFirst selects the formal style: dark fill, white text and full borders. Otherwise
            // the header is white with only a bottom border. The cell weights must match
            // BuildDetailBand for the same mode so the header and detail columns line up.
            var ph = new PageHeaderBand { HeightF = isFirst ? 36f : 38f };

            var headerTable = new XRTable
            {
                LocationF = new PointFloat(0, 0),
                SizeF = new SizeF(pageW, isFirst ? 32f : 34f),
                Borders = isFirst ? BorderSide.All : BorderSide.Bottom,
                BorderWidth = 1,
                BackColor = isFirst ? Color.FromArgb(52, 73, 94) : Color.White,
                ForeColor = isFirst ? Color.White : Color.Black,
                Font = new DevExpress.Drawing.DXFont(
                           isFirst ? "Tahoma" : "Segoe UI",
                           isFirst ? 10 : 10.5f,
                           FontStyle.Bold),
                Padding = new PaddingInfo(4, 4, 2, 2),
                TextAlignment = TextAlignment.MiddleCenter,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes
            };

            var row = new XRTableRow { HeightF = isFirst ? 32f : 34f };
            // Weights are relative. The first mode sums to 8.15 and the other to 7.40, so at pageW
            // 815 in the first mode the debit column is 1.15/8.15*815 = 115 wide.
            row.Cells.Add(CreateHeaderCell("الحساب", 0.55, isFirst, TextAlignment.MiddleCenter));
            row.Cells.Add(CreateHeaderCell("رقم الحساب", isFirst ? 1.00 : 1.05, isFirst, TextAlignment.MiddleCenter));
            row.Cells.Add(CreateHeaderCell("الشرح", isFirst ? 2.10 : 2.20, isFirst, TextAlignment.MiddleLeft));
            row.Cells.Add(CreateHeaderCell("مدين", 1.15, isFirst, TextAlignment.MiddleLeft));
            row.Cells.Add(CreateHeaderCell("دائن", 1.15, isFirst, TextAlignment.MiddleLeft));
            row.Cells.Add(CreateHeaderCell("مركز تكلفة", isFirst ? 2.20 : 1.30, isFirst, TextAlignment.MiddleCenter));
            headerTable.Rows.Add(row);
            // The reversal runs only after all six cells are in the row, exactly as in
            // BuildDetailBand, so both tables end up in the same column order.
            ReverseTableLayout(headerTable);
            ph.Controls.Add(headerTable);

            return ph;
        }

        /// <summary>
        /// بناء صف بيان واحد (Detail Band)
        /// </summary>
        private DetailBand BuildDetailBand(float pageW, bool isLandscape)
        {
            var db = new DetailBand { HeightF = isLandscape ? 32f : 28f };

            var table = new XRTable
            {
                LocationF = new PointFloat(0, 0),
                SizeF = new SizeF(pageW, isLandscape ? 32f : 28f),
                Borders = isLandscape ? BorderSide.Left | BorderSide.Right | BorderSide.Bottom : BorderSide.None,
                BorderWidth = 1,
                Font = new DevExpress.Drawing.DXFont(
                           isLandscape ? "Tahoma" : "Segoe UI",
                           isLandscape ? 9 : 10,
                           FontStyle.Regular),
                Padding = new PaddingInfo(4, 4, 2, 2),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes
            };

            var row = new XRTableRow { HeightF = isLandscape ? 32f : 28f };

            row.Cells.Add(CreateDetailCell("VoucherLine.AccountName", 0.55, isLandscape, TextAlignment.MiddleCenter));
            row.Cells.Add(CreateDetailCell("AccountCode", isLandscape ? 1.00 : 1.05, isLandscape, TextAlignment.MiddleCenter));
            row.Cells.Add(CreateDetailCell("AccountName", isLandscape ? 2.10 : 2.20, isLandscape, TextAlignment.MiddleLeft));
            row.Cells.Add(CreateDetailCell("VoucherLine.Debit", 1.15, isLandscape, TextAlignment.MiddleLeft));
            row.Cells.Add(CreateDetailCell("VoucherLine.Credit", 1.15, isLandscape, TextAlignment.MiddleLeft));
            // The cost-centre column binds CostCenterDisplay in landscape and CostCenter
            // otherwise.
            row.Cells.Add(CreateDetailCell(isLandscape ? "VoucherLine.CostCenterDisplay" : "VoucherLine.CostCenter", isLandscape ? 2.20 : 1.30, isLandscape, TextAlignment.MiddleCenter));

            table.Rows.Add(row);
            ReverseTableLayout(table);
            db.Controls.Add(table);

            return db;
        }

        /// <summary>
        /// The bold flag only picks the font family and size; the text is bold in both cases.
        /// CanGrow is false, so the header height stays at the row height.
        /// </summary>
        private XRTableCell CreateHeaderCell(string text, double weight, bool bold, TextAlignment align)
        {
            return new XRTableCell
            {
                Text = text,
                Weight = weight,
                Font = new DevExpress.Drawing.DXFont(
                    bold ? "Tahoma" : "Segoe UI",
                    bold ? 10 : 10.5f,
                    FontStyle.Bold),
                TextAlignment = align,
                Multiline = true,
                WordWrap = true,
                CanGrow = false,
                Padding = new PaddingInfo(4, 4, 2, 2),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes
            };
        }

        /// <summary>
        /// unified only selects the font: Tahoma 9 when true, Segoe UI 10 otherwise.
        /// BuildDetailBand passes its isLandscape flag here.
        /// </summary>
        private XRTableCell CreateDetailCell(string expression, double weight, bool unified, TextAlignment align)
        {
            var cell = new XRTableCell
            {
                Weight = weight,
                Font = new DevExpress.Drawing.DXFont(unified ? "Tahoma" : "Segoe UI", unified ? 9 : 10, FontStyle.Regular),
                TextAlignment = ArabicReportLayoutHelper.NormalizeReportAlignment(expression, align),
                Multiline = true,
                WordWrap = true,
                CanGrow = true,
                Padding = new PaddingInfo(4, 4, 2, 2),
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes
            };
            // This runs after the alignment has already been normalized from the same expression
            // and the requested alignment.
            ArabicReportLayoutHelper.ApplyReportCellLayout(cell, expression, align);
            // The field name is wrapped in brackets for the expression, so "VoucherLine.Debit"
            // becomes "[VoucherLine.Debit]". It is evaluated on BeforePrint.
            cell.ExpressionBindings.Add(new ExpressionBinding("BeforePrint", "Text", "[" + expression + "]"));
            return cell;
        }

        private void ReverseTableLayout(XRTable table)
        {
            ArabicReportLayoutHelper.ReverseTable(table);
        }

        private float GetPrintableWidth(XtraReport report)
        {
            // The page width already follows the orientation and is used before the margins
            // come off. For example, a page width of 1100 with left and right margins of 50 each
            // leaves a printable width of 1000.
            float pageW = report.PageWidth;
            return pageW - report.Margins.Left - report.Margins.Right;
        }

        /// <summary>
        /// بناء تذييل الصفحة الأخيرة (إجماليات + توقيعات)
        /// </summary>
        private ReportFooterBand BuildFooter(float pageW, decimal totalDebit,
                                                     decimal totalCredit, bool isOfficial)
        {
            // The band height must cover the lowest control. The name row ends at 96+22=118 in the
            // official layout and at 120+22=142 otherwise.
            var footer = new ReportFooterBand
            {
                HeightF = isOfficial ? 126f : 150f,
                KeepTogether = true
            };

            float halfW = pageW / 2f;
            string fontFamily = isOfficial ? "Tahoma" : "Segoe UI";

            // The debit total sits in the right half and the credit total in the left half,
            // following right-to-left reading order.
            footer.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(halfW, 8, halfW, 24),
                Borders = BorderSide.All,
                BorderWidth = 1,
                Font = new DevExpress.Drawing.DXFont(fontFamily, 10.5f, FontStyle.Bold),
                Text = "إجمالي مدين: " + totalDebit.ToString("N2"),
                TextAlignment = TextAlignment.MiddleCenter
            });

            footer.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 8, halfW, 24),
                Borders = BorderSide.All,
                BorderWidth = 1,
                Font = new DevExpress.Drawing.DXFont(fontFamily, 10.5f, FontStyle.Bold),
                Text = "إجمالي دائن: " + totalCredit.ToString("N2"),
                TextAlignment = TextAlignment.MiddleCenter
            });

            // The balance test is strictly below 0.01. Debit 100.00 against credit 100.004 counts
            // as balanced, while 100.00 against 100.01 differs by exactly 0.01 and does not.
            string balanceText = Math.Abs(totalDebit - totalCredit) < 0.01m
                ? "تطابق محاسبي: القيد متوازن"
                : "فرق محاسبي: يلزم الرجوع إلى تدقيق القيد";

            footer.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, 40, pageW, 22),
                Font = new DevExpress.Drawing.DXFont(fontFamily, 10, FontStyle.Bold),
                Text = balanceText,
                TextAlignment = TextAlignment.MiddleCenter
            });

            if (isOfficial)
            {
                footer.Controls.Add(new XRLabel
                {
                    BoundsF = new RectangleF(0, 66, pageW, 22),
                    Font = new DevExpress.Drawing.DXFont("Tahoma", 9, FontStyle.Regular),
                    Text = "المستند صادر بصورة تجريبية ولا يمثل مستنداً محاسبياً نهائياً.",
                    TextAlignment = TextAlignment.MiddleCenter
                });
            }
            else
            {
                // حساب عرض ومواقع الأعمدة الأربعة لتمتد على كامل عرض الصفحة
                float sigY = 72;
                // There are four equal columns laid out from right to left, with the maker
                // rightmost. At pageW 760 each column is 190 wide, placed at x = 570, 380, 190 and
                // 0. A pageW below 580 makes the columns narrower than 145, which switches them to
                // the 8.5 font.
                float sigColW = pageW / 4f;

                footer.Controls.Add(CreateSignatureLabel(sigColW * 3, sigY, sigColW, LocalizationService.Maker));
                footer.Controls.Add(CreateSignatureLabel(sigColW * 2, sigY, sigColW, LocalizationService.AccountantApprover));
                footer.Controls.Add(CreateSignatureLabel(sigColW, sigY, sigColW, LocalizationService.Auditor));
                footer.Controls.Add(CreateSignatureLabel(0, sigY, sigColW, LocalizationService.FinancialManager));
            }

            string signedMaker = LocalizationService.NotSpecified;
            string signedApprover = LocalizationService.NotSpecified;
            // Signatories are read only for a saved voucher (RegHeadID > 0). For an unsaved one
            // the maker comes from CurrentUserFullName() and the approver stays NotSpecified.
            if (xRegs != null && xRegs.RegHeadID > 0)
            {
                var signatories = Regs.ReadJournalSignatories(xRegs.RegHeadID);
                signedMaker = string.IsNullOrWhiteSpace(signatories.MakerName) ? LocalizationService.NotSpecified : signatories.MakerName;
                if (!string.IsNullOrWhiteSpace(signatories.ApproverName))
                {
                    // The approval time is appended after " - " in yyyy-MM-dd HH:mm format only
                    // when ApprovedAt has a value.
                    signedApprover = signatories.ApproverName + (signatories.ApprovedAt.HasValue
                        ? " - " + signatories.ApprovedAt.Value.ToString("yyyy-MM-dd HH:mm")
                        : string.Empty);
                }
            }
            else
            {
                signedMaker = CurrentUserFullName();
            }

            // صف الأسماء أسفل التوقيعات
            footer.Controls.Add(new XRLabel
            {
                BoundsF = new RectangleF(0, isOfficial ? 96 : 120, pageW, 22),
                Font = new DevExpress.Drawing.DXFont(fontFamily, 9.5f, FontStyle.Regular),
                Text = "المعد: " + signedMaker + "   |   المراجع: " + signedApprover,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter
            });

            return footer;
        }

        private PageFooterBand BuildPageFooter(float pageW, bool isOfficial)
        {
            return DaqiqReportFooter.Build(pageW, new DaqiqReportFooter.FooterOptions { IsOfficial = !isOfficial });
        }

        private XRLabel CreateSignatureLabel(float x, float y, float w, string title)
        {
            // خط أصغر للأعمدة الضيقة
            float sigFont = w < 145f ? 8.5f : 9.5f;
            // The height of 38 holds two lines: the title and the signature rule.
            return new XRLabel
            {
                BoundsF = new RectangleF(x, y, w, 38),
                Font = new DevExpress.Drawing.DXFont("Tahoma", sigFont, FontStyle.Bold),
                Text = title + Environment.NewLine + "التوقيع: _______________",
                Multiline = true,
                RightToLeft = DevExpress.XtraReports.UI.RightToLeft.Yes,
                TextAlignment = TextAlignment.MiddleCenter
            };
        }

        private (decimal TotalDebit, decimal TotalCredit) SumAmounts(DataTable table)
        {
            decimal debit = 0, credit = 0;
            // A null or empty table yields (0, 0). Each row must have Debit and Credit columns,
            // because the DataRow indexer throws for a missing column. Null or non-numeric cells
            // add 0.
            if (table == null || table.Rows.Count == 0) return (0, 0);
            foreach (DataRow row in table.Rows)
            {
                debit += ToDecimalSafe(row["Debit"]);
                credit += ToDecimalSafe(row["Credit"]);
            }
            return (debit, credit);
        }

        /// <summary>
        /// This maps each account id to its code and name, first from the passed table and then
        /// from the voucher detail rows.
        /// </summary>
        private Dictionary<int, (string Code, string Name)> LoadSignatoriesByRegHead(DataTable table)
        {
            var result = new Dictionary<int, (string Code, string Name)>();
            // Rows from the passed table go in first, so the database query only runs for ids
            // those rows did not supply.
            FillSignatories(result, table);
            if (xRegs?.Dt_Details == null)
            {
                return result;
            }

            // Deleted rows are filtered out first, because reading a field of a deleted DataRow
            // throws. Ids of 0, ids that did not convert, ids already filled from the table, and
            // duplicates are all dropped.
            var referencedIds = xRegs.Dt_Details.Rows.Cast<DataRow>()
                .Where(row => row.RowState != DataRowState.Deleted)
                .Select(row => ToIntSafe(GetFirstColumnValue(row, "AccNumber", "SubAccID", "ChildCoa_ID")))
                .Where(id => id > 0 && !result.ContainsKey(id))
                .Distinct()
                .ToArray();

            // An empty id list returns here, so the IN clause below is never built with nothing
            // inside it.
            if (referencedIds.Length == 0)
            {
                return result;
            }

            var parameters = new System.Collections.Generic.List<MySql.Data.MySqlClient.MySqlParameter>(referencedIds.Length);
            var keys = new System.Collections.Generic.List<string>(referencedIds.Length);
            // Each id gets its own numbered Int32 parameter (@ParamAcc0, @ParamAcc1, ...). Only
            // those placeholder names are joined into the SQL text; the id values themselves never
            // are.
            for (int i = 0; i < referencedIds.Length; i++)
            {
                string key = "@ParamAcc" + i.ToString();
                keys.Add(key);
                parameters.Add(new MySql.Data.MySqlClient.MySqlParameter(key, MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = referencedIds[i] });
            }

            var detailLookup = new DataTable();
            string query = "SELECT chartofaccounts.ChildCoa_ID, chartofaccounts.ChildCoa_Code AS AccountCode, chartofaccounts.ChildCoa_Disc AS AccountName " +
                           "FROM chartofaccounts WHERE chartofaccounts.ChildCoa_ID IN (" + string.Join(",", keys) + ")";
            xRegs.xClsDb.GetData(query, parameters.ToArray(), detailLookup);
            // The lookup query aliases its columns to ChildCoa_ID, AccountCode and AccountName,
            // which are the first names FillSignatories tries.
            FillSignatories(result, detailLookup);
            return result;
        }

        private void FillSignatories(IDictionary<int, (string Code, string Name)> target, DataTable table)
        {
            if (target == null || table == null)
            {
                return;
            }

            foreach (DataRow row in table.Rows)
            {
                // The id columns are tried in the order ChildCoa_ID, AccNumber, SubAccID. A row
                // whose id is missing or not above 0 is skipped.
                int id = ToIntSafe(GetFirstColumnValue(row, "ChildCoa_ID", "AccNumber", "SubAccID"));
                if (id <= 0)
                {
                    continue;
                }

                string code = ToTrimmedString(GetFirstColumnValue(row, "AccountCode", "ChildCoa_Code", "Code"));
                string name = ToTrimmedString(GetFirstColumnValue(row, "AccountName", "AccName", "Name"));
                // The indexer overwrites any earlier entry, so for a repeated id the last row read
                // wins.
                target[id] = (code, name);
            }
        }

        private object GetFirstColumnValue(DataRow row, params string[] columnNames)
        {
            if (row == null || columnNames == null)
            {
                return null;
            }

            foreach (string columnName in columnNames)
            {
                // The first column that exists is returned even when it holds DBNull. The lookup
                // does not fall through to later names, so the callers then turn that null into 0
                // or an empty string.
                if (!string.IsNullOrWhiteSpace(columnName) && row.Table.Columns.Contains(columnName))
                {
                    return row[columnName];
                }
            }

            return null;
        }

        private int ToIntSafe(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            try
            {
                // Convert.ToInt32 rounds a double to the nearest even value, so 2.5 gives 2 and
                // 3.5 gives 4. Text that does not parse, or a value beyond Int32 range, gives 0.
                // Any other exception type still propagates.
                return Convert.ToInt32(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return 0;
            }
        }

        private decimal ToDecimalSafe(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            try
            {
                return Convert.ToDecimal(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return 0;
            }
        }

        private string ToTrimmedString(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return string.Empty;
            }

            // A null result from Convert.ToString becomes an empty string, so callers never
            // receive null.
            return Convert.ToString(value)?.Trim() ?? string.Empty;
        }

        // ── دوال معلومات الشركة ──

        private string GetCompanyName()
        {
            try
            {
                // Reading the settings can throw ConfigurationErrorsException when the config file
                // is broken. That case, and a blank name, both fall back to "RalveDor".
                if (!string.IsNullOrWhiteSpace(global::App.AppSettings2.Default.ComName))
                    return global::App.AppSettings2.Default.ComName;
            }
            catch (ConfigurationErrorsException)
            {
                // تجاهل — ستُستخدم القيمة الاحتياطية
            }
            return "RalveDor";
        }

        private string GetCompanyContact()
        {
            try
            {
                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(global::App.AppSettings2.Default.ComAddress))
                    parts.Add(global::App.AppSettings2.Default.ComAddress);
                if (!string.IsNullOrWhiteSpace(global::App.AppSettings2.Default.ComPhone))
                    parts.Add("هاتف: " + global::App.AppSettings2.Default.ComPhone);
                // Address and phone go on separate lines, and the label can grow past its height
                // of 42. If both are blank, NotSpecified is shown.
                return parts.Count > 0 ? string.Join(Environment.NewLine, parts) : LocalizationService.NotSpecified;
            }
            catch (ConfigurationErrorsException)
            {
                return LocalizationService.NotSpecified;
            }
        }

        #endregion
        
        #region ═══════════════════ Post-Window-Load Operations ═══════════════════

            /// <summary>
            /// The WPF surface is used when one exists; otherwise printing goes through the form's
            /// own print path.
            /// </summary>
            public void PrintLoadedRegPreferSurface()
            {
                if (_wpfSurface != null)
                {
                    _wpfSurface.PrintLoadedRegFromOutside();
                    return;
                }

                PrintRegFromOutside();
            }

            /// <summary>تصدير قيد من قاعدة البيانات إلى PDF بدون واجهة.</summary>
            public static bool ExportRegPdfHeadless(int regHeadId, string path)
            {
                // An invalid id or a blank path returns false before any form is created.
                if (regHeadId <= 0 || string.IsNullOrWhiteSpace(path))
                {
                    return false;
                }

                FrmRegsAddQuick frmReg = null;
                try
                {
                    // The form is never shown. It is disposed in finally whether the export
                    // succeeds or throws. There is no catch block here, so load and export
                    // exceptions reach the caller.
                    frmReg = new FrmRegsAddQuick();
                    frmReg.RegHeadID = regHeadId;
                    frmReg.IsEditMode = true;
                    frmReg.LoadRegForEdit(regHeadId);
                    return frmReg.ExportLoadedRegPdfPreferSurface(path);
                }
                finally
                {
                    try
                    {
                        // ObjectDisposedException and InvalidOperationException raised during
                        // disposal are swallowed, so they cannot replace the method's result or
                        // its original exception.
                        if (frmReg != null && !frmReg.IsDisposed)
                        {
                            frmReg.Dispose();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // الشكل مغلق بالفعل
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            /// <summary>
            /// يصدّر القيد المحمّل في هذه النافذة مباشرة إلى PDF بدون الحاجة إلى نافذة عرض التقرير.
            /// </summary>
            public bool ExportLoadedRegPdfPreferSurface(string path)
            {
                if (_wpfSurface != null)
                {
                    return _wpfSurface.ExportLoadedRegPdfFromOutside(path);
                }

                return ExportLoadedRegPdf(path);
            }

            /// <summary>
            /// طباعة قيد فعلي بالاعتماد على رقم القيد فقط.
            /// </summary>
            public static bool PrintRegHeadless(int regHeadId)
            {
                if (regHeadId <= 0)
                {
                    return false;
                }

                FrmRegsAddQuick frmReg = null;
                try
                {
                    frmReg = new FrmRegsAddQuick();
                    frmReg.RegHeadID = regHeadId;
                    frmReg.IsEditMode = true;
                    frmReg.LoadRegForEdit(regHeadId);
                    frmReg.PrintLoadedRegPreferSurface();
                    // The method returns true once the print call returns without throwing. A
                    // failure is logged, shown in an error dialog with the voucher id, and then
                    // returns false.
                    return true;
                }
                catch (Exception ex)
                {
                    DaqiqErrorHandling.TryLogException(
                        ex,
                        DaqiqErrorCategory.Reporting,
                        LocalizationService.JournalEntryPrintFailed,
                        LocalizationService.ErrorTitle,
                        null,
                        LocalizationService.JournalPrintHeadless + regHeadId.ToString(CultureInfo.InvariantCulture) + LocalizationService.JournalPrintRawSqlSuffix,
                        null,
                        null,
                        null,
                        DaqiqErrorSeverity.Error);
                    DaqiqDialogs.ErrorFromException(
                        null,
                        LocalizationService.ErrorTitle,
                        LocalizationService.JournalEntryPrintFailed + regHeadId.ToString(CultureInfo.InvariantCulture) + LocalizationService.JournalCheckPrinter,
                        LocalizationService.ClsMsgCaption1,
                        ex);
                    return false;
                }
                finally
                {
                    try
                    {
                        if (frmReg != null && !frmReg.IsDisposed)
                        {
                            frmReg.Dispose();
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                        // الشكل مغلق بالفعل
                    }
                    catch (InvalidOperationException)
                    {
                    }
                }
            }

            /// <summary>تحميل قيد موجود للتعديل.</summary>
            public void InitEditRegFromOutside(int regId)
            {
                // RegHeadID is set before loading, and LoadRegAsync prefers RegHeadID over its
                // argument whenever it is positive.
                RegHeadID = regId;
                IsEditMode = true;
                this.Text = LocalizationService.JournalWindowEditTitle;
                LoadRegForEdit(regId);
            }

        /// <summary>
        /// تحميل بيانات قيد موجود.
        /// </summary>
        public async void LoadRegForEdit(int regId)
        {
            await LoadRegAsync(regId, default);
        }

        /// <summary>
        /// يعيد حالة الشاشة إلى قيد جديد.
        /// </summary>
        public void InitNewReg()
        {
            // The id and mode are cleared before either reset path runs, so both paths start from
            // the new-entry state.
            RegHeadID = 0;
            IsEditMode = false;
            Text = LocalizationService.JournalWindowNewTitle;
            if (_wpfSurface != null)
            {
                _wpfSurface.ResetForNewVoucher();
                return;
            }

            AddNewRegister(false, false);
        }

#if REGSADDQUICK_LOADREG_COPY // repeats LoadRegAsync of FrmRegsAddQuick.LoadAndSave.cs (same signature); this copy names grids and a voucher cache the form does not have; one copy is built
        private async Task LoadRegAsync(int regId, CancellationToken ct)
        {
            // The buttons stay disabled and the wait cursor stays on for the whole load. The
            // nested finally restores both even if the navigation refresh throws.
            var btnParent = this.xButtonsObj;
            btnParent?.FToggleControlsButton(false);

            var prevCursor = this.Cursor;
            this.Cursor = Cursors.WaitCursor;
            try
            {
                TryShowWpfSurface();
                // Both grids are set read-only before any voucher data is put into them.
                await GridAuditLocking.setAllTheGridRowsReadOnlyAsync(this, Gr_MainRegsTransactionsNew, ct: ct);
                await GridAuditLocking.setAllTheGridRowsReadOnlyAsync(this, Gr2, ct: ct);

                // A positive RegHeadID wins over regId. If neither is positive, the form resets to
                // a new entry, and the finally block still refreshes navigation and re-enables the
                // buttons.
                int regHeadId = RegHeadID > 0 ? RegHeadID : regId;
                if (regHeadId <= 0)
                {
                    AddNewRegister(false, false);
                    return;
                }

                // Header fields are taken from the cache only when a snapshot exists and the date
                // editor exists; otherwise they are left unchanged here.
                var cached = RegVoucherMemoryCache.TryGetHeadSnapshot(regHeadId);
                if (cached != null && dtCreatedDate != null)
                {
                    dtCreatedDate.DateTime = cached.RegHeadDate;
                    this.xPub_VhNumber = cached.RegHeadCode.ToString();
                    TxtRegHeadCode.Text = this.xPub_VhNumber;
                    this.xRegHeadDescPub = cached.Notes ?? string.Empty;
                    TxtRegHeadNotes.Text = this.xRegHeadDescPub;
                }

                // Details come from the cache when present. Otherwise they are loaded from the
                // database and stored, so a later load of the same id skips the query.
                var cachedDetails = RegVoucherMemoryCache.TryGetDetails(regHeadId);
                if (cachedDetails?.TableDetails != null)
                {
                    xRegs.Dt_Details = cachedDetails.TableDetails;
                }
                else
                {
                    xRegs.xPub_RegHeadID = regHeadId;
                    await xRegs.ViewItemsVouchersDAsync(regHeadId);
                    RegVoucherMemoryCache.StoreDetails(regHeadId, xRegs.Dt_Details);
                }

                if (_wpfSurface != null)
                {
                    _wpfSurface.LoadVoucherDetails(xRegs.Dt_Details);
                }
                else
                {
                    DisplayRegDetails(xRegs.Dt_Details);
                }
            }
            catch (Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    LocalizationService.ClsMsgJournalEditLoadFailed,
                    LocalizationService.ErrorTitle,
                    null,
                    LocalizationService.JournalLoadEditPrefix + regId.ToString(CultureInfo.InvariantCulture) + LocalizationService.JournalLoadFlushSuffix,
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                DaqiqDialogs.ComfirmMessageBox(LocalizationService.ClsMsgJournalEditLoadFailed, LocalizationService.ErrorTitle);
            }
            finally
            {
                try
                {
                    // ConfigureAwait(true) keeps the continuation on the UI thread, which the
                    // inner finally needs because it touches the buttons and Cursor.
                    await this.RefreshNavigationAsync(getIdx: true, isNewReg: false, ct: ct).ConfigureAwait(true);
                }
                finally
                {
                    btnParent?.FToggleControlsButton(true);
                    this.Cursor = prevCursor;
                }
            }
        }
#endif

        /// <summary>
        /// DateTime.MinValue is treated as an unset date, so an editor holding no date yields the
        /// current time.
        /// </summary>
        private DateTime GetCreatedDateOrNow()
        {
            DateTime createdDate = dtCreatedDate.DateTime;
            if (createdDate != DateTime.MinValue)
            {
                return createdDate;
            }

            return DateTime.Now;
        }

        #endregion
    }
}
