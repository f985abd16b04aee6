/*
 * Collects the WhatsApp recipients and message text for sending an invoice, without sending
 * anything itself. The constructor builds the controls and then runs UpdateState. After that,
 * every edit to the main or extra number boxes reruns CollectNumbers and UpdateState, which
 * enables or disables the send button and explains how sending will proceed, depending on whether
 * an automated provider is configured. Submit collects the numbers again, stores them in
 * Recipients and Message and raises Confirmed, so the host reads those properties in its handler.
 * The close and cancel buttons only raise Cancelled. An optional attachment strip calls a supplied
 * delegate to get a PDF path to open or reveal.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppClasses.Sharing;

namespace ProjectReports
{
    internal sealed class WhatsAppSharePanel : UserControl
    {
        // اسم ملف PDF المضمّن مع الإرسال تلقائياً (إن وُجد)
        private readonly string _attachmentFileName;
        // اسم قالب الفاتورة المعروض في لوحة الإرسال
        private readonly string _templateDisplayName;
        // ضمان توليد ملف PDF المضمّن عند الحاجة (لفتحه من زر المعاينة)
        private readonly Func<string> _ensurePreviewPdfPath;

        /// <summary>
        /// These controls are created in BuildUi and are only non-null after it has run.
        /// UpdateState, OpenInvoicePreview and Submit all assume they exist.
        /// </summary>
        private TextBox _txtPhone;
        private TextBox _txtExtra;
        private TextBox _txtMessage;
        private TextBlock _lblState;
        private Button _btnSend;

        /// <summary>
        /// Confirmed is raised only by Submit, after at least one number passes validation.
        /// Cancelled is raised by both the X and cancel buttons and changes no state. Neither event
        /// removes the panel; the host has to do that.
        /// </summary>
        public event Action Confirmed;
        public event Action Cancelled;

        /// <summary>
        /// Recipients stays empty until a successful Submit, which replaces it with a fresh list of
        /// normalized numbers rather than the raw text the user typed.
        /// </summary>
        public List<string> Recipients { get; private set; } = new List<string>();
        public string Message { get; private set; } = string.Empty;

        /// <summary>
        /// This instance is used only for NormalizePhone; the provider checks in UpdateState are
        /// static calls on the type.
        /// </summary>
        private readonly WhatsAppShareService _normalizer = new WhatsAppShareService();

        public WhatsAppSharePanel(string contactName, string phone, string defaultMessage,
                 string attachmentFileName = null, string templateDisplayName = null,
                 Func<string> ensurePreviewPdfPath = null)
        {
            // Null becomes empty and is then trimmed. A whitespace-only attachment name therefore
            // ends up empty, which hides the whole attachment strip in BuildUi.
            _attachmentFileName = (attachmentFileName ?? string.Empty).Trim();
            _templateDisplayName = (templateDisplayName ?? string.Empty).Trim();
            _ensurePreviewPdfPath = ensurePreviewPdfPath;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
            // BuildUi must run before UpdateState, because UpdateState writes to _lblState and
            // _btnSend, which BuildUi creates.
            BuildUi(contactName, phone, defaultMessage);
            UpdateState();
        }

        private void BuildUi(string contactName, string phone, string defaultMessage)
        {
            var root = new StackPanel();

            // شريط العنوان مع زر الإغلاق X
            var headerRow = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 2) };
            var btnClose = new Button
            {
                Content = "X", Width = 30, Height = 30, FontSize = 14,
                FontFamily = FormKit.UiFont(),
                Background = Brushes.Transparent,
                Foreground = FormKit.MutedBrush(), BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "إغلاق", Template = FormKit.RoundedButtonTemplate()
            };
            btnClose.Click += (_, __) => Cancelled?.Invoke();
            DockPanel.SetDock(btnClose, Dock.Left);
            headerRow.Children.Add(btnClose);
            headerRow.Children.Add(FormKit.SectionTitle("إرسال فاتورة عبر واتساب"));
            root.Children.Add(headerRow);

            root.Children.Add(new TextBlock
            {
                Text = "أدخل رقم العميل. يمكنك زيادة الخانة لإدخال عدة أرقام (كل رقم في سطر) ثم الضغط على إرسال.",
                FontSize = 12, Foreground = FormKit.MutedBrush(), Margin = new Thickness(2, 4, 2, 2)
            });

            root.Children.Add(new TextBlock
            {
                Text = string.IsNullOrWhiteSpace(contactName) ? "العميل" : contactName,
                FontSize = 14, FontWeight = FontWeights.Bold,
                Foreground = FormKit.TextBrush(),
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 0, 2, 10)
            });

            root.Children.Add(FormKit.Field("رقم واتساب العميل", out _txtPhone));
            // The initial text is assigned before the TextChanged handler is attached. If the
            // order were reversed, the handler would call UpdateState while _lblState and _btnSend
            // are still null and throw.
            _txtPhone.Text = phone ?? string.Empty;
            _txtPhone.TextChanged += (_, __) => UpdateState();

            root.Children.Add(FormKit.MultiField("أرقام إضافية (سطر واحد لكل رقم)", out _txtExtra, 86));
            _txtExtra.TextChanged += (_, __) => UpdateState();

            // شريط الفاتورة المضمّنة — يظهر فقط عند تحديد ملف مضمّن، مع زري المعاينة وفتح المجلد
            if (!string.IsNullOrWhiteSpace(_attachmentFileName))
            {
                var invoiceRow = new DockPanel { LastChildFill = true };

                if (_ensurePreviewPdfPath != null)
                {
                    var previewRow = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(8, 0, 0, 0)
                    };
                    var btnInvoicePreview = FormKit.OutlineActionButton("👁  المعاينة", 104, false);
                    btnInvoicePreview.Height = 32;
                    // Both buttons share OpenInvoicePreview: false opens the PDF itself, true
                    // reveals it in its folder.
                    btnInvoicePreview.Click += (_, __) => OpenInvoicePreview(false);
                    previewRow.Children.Add(btnInvoicePreview);
                    var btnInvoiceFolder = FormKit.OutlineActionButton("📂 المجلد", 98, false);
                    btnInvoiceFolder.Height = 32;
                    btnInvoiceFolder.Margin = new Thickness(6, 0, 0, 0);
                    btnInvoiceFolder.Click += (_, __) => OpenInvoicePreview(true);
                    previewRow.Children.Add(btnInvoiceFolder);
                    DockPanel.SetDock(previewRow, Dock.Left);
                    invoiceRow.Children.Add(previewRow);
                }

                var invoiceStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                invoiceStack.Children.Add(new TextBlock
                {
                    Text = "📎 الفاتورة المضمّنة: " + _attachmentFileName,
                    FontSize = 12.8,
                    FontWeight = FontWeights.Bold,
                    Foreground = new SolidColorBrush(Color.FromRgb(22, 101, 52)),
                    TextTrimming = TextTrimming.CharacterEllipsis
                });
                // The caption is built from the template name. With an empty name only the
                // auto-send sentence is shown; with a name such as X, the caption quotes "X"
                // before that sentence.
                var invoiceInfo = string.IsNullOrWhiteSpace(_templateDisplayName)
                    ? "سيتم إرسالها تلقائياً مع الرسالة"
                    : "بنمط قالب \"" + _templateDisplayName + "\" — سيتم إرسالها تلقائياً مع الرسالة";
                invoiceStack.Children.Add(new TextBlock
                {
                    Text = invoiceInfo,
                    FontSize = 11.5,
                    Foreground = new SolidColorBrush(Color.FromRgb(21, 128, 61)),
                    Margin = new Thickness(0, 2, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                invoiceRow.Children.Add(invoiceStack);

                var invoiceBorder = new Border
                {
                    Background = new SolidColorBrush(Color.FromRgb(240, 253, 244)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(134, 239, 172)),
                    BorderThickness = new Thickness(1),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 8, 12, 8),
                    Margin = new Thickness(0, 6, 0, 6),
                    Child = invoiceRow
                };
                root.Children.Add(invoiceBorder);
            }

            root.Children.Add(FormKit.MultiField("نص الرسالة", out _txtMessage, 150));
            // The message box has no TextChanged handler, so the message content never affects
            // validation or the send button.
            _txtMessage.Text = defaultMessage ?? string.Empty;

            _lblState = new TextBlock
            {
                FontSize = 12.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 10, 2, 4)
            };
            root.Children.Add(_lblState);

            var actions = new StackPanel
            {
                Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 12, 0, 0)
            };
            // UpdateState controls whether this button is enabled. Submit still validates on its
            // own because it is public and can be called without the button.
            _btnSend = FormKit.ActionButton("إرسال الآن", FormKit.SuccessBrush(), Brushes.White, 120);
            _btnSend.Click += (_, __) => Submit();
            actions.Children.Add(_btnSend);
            var btnCancel = FormKit.OutlineActionButton("إلغاء", 100, false);
            btnCancel.Margin = new Thickness(8, 0, 0, 0);
            btnCancel.Click += (_, __) => Cancelled?.Invoke();
            actions.Children.Add(btnCancel);
            root.Children.Add(actions);

            // حاوية بتمرير عمودي داخلي عند الحاجة (ذكي مع الشاشات الصغيرة)
            var scrollHost = new ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                PanningMode = System.Windows.Controls.PanningMode.VerticalOnly,
                CanContentScroll = false,
                Content = root
            };
            // The card wraps the scroll host, so on short screens the whole form scrolls inside
            // the card, with its scroll bar hidden.
            var card = FormKit.Card(new Thickness(14), 14, scrollHost);
            card.Margin = new Thickness(6);
            Content = card;
        }

        /// <summary>
        /// The main phone box is one token and is not split, so a comma typed there stays inside
        /// that token. The extra box is split on CR, LF, comma and semicolon, and the empty piece
        /// between CR and LF is dropped. Each token is normalized and kept only if its normalized
        /// form has at least 10 characters. The ordinal HashSet removes duplicates, keeping first
        /// occurrences in order, with the main phone first. For example, if the main box and one
        /// extra line normalize to the same string, only one copy is returned. A token that
        /// normalizes to 5 characters is skipped.
        /// </summary>
        private List<string> CollectNumbers()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var result = new List<string>();
            var raw = new List<string> { _txtPhone.Text };
            raw.AddRange((_txtExtra.Text ?? string.Empty).Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries));
            foreach (var token in raw)
            {
                if (string.IsNullOrWhiteSpace(token)) continue;
                string n = _normalizer.NormalizePhone(token);
                // The check measures the length of the normalized string in characters, not of the
                // raw input.
                if (n.Length < 10) continue;
                if (seen.Add(n)) result.Add(n);
            }
            return result;
        }

        private void UpdateState()
        {
            var numbers = CollectNumbers();
            // The provider state is queried on every call, so a change in its configuration shows
            // up at the next edit of a number box.
            bool apiOk = WhatsAppShareService.IsAutomatedProviderConfigured();
            var providerName = WhatsAppShareService.GetActiveProviderArabicTitle();
            // With no valid numbers, the label turns to the danger brush, the send button is
            // disabled, and the method returns before the provider-specific text.
            if (numbers.Count == 0)
            {
                _lblState.Text = "يرجى إدخال رقم واتساب صحيح للعميل (10 أرقام على الأقل).";
                _lblState.Foreground = FormKit.DangerBrush();
                _btnSend.IsEnabled = false;
                return;
            }
            _lblState.Foreground = FormKit.MutedBrush();
            _btnSend.IsEnabled = true;
            // Four captions are possible: one or many numbers, each with or without an automated
            // provider. The many-number captions include the count, for example 3.
            if (apiOk)
            {
                _lblState.Text = numbers.Count == 1
                    ? "سيتم إرسال الرسالة مباشرةً إلى هذا الرقم دون فتح المتصفح عبر مزوّد واتساب (" + providerName + ")."
                    : "سيتم إرسال الرسالة مباشرةً إلى " + numbers.Count + " أرقام برسالة واحدة عبر مزوّد واتساب (" + providerName + ").";
            }
            else
            {
                _lblState.Text = numbers.Count == 1
                    ? "سيتم فتح واتساب بمحتوى الفاتورة لتختار الجهة المستقبلة وترسلها يدوياً."
                    : "سيتم فتح واتساب تباعاً لكل رقم من " + numbers.Count + " أرقام للتأكيد اليدوي.";
            }
        }

        private void OpenInvoicePreview(bool folder)
        {
            // زر المعاينة/المجلد: يولّد ملف PDF المضمّن إن لزم ثم يفتحه بالعارض الافتراضي
            // أو يحدد الملف داخل مجلده في مستكشف الملفات.
            if (_ensurePreviewPdfPath == null) return;
            try
            {
                // The delegate is called on every click because it may generate the PDF on demand.
                // A blank path or a file that does not exist ends the method silently.
                var pdf = _ensurePreviewPdfPath();
                if (string.IsNullOrWhiteSpace(pdf) || !File.Exists(pdf)) return;
                // Folder mode runs explorer with /select and the quoted path so the file is
                // highlighted. Otherwise UseShellExecute opens the PDF in its associated viewer.
                if (folder)
                    System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + pdf + "\"");
                else
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(pdf) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                // A failure is shown in the status label. The next edit to a number box overwrites
                // that text through UpdateState.
                _lblState.Text = "تعذر فتح الفاتورة: " + ex.Message;
                _lblState.Foreground = FormKit.DangerBrush();
            }
        }

        /// <summary>
        /// Submit does not check whether a provider is configured or whether the message is empty;
        /// deciding how to send is left to the Confirmed handler.
        /// </summary>
        public void Submit()
        {
            var numbers = CollectNumbers();
            // On failure it also moves focus to the main phone box and leaves Recipients and
            // Message unchanged from any earlier successful Submit.
            if (numbers.Count == 0)
            {
                _lblState.Text = "يرجى إدخال رقم هاتف صحيح قبل الإرسال.";
                _lblState.Foreground = FormKit.DangerBrush();
                _txtPhone.Focus();
                return;
            }
            Recipients = numbers;
            // The message is stored exactly as typed, without trimming, and may be empty.
            Message = _txtMessage.Text ?? string.Empty;
            Confirmed?.Invoke();
        }
    }
}
