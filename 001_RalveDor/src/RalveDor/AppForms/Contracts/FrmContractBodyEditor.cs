/*
 * Hosts a rich-text editor for contract text in two modes: a contract mode that loads, versions,
 * freezes and prints the stored text of one contract or amendment, and a template or clause mode
 * that edits a body passed in by the parent screen and returns it as RTF. The constructors only
 * build the UI; loading runs from OnShown, which routes to LoadContractMode or LoadTemplateMode.
 * Most edit paths are gated by the shared _readOnly and _previewMode flags. Every document swap
 * goes through SetEditorRtf, which holds _suppressDirty so that loading is not reported as an
 * edit. MarkDirty then compares user-input stamps so only real input makes the text dirty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraRichEdit;
using DevExpress.XtraRichEdit.API.Native;
using RalveDor.AppClasses.Contracts;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms.Contracts
{
    public partial class FrmContractBodyEditor : XtraForm
    {
        /// <summary>
        /// Fixed at construction. It chooses the load path in OnShown and decides which toolbar
        /// items are shown, whether saving creates a stored version or fills ResultBody, and
        /// whether official printing can be blocked.
        /// </summary>
        private readonly ContractBodyEditorMode _mode;
        /// <summary>
        /// Set only by the contract-mode constructor; it stays 0 in template and clause mode, where
        /// no contract is loaded.
        /// </summary>
        private readonly int _contractId;
        /// <summary>
        /// A null or non-positive value means the contract's own text. A positive value makes
        /// FindAmendment, GetCurrent, GetVersions, SaveVersion and FreezeOnApproval work on that
        /// amendment instead.
        /// </summary>
        private readonly int? _amendmentId;

        /// <summary>
        /// Created only in LoadContractMode. Template and clause mode leave it null, which is why
        /// RefreshVersions checks it and Save branches on the mode before using it.
        /// </summary>
        private ContractTextService _service;
        private ContractTemplateStore _store;
        /// <summary>
        /// Merge data built from the loaded contract. It stays null in template mode, where Render
        /// falls back to the sample values from PreviewContext.
        /// </summary>
        private ContractMergeContext _context;
        /// <summary>
        /// The text version shown in the editor. It is replaced after save, freeze or a combo pick,
        /// and its TextID is what RefreshVersions matches when it reselects the combo item.
        /// </summary>
        private ContractTextVersion _version;
        private ContractDocument _document;

        /// <summary>
        /// True when the shown version is frozen or the user lacks save permission. ApplyVersion
        /// resets it for unfrozen versions, so ApplyPermissions must run after ApplyVersion to lock
        /// it again.
        /// </summary>
        private bool _readOnly;
        /// <summary>
        /// True while the editor shows rendered output instead of the editable source. Save, insert
        /// and formatting commands all refuse to run while it is set.
        /// </summary>
        private bool _previewMode;
        private bool _dirty;
        /// <summary>
        /// Raised around programmatic RtfText loads so the ContentChanged handler does not mark the
        /// text dirty.
        /// </summary>
        private bool _suppressDirty;
        /// <summary>
        /// The input stamp recorded at the last clean point. A later MarkDirty(true) is ignored
        /// unless the form's stamp has moved past this value.
        /// </summary>
        private long _cleanInputStamp;
        /// <summary>
        /// In template mode this holds the incoming body, converted to RTF. In both modes it holds
        /// the editor's source RTF while preview replaces the control's content, and TogglePreview
        /// restores it when preview ends.
        /// </summary>
        private string _editBody;
        /// <summary>
        /// Filled only by a successful template or clause save. It stays null in contract mode and
        /// when the form is cancelled.
        /// </summary>
        private string _resultBody;
        /// <summary>
        /// Custom field keys that are allowed in the text. They feed the token picker, the preview
        /// context, rendering and the unknown-token check at save.
        /// </summary>
        private List<string> _customKeys = new List<string>();
        /// <summary>
        /// Maps trimmed custom keys to display labels, with ordinal comparison. Lookups elsewhere
        /// trim the key first so that keys with padding still find their label.
        /// </summary>
        private Dictionary<string, string> _customLabels = new Dictionary<string, string>(StringComparer.Ordinal);

        private RichEditControl _rich;
        private Panel _toolbar;
        private Panel _bannerPanel;
        private LabelControl _bannerText;
        private LabelControl _statusText;
        private SimpleButton _btnPreview;
        private SimpleButton _btnSave;
        private SimpleButton _btnFreeze;
        private ComboBoxEdit _cmbVersions;
        /// <summary>
        /// Set while RefreshVersions refills and reselects the combo, so OnVersionChanged ignores
        /// those programmatic selection events.
        /// </summary>
        private bool _loadingVersions;
        /// <summary>
        /// The key passed to PermissionService.For at contract load and again after a version
        /// switch.
        /// </summary>
        private const string PermissionKey = "FrmContracts";
        private const string TemplatePermissionKey = "FrmContractTemplates";

        /// <summary>النص النهائي (RTF). للقوالب هذا هو ما يُعاد للشاشة الأم.</summary>
        public string ResultBody
        {
            // Read by the parent screen after the dialog returns OK in template or clause mode.
            get { return _resultBody; }
        }

        /// <summary>صيغة النص المعاد — دائماً RTF.</summary>
        public string ResultFormat
        {
            // Save always stores the editor's RtfText, so the returned format is fixed regardless
            // of the format that was passed in.
            get { return ContractTextFormats.Rtf; }
        }

        /// <summary>محرر نص العقد الفعلي لرقم عقد محدد وملحقه الاختياري.</summary>
        public FrmContractBodyEditor(int contractId, int? amendmentId = null)
            : this(ContractBodyEditorMode.Contract)
        {
            // These readonly fields are assigned after the chained private constructor has built
            // the UI. Nothing is loaded until OnShown, so their order does not matter here.
            _contractId = contractId;
            _amendmentId = amendmentId;
            this.Text = "نص العقد";
        }

        /// <summary>محرر قالب أو بند بمحتوى ومفاتيح ممررة من الشاشة الأم.</summary>
        public FrmContractBodyEditor(ContractBodyEditorMode mode, string body, string format,
            string title, IEnumerable<string> customKeys)
            : this(mode)
        {
            // A null title falls back to a clause or template caption chosen by mode. A non-null
            // title, even an empty one, is used as given.
            this.Text = title ?? (mode == ContractBodyEditorMode.Clause ? "نص البند" : "نص القالب");
            // النص غير المحفوظ بصيغة RTF يُحوَّل إلى RTF قبل التحرير.
            _editBody = ContractTextFormats.IsRtf(format)
                ? (body ?? string.Empty)
                : ContractTextService.PlainToRtf(body ?? string.Empty);
            // The incoming sequence is copied into a new list, so later changes to the caller's
            // collection do not reach the editor.
            if (customKeys != null) _customKeys = new List<string>(customKeys);
            // The index i is passed to DisplayLabel, including positions skipped as blank. For
            // keys ["a", " ", "b"], key "b" gets DisplayLabel(2). Labels are stored under the
            // trimmed key, and a later duplicate overwrites an earlier one.
            for (int i = 0; i < _customKeys.Count; i++)
                if (!string.IsNullOrWhiteSpace(_customKeys[i]))
                    _customLabels[_customKeys[i].Trim()] = new ContractCustomFieldSpec
                    { Key = _customKeys[i], Label = _customKeys[i] }.DisplayLabel(i);
        }

        /// <summary>
        /// Shared setup for both public constructors. It builds the controls before anything else,
        /// so every later step can assume _rich, the banner, the status label and the buttons
        /// exist.
        /// </summary>
        private FrmContractBodyEditor(ContractBodyEditorMode mode)
        {
            _mode = mode;
            this.Name = "FrmContractBodyEditor";
            this.Text = "نص العقد";
            this.RightToLeft = RightToLeft.Yes;
            this.RightToLeftLayout = true;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.ClientSize = new Size(1180, 760);
            this.WindowState = FormWindowState.Maximized;
            // KeyPreview lets OnFormKeyDown see Ctrl+S and Escape before the rich edit control,
            // which has focus most of the time.
            this.KeyPreview = true;
            MelroliaAppIcon.Apply(this);
            BuildUi();
            this.KeyDown += OnFormKeyDown;
            this.FormClosing += OnFormClosing;
            this.FormClosed += OnFormClosed;
        }

        /// <summary>
        /// Raised by the rich edit control on every content change, including programmatic loads.
        /// The _suppressDirty check filters out the loads that SetEditorRtf and TogglePreview wrap.
        /// </summary>
        private void OnContentChanged(object sender, EventArgs e)
        {
            if (!_suppressDirty) MarkDirty(true);
        }

        // -----------------------------------------------------------------
        // واجهة المحرر
        // -----------------------------------------------------------------

        private void BuildUi()
        {
            // PrintLayout view shows the text as pages. RightToLeft here sets the control's own
            // layout; the document direction is set separately in ApplyDefaultFormatting.
            _rich = new RichEditControl
            {
                Dock = DockStyle.Fill,
                RightToLeft = RightToLeft.Yes,
                ActiveViewType = RichEditViewType.PrintLayout
            };
            _rich.Options.HorizontalRuler.Visibility = RichEditRulerVisibility.Hidden;
            _rich.Options.VerticalRuler.Visibility = RichEditRulerVisibility.Hidden;
            _rich.ContentChanged += OnContentChanged;

            // Built before the banner and status bar. Their docking is settled by the order in
            // which they are added to Controls at the end of this method.
            _toolbar = BuildToolbar();

            _bannerText = new LabelControl
            {
                Dock = DockStyle.Fill,
                AutoSizeMode = LabelAutoSizeMode.None,
                Padding = new Padding(10, 0, 10, 0)
            };
            _bannerText.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            _bannerText.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            // Hidden until SetBanner is called. The starting BackColor matches the neutral colour
            // that SetBanner applies.
            _bannerPanel = new Panel
            {
                Dock = DockStyle.Top,
                Height = 34,
                Visible = false,
                BackColor = Color.FromArgb(254, 243, 199)
            };
            _bannerPanel.Controls.Add(_bannerText);

            _statusText = new LabelControl
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(10, 0, 10, 0)
            };
            _statusText.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Near;
            _statusText.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            var statusBar = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 28,
                BackColor = Color.FromArgb(246, 248, 252)
            };
            statusBar.Controls.Add(_statusText);

            // WinForms docks controls in reverse order of addition. Adding the Fill editor first
            // leaves it the space that remains, and the toolbar, added after the banner, takes the
            // outermost top edge with the banner just below it.
            Controls.Add(_rich);
            Controls.Add(_bannerPanel);
            Controls.Add(_toolbar);
            Controls.Add(statusBar);
        }

        /// <summary>
        /// Builds the single row of command buttons plus the version combo. It keeps references
        /// only to the buttons whose state or caption changes later: save, preview and freeze.
        /// </summary>
        private Panel BuildToolbar()
        {
            var bar = new Panel
            {
                Dock = DockStyle.Top,
                Height = 46,
                BackColor = Color.FromArgb(246, 248, 252)
            };
            // With RightToLeft flow and no wrapping, the first button added, Save, sits at the
            // right edge. A narrow window clips the row instead of wrapping it.
            var flow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft, // العربية أولاً من اليمين
                WrapContents = false,
                Padding = new Padding(6, 5, 6, 5)
            };

            // Kept in _btnSave so MarkDirty can switch the caption to the starred form and
            // ApplyPermissions can disable it.
            _btnSave = AddButton(flow, "حفظ", "حفظ النص (Ctrl+S)", 86, OnSaveClick);
            AddButton(flow, "حفظ وإغلاق", "حفظ النص والعودة", 106, OnSaveAndCloseClick);
            AddSeparator(flow);

            // تنسيق
            AddButton(flow, "عريض", "تعريض النص المحدد", 62, OnBoldClick);
            AddButton(flow, "مائل", "إمالة النص المحدد", 62, OnItalicClick);
            AddButton(flow, "تسطير", "تسطير النص المحدد", 72, OnUnderlineClick);
            AddSeparator(flow);

            // محاذاة
            AddButton(flow, "يمين", "محاذاة لليمين", 58, OnAlignRightClick);
            AddButton(flow, "وسط", "توسيط النص", 58, OnAlignCenterClick);
            AddButton(flow, "يسار", "محاذاة لليسار", 58, OnAlignLeftClick);
            AddButton(flow, "ضبط", "ضبط الفقرة على عرض الصفحة", 58, OnJustifyClick);
            AddSeparator(flow);

            // قوائم
            AddButton(flow, "• نقاط", "قائمة نقطية", 74, OnBulletListClick);
            AddButton(flow, "١٢٣ ترقيم", "قائمة مرقمة بأرقام هندية", 80, OnNumberListClick);
            AddSeparator(flow);

            // إدراج
            AddButton(flow, "إدراج حقل", "إدراج حقل دمج من كتالوج الحقول", 96, OnInsertFieldClick);
            AddButton(flow, "إدراج بند", "إدراج بند موحّد", 96, OnInsertClauseClick);
            AddButton(flow, "خانة مخصصة", "خانة ملء عند التحرير", 88, OnInsertCustomClick);
            AddSeparator(flow);

            // Kept in _btnPreview because TogglePreview changes its caption, and template mode
            // hides it for clauses.
            _btnPreview = AddButton(flow, "معاينة", "معاينة النص الناتج", 110, OnPreviewClick);
            AddButton(flow, "طباعة", "طباعة أو تصدير النص", 72, OnPrintClick);
            // Hidden in template and clause mode. In contract mode, ApplyPermissions enables it
            // only for approvers of a non-draft contract.
            _btnFreeze = AddButton(flow, "تجميد سياسي", "تجميد النص المعتمد للعقد أو الملحق", 104,
                OnFreezeClick);

            // HideTextEditor makes the combo a pure drop-down list, so the user can only pick a
            // stored version. NullText shows while nothing is selected.
            _cmbVersions = new ComboBoxEdit { Width = 260, Margin = new Padding(6, 3, 6, 3) };
            _cmbVersions.Properties.TextEditStyle =
                DevExpress.XtraEditors.Controls.TextEditStyles.HideTextEditor;
            _cmbVersions.Properties.NullText = "لا توجد نسخ محفوظة";
            // Every selection change comes here, including programmatic ones. OnVersionChanged
            // uses _loadingVersions to tell them apart.
            _cmbVersions.SelectedIndexChanged += OnVersionChanged;
            flow.Controls.Add(_cmbVersions);

            bar.Controls.Add(flow);
            return bar;
        }

        /// <summary>
        /// Adds a thin fixed-size panel as a visual divider between toolbar groups in the flow
        /// layout.
        /// </summary>
        private static void AddSeparator(Control host)
        {
            host.Controls.Add(new Panel
            {
                Width = 1,
                Height = 26,
                Margin = new Padding(6, 5, 6, 5),
                BackColor = Color.FromArgb(226, 232, 240)
            });
        }

        /// <summary>
        /// Creates a button, wires its click handler, adds it to the host and returns it so the
        /// caller can keep a reference if needed.
        /// </summary>
        private static SimpleButton AddButton(Control host, string text, string tooltip, int width,
            EventHandler handler)
        {
            var btn = new SimpleButton
            {
                Text = text,
                Width = width,
                Height = 30,
                Margin = new Padding(3, 3, 3, 3),
                RightToLeft = RightToLeft.Yes
            };
            btn.ToolTip = tooltip;
            btn.Click += handler;
            host.Controls.Add(btn);
            return btn;
        }

        // -----------------------------------------------------------------
        // تنسيق مشترك
        // -----------------------------------------------------------------

        private void ExecuteCommand(DevExpress.XtraRichEdit.Commands.RichEditCommand command)
        {
            // Central gate for the formatting buttons. A frozen or permission-locked version, or
            // preview mode, leaves the document untouched and only updates the status text and
            // beeps.
            if (_readOnly || _previewMode)
            {
                NotifyReadOnly("الوثيقة بعد التجميد أو في وضع المعاينة لا يجري تحريرها.");
                return;
            }
            command.Execute();
            // Returns focus to the editor so typing continues at the caret after a toolbar click.
            _rich.Focus();
        }

        /// <summary>
        /// Loading waits until the form is shown. Any exception from either load path is logged,
        /// reported in an error dialog, and the form is closed.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            try
            {
                if (_mode == ContractBodyEditorMode.Contract)
                    LoadContractMode();
                else
                    LoadTemplateMode();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui,
                    "تعذر فتح محرر نص العقد", this.Name, null,
                    "تعذر فتح المحرر.");
                MelroliaDialogs.Error(this, "نص العقد", "تعذر فتح المحرر.",
                    "سُجل الخطأ بتفاصيله.", MelroliaDialogs.DescribeException(ex));
                Close();
            }
        }

        // -----------------------------------------------------------------
        // وضع العقد — يقرأ ويحفظ نسخاً واعتماداً سياسياً
        // -----------------------------------------------------------------

        private void LoadContractMode()
        {
            // The order of checks matters: service availability first, then view permission, then
            // the document. Each failure warns and closes the form before any editor state is set.
            _service = new ContractTextService();
            _store = new ContractTemplateStore(_service.Repository);
            if (!_service.IsAvailable)
            {
                MelroliaDialogs.Warn(this, "نص العقد",
                    "خدمة النص معطلة أو الجداول غير مثبتة لهذا المنفذ.");
                Close();
                return;
            }
            PermissionRecord contractsPermission =
                PermissionService.For(PermissionKey);
            if (contractsPermission == null || !contractsPermission.CanView)
            {
                MelroliaDialogs.Warn(this, "العقود",
                    "لا تملك صلاحية عرض العقود؛ لا يُفتح نص العقد بمعزل عنها.");
                Close();
                return;
            }

            // The document service reuses the text repository's database object, so both services
            // work on the same connection.
            var documents = new ContractService(_service.Repository.Db);
            _document = documents.Load(_contractId);
            // A missing header, or one with a non-positive ContractID, is treated the same as a
            // failed load.
            if (_document == null || _document.Header == null || _document.Header.ContractID <= 0)
            {
                MelroliaDialogs.Warn(this, "نص العقد", "تعذر تحميل بنود العقد.");
                Close();
                return;
            }
            this.Text = "نص العقد — " + (_document.Header.DisplayNo ?? string.Empty) +
                        (string.IsNullOrWhiteSpace(_document.Header.Title)
                            ? string.Empty
                            : " — " + _document.Header.Title);

            // Custom keys and labels come from the contract's template, replacing the empty
            // defaults set at field initialisation.
            _customKeys = ContractTextService.CustomKeysOf(_document.Template);
            _customLabels = ContractTextService.CustomLabelsOf(_document.Template);
            _context = _service.BuildContext(_document, FindAmendment());
            // EnsureDraftText supplies the contract-level text first. For an amendment, its
            // current text replaces this only when GetCurrent returns one; otherwise the contract
            // text is shown.
            _version = _service.EnsureDraftText(_contractId, CurrentUserId());
            if (_amendmentId.HasValue && _amendmentId.Value > 0)
            {
                ContractTextVersion amendmentText = _service.GetCurrent(_contractId, _amendmentId);
                if (amendmentText != null) _version = amendmentText;
            }
            // ApplyVersion runs before RefreshVersions so _version is final when the combo
            // reselects it. ApplyPermissions runs last because ApplyVersion resets _readOnly for
            // unfrozen versions.
            ApplyVersion(_version);
            RefreshVersions();
            ApplyPermissions(contractsPermission);
        }

        // -----------------------------------------------------------------
        // وضع قالب/بند — النص يُعاد للشاشة الأم
        // -----------------------------------------------------------------

        private void LoadTemplateMode()
        {
            // Template mode creates a store without the text service's repository; it is used only
            // for the clause picker.
            _store = new ContractTemplateStore();
            // The constructor has already converted _editBody to RTF, so it is loaded as RTF here.
            SetEditorRtf(_editBody, ContractTextFormats.Rtf);
            // Resets the input stamp baseline, so only user input that comes after the initial
            // load can mark the text dirty.
            MarkDirty(false);
            SetStatus("تحرير نص خانة أو بند — حفظ النص (Ctrl+S) يعيده للشاشة. العلامات {مفتاح} نصية صرفة، اضغط «إدراج حقل» لحقل متوافق.");
            _btnFreeze.Visible = false;
            _cmbVersions.Visible = false;
            // Preview is offered for templates only. Clause mode hides it along with freeze and
            // the version list.
            _btnPreview.Visible = _mode == ContractBodyEditorMode.Template;
        }

        // -----------------------------------------------------------------
        // النسخ والمعاينة — مشترك
        // -----------------------------------------------------------------

        private ContractAmendment FindAmendment()
        {
            // Returns null for no amendment, a non-positive ID, or an ID not found among the
            // document's amendments. BuildContext then receives null in each of these cases.
            if (!_amendmentId.HasValue || _amendmentId.Value <= 0 || _document == null) return null;
            foreach (ContractAmendment amendment in _document.Amendments)
                if (amendment.AmendmentID == _amendmentId.Value) return amendment;
            return null;
        }

        /// <summary>
        /// Makes a version current: it loads its text, sets the read-only state and banner, clears
        /// the dirty flag and shows a description of the version in the status bar. A null version
        /// leaves everything unchanged.
        /// </summary>
        private void ApplyVersion(ContractTextVersion version)
        {
            if (version == null) return;
            _version = version;
            bool frozen = version.IsFrozen;
            _readOnly = frozen;
            // A frozen version shows its stored RenderedBody, with fields already merged. An
            // unfrozen one shows the editable Body with its raw tokens.
            SetEditorRtf(frozen ? version.RenderedBody : version.Body, version.Format);
            if (frozen)
            {
                string reason;
                // A frozen version is verified each time it is shown. On success the banner shows
                // the verification footer in neutral colours; on failure it shows the returned
                // reason in the alert colours.
                bool verified = ContractTextService.VerifyFrozen(version, out reason);
                SetBanner(verified
                    ? "نسخة مجمدة ومعتمدة سياسياً — للقراءة فقط. " + ContractTextService.VerificationFooter(version)
                    : reason, verified);
                _rich.ReadOnly = true;
                _readOnly = true;
            }
            else
            {
                // A non-draft contract means the text is being edited after approval, so the
                // banner explains that the amendment depends on the approved original. Draft
                // contracts get no banner.
                bool amendmentMode = _document != null && !_document.Header.IsDraft;
                _rich.ReadOnly = false;
                _readOnly = false;
                if (amendmentMode)
                {
                    SetBanner("نص الملحق يعتمد على النص المعتمد للعقد الأصلي عند التجميد.", true);
                }
                else
                {
                    ClearBanner();
                }
            }
            // Switching versions discards the dirty state. OnVersionChanged asks for confirmation
            // before reaching this point.
            MarkDirty(false);
            SetStatus(ContractTextService.DescribeVersion(version));
        }

        /// <summary>
        /// Loads text into the editor without marking it dirty. Empty or null text starts a blank
        /// document; non-RTF text is converted from plain text first. Both paths apply the default
        /// right-to-left formatting.
        /// </summary>
        private void SetEditorRtf(string rtf, string format)
        {
            // The finally block clears the flag on every path, including the early return for
            // empty text and any exception from setting RtfText.
            _suppressDirty = true;
            try
            {
                if (string.IsNullOrEmpty(rtf))
                {
                    _rich.CreateNewDocument(true);
                    ApplyDefaultFormatting();
                    return;
                }
                if (ContractTextFormats.IsRtf(format))
                {
                    _rich.RtfText = rtf;
                }
                else
                {
                    _rich.RtfText = ContractTextService.PlainToRtf(rtf);
                }
                ApplyDefaultFormatting();
            }
            finally
            {
                _suppressDirty = false;
            }
        }

        /// <summary>
        /// Sets every section and the document's default paragraphs to right-to-left, and sets the
        /// default font and 12-point size. It changes only defaults, so text with its own explicit
        /// formatting keeps it.
        /// </summary>
        private void ApplyDefaultFormatting()
        {
            Document doc = _rich.Document;
            // BeginUpdate and EndUpdate batch the changes into a single layout pass; the finally
            // block ensures EndUpdate is called even if a setting throws.
            doc.BeginUpdate();
            try
            {
                for (int i = 0; i < doc.Sections.Count; i++)
                    doc.Sections[i].RightToLeft = true;
                doc.DefaultCharacterProperties.FontName = "B Zar";
                doc.DefaultCharacterProperties.FontNameComplexScript = "B Zar";
                doc.DefaultCharacterProperties.FontSize = 12f;
                doc.DefaultParagraphProperties.RightToLeft = true;
            }
            finally
            {
                doc.EndUpdate();
            }
        }

        /// <summary>
        /// Applies save and freeze rights to the current state. It must follow ApplyVersion, which
        /// resets the read-only flags that this method may raise again.
        /// </summary>
        private void ApplyPermissions(PermissionRecord contractsPermission)
        {
            // Add or Edit permission is enough to save, since SaveVersion may create a new version
            // rather than change one. Save stays disabled on a read-only version regardless.
            bool canSave = contractsPermission != null &&
                           (contractsPermission.CanEdit || contractsPermission.CanAdd);
            bool canApprove = contractsPermission != null && contractsPermission.CanApprove;
            _btnSave.Enabled = canSave && !_readOnly;
            _btnFreeze.Visible = _mode == ContractBodyEditorMode.Contract;
            // Freezing requires the approve right and a contract that is no longer a draft.
            // FreezeApprovedText repeats the draft check.
            _btnFreeze.Enabled = canApprove && _document != null && !_document.Header.IsDraft;
            // A user who cannot save gets a locked editor and a neutral banner. This branch is
            // skipped when the version is already read-only, so a frozen version keeps its
            // verification banner.
            if (!canSave && !_readOnly)
            {
                _rich.ReadOnly = true;
                _readOnly = true;
                SetBanner("لا تملك صلاحية تعديل العقود." , true);
            }
        }

        // -----------------------------------------------------------------
        // النسخ
        // -----------------------------------------------------------------

        private void RefreshVersions()
        {
            // Refills the combo with the stored versions of the contract or amendment and
            // reselects the current one. It does nothing outside contract mode.
            if (_service == null || _mode != ContractBodyEditorMode.Contract) return;
            _loadingVersions = true;
            try
            {
                _cmbVersions.Properties.Items.Clear();
                foreach (ContractTextVersion item in _service.GetVersions(_contractId, _amendmentId))
                    _cmbVersions.Properties.Items.Add(new ContractVersionItem(item));
                // If _version is null the comparison is with 0. With no match, nothing is selected
                // and the combo shows its NullText.
                for (int i = 0; i < _cmbVersions.Properties.Items.Count; i++)
                {
                    if (((ContractVersionItem)_cmbVersions.Properties.Items[i]).Version.TextID ==
                        (_version?.TextID ?? 0))
                    {
                        _cmbVersions.SelectedIndex = i;
                        break;
                    }
                }
            }
            finally
            {
                _loadingVersions = false;
            }
        }

        /// <summary>
        /// Handles a user pick in the version combo. Programmatic selections during a refresh, and
        /// a pick of the already current version, return at once.
        /// </summary>
        private void OnVersionChanged(object sender, EventArgs e)
        {
            if (_loadingVersions) return;
            ContractVersionItem choice = _cmbVersions.SelectedItem as ContractVersionItem;
            if (choice == null || choice.Version.TextID == (_version?.TextID ?? 0)) return;
            // If the user declines to discard unsaved edits, the combo is refilled so it shows the
            // current version again, and the editor is left alone.
            if (_dirty && !AskDiscard(null))
            {
                RefreshVersions();
                return;
            }
            _previewMode = false;
            ApplyVersion(choice.Version);
            // Permissions are re-read and reapplied because ApplyVersion reset the read-only state
            // for the newly chosen version.
            ApplyPermissions(PermissionService.For(PermissionKey));
        }

        /// <summary>يفتح نافذة اختيار حقل دمج ويدرج رمزه نصاً عند المؤشر.</summary>
        private void InsertFieldMarker()
        {
            // The picker returns the token string ready to insert. A cancel, or an empty token,
            // leaves the document unchanged.
            if (!EnsureEditable()) return;
            using (var picker = new TokenPickerDialog(_customKeys, _customLabels))
            {
                if (picker.ShowDialog(this) != DialogResult.OK || string.IsNullOrEmpty(picker.SelectedToken))
                    return;
                InsertAtCursor(picker.SelectedToken);
            }
        }

        // يدرج نص بند مختار من فهرس البنود في فقرة جديدة مسبوقاً بعنوانه.
        private void InsertStructuredClause()
        {
            // Loads the clause catalogue filtered by the contract's activity code, which is null
            // in template mode, and inserts the chosen clause. Load errors are logged and
            // reported, and an empty catalogue produces an information message.
            if (!EnsureEditable()) return;
            // Created lazily in case no store was set up when the mode was loaded.
            if (_store == null) _store = new ContractTemplateStore();
            List<ContractClause> clauses;
            try
            {
                clauses = _store.Clauses(null, _document?.Header?.ActivityCode, true);
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Database,
                    "تعذر تحميل فهرس البنود", this.Name, null,
                    "لم يُفتح اختيار البند.");
                MelroliaDialogs.Error(this, "إدراج بند", "لم يُفتح اختيار البند.",
                    "سُجل الخطأ بتفاصيله.", null);
                return;
            }
            if (clauses.Count == 0)
            {
                MelroliaDialogs.Info(this, "إدراج بند", "فهرس البنود فارغ؛ تفقد شاشة قوالب العقود.");
                return;
            }
            using (var picker = new ClausePickerDialog(clauses))
            {
                if (picker.ShowDialog(this) != DialogResult.OK || picker.Selected == null) return;
                ContractClause clause = picker.Selected;
                // The inserted block is a bracketed title line followed by the clause text. RTF
                // clause bodies are reduced to plain text, so their formatting is not carried
                // over; InsertBlock applies uniform formatting instead.
                string block = "[بند: " + (clause.Title ?? string.Empty) + "]" +
                               Environment.NewLine +
                               (ContractTextFormats.IsRtf(clause.BodyFormat)
                                ? ContractTextService.RtfToPlain(clause.Body)
                                : clause.Body);
                InsertBlock(block);
            }
        }

        /// <summary>
        /// Inserts plain text at the caret and moves the caret to the end of the inserted range, so
        /// repeated inserts follow one another in order.
        /// </summary>
        private void InsertAtCursor(string text)
        {
            if (!EnsureEditable()) return;
            Document doc = _rich.Document;
            DocumentRange inserted = doc.InsertText(doc.CaretPosition, text);
            if (inserted != null) _rich.Document.CaretPosition = inserted.End;
            _rich.Focus();
            // Marked dirty explicitly rather than through ContentChanged. MarkDirty still ignores
            // the mark if no user input has occurred since the last clean point.
            MarkDirty(true);
        }

        /// <summary>يدرج النص في فقرة جديدة من اليمين لليسار بمحاذاة مضبوطة وبخط المحرر الافتراضي،
        /// ضمن تحديث واحد للوثيقة.</summary>
        private void InsertBlock(string text)
        {
            // Does not check editability itself; its caller, InsertStructuredClause, does that
            // first.
            Document doc = _rich.Document;
            doc.BeginUpdate();
            try
            {
                // The leading newline starts a new paragraph, so the block never merges into the
                // paragraph that holds the caret.
                DocumentRange range = doc.InsertText(doc.CaretPosition, Environment.NewLine + text);
                if (range == null) return;
                // Paragraph and character settings apply only to the inserted range, so the
                // surrounding text keeps its formatting.
                ParagraphProperties paraProps = doc.BeginUpdateParagraphs(range);
                paraProps.RightToLeft = true;
                paraProps.Alignment = DevExpress.XtraRichEdit.API.Native.ParagraphAlignment.Justify;
                doc.EndUpdateParagraphs(paraProps);
                CharacterProperties charProps = doc.BeginUpdateCharacters(range);
                charProps.FontName = "B Zar";
                charProps.FontNameComplexScript = "B Zar";
                charProps.FontSize = 12f;
                doc.EndUpdateCharacters(charProps);
            }
            finally
            {
                doc.EndUpdate();
            }
            _rich.Focus();
            MarkDirty(true);
        }

        /// <summary>
        /// Shared guard for the insert paths. Preview is checked first, so a read-only version in
        /// preview reports the preview message.
        /// </summary>
        private bool EnsureEditable()
        {
            if (_previewMode)
            {
                NotifyReadOnly("إغلاق وضع المعاينة أولاً قبل الإدراج.");
                return false;
            }
            if (_readOnly)
            {
                NotifyReadOnly("هذه النسخة للقراءة فقط.");
                return false;
            }
            return true;
        }

        // -----------------------------------------------------------------
        // المعاينة
        // -----------------------------------------------------------------

        private void TogglePreview()
        {
            // Toggles between editing and a rendered preview. Entering stores the source RTF in
            // _editBody and shows the rendered body read-only; leaving reloads _editBody and
            // restores the control's read-only state from _readOnly.
            if (_previewMode)
            {
                // العودة للتحرير
                _previewMode = false;
                // Reloading through SetEditorRtf also reapplies the default formatting and
                // suppresses the dirty mark for this programmatic load.
                SetEditorRtf(_editBody, ContractTextFormats.Rtf);
                _rich.ReadOnly = _readOnly;
                _btnPreview.Text = "معاينة";
                SetStatus(_version != null ? ContractTextService.DescribeVersion(_version) : "وضع التحرير.");
                return;
            }

            // The source must be saved before the control is overwritten with rendered text,
            // because Render, Save and printing all read _editBody while preview is on.
            _editBody = _rich.RtfText;
            ContractTextRender render = Render(false);
            // On a render failure the editor stays in edit mode and the reason goes to both the
            // status bar and a warning dialog.
            if (render.Failed)
            {
                SetStatus(render.FailureMessage);
                MelroliaDialogs.Warn(this, "معاينة", render.FailureMessage);
                return;
            }
            _suppressDirty = true;
            try
            {
                _rich.RtfText = render.Body;
            }
            finally
            {
                _suppressDirty = false;
            }
            _previewMode = true;
            _rich.ReadOnly = true;
            _btnPreview.Text = "خروج من المعاينة";
            // The status joins a note that reports the count of numbered sections with optional
            // notes on unknown tokens and empty fields. Example: 3 sections and one unknown token
            // give two notes joined by " ؛ ".
            var notes = new List<string>
            {
                "معاينة — الشكل قبل الاعتماد. الترقيم التلقائي في المعاينة فقط (" +
                render.NumberedSections.ToString(CultureInfo.InvariantCulture) + " قسم).",
            };
            if (render.HasUnknown) notes.Add(render.DescribeUnknown());
            if (render.EmptyFields.Count > 0) notes.Add(render.DescribeEmpty());
            SetStatus(string.Join(" ؛ ", notes));
        }

        /// <summary>
        /// Renders the current source text. When preview is on, the source is taken from _editBody
        /// because the control then holds rendered output. Print rendering applies numbering;
        /// preview rendering also receives the custom labels.
        /// </summary>
        private ContractTextRender Render(bool applyNumbering)
        {
            // In template mode there is no contract context, so sample values from PreviewContext
            // are used.
            ContractMergeContext context = _context ?? PreviewContext();
            string body = _previewMode ? _editBody : _rich.RtfText;
            return applyNumbering
                ? ContractTextService.RenderForPrint(body, ContractTextFormats.Rtf, context,
                    _customKeys)
                : ContractTextService.RenderForPreview(body, ContractTextFormats.Rtf, context,
                    _customKeys, _customLabels);
        }

        /// <summary>
        /// Builds a sample merge context for template previews: a fixed header with today's date
        /// and a zero value, a default city, and zero currency decimals. Each custom key maps to a
        /// bracketed placeholder showing its label.
        /// </summary>
        private ContractMergeContext PreviewContext()
        {
            var context = new ContractMergeContext
            {
                Header = new ContractHeader
                {
                    ContractNo = "م‑٢٠-١-٢٠٢٦-٠٠١",
                    ContractDate = DateTime.Today,
                    Title = "عقد مشروع",
                    CurrentValue = 0m
                },
                CompanyName = "دقيق للمقاولات والتوريدات",
                PartyName = "الطرف الثاني",
                City = ContractService.DefaultCity(),
                CurrencyName = "ريال سعودي",
                CurrencyDecimals = 0
            };
            // The label is found by the trimmed key, falling back to the raw key. A key "x" with
            // no label renders as the placeholder text wrapped around "x".
            foreach (string key in _customKeys)
            {
                string label;
                context.Custom[key] = "[خانة ملء: " +
                                      (_customLabels.TryGetValue((key ?? string.Empty).Trim(),
                                          out label)
                                          ? label
                                          : key) +
                                      "]";
            }
            return context;
        }

        // -----------------------------------------------------------------
        // طباعة / تصدير
        // -----------------------------------------------------------------

        private void PrintOrExport()
        {
            // Asks whether to print the official or the analytical form, builds the RTF for that
            // choice, and shows it in a read-only preview dialog. Any exception is logged and
            // reported as a print failure.
            try
            {
                // A non-null reason is passed to the choice dialog as the reason the official
                // option is blocked.
                string officialBlock = GetOfficialPrintBlockReason();
                var choice = MelroliaPrintChoiceDialog.Ask(this,
                    MelroliaPrintTemplate.Official,
                    "طباعة نص العقد",
                    "نص العقد",
                    new MelroliaPrintChoiceText
                    {
                        WindowTitle = "طباعة نص العقد",
                        Heading = "اختر نوع الوثيقة وستُحجز الصيغة بعدها:",
                        OfficialTitle = "نص العقد الرسمي",
                        OfficialHint = "عند الإمكان على ورق البراند",
                        AnalyticalTitle = "صيغة تحليلية مؤقتة",
                        AnalyticalHint = "اعتماد العقد والملاحق نسخة داخلية",
                        OfficialBlockedReason = officialBlock
                    });
                if (choice.IsCancelled) return;
                string rtf;
                if (choice.Template == MelroliaPrintTemplate.Official)
                {
                    rtf = RenderOfficialBlock();
                }
                else
                {
                    // The analytical path resolves tokens against the labels only, with no
                    // contract context. It uses the source text, so it works the same in and out
                    // of preview.
                    rtf = ContractTextService.ResolveTokensRtf(
                        _previewMode ? _editBody : _rich.RtfText,
                        _customLabels);
                    if (rtf == null)
                    {
                        MelroliaDialogs.Warn(this, "طباعة نص العقد",
                            "النص فارغ، لا شيء للطباعة.");
                        return;
                    }
                }
                // Covers the official path, where RenderOfficialBlock returns null after warning
                // about a failed render.
                if (rtf == null) return;
                using (var server = new RichEditDocumentServer())
                {
                    server.RtfText = rtf;
                    // The preview control is disposed in the finally block below whether or not
                    // the dialog shows successfully.
                    var preview = new RichEditControl
                    {
                        Dock = DockStyle.Fill,
                        RightToLeft = RightToLeft.Yes
                    };
                    try
                    {
                        using (var dialog = new XtraForm
                        {
                            Text = "معاينة نص العقد",
                            RightToLeft = RightToLeft.Yes,
                            RightToLeftLayout = true,
                            StartPosition = FormStartPosition.CenterParent,
                            ClientSize = new Size(1000, 720),
                        })
                        {
                            MelroliaAppIcon.Apply(dialog);
                            preview.RtfText = rtf;
                            preview.ReadOnly = true;
                            dialog.Controls.Add(preview);
                            // Print preview opens only after the dialog is on screen. If it
                            // throws, the dialog still shows the document read-only.
                            dialog.Shown += delegate
                            {
                                try { preview.ShowPrintPreview(); }
                                catch (Exception) { }
                            };
                            dialog.ShowDialog(this);
                        }
                    }
                    finally
                    {
                        if (preview != null) preview.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing,
                    "تعذر طباعة نص العقد", this.Name, null,
                    "لم تُطبع الوثيقة.");
                MelroliaDialogs.Error(this, "طباعة", "لم تُطبع الوثيقة.",
                    "سُجل الخطأ بتفاصيله.", MelroliaDialogs.DescribeException(ex));
            }
        }

        /// <summary>
        /// Returns null when official printing is allowed. Template and clause mode never block it;
        /// in contract mode, a draft or unnumbered contract blocks it with a reason.
        /// </summary>
        private string GetOfficialPrintBlockReason()
        {
            if (_mode != ContractBodyEditorMode.Contract) return null;   // ليس لخانة قالب/بند نص رسمي
            if (_document == null || _document.Header == null) return null;
            if (_document.Header.IsDraft || !_document.Header.IsNumbered)
                return "طباعة رسمية ممنوعة قبل اعتماد السجل وترقيمه تسلسلياً.";
            return null;
        }

        /// <summary>
        /// A frozen version prints its stored rendered body as is. Otherwise the source is rendered
        /// with numbering; a failed render warns and returns null.
        /// </summary>
        private string RenderOfficialBlock()
        {
            if (_version != null && _version.IsFrozen)
                return _version.RenderedBody;   // المطبوع الرسمي هو النص المعتمد المجمّد، لا المحرر
            ContractTextRender render = Render(true);
            if (render.Failed)
            {
                MelroliaDialogs.Warn(this, "طباعة نص العقد", render.FailureMessage);
                return null;
            }
            // Unknown tokens only cause a warning, and the rendered body is still returned and
            // printed. The message uses the singular form when exactly one token is unknown.
            if (render.HasUnknown)
                MelroliaDialogs.Warn(this, "طباعة نص العقد",
                    "يحتوي النص على " + (render.UnknownTokens.Count == 1 ? "حقلاً غير معروف" : "حقولاً غير معروفة") +
                    ": " + string.Join("، ", render.UnknownTokens) + Environment.NewLine +
                    "النص الظاهر هنا كما هو محفوظ.");
            return render.Body;
        }

        /// <summary>
        /// Saves the editor text. Template and clause mode validate tokens and hand the RTF back
        /// through ResultBody. Contract mode stores a new version through the text service and then
        /// reloads the current version and the combo.
        /// </summary>
        private void Save(bool closeAfter)
        {
            if (_previewMode)
            {
                NotifyReadOnly("أغلق المعاينة قبل الحفظ.");
                return;
            }
            if (_readOnly)
            {
                NotifyReadOnly("هذه النسخة للقراءة فقط.");
                return;
            }

            string rtf = _rich.RtfText;
            if (_mode != ContractBodyEditorMode.Contract)
            {
                // Tokens are checked on the plain-text form against the catalogue and the custom
                // keys. Any unknown token blocks the save with a warning, and nothing is returned.
                string unknownField = ContractMergeFieldCatalog.DescribeUnknownTokens(
                    ContractTextService.RtfToPlain(rtf), _customKeys);
                if (unknownField != null)
                {
                    MelroliaDialogs.Warn(this, "حقل غير معروف", unknownField);
                    return;
                }
                _resultBody = rtf;
                MarkDirty(false);
                // Setting DialogResult to OK also lets OnFormClosing skip the discard prompt.
                DialogResult = DialogResult.OK;
                if (closeAfter) Close();
                return;
            }

            // The new version keeps the current version's TemplateID, or null if there is none,
            // and carries a fixed change note.
            ContractTextResult saved = _service.SaveVersion(_contractId, _amendmentId,
                _version?.TemplateID, rtf, ContractTextFormats.Rtf, CurrentUserId(),
                "تحرير يدوي من محرر النص", _customKeys);
            if (!saved.Success)
            {
                MelroliaDialogs.Warn(this, "حفظ نص العقد", saved.Message);
                return;
            }
            // The editor content is not reloaded here; only _version, the dirty flag and the combo
            // selection are updated to match the stored result.
            _version = _service.GetCurrent(_contractId, _amendmentId);
            MarkDirty(false);
            RefreshVersions();
            SetStatus(saved.Message);
            MelroliaDialogs.ShowAlert(this, saved.Message, true);
            if (closeAfter) Close();
        }

        // -----------------------------------------------------------------
        // التجميد السياسي
        // -----------------------------------------------------------------

        private void FreezeApprovedText()
        {
            // Freezes the approved text through the text service, then shows the frozen version
            // read-only. A draft contract is refused before anything else.
            if (_document == null || _document.Header == null) return;
            if (_document.Header.IsDraft)
            {
                MelroliaDialogs.Warn(this, "التجميد السياسي",
                    "يجب اعتماد العقد قبل تجميد نصه.");
                return;
            }
            // Unsaved edits are not saved here. The user must agree to discard them, and only the
            // stored text is frozen.
            if (_dirty && !AskDiscard("حفظ التعديلات قبل التجميد السياسي."))
                return;

            ContractTextResult freeze = _service.FreezeOnApproval(_contractId, CurrentUserId(),
                _amendmentId);
            if (!freeze.Success)
            {
                MelroliaDialogs.Warn(this, "التجميد السياسي", freeze.Message);
                return;
            }
            _version = _service.GetCurrent(_contractId, _amendmentId);
            // ApplyVersion makes the frozen version read-only with its verification banner, and
            // clears the dirty state.
            ApplyVersion(_version);
            RefreshVersions();
            MelroliaDialogs.Success(this, freeze.Message);
            // Each warning is appended to the current status text rather than replacing it. With
            // status "S" and warnings a and b, the status ends as "S ؛ a ؛ b".
            foreach (string note in freeze.Warnings)
                SetStatus(DescribeFormat() + " ؛ " + note);
        }

        // -----------------------------------------------------------------
        // الخروج والمفاتيح
        // -----------------------------------------------------------------

        private void OnFormClosing(object sender, FormClosingEventArgs e)
        {
            // Closing without changes, or after a template save has set OK, goes ahead silently.
            // Otherwise the close is cancelled unless the user agrees to discard the changes.
            if (!_dirty || DialogResult == DialogResult.OK) return;
            if (!AskDiscard()) e.Cancel = true;
        }

        /// <summary>يطلب تأكيد تجاهل التعديلات غير المحفوظة؛ الخيار الافتراضي عدم التجاهل.</summary>
        private bool AskDiscard(string reason = null)
        {
            // Returns true only when the user confirms the discard. The optional reason replaces
            // the default message about unsaved changes.
            return MelroliaDialogs.Confirm(this, "نص العقد",
                reason ?? "لديك تعديلات لم تُحفظ.", "متأكد؟",
                "نعم، تجاهل التعديلات", false, false);
        }

        /// <summary>
        /// Ctrl+S saves without closing. Escape closes only when nothing is dirty; with pending
        /// changes it does nothing.
        /// </summary>
        private void OnFormKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.S)
            {
                Save(false);
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape && !_dirty)
            {
                Close();
            }
        }

        /// <summary>
        /// Sets or clears the dirty flag and the starred save caption. A dirty mark is ignored
        /// unless the form's user-input stamp is greater than the stamp recorded at the last clean
        /// point, so programmatic changes made after a clean point do not count as edits.
        /// </summary>
        private void MarkDirty(bool dirty)
        {
            MelroliaUserInputSentinel.Ensure();
            if (dirty)
            {
                if (MelroliaUserInputSentinel.StampFor(this) <= _cleanInputStamp) return;
            }
            else
            {
                // Each clean point records the current stamp as the new baseline for later dirty
                // checks.
                _cleanInputStamp = MelroliaUserInputSentinel.StampFor(this);
            }
            _dirty = dirty;
            if (_btnSave != null) _btnSave.Text = dirty ? "*حفظ" : "حفظ";
        }

        /// <summary>
        /// Shows the banner. Neutral selects the same colour pair the banner panel starts with;
        /// otherwise an alert pair is used, as for a failed verification.
        /// </summary>
        private void SetBanner(string text, bool neutral)
        {
            _bannerText.Text = text ?? string.Empty;
            _bannerPanel.BackColor = neutral ? Color.FromArgb(254, 243, 199) : Color.FromArgb(254, 226, 226);
            _bannerText.Appearance.ForeColor = neutral
                ? Color.FromArgb(120, 53, 15)
                : Color.FromArgb(153, 27, 27);
            _bannerPanel.Visible = true;
        }

        private void ClearBanner()
        {
            _bannerPanel.Visible = false;
        }

        private void SetStatus(string text)
        {
            if (_statusText != null) _statusText.Text = text ?? string.Empty;
        }

        /// <summary>
        /// Returns the current status text, or empty before the status label exists.
        /// FreezeApprovedText uses it to append warnings.
        /// </summary>
        private string DescribeFormat()
        {
            return _statusText != null ? (_statusText.Text ?? string.Empty) : string.Empty;
        }

        /// <summary>
        /// Used for every refused edit: the reason goes to the status bar and a system beep plays,
        /// with no dialog.
        /// </summary>
        private void NotifyReadOnly(string reason)
        {
            SetStatus(reason);
            System.Media.SystemSounds.Beep.Play();
        }

        /// <summary>
        /// Returns 0 when no user is signed in or reading the user throws. The exception is logged,
        /// and the 0 is passed on to the service calls.
        /// </summary>
        private static int CurrentUserId()
        {
            try
            {
                return Auth.CurrentUser != null ? Auth.CurrentUser.UserID : 0;
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Security,
                    "تعذر قراءة المستخدم الحالي لنص العقد", nameof(FrmContractBodyEditor), null,
                    "تحفظ الوثيقة بآخر مستخدم معروف؛ طلب الاعتماد يبقى ممنوعاً بلا معرف صالح.");
                return 0;
            }
        }

        /// <summary>
        /// Detaches the content handler once the form is closed.
        /// </summary>
        private void OnFormClosed(object sender, FormClosedEventArgs e)
        {
            if (_rich != null) _rich.ContentChanged -= OnContentChanged;
        }

        // -----------------------------------------------------------------
        // مقابض شريط الأدوات
        // -----------------------------------------------------------------

        private void OnSaveClick(object sender, EventArgs e) { Save(false); }
        /// <summary>
        /// Both save buttons share Save and differ only in whether the form closes after a
        /// successful save.
        /// </summary>
        private void OnSaveAndCloseClick(object sender, EventArgs e) { Save(true); }
        private void OnBoldClick(object sender, EventArgs e) { ExecuteCommand(new DevExpress.XtraRichEdit.Commands.ToggleFontBoldCommand(_rich)); }
        private void OnItalicClick(object sender, EventArgs e) { ExecuteCommand(new DevExpress.XtraRichEdit.Commands.ToggleFontItalicCommand(_rich)); }
        private void OnUnderlineClick(object sender, EventArgs e) { ExecuteCommand(new DevExpress.XtraRichEdit.Commands.ToggleFontUnderlineCommand(_rich)); }
        private void OnAlignRightClick(object sender, EventArgs e) { ExecuteCommand(new DevExpress.XtraRichEdit.Commands.ToggleParagraphAlignmentRightCommand(_rich)); }
        private void OnAlignCenterClick(object sender, EventArgs e) { ExecuteCommand(new DevExpress.XtraRichEdit.Commands.ToggleParagraphAlignmentCenterCommand(_rich)); }
        private void OnAlignLeftClick(object sender, EventArgs e) { ExecuteCommand(new DevExpress.XtraRichEdit.Commands.ToggleParagraphAlignmentLeftCommand(_rich)); }
        private void OnJustifyClick(object sender, EventArgs e) { ExecuteCommand(new DevExpress.XtraRichEdit.Commands.ToggleParagraphAlignmentJustifyCommand(_rich)); }
        private void OnBulletListClick(object sender, EventArgs e) { ExecuteCommand(new DevExpress.XtraRichEdit.Commands.RtlToggleBulletedListCommand(_rich)); }
        private void OnNumberListClick(object sender, EventArgs e) { ExecuteCommand(new DevExpress.XtraRichEdit.Commands.RtlToggleSimpleNumberingListCommand(_rich)); }
        private void OnInsertFieldClick(object sender, EventArgs e) { InsertFieldMarker(); }
        private void OnInsertClauseClick(object sender, EventArgs e) { InsertStructuredClause(); }
        /// <summary>
        /// Inserts a fixed custom-field placeholder at the caret. It goes through the same
        /// editability check as the other inserts.
        /// </summary>
        private void OnInsertCustomClick(object sender, EventArgs e) { InsertAtCursor("{خانة:اسم الخانة}"); }
        private void OnPreviewClick(object sender, EventArgs e) { TogglePreview(); }
        private void OnPrintClick(object sender, EventArgs e) { PrintOrExport(); }
        private void OnFreezeClick(object sender, EventArgs e) { FreezeApprovedText(); }

        /// <summary>
        /// Wraps a version for the combo box. ToString supplies the displayed text, and
        /// RefreshVersions and OnVersionChanged read Version back from the selected item.
        /// </summary>
        private sealed class ContractVersionItem
        {
            public ContractVersionItem(ContractTextVersion version) { Version = version; }
            public ContractTextVersion Version { get; private set; }
            public override string ToString() { return ContractTextService.DescribeVersion(Version); }
        }

        /// <summary>نافذة اختيار حقل دمج من الكتالوج مع البحث، وتُغلق بزر Escape.</summary>
        private sealed class TokenPickerDialog : XtraForm
        {
            /// <summary>
            /// The dialog lists catalogue fields by group with a search box. Group headings are
            /// entries with a null token that cannot be confirmed.
            /// </summary>
            private readonly TextEdit _search;
            private readonly ListBoxControl _list;
            private readonly LabelControl _hint;
            private readonly List<string> _customKeys;
            private readonly IDictionary<string, string> _customLabels;

            /// <summary>
            /// Null until an item with a token is confirmed. The caller reads it only after an OK
            /// result.
            /// </summary>
            public string SelectedToken { get; private set; }

            public TokenPickerDialog(IEnumerable<string> customKeys,
                IDictionary<string, string> customLabels)
            {
                // Both collections are defaulted, so a null from the caller still gives an empty
                // list and dictionary.
                _customKeys = customKeys == null ? new List<string>() : new List<string>(customKeys);
                _customLabels = customLabels ?? new Dictionary<string, string>(StringComparer.Ordinal);
                this.Text = "إدراج حقل";
                this.RightToLeft = RightToLeft.Yes;
                this.RightToLeftLayout = true;
                this.StartPosition = FormStartPosition.CenterParent;
                this.ClientSize = new Size(520, 560);
                this.MinimizeBox = false;
                this.MaximizeBox = false;
                MelroliaAppIcon.Apply(this);

                _search = new TextEdit { Dock = DockStyle.Top, Height = 28 };
                _search.Properties.NullValuePrompt = "بحث بالاسم أو المفتاح";
                _search.Properties.NullValuePromptShowForEmptyValue = true;
                // Every edit of the search text rebuilds the whole list with the new filter.
                _search.EditValueChanged += delegate { PopulateList(_search.Text); };

                _list = new ListBoxControl { Dock = DockStyle.Fill };
                // Double-click confirms the selection; on a heading it does nothing, because
                // ConfirmSelection ignores null tokens.
                _list.DoubleClick += delegate { ConfirmSelection(); };
                _list.SelectedIndexChanged += delegate { UpdateHint(); };

                _hint = new LabelControl
                {
                    Dock = DockStyle.Bottom,
                    Height = 44,
                    AutoSizeMode = LabelAutoSizeMode.None,
                    Padding = new Padding(8, 4, 8, 4)
                };
                _hint.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

                var ok = new SimpleButton { Text = "إدراج", Dock = DockStyle.Right, Width = 110 };
                ok.Click += delegate { ConfirmSelection(); };
                var cancel = new SimpleButton { Text = "إغلاق", Dock = DockStyle.Right, Width = 110 };
                cancel.Click += delegate
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                };
                var buttons = new Panel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(8) };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);

                // Added in this order so the search box docks top, the buttons and hint dock
                // bottom, and the list fills the rest.
                Controls.Add(_list);
                Controls.Add(_hint);
                Controls.Add(buttons);
                Controls.Add(_search);

                // Enter confirms and Escape triggers the close button, which sets Cancel.
                AcceptButton = ok;
                CancelButton = cancel;
                PopulateList(null);
            }
            /// <summary>
            /// Rebuilds the list for a filter: one heading per group that has matches, followed by
            /// its matching fields. Custom keys are added only under the user-defined group, and
            /// groups with no matches get no heading.
            /// </summary>
            private void PopulateList(string filter)
            {
                _list.Items.Clear();
                foreach (string group in ContractMergeFieldCatalog.Groups)
                {
                    List<TokenItem> filtered = new List<TokenItem>();
                    foreach (ContractMergeField field in ContractMergeFieldCatalog.ByGroup(group))
                    {
                        if (Matches(field, filter)) filtered.Add(new TokenItem(field));
                    }
                    if (group == ContractMergeFieldCatalog.UserDefinedGroup)
                    {
                        foreach (string key in _customKeys)
                        {
                            string label;
                            // A missing or blank label falls back to the raw key.
                            if (!_customLabels.TryGetValue((key ?? string.Empty).Trim(), out label)
                                || string.IsNullOrWhiteSpace(label)) label = key;
                            // Labels that already start with the separator are shown unchanged;
                            // others get the custom label prefix.
                            string display = label.StartsWith(ContractTextService.CustomSeparator,
                                                 StringComparison.Ordinal)
                                ? label
                                : ContractTextService.CustomLabelPrefix + label;
                            // The token is built from the custom key prefix plus the key, then
                            // wrapped by the TokenItem constructor with the custom token prefix
                            // and closing mark.
                            var customField = new TokenItem(ContractMergeField.CustomKeyPrefix + key, display);
                            if (Matches(customField, filter)) filtered.Add(customField);
                        }
                    }
                    if (filtered.Count == 0) continue;
                    _list.Items.Add(new TokenItem(null, "— " + group + " —"));
                    foreach (TokenItem item in filtered) _list.Items.Add(item);
                }
                // Index 0 is always a heading, so index 1 selects the first real field whenever
                // the list holds at least a heading and one item.
                if (_list.ItemCount > 1) _list.SelectedIndex = 1;
                UpdateHint();
            }
            /// <summary>
            /// An empty or whitespace filter matches everything. Otherwise the trimmed filter is
            /// searched case-insensitively in the display name or the key.
            /// </summary>
            private static bool Matches(ContractMergeField field, string filter)
            {
                if (string.IsNullOrWhiteSpace(filter)) return true;
                return field.Display.IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                       || field.Key.IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
            }
            /// <summary>
            /// The same rule for custom items. It searches their list text, which includes the
            /// bullet prefix, and their built token.
            /// </summary>
            private static bool Matches(TokenItem item, string filter)
            {
                if (string.IsNullOrWhiteSpace(filter)) return true;
                return item.Text.IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0
                       || (item.Token ?? string.Empty).IndexOf(filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
            }
            /// <summary>
            /// Shows the token and its hint, if any. Headings and an empty selection clear the
            /// hint.
            /// </summary>
            private void UpdateHint()
            {
                var item = _list.SelectedItem as TokenItem;
                _hint.Text = item == null || item.Token == null
                    ? string.Empty
                    : item.Token + (string.IsNullOrEmpty(item.Hint) ? string.Empty : " — " + item.Hint);
            }
            private void ConfirmSelection()
            {
                var item = _list.SelectedItem as TokenItem;
                if (item == null || item.Token == null) return;
                SelectedToken = item.Token;
                DialogResult = DialogResult.OK;
                Close();
            }

            /// <summary>عنصر فهرسي غير قابل للاختيار يبقى "— مجموعة —"، وإلا يُدرج توكن الحقل نصاً بسيطاً.</summary>
            private sealed class TokenItem
            {
                /// <summary>
                /// A catalogue field keeps its own token and hint; the list text gets a bullet
                /// prefix.
                /// </summary>
                public TokenItem(ContractMergeField field)
                {
                    Token = field.Token;
                    Text = "• " + field.Display;
                    Hint = field.Hint;
                }

                /// <summary>
                /// A null token makes a heading that shows the display text unchanged. Otherwise
                /// the token is wrapped with the custom prefix and closing mark, and the hint is
                /// empty.
                /// </summary>
                public TokenItem(string token, string display)
                {
                    Token = token == null
                        ? null
                        : ContractTextService.CustomTokenPrefix + token + ContractTextService.TokenClose;
                    Text = token == null ? display : "• " + display;
                    Hint = string.Empty;
                }

                public string Token { get; private set; }
                public string Text { get; private set; }
                public string Hint { get; private set; }
                public override string ToString() { return Text; }
            }
        }

        /// <summary>نافذة اختيار بند من فهرس البنود مع معاينة النص قبل الإدراج، وتُغلق بزر Escape.</summary>
        private sealed class ClausePickerDialog : XtraForm
        {
            /// <summary>
            /// The full clause list received from the caller; each search filters this list again
            /// instead of narrowing the previous result.
            /// </summary>
            private readonly List<ContractClause> _all;
            private readonly TextEdit _search;
            private readonly ListBoxControl _list;
            private readonly MemoEdit _preview;

            public ContractClause Selected { get; private set; }

            /// <summary>
            /// A null clause list becomes empty, so the dialog opens with nothing to choose.
            /// </summary>
            public ClausePickerDialog(List<ContractClause> clauses)
            {
                _all = clauses ?? new List<ContractClause>();
                this.Text = "إدراج بند";
                this.RightToLeft = RightToLeft.Yes;
                this.RightToLeftLayout = true;
                this.StartPosition = FormStartPosition.CenterParent;
                this.ClientSize = new Size(720, 560);
                this.MinimizeBox = false;
                this.MaximizeBox = false;
                MelroliaAppIcon.Apply(this);

                _search = new TextEdit { Dock = DockStyle.Top, Height = 28 };
                _search.Properties.NullValuePrompt = "بحث باسم البند أو رمزه";
                _search.Properties.NullValuePromptShowForEmptyValue = true;
                _search.EditValueChanged += delegate { PopulateList(_search.Text); };

                // The list docks right and the read-only memo fills the rest, showing the selected
                // clause's text before it is inserted.
                _list = new ListBoxControl { Dock = DockStyle.Right, Width = 300 };
                _list.SelectedIndexChanged += delegate { UpdatePreview(); };
                _list.DoubleClick += delegate { ConfirmSelection(); };

                _preview = new MemoEdit { Dock = DockStyle.Fill };
                _preview.Properties.ReadOnly = true;
                _preview.Properties.ScrollBars = ScrollBars.Vertical;

                var ok = new SimpleButton { Text = "إدراج البند", Dock = DockStyle.Right, Width = 120 };
                ok.Click += delegate { ConfirmSelection(); };
                var cancel = new SimpleButton { Text = "إغلاق", Dock = DockStyle.Right, Width = 110 };
                cancel.Click += delegate
                {
                    DialogResult = DialogResult.Cancel;
                    Close();
                };
                var buttons = new Panel { Dock = DockStyle.Bottom, Height = 42, Padding = new Padding(8) };
                buttons.Controls.Add(ok);
                buttons.Controls.Add(cancel);

                Controls.Add(_preview);
                Controls.Add(_list);
                Controls.Add(buttons);
                Controls.Add(_search);

                AcceptButton = ok;
                CancelButton = cancel;
                PopulateList(null);
            }
            /// <summary>
            /// Keeps the clauses whose title or code contains the trimmed filter, case-insensitive.
            /// Null titles and codes count as empty and match no non-blank filter.
            /// </summary>
            private void PopulateList(string filter)
            {
                _list.Items.Clear();
                foreach (ContractClause clause in _all)
                {
                    if (!string.IsNullOrWhiteSpace(filter))
                    {
                        bool hitTitle = (clause.Title ?? string.Empty).IndexOf(
                            filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
                        bool hitCode = (clause.ClauseCode ?? string.Empty).IndexOf(
                            filter.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
                        if (!hitTitle && !hitCode) continue;
                    }
                    _list.Items.Add(new ClauseItem(clause));
                }
                // Selects the first match so the preview fills at once. With no matches, the
                // preview is cleared.
                if (_list.ItemCount > 0) _list.SelectedIndex = 0;
                UpdatePreview();
            }
            /// <summary>
            /// RTF clause bodies are shown as plain text, the same conversion
            /// InsertStructuredClause applies when inserting.
            /// </summary>
            private void UpdatePreview()
            {
                ClauseItem choice = _list.SelectedItem as ClauseItem;
                _preview.Text = choice == null
                    ? string.Empty
                    : (ContractTextFormats.IsRtf(choice.Clause.BodyFormat)
                        ? ContractTextService.RtfToPlain(choice.Clause.Body)
                        : choice.Clause.Body);
            }
            /// <summary>
            /// With nothing selected, nothing happens; otherwise the clause is kept in Selected and
            /// the dialog closes with OK.
            /// </summary>
            private void ConfirmSelection()
            {
                ClauseItem choice = _list.SelectedItem as ClauseItem;
                if (choice == null) return;
                Selected = choice.Clause;
                DialogResult = DialogResult.OK;
                Close();
            }

            /// <summary>
            /// Wraps a clause for the list, showing its title followed by its category name, with a
            /// null title shown as empty.
            /// </summary>
            private sealed class ClauseItem
            {
                public ClauseItem(ContractClause clause) { Clause = clause; }
                public ContractClause Clause { get; private set; }
                public override string ToString()
                {
                    return (Clause.Title ?? string.Empty) + " — " +
                           ContractClauseCategories.ToArabic(Clause.Category);
                }
            }
        }
    }
}
