/*
 * Builds WPF visuals for the invoice screen in code: two plain lookup item classes for drop-down
 * lists, a rounded button template with hover and pressed colours, a four-column data template and
 * matching header for account lists, and a bordered input wrapper that highlights on focus. The
 * static helper shares one font built from the default family in the string table. The account
 * item template and the dropdown header each set the same four column widths (95, 220, 85, 105),
 * so the header lines up over the rows only while both are changed together.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace RalveDor.AppForms.Invoice
{
    // ================================================================
    //  عنصر حساب يعرض في ListBox القائمة المنسدلة
    // ================================================================
    public class InvoiceAccountLookupItem
    {
        /// <summary>The lookup table column that fills Nature.</summary>
        public const string NatureColumnName = nameof(Nature);

        public int AccountID { get; set; }
        /// <summary>
        /// These text properties start from the string table's empty value text rather than null,
        /// so bindings and DisplayText see that value until a caller assigns another.
        /// </summary>
        public string AccountCode { get; set; } = Localization2.UiStrings.EmptyValueText();
        public string AccountName { get; set; } = Localization2.UiStrings.EmptyValueText();
        public string Nature { get; set; } = Localization2.UiStrings.EmptyValueText();
        public string Phone { get; set; } = Localization2.UiStrings.EmptyValueText();

        /// <summary>نص العرض الافتراضي إذا كان DataTemplate غير متاح</summary>
        public string DisplayText =>
            string.IsNullOrWhiteSpace(AccountCode) ? AccountName ?? Localization2.UiStrings.EmptyValueText() : AccountCode + Localization2.UiStrings.PayTypeSeparator() + AccountName;

        /// <summary>
        /// ToString returns DisplayText, so a ListBox without a DataTemplate shows, for code 1101
        /// and name Cash, 1101 followed by the pay-type separator and then Cash. A blank or
        /// whitespace code shows the name alone, and a null name then falls back to the empty value
        /// text.
        /// </summary>
        public override string ToString() => DisplayText;
    }

    /// <summary>صنف عام لتصنيف جدول أساسي كـ (Key, Name) — مثل مخزن/مندوب/سعر.</summary>
    public class InvoiceGeneralLookupItem
    {
        /// <summary>
        /// ID is typed object so a key of any type can be stored; this class never reads or
        /// converts it.
        /// </summary>
        public object ID { get; set; }
        public string Name { get; set; } = Localization2.UiStrings.EmptyValueText();
        /// <summary>
        /// Name can still be set to null after construction, so ToString falls back to the empty
        /// value text instead of returning null.
        /// </summary>
        public override string ToString() => Name ?? Localization2.UiStrings.EmptyValueText();
    }

    /// <summary>
    /// مساعدات الثيم لشاشة الفاتورة
    /// </summary>
    public static class InvoiceProWpfThemeHelper
    {
        /// <summary>
        /// One FontFamily instance, built once from the default family name in the string table, is
        /// shared by every button, template text block and label these helpers create.
        /// </summary>
        private static readonly FontFamily CairoFont = new FontFamily(Localization2.UiStrings.DefaultFontFamily());
        
        /// <summary>طبق حدود الزر ولون الخلفية وحدث تغيير اللون على المؤشر والضغط</summary>
        public static void ApplyRoundedButtonStyle(
            Button btn, 
            Brush normalBg, 
            Brush hoverBg, 
            Brush pressedBg, 
            Brush fg,
            double cornerRadius = 7,
            Thickness? padding = null,
            Brush borderBrush = null,
            double borderThickness = 0)
        {
            // A null button is ignored without error; the overload below checks again because it
            // reads btn.Template after calling this one.
            if (btn == null) return;

            btn.FontFamily = CairoFont;
            btn.Foreground = fg;
            btn.Cursor = Cursors.Hand;
            // Without a padding argument the button gets 14 units on the left and right and none
            // on the top and bottom.
            btn.Padding = padding ?? new Thickness(14, 0, 14, 0);
            
            // The template replaces the button's default look entirely: only a Border holding a
            // centred ContentPresenter is drawn, so any appearance not set here is lost.
            var btnTemplate = new ControlTemplate(typeof(Button));
            var borderFactory = new FrameworkElementFactory(typeof(Border));
            
            // الاسم ضروري لربط المشغلات (Triggers) بالحدود
            borderFactory.Name = Localization2.UiStrings.HFw(); 
            // Radius and normal background are fixed on the border itself; the hover and pressed
            // colours come only from the triggers below, which reach this border through its name.
            borderFactory.SetValue(Border.CornerRadiusProperty, new CornerRadius(cornerRadius));
            borderFactory.SetValue(Border.BackgroundProperty, normalBg);
            borderFactory.SetValue(Border.SnapsToDevicePixelsProperty, true);
            
            // حواف داخلية بسيطة
            borderFactory.SetBinding(Border.PaddingProperty,
                new Binding(Localization2.UiStrings.frD()) { RelativeSource = new RelativeSource(RelativeSourceMode.TemplatedParent) });
            
            // Brush and thickness apply only as a pair: a brush with thickness zero or less, or a
            // thickness with no brush, gives a border of width 0.
            if (borderBrush != null && borderThickness > 0)
            {
                borderFactory.SetValue(Border.BorderBrushProperty, borderBrush);
                borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(borderThickness));
            }
            else
            {
                borderFactory.SetValue(Border.BorderThicknessProperty, new Thickness(0));
            }

            var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
            contentPresenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            contentPresenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            contentPresenter.SetValue(FrameworkElement.MarginProperty, new Thickness(0));
            borderFactory.AppendChild(contentPresenter);
            
            btnTemplate.VisualTree = borderFactory;

            // Both triggers set the named border's background. Pressed is added after hover, and
            // in WPF the later trigger wins when both are true, so a pressed button shows
            // pressedBg rather than hoverBg.
            var isMouseOverTrigger = new Trigger
            {
                Property = Button.IsMouseOverProperty,
                Value = true
            };
            isMouseOverTrigger.Setters.Add(
                new Setter(Border.BackgroundProperty, hoverBg, Localization2.UiStrings.HFw()));
            btnTemplate.Triggers.Add(isMouseOverTrigger);

            var isPressedTrigger = new Trigger
            {
                Property = Button.IsPressedProperty,
                Value = true
            };
            isPressedTrigger.Setters.Add(
                new Setter(Border.BackgroundProperty, pressedBg, Localization2.UiStrings.HFw()));
            btnTemplate.Triggers.Add(isPressedTrigger);

            // The template is assigned only after both triggers are in place, so the button never
            // gets a template without its hover and pressed states.
            btn.Template = btnTemplate;
        }

        /// <summary>
        /// The header's form: a one-pixel border, the hover colour also while pressed, and the
        /// highlight border while the pointer is over the button.
        /// </summary>
        public static void ApplyRoundedButtonStyle(Button btn, Brush background, Brush hover, Brush border, Brush fg,
            double radius, Thickness padding, Brush borderHl)
        {
            // Delegates with hover doubling as the pressed colour, border as the border brush and
            // a fixed thickness of 1, so the shared template exists before the highlight trigger
            // is appended to it.
            ApplyRoundedButtonStyle(btn, background, hover, hover, fg, radius, padding, border, 1);
            if (btn == null || borderHl == null) return;
            var highlight = new Trigger { Property = Button.IsMouseOverProperty, Value = true };
            highlight.Setters.Add(new Setter(Border.BorderBrushProperty, borderHl, Localization2.UiStrings.HFw()));
            // Added after the hover and pressed triggers, this one also swaps the border brush to
            // borderHl while the pointer is over the button; a null borderHl leaves the border as
            // the first overload set it.
            btn.Template.Triggers.Add(highlight);
        }

        /// <summary>
        /// مساعد لإنشاء قالب بيانات لعنصر في ListBox المنسدلة بشكل متعدد الأعمدة (Multi-column)
        /// </summary>
        public static DataTemplate CreateMultiColumnAccountItemTemplate()
        {
            // The template is keyed to InvoiceAccountLookupItem; each text block binds, by a path
            // from the string table, to a property of that item.
            var template = new DataTemplate(typeof(InvoiceAccountLookupItem));

            // A FrameworkElementFactory cannot fill Grid.ColumnDefinitions, so the columns are
            // added when each generated grid loads, through OnAccountItemGridLoaded.
            var gridFactory = new FrameworkElementFactory(typeof(Grid));
            gridFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));
            gridFactory.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            // الأعمدة
            gridFactory.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler(OnAccountItemGridLoaded));

            // العمود 1: الرقم
            var codeTextFactory = new FrameworkElementFactory(typeof(TextBlock));
            // Columns 0 to 3 set on these text blocks rely on the four definitions
            // OnAccountItemGridLoaded adds; until they exist, all blocks share a single column.
            codeTextFactory.SetBinding(TextBlock.TextProperty, new Binding(Localization2.UiStrings.z()));
            codeTextFactory.SetValue(Grid.ColumnProperty, 0);
            codeTextFactory.SetValue(TextBlock.FontFamilyProperty, CairoFont);
            codeTextFactory.SetValue(TextBlock.FontSizeProperty, 11.0);
            codeTextFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.Bold);
            codeTextFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(51, 65, 85))); // Slate 700
            codeTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // Code and name trim with an ellipsis inside their fixed widths; the nature and phone
            // blocks below are centred and not trimmed.
            codeTextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            gridFactory.AppendChild(codeTextFactory);

            // العمود 2: الاسم
            var nameTextFactory = new FrameworkElementFactory(typeof(TextBlock));
            nameTextFactory.SetBinding(TextBlock.TextProperty, new Binding(Localization2.UiStrings.aa()));
            nameTextFactory.SetValue(Grid.ColumnProperty, 1);
            nameTextFactory.SetValue(TextBlock.FontFamilyProperty, CairoFont);
            nameTextFactory.SetValue(TextBlock.FontSizeProperty, 11.5);
            nameTextFactory.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            nameTextFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(15, 23, 42))); // Slate 900
            nameTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            nameTextFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 4, 0));
            nameTextFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
            gridFactory.AppendChild(nameTextFactory);

            // العمود 3: الطبيعة
            var natureTextFactory = new FrameworkElementFactory(typeof(TextBlock));
            natureTextFactory.SetBinding(TextBlock.TextProperty, new Binding(Localization2.UiStrings.Der()));
            natureTextFactory.SetValue(Grid.ColumnProperty, 2);
            natureTextFactory.SetValue(TextBlock.FontFamilyProperty, CairoFont);
            natureTextFactory.SetValue(TextBlock.FontSizeProperty, 11.0);
            natureTextFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(2, 132, 199))); // Sky 600
            natureTextFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            natureTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            gridFactory.AppendChild(natureTextFactory);

            // العمود 4: الهاتف
            var phoneTextFactory = new FrameworkElementFactory(typeof(TextBlock));
            phoneTextFactory.SetBinding(TextBlock.TextProperty, new Binding(Localization2.UiStrings.ac()));
            phoneTextFactory.SetValue(Grid.ColumnProperty, 3);
            phoneTextFactory.SetValue(TextBlock.FontFamilyProperty, CairoFont);
            phoneTextFactory.SetValue(TextBlock.FontSizeProperty, 11.0);
            phoneTextFactory.SetValue(TextBlock.ForegroundProperty, new SolidColorBrush(Color.FromRgb(100, 116, 139))); // Slate 500
            phoneTextFactory.SetValue(TextBlock.TextAlignmentProperty, TextAlignment.Center);
            phoneTextFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            gridFactory.AppendChild(phoneTextFactory);

            template.VisualTree = gridFactory;
            return template;
        }

        /// <summary>
        /// Loaded can fire more than once for the same grid when it re-enters the visual tree, so
        /// the zero-count check keeps the four columns from being added twice. The widths total 505
        /// units and must equal those in CreateAccountDropdownHeader.
        /// </summary>
        private static void OnAccountItemGridLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Grid grid && grid.ColumnDefinitions.Count == 0)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(95) });  // الرقم
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(220) }); // الاسم
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(85) });  // الطبيعة
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(105) }); // الهاتف
            }
        }

        /// <summary>
        /// إنشاء هيدر العنوان لقائمة الحسابات المنسدلة
        /// </summary>
        public static FrameworkElement CreateAccountDropdownHeader()
        {
            // The header is a separate 26-unit-high grid with the same four widths as the item
            // rows; the code and name captions align right, nature and phone are centred, matching
            // the rows.
            return new Grid
            {
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)), // Slate 100
                Margin = new Thickness(0, 0, 0, 4),
                Height = 26,
                ColumnDefinitions =
                {
                    new ColumnDefinition { Width = new GridLength(95) },
                    new ColumnDefinition { Width = new GridLength(220) },
                    new ColumnDefinition { Width = new GridLength(85) },
                    new ColumnDefinition { Width = new GridLength(105) }
                },
                Children =
                {
                    CreateLabel(Localization2.UiStrings.aA(), 0, TextAlignment.Right),
                    CreateLabel(Localization2.UiStrings.aB(), 1, TextAlignment.Right),
                    CreateLabel(Localization2.UiStrings.aC(), 2, TextAlignment.Center),
                    CreateLabel(Localization2.UiStrings.aD(), 3, TextAlignment.Center)
                }
            };
        }

        /// <summary>
        /// Caption text blocks share one style; the column is set as the attached Grid.Column, so
        /// it only takes effect once the caller adds the result to a Grid.
        /// </summary>
        internal static TextBlock CreateLabel(string text, int column, TextAlignment alignment = TextAlignment.Right)
        {
            var tb = new TextBlock
            {
                Text = text,
                FontFamily = CairoFont,
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)), // Slate 600
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = alignment,
                Margin = new Thickness(4, 0, 4, 0)
            };
            Grid.SetColumn(tb, column);
            return tb;
        }

        /// <summary>
        /// تنسيق حاوية إدخال مع حدود يتغير لونها عند التركيز
        /// </summary>
        public static Border WrapWithRoundedBorder(
            FrameworkElement element, 
            double cornerRadius = 7,
            double height = 34,
            Thickness? padding = null)
        {
            // The element becomes the border's Child, so it must not already have a parent; WPF
            // rejects an element that is already another element's child.
            var border = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)), // Slate 300
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(cornerRadius),
                Height = height,
                Padding = padding ?? new Thickness(4, 1, 4, 1),
                SnapsToDevicePixels = true,
                Child = element
            };

            // GotFocus and LostFocus are routed events that bubble, so focus moving onto a control
            // inside element also fires these handlers. Focus thickens the border to 1.5 and turns
            // it blue; losing focus restores the grey brush and width 1.
            element.GotFocus += (s, e) =>
            {
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235)); // Blue 600
                border.BorderThickness = new Thickness(1.5);
            };

            element.LostFocus += (s, e) =>
            {
                border.BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)); // Slate 300
                border.BorderThickness = new Thickness(1);
            };

            // Callers place the returned border in the layout instead of the element itself.
            return border;
        }
    }
}
