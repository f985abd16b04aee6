// Stands in for DevExpress.XtraEditors.Repository (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Mask;

namespace DevExpress.XtraEditors.Repository
{
    /// <summary>
    /// Imitates DevExpress repository items as holders of editor settings; a few setters, such as
    /// ReadOnly, Caption, Items and the look-up data members, push changes to the owning editor
    /// through OwnerEdit, and the look-up base reads the rows of its DataSource through ListData.
    /// </summary>
    public enum GridLookUpSearchMode { None, AutoSearch, AutoFilter, AutoSuggest }
    public enum CalendarView { Default, Classic, Vista, TouchUI, Fluent }

    // Holds an editor's settings; editors and grid columns share it.
    public class RepositoryItem : Component, ISupportInitialize
    {
        bool readOnly;
        public BaseEdit OwnerEdit { get; internal set; }
        public string Name { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceFocused { get; } = new AppearanceObject();
        /// <summary>
        /// Reaches only a TextEdit owner; other owners keep the flag without applying it.
        /// </summary>
        public bool ReadOnly { get => readOnly; set { readOnly = value; (OwnerEdit as TextEdit)?.ApplyReadOnly(value); } }
        public bool AutoHeight { get; set; } = true;
        public BorderStyles BorderStyle { get; set; }
        public bool AllowFocused { get; set; } = true;
        public EditValueChangedFiringMode EditValueChangedFiringMode { get; set; }
        public string NullText { get; set; } = "";
        public FormatInfo DisplayFormat { get; } = new FormatInfo();
        public FormatInfo EditFormat { get; } = new FormatInfo();
        public UserLookAndFeelHolder LookAndFeel { get; } = new UserLookAndFeelHolder();
        public Padding Padding { get; set; }
        public object Tag { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
        public void BeginUpdate() { }
        public void EndUpdate() { }
        /// <summary>
        /// Copies nothing, unlike DevExpress, which copies the settings of the given item.
        /// </summary>
        public virtual void Assign(RepositoryItem item) { }
        public virtual string GetDisplayText(object editValue) => editValue == null || editValue == DBNull.Value ? NullText : DisplayFormat.GetDisplayText(editValue);
        public event EventHandler EditValueChanged;
        /// <summary>
        /// Only EditValueChanged has a raiser here, so EditValueChanging, CustomDisplayText,
        /// ParseEditValue and the key, focus, click and Validating events never fire.
        /// </summary>
        public event ChangingEventHandler EditValueChanging;
        public event CustomDisplayTextEventHandler CustomDisplayText;
        public event ConvertEditValueEventHandler ParseEditValue;
        public event KeyEventHandler KeyDown;
        public event KeyPressEventHandler KeyPress;
        public event EventHandler Leave;
        public event EventHandler Enter;
        public event EventHandler Click;
        public event EventHandler DoubleClick;
        public event CancelEventHandler Validating;
        internal void RaiseEditValueChanged(object sender) => EditValueChanged?.Invoke(sender, EventArgs.Empty);
    }

    public class UserLookAndFeelHolder : LookAndFeel.UserLookAndFeel { }

    public class RepositoryItemCollection : List<RepositoryItem>
    {
        public void AddRange(RepositoryItem[] items) => base.AddRange(items);
    }

    public class RepositoryItemTextEdit : RepositoryItem
    {
        public MaskProperties Mask { get; } = new MaskProperties();
        public MaskSettings MaskSettings { get; } = new MaskSettings();
        public bool UseMaskAsDisplayFormat { get; set; }
        public string EditMask { get => Mask.EditMask; set => Mask.EditMask = value; }
        public int MaxLength { get; set; }
        public string NullValuePrompt { get; set; }
        public bool NullValuePromptShowForEmptyValue { get; set; }
        public bool ShowNullValuePromptWhenFocused { get; set; }
        private bool _useSystemPasswordChar;
        internal event Action UseSystemPasswordCharChanged;
        public bool UseSystemPasswordChar { get => _useSystemPasswordChar; set { _useSystemPasswordChar = value; UseSystemPasswordCharChanged?.Invoke(); } }
        public bool ValidateOnEnterKey { get; set; }
        public DefaultBoolean AllowNullInput { get; set; }
        public HorzAlignment HorizontalAlignment { get; set; }
    }

    public class RepositoryItemButtonEdit : RepositoryItemTextEdit
    {
        // A button editor starts with one button (callers set Buttons[0] before adding any).
        public RepositoryItemButtonEdit() { Buttons.Add(new EditorButton(ButtonPredefines.Ellipsis)); }
        public EditorButtonCollection Buttons { get; } = new EditorButtonCollection();
        public TextEditStyles TextEditStyle { get; set; }
        public event ButtonPressedEventHandler ButtonClick;
        public event ButtonPressedEventHandler ButtonPressed;
        internal void RaiseButtonClick(object sender, EditorButton button)
        {
            ButtonPressed?.Invoke(sender, new ButtonPressedEventArgs(button));
            ButtonClick?.Invoke(sender, new ButtonPressedEventArgs(button));
        }
    }

    public class RepositoryItemPopupBase : RepositoryItemButtonEdit
    {
        public RepositoryItemPopupBase() { Buttons[0].Kind = ButtonPredefines.Combo; }
        public bool PopupSizeable { get; set; }
        public Size PopupFormSize { get; set; }
        public bool ImmediatePopup { get; set; }
        /// <summary>
        /// QueryPopUp can be raised through RaiseQueryPopUp, but Popup, CloseUp and Closed have no
        /// raiser, so they never fire.
        /// </summary>
        public event CancelEventHandler QueryPopUp;
        public event EventHandler Popup;
        public event CloseUpEventHandler CloseUp;
        public event ClosedEventHandler Closed;
        internal void RaiseQueryPopUp(object sender, CancelEventArgs e) => QueryPopUp?.Invoke(sender, e);
    }

    public class RepositoryItemDateEdit : RepositoryItemPopupBase
    {
        public RepositoryItemDateEdit() { DisplayFormat.FormatType = FormatType.DateTime; }
        public RepositoryItemButtonEdit CalendarTimeProperties { get; } = new RepositoryItemButtonEdit();
        public CalendarView CalendarView { get; set; }
        public DefaultBoolean VistaDisplayMode { get; set; }
        public bool ShowToday { get; set; } = true;
        public bool ShowClear { get; set; } = true;
        public DateTime MinValue { get; set; }
        public DateTime MaxValue { get; set; }
        public DateTime NullDate { get; set; }
    }

    public class RepositoryItemSpinEdit : RepositoryItemButtonEdit
    {
        public RepositoryItemSpinEdit() { DisplayFormat.FormatType = FormatType.Numeric; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
        public decimal Increment { get; set; } = 1m;
        public bool IsFloatValue { get; set; } = true;
        /// <summary>
        /// Spin has no raiser and never fires.
        /// </summary>
        public event SpinEventHandler Spin;
    }

    public class RepositoryItemMemoEdit : RepositoryItemTextEdit
    {
        public ScrollBars ScrollBars { get; set; }
        public bool WordWrap { get; set; } = true;
        public bool AcceptsReturn { get; set; } = true;
        public bool AcceptsTab { get; set; }
        public int LinesCount { get; set; }
    }

    public class RepositoryItemCheckEdit : RepositoryItem
    {
        string caption;
        public string Caption { get => caption; set { caption = value; (OwnerEdit as CheckEdit)?.SetCaption(value); } }
        public object ValueChecked { get; set; }
        public object ValueUnchecked { get; set; }
        public bool AllowGrayed { get; set; }
        public event EventHandler CheckedChanged;
        internal void RaiseCheckedChanged(object sender) => CheckedChanged?.Invoke(sender, EventArgs.Empty);
    }

    public enum CheckStyles { Standard, Radio, Style1, Style2, Style3, UserDefined }

    public class RepositoryItemToggleSwitch : RepositoryItemCheckEdit
    {
        public string OnText { get; set; } = "On";
        public string OffText { get; set; } = "Off";
        public bool ShowText { get; set; } = true;
    }

    public class RepositoryItemComboBox : RepositoryItemPopupBase
    {
        public RepositoryItemComboBox() { Items.Changed = () => (OwnerEdit as ComboBoxEdit)?.SyncItems(); }
        public ComboBoxItemCollection Items { get; } = new ComboBoxItemCollection();
        public int DropDownRows { get; set; } = 7;
        public bool AutoComplete { get; set; } = true;
        public bool Sorted { get; set; }
        /// <summary>
        /// SelectedIndexChanged has no raiser and never fires.
        /// </summary>
        public event EventHandler SelectedIndexChanged;
    }

    public class RepositoryItemLookUpEditBase : RepositoryItemPopupBase
    {
        object dataSource;
        string displayMember, valueMember;
        public object DataSource { get => dataSource; set { dataSource = value; Sync(); } }
        public string DisplayMember { get => displayMember; set { displayMember = value; Sync(); } }
        public string ValueMember { get => valueMember; set { valueMember = value; Sync(); } }
        void Sync() => (OwnerEdit as LookUpEditBase)?.SyncItems();
        public int PopupWidth { get; set; }
        public int DropDownRows { get; set; } = 7;
        public BestFitMode BestFitMode { get; set; }
        public SearchMode SearchMode { get; set; }
        public PopupFilterMode PopupFilterMode { get; set; }
        public bool AutoComplete { get; set; }
        public DefaultBoolean AcceptEditorTextAsNewValue { get; set; }
        public bool ShowHeader { get; set; } = true;
        public bool ShowFooter { get; set; } = true;
        /// <summary>
        /// ProcessNewValue has no raiser and never fires.
        /// </summary>
        public event ProcessNewValueEventHandler ProcessNewValue;
        public object GetDataSourceRowByKeyValue(object keyValue)
        {
            var rows = ListData.GetList(DataSource);
            if (rows == null) return null;
            foreach (var row in rows) if (ListData.ValuesEqual(ListData.GetValue(row, ValueMember), keyValue)) return row;
            return null;
        }
        public object GetDataSourceValue(string fieldName, int rowIndex)
        {
            var rows = ListData.GetList(DataSource);
            return rows != null && rowIndex >= 0 && rowIndex < rows.Count ? ListData.GetValue(rows[rowIndex], fieldName) : null;
        }
        public object GetKeyValueByDisplayText(string displayText)
        {
            var rows = ListData.GetList(DataSource);
            if (rows == null) return null;
            foreach (var row in rows) if (Convert.ToString(ListData.GetValue(row, DisplayMember)) == displayText) return ListData.GetValue(row, ValueMember);
            return null;
        }
        public override string GetDisplayText(object editValue)
        {
            var row = GetDataSourceRowByKeyValue(editValue);
            return row == null ? NullText : Convert.ToString(ListData.GetValue(row, DisplayMember));
        }
    }

    public class RepositoryItemLookUpEdit : RepositoryItemLookUpEditBase
    {
        public LookUpColumnInfoCollection Columns { get; } = new LookUpColumnInfoCollection();
        public int AutoSearchColumnIndex { get; set; }
        public void PopulateColumns()
        {
            // Columns are cleared first, so a DataSource that yields no list leaves them empty.
            Columns.Clear();
            var rows = ListData.GetList(DataSource);
            if (rows == null) return;
            foreach (PropertyDescriptor p in ListBindingHelper.GetListItemProperties(DataSource)) Columns.Add(new LookUpColumnInfo(p.Name, p.DisplayName));
        }
    }

    public class RepositoryItemGridLookUpEditBase : RepositoryItemLookUpEditBase
    {
        XtraGrid.Views.Grid.GridView view;
        public new GridLookUpSearchMode SearchMode { get; set; }
        public XtraGrid.Views.Grid.GridView View { get => view ?? (view = new XtraGrid.Views.Grid.GridView()); set => view = value; }
        public XtraGrid.Views.Base.ColumnView PopupView { get => View; set => view = (XtraGrid.Views.Grid.GridView)value; }
        public void PopulateViewColumns()
        {
            View.Columns.Clear();
            foreach (PropertyDescriptor p in ListBindingHelper.GetListItemProperties(DataSource))
                View.Columns.Add(new XtraGrid.Columns.GridColumn { FieldName = p.Name, Caption = p.DisplayName, Visible = true });
        }
    }

    public class RepositoryItemGridLookUpEdit : RepositoryItemGridLookUpEditBase { }

    public class RepositoryItemPictureEdit : RepositoryItem
    {
        public PictureSizeMode SizeMode { get; set; }
        public CameraMenuItemVisibility ShowCameraMenuItem { get; set; }
        public bool ShowMenu { get; set; } = true;
    }

    public class RepositoryItemRadioGroup : RepositoryItem
    {
        public RepositoryItemRadioGroup() { Items.Changed = () => (OwnerEdit as RadioGroup)?.SyncItems(); }
        public RadioGroupItemCollection Items { get; } = new RadioGroupItemCollection();
        public int Columns { get; set; }
        /// <summary>
        /// SelectedIndexChanged has no raiser and never fires.
        /// </summary>
        public event EventHandler SelectedIndexChanged;
    }

    public class RepositoryItemProgressBar : RepositoryItem
    {
        public int Minimum { get; set; }
        public int Maximum { get; set; } = 100;
        public int Step { get; set; } = 10;
        public bool ShowTitle { get; set; }
    }

    public class RepositoryItemHypertextLabel : RepositoryItem { }

}
