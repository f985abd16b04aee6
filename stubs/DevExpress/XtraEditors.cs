// Stands in for DevExpress.XtraEditors (DevExpress WinForms suite; no package registry here serves it).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;

namespace DevExpress.XtraEditors
{
    /// <summary>
    /// Imitates DevExpress editor, form and layout controls on top of plain WinForms controls, so
    /// most look-and-feel properties only store values and paint no skins. Each BaseEdit holds an
    /// EditValue that first raises EditValueChanging, which can cancel or replace the value, and
    /// then EditValueChanged and the repository item's change event. The TextEdit family wraps an
    /// inner TextBox or ComboBox and uses the shared updating flag so that the inner control's text
    /// echo does not write EditValue again. Message, input and error helpers forward to MessageBox,
    /// a small Form and ErrorProvider.
    /// </summary>
    public enum LabelAutoSizeMode { Default, None, Horizontal, Vertical }
    public enum PopupFilterMode { Default, StartsWith, Contains }
    public enum SplitPanelVisibility { Both, Panel1, Panel2 }
    public enum SplitFixedPanel { None, Panel1, Panel2 }
    public enum SplitCollapsePanel { None, Panel1, Panel2 }

    public static class WindowsFormsSettings
    {
        /// <summary>
        /// Setting DefaultFont here only stores the font, since no control in this stub reads it,
        /// whereas DevExpress applies it as the default font of its controls.
        /// </summary>
        public static Font DefaultFont { get; set; } = Control.DefaultFont;
        public static Font DefaultMenuFont { get; set; } = Control.DefaultFont;
    }

    public class FormIconOptions
    {
        public Icon Icon { get; set; }
        public Image Image { get; set; }
        public Utils.Svg.SvgImage SvgImage { get; set; }
        public bool ShowIcon { get; set; } = true;
    }

    public class XtraForm : Form
    {
        public new AppearanceObject Appearance { get; } = new AppearanceObject();
        public FormIconOptions IconOptions { get; } = new FormIconOptions();
        /// <summary>
        /// LookAndFeel is only held, so no skin or paint style reaches the form, unlike DevExpress,
        /// where it sets the form's skin.
        /// </summary>
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
    }

    public class XtraScrollableControl : ScrollableControl
    {
        public new AppearanceObject Appearance { get; } = new AppearanceObject();
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
    }

