/*
 * Shows sale invoices by preparation status: pending (0), prepared (1) or cancelled (2). The user
 * can filter the list, view the selected invoice's lines, change its status or print a preparation
 * sheet. The constructor only stores the user and edit right. InitializeSurface must then be
 * called to build the controls, probe the schema and run the first LoadData. LoadData queries
 * invoices, adds display columns, binds the grid, reapplies the search text and recounts the stat
 * cards. Selecting a row loads its lines. Every toolbar and filter event runs through SafeAction,
 * so errors are logged and shown rather than thrown.
 */
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppReborts.Foater;
using RalveDor.Classes;
using RalveDor.Models;

namespace RalveDor.AppForms.Invoice
{
/// <summary>
/// No controls exist until InitializeSurface runs, so the control fields below are null before that
/// call.
/// </summary>
public class PrepOrdersWpfSurface : UserControl
    {
        /// <summary>
        /// Stored as deliveryStatusUpdatedBy on status updates and passed as the acting user to the
        /// audit log.
        /// </summary>
        private readonly int _userId;
        /// <summary>
        /// Checked only in SetDeliveryStatus; printing, filtering and refreshing stay available
        /// without it.
        /// </summary>
        private readonly bool _canEdit;
        /// <summary>
        /// Replaced on every LoadData; the invoice grid is bound to its DefaultView, so the search
        /// row filter acts on what the grid shows.
        /// </summary>
        private DataTable _dtInvoices;
        /// <summary>
        /// Holds the lines of the last selected invoice; PrintPreview reuses it while the lines
        /// grid is bound, otherwise it queries again.
        /// </summary>
        private DataTable _dtLines;

        /// <summary>
        /// Created in BuildUi and given to the stat cards; RefreshStats later writes their counts.
        /// </summary>
        private TextBlock _statPendingToday, _statPreparedToday, _statPendingAll;
        private Border _warningBar;
        private TextBlock _warningText;
        private ComboBox _cboRange, _cboStatus;
        private TextBox _txtSearch;
        private DataGrid _gridLines, _grid;

        /// <summary>
        /// Builds no UI here; RightToLeft set on the control is inherited by every child added
        /// later.
        /// </summary>
        public PrepOrdersWpfSurface(int userId, bool canEdit)
        {
            _userId = userId;
            _canEdit = canEdit;
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        /// <summary>
        /// BuildUi must come first because both the schema warning branch and the catch block write
        /// to the warning bar it creates.
        /// </summary>
        public void InitializeSurface()
        {
            try
            {
                BuildUi();
                // Stops before LoadData, whose query reads the deliveryStatus columns and would
                // fail against a table without them.
                if (!SchemaReady())
                {
                    _warningText.Text = "يبدو أن الرقم التسلسلي لتحضير الطلبات غير مُضاف بعد في قاعدة البيانات. شغّل ملف الترحيل الموجود في مجلد DB/Scripts أولاً.";
                    _warningBar.Visibility = Visibility.Visible;
                    return;
                }
                LoadData();
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Ui, "PrepOrdersWpfSurface.InitializeSurface",
                    "WPF", null, "تهيئة شاشة تحضير الطلبات", null, null, null, MelroliaErrorSeverity.Error);
                // BuildUi may have thrown before the warning controls were created, so they are
                // checked for null before use.
                if (_warningText != null && _warningBar != null)
                {
                    _warningText.Text = "تعذر تحميل بيانات شاشة تحضير الطلبات.";
                    _warningBar.Visibility = Visibility.Visible;
                }
            }
        }

        #region UI
        /// <summary>
        /// Five rows: stats, warning, toolbar and lines take their natural height, and the invoice
        /// grid gets the remaining space through the star row.
        /// </summary>
        private void BuildUi()
        {
            var root = new Grid { Margin = new Thickness(12) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // stats
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // warning
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // toolbar
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto }); // lines card
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); // invoices

