/*
 * Hosts two WPF surfaces inside WinForms XtraForm windows through ElementHost.
 * FrmTreeSheetJournalWpfHost builds its TreeSheetJournalWpfSurface lazily and at most once, after
 * a view-permission check, and its public load methods prepare it first, so the shell can call
 * them before the form is shown. It forwards the surface's help, close and saved events and asks
 * before discarding unsaved work on user closing. FrmPendingJournalApproval builds its
 * ApprovalSurface at construction and checks permission on first show. It opens a selected journal
 * in either the tree-sheet editor or the regular editor, and reloads its list when that editor
 * closes. Both forms detach and dispose the host on close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows;
using System.Windows.Forms.Integration;
using System.Windows.Input;
using DevExpress.XtraEditors;
using AiTopicModels;
using RalveDor.AppForms.Home;
using RalveDor.AppForms.Items;
using RalveDor.AppForms.RegsSurface;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.AppForms._Regs
{
    /// <summary>
    /// WinForms shell host for the multi-entry tree sheet (قيد تحوطي متعدد).
    /// Hosted by the shell tab system as a WinForms XtraForm,
    /// so this host renders the native WPF surface through an ElementHost.
    /// </summary>
    public sealed class FrmTreeSheetJournalWpfHost : XtraForm, IDaqiqShellHostedForm
    {
        /// <summary>
        /// The permission key equals the class name and is used both for PermissionService.For and
        /// in error logs.
        /// </summary>
        public const string PermissionKeyName = nameof(FrmTreeSheetJournalWpfHost);
        private const string PermissionKey = PermissionKeyName;

        /// <summary>
        /// Raised each time the hosted surface reports a saved journal.
        /// </summary>
        public event Action Saved;

        /// <summary>
        /// The journal id requested at construction. It is passed to the surface when the surface
        /// is built, and CurrentRegHeadId returns it until then.
        /// </summary>
        private readonly int? _initialRegHeadId;
        private ElementHost _host;
        private TreeSheetJournalWpfSurface _surface;
        private PermissionRecord _pr;
        private FormHelpFlyoutService _helpFlyout;
        /// <summary>
        /// Set at the start of preparation, so every later call returns early, even if the first
        /// attempt was denied or failed.
        /// </summary>
        private bool _hostPrepared;
        /// <summary>
        /// Recorded during preparation and acted on in OnShown, where the warning can appear over a
        /// visible form.
        /// </summary>
        private bool _viewDenied;

        public FrmTreeSheetJournalWpfHost()
            : this(null)
        {
        }

        public FrmTreeSheetJournalWpfHost(int? regHeadIdToLoad)
        {
            _initialRegHeadId = regHeadIdToLoad;

            Name = MyStr.s(nameof(FrmTreeSheetJournalWpfHost), nameof(FrmTreeSheetJournalWpfHost));
            Text = MyStr.s("قيد تحوطي متعدد (الأشجار)", "Multi-entry tree sheet");
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            ClientSize = new System.Drawing.Size(1420, 820);
            WindowState = System.Windows.Forms.FormWindowState.Normal;
            KeyPreview = true;
            DaqiqAppIcon.Apply(this);

            _helpFlyout = new FormHelpFlyoutService(this);
        }

        /// <summary>
        /// False until the surface exists, so a form that was denied or not yet prepared never
        /// reports unsaved work.
        /// </summary>
        public bool HasUnsavedWork { get { return _surface != null && _surface.IsDirty; } }
        /// <summary>
        /// Before the surface exists this returns the requested id, or 0 when none was given.
        /// </summary>
        public int CurrentRegHeadId { get { return _surface == null ? (_initialRegHeadId ?? 0) : _surface.CurrentRegHeadId; } }

        public bool ConfirmDiscardUnsavedWork(string whatHappensNext)
        {
            // With no surface or no changes, this returns true without asking. Otherwise the
            // surface's confirmation decides.
            if (_surface == null || !_surface.IsDirty)
            {
                return true;
            }
            return _surface.ConfirmDiscardUnsaved(whatHappensNext);
        }

        public void InitNewReg()
        {
            // Each public load entry point prepares the host first, so it works whether or not the
            // form has loaded. When view permission was denied, the surface stays null and the
            // call does nothing.
            PrepareForShellHosting();
            if (_surface != null)
            {
                _surface.ResetForNewVoucher();
            }
        }

        public void LoadRegForEdit(int regHeadId)
        {
            PrepareForShellHosting();
            // Ids of zero or less are ignored.
            if (_surface != null && regHeadId > 0)
            {
                _surface.LoadRegForEdit(regHeadId);
            }
        }

        public void LoadPeriodSummarySeed(int fiscalYearId, DateTime asOfDate, IReadOnlyList<System.ValueTuple<int, decimal, decimal>> lines)
        {
            PrepareForShellHosting();
            if (_surface != null)
            {
                // The fiscal year, date and tuple lines are handed to the surface unchanged.
                _surface.ApplyPeriodSummarySeed(fiscalYearId, asOfDate, lines);
            }
        }

        public void PrepareForShellHosting()
        {
            if (_hostPrepared || IsDisposed)
            {
                return;
            }
            _hostPrepared = true;

            try
            {
                _pr = PermissionService.For(PermissionKeyName);
                // A missing permission record is treated the same as a denied view.
                if (_pr == null || !_pr.CanView)
                {
                    _viewDenied = true;
                    return;
                }

                _surface = new TreeSheetJournalWpfSurface();
                // Handlers are attached before InitializeSurface, so any event the surface raises
                // from then on reaches this form.
                _surface.HelpRequested += OnSurfaceHelpRequested;
                _surface.CloseRequested += OnSurfaceCloseRequested;
                _surface.JournalSaved += OnSurfaceSaved;

                _host = new ElementHost
                {
                    Dock = System.Windows.Forms.DockStyle.Fill,
                    Child = _surface
                };
                // The surface is placed in the form before InitializeSurface, which receives this
                // form and the permission record.
                Controls.Add(_host);

                _surface.InitializeSurface(this, _pr, _initialRegHeadId, null);
                // Binds the surface's change tracker to the form's unsaved-work marker.
                DaqiqUnsavedMark.Bind(this, _surface.Tracker);
            }
            catch (System.Exception ex)
            {
                // Failures are logged, not rethrown. The form stays open with whatever was created
                // before the failure, and a later call will not retry.
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    MyStr.s("تهيئة قيد تحوطي متعدد", "Initializing multi-entry tree sheet"),
                    PermissionKeyName,
                    null,
                    MyStr.s("تهيئة شاشة القيد المتعدد داخل الواجهة الرئيسية", "Hosting the multi-entry tree sheet in the shell"),
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            // Preparation runs before base.OnLoad, so the surface already exists when Load
            // handlers run.
            PrepareForShellHosting();
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Clears both the WinForms wait cursor and any WPF cursor override, so a busy cursor
            // from opening does not remain over the form.
            UseWaitCursor = false;
            Mouse.OverrideCursor = null;

            if (_viewDenied)
            {
                DaqiqDialogs.Warn(this, MyStr.s("القيود الأشجار", "Multi-entry tree sheet"), MyStr.s("لا تملك صلاحية عرض هذه الشاشة.", "You don't have permission to access this screen."));
                // Close is queued with BeginInvoke so it runs after Shown has finished rather than
                // from inside the Shown handling.
                BeginInvoke(new Action(Close));
            }
        }

        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            // Only user closings and MDI-parent closings ask about unsaved work; every other close
            // reason passes straight through.
            if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing ||
                e.CloseReason == System.Windows.Forms.CloseReason.MdiFormClosing)
            {
                if (_surface != null && _surface.IsDirty && !_surface.ConfirmDiscardUnsaved(MyStr.s("الإغلاق", "Close")))
                {
                    // Cancelling keeps the form open and skips the base closing handling.
                    e.Cancel = true;
                    return;
                }
            }
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(System.Windows.Forms.FormClosedEventArgs e)
        {
            try
            {
                if (_host != null)
                {
                    // The child is detached before the host is disposed. An
                    // ObjectDisposedException from an already disposed host is ignored.
                    _host.Child = null;
                    _host.Dispose();
                    _host = null;
                }
            }
            catch (ObjectDisposedException)
            {
            }

            try { _helpFlyout?.Dispose(); } catch (ObjectDisposedException) { }
            _helpFlyout = null;
            // The references are dropped so the closed form holds neither the surface nor the
            // flyout.
            _surface = null;
            base.OnFormClosed(e);
        }

        protected override bool ProcessCmdKey(ref System.Windows.Forms.Message msg, System.Windows.Forms.Keys keyData)
        {
            // Ctrl+Q toggles the help flyout and returns true, so the key is not processed
            // further.
            if (keyData == (System.Windows.Forms.Keys.Q | System.Windows.Forms.Keys.Control))
            {
                _helpFlyout?.Toggle(BuildHelpContent());
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        private void OnSurfaceHelpRequested()
        {
            // Same toggle as Ctrl+Q, triggered from inside the surface.
            _helpFlyout?.Toggle(BuildHelpContent());
        }

        private void OnSurfaceCloseRequested()
        {
            Close();
        }

        private void OnSurfaceSaved()
        {
            Saved?.Invoke();
        }

        private static HelpFlyoutContent BuildHelpContent()
        {
            // A new content object, with all texts passed through MyStr.s, is built on each call.
            return new HelpFlyoutContent
            {
                Title = MyStr.s("مساعدة القيود الأشجار", "Multi-entry tree sheet help"),
                Intro = MyStr.s("هذه الساحة كاملة بلا مخطط نافذة شجرة داخلي. النافذة الأم 700×460 مركزة على الشاشة عند الفتح.", "This workspace is full-bleed without a nested tree-window frame. The parent shell window is about 700×460 and centered on screen when opened."),
                Topics = new List<HelpTopicItem>
                {
                    new HelpTopicItem(MyStr.s("1. علامات الشجرة الثلاث", "1. Three tree sigils"), MyStr.s("الكبسولة اليسرى: قائمة طريقة العرض. الكبسولة اليمنى: أدوات الشجرة (تجميع، حواشي، هوامش أمامية/خلفية، تفاصيل السطر، مطاردة، إظهار العملات)، مطرقة الاستيفاء داخلها. الكبسولة الوسطى: القيد الحالي.", "Left capsule: view menu. Right capsule: tree tools (grouping, memos, forward/back margins, line details, chase, show currencies) — interpolation hammer inside. Center capsule: current entry header.")),
                    new HelpTopicItem(MyStr.s("2. أدوات الشجرة", "2. Tree tools"), MyStr.s("ضبط كتابة الشجرة، ظهور حواشي المقبل/السابق، التجميع تحت حساب، الهوامش أمام/خلف، إظهار الحساب والتكلفة والمرجع لكل سطر، و«إظهار العملات» (دفتر +1) للعرض فقط دون تغيير التسمية. مطاردة الرقم تعمل عند الضغط على بادئ تدريب وفق النمط المحفوظ.", "Configure the tree toolset: toggle next/previous memo previews, group-by-account, forward/backward margins, show account/cost/reference per line, and 'Show currencies' (+1 ledger), display-only without changing labels. Chase runs when you press a training starter per its saved pattern.")),
                    new HelpTopicItem(MyStr.s("3. القيد السابق/التالي", "3. Previous/next entry"), MyStr.s("المتصفح العام لقيود النوع في السنة المالية ذاتها. استخدم زر السهم اعتمادًا على اتجاه الواجهة (في العربية: اليسار للقديم، اليمين للتالي).", "The browser scans entries of the same type in the same fiscal year. Use the arrow button per UI direction (Arabic: left=older, right=newer).")),
                    new HelpTopicItem(MyStr.s("4. الشجرة والشيت", "4. Tree and sheet"), MyStr.s("الشجرة للساحة الأفقية السريعة (تمتد وقت الكتابة). الشيت قبل الاعتماد شبكة مستطيلة قابلة للسحب، وبعد الاعتماد عرض قراءة فقط.", "Tree is the fast horizontal surface (may widen as needed). Before approval, Sheet is an editable grid; after approval it is read-only.")),
                    new HelpTopicItem(MyStr.s("5. مختصر للواجهة فقط", "5. Shortcut for the interface only"), MyStr.s("يظهر مختصر داخل عنوان الشجرة عندما يُورَّث للسطر الجديد على هذه الشاشة. البرنامج الأم (WinForms) والمحاكاة (قالب المطور) لا تملكان مختصر إدخال؛ واجهة البرنامج الأصلية لا تُغيَّر.", "A shortcut appears in the tree caption when it is inherited for a new line in this screen. RalveDor parent (WinForms) and simulations (developer template) have no entry shortcut; the original RalveDor interface is unchanged.")),
                    new HelpTopicItem(MyStr.s("6. ما يُستثنى عمدًا", "6. Deliberately excluded"), MyStr.s("لا ربط سندات صرف/قبض، لا ربط فواتير مبيعات/مشتريات، ولا تعديل شاشات قائمة القيود والمتعدد أو معالجات القيود الأمامية/الخلفية في هذا البناء.", "No payment-voucher or sales/purchase-invoice linkage, and no edits to the register lists, multi-reg, or forward/backward reg posting handlers in this build.")),
                    new HelpTopicItem(MyStr.s("7. اختصارات لوحة المفاتيح", "7. Keyboard shortcuts"), MyStr.s("Ctrl+Q يفتح هذه المساعدة أو يغلقها.", "Ctrl+Q opens or closes this help.")),
                    new HelpTopicItem(MyStr.s("ملاحظات", "Notes"), MyStr.s("عند الإغلاق مع تعديلات غير محفوظة يُطلب تأكيد تجاهلها.", "Closing with unsaved changes asks you to confirm discarding them."))
                }
            };
        }
    }

    /// <summary>
    /// WinForms host for the pending journal-approval review page (مراجعة طلبات الاعتماد).
    /// </summary>
    public sealed class FrmPendingJournalApproval : XtraForm
    {
        private ElementHost _host;
        /// <summary>
        /// Created in the constructor, so it exists even when permission is later denied.
        /// </summary>
        private readonly ApprovalSurface _surface;
        private PermissionRecord _permission;

        public FrmPendingJournalApproval()
        {
            Text = MyStr.s("مراجعة طلبات اعتماد القيود", "Review journal approval requests");
            RightToLeft = System.Windows.Forms.RightToLeft.Yes;
            RightToLeftLayout = true;
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            MinimumSize = new System.Drawing.Size(1240, 740);

            _surface = new ApprovalSurface();
            _surface.CloseRequested += OnCloseRequested;
            _surface.OpenJournalRequested += OnOpenRegRequested;

            _host = new ElementHost
            {
                Dock = System.Windows.Forms.DockStyle.Fill,
                Child = _surface
            };
            Controls.Add(_host);

            FormClosed += OnFormClosed;
            // The permission check and the first load are deferred to the Shown event.
            Shown += OnFirstShown;
        }

        private void OnFirstShown(object sender, EventArgs e)
        {
            try
            {
                _permission = PermissionService.For(nameof(FrmPendingJournalApproval));
                // A missing record counts as denied. The warning is shown, closing is queued, and
                // the surface is never loaded.
                if (_permission == null || !_permission.CanView)
                {
                    DaqiqDialogs.Warn(this, MyStr.s("القيود الاعتمادية", "Approval journals"), MyStr.s("لا تملك صلاحية عرض هذه الشاشة.", "You don't have permission to access this screen."));
                    BeginInvoke(new Action(Close));
                    return;
                }

                // Permissions are applied to the surface before its first Reload.
                _surface.LoadPermissions(_permission);
                _surface.Reload();
            }
            catch (System.Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    MyStr.s("تحميل مراجعة طلبات الاعتماد", "Loading approval requests review"),
                    nameof(FrmPendingJournalApproval),
                    null,
                    MyStr.s("تحميل مراجعة طلبات قيود الاعتماد", "Loading journal approval requests review"),
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                // The error is logged and also shown to the user; the form stays open.
                DaqiqDialogs.ErrorFromException(this, MyStr.s("مراجعة طلبات الاعتماد", "Approval requests review"), MyStr.s("تعذر تحميل الشاشة", "Unable to load the screen"), MyStr.s("أعد فتح الشاشة أو حاول لاحقًا.", "Reopen the screen or try again later."), ex);
            }
        }

        private void OnOpenRegRequested(int regHeadId)
        {
            // Ids of zero or less are ignored.
            if (regHeadId <= 0)
            {
                return;
            }

            try
            {
                // Tree-sheet journals open in the tree-sheet editor, with a callback that reloads
                // this list on close. The FrmRegsAddQuick view check below applies only to the
                // other journals.
                if (RegReviewNavigationService.IsTreeSheetJournalReg(regHeadId))
                {
                    RegReviewNavigationService.OpenInTreeSheetJournal(
                        regHeadId,
                        this,
                        OnTreeSheetJournalEditorClosed);
                    return;
                }

                // When this view check fails, nothing opens.
                if (!PermissionUI.EnsureCanView(nameof(FrmRegsAddQuick), this))
                {
                    return;
                }

                // A new navigation service is created for each request, and each one is subscribed
                // to reload the list when its editor closes.
                var navigation = new RegReviewNavigationService(this);
                navigation.RegEditorClosed += OnRegEditorClosed;
                navigation.OpenReg(regHeadId);
            }
            catch (System.Exception ex)
            {
                DaqiqErrorHandling.TryLogException(
                    ex,
                    DaqiqErrorCategory.Ui,
                    MyStr.s("فتح القيد من مراجعة الاعتماد", "Opening the journal from approval review"),
                    nameof(FrmPendingJournalApproval),
                    null,
                    MyStr.s("فتح قيد من طلب اعتماد", "Opening a journal from approval request"),
                    null,
                    null,
                    null,
                    DaqiqErrorSeverity.Error);
                DaqiqDialogs.ErrorFromException(this, MyStr.s("فتح القيد", "Open journal"), MyStr.s("تعذر فتح القيد", "Unable to open journal"), MyStr.s("حدّث القائمة ثم حاول فتح القيد مجددًا.", "Refresh the list and try opening the journal again."), ex);
            }
        }

        private void OnCloseRequested()
        {
            Close();
        }

        private void OnFormClosed(object sender, System.Windows.Forms.FormClosedEventArgs e)
        {
            // Only the host is detached and disposed; the readonly surface field keeps its
            // reference.
            if (_host != null)
            {
                _host.Child = null;
                _host.Dispose();
                _host = null;
            }
        }

        private void OnTreeSheetJournalEditorClosed()
        {
            // An editor can close after this form has been disposed, and then there is nothing
            // left to reload.
            if (IsDisposed)
            {
                return;
            }

            _surface.Reload();
        }

        private void OnRegEditorClosed()
        {
            // Same guard as the tree-sheet callback, for journals opened in the regular editor.
            if (IsDisposed)
            {
                return;
            }

            _surface.Reload();
        }
    }
}