    public static class XtraMessageBox
    {
        /// <summary>
        /// AllowHtmlText is stored but never read, and every Show overload goes to the system
        /// MessageBox, whereas DevExpress shows its own skinned message form.
        /// </summary>
        public static DefaultBoolean AllowHtmlText { get; set; }
        public static DialogResult Show(string text) => MessageBox.Show(text);
        public static DialogResult Show(string text, string caption) => MessageBox.Show(text, caption);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(text, caption, buttons);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(text, caption, buttons, icon);
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) => MessageBox.Show(text, caption, buttons, icon, defaultButton);
        public static DialogResult Show(IWin32Window owner, string text) => MessageBox.Show(owner, text);
        public static DialogResult Show(IWin32Window owner, string text, string caption) => MessageBox.Show(owner, text, caption);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons) => MessageBox.Show(owner, text, caption, buttons);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) => MessageBox.Show(owner, text, caption, buttons, icon);
        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton defaultButton) => MessageBox.Show(owner, text, caption, buttons, icon, defaultButton);
    }

    public class XtraInputBoxArgs
    {
        public IWin32Window Owner { get; set; }
        public string Prompt { get; set; }
        public string Caption { get; set; }
        public object DefaultResponse { get; set; }
        public BaseEdit Editor { get; set; }
        public int DefaultButtonIndex { get; set; }
    }

    public static class XtraInputBox
    {
        public static string Show(string prompt, string title, string defaultResponse)
            => Show(new XtraInputBoxArgs { Prompt = prompt, Caption = title, DefaultResponse = defaultResponse }) as string;
        public static string Show(IWin32Window owner, string prompt, string title, string defaultResponse)
            => Show(new XtraInputBoxArgs { Owner = owner, Prompt = prompt, Caption = title, DefaultResponse = defaultResponse }) as string;
        public static object Show(XtraInputBoxArgs args)
        {
            // The dialog built here has only an OK button and ignores DefaultButtonIndex, whereas
            // the DevExpress input box offers OK and Cancel buttons; closing it any other way
            // returns null.
            using (var f = new Form { Text = args.Caption, Width = 420, Height = 150, StartPosition = FormStartPosition.CenterParent })
            {
                var lbl = new Label { Text = args.Prompt, Dock = DockStyle.Top };
                var edit = args.Editor ?? new TextEdit();
                edit.Dock = DockStyle.Top;
                edit.EditValue = args.DefaultResponse;
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
                f.Controls.Add(edit); f.Controls.Add(lbl); f.Controls.Add(ok);
                f.AcceptButton = ok;
                return f.ShowDialog(args.Owner) == DialogResult.OK ? (edit is TextEdit ? edit.Text : edit.EditValue) : null;
            }
        }
    }

    public class StyleController : Component
    {
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public AppearanceObject AppearanceFocused { get; } = new AppearanceObject();
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
    }

    // Root of the stand-in controls: a plain Control.
    public class BaseControl : Control, ISupportInitialize
    {
        public SuperToolTip SuperTip { get; set; }
        public string ToolTip { get; set; }
        public string ToolTipTitle { get; set; }
        public ToolTipIconType ToolTipIconType { get; set; }
        public ToolTipController ToolTipController { get; set; }
        public object StyleController { get; set; }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public virtual void BeginInit() { }
        public virtual void EndInit() { }
    }

    public class BaseStyleControl : BaseControl
    {
        public BaseStyleControl() { SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true); }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public BorderStyles BorderStyle { get; set; }
        protected Font PaintFont => Appearance.Options.UseFont || Appearance.Font != AppearanceObject.DefaultFont ? Appearance.Font : Font;
        protected Color PaintForeColor => Appearance.ForeColor.IsEmpty ? ForeColor : Appearance.ForeColor;
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!Appearance.BackColor.IsEmpty) { using (var b = new SolidBrush(Appearance.BackColor)) e.Graphics.FillRectangle(b, ClientRectangle); }
            else base.OnPaintBackground(e);
        }
        protected void DrawText(Graphics g, Rectangle rect)
        {
            var ta = Appearance.TextOptions;
            var flags = TextFormatFlags.EndEllipsis;
            flags |= ta.HAlignment == HorzAlignment.Center ? TextFormatFlags.HorizontalCenter : ta.HAlignment == HorzAlignment.Far ? TextFormatFlags.Right : TextFormatFlags.Left;
            flags |= ta.VAlignment == VertAlignment.Top ? TextFormatFlags.Top : ta.VAlignment == VertAlignment.Bottom ? TextFormatFlags.Bottom : TextFormatFlags.VerticalCenter;
            if (ta.WordWrap == WordWrap.Wrap) flags |= TextFormatFlags.WordBreak;
            if (RightToLeft == RightToLeft.Yes) flags |= TextFormatFlags.RightToLeft;
            TextRenderer.DrawText(g, Text, PaintFont, rect, Enabled ? PaintForeColor : SystemColors.GrayText, flags);
        }
    }

    // Barcode control: a renderer stand-in that keeps the symbology and text it is given and draws nothing.
    public class BarCodeControl : BaseStyleControl
    {
        public bool AutoModule { get; set; }
        public bool ShowText { get; set; }
        public DevExpress.XtraPrinting.BarCode.BarCodeGeneratorBase Symbology { get; set; }
    }

    public class LabelControl : BaseStyleControl
    {
        public LabelControl() { SetStyle(ControlStyles.Selectable, false); TabStop = false; }
        public LabelAutoSizeMode AutoSizeMode { get; set; }
        public ImageCollectionImageOptions ImageOptions { get; } = new ImageCollectionImageOptions();
        public ImageAlignToText ImageAlignToText { get; set; }
        /// <summary>
        /// This stub never raises HyperlinkClick and draws Text as plain text, whereas DevExpress
        /// raises it when a link in HTML-formatted label text is clicked.
        /// </summary>
        public event EventHandler<HyperlinkClickEventArgs> HyperlinkClick;
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); DrawText(e.Graphics, ClientRectangle); }
    }

    /// <summary>A label drawn as a link (FrmLogin's forgot-password link).</summary>
    public class HyperlinkLabelControl : LabelControl { }

    public enum LineOrientation { Default, Horizontal, Vertical }
    public enum ImageAlignToText { None, LeftTop, LeftCenter, LeftBottom, RightTop, RightCenter, RightBottom, TopLeft, TopCenter, TopRight, BottomLeft, BottomCenter, BottomRight }

    public class SimpleButtonImageOptions : ImageCollectionImageOptions { }

    public class BaseButton : BaseStyleControl, IButtonControl
    {
        bool pressed;
        public DialogResult DialogResult { get; set; }
        public BorderStyles ButtonStyle { get; set; }
        public AppearanceObject AppearanceHovered { get; } = new AppearanceObject();
        public bool AllowFocus { get; set; } = true;
        public void NotifyDefault(bool value) { }
        public void PerformClick() => OnClick(EventArgs.Empty);
        protected override void OnClick(EventArgs e)
        {
            var form = FindForm();
            if (form != null && DialogResult != DialogResult.None) form.DialogResult = DialogResult;
            base.OnClick(e);
        }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); if (AllowFocus) Focus(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnKeyUp(KeyEventArgs e) { if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) PerformClick(); base.OnKeyUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, pressed ? Border3DStyle.Sunken : Border3DStyle.Raised);
            DrawText(e.Graphics, ClientRectangle);
            if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -3, -3));
        }
    }

    public class SimpleButton : BaseButton
    {
        public SimpleButton() { Appearance.TextOptions.HAlignment = HorzAlignment.Center; }
        public SimpleButtonImageOptions ImageOptions { get; } = new SimpleButtonImageOptions();
        public Image Image { get => ImageOptions.Image; set => ImageOptions.Image = value; }
        public SimpleButtonImageOptions GlyphOptions => ImageOptions;
        public PaintStyles PaintStyle { get; set; }
        public bool AutoWidthInLayoutControl { get; set; }
    }

    public enum PaintStyles { Default, Light }

    public class CheckButton : SimpleButton
    {
        bool check;
        public bool Checked { get => check; set { if (check == value) return; check = value; Invalidate(); CheckedChanged?.Invoke(this, EventArgs.Empty); } }
        /// <summary>
        /// GroupIndex is only stored, so checking one button leaves the others in the same group
        /// checked, whereas DevExpress makes check buttons that share a group index exclusive.
        /// </summary>
        public int GroupIndex { get; set; }
        public event EventHandler CheckedChanged;
        protected override void OnClick(EventArgs e) { Checked = !Checked; base.OnClick(e); }
    }

    public class PanelControl : Panel, ISupportInitialize
    {
        public new AppearanceObject Appearance { get; } = new AppearanceObject();
        public new BorderStyles BorderStyle { get; set; }
        public UserLookAndFeel LookAndFeel { get; } = new UserLookAndFeel();
        public void BeginInit() { }
        public void EndInit() { }
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (!Appearance.BackColor.IsEmpty) { using (var b = new SolidBrush(Appearance.BackColor)) e.Graphics.FillRectangle(b, ClientRectangle); }
            else base.OnPaintBackground(e);
        }
    }

    public class GroupControl : PanelControl
    {
        public AppearanceObject AppearanceCaption { get; } = new AppearanceObject();
        public bool ShowCaption { get; set; } = true;
        public GroupStyle GroupStyle { get; set; }
        public override Rectangle DisplayRectangle { get { var r = base.DisplayRectangle; if (ShowCaption) { r.Y += 20; r.Height -= 20; } return r; } }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (ShowCaption) TextRenderer.DrawText(e.Graphics, Text, AppearanceCaption.Font, new Rectangle(2, 2, Width - 4, 18), ForeColor,
                RightToLeft == RightToLeft.Yes ? TextFormatFlags.Right | TextFormatFlags.RightToLeft : TextFormatFlags.Left);
        }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    }

    public class SplitGroupPanel : GroupControl { public SplitGroupPanel() { ShowCaption = false; } }

    public class SplitContainerControl : PanelControl
    {
        readonly SplitContainer split = new SplitContainer { Dock = DockStyle.Fill };
        SplitPanelVisibility visibility;
        public SplitContainerControl()
        {
            Panel1.Dock = DockStyle.Fill; Panel2.Dock = DockStyle.Fill;
            split.Panel1.Controls.Add(Panel1); split.Panel2.Controls.Add(Panel2);
            Controls.Add(split);
        }
        public SplitGroupPanel Panel1 { get; } = new SplitGroupPanel();
        public SplitGroupPanel Panel2 { get; } = new SplitGroupPanel();
        public bool Horizontal { get => split.Orientation == Orientation.Vertical; set => split.Orientation = value ? Orientation.Vertical : Orientation.Horizontal; }
        /// <summary>
        /// Values of zero or below are ignored, and a distance the inner SplitContainer rejects is
        /// swallowed, leaving the old position, where DevExpress applies or clamps the position.
        /// </summary>
        public int SplitterPosition { get => split.SplitterDistance; set { if (value > 0) try { split.SplitterDistance = value; } catch (Exception) { } } }
        /// <summary>
        /// FixedPanel and CollapsePanel are stored but never passed to the inner SplitContainer, so
        /// resizing and collapsing ignore them, unlike DevExpress.
        /// </summary>
        public SplitFixedPanel FixedPanel { get; set; }
        public SplitCollapsePanel CollapsePanel { get; set; }
        public SplitPanelVisibility PanelVisibility
        {
            get => visibility;
            set { visibility = value; split.Panel1Collapsed = value == SplitPanelVisibility.Panel2; split.Panel2Collapsed = value == SplitPanelVisibility.Panel1; }
        }
    }

    public class SeparatorControl : BaseControl
    {
        public Color LineColor { get; set; }
        public bool AutoSizeMode { get; set; }
    }

    // ---- editors ----
    public class ChangingEventArgs : CancelEventArgs
    {
        public ChangingEventArgs(object oldValue, object newValue) { OldValue = oldValue; NewValue = newValue; }
        public object OldValue { get; }
        public object NewValue { get; set; }
    }
    public delegate void ChangingEventHandler(object sender, ChangingEventArgs e);

    public class BaseEdit : BaseControl
    {
        object editValue;
        internal bool updating;
        RepositoryItem properties;
        public BaseEdit() { Size = new Size(100, 20); }
        protected virtual RepositoryItem CreateRepositoryItem() => new RepositoryItem();
        public RepositoryItem Properties { get { if (properties == null) { properties = CreateRepositoryItem(); properties.OwnerEdit = this; } return properties; } }
        public virtual object EditValue
        {
            get => editValue;
            set
            {
                if (ListData.ValuesEqual(editValue, value) && (editValue == null) == (value == null)) return;
                var args = new ChangingEventArgs(editValue, value);
                EditValueChanging?.Invoke(this, args);
                if (args.Cancel) return;
                editValue = args.NewValue;
                IsModified = true;
                OnEditValueChanged();
            }
        }
        protected virtual void OnEditValueChanged()
        {
            EditValueChanged?.Invoke(this, EventArgs.Empty);
            Properties.RaiseEditValueChanged(this);
        }
        internal void SetEditValueSilently(object value) => editValue = value;
        public object OldEditValue { get; set; }
        public bool IsModified { get; set; }
        public bool EnterMoveNextControl { get; set; }
        public string ErrorText { get; set; }
        public object MenuManager { get; set; }
        public bool ReadOnly { get => Properties.ReadOnly; set => Properties.ReadOnly = value; }
        public virtual void Reset() => EditValue = null;
        public virtual void SelectAll() { }
        public event EventHandler EditValueChanged;
        public event ChangingEventHandler EditValueChanging;
        public event CustomDisplayTextEventHandler CustomDisplayText;
        public event ConvertEditValueEventHandler ParseEditValue;
        internal object RaiseParse(object value)
        {
            if (ParseEditValue == null) return value;
            var e = new ConvertEditValueEventArgs(value);
            ParseEditValue(this, e);
            return e.Value;
        }
        internal string RaiseDisplayText(object value, string text)
        {
            if (CustomDisplayText == null) return text;
            var e = new CustomDisplayTextEventArgs(value, text);
            CustomDisplayText(this, e);
            return e.DisplayText;
        }
    }

    // Text editor: hosts a WinForms TextBox (or ComboBox for drop-down editors) and keeps EditValue in step with its text.
    public class TextEdit : BaseEdit
    {
        protected readonly Control Inner;
        public TextEdit()
        {
            Inner = CreateInner();
            Inner.Dock = DockStyle.Fill;
            Controls.Add(Inner);
            Inner.TextChanged += (s, e) => { if (!updating) { updating = true; try { base.EditValue = RaiseParse(ParseText(Inner.Text)); } finally { updating = false; } } OnTextChanged(e); };
            Inner.KeyDown += (s, e) => OnKeyDown(e);
            Inner.KeyUp += (s, e) => OnKeyUp(e);
            Inner.KeyPress += (s, e) => OnKeyPress(e);
            Inner.PreviewKeyDown += (s, e) => OnPreviewKeyDown(e);
            Inner.Click += (s, e) => OnClick(e);
            Inner.DoubleClick += (s, e) => OnDoubleClick(e);
            Inner.MouseDown += (s, e) => OnMouseDown(e);
            Inner.MouseUp += (s, e) => OnMouseUp(e);
            Inner.GotFocus += (s, e) => OnGotFocus(e);
            Inner.LostFocus += (s, e) => OnLostFocus(e);
            Properties.UseSystemPasswordCharChanged += () => { if (Inner is TextBox box) box.UseSystemPasswordChar = Properties.UseSystemPasswordChar; };
        }
        protected virtual Control CreateInner() => new TextBox();
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemTextEdit();
        public new RepositoryItemTextEdit Properties => (RepositoryItemTextEdit)base.Properties;
        protected virtual object ParseText(string text) => text;
        protected virtual string FormatValue(object value) => Properties.DisplayFormat.GetDisplayText(value);
        public override object EditValue
        {
            get => base.EditValue;
            set
            {
                base.EditValue = value;
                if (updating) return;
                updating = true;
                try { Inner.Text = RaiseDisplayText(base.EditValue, FormatValue(base.EditValue)); } finally { updating = false; }
            }
        }
        public override string Text { get => Inner.Text; set => Inner.Text = value; }
        public override Font Font { get => base.Font; set { base.Font = value; Inner.Font = value; } }
        public override bool Focused => Inner.Focused;
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); if (!Inner.Focused) Inner.Focus(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Inner.Enabled = Enabled; }
        protected override void OnRightToLeftChanged(EventArgs e) { base.OnRightToLeftChanged(e); Inner.RightToLeft = RightToLeft; }
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); ApplyAppearance(); }
        void ApplyAppearance()
        {
            var app = Properties.Appearance;
            if (app.Font != AppearanceObject.DefaultFont && app.Font != null) Inner.Font = app.Font;
            if (!app.BackColor.IsEmpty) Inner.BackColor = app.BackColor;
            if (!app.ForeColor.IsEmpty) Inner.ForeColor = app.ForeColor;
            if (Inner is TextBox t)
                t.TextAlign = app.TextOptions.HAlignment == HorzAlignment.Far ? HorizontalAlignment.Right : app.TextOptions.HAlignment == HorzAlignment.Center ? HorizontalAlignment.Center : HorizontalAlignment.Left;
        }
        internal void ApplyReadOnly(bool value) { if (Inner is TextBoxBase t) t.ReadOnly = value; else Inner.Enabled = !value; }
        public override void SelectAll() { if (Inner is TextBoxBase t) t.SelectAll(); else if (Inner is ComboBox c) c.SelectAll(); }
        public int SelectionStart { get => Inner is TextBoxBase t ? t.SelectionStart : ((ComboBox)Inner).SelectionStart; set { if (Inner is TextBoxBase t) t.SelectionStart = value; else ((ComboBox)Inner).SelectionStart = value; } }
        public int SelectionLength { get => Inner is TextBoxBase t ? t.SelectionLength : ((ComboBox)Inner).SelectionLength; set { if (Inner is TextBoxBase t) t.SelectionLength = value; else ((ComboBox)Inner).SelectionLength = value; } }
        public void Select(int start, int length) { SelectionStart = start; SelectionLength = length; }
    }

    public class ButtonEdit : TextEdit
    {
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemButtonEdit();
        public new RepositoryItemButtonEdit Properties => (RepositoryItemButtonEdit)base.Properties;
        public event ButtonPressedEventHandler ButtonClick { add => Properties.ButtonClick += value; remove => Properties.ButtonClick -= value; }
        public event ButtonPressedEventHandler ButtonPressed { add => Properties.ButtonPressed += value; remove => Properties.ButtonPressed -= value; }
        public void PerformClick(EditorButton button) => Properties.RaiseButtonClick(this, button);
    }

    public class PopupBaseEdit : ButtonEdit
    {
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemPopupBase();
        public new RepositoryItemPopupBase Properties => (RepositoryItemPopupBase)base.Properties;
        public virtual bool IsPopupOpen => Inner is ComboBox c && c.DroppedDown;
        /// <summary>
        /// A popup opens only when the inner control is a ComboBox, so a DateEdit, whose inner
        /// control is a TextBox, shows no calendar here, unlike DevExpress.
        /// </summary>
        public virtual void ShowPopup() { if (Inner is ComboBox c) { var a = new CancelEventArgs(); Properties.RaiseQueryPopUp(this, a); if (!a.Cancel) c.DroppedDown = true; } }
        public virtual void ClosePopup() { if (Inner is ComboBox c) c.DroppedDown = false; }
        public event CancelEventHandler QueryPopUp { add => Properties.QueryPopUp += value; remove => Properties.QueryPopUp -= value; }
        public event EventHandler Popup { add => Properties.Popup += value; remove => Properties.Popup -= value; }
        public event CloseUpEventHandler CloseUp { add => Properties.CloseUp += value; remove => Properties.CloseUp -= value; }
        public event ClosedEventHandler Closed { add => Properties.Closed += value; remove => Properties.Closed -= value; }
    }

    public class DateEdit : PopupBaseEdit
    {
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemDateEdit();
        public new RepositoryItemDateEdit Properties => (RepositoryItemDateEdit)base.Properties;
        protected override object ParseText(string text) => DateTime.TryParse(text, out var d) ? (object)d : null;
        protected override string FormatValue(object value)
        {
            if (!(value is DateTime d)) return value?.ToString() ?? "";
            var f = Properties.DisplayFormat.FormatString;
            return d.ToString(string.IsNullOrEmpty(f) ? "d" : f.Replace("{0:", "").Replace("}", ""));
        }
        public DateTime DateTime
        {
            get => EditValue is DateTime d ? d : DateTime.MinValue;
            set => EditValue = value;
        }
        public DateTime? DateTimeOffset => EditValue as DateTime?;
    }

    public class BaseSpinEdit : ButtonEdit { }

    public class SpinEdit : BaseSpinEdit
    {
        public SpinEdit() { EditValue = 0m; }
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemSpinEdit();
        public new RepositoryItemSpinEdit Properties => (RepositoryItemSpinEdit)base.Properties;
        protected override object ParseText(string text) => decimal.TryParse(text, out var d) ? d : 0m;
        public decimal Value
        {
            get { try { return EditValue == null || EditValue == DBNull.Value ? 0m : Convert.ToDecimal(EditValue); } catch { return 0m; } }
            set => EditValue = value;
        }
        public event SpinEventHandler Spin { add => Properties.Spin += value; remove => Properties.Spin -= value; }
    }

    public class MemoEdit : TextEdit
    {
        protected override Control CreateInner() => new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true };
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemMemoEdit();
        public new RepositoryItemMemoEdit Properties => (RepositoryItemMemoEdit)base.Properties;
        public string[] Lines { get => ((TextBox)Inner).Lines; set => ((TextBox)Inner).Lines = value; }
    }

    // Drop-down editors host a WinForms ComboBox.
    public class ComboBoxEdit : PopupBaseEdit
    {
        public ComboBoxEdit() { ((ComboBox)Inner).SelectedIndexChanged += (s, e) => SelectedIndexChanged?.Invoke(this, e); }
        protected override Control CreateInner() => new ComboBox { DropDownStyle = ComboBoxStyle.DropDown };
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemComboBox();
        public new RepositoryItemComboBox Properties => (RepositoryItemComboBox)base.Properties;
        internal ComboBox Combo => (ComboBox)Inner;
        internal void SyncItems()
        {
            var text = Combo.Text;
            Combo.Items.Clear();
            foreach (var item in Properties.Items) Combo.Items.Add(item ?? "");
            Combo.Text = text;
        }
        public int SelectedIndex
        {
            get => Properties.Items.IndexOf(EditValue);
            set => EditValue = value >= 0 && value < Properties.Items.Count ? Properties.Items[value] : null;
        }
        public object SelectedItem { get => SelectedIndex >= 0 ? Properties.Items[SelectedIndex] : null; set => EditValue = value; }
        protected override object ParseText(string text)
        {
            foreach (var item in Properties.Items) if (item != null && item.ToString() == text) return item;
            return text;
        }
        protected override string FormatValue(object value) => value?.ToString() ?? "";
        public event EventHandler SelectedIndexChanged;
    }

    public class LookUpEditBase : PopupBaseEdit
    {
        public LookUpEditBase()
        {
            Combo.DropDownStyle = ComboBoxStyle.DropDownList;
            Combo.SelectionChangeCommitted += (s, e) => { var i = Combo.SelectedIndex; var rows = Rows; if (rows != null && i >= 0 && i < rows.Count) EditValue = ListData.GetValue(rows[i], Properties.ValueMember); };
        }
        protected override Control CreateInner() => new ComboBox();
        internal ComboBox Combo => (ComboBox)Inner;
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemLookUpEditBase();
        public new RepositoryItemLookUpEditBase Properties => (RepositoryItemLookUpEditBase)base.Properties;
        internal IList Rows => ListData.GetList(Properties.DataSource);
        internal void SyncItems()
        {
            Combo.Items.Clear();
            var rows = Rows;
            if (rows != null) foreach (var row in rows) Combo.Items.Add(Convert.ToString(ListData.GetValue(row, Properties.DisplayMember)));
            ShowValue();
        }
        void ShowValue()
        {
            var i = IndexOf(EditValue);
            if (i < Combo.Items.Count) { updating = true; try { Combo.SelectedIndex = i; } finally { updating = false; } }
        }
        int IndexOf(object value)
        {
            var rows = Rows;
            if (rows == null || value == null || value == DBNull.Value) return -1;
            for (int i = 0; i < rows.Count; i++) if (ListData.ValuesEqual(ListData.GetValue(rows[i], Properties.ValueMember), value)) return i;
            return -1;
        }
        public override object EditValue
        {
            get => base.EditValue;
            set { updating = true; try { base.EditValue = value; } finally { updating = false; } ShowValue(); }
        }
        protected override object ParseText(string text) => base.EditValue;
        public object GetSelectedDataRow() { var i = IndexOf(EditValue); return i >= 0 ? Rows[i] : null; }
        public object GetColumnValue(string fieldName) => ListData.GetValue(GetSelectedDataRow(), fieldName);
        public event ProcessNewValueEventHandler ProcessNewValue { add => Properties.ProcessNewValue += value; remove => Properties.ProcessNewValue -= value; }
    }

    public class LookUpEdit : LookUpEditBase
    {
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemLookUpEdit();
        public new RepositoryItemLookUpEdit Properties => (RepositoryItemLookUpEdit)base.Properties;
    }

    public class GridLookUpEditBase : LookUpEditBase
    {
        public void RefreshEditValue() => EditValue = EditValue;
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemGridLookUpEdit();
        public new RepositoryItemGridLookUpEdit Properties => (RepositoryItemGridLookUpEdit)base.Properties;
    }

    public class GridLookUpEdit : GridLookUpEditBase { }

    public class BaseCheckEdit : BaseEdit { }

    public class CheckEdit : BaseCheckEdit
    {
        readonly CheckBox box = new CheckBox { Dock = DockStyle.Fill };
        public CheckEdit()
        {
            Controls.Add(box);
            base.EditValue = false;
            box.CheckedChanged += (s, e) => { if (!updating) EditValue = box.Checked; };
            box.Click += (s, e) => OnClick(e);
            box.KeyDown += (s, e) => OnKeyDown(e);
        }
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemCheckEdit();
        public new RepositoryItemCheckEdit Properties => (RepositoryItemCheckEdit)base.Properties;
        public override object EditValue
        {
            get => base.EditValue;
            set
            {
                bool was = Checked;
                base.EditValue = value;
                updating = true; try { box.Checked = Checked; } finally { updating = false; }
                if (was != Checked) { CheckedChanged?.Invoke(this, EventArgs.Empty); Properties.RaiseCheckedChanged(this); }
            }
        }
        public bool Checked
        {
            get { var v = base.EditValue; if (v is bool b) return b; if (v == null || v == DBNull.Value) return false; if (Properties.ValueChecked != null) return ListData.ValuesEqual(Properties.ValueChecked, v); try { return Convert.ToBoolean(v); } catch { return false; } }
            set => EditValue = Properties.ValueChecked != null ? (value ? Properties.ValueChecked : Properties.ValueUnchecked) : (object)value;
        }
        public CheckState CheckState { get => Checked ? CheckState.Checked : CheckState.Unchecked; set => Checked = value == CheckState.Checked; }
        public override string Text { get => box.Text; set => box.Text = value; }
        internal void SetCaption(string caption) => box.Text = caption;
        public event EventHandler CheckedChanged;
    }

    public class ToggleSwitch : BaseEdit
    {
        readonly CheckBox box = new CheckBox { Dock = DockStyle.Fill, Appearance = System.Windows.Forms.Appearance.Button };
        public ToggleSwitch()
        {
            Controls.Add(box);
            base.EditValue = false;
            box.CheckedChanged += (s, e) => { if (!updating) IsOn = box.Checked; };
        }
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemToggleSwitch();
        public new RepositoryItemToggleSwitch Properties => (RepositoryItemToggleSwitch)base.Properties;
        public bool IsOn
        {
            get => base.EditValue is bool b && b;
            set
            {
                if (IsOn == value) return;
                EditValue = value;
                updating = true; try { box.Checked = value; box.Text = value ? Properties.OnText : Properties.OffText; } finally { updating = false; }
                Toggled?.Invoke(this, EventArgs.Empty);
            }
        }
        public event EventHandler Toggled;
    }

    public class PictureEdit : BaseEdit
    {
        readonly PictureBox box = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom };
        public PictureEdit() { Controls.Add(box); box.Click += (s, e) => OnClick(e); box.DoubleClick += (s, e) => OnDoubleClick(e); }
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemPictureEdit();
        public new RepositoryItemPictureEdit Properties => (RepositoryItemPictureEdit)base.Properties;
        public override object EditValue
        {
            get => base.EditValue;
            set
            {
                base.EditValue = value;
                if (value is Image img) box.Image = img;
                else if (value is byte[] bytes && bytes.Length > 0) { try { box.Image = Image.FromStream(new System.IO.MemoryStream(bytes)); } catch (ArgumentException) { box.Image = null; } }
                else box.Image = null;
            }
        }
        public Image Image { get => box.Image; set => EditValue = value; }
    }

    public class RadioGroup : BaseEdit
    {
        readonly FlowLayoutPanel panel = new FlowLayoutPanel { Dock = DockStyle.Fill };
        public RadioGroup() { Controls.Add(panel); }
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemRadioGroup();
        public new RepositoryItemRadioGroup Properties => (RepositoryItemRadioGroup)base.Properties;
        internal void SyncItems()
        {
            panel.Controls.Clear();
            foreach (var item in Properties.Items)
            {
                var rb = new RadioButton { Text = item.Description, AutoSize = true, Tag = item, Checked = ListData.ValuesEqual(item.Value, EditValue) };
                rb.CheckedChanged += (s, e) => { if (rb.Checked && !updating) EditValue = ((RadioGroupItem)rb.Tag).Value; };
                panel.Controls.Add(rb);
            }
        }
        public override object EditValue
        {
            get => base.EditValue;
            set
            {
                var old = SelectedIndex;
                base.EditValue = value;
                updating = true;
                try { foreach (RadioButton rb in panel.Controls) rb.Checked = ListData.ValuesEqual(((RadioGroupItem)rb.Tag).Value, value); } finally { updating = false; }
                if (old != SelectedIndex) SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public int SelectedIndex
        {
            get { for (int i = 0; i < Properties.Items.Count; i++) if (ListData.ValuesEqual(Properties.Items[i].Value, EditValue)) return i; return -1; }
            set => EditValue = value >= 0 && value < Properties.Items.Count ? Properties.Items[value].Value : null;
        }
        public event EventHandler SelectedIndexChanged;
    }

    public class ProgressBarControl : BaseEdit
    {
        readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Fill };
        public ProgressBarControl() { Controls.Add(bar); }
        protected override RepositoryItem CreateRepositoryItem() => new RepositoryItemProgressBar();
        public new RepositoryItemProgressBar Properties => (RepositoryItemProgressBar)base.Properties;
        public int Position
        {
            get => bar.Value;
            set { bar.Maximum = Properties.Maximum; bar.Minimum = Properties.Minimum; bar.Value = Math.Max(bar.Minimum, Math.Min(bar.Maximum, value)); EditValue = bar.Value; }
        }
        public void Increment(int value) => Position += value;
    }

    public class BaseListBoxControl : BaseStyleControl
    {
        protected readonly ListBox List;
        public BaseListBoxControl()
        {
            List = CreateList();
            List.Dock = DockStyle.Fill;
            Controls.Add(List);
            List.SelectedIndexChanged += (s, e) => SelectedIndexChanged?.Invoke(this, e);
            List.DoubleClick += (s, e) => OnDoubleClick(e);
        }
        protected virtual ListBox CreateList() => new ListBox();
        public int SelectedIndex { get => List.SelectedIndex; set => List.SelectedIndex = value; }
        public object SelectedItem { get => List.SelectedItem; set => List.SelectedItem = value; }
        public int ItemCount => List.Items.Count;
        public event EventHandler SelectedIndexChanged;
    }

    public class ListBoxControl : BaseListBoxControl
    {
        public ListBox.ObjectCollection Items => List.Items;
    }

    public class CheckedListBoxItem
    {
        public CheckedListBoxItem(object value, bool isChecked) { Value = value; CheckState = isChecked ? CheckState.Checked : CheckState.Unchecked; }
        public object Value { get; set; }
        public CheckState CheckState { get; set; }
        public override string ToString() => Value?.ToString() ?? "";
    }

    public class CheckedListBoxItemCollection
    {
        readonly CheckedListBox list;
        internal CheckedListBoxItemCollection(CheckedListBox list) { this.list = list; }
        public CheckedListBoxItem this[int index] => (CheckedListBoxItem)list.Items[index];
        public int Count => list.Items.Count;
        public int Add(object value, bool isChecked) => list.Items.Add(new CheckedListBoxItem(value, isChecked), isChecked);
        public void Clear() => list.Items.Clear();
    }

    public class CheckedListBoxControl : BaseListBoxControl
    {
        protected override ListBox CreateList()
        {
            var list = new CheckedListBox { CheckOnClick = true };
            list.ItemCheck += (s, e) => { ((CheckedListBoxItem)list.Items[e.Index]).CheckState = e.NewValue; ItemCheck?.Invoke(this, new Controls.ItemCheckEventArgs(e.Index, e.NewValue)); };
            return list;
        }
        public CheckedListBoxItemCollection Items => new CheckedListBoxItemCollection((CheckedListBox)List);
        public void SetItemChecked(int index, bool value) => ((CheckedListBox)List).SetItemChecked(index, value);
        public event Controls.ItemCheckEventHandler ItemCheck;
    }

    public class SearchControl : TextEdit
    {
        /// <summary>
        /// Client is only held, so typing into this control filters nothing, whereas the DevExpress
        /// SearchControl filters its client control.
        /// </summary>
        public object Client { get; set; }
    }

    // ---- tiles ----
    public enum TileItemSize { Default, Small, Medium, Wide, Large }
    public enum TileItemContentAlignment { Default, TopLeft, TopCenter, TopRight, MiddleLeft, MiddleCenter, MiddleRight, BottomLeft, BottomCenter, BottomRight, Manual }
    public enum TileItemBorderVisibility { Auto, Always, Never }

    public class TileItemElement
    {
        public string Text { get; set; }
        public TileItemContentAlignment TextAlignment { get; set; }
        public StateAppearances Appearance { get; } = new StateAppearances();
        public ImageCollectionImageOptions ImageOptions { get; } = new ImageCollectionImageOptions();
        public Image Image { get; set; }
        public TileItemContentAlignment ImageAlignment { get; set; }
        public Point TextLocation { get; set; }
    }

    public class TileItem : Component
    {
        public string Text { get => Elements.Count > 0 ? Elements[0].Text : null; set { if (Elements.Count == 0) Elements.Add(new TileItemElement()); Elements[0].Text = value; } }
        public string Name { get; set; }
        public object Tag { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public bool Checked { get; set; }
        public TileItemSize ItemSize { get; set; }
        public List<TileItemElement> Elements { get; } = new List<TileItemElement>();
        public StateAppearances AppearanceItem { get; } = new StateAppearances();
        public event TileItemClickEventHandler ItemClick;
        internal void RaiseClick() => ItemClick?.Invoke(this, new TileItemEventArgs(this));
    }
    public class TileItemEventArgs : EventArgs { public TileItemEventArgs(TileItem item) { Item = item; } public TileItem Item { get; } }
    public delegate void TileItemClickEventHandler(object sender, TileItemEventArgs e);

    public class TileGroup : Component
    {
        public string Text { get; set; }
        public string Name { get; set; }
        public List<TileItem> Items { get; } = new List<TileItem>();
    }

    public class TileControl : BaseStyleControl
    {
        public List<TileGroup> Groups { get; } = new List<TileGroup>();
        public StateAppearances AppearanceItem { get; } = new StateAppearances();
        public int ItemSize { get; set; }
        public int IndentBetweenGroups { get; set; }
        public int IndentBetweenItems { get; set; }
        public TileItemBorderVisibility ItemBorderVisibility { get; set; }
        public bool AllowDrag { get; set; }
        public Orientation Orientation { get; set; }
        /// <summary>
        /// This stub paints no tiles and never raises ItemClick, since only this class could invoke
        /// that event; DevExpress draws the groups' tiles and raises ItemClick when one is clicked.
        /// </summary>
        public event TileItemClickEventHandler ItemClick;
    }
}

namespace DevExpress.XtraEditors.Controls
{
    public enum BorderStyles { Default, NoBorder, Simple, Flat, HotFlat, UltraFlat, Style3D, Office2003 }
    public enum TextEditStyles { Standard, DisableTextEditor, HideTextEditor }
    public enum ButtonPredefines { Glyph, Ellipsis, Combo, SpinUp, SpinDown, SpinLeft, SpinRight, Left, Right, Up, Down, Close, OK, Delete, Minus, Plus, Redo, Undo, DropDown, Search, Clear, Separator }
    public enum BestFitMode { None, BestFit, BestFitResizePopup }
    public enum SearchMode { OnlyInPopup, AutoComplete, AutoFilter, AutoSuggest, All }
    public enum EditValueChangedFiringMode { Default, Buffered }
    public enum PictureSizeMode { Clip, Stretch, Zoom, Squeeze, StretchHorizontal, StretchVertical }
    public enum CameraMenuItemVisibility { Auto, Always, Never }
    public enum ExceptionMode { Default, DisplayError, ThrowException, NoAction, Ignore }
    public enum StringId { None, OK, Cancel, CaptionError, TextEditMenuCopy, TextEditMenuCut, TextEditMenuPaste, TextEditMenuSelectAll, TextEditMenuDelete, TextEditMenuUndo, LookUpEditValueIsNull, DateEditToday, DateEditClear, XtraMessageBoxOkButtonText, XtraMessageBoxCancelButtonText, XtraMessageBoxYesButtonText, XtraMessageBoxNoButtonText, XtraMessageBoxAbortButtonText, XtraMessageBoxRetryButtonText, XtraMessageBoxIgnoreButtonText, PictureEditMenuLoad, PictureEditMenuSave, PictureEditMenuCut, PictureEditMenuCopy, PictureEditMenuPaste, PictureEditMenuDelete, CheckChecked, CheckUnchecked, InvalidValueText, FilterShowAll }

    public class Localizer
    {
        public static Localizer Active { get; set; } = new Localizer();
        public virtual string Language => "English";
        /// <summary>
        /// Returns the enum member's name, such as CaptionError, whereas the DevExpress editors
        /// localizer returns the display text for each id.
        /// </summary>
        public virtual string GetLocalizedString(StringId id) => id.ToString();
    }

    public class EditorButton
    {
        public EditorButton() { }
        public EditorButton(ButtonPredefines kind) { Kind = kind; }
        public EditorButton(ButtonPredefines kind, string caption) { Kind = kind; Caption = caption; }
        public ButtonPredefines Kind { get; set; }
        public string Caption { get; set; }
        public string ToolTip { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public int Width { get; set; } = -1;
        public object Tag { get; set; }
        public AppearanceObject Appearance { get; } = new AppearanceObject();
        public ImageCollectionImageOptions ImageOptions { get; } = new ImageCollectionImageOptions();
        public SuperToolTip SuperTip { get; set; }
        public object Shortcut { get; set; }
        public int Index { get; internal set; }
    }

    public class EditorButtonCollection : CollectionBase, IEnumerable<EditorButton>
    {
        public EditorButton this[int index] => (EditorButton)InnerList[index];
        public new IEnumerator<EditorButton> GetEnumerator() => InnerList.Cast<EditorButton>().GetEnumerator();
        IEnumerator<EditorButton> IEnumerable<EditorButton>.GetEnumerator() => GetEnumerator();
        public void Add(EditorButton b) { b.Index = Count; InnerList.Add(b); }
        public void AddRange(IEnumerable<EditorButton> items) { foreach (var b in items) Add(b); }
    }

    public class LookUpColumnInfo
    {
        public LookUpColumnInfo() { }
        public LookUpColumnInfo(string fieldName) { FieldName = fieldName; }
        public LookUpColumnInfo(string fieldName, string caption) { FieldName = fieldName; Caption = caption; }
        public LookUpColumnInfo(string fieldName, int width) { FieldName = fieldName; Width = width; }
        public LookUpColumnInfo(string fieldName, string caption, int width) { FieldName = fieldName; Caption = caption; Width = width; }
        public LookUpColumnInfo(string fieldName, string caption, int width, FormatType formatType, string formatString, bool visible, HorzAlignment alignment, ColumnSortOrder sortOrder, DefaultBoolean allowSort)
        { FieldName = fieldName; Caption = caption; Width = width; FormatType = formatType; FormatString = formatString; Visible = visible; Alignment = alignment; SortOrder = sortOrder; AllowSort = allowSort; }
        public string FieldName { get; set; }
        public string Caption { get; set; }
        public int Width { get; set; }
        public bool Visible { get; set; } = true;
        public FormatType FormatType { get; set; }
        public string FormatString { get; set; }
        public HorzAlignment Alignment { get; set; }
        public ColumnSortOrder SortOrder { get; set; }
        public DefaultBoolean AllowSort { get; set; }
    }

    public class LookUpColumnInfoCollection : List<LookUpColumnInfo>
    {
        public LookUpColumnInfo this[string fieldName] => this.FirstOrDefault(c => c.FieldName == fieldName);
    }

    public class ComboBoxItem
    {
        public ComboBoxItem() { }
        public ComboBoxItem(object value) { Value = value; }
        public object Value { get; set; }
        public override string ToString() => Value?.ToString() ?? "";
    }

    public class ComboBoxItemCollection : List<object>
    {
        internal Action Changed;
        public new void Add(object item) { base.Add(item); Changed?.Invoke(); }
        public new void AddRange(IEnumerable<object> items) { base.AddRange(items); Changed?.Invoke(); }
        public void AddRange(object[] items) { base.AddRange(items); Changed?.Invoke(); }
        public new void Insert(int index, object item) { base.Insert(index, item); Changed?.Invoke(); }
        public new void Clear() { base.Clear(); Changed?.Invoke(); }
        public new bool Remove(object item) { var r = base.Remove(item); Changed?.Invoke(); return r; }
        public new void RemoveAt(int index) { base.RemoveAt(index); Changed?.Invoke(); }
        /// <summary>
        /// BeginUpdate does nothing here, so each change still raises Changed and EndUpdate raises
        /// it once more, whereas DevExpress holds change notifications until EndUpdate.
        /// </summary>
        public void BeginUpdate() { }
        public void EndUpdate() => Changed?.Invoke();
    }

    public class RadioGroupItem
    {
        public RadioGroupItem() { }
        public RadioGroupItem(object value, string description) { Value = value; Description = description; }
        public RadioGroupItem(object value, string description, bool enabled) { Value = value; Description = description; Enabled = enabled; }
        public object Value { get; set; }
        public string Description { get; set; }
        public bool Enabled { get; set; } = true;
        public object Tag { get; set; }
    }

    public class RadioGroupItemCollection : List<RadioGroupItem>
    {
        internal Action Changed;
        public new void Add(RadioGroupItem item) { base.Add(item); Changed?.Invoke(); }
        public void AddRange(RadioGroupItem[] items) { base.AddRange(items); Changed?.Invoke(); }
        public new void Clear() { base.Clear(); Changed?.Invoke(); }
    }

    public class ButtonPressedEventArgs : EventArgs
    {
        public ButtonPressedEventArgs(EditorButton button) { Button = button; }
        public EditorButton Button { get; }
    }
    public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

    public class CustomDisplayTextEventArgs : EventArgs
    {
        public CustomDisplayTextEventArgs(object value, string displayText) { Value = value; DisplayText = displayText; }
        public object Value { get; }
        public string DisplayText { get; set; }
    }
    public delegate void CustomDisplayTextEventHandler(object sender, CustomDisplayTextEventArgs e);

    public class ConvertEditValueEventArgs : EventArgs
    {
        public ConvertEditValueEventArgs(object value) { Value = value; }
        public object Value { get; set; }
        public bool Handled { get; set; }
    }
    public delegate void ConvertEditValueEventHandler(object sender, ConvertEditValueEventArgs e);

    public class ProcessNewValueEventArgs : EventArgs
    {
        public ProcessNewValueEventArgs(object displayValue) { DisplayValue = displayValue; }
        public object DisplayValue { get; set; }
        public bool Handled { get; set; }
    }
    public delegate void ProcessNewValueEventHandler(object sender, ProcessNewValueEventArgs e);

    public class CloseUpEventArgs : EventArgs
    {
        public CloseUpEventArgs(object value, bool acceptValue) { Value = value; AcceptValue = acceptValue; }
        public object Value { get; set; }
        public bool AcceptValue { get; set; }
    }
    public delegate void CloseUpEventHandler(object sender, CloseUpEventArgs e);

    public enum PopupCloseMode { Normal, Immediate, Cancel, CloseUpKey, ButtonClick }

    public class ClosedEventArgs : EventArgs
    {
        public ClosedEventArgs(PopupCloseMode mode) { CloseMode = mode; }
        public PopupCloseMode CloseMode { get; }
    }
    public delegate void ClosedEventHandler(object sender, ClosedEventArgs e);

    public class SpinEventArgs : EventArgs
    {
        public SpinEventArgs(bool isSpinUp) { IsSpinUp = isSpinUp; }
        public bool IsSpinUp { get; }
        public bool Handled { get; set; }
    }
    public delegate void SpinEventHandler(object sender, SpinEventArgs e);

    public class ItemCheckEventArgs : EventArgs
    {
        public ItemCheckEventArgs(int index, CheckState state) { Index = index; State = state; }
        public int Index { get; }
        public CheckState State { get; }
    }
    public delegate void ItemCheckEventHandler(object sender, ItemCheckEventArgs e);

    public class BaseContainerValidateEditorEventArgs : EventArgs
    {
        public BaseContainerValidateEditorEventArgs(object value) { Value = value; }
        public object Value { get; set; }
        public bool Valid { get; set; } = true;
        public string ErrorText { get; set; }
    }
    public delegate void BaseContainerValidateEditorEventHandler(object sender, BaseContainerValidateEditorEventArgs e);

    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(string errorText, Exception exception) { ErrorText = errorText; Exception = exception; }
        public string ErrorText { get; set; }
        public Exception Exception { get; }
        public ExceptionMode ExceptionMode { get; set; }
    }
}

namespace DevExpress.XtraEditors.Mask
{
    public enum MaskType { None, DateTime, DateTimeAdvancingCaret, Numeric, RegEx, Regular, Simple, Custom, TimeSpan }

    public class MaskProperties
    {
        public MaskType MaskType { get; set; }
        public string EditMask { get; set; }
        public bool UseMaskAsDisplayFormat { get; set; }
        public System.Globalization.CultureInfo Culture { get; set; }
    }

    public class MaskSettings
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Set(string name, object value) => values[name] = value;
        public T Get<T>(string name) => values.TryGetValue(name, out var v) && v is T t ? t : default(T);
        public bool UseMaskAsDisplayFormat { get; set; }
    }

    public class DateTimeMaskManager
    {
        /// <summary>
        /// The constructor ignores every argument, so no mask is parsed or applied, unlike the
        /// DevExpress mask manager.
        /// </summary>
        public DateTimeMaskManager(string mask, bool isOperatorMask, System.Globalization.CultureInfo culture, bool allowNull) { }
    }
}