            // stats
            var stats = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
            // These blocks start empty and are placed inside the cards; RefreshStats fills their
            // text.
            _statPendingToday = new TextBlock();
            _statPreparedToday = new TextBlock();
            _statPendingAll = new TextBlock();
            stats.Children.Add(FormKit.StatCard("في انتظار التحضير اليوم", _statPendingToday, "طلبات اليوم لم يتم تحضيرها بعد.", FormKit.SoftInfoBrush()));
            stats.Children.Add(FormKit.StatCard("تم تحضيرها اليوم", _statPreparedToday, "تم تحضيرها اليوم.", FormKit.SoftInfoBrush()));
            stats.Children.Add(FormKit.StatCard("إجمالي المعلقات", _statPendingAll, "كل الطلبات بانتظار التحضير.", FormKit.SoftInfoBrush()));
            Grid.SetRow(stats, 0);
            root.Children.Add(stats);

            // warning bar (hidden by default)
            _warningText = new TextBlock { Foreground = FormKit.DangerBrush(), FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, FontFamily = FormKit.UiFont() };
            _warningBar = FormKit.InfoBar(_warningText);
            _warningBar.BorderBrush = FormKit.DangerBrush();
            _warningBar.Background = new SolidColorBrush(Color.FromRgb(254, 242, 242));
            // Stays collapsed unless InitializeSurface hits the schema check or an exception.
            _warningBar.Visibility = Visibility.Collapsed;
            _warningBar.Margin = new Thickness(0, 0, 0, 8);
            Grid.SetRow(_warningBar, 1);
            root.Children.Add(_warningBar);

            // toolbar
            var toolbar = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
            var btnPrepare = FormKit.ActionButton("✔ تم التحضير", FormKit.SuccessBrush(), Brushes.White, 130);
            btnPrepare.Click += OnMarkPrepared;
            toolbar.Children.Add(btnPrepare);

            var btnCancel = FormKit.ActionButton("✕ إلغاء الطلب", FormKit.PrimaryBrush(), Brushes.White, 125);
            btnCancel.Click += OnCancelOrder;
            toolbar.Children.Add(btnCancel);

            var btnPending = FormKit.ActionButton("↺ إعادة للمعلق", FormKit.DangerBrush(), Brushes.White, 130);
            btnPending.Click += OnSetPending;
            toolbar.Children.Add(btnPending);

            var btnPrint = FormKit.ActionButton("طباعة طلب التحضير (A4)", FormKit.PrimaryBrush(), Brushes.White, 175);
            btnPrint.Click += OnPrintPreview;
            toolbar.Children.Add(btnPrint);

            var btnRefresh = FormKit.ActionButton("تحديث", FormKit.PrimaryBrush(), Brushes.White, 95);
            btnRefresh.Click += OnRefresh;
            toolbar.Children.Add(btnRefresh);

