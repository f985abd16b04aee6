/*
 * Drives the journal-entry detail grid in two modes chosen by UseQuickMode. In normal mode, each
 * row holds an account, a debit and a credit. AddNewRowDefaults, NormalizeNettingCells and
 * ValidateRowAmounts fill and check rows, and UpdateBalanceStatus compares the debit and credit
 * totals. In quick mode, BuildGridColumns rebuilds the grid over the Dt_Quick table from
 * CreateQuickTable, with two account columns and one amount, and SetNewRowDefaults,
 * RefreshTotalsOnAmountChange and RecalculateTotals take over. ValidateEntries checks every line
 * before saving, while PopulateRegHeadTypes and OnRegHeadTypeChanged keep the entry type, the
 * xRegs object and the displayed code in step.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Drawing;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Base;
using RalveDor.Classes;
using RalveDor.Classes.Classes_General;
using RalveDor.AppClasses.SystemTools;
using static RalveDor.Classes.Classes_General.ClsStatic;

namespace RalveDor.AppForms.Items
{
    /// <summary>
    /// شاشة إضافة قيود يومية سريع - نسخة مبسطة وأسرع
    /// </summary>
    public partial class FrmRegsAddQuick : FrmTmp
    {
        /// <summary>
        /// Fills a new normal-mode row with an empty account, zero debit and credit, and empty
        /// text, then refreshes the balance labels so the new row counts at once.
        /// </summary>
        private void AddNewRowDefaults(object sender, InitNewRowEventArgs e)
        {
            if (UseQuickMode) return; // غير مستخدم في الوضع السريع

            GridView view = sender as GridView;
            DataRow row = view?.GetDataRow(e.RowHandle);
            if (row != null)
            {
                row[Localization2.UiStrings.BFe()] = DBNull.Value;
                row[Localization2.UiStrings.WX()] = 0;
                row[Localization2.UiStrings.Ww()] = 0;
                row[Localization2.UiStrings.Wx()] = string.Empty;
                // The cost-center column is optional in this table, so it is only written when
                // present; a resolved id of zero or less becomes DBNull rather than a fake id.
                if (row.Table.Columns.Contains(Localization2.UiStrings.adK()))
                {
                    int? dsDefault = GetResolvedCostCenterId();
                    row[Localization2.UiStrings.adK()] = (dsDefault.HasValue && dsDefault.Value > 0) ? (object)dsDefault.Value : DBNull.Value;
                }
                // This is the same string used as the name of type 3 in PopulateRegHeadTypes,
                // which is also the default type for new entries.
                row[Localization2.UiStrings.bFt()] = Localization2.UiStrings.EW();
                // Row order is one past the view's current RowCount; for example, with 3 rows
                // already counted the new row gets 4.
                row[Localization2.UiStrings.bFU()] = view.RowCount + 1;
            }
            UpdateBalanceStatus();
        }

        /// <summary>
        /// Keeps a normal-mode line from carrying a negative amount or both sides at once, whenever
        /// the debit or credit cell changes; any other column only triggers the balance refresh.
        /// </summary>
        private void NormalizeNettingCells(object sender, CellValueChangedEventArgs e)
        {
            // _isNettingGridCells is the re-entry guard: the SetRowCellValue calls below raise
            // CellValueChanged again, and without the flag this handler would recurse on its own
            // writes.
            if (UseQuickMode || _isNettingGridCells) return; // غير مستخدم في الوضع السريع

            GridView view = sender as GridView;
            if (view == null) return;

            // Clears column errors left by ValidateRowAmounts so a corrected value is not still
            // flagged.
            view.ClearColumnErrors();

            if (e.Column.FieldName == Localization2.UiStrings.WX() || e.Column.FieldName == Localization2.UiStrings.Ww())
            {
                _isNettingGridCells = true;
                try
                {
                    decimal deb = DaqiqDecimalPrecision.ToDecimalOrZero(view.GetRowCellValue(e.RowHandle, Localization2.UiStrings.WX()));
                    decimal cre = DaqiqDecimalPrecision.ToDecimalOrZero(view.GetRowCellValue(e.RowHandle, Localization2.UiStrings.Ww()));
                    // A negative entry is forced to zero in both the local value and the cell; for
                    // example, debit -30 becomes 0 before the both-sides check runs.
                    if (deb < 0)
                    {
                        deb = 0;
                        view.SetRowCellValue(e.RowHandle, Localization2.UiStrings.WX(), 0m);
                    }
                    if (cre < 0)
                    {
                        cre = 0;
                        view.SetRowCellValue(e.RowHandle, Localization2.UiStrings.Ww(), 0m);
                    }
                    // When both sides are positive, the pair is handed to
                    // JournalLineNettingHelper.NormalizeDebitCredit by reference, and whatever it
                    // returns is written back to both cells.
                    if (deb > 0 && cre > 0)
                    {
                        JournalLineNettingHelper.NormalizeDebitCredit(ref deb, ref cre, 6);
                        view.SetRowCellValue(e.RowHandle, Localization2.UiStrings.WX(), deb);
                        view.SetRowCellValue(e.RowHandle, Localization2.UiStrings.Ww(), cre);
                    }
                }
                finally
                {
                    // Reset in finally so an exception during netting cannot leave the guard set
                    // and silently disable this handler.
                    _isNettingGridCells = false;
                }
            }

            UpdateBalanceStatus();
        }

        /// <summary>
        /// Row-level check that the grid runs before committing a row; it stops at the first failed
        /// rule and marks the offending columns.
        /// </summary>
        private void ValidateRowAmounts(object sender, ValidateRowEventArgs e)
        {
            // In quick mode every row is accepted here, since this handler stays attached after
            // BuildGridColumns.
            if (UseQuickMode)
            {
                e.Valid = true;
                return;
            }

            GridView view = sender as GridView;
            DataRow row = view?.GetDataRow(e.RowHandle);
            if (row == null) return;

            // DBNull is read as 0, so an empty account cell fails the account check below the same
            // way as an explicit zero.
            int account = row[Localization2.UiStrings.BFe()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.BFe()]);
            decimal debit = row[Localization2.UiStrings.WX()] == DBNull.Value ? 0 : Convert.ToDecimal(row[Localization2.UiStrings.WX()]);
            decimal credit = row[Localization2.UiStrings.Ww()] == DBNull.Value ? 0 : Convert.ToDecimal(row[Localization2.UiStrings.Ww()]);

            // التحقق من وجود حساب
            if (account <= 0)
            {
                e.Valid = false;
                view.SetColumnError(view.Columns[Localization2.UiStrings.BFe()], Messages.MessageTexts.Dw());
                return;
            }

            // التحقق من أن القيمة إما مدين أو دائن
            if (debit < 0 || credit < 0)
            {
                e.Valid = false;
                string negMsg = Messages.MessageTexts.DX();
                view.SetColumnError(view.Columns[Localization2.UiStrings.WX()], negMsg);
                view.SetColumnError(view.Columns[Localization2.UiStrings.Ww()], negMsg);
                return;
            }

            bool hasDebit = debit > 0;
            bool hasCredit = credit > 0;

            // A row with, say, debit 50 and credit 20 is rejected; a row with both at zero passes
            // here and is left to ValidateEntries.
            if (hasDebit && hasCredit)
            {
                e.Valid = false;
                string dbCrMsg = Messages.MessageTexts.Dx();
                view.SetColumnError(view.Columns[Localization2.UiStrings.WX()], dbCrMsg);
                view.SetColumnError(view.Columns[Localization2.UiStrings.Ww()], dbCrMsg);
            }
        }

        /// <summary>
        /// NoAction stops the grid from showing its own error dialog for an invalid row, so the
        /// column errors set in ValidateRowAmounts are the only feedback.
        /// </summary>
        private void SetRowExceptionMode(object sender, InvalidRowExceptionEventArgs e)
        {
            e.ExceptionMode = DevExpress.XtraEditors.Controls.ExceptionMode.NoAction;
        }

        /// <summary>
        /// Routes any row-object change to the totals routine of the active mode.
        /// </summary>
        private void OnRowObjectChanged(object sender, RowObjectEventArgs e)
        {
            if (UseQuickMode)
            {
                RecalculateTotals();
            }
            else
            {
                UpdateBalanceStatus();
            }
        }

        /// <summary>
        /// حساب وعرض التوازن
        /// </summary>
        private void UpdateBalanceStatus()
        {
            // Sums debit and credit over every data row except the new-item row, treating
            // unreadable values as zero through ToDecimalOrZero.
            decimal totalDebit = 0;
            decimal totalCredit = 0;

            for (int i = 0; i < AccountGrid.DataRowCount; i++)
            {
                if (!AccountGrid.IsNewItemRow(i))
                {
                    totalDebit += DaqiqDecimalPrecision.ToDecimalOrZero(AccountGrid.GetRowCellValue(i, Localization2.UiStrings.WX()));
                    totalCredit += DaqiqDecimalPrecision.ToDecimalOrZero(AccountGrid.GetRowCellValue(i, Localization2.UiStrings.Ww()));
                }
            }

            lblTotalDebit.Text = DaqiqGridDecimalFormatHelper.FormatValue(totalDebit);
            lblTotalCredit.Text = DaqiqGridDecimalFormatHelper.FormatValue(totalCredit);

            decimal difference = totalDebit - totalCredit;

            // Differences up to 0.01 count as balanced; for example, 100.005 against 100 shows
            // green, while 100.02 against 100 shows red with 0.02.
            if (Math.Abs(difference) > 0.01m)
            {
                // The sign picks the suffix: a positive difference (debit larger) appends baN, a
                // negative one appends bam, and both show the absolute amount.
                lblBalanceStatus.Text = difference > 0
                    ? Messages.MessageTexts.DY() + DaqiqGridDecimalFormatHelper.FormatValue(Math.Abs(difference)) + Localization2.UiStrings.baN()
                    : Messages.MessageTexts.DY() + DaqiqGridDecimalFormatHelper.FormatValue(Math.Abs(difference)) + Localization2.UiStrings.bam();
                lblBalanceStatus.Appearance.ForeColor = Color.Red;
            }
            else
            {
                lblBalanceStatus.Text = Localization2.UiStrings.DWW();
                lblBalanceStatus.Appearance.ForeColor = Color.Green;
            }
        }

        /// <summary>
        /// التحقق من صحة البيانات قبل الحفظ
        /// </summary>
        private bool ValidateEntries()
        {
            // Counts only lines that carry data and pass every rule; the count decides the
            // two-line minimum at the end.
            int validLinesCount = 0;
            
            for (int i = 0; i < AccountGrid.DataRowCount; i++)
            {
                if (AccountGrid.IsNewItemRow(i)) continue;

                var row = AccountGrid.GetDataRow(i);
                if (row == null) continue;

                // Reads the normal-mode account, debit and credit columns, with DBNull treated as
                // zero in each.
                int account = row[Localization2.UiStrings.BFe()] == DBNull.Value ? 0 : Convert.ToInt32(row[Localization2.UiStrings.BFe()]);
                decimal debit = row[Localization2.UiStrings.WX()] == DBNull.Value ? 0 : Convert.ToDecimal(row[Localization2.UiStrings.WX()]);
                decimal credit = row[Localization2.UiStrings.Ww()] == DBNull.Value ? 0 : Convert.ToDecimal(row[Localization2.UiStrings.Ww()]);

                // في الوضع السريع: تجاهل الأسطر الفارغة تماماً (لا حساب، لا قيم)
                // هذا يسمح بترك سطور فارغة في الجدول بدون أخطاء
                if (account <= 0 && debit == 0 && credit == 0)
                {
                    continue; // ✅ سطر فارغ تماماً - تجاهله بدون خطأ وبدون حساب
                }

                // نتحقق فقط من الأسطر التي فيها بيانات
                
                bool debitInvalid = debit < 0;
                bool creditInvalid = credit < 0;
                bool hasDebit = debit > 0;
                bool hasCredit = credit > 0;

                // A data line fails if it has no account, a negative amount, neither side, or both
                // sides; for example, an account with debit 0 and credit 0 fails as having
                // neither.
                if (account <= 0 || debitInvalid || creditInvalid || (!hasDebit && !hasCredit) || (hasDebit && hasCredit))
                {
                    // The message is formatted with i + 1 so the user sees a 1-based line number,
                    // and the first bad line ends the check.
                    MessageBox.Show(
                        string.Format(Messages.MessageTexts.Dy(), i + 1),
                        Messages.MessageTexts.DZ(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }

                validLinesCount++;
            }

            // التحقق من أن القيد فيه سطرين على الأقل
            if (validLinesCount < 2)
            {
                MessageBox.Show(
                    Messages.MessageTexts.Dz(),
                    Messages.MessageTexts.DZ(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            return true;
        }

        /// <summary>
        /// تحميل نوع القيد مع إخفاء الأنواع الخاصة
        /// </summary>
        private void PopulateRegHeadTypes()
        {
            // جميع الأنواع
            var allTypes = new List<ValueAndID>()
            {
                new ValueAndID(){ID = 1, Name = Localization2.UiStrings.EV()},
                new ValueAndID(){ID = 2, Name = Localization2.UiStrings.Ev()},
                new ValueAndID(){ID = 3, Name = Localization2.UiStrings.EW()},
                new ValueAndID(){ID = 4, Name = Localization2.UiStrings.Ew()},
                new ValueAndID(){ID = 5, Name = Localization2.UiStrings.EX()},
                new ValueAndID(){ID = 6, Name = Localization2.UiStrings.Ex()},
                new ValueAndID(){ID = 7, Name = Localization2.UiStrings.EY()},
                new ValueAndID(){ID = 8, Name = Localization2.UiStrings.Ob()},
                new ValueAndID(){ID = 9, Name = Localization2.UiStrings.OC()},
                new ValueAndID(){ID = 10, Name = Localization2.UiStrings.Oc()},
                new ValueAndID(){ID = 11, Name = Localization2.UiStrings.OD()},
                new ValueAndID(){ID = 71, Name = Localization2.UiStrings.Od()},
                new ValueAndID(){ID = 72, Name = Localization2.UiStrings.OE()},
                new ValueAndID(){ID = 73, Name = Localization2.UiStrings.Oe()}
            };

            // إذا كان قيد جديد: إخفاء الأنواع الخاصة (6-11, 71-73)
            if (!IsEditMode && xRegs.RegHeadID == 0)
            {
                // قيد جديد
                int[] hiddenTypes = { 6, 7, 8, 9, 10, 11, 71, 72, 73 }; // أنواع خاصة لا يتم إضافتها يدوياً
                // For a new entry (not edit mode and RegHeadID 0) types 6-11 and 71-73 are
                // filtered out, leaving IDs 1 to 5.
                var visibleTypes = allTypes.Where(t => !hiddenTypes.Contains(t.ID)).ToList();
                // An existing entry gets the full list so its stored type, even a hidden one,
                // still resolves to a name.
                LkpRegHeadType.Properties.DataSource = visibleTypes;
            }
            else
            {
                // تعديل قيد موجود: عرض جميع الأنواع
                LkpRegHeadType.Properties.DataSource = allTypes;
            }

            // إعداد العرض
            LkpRegHeadType.Properties.DisplayMember = Localization2.UiStrings.gN();
            // The display and value members must name ValueAndID properties, because the lookup
            // binds to those objects.
            LkpRegHeadType.Properties.ValueMember = Localization2.UiStrings.bWi();
            LkpRegHeadType.Properties.ShowFooter = false;

            // إعدادات الأعمدة
            var lookup = LkpRegHeadType;
            if (lookup != null)
            {
                // Columns are generated from the data source just set, so this call has to follow
                // the DataSource assignment for the column lookups below to find anything.
                lookup.Properties.PopulateViewColumns();
                lookup.Properties.PopupFormSize = new Size(175, 250);

                var view = lookup.Properties.View;
                if (view != null)
                {
                    view.OptionsView.ShowColumnHeaders = true;
                    
                    // إخفاء عمود ValueMember
                    var valueMemberColumn = view.Columns[Localization2.UiStrings.bWi()];
                    // The ID column is hidden so only the name shows in the popup.
                    if (valueMemberColumn != null)
                    {
                        valueMemberColumn.Visible = false;
                    }
                    
                    var nameColumn = view.Columns[Localization2.UiStrings.gN()];
                    if (nameColumn != null)
                    {
                        nameColumn.Caption = Localization2.UiStrings.DSj();
                        nameColumn.Visible = true;
                        nameColumn.Width = 150;
                    }
                    
                    DaqiqUiPerformanceHelper.SafeBestFitColumns(view, Messages.MessageTexts.DW(), 80);
                }
            }

            // قيمة افتراضية للقيود الجديدة
            if (!IsEditMode && xRegs.RegHeadID == 0)
            {
                // New entries start on type 3, and a code is generated for it right away so the
                // code box is never blank.
                LkpRegHeadType.EditValue = 3;
                xRegs.GenerateNewRegCode();
                TxtRegHeadCode.Text = xRegs.RegHeadCode;
            }
        }

        /// <summary>
        /// عند تغيير نوع القيد
        /// </summary>
        private void OnRegHeadTypeChanged(object sender, EventArgs e)
        {
            // Reacts to a type change by updating xRegs.RegHeadType and regenerating the entry
            // code, asking before replacing the code of a saved entry.
            if (LkpRegHeadType.EditValue == null) return;

            var selectedType = LkpRegHeadType.GetSelectedDataRow() as ValueAndID;
            if (selectedType != null)
            {
                // The old type and the displayed code are captured first so a declined change can
                // restore both.
                int oldTypeId = xRegs.RegHeadType;
                string previousDisplayCode = TxtRegHeadCode.Text;

                // While _suppressRegTypeCodePrompt is set, only the type is stored; the displayed
                // code, if not blank, is copied back into xRegs instead of being regenerated.
                if (_suppressRegTypeCodePrompt)
                {
                    xRegs.RegHeadType = selectedType.ID;
                    if (!string.IsNullOrWhiteSpace(previousDisplayCode))
                    {
                        xRegs.RegHeadCode = previousDisplayCode;
                    }
                    return;
                }

                /* Assign type then recalculate code */
                xRegs.RegHeadType = selectedType.ID;
                // GenerateNewRegCode uses the type assigned just above, so that assignment has to
                // come first.
                xRegs.GenerateNewRegCode();
                string newCode = xRegs.RegHeadCode;

                // إذا تغيير الرمز ووجدنا قيد موجود، اسأل عن التأكيد
                if (previousDisplayCode != newCode && IsEditMode && xRegs.RegHeadID > 0)
                {
                    var result = MessageBox.Show(
                        Messages.MessageTexts.dA() + previousDisplayCode + Messages.MessageTexts.da() + newCode + Messages.MessageTexts.dB(),
                        Messages.MessageTexts.db(), MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    
                    if (result == DialogResult.Yes)
                    {
                        TxtRegHeadCode.Text = newCode;
                    }
                    else
                    {
                        // رجوع للقيمة القديمة: أعد ضبط النوع والرمز معاً
                        xRegs.RegHeadType = oldTypeId;
                        xRegs.RegHeadCode = previousDisplayCode;
                        LkpRegHeadType.EditValue = oldTypeId;
                        TxtRegHeadCode.Text = previousDisplayCode;
                    }
                }
                else
                {
                    TxtRegHeadCode.Text = newCode;
                }
            }
        }

        /// <summary>
        /// الحصول على اسم نوع القيد
        /// </summary>
        private string GetSelectedTypeName()
        {
            // Resolves the selected type's name from the bound list; an ID not in the list returns
            // the ID as text.
            var list = LkpRegHeadType?.Properties?.DataSource as List<ValueAndID>;
            if (list != null)
            {
                if (int.TryParse(LkpRegHeadType?.EditValue?.ToString(), out var id))
                {
                    return list.FirstOrDefault(t => t.ID == id)?.Name ?? id.ToString();
                }
            }
            
            // Falls back to the lookup's own text when the source is not a ValueAndID list or
            // EditValue does not parse as an int.
            return LkpRegHeadType?.Text ?? string.Empty;
        }



        /// <summary>
        /// تهيئة DataTable للوضع السريع
        /// </summary>
        private void CreateQuickTable()
        {
            // The quick-mode table has six columns: two integer columns that BuildGridColumns
            // binds to the same account lookup, a decimal amount, text, an integer cost center and
            // an integer order.
            Dt_Quick = new DataTable(Messages.MessageTexts.dC());
            Dt_Quick.Columns.Add(Messages.MessageTexts.DL(), typeof(int));
            Dt_Quick.Columns.Add(Messages.MessageTexts.Dl(), typeof(int));
            Dt_Quick.Columns.Add(Localization2.UiStrings.Yh(), typeof(decimal));
            Dt_Quick.Columns.Add(Localization2.UiStrings.Wx(), typeof(string));
            Dt_Quick.Columns.Add(Localization2.UiStrings.adK(), typeof(int));
            Dt_Quick.Columns.Add(Localization2.UiStrings.bFU(), typeof(int));
        }

        /// <summary>
        /// فصل الأحداث من الشبكة
        /// </summary>
        private void DetachGridHandlers()
        {
            // فصل أحداث الوضع السريع
            AccountGrid.InitNewRow -= SetNewRowDefaults;
            // Removing a handler that was never attached has no effect, so this can run before
            // every rebuild and prevents double subscription.
            AccountGrid.CellValueChanged -= RefreshTotalsOnAmountChange;

            // فصل أحداث الوضع الطبيعي
            AccountGrid.InitNewRow -= AddNewRowDefaults;
            AccountGrid.CellValueChanged -= NormalizeNettingCells;
            AccountGrid.ValidateRow -= ValidateRowAmounts;
            AccountGrid.InvalidRowException -= SetRowExceptionMode;
        }

        /// <summary>
        /// بناء الجدول للوضع السريع
        /// </summary>
        private void BuildGridColumns()
        {
            // Handlers are detached and the data source cleared before the columns are cleared, so
            // no grid events fire against a half-built column set.
            DetachGridHandlers();
            DetailsGrid.DataSource = null;

            var view = AccountGrid;
            view.Columns.Clear();

            // إعدادات العرض
            view.Appearance.HeaderPanel.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            view.Appearance.Row.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
            // The new-item row sits at the top, and the totals loops skip it with IsNewItemRow.
            view.OptionsView.NewItemRowPosition = NewItemRowPosition.Top;
            view.NewItemRowText = Messages.MessageTexts.dc();
            view.OptionsView.ShowGroupPanel = false;

            // عمود الحساب
            var accountLookup = CreateAccountLookupRepository();
            // Both account columns share one lookup repository instance.
            view.Columns.AddVisible(Messages.MessageTexts.DL(), Messages.MessageTexts.dD()).ColumnEdit = accountLookup;
            
            view.Columns.AddVisible(Messages.MessageTexts.Dl(), Localization2.UiStrings.HTE()).ColumnEdit = accountLookup;
            
            DaqiqGridDecimalFormatHelper.ApplyToColumn(view.Columns.AddVisible(Localization2.UiStrings.Yh(), Localization2.UiStrings.aXD()));
            view.Columns.AddVisible(Localization2.UiStrings.Wx(), Localization2.UiStrings.awW()); // البيان/الوصف
            
            // عمود المركز
            var quickSectorEdit = CreateCostCenterLookup();
            DetailsGrid.RepositoryItems.Add(quickSectorEdit);

            // The cost-center caption depends on MelroliaBusinessTypeService.IsSectorGroupVisible,
            // choosing EMY when it returns true and Bgn otherwise.
            var quickSectorColumn = view.Columns.AddVisible(Localization2.UiStrings.adK(), RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.IsSectorGroupVisible(Localization2.UiStrings.aMr()) ? Localization2.UiStrings.EMY() : Localization2.UiStrings.Bgn());
            quickSectorColumn.ColumnEdit = quickSectorEdit;
            quickSectorColumn.Width = 180;

            // عمود الزر
            var plusEdit = new RepositoryItemButtonEdit
            {
                TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor
            };
            plusEdit.Buttons[0].Kind = DevExpress.XtraEditors.Controls.ButtonPredefines.Right;
            // The button's click goes to a DeleteRowHandler instance that holds this form and the
            // view it acts on.
            plusEdit.ButtonClick += new DeleteRowHandler { Owner = this, view = view }.OnDeleteButtonPressed;
            DetailsGrid.RepositoryItems.Add(plusEdit);
            
            var plusColumn = view.Columns.AddVisible(Localization2.UiStrings.avE(), Localization2.UiStrings.HY());
            plusColumn.ColumnEdit = plusEdit;
            plusColumn.Width = 60; // زر صغير فقط
            plusColumn.MinWidth = 60;
            // A fixed 60-pixel width keeps the best-fit pass below from widening the button
            // column.
            plusColumn.OptionsColumn.FixedWidth = true;
            plusColumn.ShowButtonMode = DevExpress.XtraGrid.Views.Base.ShowButtonModeEnum.ShowAlways;

            DaqiqUiPerformanceHelper.SafeBestFitColumns(view, Messages.MessageTexts.DW(), 80);

            // إنشاء الجدول إذا لم يكن موجوداً
            if (Dt_Quick == null)
            {
                // An existing Dt_Quick is reused, so rows already entered survive a rebuild of the
                // columns.
                CreateQuickTable();
            }

            // ربط البيانات
            DetailsGrid.DataSource = Dt_Quick;
            
            // ربط أحداث الوضع السريع
            AccountGrid.InitNewRow += new InitNewRowEventHandler(SetNewRowDefaults);
            // Quick-mode handlers are attached only after the data source is bound, and
            // RecalculateTotals then runs so the labels match the rows bound.
            AccountGrid.CellValueChanged += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(RefreshTotalsOnAmountChange);
            AccountGrid.ValidateRow += ValidateRowAmounts;
            AccountGrid.InvalidRowException += SetRowExceptionMode;
            RecalculateTotals();
        }

        /// <summary>
        /// عند إضافة سطر جديد في الوضع السريع
        /// </summary>
