/*
 * Tunes how WinForms and DevExpress screens look and scroll without touching their data: it sets
 * grid view options, column widths and fonts, trims lookup popup columns, and adds a second global
 * name for the class. A form is walked in one of two ways. ApplyFormPerformanceProfile walks the
 * whole control tree once per form, and EnableGlobalLookupPresentationPolicy scans every open form
 * on application idle to wire lookup editors. Each form's pass is recorded in a weak table. Wired
 * editors reshape their columns again each time a popup opens. RunAfterFirstPaint and RunDelayed
 * defer work through BeginInvoke, and the disposable scopes pause redraw or call
 * BeginUpdate/EndUpdate until disposed.
 */
global using MelroliaUiPerformanceHelper = RalveDor.Classes.DaqiqUiPerformanceHelper;
using RalveDor.Models;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
namespace RalveDor.Classes
{
    /// <summary>
    /// مساعدة موحّدة لتحسين أداء واجهة WinForms/DevExpress بدون تغيير المنطق والبيانات.
    /// جميع الدوال هنا آمنة: فشل تحسين واجهة لا يجب أن يوقف الشاشة.
    /// </summary>
    public static class DaqiqUiPerformanceHelper
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string DefaultDataGridViewStyleOptions = nameof(DefaultDataGridViewStyleOptions);
        // إعدادات المستخدم العامة/الدائمة لا تحتاج إعادة تطبيق QueryPopUp على كل شاشة أثناء التنقل.
        private static bool _globalLookupPolicyEnabled;

        /// <summary>
        /// Records which forms have been profiled. The weak table holds its keys weakly, so an
        /// entry does not keep a closed form alive. Only the presence of a key is read; the marker
        /// object carries no data.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, FormProfileMarker> AppliedFormProfiles =
            new ConditionalWeakTable<Form, FormProfileMarker>();

        /// <summary>
        /// The same kind of per-form record, for the idle lookup scan. A form found here is
        /// skipped, so each form gets at most one idle pass.
        /// </summary>
        private static readonly ConditionalWeakTable<Form, LookupPolicyMarker> AppliedLookupPolicies =
            new ConditionalWeakTable<Form, LookupPolicyMarker>();

        /// <summary>
        /// Installs a single Idle handler; the static flag turns later calls into no-ops, so the
        /// handler is never attached twice.
        /// </summary>
        public static void EnableGlobalLookupPresentationPolicy()
        {
            if (_globalLookupPolicyEnabled)
                return;

            _globalLookupPolicyEnabled = true;
            // Idle is raised whenever the message queue empties, so this handler runs very often.
            // The table lookup keeps the repeated cost per form small once a form is marked.
            Application.Idle += (sender, e) =>
            {
                FormCollection forms = Application.OpenForms;
                if (forms == null)
                    return;

                // نمر من الخلف لأن الشاشة قد تُغلق/تكون في طور التدمير داخل Idle؛ هذا يقلل تطبيقاً مضاعفاً
                for (int i = forms.Count - 1; i >= 0; i--)
                {
                    // Forms can close while the loop runs, shrinking the collection; an index that
                    // is now past the end is skipped instead of throwing.
                    if (i >= forms.Count)
                        continue;

                    Form form = forms[i];
                    LookupPolicyMarker state;
                    // A form already in the table is skipped, so controls added to it after its
                    // first idle pass are not reached by this scan.
                    if (form == null || form.IsDisposed || form.Disposing || AppliedLookupPolicies.TryGetValue(form, out state))
                        continue;

                    // The marker is stored before the policy runs, so a form whose pass throws
                    // part-way is not retried on the next idle either.
                    AppliedLookupPolicies.GetValue(form, _ => new LookupPolicyMarker());
                    try
                    {
                        // Walks the whole control tree of the form; the catches below drop any
                        // failure so the rest of the open forms are still scanned.
                        ApplyLookupPresentationPolicy(form);
                    }
                    catch (ObjectDisposedException)
                    {
                        // تأكد أن الشاشة تُغلق أثناء المسح؛ نتجاوزها بأمان.
                    }
                    catch (InvalidOperationException)
                    {
                        // بعض الرسومات قد تطلب حساب لاحق؛ لا نكسر الشاشة بسبب التحسين.
                    }
                    catch (Exception)
                    {
                        // نتجاوز أي مكون خاص غير Lookup.
                    }
                }
            };
        }

        /// <summary>
        /// Depth-first walk over a control and all of its descendants. A control can match more
        /// than one branch, because the type tests are independent ifs rather than else-ifs.
        /// </summary>
        private static void ApplyLookupPresentationPolicy(Control control)
        {
            if (control == null || control.IsDisposed)
                return;

            if (control is GridLookUpEdit glookExisting)
            {
                // Cleans the grid lookup's popup columns and subscribes its QueryPopUp, so the
                // same cleanup repeats on each popup.
                ConfigureLookupPopupSize(glookExisting);
            }

            if (control is LookUpEdit luEdit)
            {
                // Overload resolution picks the LookUpEdit overload here, not this Control walker,
                // so the editor is configured rather than re-walked.
                ApplyLookupPresentationPolicy(luEdit);
            }

            if (control is GridControl gridControl)
            {
                for (int i = 0; i < gridControl.RepositoryItems.Count; i++)
                {
                    // Repository items are the in-place editors of the grid's columns; lookups
                    // among them get the same column cleanup and popup hook.
                    WireRepositoryLookup(gridControl.RepositoryItems[i]);
                }
            }

            // لا ننشئ نسخة من قائمة Controls؛ هذا يقلل ضغط GC أثناء الشاشات الكبيرة.
            foreach (Control child in control.Controls)
            {
                // Recursion depth follows how deeply controls are nested.
                ApplyLookupPresentationPolicy(child);
            }
        }