            // The Value codes 0 to 3 are the cases LoadData switches on to build its date filter.
            _cboRange = new ComboBox { Width = 130, Height = 34, Margin = new Thickness(12, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center, DisplayMemberPath = Localization2.UiStrings.BindingPropertyName() };
            _cboRange.ItemsSource = new[] {
                new ComboItem { Text = "اليوم", Value = 0 },
                new ComboItem { Text = "آخر 7 أيام", Value = 1 },
                new ComboItem { Text = "آخر 3 أشهر", Value = 2 },
                new ComboItem { Text = "الكل", Value = 3 }
            };
            // Set before SelectionChanged is attached, so building the UI does not trigger a load;
            // index 1 matches LoadData's fallback of 1.
            _cboRange.SelectedIndex = 1;
            _cboRange.SelectionChanged += OnRangeChanged;
            toolbar.Children.Add(LabeledField("النطاق الزمني:", _cboRange));

            // Values 0, 1 and 2 are compared directly with deliveryStatus, and -1 means no status
            // filter.
            _cboStatus = new ComboBox { Width = 130, Height = 34, Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center, DisplayMemberPath = Localization2.UiStrings.BindingPropertyName() };
            _cboStatus.ItemsSource = new[] {
                new ComboItem { Text = "في انتظار التحضير", Value = 0 },
                new ComboItem { Text = "تم التحضير", Value = 1 },
                new ComboItem { Text = "تم الإلغاء", Value = 2 },
                new ComboItem { Text = "كل الحالات", Value = -1 }
            };
            // Also set before its handler is attached; index 0 matches LoadData's fallback of 0,
            // pending.
            _cboStatus.SelectedIndex = 0;
            _cboStatus.SelectionChanged += OnStatusChanged;
            toolbar.Children.Add(LabeledField("الحالة:", _cboStatus));

            _txtSearch = new TextBox { Width = 200, Height = 34, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(4, 2, 4, 2), VerticalAlignment = VerticalAlignment.Center };
            // Search only filters the rows already loaded through the DataView; it does not query
            // the database again.
            _txtSearch.TextChanged += OnSearchChanged;
            toolbar.Children.Add(LabeledField("بحث:", _txtSearch));

            Grid.SetRow(toolbar, 2);
            root.Children.Add(toolbar);

            // lines card
            var linesStack = new StackPanel();
            linesStack.Children.Add(FormKit.SectionTitle("بنود الفاتورة المحددة"));
            // The column keys must match the aliases selected in FetchLines for the cells to bind.
            _gridLines = FormKit.MakeGrid();
            _gridLines.Height = 140;
            FormKit.AddColumn(_gridLines, "barcode", "الباركود", 130, null, false, false, false);
            FormKit.AddRoleColumn(_gridLines, "productName", "الصنف", MelroliaColumnRole.PrimaryText, 200, null, false);
            FormKit.AddColumn(_gridLines, "quantity", "الكمية", 100, null, false, false, false);
            FormKit.AddColumn(_gridLines, "unitPrice", "السعر", 90, null, true, false, false);
            FormKit.AddColumn(_gridLines, "notes", "ملاحظات", 140, null, false, false, false);
            var linesCard = FormKit.Card(new Thickness(6), 12, _gridLines);
            linesCard.Margin = new Thickness(0, 0, 0, 10);
            linesStack.Children.Add(linesCard);
            Grid.SetRow(linesStack, 3);
            root.Children.Add(linesStack);

            // invoices card
            _grid = FormKit.MakeGrid();
            // Rebinding the grid in LoadData resets the selection, which raises this event again
            // and clears or reloads the lines.
            _grid.SelectionChanged += OnInvoiceSelected;
            // The keys match the aliases in LoadData's query, except deliveryStatusText and
            // prettyDate, which LoadData computes per row.
            FormKit.AddColumn(_grid, "invoiceCode", "رقم الفاتورة", 120, null, false, false, false);
            FormKit.AddColumn(_grid, "invoiceDate", "التاريخ", 130, "yyyy-MM-dd HH:mm", false, false, false);
            FormKit.AddRoleColumn(_grid, "customer", "العميل/المورد", MelroliaColumnRole.PrimaryText, 200, null, false);
            FormKit.AddColumn(_grid, "kind", "النوع", 70, null, true, false, false);
            FormKit.AddColumn(_grid, "grand", "الإجمالي", 100, "N2", true, false, false);
            FormKit.AddColumn(_grid, "notes", "ملاحظات", 130, null, false, false, false);
            FormKit.AddColumn(_grid, "deliveryStatusText", "الحالة:", 110, null, false, false, false);
            FormKit.AddColumn(_grid, "prettyDate", "آخر تحديث للحالة", 190, null, false, false, true);
            var gridCard = FormKit.Card(new Thickness(6), 12, _grid);
            Grid.SetRow(gridCard, 4);
            root.Children.Add(gridCard);

            Content = root;
        }

        /// <summary>
        /// Stacks a small muted caption above the given field, with a right gap separating it from
        /// the next field in the toolbar.
        /// </summary>
        private static FrameworkElement LabeledField(string label, FrameworkElement field)
        {
            return new StackPanel
            {
                Margin = new Thickness(0, 0, 8, 0),
                Children =
                {
                    new TextBlock { Text = label, Foreground = FormKit.MutedBrush(), FontSize = 11.5, Margin = new Thickness(0, 0, 0, 3), FontFamily = FormKit.UiFont() },
                    field
                }
            };
        }

