/*
 * Builds the home tab form and the helpers that style its labels. The constructor calls
 * InitializeComponent first. Outside design mode it then creates a DatabaseAccess and passes it to
 * HomeTabDataService. Next it configures the form, loads images, applies the palette for the
 * current skin, registers the quick actions, shows the clock and clears the KPI values. Only at
 * runtime does it start a one-second clock timer. ApplyLabelStyle and ConfigureSummaryLabels give
 * labels a fixed font, colour, alignment and bounds, with auto-size turned off so those bounds
 * hold.
 */
using System;
using System.Collections.Generic;
using DevExpress.XtraEditors;
using RalveDor.Classes;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeTab : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Disposes designer components only when called through Dispose rather than a finalizer,
        /// then lets the base form release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Centres the text and picks a dark colour for bold labels and a muted grey for regular
        /// ones; for example, bold true with fontSize 12 gives a 12pt bold label in RGB 30,42,68.
        /// </summary>
        private void ApplyLabelStyle(DevExpress.XtraEditors.LabelControl lbl,
                                     int x, int y, int w, int h,
                                     float fontSize, bool bold)
        {
            lbl.Appearance.Font = new System.Drawing.Font(
                Localization2.UiStrings.DefaultFontFamily(), fontSize,
                bold ? System.Drawing.FontStyle.Bold : System.Drawing.FontStyle.Regular);
            lbl.Appearance.ForeColor = bold
                ? System.Drawing.Color.FromArgb(30, 42, 68)
                : System.Drawing.Color.FromArgb(100, 116, 139);
            lbl.Appearance.Options.UseFont = true;
            lbl.Appearance.Options.UseForeColor = true;
            lbl.Appearance.Options.UseTextOptions = true;
            lbl.Appearance.TextOptions.HAlignment =
                DevExpress.Utils.HorzAlignment.Center;
            // With auto-size off, the label keeps the given width and height instead of resizing
            // to fit its text.
            lbl.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lbl.Location = new System.Drawing.Point(x, y);
            lbl.Size = new System.Drawing.Size(w, h);
        }

        /// <summary>
        /// Lays out a word label and its number on one row at height y. The word is right-aligned
        /// at x 300 with width 175, and the number, in green, is left-aligned at x 42 with width
        /// 245.
        /// </summary>
        private void ConfigureSummaryLabels(DevExpress.XtraEditors.LabelControl word,
                                            DevExpress.XtraEditors.LabelControl number,
                                            string wordText, string numberText,
                                            int y)
        {
            // العنوان
            word.Appearance.Font = new System.Drawing.Font(
                Localization2.UiStrings.DefaultFontFamily(), 9f, System.Drawing.FontStyle.Bold);
            word.Appearance.ForeColor = System.Drawing.Color.FromArgb(30, 42, 68);
            word.Appearance.Options.UseFont = true;
            word.Appearance.Options.UseForeColor = true;
            word.Appearance.Options.UseTextOptions = true;
            word.Appearance.TextOptions.HAlignment =
                DevExpress.Utils.HorzAlignment.Far;
            word.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            word.Location = new System.Drawing.Point(300, y);
            word.Size = new System.Drawing.Size(175, 26);
            word.Text = wordText;

            // الرقم
            number.Appearance.Font = new System.Drawing.Font(
                Localization2.UiStrings.DefaultFontFamily(), 9f, System.Drawing.FontStyle.Bold);
            number.Appearance.ForeColor = System.Drawing.Color.FromArgb(34, 197, 94);
            number.Appearance.Options.UseFont = true;
            number.Appearance.Options.UseForeColor = true;
            number.Appearance.Options.UseTextOptions = true;
            number.Appearance.TextOptions.HAlignment =
                DevExpress.Utils.HorzAlignment.Near;
            number.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            number.Location = new System.Drawing.Point(42, y);
            number.Size = new System.Drawing.Size(245, 26);
            number.Text = numberText;
        }

        public event Action<string> QuickActionRequested;

        private readonly System.Windows.Forms.Timer _clockTimer = new System.Windows.Forms.Timer();
        private bool _dashboardDirty = true;
        private DateTime _lastDashboardLoadAt = DateTime.MinValue;
        /// <summary>
        /// Keys compare ignoring case, so "Sales" and "sales" look up the same action.
        /// </summary>
        private IReadOnlyDictionary<string, QuickActionDef> _availableQuickActions =
            new Dictionary<string, QuickActionDef>(StringComparer.OrdinalIgnoreCase);

        public FrmHomeTab(IEnumerable<QuickActionDef> availableQuickActions = null, bool canViewDashboardData = false)
        {
            InitializeComponent();
            // When this is true, _db and _dataService stay unset and the clock timer is never
            // started.
            bool designMode = IsDesignOrAllowedProcess();
            if (!designMode)
            {
                _db          = new DatabaseAccess();
                _dataService = new HomeTabDataService(_db);
            }
            _canViewDashboardData = canViewDashboardData;

            ConfigureForm();
            InitializeImages();
            ApplyPalette(IsDarkSkinActive());
            SetAvailableQuickActions(availableQuickActions);

            UpdateClock();
            ClearKpiValues();

            // The timer calls OnClockTick every 1000 ms, and DisposeClockTimer runs when the form
            // is disposed.
            if (!designMode)
            {
                _clockTimer.Interval = 1000;
                _clockTimer.Tick += OnClockTick;
                _clockTimer.Start();
                this.Disposed += DisposeClockTimer;
            }
        }
    }
}