void SetNewRowDefaults(object sender, InitNewRowEventArgs e)
{
    // Fills a new quick-mode row with empty accounts, a zero amount, the aG text, the default cost
    // center when its id is above zero, and an order one past the current RowCount.
    GridView view = sender as GridView;
    DataRow row = view?.GetDataRow(e.RowHandle);
    if (row != null)
    {
        row[Messages.MessageTexts.DL()] = DBNull.Value;
        row[Messages.MessageTexts.Dl()] = DBNull.Value;
        row[Localization2.UiStrings.Yh()] = 0m;
        row[Localization2.UiStrings.Wx()] = Localization2.UiStrings.aG();
        var machineIdDefault = GetResolvedCostCenterId();
        row[Localization2.UiStrings.adK()] = (machineIdDefault.HasValue && machineIdDefault.Value > 0) ? (object)machineIdDefault.Value : DBNull.Value;
        row[Localization2.UiStrings.bFU()] = view.RowCount + 1; // الترتيب
    }
}

/// <summary>
/// عند تغيير قيمة خلية
/// </summary>
void RefreshTotalsOnAmountChange(object sender, CellValueChangedEventArgs e)
{
    // إذا تغيرت "القيمة"، نعيد الفحص
    if (e.Column.FieldName == Localization2.UiStrings.Yh())
    {
        // Only the amount column affects the totals, so edits to accounts, text or cost center
        // skip the recount.
        RecalculateTotals();
    }
}