        /// <summary>
        /// Every event handler goes through here. Any exception is logged under the given method
        /// name and shown in a message box whose text includes title, so no handler lets an
        /// exception escape.
        /// </summary>
        private void SafeAction(Action action, string method, string title)
        {
            try { action(); }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, method,
                    "WPF", null, "حدث خطأ في " + title + " - تحضير الطلبات", null, null, null, MelroliaErrorSeverity.Error);
                MessageBox.Show(MelroliaErrorHandling.ToUserFriendlyMessage(ex, "حدث خطأ في " + title + ".", MelroliaErrorCategory.Inventory),
                    "نظام برق", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        #region Data
        /// <summary>
        /// Returns false when no database is applied and also when the probe throws, so connection
        /// errors look the same as a missing column.
        /// </summary>
        private static bool SchemaReady()
        {
            if (!DatabaseAccess.IsDatabaseApplied) return false;
            try
            {
                using (var cls = new DatabaseAccess())
                    return MelroliaSchemaProbeCache.ColumnExists(cls, "tbluserinvoice", "deliveryStatus");
            }
            catch { return false; }
        }

        /// <summary>
        /// Example: range 2 with status 1 appends "AND userInvoiceDate &gt;= DATE_SUB(NOW(),
        /// INTERVAL 90 DAY)" and "AND COALESCE(deliveryStatus, 0) = 1" to the WHERE clause. A null
        /// selection falls back to range 1 and status 0.
        /// </summary>
        private void LoadData()
        {
            int range = (_cboRange.SelectedItem as ComboItem)?.Value ?? 1;
            int stat = (_cboStatus.SelectedItem as ComboItem)?.Value ?? 0;
            string dateFilter;
            switch (range)
            {
                case 0: dateFilter = "AND DATE(userInvoiceDate) = CURDATE()"; break;
                case 1: dateFilter = "AND userInvoiceDate >= DATE_SUB(NOW(), INTERVAL 7 DAY)"; break;
                case 2: dateFilter = "AND userInvoiceDate >= DATE_SUB(NOW(), INTERVAL 90 DAY)"; break;
                default: dateFilter = string.Empty; break;
            }
            // COALESCE counts a NULL status as 0, so invoices never touched on this screen appear
            // as pending.
            string statusFilter = stat >= 0 ? "AND COALESCE(deliveryStatus, 0) = " + stat : string.Empty;

            _dtInvoices = new DataTable();
            using (var cls = new DatabaseAccess())
            {
                // Returns only invoices with isCancelled = 0 and a sale kind, newest id first,
                // capped at 2000 rows. invoiceCode falls back to the id when there is no invoice
                // number, and customer falls back to the vendor name, then to empty.
                cls.GetData(@"
                    SELECT i.userInvoiceID,
                           COALESCE(i.invoiceNumber, i.userInvoiceID) AS invoiceCode,
                           COALESCE(i.deliveryStatus, 0) AS deliveryStatus,
                           COALESCE(c.customerName, v.vendorName, '') AS customer,
                           i.userInvoicekind AS kind,
                           i.userInvoiceGrand AS grand,
                           i.userInvoiceDate AS invoiceDate,
                           i.userInvoiceNotes AS notes,
                           COALESCE(u.userName, '') AS statusUser,
                           i.deliveryStatusUpdatedAt AS statusDate
                    FROM tbluserinvoice i
                    LEFT JOIN tblcustomers c ON c.customerID = i.customerID
                    LEFT JOIN tblvendor v ON v.vendorID = i.vendorID
                    LEFT JOIN tblusers u ON u.userID = i.deliveryStatusUpdatedBy
                    WHERE i.isCancelled = 0 AND i.userInvoicekind IN " + MelroliaInvoiceKinds.In("فاتورة مبيعات", MelroliaInvoiceKinds.SaleKinds) + @" " + dateFilter + " " + statusFilter + @"
                    ORDER BY i.userInvoiceID DESC
                    LIMIT 2000;", null, _dtInvoices);
            }
            // The grid columns bind to these two names, so they are added to the fresh table
            // before rows are filled.
            foreach (var col in new[] { "deliveryStatusText", "prettyDate" })
                if (!_dtInvoices.Columns.Contains(col)) _dtInvoices.Columns.Add(col, typeof(string));
            foreach (DataRow r in _dtInvoices.Rows)
            {
                int statusVal = Convert.ToInt32(r["deliveryStatus"]);
                // 2 shows as cancelled and 1 as prepared; any other value, including 0, shows as
                // pending.
                r["deliveryStatusText"] = statusVal == 2 ? "تم الإلغاء" : (statusVal == 1 ? "تم التحضير" : "في انتظار التحضير");
                string statusUser = Convert.ToString(r["statusUser"]);
                // Empty when the status was never changed. Otherwise it is the user name plus the
                // separator, or the empty-value text with no separator when the name is blank,
                // followed by the date as yyyy-MM-dd HH:mm.
                r["prettyDate"] = r["statusDate"] == DBNull.Value ? string.Empty :
                    (string.IsNullOrWhiteSpace(statusUser) ? Localization2.UiStrings.EmptyValueText() : statusUser + Localization2.UiStrings.PayTypeSeparator()) + Convert.ToDateTime(r["statusDate"]).ToString("yyyy-MM-dd HH:mm");
            }
            // The previous lines are cleared because the new binding drops the old selection.
            _grid.ItemsSource = _dtInvoices.DefaultView;
            _gridLines.ItemsSource = null;
            // Reapplied so text still in the search box keeps filtering the reloaded rows.
            ApplyRowFilter();
            RefreshStats();
        }

        /// <summary>
        /// Escapes the trimmed text for LIKE and matches it anywhere in invoiceCode or customer.
        /// Empty text gives an empty filter, which shows every loaded row.
        /// </summary>
        private void ApplyRowFilter()
        {
            if (_dtInvoices == null) return;
            string search = FormKit.EscapeLike((_txtSearch.Text ?? Localization2.UiStrings.EmptyValueText()).Trim());
            string filter = search.Length == 0 ? string.Empty
                : "[invoiceCode] LIKE '%" + search + "%' OR [customer] LIKE '%" + search + "%'";
            FormKit.SafeRowFilter(_dtInvoices, filter);
        }

        /// <summary>
        /// The counts ignore the range, status and search filters and cover every non-cancelled
        /// sale invoice. SUM returns NULL over zero rows, hence the DBNull checks. On failure all
        /// three cards show a marker instead of stale numbers.
        /// </summary>
        private void RefreshStats()
        {
            if (!DatabaseAccess.IsDatabaseApplied) return;
            try
            {
                using (var cls = new DatabaseAccess())
                {
                    var dt = cls.GetData(@"
                        SELECT
                            SUM(CASE WHEN DATE(userInvoiceDate) = CURDATE() AND COALESCE(deliveryStatus, 0) = 0 THEN 1 ELSE 0 END) AS pendingToday,
                            SUM(CASE WHEN DATE(userInvoiceDate) = CURDATE() AND COALESCE(deliveryStatus, 0) = 1 THEN 1 ELSE 0 END) AS preparedToday,
                            SUM(CASE WHEN COALESCE(deliveryStatus, 0) = 0 THEN 1 ELSE 0 END) AS pendingAll
                        FROM tbluserinvoice WHERE isCancelled = 0 AND userInvoicekind IN " + MelroliaInvoiceKinds.In(Localization2.UiStrings.EmptyValueText(), MelroliaInvoiceKinds.SaleKinds) + @";", null);
                    if (dt.Rows.Count > 0)
                    {
                        var r = dt.Rows[0];
                        int pending = r["pendingToday"] == DBNull.Value ? 0 : Convert.ToInt32(r["pendingToday"]);
                        _statPendingToday.Text = pending.ToString();
                        // Red while invoices from today are still pending, success colour when
                        // none are.
                        _statPendingToday.Foreground = pending > 0 ? FormKit.DangerBrush() : FormKit.SuccessBrush();
                        _statPreparedToday.Text = (r["preparedToday"] == DBNull.Value ? 0 : Convert.ToInt32(r["preparedToday"])).ToString();
                        _statPendingAll.Text = (r["pendingAll"] == DBNull.Value ? 0 : Convert.ToInt32(r["pendingAll"])).ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Business, "PrepOrdersWpfSurface.RefreshStats",
                    "WPF", null, "حساب بطاقات الإحصائيات", null, null, null, MelroliaErrorSeverity.Error);
                if (_statPendingToday != null) _statPendingToday.Text = Localization2.UiStrings.EmptyMarker();
                if (_statPreparedToday != null) _statPreparedToday.Text = Localization2.UiStrings.EmptyMarker();
                if (_statPendingAll != null) _statPendingAll.Text = Localization2.UiStrings.EmptyMarker();
            }
        }

        /// <summary>
        /// Returns 0 when nothing is selected or the id cannot be read; callers treat any value of
        /// 0 or less as no selection.
        /// </summary>
        private int SelectedInvoiceId
        {
            get
            {
                var drv = _grid.SelectedItem as DataRowView;
                if (drv == null) return 0;
                return FormKit.SafeInt(drv, "userInvoiceID", 0);
            }
        }

        /// <summary>
        /// Runs on each grid selection change and clears the lines grid when the selection is
        /// empty.
        /// </summary>
        private void LoadLines()
        {
            int selectedId = SelectedInvoiceId;
            if (selectedId <= 0) { _gridLines.ItemsSource = null; return; }
            _dtLines = FetchLines(selectedId);
            _gridLines.ItemsSource = _dtLines.DefaultView;
        }

        /// <summary>
        /// The id is passed as a typed parameter. The LEFT JOINs keep lines without a matching
        /// variant or product, which then show a null product name.
        /// </summary>
        private static DataTable FetchLines(int invoiceId)
        {
            var dt = new DataTable();
            using (var cls = new DatabaseAccess())
                cls.GetData(@"SELECT l.barcode, p.productName, l.quantity, l.unitPrice, l.notes
                              FROM tbluserinvoicelines l
                              LEFT JOIN tblproductvariants v ON v.variantID = l.variantID
                              LEFT JOIN tblproductlist p ON p.productID = v.productID
                              WHERE l.userInvoiceID = @id;",
                    new[] { new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = invoiceId } }, dt);
            return dt;
        }

        /// <summary>
        /// Steps run in order: permission check, selection check, Yes/No confirmation built from
        /// confirmMessage and the invoice code, update, audit, reload. Leaving early at any step
        /// changes nothing.
        /// </summary>
        private void SetDeliveryStatus(int statusValue, string confirmMessage)
        {
            if (!_canEdit)
            {
                MessageBox.Show("لا تملك صلاحية تعديل الفواتير.", "منع التعديل", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var drv = _grid.SelectedItem as DataRowView;
            int invoiceId = SelectedInvoiceId;
            if (invoiceId <= 0 || drv == null)
            {
                MessageBox.Show("اختر فاتورة أولاً.", "نظام برق", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            string invoiceCode = FormKit.SafeStr(drv, "invoiceCode", Localization2.UiStrings.EmptyValueText());
            if (MessageBox.Show(confirmMessage + " فاتورة " + invoiceCode + "؟",
                "نظام برق", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            // Stamps the user and the database time; LoadData reads both back to build prettyDate.
            // If this throws, SafeAction catches it and neither the audit entry nor the reload
            // happens.
            using (var cls = new DatabaseAccess())
                cls.RunSql("UPDATE tbluserinvoice SET deliveryStatus = @status, deliveryStatusUpdatedBy = @uid, deliveryStatusUpdatedAt = NOW() WHERE userInvoiceID = @id",
                    new[] {
                        new MySql.Data.MySqlClient.MySqlParameter("@status", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = statusValue },
                        new MySql.Data.MySqlClient.MySqlParameter("@uid", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = _userId },
                        new MySql.Data.MySqlClient.MySqlParameter("@id", MySql.Data.MySqlClient.MySqlDbType.Int32) { Value = invoiceId }
                    });

            // An audit failure is logged only; the status update already ran and is kept, and the
            // reload still runs.
            try
            {
                new AuditTrailService().Log("sales.delivery.update", "tbluserinvoice", invoiceId.ToString(),
                    confirmMessage + " - الفاتورة " + invoiceCode + " (الحالة: " + statusValue + ")", _userId);
            }
            catch (Exception auditEx)
            {
                MelroliaErrorHandling.TryLogException(auditEx, MelroliaErrorCategory.Business, "PrepOrdersWpfSurface.SetDeliveryStatus",
                    "WPF", null, "تسجيل الحدث الأمني لتغيير حالة التحضير للفاتورة " + invoiceId + ".", null, null, null, MelroliaErrorSeverity.Error);
            }

            // Reloading refreshes the grid, the row text and the stat counts, and clears the
            // selection and the lines grid.
            LoadData();
        }

        /// <summary>
        /// Needs only a selected invoice; it does not check _canEdit.
        /// </summary>
        private void PrintPreview()
        {
            var drv = _grid.SelectedItem as DataRowView;
            int invoiceId = SelectedInvoiceId;
            if (invoiceId <= 0 || drv == null)
            {
                MessageBox.Show("اختر فاتورة أولاً.", "نظام برق", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Reuses the loaded lines while the lines grid is bound, otherwise fetches them for
            // the selected id.
            var dtLines = (_dtLines != null && _gridLines.ItemsSource != null) ? _dtLines : FetchLines(invoiceId);

            var report = new PrepOrderReportA4();
            // The company name is empty when settings are missing, and the invoice date falls back
            // to the current time when it cannot be read.
            report.BindData(dtLines, global::App.AppSettings2.Default?.ComName ?? string.Empty,
                FormKit.SafeStr(drv, "invoiceCode", Localization2.UiStrings.EmptyValueText()), FormKit.SafeDate(drv, "invoiceDate") ?? DateTime.Now,
                FormKit.SafeStr(drv, "customer", Localization2.UiStrings.EmptyValueText()), FormKit.SafeStr(drv, "notes", Localization2.UiStrings.EmptyValueText()));
            MelroliaPrintCenterService.PrintOrPreview(report, "طلب تحضير لفاتورة");
        }

        /// <summary>
        /// Each handler passes its own method name and title to SafeAction, so logged errors can be
        /// traced to the button or filter that raised them.
        /// </summary>
        private void OnPrintPreview(object sender, RoutedEventArgs e) => SafeAction(PrintPreview, "PrepOrdersWpfSurface.Print", "إغلاق شاشة البيع");
        private void OnMarkPrepared(object sender, RoutedEventArgs e) => SafeAction(() => SetDeliveryStatus(1, "تم تعليم الفاتورة تم تحضيرها"), "PrepOrdersWpfSurface.MarkPrepared", "الإضافة");
        private void OnSetPending(object sender, RoutedEventArgs e) => SafeAction(() => SetDeliveryStatus(0, "↺ إعادة للمعلق"), "PrepOrdersWpfSurface.SetPending", "إرجاع الفاتورة للمعلقات");
        private void OnCancelOrder(object sender, RoutedEventArgs e) => SafeAction(() => SetDeliveryStatus(2, "تم إلغاء طلب التحضير للفاتورة"), "PrepOrdersWpfSurface.CancelOrder", "الإلغاء");
        private void OnRefresh(object sender, RoutedEventArgs e) => SafeAction(LoadData, "PrepOrdersWpfSurface.Refresh", "التحديث");
        /// <summary>
        /// Changing the range or status runs a new query, while the search box below only reapplies
        /// the row filter.
        /// </summary>
        private void OnRangeChanged(object sender, SelectionChangedEventArgs e) => SafeAction(LoadData, "PrepOrdersWpfSurface.RangeFilter", "تغيير النطاق الزمني");
        private void OnStatusChanged(object sender, SelectionChangedEventArgs e) => SafeAction(LoadData, "PrepOrdersWpfSurface.StatusFilter", "الفلترة");
        private void OnSearchChanged(object sender, TextChangedEventArgs e) => SafeAction(ApplyRowFilter, "PrepOrdersWpfSurface.Search", "البحث");
        private void OnInvoiceSelected(object sender, SelectionChangedEventArgs e) => SafeAction(LoadLines, "PrepOrdersWpfSurface.Lines", "تفاصيل الفاتورة");
        #endregion

        /// <summary>
        /// Combo entry whose Value the filters read; ToString returns Text.
        /// </summary>
        private sealed class ComboItem
        {
            public string Text { get; set; }
            public int Value { get; set; }
            public override string ToString() => Text;
        }
    }
}
