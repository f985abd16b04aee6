/*
 * Lists warranty registrations in a grid, filtered by one of five chip buttons, and offers
 * activate, print-certificate and PDF-export actions on the selected row. The selected chip's key
 * is held in _filter. Clicking a chip stores its key, restyles every chip and runs the search
 * again, and BuildBaseQuery turns that key into the base query text. Each action reads the
 * selected DataRowView, checks an id column and reports through SetStatus, passing true on its
 * failure paths. Exceptions inside an action are logged and turned into a status message.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalveDor.AppClasses.Warranty;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using ItemCatalog.Views;
using MySql.Data.MySqlClient;

namespace App.WarrantyViews
{
    /// <summary>
    /// سجل الضمانات.
    /// </summary>
    internal sealed class WarrantyView : global::ItemEditor.LookupPanelBase
    {
        /// <summary>
        /// عدد أزرار الفلاتر الخمسة الثابتة. عند إضافة الخامس يُستدعى UpdateChipStyles() لرسم الفلتر النشط.
        /// </summary>
        private const int ChipCount = 5;

        /// <summary>
        /// Starts on the same key as the first chip, so that chip shows as selected once all chips
        /// exist, and the first search uses its query.
        /// </summary>
        private string _filter = Localization2.UiStrings.elU();
        /// <summary>
        /// Maps each chip key to its button, using the same ordinal comparison as UpdateChipStyles;
        /// a repeated key would overwrite the earlier button.
        /// </summary>
        private readonly Dictionary<string, Button> _chips = new Dictionary<string, Button>(StringComparer.Ordinal);

        public WarrantyView(bool canEdit) : base(canEdit) { }

        protected override string HeaderTitle
        {
            get
            {
                return Localization2.UiStrings.aIj();
            }
        }

        protected override string HeaderSubtitle
        {
            get
            {
                return Messages.MessageTexts.ahY();
            }
        }

        protected override string SourceView
        {
            get
            {
                return Localization2.UiStrings.eFd();
            }
        }

        protected override string SearchClause
        {
            get
            {
                return Messages.MessageTexts.ahy();
            }
        }

        protected override string OrderByClause
        {
            get
            {
                return Messages.MessageTexts.ahZ();
            }
        }

        protected override string LoadErrorMessage
        {
            get
            {
                return Messages.MessageTexts.ahz();
            }
        }

        protected override string CountUnitName
        {
            get
            {
                return Localization2.UiStrings.jxF();
            }
        }

        /// <summary>
        /// Compares _filter against four keys in turn and returns the matching query text. Any
        /// other key, including the fifth chip's key unless it equals one of the four, yields an
        /// empty string. The parameters list is not touched.
        /// </summary>
        protected override string BuildBaseQuery(List<MySqlParameter> parameters)
        {
            string filterKey = this._filter;

            if (filterKey == Localization2.UiStrings.elU())
            {
                return Messages.MessageTexts.aIB();
            }
            else if (filterKey == Localization2.UiStrings.elu())
            {
                return Messages.MessageTexts.aIb();
            }
            else if (filterKey == Messages.MessageTexts.aIA())
            {
                return Messages.MessageTexts.aIC();
            }
            else if (filterKey == Messages.MessageTexts.aIa())
            {
                return Messages.MessageTexts.aIc();
            }

            return string.Empty;
        }

        protected override void ConfigureGrid(DataGrid grid)
        {
            // Columns appear in call order; the columns that pass a format text or a true flag
            // differ from the plain text columns only in those arguments.
            FormKit.AddColumn(grid, Messages.MessageTexts.aID(), Localization2.UiStrings.lHR(), 130d, null, false, false, false);
            FormKit.AddRoleColumn(grid, Localization2.UiStrings.Xl(), Localization2.UiStrings.aDq(), MelroliaColumnRole.PrimaryText, 190d, null, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.ahS(), Localization2.UiStrings.awp(), 150d, null, false, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.aId(), Localization2.UiStrings.Xj(), 70d, Localization2.UiStrings.hm(), true, false, false);
            FormKit.AddRoleColumn(grid, Messages.MessageTexts.ahu(), Localization2.UiStrings.yS(), MelroliaColumnRole.PrimaryText, 170d, null, false);
            FormKit.AddColumn(grid, Localization2.UiStrings.ioQ(), Localization2.UiStrings.aXp(), 110d, null, false, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.aIE(), Messages.MessageTexts.aIe(), 105d, Localization2.UiStrings.gv(), false, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.aIF(), Messages.MessageTexts.aIf(), 60d, null, true, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.aIG(), Localization2.UiStrings.ctD(), 105d, Localization2.UiStrings.gv(), false, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.aIg(), Localization2.UiStrings.ctd(), 105d, Localization2.UiStrings.gv(), false, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.aIH(), Messages.MessageTexts.aIh(), 100d, null, true, false, false);
            FormKit.AddColumn(grid, Messages.MessageTexts.ahv(), Localization2.UiStrings.bUC(), 115d, null, false, false, false);
        }

        /// <summary>
        /// The yield order sets the toolbar order: five chips, then activate, print and export.
        /// Chips are built lazily, so the first styling pass happens only when enumeration reaches
        /// the fifth chip.
        /// </summary>
        protected override IEnumerable<Button> CreateExtraButtons()
        {
            yield return this.CreateChip(Localization2.UiStrings.elU(), Messages.MessageTexts.BjX(), 85d);
            yield return this.CreateChip(Localization2.UiStrings.elu(), Localization2.UiStrings.ctN(), 125d);
            yield return this.CreateChip(Messages.MessageTexts.aIA(), Messages.MessageTexts.Bjx(), 110d);
            yield return this.CreateChip(Messages.MessageTexts.aIa(), Localization2.UiStrings.cvR(), 85d);
            yield return this.CreateChip(Localization2.UiStrings.bov(), Localization2.UiStrings.cIl(), 65d);

            Button activateButton = FormKit.OutlineActionButton(Localization2.UiStrings.eNp(), 90d, false);
            activateButton.IsEnabled = base.CanEdit;
            // The tooltip text is picked by the same CanEdit value that sets the enabled state, so
            // read-only users get a different hint.
            FormKit.Tooltip(activateButton, base.CanEdit ? Messages.MessageTexts.Bjy() : Messages.MessageTexts.BjY());
            activateButton.Click += new System.Windows.RoutedEventHandler(this.OnActivateClick);
            yield return activateButton;

            // The print and export buttons have no CanEdit check and stay enabled for every user.
            Button printButton = FormKit.OutlineActionButton(Messages.MessageTexts.BjZ(), 120d, false);
            printButton.Click += new System.Windows.RoutedEventHandler(this.OnPrintClick);
            yield return printButton;

            Button exportButton = FormKit.OutlineActionButton(Messages.MessageTexts.Bjz(), 105d, false);
            FormKit.Tooltip(exportButton, Messages.MessageTexts.BKA());
            exportButton.Click += new System.Windows.RoutedEventHandler(this.OnExportClick);
            yield return exportButton;
        }

        private Button CreateChip(string chipKey, string caption, double width)
        {
            Button result = FormKit.OutlineActionButton(caption, width, false);
            // The handler captures chipKey, so each chip always sets its own key.
            result.Click += new System.Windows.RoutedEventHandler(delegate (object sender, System.Windows.RoutedEventArgs e)
            {
                // _filter must change before restyling and before searching, because both
                // UpdateChipStyles and BuildBaseQuery read it.
                this._filter = chipKey;
                this.UpdateChipStyles();
                base.RunSearch();
            });
            this._chips[chipKey] = result;

            // If two keys collided, the count would stay at four and no initial styling would
            // happen until a chip is clicked.
            if (this._chips.Count == ChipCount)
            {
                this.UpdateChipStyles();
            }

            return result;
        }

        /// <summary>
        /// The chip whose key equals _filter gets the primary background with bold white text, and
        /// the rest get a white background with normal text; if no key matches, every chip looks
        /// unselected.
        /// </summary>
        private void UpdateChipStyles()
        {
            foreach (KeyValuePair<string, Button> kv in this._chips)
            {
                bool isSelected = string.Equals(kv.Key, this._filter, StringComparison.Ordinal);

                kv.Value.Background = isSelected
                    ? FormKit.PrimaryBrush()
                    : Brushes.White;
                kv.Value.Foreground = isSelected
                    ? Brushes.White
                    : FormKit.TextBrush();
                kv.Value.FontWeight = isSelected ? FontWeights.Bold : FontWeights.Normal;
            }
        }

        private void ActivateWarranty()
        {
            try
            {
                // Null means no row is selected, and each action checks this before reading any
                // column.
                DataRowView row = this.GetSelectedRow();

                if (row == null)
                {
                    this.SetStatus(Messages.MessageTexts.aII(), true);
                    return;
                }

                // The fallback of 0 is rejected by the next check, along with any negative id.
                long registrationId = FormKit.SafeLong(row, Localization2.UiStrings.cGB(), 0L);

                if (registrationId <= 0L)
                {
                    this.SetStatus(Messages.MessageTexts.aIi(), true);
                    return;
                }

                // The serial is used only in the prompt text; the marker is used when the column
                // gives no value.
                string serial = FormKit.SafeStr(row, Localization2.UiStrings.cte(), Localization2.UiStrings.EmptyMarker());
                DateTime? startDate = FormKit.SafeDate(row, Localization2.UiStrings.gX());
                string dateFormatHint = Messages.MessageTexts.aIJ() + MelroliaFormats.FormatDate(DateTime.Today);
                string title = Localization2.UiStrings.jxf();
                string prompt = Messages.MessageTexts.aIj() + serial + Messages.MessageTexts.aIK() + dateFormatHint + Localization2.UiStrings.eP();
                // The proposed date is the row's existing start date if it has one, otherwise
                // today; for example, a row without a start date proposes today's date in
                // FormatDate form.
                DateTime defaultDate = startDate.HasValue ? startDate.GetValueOrDefault() : DateTime.Today;
                string answer = MelroliaDialogs.Ask(this, title, prompt, MelroliaFormats.FormatDate(defaultDate), Localization2.UiStrings.eNp());

                // A null answer means the prompt was dismissed, so the method returns without any
                // status message.
                if (answer == null)
                {
                    return;
                }

                // Text that TryParseDate rejects is reported together with the hint, which shows
                // today's date as a format example.
                if (!MelroliaFormats.TryParseDate(answer, out DateTime dateTime))
                {
                    this.SetStatus(Messages.MessageTexts.aIk() + dateFormatHint + Localization2.UiStrings.El(), true);
                    return;
                }

                // The service's message is shown whether or not activation succeeded, marked as an
                // error only on failure; the grid is searched again only on success.
                bool activated = WarrantyRegistrationService.Activate(registrationId, dateTime, AppSettings2.Default.CurrentUserID, out string message);
                this.SetStatus(message, !activated);

                if (activated)
                {
                    base.RunSearch();
                }
            }
            catch (Exception ex)
            {
                this.LogError(ex, Messages.MessageTexts.aIL());
                this.SetStatus(Localization2.UiStrings.JND(), true);
            }
        }

        private void PrintCertificate()
        {
            try
            {
                DataRowView row = this.GetSelectedRow();

                if (row == null)
                {
                    this.SetStatus(Messages.MessageTexts.aII(), true);
                    return;
                }

                // Certificates are looked up by the row's invoice id rather than the registration
                // id, so a row without a positive invoice id cannot be printed.
                int invoiceId = FormKit.SafeInt(row, Localization2.UiStrings.mG(), 0);

                if (invoiceId <= 0)
                {
                    this.SetStatus(Messages.MessageTexts.aIl(), true);
                    return;
                }

                // The dialog offers official and analytical templates with official preselected;
                // cancelling ends the method with no status message.
                MelroliaPrintChoiceResult printChoice = MelroliaPrintChoiceDialog.Ask(ExportDialogs.GetOwnerWindow(this), MelroliaPrintTemplate.Official, Messages.MessageTexts.NS(), Localization2.UiStrings.KGo(), new MelroliaPrintChoiceText
                {
                    WindowTitle = Messages.MessageTexts.Nv(),
                    Heading = Messages.MessageTexts.NW(),
                    OfficialTitle = Messages.MessageTexts.Nw(),
                    OfficialHint = Messages.MessageTexts.NX(),
                    AnalyticalTitle = Messages.MessageTexts.Nx(),
                    AnalyticalHint = Messages.MessageTexts.NY(),
                    SkipText = Messages.MessageTexts.Ny()
                });

                if (printChoice.IsCancelled)
                {
                    return;
                }

                WarrantyCertificateData certificate = InvoiceReports.GetWarrantyCertificate(invoiceId);

                if (certificate == null)
                {
                    this.SetStatus(Messages.MessageTexts.aIM(), true);
                    return;
                }

                // The flag is false only for the Analytical template, so any other returned
                // template builds the official layout.
                DevExpress.XtraReports.UI.XtraReport report = InvoiceReports.BuildWarrantyReport(certificate, printChoice.Template != MelroliaPrintTemplate.Analytical);

                if (report == null)
                {
                    this.SetStatus(Messages.MessageTexts.aIm(), true);
                    return;
                }

                MelroliaPrintCenterService.PrintOrPreview(report, Localization2.UiStrings.Ng());
                // The success status embeds the row's value from another column, or an empty
                // string when it has none.
                this.SetStatus(Messages.MessageTexts.aIN() + FormKit.SafeStr(row, Localization2.UiStrings.mi(), string.Empty) + Messages.MessageTexts.aIn(), false);
            }
            catch (Exception ex)
            {
                // Print failures are logged under the Printing category with Error severity before
                // a generic status error is shown.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, Messages.MessageTexts.aIO(), Messages.MessageTexts.aIo(), null, Messages.MessageTexts.aIP(), null, null, null, MelroliaErrorSeverity.Error);
                this.SetStatus(Messages.MessageTexts.aIp(), true);
            }
        }

        private void ExportCertificatePdf()
        {
            try
            {
                DataRowView row = this.GetSelectedRow();

                if (row == null)
                {
                    this.SetStatus(Messages.MessageTexts.aII(), true);
                    return;
                }

                int invoiceId = FormKit.SafeInt(row, Localization2.UiStrings.mG(), 0);

                if (invoiceId <= 0)
                {
                    this.SetStatus(Messages.MessageTexts.aIl(), true);
                    return;
                }

                // The serial is placed inside the suggested file name; when the column gives no
                // value, the text that also serves as CountUnitName is used in its place.
                string serial = FormKit.SafeStr(row, Localization2.UiStrings.cte(), Localization2.UiStrings.jxF());
                string filePath = ExportDialogs.ShowSaveFileDialog(ExportDialogs.GetOwnerWindow(this), MelroliaExportFormat.Pdf, Messages.MessageTexts.aIQ(), Localization2.UiStrings.ctE() + serial + Localization2.UiStrings.BMH(), Messages.MessageTexts.aIq());

                // A null path ends the export without a status message.
                if (filePath == null)
                {
                    return;
                }

                // A false result is reported as a failure; on success, the status shows the chosen
                // file path.
                if (!InvoiceReports.ExportWarrantyPdf(invoiceId, filePath))
                {
                    this.SetStatus(Messages.MessageTexts.aIR(), true);
                    return;
                }

                this.SetStatus(Messages.MessageTexts.aIr() + filePath, false);
            }
            catch (Exception ex)
            {
                // Export failures are logged in the same way as print failures, using their own
                // context texts.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, Messages.MessageTexts.aIS(), Messages.MessageTexts.aIo(), null, Messages.MessageTexts.aIs(), null, null, null, MelroliaErrorSeverity.Error);
                this.SetStatus(Messages.MessageTexts.aIT(), true);
            }
        }

        /// <summary>
        /// The click handlers only forward to the action methods, which do their own exception
        /// handling.
        /// </summary>
        private void OnActivateClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ActivateWarranty();
        }

        private void OnPrintClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.PrintCertificate();
        }

        private void OnExportClick(object sender, System.Windows.RoutedEventArgs e)
        {
            this.ExportCertificatePdf();
        }
    }
}
