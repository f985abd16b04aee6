/*
 * Drives a WinForms home/welcome form that opens only when the Home permission allows viewing. It
 * fills company labels from settings, or from the current company record and its currency when a
 * database is applied, and updates the greeting, date and time labels from the current hour. It
 * also pages quick-action cards six at a time. The host passes in the action catalog through
 * SetAvailableQuickActions, which deduplicates it and then calls LoadQuickKeys. LoadQuickKeys
 * merges the QuickActions setting, or the sector defaults, into _currentQuickKeys, and
 * ShowQuickPage clamps _quickStartIndex before assigning keys to the six cards. _companyInfo is
 * shared by ReloadCompanyInfo and ResolveCompanyCurrency.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using System.Windows.Media;
using System.Windows.Threading;
using MySql.Data.MySqlClient;
using RalveDor.AppClasses;
using RalveDor.Classes;
using DevExpress.XtraEditors;
using Button = System.Windows.Controls.Button;
using Color = System.Drawing.Color;
using FontStyle = System.Drawing.FontStyle;
using Image = System.Drawing.Image;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeWelcome : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// An ElementHost is the WinForms control that can contain a WPF element tree, which is why
        /// many of the fields that follow are WPF types (System.Windows.Controls) and not WinForms
        /// controls.
        /// </summary>
        private ElementHost _welcomeWpfHost;
        private TextBlock _wpfGreetingText;
        private TextBlock _wpfCurrentUserText;
        private TextBlock _wpfDateText;
        private TextBlock _wpfTimeText;
        private TextBlock _wpfCompanyText;
        private System.Windows.Controls.Border _wpfCompanySetupHint;
        private TextBlock _wpfActivityText;
        private TextBlock _wpfAddressText;
        private TextBlock _wpfPhoneText;
        private TextBlock _wpfEmailText;
        private TextBlock _wpfCurrencyText;
        private TextBlock _wpfQuickSummaryText;
        private TextBlock _wpfNotificationCountText;
        private TextBlock _wpfNotificationStatusText;
        private TextBlock _wpfNotificationDetailsText;
        private System.Windows.Controls.Border _wpfNotificationIconBox;
        private Button _wpfNotificationOpenButton;
        private UniformGrid _wpfQuickActionsPanel;
        private Button _wpfQuickCustomizeButton;
        private System.Windows.Controls.Image _wpfLogoImage;
        private bool _wpfWelcomeReady;
        private ScrollViewer _wpfRootScroll;
        private Grid _wpfPageGrid;
        private Grid _wpfBodyGrid;
        private StackPanel _wpfMainColumn;
        private Grid _wpfSideColumn;
        private System.Windows.Controls.Border _wpfHeroCard;
        private Grid _wpfHeroGrid;
        private System.Windows.Controls.Border _wpfHeroLogoFrame;
        private TextBlock _wpfHeroBrandCaption;
        private StackPanel _wpfHeroTextStack;
        private TextBlock _wpfHeroTitleText;
        private System.Windows.Controls.Border _wpfNotificationsCard;
        private Grid _wpfNotificationsGrid;
        private Grid _wpfNotificationsTextGrid;
        private System.Windows.Controls.Border _wpfClockCard;
        private System.Windows.Controls.Border _wpfCompanyCard;
        private System.Windows.Controls.Border _wpfQuickCard;
        private string _wpfLayoutSignature;
        private bool _wpfCompactDensity;
        private bool _wpfLayoutFailureLogged;

        /// <summary>
        /// Layout thresholds are kept as doubles, unlike the integer WELCOME_ constants declared
        /// further down.
        /// </summary>
        private const double WelcomeMaxContentWidth = 1800.0;
        private const double WelcomeTwoColumnMinWidth = 1000.0;
        private const double WelcomePairSideCardsMinWidth = 720.0;
        private const double WelcomeComfortableMinWidth = 1280.0;
        private const double WelcomeComfortableMinHeight = 700.0;
        private const double WelcomeFullHeroMinWidth = 900.0;
        private const double WelcomeHeroTitleMinWidth = 760.0;
        /// <summary>
        /// Quick tile sizes come in normal and compact variants; TileGutter is the spacing constant
        /// that goes with them.
        /// </summary>
        private const double QuickTileMinWidth = 116.0;
        private const double QuickTileMinWidthCompact = 100.0;
        private const double QuickTileMaxWidth = 190.0;
        private const double QuickTileHeight = 96.0;
        private const double QuickTileHeightCompact = 82.0;
        private const double TileGutter = 4.0;

        private RalveDor.AppForms.Invoice.FrmPosVirtualKeyboard _welcomeVirtualKeyboard;
        /// <summary>
        /// Created on first use by ReloadCompanyInfo and reused on later reloads;
        /// ResolveCompanyCurrency returns an empty string while it is still null.
        /// </summary>
        private CompanyInfo _companyInfo;
        private bool _suppressClosingPrompt;
        private bool _deferredCompanyRefreshScheduled;
        
        /// <summary>
        /// Index into _currentQuickKeys of the first key on the visible page; ShowQuickPage snaps
        /// it down to a multiple of QUICK_PAGE_SIZE and caps it at the last page.
        /// </summary>
        private int _quickStartIndex;
        /// <summary>
        /// Six matches the six cardQuickNN panels that ApplyQuickPage fills, one key per card.
        /// </summary>
        private const int QUICK_PAGE_SIZE = 6;

        private bool _responsiveLayoutConfigured;
        private bool _responsiveLayoutInProgress;
        private bool _scrollHostLayoutInProgress;
        private int _lastQuickWheelHandledTick;

        private const int WELCOME_MIN_CONTENT_WIDTH = 1120;
        private const int WELCOME_MIN_CONTENT_HEIGHT = 760;
        private const int WELCOME_CONTENT_PADDING = 20;
        private const string QUICK_ACTIONS_CUSTOM_PREFIX = "custom:";

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Panel panelMain;
        private System.Windows.Forms.TableLayoutPanel tableRoot;
        private System.Windows.Forms.Panel cardHero;
        private System.Windows.Forms.TableLayoutPanel tableHero;
        private System.Windows.Forms.Panel panelHeroLogo;
        private PictureEdit picHeroLogo;
        private LabelControl lblHeroLogoSub;
        private System.Windows.Forms.Panel panelHeroText;
        private LabelControl lblSystemName;
        private System.Windows.Forms.FlowLayoutPanel flowGreeting;
        private LabelControl lblSunIcon;
        private LabelControl lblGreeting;
        private LabelControl lblCurrentUser;
        private LabelControl lblSystemDescription;
        private System.Windows.Forms.TableLayoutPanel tableMiddle;
        private System.Windows.Forms.Panel cardCompanyInfo;
        private LabelControl lblInfoTitle;
        private LabelControl lblInfoTitleIcon;
        private System.Windows.Forms.Panel pnlCompanyRows;
        private LabelControl lblInfoCompanyIcon;
        private LabelControl lblInfoCompany;
        private LabelControl lblInfoActivityIcon;
        private LabelControl lblInfoActivity;
        private LabelControl lblInfoAddressIcon;
        private LabelControl lblInfoAddress;
        private LabelControl lblInfoPhoneIcon;
        private LabelControl lblInfoPhone;
        private LabelControl lblInfoEmailIcon;
        private LabelControl lblInfoEmail;
        private LabelControl lblInfoCurrencyIcon;
        private LabelControl lblInfoCurrency;
        private System.Windows.Forms.Panel cardClock;
        private LabelControl lblClockTitle;
        private LabelControl lblClockTitleIcon;
        private SeparatorControl separatorClockTop;
        private LabelControl lblDate;
        private LabelControl lblTime;
        private SeparatorControl separatorClockBottom;
        private LabelControl lblClockHint;
        private System.Windows.Forms.Panel cardQuickAccess;
        private LabelControl lblQuickTitle;
        private LabelControl lblQuickTitleIcon;
        private LabelControl lblQuickSubtitle;
        private System.Windows.Forms.TableLayoutPanel pnlQuickCards;
        /// <summary>
        /// Each quick card's Tag holds the action key it currently shows, and null while the card
        /// is hidden (set in ApplyQuickCard).
        /// </summary>
        private System.Windows.Forms.Panel cardQuick01;
        private LabelControl lblQuick01Caption;
        private LabelControl lblQuick01Icon;
        private System.Windows.Forms.Panel cardQuick02;
        private LabelControl lblQuick02Caption;
        private LabelControl lblQuick02Icon;
        private System.Windows.Forms.Panel cardQuick03;
        private LabelControl lblQuick03Caption;
        private LabelControl lblQuick03Icon;
        private System.Windows.Forms.Panel cardQuick04;
        private LabelControl lblQuick04Caption;
        private LabelControl lblQuick04Icon;
        private System.Windows.Forms.Panel cardQuick05;
        private LabelControl lblQuick05Caption;
        private LabelControl lblQuick05Icon;
        private System.Windows.Forms.Panel cardQuick06;
        private LabelControl lblQuick06Caption;
        private LabelControl lblQuick06Icon;

        private System.Windows.Controls.Border _startCard;
        private StackPanel _startStepsPanel;
        private TextBlock _startTitleText;
        private TextBlock _startSubtitleText;
        private UniformGrid _startNumbersPanel;
        private TextBlock _startInvoicesTodayText;
        private Button _startRefreshButton;
        private TextBlock _startNumbersNoteText;
        private bool _startRefreshing;
        private const string OpeningBalancesDismissKey = "OpeningBalances";
        private Button _startHiddenStepsButton;
        private WelcomeSnapshot _lastStartSnapshot;
        private bool _startContextWatchHooked;
        private const double StartNumberChipMinWidth = 150.0;
        private const double StartActionMinWidth = 140.0;
        private const double StartActionMaxWidth = 260.0;

        /// <summary>
        /// Allows opening only when a permission record exists for the Home form key and its
        /// CanView flag is true.
        /// </summary>
        public static bool CanOpen()
        {
            try
            {
                var record = RalveDor.Permission.PermissionService.For(RalveDor.AppClasses.SystemTools.MelroliaFormKeys.Home);
                return record != null && record.CanView;
            }
            catch (Exception ex)
            {
                // Any exception during the lookup is logged under the Security category, and the
                // form is then treated as not viewable.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(
                    ex,
                    RalveDor.Models.DaqiqErrorCategory.Security,
                    RalveDor.AppClasses.MelroliaBilingualMessages.WelcomePermissionCheck,
                    RalveDor.AppClasses.MelroliaContractRouteNames.FrmHomeWelcome,
                    null,
                    RalveDor.AppClasses.SystemTools.MelroliaFormKeys.Home,
                    null,
                    null,
                    null,
                    RalveDor.Models.DaqiqErrorSeverity.Error);
                // Failing closed means a broken permission lookup keeps the welcome form from
                // staying open.
                return false;
            }
        }

        /// <summary>
        /// The permission check runs after the base Shown handling, so the form has a handle when
        /// Close is queued.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (!CanOpen())
            {
                // BeginInvoke posts Close to the message queue, so the form closes after the
                // current Shown processing finishes and not from inside it.
                BeginInvoke(new Action(Close));
                return;
            }
            // Border chrome is configured only when access was granted; the denied path returns
            // before this.
            MelroliaBorderlessFormChrome.ConfigureUtilityForm(this);
        }

        /// <summary>
        /// Fills the company labels from application settings only: the name comes from ComName,
        /// and every other line gets the empty placeholder. It then calls RefreshCompanyInfo. A
        /// ConfigurationErrorsException while reading settings is swallowed, leaving whichever
        /// labels were already set.
        /// </summary>
        private void RefreshCompanyLabels()
        {
            try
            {
                var companyName = TrimOrPlaceholder(global::App.AppSettings2.Default?.ComName);
                
                lblInfoCompany.Text = MelroliaAppText.CompanyNameLine + companyName;
                lblHeroLogoSub.Text = companyName;
                // string.Empty always takes the placeholder branch of TrimOrPlaceholder, so these
                // lines show EmptyMarker followed by their caption prefix.
                lblInfoActivity.Text = MelroliaAppText.CompanyActivityLine + TrimOrPlaceholder(string.Empty);
                lblInfoAddress.Text = MelroliaAppText.CompanyAddressLine + TrimOrPlaceholder(string.Empty);
                lblInfoPhone.Text = MelroliaAppText.CompanyPhoneLine + TrimOrPlaceholder(string.Empty);
                lblInfoEmail.Text = MelroliaAppText.CompanyEmailLine + TrimOrPlaceholder(string.Empty);
                lblInfoCurrency.Text = MelroliaAppText.CompanyCurrencyLine + TrimOrPlaceholder(string.Empty);
                picHeroLogo.Image = LoadLogo();
                RefreshCompanyInfo();
            }
            catch (ConfigurationErrorsException)
            {
            }
        }

        /// <summary>
        /// Reads the current company record from the database when one is applied, then fills the
        /// same labels as RefreshCompanyLabels. When no database is applied, or the read fails, it
        /// shows whatever the cached CompanyInfo already holds.
        /// </summary>
        private void ReloadCompanyInfo()
        {
            if (_companyInfo == null)
            {
                _companyInfo = new CompanyInfo();
            }

            // Starting value used when no database is applied: the cached currency name, trimmed,
            // or an empty string.
            var companyName = (_companyInfo.CurrName ?? string.Empty).Trim();
            if (RalveDor.Classes.DatabaseAccess.IsDatabaseApplied)
            {
                try
                {
                    _companyInfo.Data_Get_Current();
                    companyName = (_companyInfo.CurrName ?? string.Empty).Trim();
                    // Overwrites the line above: from here the variable carries the currency
                    // display text returned by ResolveCompanyCurrency, which is the currency's
                    // Arabic or English name, or CurrName as a fallback. That text is what goes
                    // onto the currency line below.
                    companyName = ResolveCompanyCurrency();
                }
                catch (Exception ex)
                {
                    // A failed fetch is logged under the Ui category and an error alert is shown,
                    // but execution still continues to fill the labels from the object's current
                    // values.
                    RalveDor.Models.DaqiqErrorHandling.TryLogException(
                        ex,
                        RalveDor.Models.DaqiqErrorCategory.Ui,
                        RalveDor.AppClasses.MelroliaBilingualMessages.WelcomeCompanyInfoDatabaseFetch,
                        RalveDor.AppClasses.MelroliaContractRouteNames.FrmHomeWelcome,
                        null,
                        RalveDor.AppClasses.SystemTools.MelroliaFormKeys.Home,
                        null,
                        null,
                        null,
                        RalveDor.Models.DaqiqErrorSeverity.Error);
                    RalveDor.Classes.ClsMain.Instance.ShowErrorAlert(RalveDor.AppClasses.MelroliaBilingualMessages.WelcomeCompanyInfoLoadFailed);
                }
            }

            // The database company name wins when it is non-blank; otherwise the ComName setting
            // is used, and if both are blank the placeholder is shown.
            var displayCompanyName = TrimOrPlaceholder(!string.IsNullOrWhiteSpace(_companyInfo.CompanyName)
                ? _companyInfo.CompanyName
                : global::App.AppSettings2.Default?.ComName);
            lblInfoCompany.Text = MelroliaAppText.CompanyNameLine + displayCompanyName;
            lblHeroLogoSub.Text = displayCompanyName;
            lblInfoActivity.Text = MelroliaAppText.CompanyActivityLine + TrimOrPlaceholder(_companyInfo.Activity);
            lblInfoAddress.Text = MelroliaAppText.CompanyAddressLine + TrimOrPlaceholder(_companyInfo.Address);
            lblInfoPhone.Text = MelroliaAppText.CompanyPhoneLine + TrimOrPlaceholder(_companyInfo.Phone);
            lblInfoEmail.Text = MelroliaAppText.CompanyEmailLine + TrimOrPlaceholder(_companyInfo.Email);
            lblInfoCurrency.Text = MelroliaAppText.CompanyCurrencyLine + TrimOrPlaceholder(companyName);
            var heroLogo = LoadLogo();
            picHeroLogo.Image = heroLogo;
            RefreshCompanyInfo();
        }

        private void RefreshCurrentUser()
        {
            // WinForms label first, then RefreshWpfCurrentUser so the WPF text follows the same
            // resolved name.
            var displayName = ResolveCurrentUserName();
            lblCurrentUser.Text = MelroliaAppText.UserNameLabel + displayName;
            RefreshWpfCurrentUser();
        }

        private void RefreshClock()
        {
            // Returns early while the form is disposing or disposed, so no label is written on a
            // form that is going away.
            if (IsDisposed || Disposing)
            {
                return;
            }

            try
            {
                var now = DateTime.Now;
                var culture = CreateCulture();
                ApplyGreeting(GetGreetingForHour(now));
                // The long date uses the culture from CreateCulture, so day and month names come
                // out in Arabic (Saudi) when that culture exists and in English (US) otherwise.
                lblDate.Text = now.ToString("dddd, dd MMMM yyyy", culture);
                // The time is formatted with InvariantCulture and the 24-hour HH pattern, e.g.
                // 14:05:09, so the digits do not depend on the display culture.
                lblTime.Text = now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture)
                    .Replace(MelroliaAppText.TimeAmMarker, MelroliaAppText.TimeArabicAm)
                    .Replace(MelroliaAppText.TimePmMarker, MelroliaAppText.TimeArabicPm);
                RefreshGreetingAndClock();
            }
            catch (Exception)
            {
                ApplyFallbackGreeting();
                lblDate.Text = Localization2.UiStrings.EmptyMarker();
                lblTime.Text = MelroliaAppText.ClockZerosPlaceholder;
                RefreshGreetingAndClock();
            }
        }

        /// <summary>
        /// Precedence is full name, then user name, then the default label. Blank or
        /// whitespace-only values count as missing, and so does a null settings instance, because
        /// the ?. access yields null.
        /// </summary>
        private string ResolveCurrentUserName()
        {
            var fullName = global::App.AppSettings2.Default?.CurrUserFullName;
            if (!string.IsNullOrWhiteSpace(fullName))
            {
                return fullName;
            }

            var userName = global::App.AppSettings2.Default?.CurrUserName;
            if (!string.IsNullOrWhiteSpace(userName))
            {
                return userName;
            }

            return MelroliaAppText.DefaultUserLabel;
        }

        /// <summary>
        /// Asking for a culture the system does not provide throws CultureNotFoundException, in
        /// which case en-US is used.
        /// </summary>
        private System.Globalization.CultureInfo CreateCulture()
        {
            try
            {
                return new System.Globalization.CultureInfo(MelroliaAppText.CultureCodeArabicSaudi);
            }
            catch (System.Globalization.CultureNotFoundException)
            {
                return new System.Globalization.CultureInfo(MelroliaAppText.CultureCodeEnglishUs);
            }
        }

        /// <summary>
        /// Chooses text, glyph and colours by hour: 5–10 morning, 11–16 noon, 17–20 afternoon, and
        /// everything else, including 21–23 and 0–4, evening. For example, 04:59 has hour 4 and
        /// gets the evening text, 05:00 gets morning, and 20:30 has hour 20 and gets afternoon.
        /// </summary>
        private GreetingInfo GetGreetingForHour(DateTime now)
        {
            var hour = now.Hour;

            if (hour >= 5 && hour < 11)
            {
                return new GreetingInfo
                {
                    Text = MelroliaAppText.WelcomeGreetingMorning,
                    IconText = MelroliaAppText.SunIconGlyph,
                    GreetingColor = Color.FromArgb(92, 111, 255),
                    IconColor = Color.FromArgb(245, 158, 11)
                };
            }

            if (hour >= 11 && hour < 17)
            {
                return new GreetingInfo
                {
                    Text = MelroliaAppText.WelcomeGreetingNoon,
                    IconText = MelroliaAppText.SunIconGlyph,
                    GreetingColor = Color.FromArgb(37, 99, 235),
                    IconColor = Color.FromArgb(234, 88, 12)
                };
            }

            if (hour >= 17 && hour < 21)
            {
                return new GreetingInfo
                {
                    Text = MelroliaAppText.WelcomeGreetingAfternoon,
                    IconText = MelroliaAppText.MoonIconGlyph,
                    GreetingColor = Color.FromArgb(99, 102, 241),
                    IconColor = Color.FromArgb(129, 140, 248)
                };
            }

            return new GreetingInfo
            {
                Text = MelroliaAppText.WelcomeGreetingEvening,
                IconText = MelroliaAppText.MoonIconGlyph,
                GreetingColor = Color.FromArgb(71, 85, 105),
                IconColor = Color.FromArgb(100, 116, 139)
            };
        }

        /// <summary>
        /// A null greeting changes nothing. ApplyGreetingLayout runs before the texts are set, and
        /// each label is null-checked on its own.
        /// </summary>
        private void ApplyGreeting(GreetingInfo greeting)
        {
            if (greeting == null)
            {
                return;
            }

            ApplyGreetingLayout();
            
            if (lblGreeting != null)
            {
                lblGreeting.Text = greeting.Text;
                // DevExpress appearance values only take effect when the matching Options.UseXxx
                // flag is true, hence the flag after each assignment here and below.
                lblGreeting.Appearance.ForeColor = greeting.GreetingColor;
                lblGreeting.Appearance.Options.UseForeColor = true;
            }

            if (lblSunIcon != null)
            {
                lblSunIcon.Text = greeting.IconText;
                // A new 16pt brand-font Font is built on every call, so the glyph is sized the
                // same whatever the label's designer font was.
                lblSunIcon.Appearance.Font = new Font(MelroliaAppText.MelroliaBrandFontName, 16f, FontStyle.Regular);
                lblSunIcon.Appearance.ForeColor = greeting.IconColor;
                lblSunIcon.Appearance.Options.UseFont = true;
                lblSunIcon.Appearance.Options.UseForeColor = true;
                lblSunIcon.Appearance.Options.UseTextOptions = true;
                lblSunIcon.Appearance.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Center;
                lblSunIcon.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            }
        }

        /// <summary>
        /// Uses the same text, glyph and colours as the 5–10 morning branch of GetGreetingForHour.
        /// </summary>
        private void ApplyFallbackGreeting()
        {
            ApplyGreeting(new GreetingInfo
            {
                Text = MelroliaAppText.WelcomeGreetingMorning,
                IconText = MelroliaAppText.SunIconGlyph,
                GreetingColor = Color.FromArgb(92, 111, 255),
                IconColor = Color.FromArgb(245, 158, 11)
            });
        }

        /// <summary>
        /// Returns just the greeting text for the hour, using the generic greeting when no
        /// GreetingInfo comes back.
        /// </summary>
        private string GetGreetingText(DateTime now)
        {
            var greetingInfo = GetGreetingForHour(now);
            if (greetingInfo != null)
            {
                return greetingInfo.Text;
            }

            return MelroliaAppText.WelcomeGreetingGeneric;
        }

        /// <summary>
        /// Picks the currency id in order: the company's BaseCurrencyID, then BaseCurrencyId from
        /// the first CompanyCurrency row, then the first Currencies row flagged IsDefault = 1. It
        /// then reads that currency's trimmed Arabic name, else its English name. Every missing
        /// table, column, id or name returns the trimmed CurrName instead. Example: BaseCurrencyID
        /// null gives 0; a CompanyCurrency row holding 3 gives id 3; if row 3 has a blank Arabic
        /// name and an English name, the English name is returned.
        /// </summary>
        private string ResolveCompanyCurrency()
        {
            if (_companyInfo == null)
            {
                return string.Empty;
            }

            var fallbackCurrency = (_companyInfo.CurrName ?? string.Empty).Trim();

            try
            {
                // No usable connection means no queries at all, only the fallback.
                var db = new RalveDor.Classes.DatabaseAccess();
                if (!db.CheckConn())
                {
                    return fallbackCurrency;
                }

                // Schema checks through MultiCurrencyDbCompat let the lookup skip any step whose
                // table or column is absent, without sending SQL that would fail.
                var multiCurrency = new RalveDor.Classes.MultiCurrencyDbCompat(db);
                if (!multiCurrency.TableExists(MelroliaTableNames.Currencies))
                {
                    return fallbackCurrency;
                }

                var currencyId = _companyInfo.BaseCurrencyID.GetValueOrDefault();
                if (currencyId <= 0 &&
                    multiCurrency.TableExists(MelroliaTableNames.CompanyCurrency) &&
                    multiCurrency.ColumnExists(MelroliaTableNames.CompanyCurrency, MelroliaDbColumns.BaseCurrencyId))
                {
                    // Reads a single value only; ToIntOrDefault turns a null, DBNull or
                    // non-numeric result into 0, which sends the lookup on to the IsDefault step.
                    var companyCurrencyRaw = db.ExecuteScalar(
                        $"SELECT {MelroliaDbColumns.BaseCurrencyId} FROM {MelroliaTableNames.CompanyCurrency} LIMIT 1", null);
                    currencyId = ToIntOrDefault(companyCurrencyRaw, 0);
                }

                if (currencyId <= 0 && multiCurrency.ColumnExists(MelroliaTableNames.Currencies, MelroliaDbColumns.IsDefault))
                {
                    var defaultCurrencyRaw = db.ExecuteScalar(
                        $"SELECT {MelroliaDbColumns.ID} FROM {MelroliaTableNames.Currencies} WHERE {MelroliaDbColumns.IsDefault} = 1 LIMIT 1", null);
                    currencyId = ToIntOrDefault(defaultCurrencyRaw, 0);
                }

                if (currencyId <= 0)
                {
                    return fallbackCurrency;
                }

                // The CASE query below names both columns, so it needs both to exist even when
                // only one of them holds text.
                if (!multiCurrency.ColumnExists(MelroliaTableNames.Currencies, MelroliaDbColumns.NameAr) ||
                    !multiCurrency.ColumnExists(MelroliaTableNames.Currencies, MelroliaDbColumns.NameEn))
                {
                    return fallbackCurrency;
                }

                // The id is passed as an Int32 parameter, not spliced into the SQL.
                // Convert.ToString turns a DBNull result into an empty string, which then selects
                // the fallback.
                var normalized = Convert.ToString(db.ExecuteScalar(
                    $@"SELECT CASE
                          WHEN IFNULL({MelroliaSqlFunctions.TrimOrEmpty(MelroliaDbColumns.NameAr)}, '') <> '' THEN {MelroliaSqlFunctions.TrimOrEmpty(MelroliaDbColumns.NameAr)}
                          WHEN IFNULL({MelroliaSqlFunctions.TrimOrEmpty(MelroliaDbColumns.NameEn)}, '') <> '' THEN {MelroliaSqlFunctions.TrimOrEmpty(MelroliaDbColumns.NameEn)}
                          ELSE ''
                      END
                     FROM {MelroliaTableNames.Currencies}
                     WHERE {MelroliaDbColumns.ID} = @CurrencyID
                     LIMIT 1",
                    new[] { new MySqlParameter("@CurrencyID", MySqlDbType.Int32) { Value = currencyId } }))?.Trim();

                return string.IsNullOrWhiteSpace(normalized) ? fallbackCurrency : normalized;
            }
            catch (MySqlException)
            {
                return fallbackCurrency;
            }
        }

        /// <summary>
        /// Null and DBNull give the fallback without trying a conversion. Otherwise it uses
        /// Convert.ToInt32, mapping format, cast and overflow failures to the fallback: "12" gives
        /// 12, 5000000000L overflows and gives the fallback, and "abc" gives the fallback.
        /// </summary>
        private int ToIntOrDefault(object value, int fallback)
        {
            if (value == null || value == DBNull.Value)
            {
                return fallback;
            }

            try
            {
                return Convert.ToInt32(value);
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return fallback;
            }
        }

        /// <summary>
        /// Any exception while reading the embedded resource yields null, which leaves the picture
        /// control empty.
        /// </summary>
        private Image LoadLogo()
        {
            try
            {
                return global::App.ImageResources.Melrolia_Logo;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null, empty and whitespace-only input give the EmptyMarker placeholder; anything else
        /// comes back trimmed, so "  abc  " becomes "abc".
        /// </summary>
        private string TrimOrPlaceholder(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return Localization2.UiStrings.EmptyMarker();
        }

        /// <summary>
        /// Receives the host's quick-action catalog, dropping entries without a key and duplicate keys.
        /// </summary>
        public void SetAvailableQuickActions(IEnumerable<FrmHomeTab.QuickActionDef> actions)
        {
            // Keys are grouped by their trimmed value, ignoring case, and the first entry in each
            // group is kept, so " Invoice" and "invoice" collapse into one entry. Entries that are
            // null or have blank keys are dropped, and a null sequence becomes an empty list.
            // LoadQuickKeys runs next so the selection is rebuilt against this catalog.
            _allQuickActions = actions?
                .Where(a => a != null && !string.IsNullOrWhiteSpace(a.Key))
                .GroupBy(a => (a.Key ?? string.Empty).Trim(), StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList() ?? new List<FrmHomeTab.QuickActionDef>();

            LoadQuickKeys();
            RefreshQuickActions();
        }

        private void LoadQuickKeys()
        {
            string configuredCsv = string.Empty;
            try
            {
                // A ConfigurationErrorsException while reading the setting is treated the same as
                // an unset value.
                configuredCsv = global::App.AppSettings2.Default.QuickActions ?? string.Empty;
            }
            catch (ConfigurationErrorsException)
            {
                configuredCsv = string.Empty;
            }

            // Sector-specific defaults for the current business type, or _defaultQuickKeys when
            // the service returns null.
            var sectorDefaults = RalveDor.Classes.HomeSectorKpiService.GetDefaultQuickAccessKeys(RalveDor.AppClasses.SystemTools.MelroliaBusinessTypeService.Current)
                                 ?? _defaultQuickKeys;

            // With an empty catalog there is nothing to filter against, so the sector defaults are
            // shown unfiltered.
            if (_allQuickActions.Count == 0)
            {
                _currentQuickKeys = sectorDefaults.ToList();
                _quickStartIndex = 0;
                ShowQuickPage();
                return;
            }

            // A value that starts with the custom prefix is an explicit user choice: even an empty
            // custom list stays empty and does not revert to defaults. For example, the prefix
            // alone shows no cards, while a blank setting falls through to the sector defaults.
            bool userCustomized = IsCustomQuickSelection(configuredCsv);

            // Keys that do not match a catalog action are dropped; a prefix-less "Invoice,Foo"
            // with no Foo action yields just Invoice, and since that is non-empty the defaults are
            // not used.
            List<string> ordered = ParseQuickKeys(configuredCsv)
                .Where(HasQuickAction)
                .ToList();

            if (!userCustomized && ordered.Count == 0)
            {
                ordered = sectorDefaults
                    .Where(HasQuickAction)
                    .ToList();
            }

            // Dedupes again because the sector-defaults path does not go through ParseQuickKeys'
            // Distinct.
            _currentQuickKeys = ordered
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            _quickStartIndex = 0;
            ShowQuickPage();
        }

        private bool HasQuickAction(string key)
        {
            // Compares case-insensitively against each catalog key as stored, without trimming it.
            return _allQuickActions.Any(a => string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        private bool IsCustomQuickSelection(string csv)
        {
            // Leading whitespace is ignored, and the prefix is matched regardless of case.
            return !string.IsNullOrWhiteSpace(csv) &&
                   csv.TrimStart().StartsWith(RalveDorickActionTokens.CustomPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Always prepends the custom prefix, so any value written from this result counts as a
        /// user choice in IsCustomQuickSelection, even when the list is empty. For example, ["
        /// Invoice", "invoice", "", "Product"] becomes the prefix followed by "Invoice,Product".
        /// </summary>
        private string BuildQuickActionsValue(IEnumerable<string> keys)
        {
            var distinct = (keys ?? Enumerable.Empty<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            return RalveDorickActionTokens.CustomPrefix + string.Join(",", distinct);
        }

        /// <summary>
        /// Strips an optional custom prefix, splits on commas, trims each key, and drops blanks and
        /// case-insensitive repeats while keeping first-seen order; the prefix followed by "a,
        /// ,B,a" gives [a, B].
        /// </summary>
        private List<string> ParseQuickKeys(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv))
            {
                return new List<string>();
            }

            string content = csv.Trim();
            if (content.StartsWith(RalveDorickActionTokens.CustomPrefix, StringComparison.OrdinalIgnoreCase))
            {
                content = content.Substring(RalveDorickActionTokens.CustomPrefix.Length);
            }

            if (string.IsNullOrWhiteSpace(content))
            {
                return new List<string>();
            }

            return content.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                          .Select(k => k.Trim())
                          .Where(k => !string.IsNullOrWhiteSpace(k))
                          .Distinct(StringComparer.OrdinalIgnoreCase)
                          .ToList();
        }

        /// <summary>
        /// Normalises _quickStartIndex before showing a page. A negative index becomes 0; with six
        /// or fewer keys it is always 0; otherwise it is rounded down to a page start and capped at
        /// the last page. Example with 14 keys: index 9 becomes 6 and shows keys 6–11; index 20
        /// becomes 18, is capped at maxStart ((14-1)/6)*6 = 12, and shows keys 12–13 with the other
        /// four cards hidden.
        /// </summary>
        private void ShowQuickPage()
        {
            if (_currentQuickKeys == null)
            {
                _currentQuickKeys = new List<string>();
            }

            if (_quickStartIndex < 0)
            {
                _quickStartIndex = 0;
            }

            if (_currentQuickKeys.Count <= QUICK_PAGE_SIZE)
            {
                _quickStartIndex = 0;
            }
            else
            {
                _quickStartIndex = (_quickStartIndex / QUICK_PAGE_SIZE) * QUICK_PAGE_SIZE;
                int maxStart = Math.Max(0, ((_currentQuickKeys.Count - 1) / QUICK_PAGE_SIZE) * QUICK_PAGE_SIZE);
                if (_quickStartIndex > maxStart)
                {
                    _quickStartIndex = maxStart;
                }
            }

            List<string> visibleKeys = _currentQuickKeys.Skip(_quickStartIndex).Take(QUICK_PAGE_SIZE).ToList();
            ApplyQuickPage(visibleKeys);
        }

        /// <summary>
        /// Fills the cards by position; positions beyond the page's key count get an empty key, so
        /// those cards are hidden.
        /// </summary>
        private void ApplyQuickPage(IList<string> visibleKeys)
        {
            ApplyQuickCard(cardQuick01, lblQuick01Icon, lblQuick01Caption, GetQuickKeyAt(visibleKeys, 0));
            ApplyQuickCard(cardQuick02, lblQuick02Icon, lblQuick02Caption, GetQuickKeyAt(visibleKeys, 1));
            ApplyQuickCard(cardQuick03, lblQuick03Icon, lblQuick03Caption, GetQuickKeyAt(visibleKeys, 2));
            ApplyQuickCard(cardQuick04, lblQuick04Icon, lblQuick04Caption, GetQuickKeyAt(visibleKeys, 3));
            ApplyQuickCard(cardQuick05, lblQuick05Icon, lblQuick05Caption, GetQuickKeyAt(visibleKeys, 4));
            ApplyQuickCard(cardQuick06, lblQuick06Icon, lblQuick06Caption, GetQuickKeyAt(visibleKeys, 5));
        }

        private string GetQuickKeyAt(IList<string> visibleKeys, int index)
        {
            if (visibleKeys == null || index < 0 || index >= visibleKeys.Count)
            {
                return string.Empty;
            }
            return visibleKeys[index];
        }

        /// <summary>
        /// Does nothing when any of the three controls is null. A blank key hides the card and
        /// clears its Tag; any other key makes the card visible with that key in Tag and the icon
        /// and caption labels filled from the action lookups.
        /// </summary>
        private void ApplyQuickCard(System.Windows.Forms.Control card, LabelControl iconLabel, LabelControl captionLabel, string quickKey)
        {
            if (card == null || iconLabel == null || captionLabel == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(quickKey))
            {
                card.Visible = false;
                card.Tag = null;
                return;
            }

            card.Visible = true;
            card.Tag = quickKey;
            iconLabel.Text = GetQuickActionTooltip(quickKey);
            captionLabel.Text = GetQuickActionCaption(quickKey);
        }

        /// <summary>
        /// Puts a fixed set of six tokens straight onto the cards, without consulting the catalog,
        /// _currentQuickKeys or _quickStartIndex.
        /// </summary>
        private void ApplyDefaultQuickCards()
        {
            ApplyQuickCard(cardQuick01, lblQuick01Icon, lblQuick01Caption, RalveDorickActionTokens.Invoice);
            ApplyQuickCard(cardQuick02, lblQuick02Icon, lblQuick02Caption, RalveDorickActionTokens.ProductGroup);
            ApplyQuickCard(cardQuick03, lblQuick03Icon, lblQuick03Caption, RalveDorickActionTokens.Product);
            ApplyQuickCard(cardQuick04, lblQuick04Icon, lblQuick04Caption, RalveDorickActionTokens.Customer);
            ApplyQuickCard(cardQuick05, lblQuick05Icon, lblQuick05Caption, RalveDorickActionTokens.ReturnInvoice);
            ApplyQuickCard(cardQuick06, lblQuick06Icon, lblQuick06Caption, RalveDorickActionTokens.Supplier);
        }
    }
}
