/*
 * Returns one item issued to a project back to a store. The returnable items load for the project
 * and date, and item or quantity changes schedule a preview. Post sends the same inputs to
 * ProjectMaterialReturnService. The base draft is bypassed: BuildReturnDraft rebuilds the return
 * draft from the controls for both preview and post.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Projects.Operations
{
    /// <summary>
    /// Returns material issued to a project back to its store (not in the first commit): one item
    /// line at a time, previewed and posted by <see cref="ProjectMaterialReturnService"/>. Captions
    /// are text keys.
    /// </summary>
    public sealed class MaterialReturnDialog : ProjectOperationDialogBase
    {
        private readonly ProjectMaterialReturnService _returns = new ProjectMaterialReturnService();
        private ComboBox _cboItem;
        private TextBox _txtQuantity;
        private List<ProjectMaterialReturnService.ReturnableItem> _items = new List<ProjectMaterialReturnService.ReturnableItem>();

        public MaterialReturnDialog(int centerId)
            : base(centerId, "MaterialReturn", "MaterialReturnHint")
        {
        }

        protected override void BuildInputs(StackPanel panel)
        {
            FrameworkElement itemField = FormKit.ComboField("Item", out _cboItem);
            _cboItem.DisplayMemberPath = nameof(ProjectMaterialReturnService.ReturnableItem.ItemName);
            // Item and quantity changes schedule a refresh instead of previewing at once.
            _cboItem.SelectionChanged += (s, e) => ScheduleRefresh();
            FrameworkElement quantityField = FormKit.NumberField("Quantity", out _txtQuantity);
            HookText(_txtQuantity);
            panel.Children.Add(FormKit.FormRow(itemField, quantityField));
        }

        /// <summary>The items issued to the project that can still come back, as of the dialog's date.</summary>
        protected override void OnContextLoaded()
        {
            // A project id of zero or less gives an empty list. Otherwise the date part of the
            // chosen date, or today's date, is the as-of date.
            _items = CenterId > 0 ? _returns.LoadReturnableItems(CenterId, (DtDate.SelectedDate ?? DateTime.Today).Date)
                                  : new List<ProjectMaterialReturnService.ReturnableItem>();
            _cboItem.ItemsSource = _items;
            // Picks the first item only when the combo has no selection after binding.
            if (_items.Count > 0 && _cboItem.SelectedIndex < 0) _cboItem.SelectedIndex = 0;
        }

        /// <summary>The return goes through its own service, not the project operations draft.</summary>
        protected override ProjectOperationsService.Draft BuildDraft() => null;

        private ProjectMaterialReturnService.ReturnDraft BuildReturnDraft()
        {
            // Null when there is no project or no item chosen: the preview then shows a block on
            // the item field, and Post does nothing.
            if (CenterId <= 0 || !(_cboItem.SelectedItem is ProjectMaterialReturnService.ReturnableItem item)) return null;
            var draft = new ProjectMaterialReturnService.ReturnDraft
            {
                CenterID = CenterId,
                StoreID = item.LastStoreID,
                Date = (DtDate.SelectedDate ?? DateTime.Today).Date
            };
            draft.Lines.Add(new ProjectMaterialReturnService.ReturnLine { ItemUnitID = item.ItemUnitID, Quantity = Dec(_txtQuantity) });
            return draft;
        }

        public override void RefreshPreview()
        {
            ProjectMaterialReturnService.ReturnDraft draft = BuildReturnDraft();
            if (draft == null) { ShowBlock("Item"); return; }
            ProjectMaterialReturnService.ReturnPreview preview = _returns.Preview(draft);
            GridLines.ItemsSource = preview.EntryLines;
            // Shows the plain explanation when posting is allowed and the block reason otherwise;
            // the post button follows CanPost.
            LblExplanation.Text = preview.CanPost ? preview.PlainExplanation : preview.BlockReason;
            LblWarnings.Text = string.Join(Environment.NewLine, preview.Warnings);
            LblWarnings.Visibility = preview.Warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnPost.IsEnabled = preview.CanPost;
        }

        protected override void Post()
        {
            ProjectMaterialReturnService.ReturnDraft draft = BuildReturnDraft();
            if (draft == null) return;
            // The draft is rebuilt from the current inputs instead of reusing the preview. On
            // failure the dialog stays open and shows the message.
            ProjectMaterialReturnService.ReturnResult result = _returns.Post(draft, CurrentUserId());
            Toast.Show(result.Message, result.Success);
            if (!result.Success) return;
            DialogResult = System.Windows.Forms.DialogResult.OK;
            Close();
        }
    }
}