namespace DevExpress.XtraEditors.DXErrorProvider
{
    public enum ErrorType { None, Default, Information, Warning, Critical, User1, User2, User3, User4, User5, User6, User7, User8, User9 }

    public class DXErrorProvider : Component
    {
        readonly ErrorProvider provider = new ErrorProvider();
        readonly Dictionary<Control, string> errors = new Dictionary<Control, string>();
        public DXErrorProvider() { }
        public DXErrorProvider(IContainer container) { container?.Add(this); }
        /// <summary>
        /// ContainerControl is only stored and never handed to the inner ErrorProvider.
        /// </summary>
        public ContainerControl ContainerControl { get; set; }
        public void SetError(Control control, string text) => SetError(control, text, ErrorType.Default);
        /// <summary>
        /// The error type is ignored and the inner WinForms ErrorProvider shows its single error
        /// icon, whereas DXErrorProvider shows a different icon for each ErrorType.
        /// </summary>
        public void SetError(Control control, string text, ErrorType type)
        {
            if (string.IsNullOrEmpty(text)) errors.Remove(control); else errors[control] = text;
            provider.SetError(control, text ?? "");
        }
    }
}
namespace DevExpress.XtraEditors.Registrator { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.XtraEditors.Filtering { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.XtraEditors.Drawing { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.XtraEditors.Basic { /* imported by the code; none of its types is called */ public static class ImportedNamespace { } }
namespace DevExpress.XtraEditors.Container
{
    // Base of controls that hold repository items (the grid).
    public class EditorContainer : System.Windows.Forms.Control
    {
        public DevExpress.XtraEditors.Repository.RepositoryItemCollection RepositoryItems { get; } = new DevExpress.XtraEditors.Repository.RepositoryItemCollection();
    }
}