/// <summary>
/// حساب التوازن في الوضع السريع
/// </summary>
private void RecalculateTotals()
{
    // Sums the single amount column over all rows except the new-item row; null and DBNull cells
    // are skipped before conversion.
    decimal totalDebit = 0;
    
    // فقط نجمع القيم بدون أي تحقق
    for (int i = 0; i < AccountGrid.DataRowCount; i++)
    {
        if (!AccountGrid.IsNewItemRow(i))
        {
            object debitValue = AccountGrid.GetRowCellValue(i, Localization2.UiStrings.Yh());
            if (debitValue != null && debitValue != DBNull.Value)
            {
                totalDebit += DaqiqDecimalPrecision.ToDecimalOrZero(debitValue);
            }
        }
    }
    
    lblTotalDebit.Text = DaqiqGridDecimalFormatHelper.FormatValue(totalDebit);
    // Quick mode has one amount per line, so the same sum goes into both the debit and credit
    // labels; amounts 100, 50 and an empty cell show 150 in each.
    lblTotalCredit.Text = DaqiqGridDecimalFormatHelper.FormatValue(totalDebit);
    // The status is always set to the dd text in green, because nothing is compared in this mode.
    lblBalanceStatus.Text = Messages.MessageTexts.dd();
    lblBalanceStatus.Appearance.ForeColor = Color.Green;
}
    }
}