        /// <summary>
        /// Grid lookups are tested first and return early, so an item handled there never also
        /// reaches the plain lookup branch.
        /// </summary>
        private static void WireRepositoryLookup(RepositoryItem item)
        {
            if (item is RepositoryItemGridLookUpEdit repositoryGrid)
            {
                ConfigureRepositoryLookupColumns(repositoryGrid);
                // Removing a handler that is not attached does nothing, so this minus-then-plus
                // pair leaves exactly one subscription however often the item is wired.
                repositoryGrid.QueryPopUp -= LookupEdit_QueryPopUp;
                repositoryGrid.QueryPopUp += LookupEdit_QueryPopUp;
                return;
            }

            if (item is RepositoryItemLookUpEdit repositoryLook)
            {
                ConfigureRepositoryLookupColumns(repositoryLook);
                repositoryLook.QueryPopUp -= LookupEdit_QueryPopUp;
                repositoryLook.QueryPopUp += LookupEdit_QueryPopUp;
            }
        }

        /// <summary>
        /// Meant for a using block: drawing stops now and resumes, with a full repaint, when the
        /// scope is disposed. A control with no handle yet gets a scope that does nothing.
        /// </summary>
        public static IDisposable SuspendRedraw(Control control)
        {
            return new RedrawSuspension(control);
        }

        /// <summary>
        /// يبدأ BeginUpdate على أي مكون يدعمها بالانعكاس، بدون Application.DoEvents.
        /// </summary>
        public static IDisposable TryBeginUpdate(object component, string operationName = null)
        {
            // Works with any object that exposes public parameterless BeginUpdate and EndUpdate
            // methods; for any other object, or null, the returned scope's Dispose does nothing.
            return new ReflectiveUpdateScope(component, operationName);
        }

        /// <summary>
        /// ينفذ العملية بعد أن تعرض النافذة أولاً.
        /// يفضل لتحميل DataTable كبير عند فتح شاشة حتى يبدو الانتقال فورياً.
        /// </summary>
        public static void RunAfterFirstPaint(Control owner, string operationName, Action action, int slowThresholdMs = 700)
        {
            // A null owner or action makes the call a silent no-op.
            if (owner == null || action == null)
                return;

            // Disposal is checked again at run time because the owner can close between posting
            // and running. The action runs inside a timed scope between two log points, and its
            // exceptions are not caught here.
            MethodInvoker invoker = () =>
            {
                if (owner.IsDisposed)
                    return;

                DaqiqPerformanceScope.LogPoint(operationName + " - البداية بعد الرسم الأول", "بدأت عملية الفتح الخفيفة بعد عرض النافذة الأولى.");
                using (DaqiqPerformanceScope.BeginAlways(operationName))
                {
                    action();
                }
                DaqiqPerformanceScope.LogPoint(operationName + " - النهاية بعد الرسم الأول", "انتهت عملية الفتح الخفيفة بعد عرض النافذة الأولى.");
            };

            bool hookedHandleCreated = false;
            try
            {
                if (owner.IsHandleCreated)
                {
                    // With a handle already present, the work is posted to the owner's message
                    // queue rather than run inline, so the current call stack, such as a Load
                    // handler, finishes first.
                    owner.BeginInvoke(invoker);
                    return;
                }

                // Used when no handle exists yet. The handler detaches itself before anything else
                // so it fires only once, and if a handle is never created the action never runs.
                EventHandler handler = null;
                handler = (sender, args) =>
                {
                    owner.HandleCreated -= handler;
                    if (owner.IsDisposed || owner.Disposing || !owner.IsHandleCreated)
                        return;
                    try
                    {
                        owner.BeginInvoke(invoker);
                    }
                    catch (ObjectDisposedException)
                    {
                        // الشاشة أغلقت قبل تشغيل العملية الخفيفة.
                    }
                };
                owner.HandleCreated += handler;
                hookedHandleCreated = true;
            }
            catch (ObjectDisposedException)
            {
                // الشاشة أغلقت قبل حجز handle؛ لا نستدعي العملية على شاشة ميتة.
                return;
            }
            catch (InvalidOperationException)
            {
            }

            // Reached only when hooking HandleCreated threw InvalidOperationException; the action
            // then runs at once on the calling thread instead of being deferred.
            if (!hookedHandleCreated && !owner.IsDisposed)
                invoker();
        }

        /// <summary>
        /// يؤجل عملية متراكبة بعد أول رسم للنموذج، بدون خيط ثانوي وبدون Application.DoEvents.
        /// يُفضل لتجهيز الشاشة الخلفية أو فحص صلاحية أو تحميل بيانات خفيفة بعد ظهور النافذة.
        /// </summary>
        public static void RunDelayed(Control owner, string operationName, Action action, int delayMs = 350, int slowThresholdMs = 700)
        {
            if (owner == null || action == null)
                return;

            // Runs on the owner's thread. It creates a one-shot WinForms timer whose Tick runs the
            // action. Interval zero is rejected by the timer, so the clamp turns delayMs 0 or -5
            // into 1, while 350 stays 350.
            Action run = () =>
            {
                if (owner.IsDisposed)
                    return;

                Timer timer = new Timer();
                timer.Interval = Math.Max(1, delayMs);

                EventHandler onDisposed = null;
                // If the owner is disposed before the timer ticks, this stops and disposes the
                // timer so Tick never fires. It detaches itself so it cannot run a second time.
                onDisposed = (s, e) =>
                {
                    try
                    {
                        owner.Disposed -= onDisposed;
                        timer.Stop();
                        timer.Dispose();
                    }
                    catch { }
                };
                owner.Disposed += onDisposed;

                timer.Tick += (sender, args) =>
                {
                    try
                    {
                        // The first tick detaches the disposal hook and then stops and disposes
                        // the timer, which makes the timer fire at most once.
                        owner.Disposed -= onDisposed;
                    }
                    catch { }
                    timer.Stop();
                    timer.Dispose();
                    // The owner may have closed or be closing by the time the timer fires; in that
                    // case the action is dropped.
                    if (owner.IsDisposed || owner.Disposing)
                        return;

                    try
                    {
                        DaqiqPerformanceScope.LogPoint(operationName + " - بدء العملية المؤجلة", "بدأت عملية مؤجلة بدون خيط ثانوي، وانتظرنا أولاً انتهاء أول رسم.");
                        using (DaqiqPerformanceScope.BeginAlways(operationName))
                        {
                            action();
                        }
                        DaqiqPerformanceScope.LogPoint(operationName + " - انتهاء العملية المؤجلة", "انتهت العملية المؤجلة.");
                    }
                    catch (OperationCanceledException)
                    {
                        // إلغاء مقصود عند الإغلاق.
                    }
                    catch (ObjectDisposedException) { }
                    catch (Exception ex)
                    {
                        // Any other failure is logged in the Ui category under a "RunDelayed/"
                        // source that carries the operation name, then shown to the user with the
                        // same message.
                        string message = "تعذر تنفيذ العملية المؤجلة لهذه الشاشة: " + operationName;
                        DaqiqErrorHandling.TryLogException(ex, DaqiqErrorCategory.Ui, "RunDelayed/" + operationName, null, "BGTASKS_SKIP", message, null, null, null, DaqiqErrorSeverity.Error);
                        ClsMain.Instance.ShowErrorAlert(message);
                    }
                };
                timer.Start();
            };

            bool handleCreatedHooked = false;
            try
            {
                if (owner.IsHandleCreated)
                {
                    // Posting run means the timer is created from the message loop. The total wait
                    // is at least one queue turn plus delayMs.
                    owner.BeginInvoke((MethodInvoker)run.Invoke);
                    return;
                }

                EventHandler handler = null;
                handler = (sender, args) =>
                {
                    owner.HandleCreated -= handler;
                    if (owner.IsDisposed || owner.Disposing || !owner.IsHandleCreated)
                        return;
                    try
                    {
                        // Same one-shot HandleCreated pattern as in RunAfterFirstPaint: the
                        // handler removes itself, then posts run only if the handle survived.
                        owner.BeginInvoke((MethodInvoker)run.Invoke);
                    }
                    catch (ObjectDisposedException) { }
                };
                owner.HandleCreated += handler;
                handleCreatedHooked = true;
            }
            catch (ObjectDisposedException)
            {
                // الشاشة أغلقت قبل حجز handle؛ لا نجدول عملية مؤجلة على ظهور غير ضروري.
                return;
            }
            catch (InvalidOperationException)
            {
            }

            // Reached only when hooking HandleCreated threw InvalidOperationException; the timer
            // is then created immediately on the calling thread.
            if (!handleCreatedHooked && !owner.IsDisposed)
                run();
        }

