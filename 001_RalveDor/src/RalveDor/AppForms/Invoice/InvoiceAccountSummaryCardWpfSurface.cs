/*
 * Builds a right-to-left WPF card that summarizes one financial account, and rebuilds all of its
 * content from an InvoiceAccountSummaryData object each time BindData is called. The constructor
 * creates a fixed shell of a rounded, shadowed border around a vertical scroll viewer holding one
 * StackPanel. BindData clears that StackPanel and appends, in order, a header with name and
 * badges, three stat boxes, a last-invoice strip, the recent-movement list and a bottom button
 * row. Static helpers build each piece, and colours and labels are picked from balance signs, paid
 * amounts or substring matches on Arabic titles. The card never closes itself or opens a
 * statement; it raises CloseRequested or StatementRequested and leaves the response to the host.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// بطاقة ملخص الحساب المالي كعنصر WPF: إجماليات الحساب، آخر فاتورة وآخر الحركات، مع زر كشف الحساب.
    /// </summary>
    public class InvoiceAccountSummaryCardWpfSurface : UserControl
    {
        /// <summary>
        /// The only container BindData writes to; the constructor creates it once and places it
        /// inside the scroll viewer, so clearing its children wipes the card without rebuilding the
        /// shell.
        /// </summary>
        private readonly StackPanel _mainStack;
        /// <summary>
        /// Account id from the most recent non-null BindData call; it stays 0 until then and is
        /// what the statement button reports.
        /// </summary>
        private int _currentAccountId;

        /// <summary>
        /// Raised by three paths: the Escape key, the header close button and the bottom close
        /// button. The host decides what closing means.
        /// </summary>
        public event Action CloseRequested;
        /// <summary>
        /// Carries the bound account id so the host can open the detailed statement for that
        /// account.
        /// </summary>
        public event Action<int> StatementRequested;

        public InvoiceAccountSummaryCardWpfSurface()
        {
            // Right-to-left flow is inherited by every child, so WPF mirrors Left/Right docking
            // and horizontal stacking across the whole card.
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252));

            var border = new Border
            {
                Background = Brushes.White,
                CornerRadius = new CornerRadius(14),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(14, 12, 14, 12),
                Effect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromArgb(30, 15, 23, 42),
                    BlurRadius = 16,
                    ShadowDepth = 3,
                    Opacity = 0.12
                }
            };

            // Horizontal scrolling is disabled so wide rows wrap or trim to the card width, while
            // tall content, such as a long movement list, scrolls vertically.
            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            };

            _mainStack = new StackPanel { Orientation = Orientation.Vertical };
            scroll.Content = _mainStack;
            border.Child = scroll;
            Content = border;
            // PreviewKeyDown is the tunnelling event, so Escape reaches this handler even while a
            // child button has keyboard focus.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>
        /// Rebuilds the card from scratch on every call, so calling it again with new data fully
        /// replaces the previous view instead of appending to it.
        /// </summary>
        public void BindData(InvoiceAccountSummaryData data)
        {
            // Clearing happens before the null check, so passing null leaves an empty card.
            // _currentAccountId keeps the previous account's id in that case.
            _mainStack.Children.Clear();
            if (data == null) return;
            _currentAccountId = data.AccountId;

            // ─── رأس البطاقة ──────────────────────────────────────────────
            var headerGrid = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
            // The close button is styled twice: initial properties here, then the rounded theme
            // helper with its own brushes and corner radius.
            var closeBtn = new Button
            {
                Content = "✕",
                Width = 26,
                Height = 26,
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderThickness = new Thickness(0),
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Cursor = Cursors.Hand,
                ToolTip = "إغلاق"
            };
            InvoiceProWpfThemeHelper.ApplyRoundedButtonStyle(
                closeBtn,
                new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                13,
                new Thickness(0));
            closeBtn.Click += OnCloseClick;
            // With the mirrored RTL layout, the button sits on the opposite visual side from the
            // name. The title panel, added last, fills the remaining space because DockPanel fills
            // with its last child.
            DockPanel.SetDock(closeBtn, Dock.Left);
            headerGrid.Children.Add(closeBtn);

            var titlePanel = new StackPanel { Orientation = Orientation.Vertical };
            var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
            nameRow.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(data.AccountName) ? "الحساب المالي" : data.AccountName,
                FontSize = 15.5,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                VerticalAlignment = VerticalAlignment.Center
            });

            // The badge colours come from substring checks on NatureText; the badge shows the same
            // text, even when it is blank.
            var (natureBg, natureFg) = GetNatureColors(data.NatureText);
            var natureBadge = CreateBadgeBorder(data.NatureText, natureBg, natureFg);
            natureBadge.Margin = new Thickness(8, 0, 0, 0);
            nameRow.Children.Add(natureBadge);

            titlePanel.Children.Add(nameRow);

            var subInfo = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
            // Each empty field is replaced with a dash instead of being dropped. For example, code
            // "A12" with no phone and no category gives "#A12 · — · —".
            var codeText = string.IsNullOrWhiteSpace(data.AccountCode) ? "—" : "#" + data.AccountCode;
            var phoneText = string.IsNullOrWhiteSpace(data.Phone) ? "—" : "📞 " + data.Phone;
            var catText = string.IsNullOrWhiteSpace(data.AccountCatName) ? "—" : "▸ " + data.AccountCatName;
            // The three parts are joined with a middle dot into one line, in code, phone, category
            // order.
            var parts = new List<string>();
            if (!string.IsNullOrWhiteSpace(codeText)) parts.Add(codeText);
            if (!string.IsNullOrWhiteSpace(phoneText)) parts.Add(phoneText);
            if (!string.IsNullOrWhiteSpace(catText)) parts.Add(catText);
            subInfo.Children.Add(new TextBlock
            {
                Text = string.Join(" · ", parts),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
            });
            titlePanel.Children.Add(subInfo);

            headerGrid.Children.Add(titlePanel);
            _mainStack.Children.Add(headerGrid);

            // ─── صناديق الإحصاءات الثلاثة ─────────────────────────────────
            var statsSection = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            // Five columns: three equal star-sized boxes separated by two fixed 6-unit gaps, which
            // is why the boxes go into columns 0, 2 and 4.
            statsSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            statsSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            statsSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            statsSection.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // The amount shows the absolute value, and the sign is carried only by the state badge
            // and colours. Example: Balance -150.5 becomes "150.50 د.ل" with the credit-side
            // label, and 1234.5 becomes "1,234.50" because invariant culture fixes the separators.
            var balanceAmountText = Math.Abs(data.Balance).ToString("N2", CultureInfo.InvariantCulture) + " د.ل";
            string balanceStateText;
            Color balBg, balBorder, balFg;
            // Three cases by sign: positive is the debit-side state, negative the credit-side
            // state, and exactly zero the closed state in a neutral palette.
            if (data.Balance > 0m)
            {
                balanceStateText = "مدين (عليه) 👇";
                balBg = Color.FromRgb(254, 242, 242);
                balBorder = Color.FromRgb(254, 226, 226);
                balFg = Color.FromRgb(220, 38, 38);
            }
            else if (data.Balance < 0m)
            {
                balanceStateText = "دائن (له) 👆";
                balBg = Color.FromRgb(236, 253, 245);
                balBorder = Color.FromRgb(209, 250, 229);
                balFg = Color.FromRgb(5, 150, 105);
            }
            else
            {
                balanceStateText = "مقفل";
                balBg = Color.FromRgb(248, 250, 252);
                balBorder = Color.FromRgb(241, 245, 249);
                balFg = Color.FromRgb(71, 85, 105);
            }

            var balCard = CreateStatBox("رصيد الحساب", balanceAmountText, balanceStateText, balBg, balBorder, balFg);
            Grid.SetColumn(balCard, 0);
            statsSection.Children.Add(balCard);

            // A limit of zero or below is treated as no limit. A positive limit is shown rounded
            // to whole units, for example 5000 as "السقف: 5,000 د.ل".
            var limitText = data.CreditLimit > 0m
                ? "السقف: " + data.CreditLimit.ToString("N0", CultureInfo.InvariantCulture) + " د.ل"
                : "بدون سقف";

            string capacityState;
            Color capBg, capBorder, capFg;
            // Order matters. Exceeding the limit is checked first and needs a positive limit, so
            // with no limit a large positive balance falls to the within-limits case. Example:
            // limit 5000 and balance 6200 is over the limit; balance 0 or negative is the
            // top-rated state whatever the limit; limit 5000 and balance 3000 is within limits.
            if (data.CreditLimit > 0m && data.Balance > data.CreditLimit)
            {
                capacityState = "تجاوز السقف ⚠️";
                capBg = Color.FromRgb(255, 241, 242);
                capBorder = Color.FromRgb(254, 205, 211);
                capFg = Color.FromRgb(190, 18, 60);
            }
            else if (data.Balance <= 0m)
            {
                capacityState = "ممتاز ✅";
                capBg = Color.FromRgb(240, 253, 244);
                capBorder = Color.FromRgb(220, 252, 231);
                capFg = Color.FromRgb(22, 101, 52);
            }
            else// رصيد موجب ولم يتجاوز السقف  — أزرق
            {
                capacityState = "ضمن الحدود";
                capBg = Color.FromRgb(239, 246, 255);
                capBorder = Color.FromRgb(219, 234, 254);
                capFg = Color.FromRgb(29, 78, 216);
            }
            // For this box the capacity state is the large value line and the limit text goes into
            // the small badge, the reverse of the balance box.
            var limitCard = CreateStatBox("حد الائتمان", capacityState, limitText, capBg, capBorder, capFg);
            Grid.SetColumn(limitCard, 2);
            statsSection.Children.Add(limitCard);

            // A count of zero shows a "none" label instead of "0". Other counts use invariant
            // thousands grouping, for example 1200 as "1,200 فاتورة".
            var countText = data.TotalInvoicesCount == 0
                ? "لا توجد"
                : data.TotalInvoicesCount.ToString("N0", CultureInfo.InvariantCulture) + " فاتورة";
            // A missing first-transaction date shows a prompt instead of a date. The "/" in the
            // pattern is the current culture's date separator, unlike the amounts, which are
            // invariant.
            var sinceText = data.FirstTransactionDate.HasValue
                ? "منذ: " + data.FirstTransactionDate.Value.ToString("dd/MM/yyyy")
                : "ابدأ نشاطك — لا توجد حركات مسجلة بعد";
            var invCard = CreateStatBox("الفواتير", countText, sinceText,
                Color.FromRgb(245, 243, 255),
                Color.FromRgb(237, 233, 254),
                Color.FromRgb(109, 40, 217));
            Grid.SetColumn(invCard, 4);
            statsSection.Children.Add(invCard);

            _mainStack.Children.Add(statsSection);

            // ─── آخر فاتورة ───────────────────────────────────────────────
            _mainStack.Children.Add(CreateLastInvoicePreview(data.LastInvoice));

            // ─── آخر الحركات المالية ──────────────────────────────────────
            var hdrMovements = new TextBlock
            {
                Text = "🕒 آخر حركات الحساب المالي",
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                Margin = new Thickness(0, 4, 0, 4)
            };
            _mainStack.Children.Add(hdrMovements);

            // A null list and an empty list get the same bordered placeholder message, so the
            // movements header never stands alone.
            if (data.LastMovements == null || data.LastMovements.Count == 0)
            {
                var emptyBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(8),
                    Padding = new Thickness(10),
                    Margin = new Thickness(0, 0, 0, 8),
                    Child = new TextBlock
                    {
                        Text = "لا توجد حركات تفصيلية مسجلة لهذا الحساب بعد.",
                        FontSize = 11.5,
                        Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                        HorizontalAlignment = HorizontalAlignment.Center
                    }
                };
                _mainStack.Children.Add(emptyBorder);
            }
            else
            {
                var movementsStack = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(0, 0, 0, 6) };
                // Every item in LastMovements is rendered in list order, with no limit applied
                // here; any trimming to the latest few must already be done in the data.
                foreach (var mov in data.LastMovements)
                    movementsStack.Children.Add(CreateMovementPreviewCard(mov));
                _mainStack.Children.Add(movementsStack);
            }

            // ─── أزرار الأسفل ─────────────────────────────────────────────
            var buttonsGrid = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            // Two equal columns with an 8-unit gap, so the statement and close buttons share the
            // width evenly.
            buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            buttonsGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // A NaN width leaves the width unset, so the Stretch alignment on the next line can
            // make the button fill its column.
            var stmtBtn = FormKit.GradientPrimaryButton("📊 عرض كشف الحساب المفصل", double.NaN);
            stmtBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            stmtBtn.Height = 36;
            stmtBtn.Click += OnStatementClick;
            Grid.SetColumn(stmtBtn, 0);
            buttonsGrid.Children.Add(stmtBtn);

            // This second close button calls a separate handler, but it raises the same
            // CloseRequested event as the header button.
            var backBtn = FormKit.OutlineActionButton("إغلاق", 0, false);
            backBtn.HorizontalAlignment = HorizontalAlignment.Stretch;
            backBtn.Height = 36;
            backBtn.Click += OnBackClick;
            Grid.SetColumn(backBtn, 2);
            buttonsGrid.Children.Add(backBtn);

            _mainStack.Children.Add(buttonsGrid);
        }

        // ─── مولدات العناصر ─────────────────────────────────────────────

        private static Border CreateStatBox(string title, string value, string state, Color bg, Color border, Color fg)
        {
            // The border parameter is not used for the box outline. The outline is the foreground
            // colour at alpha 45 out of 255, and the border colour becomes the badge background
            // below.
            var b = new Border
            {
                Background = new SolidColorBrush(bg),
                BorderBrush = new SolidColorBrush(Color.FromArgb(45, fg.R, fg.G, fg.B)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(8, 7, 8, 7)
            };
            var s = new StackPanel { Orientation = Orientation.Vertical };
            s.Children.Add(new TextBlock { Text = title, FontSize = 10, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)), Margin = new Thickness(0, 0, 0, 3) });
            s.Children.Add(new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)), Margin = new Thickness(0, 0, 0, 4) });
            // The state badge uses the border colour as its fill and the foreground as its text
            // colour, and is right-aligned within the box.
            var stateBadge = CreateBadgeBorder(state, border, fg);
            stateBadge.HorizontalAlignment = HorizontalAlignment.Right;
            s.Children.Add(stateBadge);
            b.Child = s;
            return b;
        }

        /// <summary>
        /// Builds the last-invoice strip; a null invoice still returns a bordered strip with a
        /// short placeholder, so the layout position stays constant.
        /// </summary>
        private static Border CreateLastInvoicePreview(InvoiceSummaryItem head)
        {
            var b = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 6)
            };

            if (head == null)
            {
                var noInvoices = new StackPanel { Orientation = Orientation.Horizontal };
                noInvoices.Children.Add(new TextBlock { Text = "🧾 الفاتورة الأخيرة:", FontWeight = FontWeights.Bold, FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)), Margin = new Thickness(0, 0, 6, 0) });
                // This placeholder text is shown as given whenever the data has no last invoice.
                noInvoices.Children.Add(new TextBlock { Text = "لرصيد لا يوجد منجستة", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)) });
                b.Child = noInvoices;
                return b;
            }

            var dockPanel = new DockPanel();

            Color statusBg, statusFg;
            string statusText;
            // Payment status uses a 0.001 tolerance so tiny rounding remainders count as settled.
            // Example: Remaining 0.0005 is fully paid; Remaining 100 with Paid 40 is partial;
            // Remaining 100 with Paid 0.0005 is still due.
            if (head.Remaining <= 0.001m)
            {
                statusText = "✅ مدفوعة بالكامل";
                statusBg = Color.FromRgb(236, 253, 245);
                statusFg = Color.FromRgb(5, 150, 105);
            }
            else if (head.Paid > 0.001m)
            {
                statusText = "جزئي ⏳";
                statusBg = Color.FromRgb(254, 243, 199);
                statusFg = Color.FromRgb(217, 119, 6);
            }
            else
            {
                statusText = "مستحقة 📍";
                statusBg = Color.FromRgb(254, 242, 242);
                statusFg = Color.FromRgb(220, 38, 38);
            }

            var statusBadge = CreateBadgeBorder(statusText, statusBg, statusFg);
            statusBadge.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(statusBadge, Dock.Left);
            dockPanel.Children.Add(statusBadge);

            var infoPanel = new WrapPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            infoPanel.Children.Add(new TextBlock { Text = "🧾 الفاتورة الأخيرة:", FontWeight = FontWeights.Bold, FontSize = 11.5, Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)), Margin = new Thickness(0, 0, 4, 0) });

            // The invoice-kind badge appears only when the kind lookup returns non-blank text;
            // otherwise the info row starts directly with the number.
            var kindLabel = MelroliaInvoiceKinds.Name(head.InvoiceType);
            if (!string.IsNullOrWhiteSpace(kindLabel))
            {
                var kindBadge = CreateBadgeBorder(kindLabel, Color.FromRgb(224, 231, 255), Color.FromRgb(67, 56, 202));
                kindBadge.VerticalAlignment = VerticalAlignment.Center;
                kindBadge.Margin = new Thickness(0, 0, 6, 0);
                infoPanel.Children.Add(kindBadge);
            }

            // A blank invoice code falls back to the numeric id with a "#" prefix. For example, id
            // 57 with no code shows "رقم #57", while code "S-9" shows "رقم S-9" with no prefix.
            var codeVal = string.IsNullOrWhiteSpace(head.InvoiceCode) ? "#" + head.InvoiceId.ToString() : head.InvoiceCode;
            infoPanel.Children.Add(new TextBlock
            {
                Text = "رقم " + codeVal,
                FontWeight = FontWeights.Bold,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                Margin = new Thickness(0, 0, 10, 0)
            });
            infoPanel.Children.Add(new TextBlock
            {
                Text = "التاريخ: " + head.InvoiceDate.ToString("dd/MM/yyyy"),
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                Margin = new Thickness(0, 0, 10, 0)
            });
            infoPanel.Children.Add(new TextBlock
            {
                Text = "القيمة: " + head.TotalAmount.ToString("N2", CultureInfo.InvariantCulture) + " د.ل",
                FontWeight = FontWeights.Bold,
                FontSize = 11.5,
                Foreground = new SolidColorBrush(Color.FromRgb(29, 78, 216)),
                Margin = new Thickness(0, 0, 8, 0)
            });

            dockPanel.Children.Add(infoPanel);
            b.Child = dockPanel;
            return b;
        }

        /// <summary>
        /// Builds one movement row: the type badge on one edge, the amount on the other, and code,
        /// date and notes filling the middle.
        /// </summary>
        private static Border CreateMovementPreviewCard(FinancialMovementItem mov)
        {
            var b = new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 5, 8, 5),
                Margin = new Thickness(0, 0, 0, 4)
            };

            var dockPanel = new DockPanel();

            // The badge colour comes from keyword matches on the movement title, so colours follow
            // the wording, not the Debit/Credit numbers.
            var (tBg, tFg) = GetMovementTypeColors(mov.MovementTypeTitle);
            var typeBadge = CreateBadgeBorder(mov.MovementTypeTitle, tBg, tFg);
            typeBadge.VerticalAlignment = VerticalAlignment.Center;
            typeBadge.Margin = new Thickness(0, 0, 8, 0);
            // Children are docked before the centre panel is added, because a DockPanel gives the
            // leftover space to its last child.
            DockPanel.SetDock(typeBadge, Dock.Right);
            dockPanel.Children.Add(typeBadge);

            var amountPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Debit is checked first, so a row with both Debit and Credit above zero shows only
            // the debit amount. A row with neither shows a neutral label in place of an amount.
            if (mov.Debit > 0m)
            {
                amountPanel.Children.Add(new TextBlock
                {
                    Text = "📉 مدين: " + mov.Debit.ToString("N2", CultureInfo.InvariantCulture) + " د.ل",
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(185, 28, 28))
                });
            }
            else if (mov.Credit > 0m)
            {
                amountPanel.Children.Add(new TextBlock
                {
                    Text = "📈 دائن: " + mov.Credit.ToString("N2", CultureInfo.InvariantCulture) + " د.ل",
                    FontSize = 11.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(5, 150, 105))
                });
            }
            else
            {
                amountPanel.Children.Add(new TextBlock { Text = "مجردة", FontSize = 11, Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)) });
            }
            DockPanel.SetDock(amountPanel, Dock.Left);
            dockPanel.Children.Add(amountPanel);

            // The 8-unit side margins keep the middle text off the badge and the amount docked on
            // either side.
            var centerPanel = new StackPanel { Orientation = Orientation.Vertical, Margin = new Thickness(8, 0, 8, 0) };
            var centerTop = new StackPanel { Orientation = Orientation.Horizontal };
            if (!string.IsNullOrWhiteSpace(mov.RegHeadCode))
            {
                centerTop.Children.Add(new TextBlock
                {
                    Text = "رقم " + mov.RegHeadCode,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                    Margin = new Thickness(0, 0, 8, 0)
                });
            }
            centerTop.Children.Add(new TextBlock
            {
                Text = mov.CreatedDate.ToString("dd/MM/yyyy"),
                FontSize = 10.5,
                Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139))
            });
            centerPanel.Children.Add(centerTop);

            // Notes appear only when non-blank, and are cut with an ellipsis beyond 260 units so a
            // long note cannot widen the row.
            if (!string.IsNullOrWhiteSpace(mov.Notes))
            {
                centerPanel.Children.Add(new TextBlock
                {
                    Text = mov.Notes,
                    FontSize = 10,
                    Foreground = new SolidColorBrush(Color.FromRgb(71, 85, 105)),
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxWidth = 260,
                    Margin = new Thickness(0, 1, 0, 0)
                });
            }

            dockPanel.Children.Add(centerPanel);
            b.Child = dockPanel;
            return b;
        }

        /// <summary>
        /// Maps a movement title to a badge palette by ordered substring checks; the first matching
        /// keyword wins. Blank titles and titles matching nothing get neutral palettes.
        /// </summary>
        private static (Color bg, Color fg) GetMovementTypeColors(string type)
        {
            if (string.IsNullOrWhiteSpace(type))
                return (Color.FromRgb(241, 245, 249), Color.FromRgb(71, 85, 105));

            // Because this check runs first, a title containing this word gets this palette even
            // if it also contains a later keyword.
            if (type.Contains("مدين"))
                return (Color.FromRgb(236, 253, 245), Color.FromRgb(5, 150, 105));
            if (type.Contains("دائن") || type.Contains("قبض"))
                return (Color.FromRgb(254, 242, 242), Color.FromRgb(220, 38, 38));
            if (type.Contains("فاتورة") || type.Contains("مبيعات"))
                return (Color.FromRgb(239, 246, 255), Color.FromRgb(29, 78, 216));
            if (type.Contains("إضافة") || type.Contains("منافع"))
                return (Color.FromRgb(245, 243, 255), Color.FromRgb(109, 40, 217));
            if (type.Contains("هالك"))
                return (Color.FromRgb(254, 243, 199), Color.FromRgb(180, 83, 9));

            return (Color.FromRgb(241, 245, 249), Color.FromRgb(51, 65, 85));
        }

        /// <summary>
        /// Shared pill-shaped badge used by the header, stat boxes, invoice strip and movement
        /// rows; callers adjust alignment and margin on the returned Border.
        /// </summary>
        private static Border CreateBadgeBorder(string text, Color bg, Color fg)
        {
            return new Border
            {
                Background = new SolidColorBrush(bg),
                CornerRadius = new CornerRadius(12),
                Padding = new Thickness(8, 2, 8, 2),
                Child = new TextBlock
                {
                    Text = text,
                    FontSize = 11,
                    FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(fg)
                }
            };
        }

        /// <summary>
        /// Same ordered substring approach as the movement colours, for the account-nature badge;
        /// blank or unmatched text gets the same neutral palette.
        /// </summary>
        private static (Color bg, Color fg) GetNatureColors(string natureText)
        {
            if (string.IsNullOrWhiteSpace(natureText))
                return (Color.FromRgb(241, 245, 249), Color.FromRgb(71, 85, 105));

            // The first keyword is tested before the other two, so text containing both kinds of
            // keyword takes the first palette.
            if (natureText.Contains("عميل")) return (Color.FromRgb(243, 232, 255), Color.FromRgb(126, 34, 206));
            if (natureText.Contains("مورد") || natureText.Contains("شركة")) return (Color.FromRgb(239, 246, 255), Color.FromRgb(29, 78, 216));

            return (Color.FromRgb(241, 245, 249), Color.FromRgb(71, 85, 105));
        }

        /// <summary>
        /// Escape is the only key handled. Marking it handled stops the key from routing further
        /// once the close request has been raised.
        /// </summary>
        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                CloseRequested?.Invoke();
                e.Handled = true;
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }

        /// <summary>
        /// Only reports the stored id; the card does not check that data was ever bound.
        /// </summary>
        private void OnStatementClick(object sender, RoutedEventArgs e)
        {
            // Sends _currentAccountId as set by the last non-null BindData, so before any binding
            // the id sent is 0.
            StatementRequested?.Invoke(_currentAccountId);
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            CloseRequested?.Invoke();
        }
    }
}
