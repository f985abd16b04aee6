/*
 * Builds and runs a modal WinForms dialog whose whole surface is a WPF tree hosted in an
 * ElementHost, for choosing export or print options. The sections shown depend on the mode, the
 * counts and the flags in the ExportDialogSettings passed to ShowModal: range, format, template
 * cards, paper, copies and check boxes. Selections live only in the WPF controls until Accept
 * reads them, validates the copy count and writes them back into that same settings object;
 * cancelling leaves it unchanged. Checked events on format and paper chips call the two Refresh
 * methods, which enable or disable the template cards. Keyboard handling covers Escape, Return and
 * Left/Right movement between chips.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using Rectangle = System.Windows.Shapes.Rectangle;
using Ellipse = System.Windows.Shapes.Ellipse;
using Drawing = System.Drawing;

namespace ItemEditor
{
    /// <summary>
    /// The constructor is private, so ShowModal is the only way to create and run this dialog.
    /// </summary>
    internal sealed class PrintChoiceForm : DevExpress.XtraEditors.XtraForm
    {
        internal const string DefaultOfficialHint = "النسق المعتمد للعرض والاعتماد، بترويسة الجهة وأرقامٍ مرتبة.";
        internal const string DefaultAnalyticalHint = "للمراجعة الداخلية: عرضٌ أوسع وتفصيلٌ يسهّل تتبّع الأرقام.";
        private const double DesignWidth = 600;   // نسق WPF ضمن مقياس 100%
        private const double WideDesignWidth = 640;
        /// <summary>
        /// This is the only outlet for results. It is read while the surface is built and written
        /// only in Accept, just before a successful close.
        /// </summary>
        private readonly ExportDialogSettings _request;
        private System.Windows.Forms.Integration.ElementHost _host;
        private FrameworkElement _surface;
        /// <summary>
        /// These stay null unless ShowTemplate built the template section. RefreshFormatFit,
        /// RefreshTemplateFit, FocusSelection, ChipsFor and Accept all test _official before
        /// touching either card.
        /// </summary>
        private RadioButton _official, _analytical;
        // قوائم الاختيار الأفقية (النسق / النطاق / الورقة)
        private RadioButton[] _formatChips, _rangeChips, _paperChips;
        /// <summary>
        /// Each note stays null unless its condition held during building. _error exists only when
        /// ShowCopies is set, which is also the only case where _copies exists.
        /// </summary>
        private TextBlock _pdfOnlyNote, _a4OnlyNote, _error;
        private CheckBox _skip, _preview, _attachTerms;
        private TextBox _copies;
        private Button _accept, _cancel;
        /// <summary>
        /// Set by Close and read by ShowModal after ShowDialog returns. It stays false on any close
        /// that does not go through Close(true).
        /// </summary>
        private bool _accepted;
        private const string XamlNamespaces =
            "xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" " +
            "xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"";

        // قفل النسق المعتمد تمنعه السياسة:
        // يبقى مرئيّاً لفهم ما هو متاح بدل إخفائه، ويُفسَّر المنع بالمعلومة.
        private bool IsOfficialBlocked => !string.IsNullOrWhiteSpace(_request?.OfficialBlockedReason);

        /// <summary>
        /// The surface must be built before MeasureClientSize runs, because the client size comes
        /// from the WPF tree's desired height.
        /// </summary>
        private PrintChoiceForm(ExportDialogSettings request)
        {
            _request = request;

            Text = request.WindowTitle;
            Name = "daqIqDialog";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // Mirrors the WinForms frame for right-to-left use. The hosted WPF root sets its own
            // FlowDirection separately in BuildSurface.
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            // Lets the form's KeyDown see keys before its child controls do, so OnKeyDown can
            // catch Escape.
            KeyPreview = true;

            RalveDor.Models.DaqiqAppIcon.Apply(this); // أيقونة النافذة
            _surface = BuildSurface();
            _host = new System.Windows.Forms.Integration.ElementHost { Dock = System.Windows.Forms.DockStyle.Fill, Child = _surface };
            Controls.Add(_host);
            // Wide dialogs use a 640-unit reference width and others use 600. The result is then
            // scaled for DPI and clamped to the screen under the cursor.
            ClientSize = MeasureClientSize(_surface, ChooseDesignWidth(request));

            // OnShown puts the initial focus on a choice, and OnFormClosed releases the hosted WPF
            // tree.
            KeyDown += OnKeyDown;
            Shown += OnShown;
            FormClosed += OnFormClosed;
        }

        /// <summary>
        /// Returns true only when the dialog was closed through Accept. The caller then reads its
        /// choices from the same request object.
        /// </summary>
        internal static bool ShowModal(System.Windows.Forms.IWin32Window owner, ExportDialogSettings request)
        {
            using (var dialog = new PrintChoiceForm(request))
            {
                // With no owner, CenterParent has nothing to centre on, so the dialog is centred
                // on the screen instead.
                if (owner == null)
                {
                    dialog.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
                    dialog.ShowDialog();
                }
                else dialog.ShowDialog(owner);
                // The form has already closed at this point but is not yet disposed, so its field
                // can still be read.
                return dialog._accepted;
            }
        }

        // نسخة ثابتة تُبنى دون ارتباط بنافذة (لا تُعرض ولا تُثبَّت لها ملكية).
        internal static Grid BuildTemplateChoices(
            DaqiqPrintTemplate defaultTemplate, out RadioButton official, out RadioButton analytical,
            DaqiqPrintChoiceText t = null, string group = null)
        {
            // A blank group falls back to the same GroupName used by the instance Card overload.
            // Radio buttons that share a GroupName are mutually exclusive.
            string group2 = string.IsNullOrWhiteSpace(group) ? "daqiq:tpl:init" : group;
            official = Card(
                DaqiqPrintChoiceDialog.Pick(t?.OfficialTitle, RalveDor.AppForms.L.s("النسق المعتمد")), DaqiqPrintChoiceDialog.Pick(t?.OfficialHint, RalveDor.AppForms.L.s("مجدول، مناسب للأرشفة والاعتماد")),
                OfficialPreview(), group2);
            analytical = Card(
                DaqiqPrintChoiceDialog.Pick(t?.AnalyticalTitle, RalveDor.AppForms.L.s("النسق التحليلي")), DaqiqPrintChoiceDialog.Pick(t?.AnalyticalHint, RalveDor.AppForms.L.s("مناسب للمراجعة الداخلية")),
                AnalyticalPreview(), group2);
            // Any template other than Official selects the analytical card, so exactly one of the
            // two starts checked.
            official.IsChecked = defaultTemplate == DaqiqPrintTemplate.Official;
            analytical.IsChecked = defaultTemplate != DaqiqPrintTemplate.Official;
            // The two cards share equal star-sized columns with a fixed 12-unit gap between them.
            return Cards(official, analytical, 12);
        }

        // ===== عرض النافذة =====
        private static double ChooseDesignWidth(ExportDialogSettings request)
        {
            // && binds tighter than ||. For example, Export mode with 2 formats and 3 ranges is
            // wide, and Document mode with 2 papers is not.
            bool wide = request.Mode == Mode.Export && (request.Formats.Length >= 3 || request.Ranges.Length >= 3)
                || request.Mode == Mode.Document && request.Papers.Length >= 3;
            return wide ? WideDesignWidth : DesignWidth;
        }

        // يقيس الاحتياج داخل عرض مرجعي ثابت، ثم يقتصّ العرض والارتفاع
        // على شاشة المؤشّر — لا على PrimaryScreen.
        private static Drawing.Size MeasureClientSize(FrameworkElement surface, double width)
        {
            // Measuring with infinite height yields the height the content needs at the fixed
            // reference width.
            surface.Measure(new Size(width, Double.PositiveInfinity));
            double s = RalveDor.AppForms.WpfNative.DaqiqStartupStage.DpiScale();
            var area = RalveDor.AppForms.WpfNative.DaqiqStartupStage.ScreenBoundsAtCursor();
            // Example: at a 1.25 scale, width 600 gives 750 pixels, and a desired height of 300
            // gives 375. Content shorter than 220 still gets 220 × scale. Both values are then
            // capped at the cursor screen's width minus 40 and height minus 120.
            int w = (int)Math.Ceiling(width * s);
            int h = (int)Math.Ceiling(Math.Max(220, surface.DesiredSize.Height) * s);
            return new Drawing.Size(Math.Min(w, area.Width - 40), Math.Min(h, area.Height - 120));
        }

        // ===== بناء السطح =====
        private FrameworkElement BuildSurface()
        {
            // Layout rounding and device-pixel snapping keep the thin chip borders and the preview
            // bars crisp.
            var root = new Grid
            {
                FlowDirection = FlowDirection.RightToLeft,
                Background = Brushes.White,
                UseLayoutRounding = true, SnapsToDevicePixels = true
            };
            // Inherited text properties on the root give every TextBlock below it the same font
            // and colour unless a block overrides them.
            TextElement.SetFontFamily(root, RalveDor.AppForms.WpfNative.FormKit.UiFont());
            TextElement.SetForeground(root, RalveDor.AppForms.WpfNative.FormKit.TextBrush());
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var header = BuildHeader();
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            var body = BuildBody();
            Grid.SetRow(body, 1);
            root.Children.Add(body);

            var footer = BuildFooter();
            Grid.SetRow(footer, 2);
            root.Children.Add(footer);

            // A preview handler on the root sees keys before the focused chip or button handles
            // them.
            root.PreviewKeyDown += OnRootPreviewKeyDown;
            return root;
        }

        private UIElement BuildHeader()
        {
            var grid = new Grid { Margin = new Thickness(22, 18, 22, 10) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The badge glyph depends on the mode: Export, Document, or any other mode.
            var icon = _request.Mode == Mode.Export ? "\uF4C6" : (_request.Mode == Mode.Document ? "\uE8A5" : "\uE1B3");
            var badge = new Border
            {
                Width = 44, Height = 44, CornerRadius = new CornerRadius(12),
                Background = Brush(234, 241, 255), VerticalAlignment = VerticalAlignment.Top,
                Child = new TextBlock
                {
                    Text = icon, FontFamily = IconFont, FontSize = 20,
                    Foreground = RalveDor.AppForms.WpfNative.FormKit.PrimaryBrush(), HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                }
            };
            grid.Children.Add(badge);

            var titles = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            titles.Children.Add(new TextBlock
            {
                Text = _request.Heading, FontSize = 17, FontWeight = FontWeights.Bold,
                TextWrapping = TextWrapping.Wrap
            });
            // The subheading row is added only when there is text, so the header does not reserve
            // an empty line.
            if (!string.IsNullOrWhiteSpace(_request.Subheading))
            {
                titles.Children.Add(new TextBlock
                {
                    Text = _request.Subheading, FontSize = 12.5, Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 0)
                });
            }
            Grid.SetColumn(titles, 1);
            grid.Children.Add(titles);
            return grid;
        }

        private UIElement BuildBody()
        {
            var stack = new StackPanel { Margin = new Thickness(22, 6, 22, 16) };
            // The range and format sections exist only in Export mode. A single format is shown as
            // plain content rather than as a chip.
            if (_request.Mode == Mode.Export)
            {
                if (_request.Ranges.Length > 1) Section(stack, BuildRangeSection());
                Section(stack, _request.Formats.Length > 1 ? BuildFormatSection() : BuildFormatSingle());
            }
            // The template section must be built after the format section because it checks
            // _formatChips when deciding on its note.
            if (_request.ShowTemplate) Section(stack, BuildTemplateSection());
            if (_request.Mode == Mode.Document) Section(stack, BuildPrintSection());
            // Both refreshes run once the sections exist, so the initial enabled state of the
            // cards matches the preselected format and paper.
            RefreshFormatFit();
            RefreshTemplateFit();
            return stack;
        }

        private static void Section(StackPanel target, FrameworkElement section)
        {
            // A null section, as returned by an empty BuildPrintSection, is skipped.
            if (section == null) return;
            // Only sections after the first get the 16-unit top gap. This replaces any margin the
            // section already had.
            if (target.Children.Count > 0) section.Margin = new Thickness(0, 16, 0, 0);
            target.Children.Add(section);
        }

        private FrameworkElement BuildRangeSection()
        {
            var panel = new StackPanel { Children = { Caption(RalveDor.AppForms.L.s("النطاق")) } };
            // This runs only when there are at least two ranges, so _rangeChips is never empty
            // when First reads it.
            _rangeChips = _request.Ranges.Select(RangeChip).ToArray();
            panel.Children.Add(StretchCards(_rangeChips, 12,
                _rangeChips.Length == 4 ? 2 : _rangeChips.Length));
            return panel;
        }

        private FrameworkElement BuildFormatSection()
        {
            var panel = new StackPanel { Children = { Caption(RalveDor.AppForms.L.s("نسق الورقة")) } };
            // With three or more formats each chip uses the wrapping layout, so its description
            // can break inside a narrower column.
            bool wrap = _request.Formats.Length > 2;
            _formatChips = _request.Formats.Select(f => CreateFormatChip(f, wrap)).ToArray();
            panel.Children.Add(StretchCards(_formatChips, 12, _formatChips.Length));
            return panel;
        }

        private RadioButton CreateFormatChip(DaqiqExportFormat format, bool wrap)
        {
            // Every format chip shares the group name from MessageTexts.agv, which keeps them
            // mutually exclusive.
            var chip = ChipButton(FormatChipContent(format, wrap), Messages.MessageTexts.agv());
            chip.Tag = format;
            chip.IsChecked = format == _request.Format;
            // Checking a chip re-runs RefreshFormatFit, so the template cards follow the chosen
            // format.
            chip.Checked += OnFormatChipChecked;
            return chip;
        }

        private void OnFormatChipChecked(object sender, RoutedEventArgs e) { RefreshFormatFit(); }

        private FrameworkElement BuildFormatSingle()
        {
            var panel = new StackPanel { Children = { Caption(RalveDor.AppForms.L.s("نسق الورقة")) } };
            // With one format there is nothing to choose: the content is shown without a chip, and
            // _formatChips stays null so ChosenFormat falls back to _request.Format.
            var only = (FrameworkElement)FormatChipContent(_request.Format, false);
            only.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(only);
            return panel;
        }

        private FrameworkElement BuildTemplateSection()
        {
            var section = new StackPanel();
            section.Children.Add(Caption(RalveDor.AppForms.L.s("النسق")));

            // These calls use the instance Card overload, which adds double-click to accept.
            _official = Card(_request.OfficialTitle, _request.OfficialHint, OfficialPreview());
            _analytical = Card(_request.AnalyticalTitle, _request.AnalyticalHint, AnalyticalPreview());
            _official.IsChecked = _request.Template == DaqiqPrintTemplate.Official;
            _analytical.IsChecked = _request.Template != DaqiqPrintTemplate.Official;
            section.Children.Add(Cards(_official, _analytical, 12));
            if (IsOfficialBlocked)
            {
                // A blocked official template overrides the requested template. The card is
                // unchecked and disabled, analytical is forced on, and the reason appears both as
                // a tooltip and as a note.
                _official.IsChecked = false;
                _official.IsEnabled = false;
                _official.Opacity = 0.55;
                _official.ToolTip = _request.OfficialBlockedReason;
                _analytical.IsChecked = true;
                var why = Note(RalveDor.AppForms.L.s("النسق المعتمد متاح عند اكتماله:") + Environment.NewLine + _request.OfficialBlockedReason);
                why.Foreground = RalveDor.AppForms.WpfNative.FormKit.DangerBrush();
                why.FontWeight = FontWeights.SemiBold;
                section.Children.Add(why);
            }
            if (_request.Mode == Mode.Export)
            {
                // The note appears only when several formats are offered and at least one of them
                // does not support templates. Its wording depends on whether Word is among the
                // formats.
                if (_formatChips != null && _request.Formats.Any(f => !DaqiqPrintChoiceDialog.SupportsTemplate(f)))
                {
                    _pdfOnlyNote = Note(_request.Formats.Contains(DaqiqExportFormat.Word)
                        ? RalveDor.AppForms.L.s("النٌّسق (اعتماد/تحليلي) يُحفَظ مع الخصائص المعتمدة ويُستعمل في Excel وWord واللوح التحليلي والتقرير وواجهة الويب؛ يبقى للـPDF والطباعة قالبٌ رقميٌّ متوافق.")
                        : RalveDor.AppForms.L.s("النسق (اعتماد/تحليلي) يُحفَظ مع الخصائص المعتمدة ويُستعمل في PDF والطباعة وواجهة الويب؛ يبقى في Excel تقسيمه المنسّق."));
                    section.Children.Add(_pdfOnlyNote);
                }
            }
            else if (_request.Mode == Mode.Document)
            {
                // The note is added only when some offered paper differs from the value returned
                // by UiStrings.OQ. RefreshTemplateFit then shows or hides it.
                if (_request.TemplateOnlyForA4 && _request.Papers.Any(p => p != Localization2.UiStrings.OQ()))
                {
                    _a4OnlyNote = Note(RalveDor.AppForms.L.s("القالب (اعتماد/تحليلي) مختصٌّ بصفحات A4؛ الملصقة والشريطية الحرارية ضمن عدّاد النسخ دائماً Barcode/QR 92x52mm."));
                    section.Children.Add(_a4OnlyNote);
                }
            }
            else if (_request.Remembered)
            {
                // This note applies only to modes that are neither Export nor Document, and only
                // when Remembered is set.
                section.Children.Add(Note(RalveDor.AppForms.L.s("لوحة الطباعة السريعة تستعمل آخر نسق طباعة محفوظ وتحافظ على إعدادات الطباعة.")));
            }
            // The skip box is built only on request. Accept copies its state back only when it
            // exists.
            if (_request.ShowSkipOption)
            {
                _skip = FormKit.Check(_request.SkipText);
                _skip.IsChecked = _request.Skip;
                _skip.Margin = new Thickness(0, 10, 0, 0);
                section.Children.Add(_skip);
                var skipNote = Note(Localization2.UiStrings.Ivp());
                // The 26-unit left indent lines the note up under the check box text rather than
                // under the box.
                skipNote.Margin = new Thickness(26, 0, 0, 0);
                section.Children.Add(skipNote);
            }
            return section;
        }

        // ===== فصل طباعة السجلات =====
        private FrameworkElement BuildPrintSection()
        {
            var section = new StackPanel();
            // Paper chips appear only when there are at least two papers, so _paperChips is never
            // empty.
            bool paperShown = _request.Papers.Length > 1;
            FrameworkElement paperBlock = null;
            if (paperShown)
            {
                var paperGroup = new StackPanel { Children = { Caption(RalveDor.AppForms.L.s("الورقة")) } };
                _paperChips = _request.Papers.Select(PaperChip).ToArray();
                paperGroup.Children.Add(StretchCards(_paperChips, 8, _paperChips.Length));
                paperBlock = paperGroup;
            }
            FrameworkElement rightBlock = null;
            if (_request.ShowCopies)
                rightBlock = new StackPanel { Children = { Caption(RalveDor.AppForms.L.s("عدد النسخ")), BuildCopiesControl() } };
            FrameworkElement printBlock = null;
            // When both blocks exist they share a row: paper chips take the star column, and the
            // copies control takes an auto column after a 16-unit gap.
            if (paperBlock != null && rightBlock != null)
            {
                var sideBy = new Grid();
                sideBy.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                sideBy.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                sideBy.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                sideBy.Children.Add(paperBlock);
                Grid.SetColumn(rightBlock, 2);
                sideBy.Children.Add(rightBlock);
                printBlock = sideBy;
            }
            else printBlock = paperBlock ?? rightBlock;
            // With only one of the two blocks, that block is used alone, and with neither nothing
            // is added.
            if (printBlock != null) section.Children.Add(printBlock);

            if (_request.ShowPreview)
            {
                _preview = FormKit.Check(RalveDor.AppForms.L.s("معاينة قبل الطباعة"));
                _preview.IsChecked = _request.UsePreview;
                // The top gap is applied only when something is already above the box, so a lone
                // check box sits flush.
                _preview.Margin = new Thickness(0, section.Children.Count > 0 ? 14 : 0, 0, 0);
                section.Children.Add(_preview);
            }
            if (_request.ShowAttachTerms)
            {
                _attachTerms = FormKit.Check(RalveDor.AppForms.L.s("طباعة سجلّ البند الرقابي مع السجل"));
                _attachTerms.IsChecked = _request.AttachTerms;
                // As with the preview box, the 10-unit gap appears only when earlier content
                // exists.
                _attachTerms.Margin = new Thickness(0, section.Children.Count > 0 ? 10 : 0, 0, 0);
                section.Children.Add(_attachTerms);
                var noteTerms = Note(RalveDor.AppForms.L.s("تُلحَق صفحات السجل المحدّد بذات النسق المختار تحت عنوان خاص."));
                noteTerms.Margin = new Thickness(26, 2, 0, 0);
                section.Children.Add(noteTerms);
            }
            if (_request.ShowCopies)
            {
                // The error line starts collapsed and takes no space. TryGetInteger shows it, and
                // any edit to the copy count hides it again.
                _error = new TextBlock
                {
                    Text = Localization2.UiStrings.FieldSeparator(), Foreground = RalveDor.AppForms.WpfNative.FormKit.DangerBrush(),
                    FontSize = 12, Margin = new Thickness(0, 6, 0, 0), Visibility = Visibility.Collapsed
                };
                section.Children.Add(_error);
            }

            // An empty section returns null, and Section then drops it.
            if (section.Children.Count <= 0) return null;
            return section;
        }

        private UIElement BuildCopiesControl()
        {
            var group = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            var decrease = ActionButton("\uF8AA", RalveDor.AppForms.L.s("إنقاص عدد النسخ"));
            decrease.Click += OnDecrease;
            // MaxLength 2 together with the 1–20 check in TryGetInteger bounds what can be
            // accepted. The field starts with the request's copy count in invariant digits.
            _copies = new TextBox
            {
                Text = _request.Copies.ToString(CultureInfo.InvariantCulture), Width = 58, MaxLength = 2,
                BorderThickness = new Thickness(0), Background = Brushes.Transparent, FontSize = 15,
                FontWeight = FontWeights.SemiBold, HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(_copies, RalveDor.AppForms.L.s("عدد النسخ"));
            // If a typed chunk contains any character that is not a digit, the whole chunk is
            // rejected. ASCII, Arabic-Indic and Extended Arabic-Indic digits are allowed, and
            // DigitsOnly converts them when the text is read.
            _copies.PreviewTextInput += (s, e) =>
            {
                foreach (char c in e.Text)
                {
                    // لوحة الأرقام العربية لغة واجهة كاملة — خانة العدد تقبل أرقامها وتحوّلها
                    if (!IsDigit(c)) { e.Handled = true; return; }
                }
            };
            // Any change to the text hides the validation error.
            _copies.TextChanged += OnCopiesChanged;
            var countCage = new Border
            {
                Height = 38, Margin = new Thickness(6, 0, 6, 0), CornerRadius = new CornerRadius(9),
                BorderBrush = RalveDor.AppForms.WpfNative.FormKit.LineBrush(), BorderThickness = new Thickness(1),
                Background = Brushes.White, Child = _copies
            };
            var increase = ActionButton("\uF8AB", RalveDor.AppForms.L.s("زيادة عدد النسخ"));
            increase.Click += OnIncrease;
            // The horizontal panel inherits right-to-left flow, so the first child, increase,
            // appears on the right and decrease on the left.
            group.Children.Add(increase);
            group.Children.Add(countCage);
            group.Children.Add(decrease);
            return group;
        }

        // ===== تذييل العمل =====
        private UIElement BuildFooter()
        {
            var panel = new Border
            {
                Background = RalveDor.AppForms.WpfNative.FormKit.SoftBackgroundBrush(), BorderBrush = RalveDor.AppForms.WpfNative.FormKit.LineBrush(),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(22, 12, 18, 12)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // The key hint takes the star column, and the buttons take the auto column at the far
            // end.
            grid.Children.Add(new TextBlock
            {
                Text = _request.KeyHint, FontSize = 11.5, Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                VerticalAlignment = VerticalAlignment.Center
            });
            // The accept button is 120 units wide and the cancel button 96.
            _accept = FormKit.GradientPrimaryButton(_request.AcceptText, 120);
            _accept.Click += OnAccept;
            _cancel = FormKit.OutlineActionButton(RalveDor.AppForms.L.s("إلغاء"), 96, false);
            _cancel.Click += OnCancel;
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            actions.Children.Add(_accept);
            actions.Children.Add(_cancel);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(actions);
            panel.Child = grid;
            return panel;
        }

        private void RefreshFormatFit()
        {
            // This needs both multiple format chips and the template cards. Otherwise the enabled
            // state of the cards is left as BuildTemplateSection set it.
            if (_formatChips == null || _official == null) return;
            bool fits = DaqiqPrintChoiceDialog.SupportsTemplate(ChosenFormat());
            // Official stays disabled while blocked even if the format fits. Analytical depends
            // only on the format.
            _official.IsEnabled = fits && !IsOfficialBlocked;
            _analytical.IsEnabled = fits;
            // Hidden rather than Collapsed keeps the note's space, so the measured dialog height
            // does not change when the format changes.
            if (_pdfOnlyNote != null) _pdfOnlyNote.Visibility = fits ? Visibility.Hidden : Visibility.Visible;
        }

        private void RefreshTemplateFit()
        {
            // This acts only when TemplateOnlyForA4 is set. The cards are usable only when the
            // chosen paper equals the value returned by UiStrings.OQ.
            if (!_request.TemplateOnlyForA4 || _official == null) return;
            bool fits = ChosenPaper() == Localization2.UiStrings.OQ();
            _official.IsEnabled = fits && !IsOfficialBlocked;
            _analytical.IsEnabled = fits;
            if (_a4OnlyNote != null) _a4OnlyNote.Visibility = fits ? Visibility.Hidden : Visibility.Visible;
        }

        private DaqiqExportFormat ChosenFormat()
        {
            // The Tag holds the format set in CreateFormatChip. With no chips, the request's own
            // format is the answer.
            if (_formatChips != null) return (DaqiqExportFormat)First(_formatChips).Tag;
            return _request.Format;
        }

        private string ChosenPaper()
        {
            // The Tag holds the paper string set in PaperChip.
            if (_paperChips != null) return (string)First(_paperChips).Tag;
            return _request.Paper;
        }

        // chip بلا اختيار يتراجع للأوّل
        private static RadioButton First(RadioButton[] items)
        {
            // The array must be non-empty. Every chip array is built only from two or more items,
            // so items[0] always exists.
            return items.FirstOrDefault(i => i.IsChecked == true) ?? items[0];
        }

        private void FocusSelection()
        {
            // Focus goes, in this order, to: the range chips; a format chip whose format cannot
            // take a template; the checked template card when official is enabled; any format
            // chip; any paper chip; and finally the accept button.
            UIElement target;
            if (_rangeChips != null) target = First(_rangeChips);
            else if (_formatChips != null && !DaqiqPrintChoiceDialog.SupportsTemplate(ChosenFormat())) target = First(_formatChips);
            else if (_official != null && _official.IsEnabled) target = _official.IsChecked == true ? _official : _analytical;
            else if (_formatChips != null) target = First(_formatChips);
            else if (_paperChips != null) target = First(_paperChips);
            else target = _accept;
            target.Focus();
            Keyboard.Focus(target);
        }

        // ===== تنقّل لوحة المفاتيح =====
        private void OnRootPreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Escape closes as cancelled before any control sees the key.
                case Key.Escape: e.Handled = true; Close(false); return;
                case Key.Return:
                    e.Handled = true;
                    // Return cancels only when the cancel button has focus. From any other
                    // element, including a chip or card, it runs Accept, which may stay open if
                    // the copy count is invalid.
                    if (Keyboard.FocusedElement == _cancel) Close(false);
                    else Accept();
                    return;
                case Key.Left:
                case Key.Right:
                    var chip = Keyboard.FocusedElement as RadioButton;
                    var row = ChipsFor(chip);
                    if (row == null) return;
                    e.Handled = true;
                    // In the right-to-left layout, Left moves to the next index and Right to the
                    // previous one. Example: from index 1, Left targets 2 and Right targets 0.
                    int target = Array.IndexOf(row, chip) + (e.Key == Key.Left ? 1 : -1);
                    // Movement stops at either end and at a disabled chip. The key is still marked
                    // handled, so focus does not wander.
                    if (target < 0 || target >= row.Length || !row[target].IsEnabled) return;
                    // Checking the chip raises its Checked handler, so format and paper moves
                    // refresh the template cards straight away.
                    row[target].IsChecked = true;
                    row[target].Focus();
                    return;
            }
        }

        private RadioButton[] ChipsFor(RadioButton chip)
        {
            if (chip == null) return null;
            // The two template cards form their own row, so Left/Right switches between them.
            if (_official != null && (chip == _official || chip == _analytical)) return new[] { _official, _analytical };
            foreach (var row in new[] { _rangeChips, _formatChips, _paperChips })
                if (row != null && Array.IndexOf(row, chip) >= 0) return row;
            return null;
        }

        // ===== الإغلاق =====
        private void Accept()
        {
            int copies = _request.Copies;
            // The count is validated only in Document mode when the field exists. On failure
            // Accept returns without closing, and TryGetInteger shows the error.
            if (_request.Mode == Mode.Document && _copies != null && !TryGetInteger(out copies)) return;

            // Official is stored only when its card is checked and no block reason exists.
            // Anything else stores Analytical.
            if (_official != null)
                _request.Template = _official.IsChecked == true && !IsOfficialBlocked ? DaqiqPrintTemplate.Official : DaqiqPrintTemplate.Analytical;
            // Each value is written back only when its control was built, so hidden sections keep
            // the request's original value.
            if (_formatChips != null) _request.Format = ChosenFormat();
            if (_rangeChips != null) _request.Range = (DaqiqExportRange)First(_rangeChips).Tag;
            if (_skip != null) _request.Skip = _skip.IsChecked == true;

            // Paper, copies and the two check boxes are written back only in Document mode. Paper
            // falls back to the request value when no chips exist.
            if (_request.Mode == Mode.Document)
            {
                _request.Paper = ChosenPaper();
                _request.Copies = copies;
                if (_preview != null) _request.UsePreview = _preview.IsChecked == true;
                if (_attachTerms != null) _request.AttachTerms = _attachTerms.IsChecked == true;
            }
            Close(true);
        }

        private void Close(bool accepted)
        {
            _accepted = accepted;
            // Setting DialogResult on a modal WinForms form ends ShowDialog, so no explicit Close
            // call is needed.
            DialogResult = accepted ? System.Windows.Forms.DialogResult.OK : System.Windows.Forms.DialogResult.Cancel;
        }

        private bool TryGetInteger(out int value)
        {
            // Only whole numbers from 1 to 20 pass. For example, "٠" converts to "0" and fails,
            // while "٢٠" becomes "20" and passes. On failure the field is focused and its text
            // selected for retyping.
            if (int.TryParse(DigitsOnly(_copies.Text), NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value >= 1 && value <= 20) return true;
            _error.Text = Localization2.UiStrings.Ivs();
            _error.Visibility = Visibility.Visible;
            _copies.Focus();
            _copies.SelectAll();
            return false;
        }

        // يعدُّ النسخ مثل مسقطه على الشاشة: يقبل المدخل الفارغ 1 ولا يتجاوز الحدّ
        private void Step(int delta)
        {
            int value;
            // Empty or unparseable text counts as 1. From empty, increase gives 2 and decrease
            // stays at 1.
            if (!int.TryParse(DigitsOnly(_copies.Text), NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) value = 1;
            // The clamp keeps the result between 1 and 20: 20 + 1 stays 20 and 1 − 1 stays 1.
            value = Math.Max(1, Math.Min(20, value + delta));
            _copies.Text = value.ToString(CultureInfo.InvariantCulture);
        }

        private static bool IsDigit(char c)
        {
            // Three digit ranges are accepted: ASCII 0–9, Arabic-Indic U+0660–0669 and Extended
            // Arabic-Indic U+06F0–06F9.
            return c >= '0' && c <= '9' || (c >= '\u0660' && c <= '\u0669') || (c >= '\u06F0' && c <= '\u06F9');
        }

        // لوحة العربية تنتج ٠-٩ ؛ القراءة تمرّ بهذا التحويل
        private static string DigitsOnly(string text)
        {
            // Text is trimmed before conversion, and null becomes an empty string. Example: " ٣ "
            // becomes "3" because '0' + (U+0663 − U+0660) = '3'. Any other character passes
            // through unchanged and then fails int.TryParse.
            char[] chars = (text ?? "").Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] >= '\u0660' && chars[i] <= '\u0669') chars[i] = (char)('0' + (chars[i] - '\u0660'));
                else if (chars[i] >= '\u06F0' && chars[i] <= '\u06F9') chars[i] = (char)('0' + (chars[i] - '\u06F0'));
            }
            return new string(chars);
        }

        // ===== بطاقة اختيار كبيرة: رسمٌ مُصغّر + عنوان + وصف =====
        private RadioButton Card(string title, string description, UIElement preview)
        {
            var card = Card(title, description, preview, "daqiq:tpl:init");
            // Double-clicking an enabled card selects it and accepts at once. Disabled cards
            // ignore the double-click.
            card.MouseDoubleClick += (s, e) =>
            {
                if (!card.IsEnabled) return;
                card.IsChecked = true;
                Accept();
            };
            return card;
        }

        private static RadioButton Card(string title, string description, UIElement preview, string group)
        {
            // The preview sits in a fixed 76×92 box, so every card's thumbnail column is the same
            // width.
            var cage = new Border
            {
                Width = 76, Height = 92, CornerRadius = new CornerRadius(9), Background = Brush(241, 245, 249), Child = preview
            };
            var texts = new StackPanel { Margin = new Thickness(12, 2, 0, 0) };
            texts.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold });
            texts.Children.Add(new TextBlock
            {
                Text = description, FontSize = 12, Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0)
            });
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.Children.Add(cage);
            Grid.SetColumn(texts, 1);
            row.Children.Add(texts);
            // FocusVisualStyle is null because the parsed template draws its own selected and
            // focused appearance.
            var card = new RadioButton
            {
                GroupName = group,
                Content = row,
                Template = CardTemplate(),
                Padding = new Thickness(12),
                Cursor = System.Windows.Input.Cursors.Hand,
                FocusVisualStyle = null,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };
            // The accessible name is a fixed prefix followed by the card title.
            AutomationProperties.SetName(card, RalveDor.AppForms.L.s("معلّم بـاسمه") + title);
            return card;
        }

        private static RadioButton ChipButton(UIElement content, string group)
        {
            // Chips that share a group name are mutually exclusive. Each chip gets a freshly
            // parsed template.
            return new RadioButton
            {
                GroupName = group,
                Content = content,
                Template = ChipTemplate(),
                Padding = new Thickness(12, 8, 12, 8),
                Cursor = System.Windows.Input.Cursors.Hand,
                FocusVisualStyle = null,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch
            };
        }

        private UIElement FormatChipContent(DaqiqExportFormat format, bool wrap)
        {
            // The description depends on wrap, and for PDF also on ShowTemplate, giving four PDF
            // variants. Any format other than Pdf, Csv or Word uses the default badge.
            switch (format)
            {
                case DaqiqExportFormat.Pdf:
                    return StackChipContent(Localization2.UiStrings.CQx(), Color.FromRgb(185, 28, 28),
                        wrap
                            ? (_request.ShowTemplate ? Localization2.UiStrings.IvV() : Localization2.UiStrings.Ivu())
                            : (_request.ShowTemplate ? Localization2.UiStrings.IvU() : Localization2.UiStrings.Ivt()),
                        wrap);
                case DaqiqExportFormat.Csv:
                    return StackChipContent(Localization2.UiStrings.Ivv(), Color.FromRgb(15, 118, 110),
                        wrap ? Localization2.UiStrings.Ivw() : Localization2.UiStrings.IvW(), wrap);
                case DaqiqExportFormat.Word:
                    return StackChipContent(Localization2.UiStrings.bpN(), Color.FromRgb(29, 78, 216),
                        Localization2.UiStrings.elq(), wrap);
                default:
                    return StackChipContent(Localization2.UiStrings.IvX(), Color.FromRgb(16, 124, 65),
                        wrap ? Localization2.UiStrings.IvY() : Localization2.UiStrings.Ivx(), wrap);
            }
        }

        // شارة نسق مع نصّ الاختيار
        private static UIElement StackChipContent(string badge, Color color, string description, bool wrap)
        {
            var badgeBox = new Border
            {
                CornerRadius = new CornerRadius(5), Background = Brush(color.R, color.G, color.B),
                Padding = new Thickness(6, 1, 6, 1),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = badge, FlowDirection = System.Windows.FlowDirection.LeftToRight, FontSize = 10.5,
                    FontWeight = FontWeights.Bold, Foreground = Brushes.White
                }
            };
            var text = new TextBlock
            {
                Text = description, FontSize = 12.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center
            };
            // Narrow chips put badge and text side by side in a horizontal stack. The wrapping
            // layout uses a grid whose star column limits the text width so it can wrap.
            if (!wrap)
            {
                var single = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { badgeBox, text } };
                AutomationProperties.SetName(single, description);
                return single;
            }
            text.TextWrapping = TextWrapping.Wrap;
            var wide = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition { Width = GridLength.Auto }, new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) } },
                Children = { badgeBox }
            };
            Grid.SetColumn(text, 1);
            wide.Children.Add(text);
            AutomationProperties.SetName(wide, description);
            return wide;
        }

        private static UIElement ChipText(string text)
        {
            return new TextBlock
            {
                Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            };
        }

        private static string RangeName(DaqiqExportRange range)
        {
            switch (range)
            {
                case DaqiqExportRange.AllMatches: return Localization2.UiStrings.Ivy();
                case DaqiqExportRange.Checked: return Localization2.UiStrings.Emy();
                case DaqiqExportRange.Filtered: return Localization2.UiStrings.IvZ();
                default: return Localization2.UiStrings.Ivz();
            }
        }

        private static UIElement PaperContent(string name, string detail)
        {
            return new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                Children =
                {
                    new TextBlock
                    {
                        Text = name, FlowDirection = System.Windows.FlowDirection.LeftToRight, FontSize = 13,
                        FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center
                    },
                    new TextBlock
                    {
                        Text = detail, FontSize = 12, Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                        Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
                    }
                }
            };
        }

        private static string PaperName(string paper)
        {
            // Only the paper equal to UiStrings.BMr gets a replacement display name. Every other
            // paper shows its own string.
            if (paper != Localization2.UiStrings.BMr()) return paper;
            return Localization2.UiStrings.aKE();
        }

        private static string PaperDetail(string paper)
        {
            // There are three detail texts: one for the BMr paper, one for the OQ paper and one
            // shared by all others.
            if (paper == Localization2.UiStrings.BMr()) return Localization2.UiStrings.IWA();
            if (paper == Localization2.UiStrings.OQ()) return Localization2.UiStrings.IWa();
            return Localization2.UiStrings.IWB();
        }

        private static Button ActionButton(string glyph, string name)
        {
            // This reuses the outline button style at a square 38-unit width and replaces its
            // content with a glyph in IconFont.
            var button = FormKit.OutlineActionButton(string.Empty, 38, false);
            button.Content = new TextBlock { Text = glyph, FontFamily = IconFont, FontSize = 12 };
            button.Padding = new Thickness(0);
            button.Margin = new Thickness(0);
            AutomationProperties.SetName(button, name);
            return button;
        }

        private static Grid Cards(UIElement first, UIElement second, double spacing)
        {
            // There are two equal star columns with a fixed gap column between them. The second
            // item is placed in column 2.
            var grid = new Grid
            {
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) },
                    new ColumnDefinition { Width = new GridLength(spacing) },
                    new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }
                },
                Children = { first }
            };
            Grid.SetColumn(second, 2);
            grid.Children.Add(second);
            return grid;
        }

        private static Grid StretchCards(RadioButton[] items, double spacing, int perRow)
        {
            // Two items that may share a row take the simpler two-column layout from Cards.
            if (items.Length == 2 && perRow >= 2) return Cards(items[0], items[1], spacing);
            // perRow is clamped to between 1 and the item count, so a request for 6 columns with 4
            // items gives 4 columns.
            perRow = Math.Max(1, Math.Min(perRow, items.Length));
            var grid = new Grid();
            for (int i = 0; i < perRow; i++)
            {
                if (i > 0) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(spacing) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            }
            // Ceiling division: 5 items at 3 per row gives (5+2)/3 = 2 rows. Gap rows and gap
            // columns sit between them.
            int rows = (items.Length + perRow - 1) / perRow;
            for (int row = 0; row < rows; row++)
            {
                if (row > 0) grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(spacing) });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            for (int i = 0; i < items.Length; i++)
            {
                // The index is doubled to skip gap tracks. Item 4 at 3 per row lands in row
                // (4/3)×2 = 2 and column (4%3)×2 = 2.
                System.Windows.Controls.Grid.SetRow(items[i], (i / perRow) * 2);
                System.Windows.Controls.Grid.SetColumn(items[i], (i % perRow) * 2);
                grid.Children.Add(items[i]);
            }
            return grid;
        }

        private static TextBlock Caption(string text)
        {
            return new TextBlock
            {
                Text = text, FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(), Margin = new Thickness(0, 0, 0, 8)
            };
        }

        private static TextBlock Note(string text)
        {
            return new TextBlock
            {
                Text = text, FontSize = 11.5, Foreground = RalveDor.AppForms.WpfNative.FormKit.MutedBrush(),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0)
            };
        }

        private static ControlTemplate CardTemplate()
        {
            // Parses the XAML markup returned by UiStrings.IWb into a new ControlTemplate on every
            // call.
            return (ControlTemplate)XamlReader.Parse(Localization2.UiStrings.IWb());
        }

        private static ControlTemplate ChipTemplate()
        {
            return (ControlTemplate)XamlReader.Parse(Localization2.UiStrings.IWC());
        }

        // ===== معاينة شكلية للنسقين =====
        private static UIElement OfficialPreview()
        {
            var page = NewPage();
            // The official thumbnail is a centred dot, two title bars, a double rule, five rows
            // pairing a label bar with a number bar, and two footer lines.
            Dot(page, 24, 5, 8, PageInk);
            Bar(page, 16, 16, 24, 2.5, PageInk);
            Bar(page, 20, 21, 16, 1.6, PageFaint);
            Bar(page, 7, 27, 42, 1, PageInk);
            Bar(page, 7, 29.2, 42, 0.6, PageInk);
            // The rows start at y = 34 and are 5.2 units apart, so the fifth row sits at 54.8,
            // above the rule at 60.
            for (int i = 0; i < 5; i++)
            {
                double y = 34 + i * 5.2;
                Bar(page, 27, y, 22, 1.6, PageLine);
                Bar(page, 7, y, 12, 1.6, PageNumber);
            }
            Bar(page, 7, 60, 12, 0.8, PageInk);
            Bar(page, 7, 66, 14, 0.8, PageNumber);
            Bar(page, 35, 66, 14, 0.8, PageNumber);
            return FinishPage(page);
        }

        private static UIElement AnalyticalPreview()
        {
            var page = NewPage();
            // The analytical thumbnail has a primary-coloured header band, a tinted summary strip,
            // six rows of coloured gain bars and a small column chart.
            Bar(page, 0, 0, 56, 10, RalveDor.AppForms.WpfNative.FormKit.PrimaryBrush());
            Bar(page, 28, 4, 22, 1.8, Brushes.White);
            Bar(page, 5, 14, 46, 5, Brush(219, 234, 254));
            double[] gains = { 9, 5, 7, 10, 4, 8 };
            System.Windows.Media.Brush up = Brush(22, 163, 74);
            System.Windows.Media.Brush down = Brush(220, 38, 38);
            for (int i = 0; i < 6; i++)
            {
                double y = 21 + i * 6;
                // Odd rows get a pale band, giving alternating shading.
                if (i % 2 == 1) Bar(page, 5, y, 46, 6, Brush(248, 250, 252));
                Bar(page, 32, y + 2.2, 19, 1.6, PageLine);
                Bar(page, 18, y + 2.2, 11, 1.6, PageNumber);
                // Rows 1 and 4 use the red brush and the other rows the green one. Each bar's
                // length comes from gains.
                Bar(page, 5, y + 1.6, gains[i], 2.8, i == 1 || i == 4 ? down : up);
            }
            double[] columns = { 4, 6, 5, 8, 7, 10 };
            for (int i = 0; i < 6; i++)
            {
                // Each column's top is 69 minus its height, so all bottoms line up at 69. Example:
                // i = 3 has height 8, so it starts at x = 29, y = 61. The last column uses the
                // primary brush.
                Bar(page, 8 + i * 7, 69 - columns[i], 4, columns[i],
                    i == 5 ? RalveDor.AppForms.WpfNative.FormKit.PrimaryBrush() : Brush(147, 197, 253));
            }
            return FinishPage(page);
        }

        private static Canvas NewPage()
        {
            // Left-to-right flow makes canvas coordinates count from the left even inside the
            // right-to-left root. The clip rounds the page corners with a 3-unit radius.
            return new Canvas
            {
                Width = 56, Height = 72, FlowDirection = System.Windows.FlowDirection.LeftToRight,
                Background = Brushes.White,
                Clip = new RectangleGeometry(new Rect(0, 0, 56, 72), 3, 3)
            };
        }

        private static UIElement FinishPage(Canvas page)
        {
            // The outline is added last so it is drawn over the bars at the page edge.
            page.Children.Add(new Rectangle { Width = 56, Height = 72, RadiusX = 3, RadiusY = 3, Stroke = PageLine, StrokeThickness = 1 });
            return new Border
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Child = page,
                Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 1, Direction = 270, Opacity = 0.14, Color = Colors.Black }
            };
        }

        private static void Bar(Canvas page, double left, double top, double width, double height, System.Windows.Media.Brush fill)
        {
            // The corner radius is capped at 1 and at half the height. For example, a 0.6-high bar
            // gets a radius of 0.3 and does not bulge.
            var bar = new Rectangle
            {
                Width = width, Height = height, Fill = fill,
                RadiusX = Math.Min(1, height / 2), RadiusY = Math.Min(1, height / 2)
            };
            Canvas.SetLeft(bar, left);
            Canvas.SetTop(bar, top);
            page.Children.Add(bar);
        }

        private static void Dot(Canvas page, double left, double top, double size, System.Windows.Media.Brush fill)
        {
            var dot = new Ellipse { Width = size, Height = size, Fill = fill };
            Canvas.SetLeft(dot, left);
            Canvas.SetTop(dot, top);
            page.Children.Add(dot);
        }

        private static SolidColorBrush Brush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            // A frozen brush cannot be changed afterwards, so the static brushes below can be
            // shared by every preview.
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// This font is shared by the header badge glyph and the copy buttons.
        /// </summary>
        internal static readonly System.Windows.Media.FontFamily IconFont =
            new System.Windows.Media.FontFamily(RalveDor.AppForms.L.s("gui_font"));

        /// <summary>
        /// These are the shared colours for the preview thumbnails' ink, lines, faint text and
        /// numbers.
        /// </summary>
        private static readonly System.Windows.Media.Brush PageInk = Brush(30, 58, 138);
        private static readonly System.Windows.Media.Brush PageLine = Brush(203, 213, 225);
        private static readonly System.Windows.Media.Brush PageFaint = Brush(148, 163, 184);
        private static readonly System.Windows.Media.Brush PageNumber = Brush(100, 116, 139);

        private void OnKeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
        {
            // This handles Escape when the key reaches the form itself rather than the hosted
            // surface's PreviewKeyDown.
            if (e.KeyCode != System.Windows.Forms.Keys.Escape) return;
            e.Handled = true;
            Close(false);
        }

        private void OnShown(object sender, EventArgs e)
        {
            _host.Select();
            // Focus is set through the WPF dispatcher at Input priority, after the host has been
            // selected, so the WPF focus change lands inside a host that already has focus.
            _surface.Dispatcher.BeginInvoke(new Action(FocusSelection),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        private void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // The hosted tree is detached before the host is disposed. Clearing the field makes
            // any later call return at once.
            if (_host == null) return;
            _host.Child = null;
            _host.Dispose();
            _host = null;
        }

        private RadioButton RangeChip(DaqiqExportRange range)
        {
            string name = RangeName(range);
            var chip = ChipButton(ChipText(name), "daqIqRangeGroup");
            chip.Tag = range;
            // A chip starts checked only when its range equals the request's range. If none
            // matches, First falls back to the first chip.
            chip.IsChecked = range == _request.Range;
            AutomationProperties.SetName(chip, Localization2.UiStrings.IWD() + name);
            return chip;
        }

        private RadioButton PaperChip(string paper)
        {
            var chip = ChipButton(PaperContent(PaperName(paper), PaperDetail(paper)), Localization2.UiStrings.IWd());
            chip.Tag = paper;
            // Papers are matched without regard to case, unlike the exact comparisons in PaperName
            // and PaperDetail.
            chip.IsChecked = string.Equals(paper, _request.Paper, StringComparison.OrdinalIgnoreCase);
            chip.Checked += OnPaperChanged;
            return chip;
        }

        private void OnPaperChanged(object sender, RoutedEventArgs e) { RefreshTemplateFit(); }
        private void OnDecrease(object sender, RoutedEventArgs e) { Step(-1); }
        private void OnCopiesChanged(object sender, TextChangedEventArgs e)
        {
            // The null check covers the case where the error block was never built.
            if (_error != null) _error.Visibility = Visibility.Collapsed;
        }
        private void OnIncrease(object sender, RoutedEventArgs e) { Step(1); }
        private void OnAccept(object sender, RoutedEventArgs e) { Accept(); }
        private void OnCancel(object sender, RoutedEventArgs e) { Close(false); }
    }
}