        /// <summary>
        /// The three option groups are checked first so that a view torn down during close returns
        /// early instead of throwing part-way through.
        /// </summary>
        public static void ApplyFastGridDefaults(GridView view)
        {
            if (view == null)
                return;

            // حماية إضافية ضد ObjectDisposedException قد تصدر من OptionsView/OptionsSelection/OptionsBehavior أثناء الإغلاق
            if (view.OptionsView == null || view.OptionsSelection == null || view.OptionsBehavior == null)
                return;

            try
            {
                // هذه خيارات عرض فقط، لا تغير أي بيانات.
                view.OptionsView.ShowGroupPanel = false;
                // Turns off per-row height measuring and automatic column stretching, so the
                // widths chosen in ApplyNaturalColumnWidths are the ones shown.
                view.OptionsView.RowAutoHeight = false;
                view.OptionsView.ColumnAutoWidth = false;
                view.OptionsView.ShowIndicator = false;
                view.OptionsSelection.EnableAppearanceFocusedCell = false;
                // Hides the row indicator and the focused-cell highlight, and switches to smooth
                // pixel scrolling. These are display options only.
                view.OptionsBehavior.AllowPixelScrolling = DefaultBoolean.True;
                // جميع الشاشات: توحيد عروض الأعمدة وخط الجداول والترويسات هنا.
                ApplyNaturalColumnWidths(view);
                // The font is applied after widths; ApplyUnifiedGridFont leaves alone any
                // appearance that already has its own font.
                ApplyUnifiedGridFont(view);
            }
            catch (ObjectDisposedException)
            {
                // GridView ملغي التوليد أثناء الإغلاق/التنقل بين الصفحات؛ نتجاوزها بدون أثر.
            }
            catch (InvalidOperationException)
            {
                // بعض عناصر العرض قد توجد خارج المعالج؛ نتجاوزها بدون تعديل منطق.
            }
        }

        /// <summary>
        /// خط موحّد عبر <see cref="AppClasses.SystemTools.MelroliaFontProvider.ResolvedFamily"/> لكل رؤوس وخلايا GridView.
        /// </summary>
        public static void ApplyUnifiedGridFont(GridView view)
        {
            // A blank resolved family name leaves the view unchanged.
            if (view == null || view.Appearance == null)
                return;

            try
            {
                string font = AppClasses.SystemTools.MelroliaFontProvider.ResolvedFamily;
                if (string.IsNullOrWhiteSpace(font))
                    return;

                // Two fonts are created per call and shared by all the appearances below: 9 pt
                // regular for rows, footer and group panel, and 9 pt bold for the header panel and
                // group rows.
                Font cellFont = new Font(font, 9f);
                Font headFont = new Font(font, 9f, FontStyle.Bold);

                ApplyAppearanceFontIfAllowed(view.Appearance.Row, cellFont);
                ApplyAppearanceFontIfAllowed(view.Appearance.OddRow, cellFont);
                ApplyAppearanceFontIfAllowed(view.Appearance.EvenRow, cellFont);
                ApplyAppearanceFontIfAllowed(view.Appearance.FocusedRow, cellFont);
                ApplyAppearanceFontIfAllowed(view.Appearance.SelectedRow, cellFont);
                ApplyAppearanceFontIfAllowed(view.Appearance.FooterPanel, cellFont);
                ApplyAppearanceFontIfAllowed(view.Appearance.GroupPanel, cellFont);

                ApplyAppearanceFontIfAllowed(view.Appearance.HeaderPanel, headFont);
                ApplyAppearanceFontIfAllowed(view.Appearance.GroupRow, headFont);
            }
            catch (ArgumentException)
            {
                // خط غير مدعوم—تجاهل خفيف
            }
            catch (ObjectDisposedException)
            {
                // نموذج جارٍ الإغلاق
            }
        }

        /// <summary>
        /// Only fills appearances without an explicit font. Because it sets UseFont itself, a
        /// second run skips every appearance it already set, so a later change of the resolved
        /// family does not reach them.
        /// </summary>
        private static void ApplyAppearanceFontIfAllowed(AppearanceObject appearance, Font font)
        {
            if (appearance == null || font == null || appearance.Options == null)
                return;

            // لا نغيّر خطاً ضُبط صراحةً لهذا المظهر.
            if (appearance.Options.UseFont)
                return;

            appearance.Font = font;
            appearance.Options.UseFont = true;
        }

        /// <summary>Hidden scope label named by RptOpsSalesForecast.cs: returns its own name.</summary>

        /// <summary>A positive minWidth or maxWidth bounds every column's width after the natural widths are set.</summary>
        public static void SafeBestFitColumns(GridView view, string operationName = null, int maxRows = 200, int minWidth = 0, int maxWidth = 0)
        {
            // A null view is ignored. The performance scope label falls back to a fixed name when
            // operationName is blank; otherwise one word in the given name is replaced by a
            // separator before it is used as the label.
            if (view == null)
                return;
            using (DaqiqPerformanceScope.Begin(string.IsNullOrWhiteSpace(operationName) ? "BestFit جداول" : operationName.Replace("شاشة ", "؛ "), 200))
            {
                // ملاحظة: لا تستخدم GridView.BestFitColumns الذي يقيس عبر الصفوف العاملة معها.
                ApplyNaturalColumnWidths(view);
                // The clamp runs over every column, hidden ones included. Minimum is applied
                // before maximum, so with min 80 and max 150 a 45 becomes 80 and a 210 becomes
                // 150. If min 200 exceeds max 150, a width of 100 first becomes 200 and then 150.
                if (minWidth > 0 || maxWidth > 0)
                    foreach (DevExpress.XtraGrid.Columns.GridColumn column in view.Columns)
                    {
                        if (minWidth > 0 && column.Width < minWidth) column.Width = minWidth;
                        if (maxWidth > 0 && column.Width > maxWidth) column.Width = maxWidth;
                    }
            }
        }

        /// <summary>
        /// ضبط عروض الأعمدة حسب أهمية البيانات لتقليل المساحة الفارغة دون استدعاء BestFit المكلف.
        /// لا تغيّر أي قيم؛ تغيّر عرض الأعمدة فقط.
        /// </summary>
        public static void ApplyNaturalColumnWidths(GridView view)
        {
            // Only visible columns get a new width, taken from GetPreferredColumnWidth; hidden
            // columns keep theirs.
            if (view == null || view.OptionsView == null || view.Columns == null)
                return;

            try
            {
                view.OptionsView.ColumnAutoWidth = false;
                for (int i = 0; i < view.Columns.Count; i++)
                {
                    GridColumn col = view.Columns[i];
                    if (col == null || !col.Visible)
                        continue;

                    int width = GetPreferredColumnWidth(col);
                    if (width > 0)
                    {
                        col.Width = width;
                        // Lowers a minimum width that would block the chosen width, clamped to
                        // 35..90. Example: width 45 with MinWidth 60 gives max(35, min(45, 90)) =
                        // 45. Width 125 with MinWidth 150 gives 90.
                        if (col.MinWidth > width)
                            col.MinWidth = Math.Max(35, Math.Min(width, 90));
                        // Unfixing the width lets the user resize the column afterwards.
                        if (col.OptionsColumn != null)
                            col.OptionsColumn.FixedWidth = false;
                    }
                }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Builds a lowercased key of field name (or control name) plus caption. Rules are tried in
        /// order and the first match wins, so a column matching several rules gets the earliest
        /// one. Example: field "debit_amount" matches none of the first rules, then hits "amount"
        /// and returns 125; field "cur_rate" skips that rule and returns 95 from "rate".
        /// </summary>
        private static int GetPreferredColumnWidth(GridColumn col)
        {
            string field = (col.FieldName ?? col.Name ?? string.Empty).ToLowerInvariant();
            string caption = (col.Caption ?? string.Empty).ToLowerInvariant();
            string key = field + "|" + caption;

            if (key.Contains("mpat_id") || caption == "#" || caption.Contains("رقم"))
                return 45;
            if (key.Contains("mpat_ref") || caption.Contains("المرجع"))
                return 105;
            if (key.Contains("mpat_date") || caption.Contains("التاريخ"))
                return 95;

            // الحساب أهم، والمبلغ يبقى مقروءاً.
            if (key.Contains("account_no") || caption.Contains("رقم الحساب") || caption.Contains("رقم حساب"))
                return 115;
            if (key.Contains("account_name") || caption.Contains("اسم الحساب"))
                return 130;
            if (key.Contains("match_amount") || key.Contains("amount") || key.Contains("debit") || key.Contains("credit") || key.Contains("balance") || key.Contains("diff") || caption.Contains("مطابقة") || caption.Contains("المستخدم") || caption.Contains("منظم") || caption.Contains("مدين") || caption.Contains("دائن") || caption.Contains("الرصيد") || caption.Contains("فرق") || caption.Contains("صافي") || caption.Contains("عملة") || caption.Contains("مقابل"))
                return 125;
            if (key.Contains("rate") || key.Contains("currency") || caption.Contains("سعر") || caption.Contains("رمز"))
                return 95;
            if (key.Contains("description") || key.Contains("notes") || caption.Contains("البيان") || caption.Contains("ملاحظ"))
                return 210;
            if (key.Contains("customer") || key.Contains("posted_customer") || caption.Contains("صاحبة") || caption.Contains("العميل"))
                return 210;
            if (key.Contains("bank_text") || key.Contains("bank_statement_text") || caption.Contains("مطابق") || caption.Contains("النص"))
                return 180;
            if (key.Contains("record_location") || caption.Contains("موقع") || caption.Contains("حافظة"))
                return 120;
            if (key.Contains("journal_no") || caption.Contains("القيد"))
                return 85;
            if (key.Contains("record_no") || caption.Contains("رقم"))
                return 100;
            if (key.Contains("mpat_kind") || caption.Contains("النوع"))
                return 145;

            // Used when no rule matches: 25 plus 7 per caption character, clamped to 70..160.
            // "Total" gives 25 + 35 = 60, raised to 70; a 20-character caption gives 165, lowered
            // to 160; an empty caption gives 100.
            int fromCaption = string.IsNullOrWhiteSpace(col.Caption) ? 100 : 25 + col.Caption.Length * 7;
            return Math.Max(70, Math.Min(160, fromCaption));
        }

        /// <summary>
        /// استبدال مضمون بدون إعادة إنشاء GridView/RepositoryItems، مع تعليق مؤقت للرسم/الحساب داخل العرض.
        /// </summary>
        public static void SetGridDataSourceFast(GridControl grid, GridView view, object dataSource, string operationName = null)
        {
            // A null grid is ignored. The view is optional: with a null view only the grid-level
            // update pair runs around the assignment.
            if (grid == null)
                return;

            // Disposal is read once up front, so the begin and end calls below are always paired.
            // A disposed grid gets neither call, but the assignment is still attempted.
            bool hasGrid = !grid.IsDisposed;
            bool hasView = hasGrid && view != null;

            using (DaqiqPerformanceScope.Begin(string.IsNullOrWhiteSpace(operationName) ? "عرض بيانات الجدول" : operationName, 500))
            {
                if (hasGrid)
                    TryBeginGridUpdate(grid);

                if (hasView)
                    TryViewBeginDataUpdate(view);

                try
                {
                    // The finally ends the view update before the grid update, the reverse of
                    // their start order, even when the assignment throws.
                    grid.DataSource = dataSource;
                }
                finally
                {
                    if (hasView)
                        TryViewEndDataUpdate(view);

                    if (hasGrid)
                        TryEndGridUpdate(grid);
                }
            }
        }

        /// <summary>
        /// This wrapper and the ones below let a disposed or busy control skip its begin or end
        /// call quietly. Callers pair them so that each begin has its end.
        /// </summary>
        private static void TryBeginGridUpdate(GridControl grid)
        {
            try
            {
                grid.BeginUpdate();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private static void TryEndGridUpdate(GridControl grid)
        {
            try
            {
                grid.EndUpdate();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Starts the view's data-update block; it must be closed by TryViewEndDataUpdate, which
        /// callers do in a finally.
        /// </summary>
        private static void TryViewBeginDataUpdate(GridView view)
        {
            try
            {
                view.BeginDataUpdate();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private static void TryViewEndDataUpdate(GridView view)
        {
            try
            {
                view.EndDataUpdate();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// يطبق الجداول السريعة والخطوط والعمليات الخفيفة على كل غريد داخل النموذج:
        /// أعمدة RepositoryItemLookUpEdit / GridLookUpEdit الخاصة بالجدول أيضاً.
        /// لا يغيّر DataSource أو SQL أو قواعد الإدخال؛ هو تحسين عرض فقط.
        /// </summary>
        public static void ApplyFormPerformanceProfile(Form form)
        {
            // Without force, a form already profiled is skipped, so repeated calls cost one table
            // lookup.
            ApplyFormPerformanceProfile(form, false);
        }

        /// <summary>
        /// يطبق التحسين مرة واحدة لكل شاشة. عند الحاجة لإعادة التطبيق بعد إضافة الغريد بشكل دينامي،
        /// مرر force=true.
        /// </summary>
        public static void ApplyFormPerformanceProfile(Form form, bool force)
        {
            // A null or disposed form is ignored.
            if (form == null || form.IsDisposed)
                return;

            if (!force && IsFormAlreadyProfiled(form))
                return;

            // The form is marked before the work runs, so a pass that fails part-way is not
            // repeated unless force is passed.
            MarkFormProfiled(form);

            try
            {
                // منع إعادة الرسم/الحساب لكل كنترول أثناء بناء الشاشة
                form.SuspendLayout();
                // The cast selects the private Control overload, which walks the tree, rather than
                // calling this public overload again.
                ApplyFormPerformanceProfile((Control)form);
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                // ResumeLayout(false) lifts the layout suspension without forcing an immediate
                // layout pass; layout then happens on the next normal trigger. It is skipped when
                // the form was disposed during the walk.
                if (!form.IsDisposed)
                {
                    try
                    {
                        form.ResumeLayout(false);
                    }
                    catch (ObjectDisposedException)
                    {
                        // بعض الشاشات المعقدة قد تُغلق أثناء التحميل
                    }
                }
            }
        }

        private static bool IsFormAlreadyProfiled(Form form)
        {
            if (form == null)
                return false;

            return AppliedFormProfiles.TryGetValue(form, out _);
        }

        private static void MarkFormProfiled(Form form)
        {
            if (form == null)
                return;

            AppliedFormProfiles.GetValue(form, _ => new FormProfileMarker());
        }

        /// <summary>
        /// نفس تحسين الشاشة لكن بعد انتهاء أول رسم لها؛ هذا يقلل التجمد عند فتح الشاشات الكبيرة.
        /// </summary>
        public static void ApplyFormPerformanceProfileDelayed(Form form, string operationName = null, int delayMs = 250)
        {
            // Goes through the one-argument overload, so a form already profiled is left unchanged
            // when the timer fires. Without an operation name, the label is built from the form's
            // type name.
            if (form == null || form.IsDisposed)
                return;

            RunDelayed(form, string.IsNullOrWhiteSpace(operationName) ? form.GetType().Name + " - تحسين شاشة j" : operationName, () => ApplyFormPerformanceProfile(form), delayMs, 300);
        }

        /// <summary>
        /// Recursive walk used by the form profile. Each grid is wrapped in BeginUpdate/EndUpdate,
        /// and so is each of its GridView views; views of other kinds are skipped. Because every
        /// level has its own catch, a failure on one child does not stop its siblings, but a
        /// failure on the parent's own step skips that parent's children.
        /// </summary>
        private static void ApplyFormPerformanceProfile(Control parent)
        {
            if (parent == null || parent.IsDisposed)
                return;

            try
            {
                if (parent is GridControl gc)
                {
                    TryBeginGridUpdate(gc);
                    try
                    {
                        if (gc.Views != null)
                        {
                            for (int vi = 0; vi < gc.Views.Count; vi++)
                            {
                                if (!(gc.Views[vi] is GridView gv))
                                    continue;

                                TryBeginGridViewUpdate(gv);
                                try
                                {
                                    ApplyFastGridDefaults(gv);
                                }
                                finally
                                {
                                    TryEndGridViewUpdate(gv);
                                }
                            }
                        }

                        if (gc.RepositoryItems != null)
                        {
                            for (int i = 0; i < gc.RepositoryItems.Count; i++)
                            {
                                // Unlike the idle scan, this path shapes repository lookups but
                                // does not subscribe their QueryPopUp.
                                ApplyRepositoryLookupPolicy(gc.RepositoryItems[i]);
                            }
                        }
                    }
                    finally
                    {
                        TryEndGridUpdate(gc);
                    }
                }

                if (parent is GridLookUpEdit gle)
                {
                    // The grid lookup first gets its columns cleaned and its popup hook, then the
                    // account check in ApplyLookupPresentationPolicy.
                    ConfigureLookupPopupSize(gle);
                    ApplyLookupPresentationPolicy(gle);
                }

                if (parent is LookUpEdit lue)
                {
                    ApplyLookupPresentationPolicy(lue);
                }

                if (parent.Controls != null)
                {
                    // عكس استقصاء العناصر الحية فقط: حماية من تعديل/اهتزاز internal lists وعدم نسخ مجموعة أثناء الهدم.
                    for (int ci = parent.Controls.Count - 1; ci >= 0; ci--)
                    {
                        // The loop runs backwards and re-checks the count, so children removed
                        // during the walk are skipped instead of indexed past the end.
                        if (ci >= parent.Controls.Count)
                            continue;

                        ApplyFormPerformanceProfile(parent.Controls[ci]);
                    }
                }
            }
            catch (ObjectDisposedException)
            {
                // بعض الشاشات المعقدة قد تُغلق أثناء التحميل، نتجاوز فقط.
            }
            catch (InvalidOperationException)
            {
                // OptionsView قد تكون غير متاحة في شاشات قديمة جداً؛ لا نكسر الفتح.
            }
            catch (Exception)
            {
                // نتجاوز أي كنترول غير متوقع بدون رسالة حماية تقطع شاشة العميل.
            }
        }

        private static void TryBeginGridViewUpdate(GridView view)
        {
            try
            {
                view.BeginUpdate();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        private static void TryEndGridViewUpdate(GridView view)
        {
            try
            {
                view.EndUpdate();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Account-like grid lookups are handed to AccountLookupUiHelper with false. Other grid
        /// lookups get the fast grid defaults on their popup view plus column cleanup, and plain
        /// lookups get column cleanup only.
        /// </summary>
        private static void ApplyRepositoryLookupPolicy(RepositoryItem item)
        {
            if (item == null)
                return;

            try
            {
                if (item is RepositoryItemGridLookUpEdit rgl)
                {
                    if (IsCompactAccountLookupCandidate(rgl.DisplayMember, rgl.ValueMember, rgl.View))
                        AccountLookupUiHelper.ApplyCompactAccountRepository(rgl, false);
                    else
                    {
                        ApplyFastGridDefaults(rgl.View);
                        ConfigureRepositoryLookupColumns(rgl);
                    }
                    return;
                }

                if (item is RepositoryItemLookUpEdit rl)
                {
                    ConfigureRepositoryLookupColumns(rl);
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Changes only lookups that IsCompactAccountLookupCandidate accepts; any other grid lookup
        /// is left as it is.
        /// </summary>
        private static void ApplyLookupPresentationPolicy(GridLookUpEdit edit)
        {
            if (edit == null || edit.IsDisposed || edit.Properties == null)
                return;

            try
            {
                bool isAccountLookup = IsCompactAccountLookupCandidate(edit.Properties.DisplayMember, edit.Properties.ValueMember, edit.Properties.View);
                if (isAccountLookup)
                    AccountLookupUiHelper.ApplyCompactAccountLookup(edit, false);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Cleans the editor's columns now and subscribes QueryPopUp once, so the cleanup repeats
        /// when the popup opens.
        /// </summary>
        private static void ApplyLookupPresentationPolicy(LookUpEdit edit)
        {
            if (edit == null || edit.Properties == null)
                return;

            ConfigureRepositoryLookupColumns(edit.Properties);
            edit.QueryPopUp -= LookupEdit_QueryPopUp;
            edit.QueryPopUp += LookupEdit_QueryPopUp;
        }

        /// <summary>
        /// Same column cleanup and single QueryPopUp subscription as the LookUpEdit overload,
        /// applied to a grid lookup's properties.
        /// </summary>
        private static void ConfigureLookupPopupSize(GridLookUpEdit edit)
        {
            if (edit == null || edit.Properties == null)
                return;

            ConfigureRepositoryLookupColumns(edit.Properties);
            edit.QueryPopUp -= LookupEdit_QueryPopUp;
            edit.QueryPopUp += LookupEdit_QueryPopUp;
        }

        /// <summary>
        /// Runs the column cleanup again each time a popup opens, so columns that appeared after
        /// wiring, such as from a new data source, are handled before display. e.Cancel is never
        /// set and all exceptions are dropped, so this handler never stops the popup.
        /// </summary>
        private static void LookupEdit_QueryPopUp(object sender, CancelEventArgs e)
        {
            try
            {
                if (sender is GridLookUpEdit gle)
                {
                    ConfigureRepositoryLookupColumns(gle.Properties);
                    return;
                }
                if (sender is LookUpEdit lue)
                {
                    ConfigureRepositoryLookupColumns(lue.Properties);
                    return;
                }
                if (sender is RepositoryItemGridLookUpEdit repositoryGrid)
                {
                    ConfigureRepositoryLookupColumns(repositoryGrid);
                    return;
                }
                if (sender is RepositoryItemLookUpEdit repositoryLook)
                {
                    ConfigureRepositoryLookupColumns(repositoryLook);
                }
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception) { }
        }

        /// <summary>
        /// Does nothing without a DisplayMember. An empty column list gets a single 220-wide column
        /// for the display field, with a friendly caption when one is known.
        /// </summary>
        private static void ConfigureRepositoryLookupColumns(RepositoryItemLookUpEdit item)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.DisplayMember))
                return;

            try
            {
                item.BeginUpdate();
                if (item.Columns.Count == 0)
                {
                    item.Columns.Add(new LookUpColumnInfo(item.DisplayMember, EffectiveFieldCaption(item.DisplayMember), 220));
                }

                int visibleCount = 0;
                foreach (LookUpColumnInfo column in item.Columns)
                {
                    if (column == null)
                        continue;

                    // The display column is always forced visible and counted. Noise columns are
                    // hidden, and other columns keep their current visibility.
                    if (string.Equals(column.FieldName, item.DisplayMember, StringComparison.OrdinalIgnoreCase))
                    {
                        column.Visible = true;
                        visibleCount++;
                        continue;
                    }

                    if (IsRepositoryLookupNoiseColumn(column.FieldName, column.Caption, item.ValueMember))
                        column.Visible = false;

                    if (column.Visible)
                        visibleCount++;
                }

                // لا نخفي الاسم نفسه؛ إذا لم يبقَ أي عمود ظاهر نعيد عمود الاسم.
                if (visibleCount == 0)
                {
                    item.Columns.Clear();
                    item.Columns.Add(new LookUpColumnInfo(item.DisplayMember, EffectiveFieldCaption(item.DisplayMember), 220));
                    visibleCount = 1;
                }

                // The header is shown only when more than one column is visible; the footer is
                // always hidden.
                item.ShowHeader = visibleCount > 1;
                item.ShowFooter = false;
            }
            finally
            {
                item.EndUpdate();
            }
        }

        /// <summary>
        /// Grid version of the cleanup. It has no DisplayMember guard: a null DisplayMember matches
        /// no column, so only the noise rule decides visibility.
        /// </summary>
        private static void ConfigureRepositoryLookupColumns(RepositoryItemGridLookUpEdit item)
        {
            if (item == null)
                return;

            GridView view = item.View;
            if (view == null)
                return;

            try
            {
                view.BeginUpdate();
                if (view.Columns.Count == 0 && item.DataSource != null)
                {
                    // Columns are generated from the data source only when the view has none; with
                    // no data source the loop below has nothing to do.
                    item.PopulateViewColumns();
                }

                foreach (GridColumn column in view.Columns)
                {
                    if (column == null)
                        continue;

                    if (string.Equals(column.FieldName, item.DisplayMember, StringComparison.OrdinalIgnoreCase))
                        column.Visible = true;
                    else if (IsRepositoryLookupNoiseColumn(column.FieldName, column.Caption, item.ValueMember))
                        column.Visible = false;

                    // The caption is replaced only when a friendly name exists;
                    // EffectiveFieldCaption returns the field name unchanged otherwise.
                    string friendly = EffectiveFieldCaption(column.FieldName);
                    if (!string.Equals(friendly, column.FieldName, StringComparison.OrdinalIgnoreCase))
                        column.Caption = friendly;

                    // Header and cell text are aligned to the far side.
                    column.AppearanceHeader.TextOptions.HAlignment = HorzAlignment.Far;
                    column.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
                }

                view.OptionsView.ShowGroupPanel = false;
                view.OptionsView.ShowIndicator = false;
                // The auto-filter row counts every column, hidden ones included. For example, 7
                // columns with 3 hidden still show the filter row.
                view.OptionsView.ShowAutoFilterRow = view.Columns.Count > 6;
            }
            finally
            {
                view.EndUpdate();
            }
        }

        /// <summary>
        /// Decides whether a lookup column is an internal key or code to hide. Names are compared
        /// after NormalizeForLookupColumnName, and an empty field name is never treated as noise.
        /// </summary>
        private static bool IsRepositoryLookupNoiseColumn(string fieldName, string caption, string valueMember)
        {
            string f = NormalizeForLookupColumnName(fieldName);
            if (string.IsNullOrEmpty(f))
                return false;

            string c = NormalizeForLookupColumnName(caption);
            string vm = NormalizeForLookupColumnName(valueMember);

            // نخفي فقط أعمدة الربط الداخلية والأكواد والمعرفات.
            if (EndsWithFieldName(fieldName, "mpat_id") || EndsWithFieldName(fieldName, "ta__debt_credit_id"))
                return true;

            // A column that is the ValueMember is hidden here only when that ValueMember ends with
            // one of the two key names; otherwise it falls through to the fixed lists below.
            if (!string.IsNullOrWhiteSpace(vm) && f == vm)
            {
                // ValueMember مثل Code طبيعي في معظم lookups العامة.
                if (EndsWithFieldName(valueMember, "mpat_id") || EndsWithFieldName(valueMember, "ta__debt_credit_id"))
                    return true;
            }

            // Exact match on the normalized name. Because dots are stripped, "Cust_ID" becomes
            // "cust_id" and is hidden, while "Cust.ID" becomes "custid" and is not.
            bool isTechnical =
                f == "code" || f == "id" || f == "fno" || f == "crud" || f == "pid" ||
                f == "cur_id" || f == "cust_id" || f == "supp_id" || f == "user_id" ||
                f == "post_id" || f == "sd_id" || f == "ar_id" || f == "bnk_id" ||
                f == "sc_id" || f == "cch_id" || f == "cssd_id" || f == "diag_id" ||
                f == "mpat_id" || f == "rn";

            bool isTechnicalCaption =
                c == "code" || c == "id" || c == "المعرف" || c == "كود الصنف" || c == "رقم الصنف" || c == "fno" || c == "rn";

            return isTechnical || isTechnicalCaption || c == "bnkid";
        }

        /// <summary>
        /// The comparisons differ in case rules: an exact match or a dotted suffix ignores case,
        /// while a bare suffix must match exactly or in full upper case. "T.MPAT_ID" and "xmpat_id"
        /// match "mpat_id"; "xMpat_Id" does not.
        /// </summary>
        private static bool EndsWithFieldName(string value, string fieldName)
        {
            if (string.IsNullOrWhiteSpace(value) || string.IsNullOrWhiteSpace(fieldName))
                return false;

            string trimmed = value.Trim();
            if (string.Equals(trimmed, fieldName, StringComparison.OrdinalIgnoreCase))
                return true;

            if (trimmed.EndsWith("." + fieldName, StringComparison.OrdinalIgnoreCase))
                return true;

            return trimmed.EndsWith(fieldName, StringComparison.Ordinal) || trimmed.EndsWith(fieldName.ToUpperInvariant(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Maps a normalized field name to its display caption. An unknown name returns the
        /// original string untouched, which ConfigureRepositoryLookupColumns uses to tell that no
        /// friendly caption exists. "CUR_NAME" normalizes to "cur_name" and matches; "Cur.Name"
        /// becomes "curname" and does not.
        /// </summary>
        private static string EffectiveFieldCaption(string fieldName)
        {
            string f = NormalizeForLookupColumnName(fieldName);
            if (f != null)
            {
                switch (f)
                {
                    case "arabic": return "العربية";
                    case "english": return "English";
                    case "code": return "الكود";
                    case "id": return "المعرف";
                    case "cur_name": return "العملة";
                    case "cur_symbol": return "الرمز";
                    case "supp_name": return "المورد";
                    case "cust_name": return "العميل";
                    case "bnk_name": return "البنك/الصندوق";
                    case "fader": return "اسم الصنف";
                    case "faderparent": return "المجموعة";
                    case "fadertype": return "النوع";
                    case "fadertreetype": return "نوع الشجرة";
                    case "arabic_name": return "اسم الحساب(عربي)";
                    case "eng_name": return "اسم الحساب(انجليزي)";
                    case "enter_mtor": return "حساب تسوية";
                    case "faderlevel": return "المستوى";
                    case "torparent": return "المجموعة";
                    case "torparentname": return "اسم المجموعة";
                    case "isparent": return "مجموعة؟";
                    case "mtor_type": return "النوع";
                    case "mtor_level": return "المستوى";
                    case "mtor_name": return "اسم التصنيف";
                    case "mtor_parent": return "المجموعة";
                    case "u0member_name": return "حظر الدخول";
                    case "u0member_mob": return "الجوال";
                    case "u0mail": return "البريد";
                    case "sd_name": return "القسم";
                    case "ar_name": return "الركن";
                    case "mord_cust": return "العميل";
                    case "mord_user": return "المندوب";
                    case "cur_rate": return "سعر الصرف";
                    case "gn_tick_rate": return "سعر التذكرة";
                    case "atm_amount": return "المبلغ";
                    case "cur_def": return "افتراضية";
                    case "mpat_ref": return "المرجع";
                    case "username": return "اسم المستخدم";
                    case "pass": return "كلمة المرور";
                    case "crdate": return "تاريخ الإضافة";
                }
            }

            return fieldName;
        }

        /// <summary>
        /// Any one of three tests is enough. The tests are a ValueMember equal to "account_no"
        /// ignoring case, a DisplayMember containing either account field (so "main_account_name"
        /// counts), or a view holding both account columns.
        /// </summary>
        private static bool IsCompactAccountLookupCandidate(string displayMember, string valueMember, GridView view)
        {
            if (string.Equals(valueMember, "account_no", StringComparison.OrdinalIgnoreCase))
                return true;

            if (!string.IsNullOrWhiteSpace(displayMember))
            {
                if (displayMember.IndexOf("account_name", StringComparison.OrdinalIgnoreCase) >= 0 || displayMember.IndexOf("account_no", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            if (view != null && view.Columns != null && view.Columns["account_no"] != null && view.Columns["account_name"] != null)
                return true;

            return false;
        }

        /// <summary>
        /// Removes dots, pipes and spaces and lowercases the result; null or blank input yields an
        /// empty string, which callers treat as no name.
        /// </summary>
        private static string NormalizeForLookupColumnName(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;
            return value.Replace(".", string.Empty).Replace("|", string.Empty).Replace(" ", string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Empty marker; only its presence in AppliedFormProfiles matters.
        /// </summary>
        private sealed class FormProfileMarker
        {
        }

        /// <summary>
        /// Empty marker; only its presence in AppliedLookupPolicies matters.
        /// </summary>
        private sealed class LookupPolicyMarker
        {
        }

        /// <summary>
        /// Sends WM_SETREDRAW with 0 to stop painting, and with 1 on Dispose to resume. _active
        /// records whether stopping succeeded, so Dispose resumes only what this scope stopped.
        /// </summary>
        private sealed class RedrawSuspension : IDisposable
        {
            private const int WM_SETREDRAW = 11;
            private readonly Control _control;
            private readonly bool _active;

            [DllImport("user32.dll", EntryPoint = "SendMessage")]
            private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

            public RedrawSuspension(Control control)
            {
                _control = control;
                // Without a live handle no message is sent, and the scope stays inactive.
                if (control == null || control.IsDisposed || control.Disposing || !control.IsHandleCreated)
                    return;

                try
                {
                    SendMessage(control.Handle, WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero);
                    _active = true;
                }
                catch (ObjectDisposedException)
                {
                    _active = false;
                }
                catch (InvalidOperationException)
                {
                    _active = false;
                }
            }

            public void Dispose()
            {
                if (!_active || _control == null || _control.IsDisposed || _control.Disposing || !_control.IsHandleCreated)
                    return;

                try
                {
                    SendMessage(_control.Handle, WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
                    // After redraw is turned back on, the control and its children are invalidated
                    // and painted at once, so nothing suppressed during the scope stays stale.
                    _control.Invalidate(true);
                    _control.Update();
                }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Finds BeginUpdate and EndUpdate by reflection on the runtime type. GetMethod with no
        /// parameter types matches only public parameterless overloads; if either method is
        /// missing, the scope stays inactive.
        /// </summary>
        private sealed class ReflectiveUpdateScope : IDisposable
        {
            private readonly object _component;
            private readonly MethodInfo _endUpdate;
            private bool _active;

            public ReflectiveUpdateScope(object component, string operationName)
            {
                _component = component;
                if (component == null)
                    return;

                Type type = component.GetType();
                MethodInfo beginUpdate = type.GetMethod("BeginUpdate", Type.EmptyTypes);
                _endUpdate = type.GetMethod("EndUpdate", Type.EmptyTypes);
                if (beginUpdate == null || _endUpdate == null)
                    return;

                try
                {
                    // Exceptions thrown inside BeginUpdate arrive wrapped in
                    // TargetInvocationException; they leave the scope inactive, so EndUpdate is
                    // not called for a begin that failed.
                    beginUpdate.Invoke(component, null);
                    _active = true;
                }
                catch (TargetInvocationException)
                {
                    _active = false;
                }
                catch (InvalidOperationException)
                {
                    _active = false;
                }
            }

            public void Dispose()
            {
                if (!_active || _component == null || _endUpdate == null)
                    return;

                try
                {
                    // Runs only after a successful BeginUpdate; failures inside EndUpdate are
                    // dropped.
                    _endUpdate.Invoke(_component, null);
                }
                catch (TargetInvocationException) { }
                catch (InvalidOperationException) { }
            }
        }
    }
}
