/*
 * Wires the main window's home area: it maps navigation keys to display captions and tab icons,
 * starts the welcome page once the form has a window handle, and manages that page as a single
 * reused MDI child. Form load sets up search prompts, queues the welcome page and the first-run
 * check through BeginInvoke, and starts log retention. Opening the welcome page reuses one
 * instance kept in _homeWelcomeTab, and the _homeWelcomeOpenScheduled flag stops repeat
 * scheduling. Closing clears the field, and tab-page setup gives both home forms a close button
 * and the same caption.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Svg;
using DevExpress.XtraEditors;
using DevExpress.XtraTabbedMdi;
using RalveDor.AppClasses;
using RalveDor.Models;
using ItemEditor;
using Localization2;
using Messages;
using App;
namespace RalveDor.AppForms.Home;

public partial class FrmMainNew : XtraForm, IDaqiqMainWindow, IMainNavigationHost
{
    /// <summary>
    /// Compares the key against each UiStrings value in turn and returns the text paired with the
    /// first match. A null key, or a key matching nothing, returns fallback unchanged. Because the
    /// first match wins, a key that equals two listed values always gets the earlier pairing.
    /// </summary>
    private string ResolveText(string key, string fallback)
    {
        if (key is null)
            return fallback;
        if (key == UiStrings.ape())
            return UiStrings.Ghm();
        if (key == UiStrings.apJ())
            return UiStrings.Lr();
        if (key == UiStrings.apf())
            return UiStrings.apG();
        if (key == UiStrings.aQw())
            return UiStrings.eB();
        if (key == UiStrings.aQr())
            return UiStrings.aQs();
        if (key == UiStrings.aqq())
            return UiStrings.aHB();
        if (key == UiStrings.arh())
            return UiStrings.arI();
        if (key == UiStrings.arJ())
            return UiStrings.arK();
        if (key == UiStrings.aNb())
            return UiStrings.ard();
        if (key == UiStrings.amO())
            return MessageTexts.Fo();
        if (key == UiStrings.aQI())
            return UiStrings.lu();
        if (key == UiStrings.arv())
            return UiStrings.arw();
        if (key == UiStrings.aSi())
            return UiStrings.aHk();
        if (key == UiStrings.aSL())
            return UiStrings.aHr();
        if (key == UiStrings.aoW())
            return UiStrings.eZv();
        if (key == UiStrings.aqS())
            return UiStrings.fi();
        if (key == UiStrings.aNy())
            return UiStrings.aNZ();
        if (key == UiStrings.aQL())
            return UiStrings.SimplifiedInvoiceTitle();
        if (key == UiStrings.aqW())
            return UiStrings.aqX();
        if (key == UiStrings.anI())
            return UiStrings.ani();
        if (key == UiStrings.anG())
            return UiStrings.ang();
        if (key == UiStrings.anK())
            return UiStrings.ank();
        if (key == UiStrings.anZ())
            return UiStrings.aFv();
        if (key == UiStrings.aSK())
            return UiStrings.aHl();
        if (key == UiStrings.asJ())
            return UiStrings.aIa();
        if (key == UiStrings.aQf())
            return UiStrings.TaxInvoiceTitle();
        if (key == UiStrings.aNP())
            return UiStrings.aNp();
        if (key == UiStrings.aSh())
            return UiStrings.aHm();
        if (key == UiStrings.aoG())
            return UiStrings.aHp();
        if (key == UiStrings.asL())
            return UiStrings.aIc();
        if (key == UiStrings.aQK())
            return UiStrings.lU();
        if (key == UiStrings.aNH())
            return UiStrings.aHi();
        if (key == UiStrings.aQM())
            return UiStrings.fQ();
        if (key == UiStrings.aQt())
            return UiStrings.aQu();
        if (key == UiStrings.aqu())
            return UiStrings.aHf();
        if (key == UiStrings.ane())
            return UiStrings.anF();
        if (key == UiStrings.anM())
            return UiStrings.ann();
        if (key == UiStrings.aQg())
            return UiStrings.fq();
        if (key == UiStrings.aql())
            return UiStrings.EX();
        if (key == UiStrings.aqN())
            return UiStrings.OO();
        if (key == UiStrings.art())
            return UiStrings.aru();
        if (key == UiStrings.aqt())
            return UiStrings.aHH();
        if (key == UiStrings.aqx())
            return UiStrings.anV();
        if (key == UiStrings.aro())
            return UiStrings.arQ();
        if (key == UiStrings.aSG())
            return UiStrings.aHs();
        if (key == UiStrings.aoe())
            return UiStrings.aof();
        if (key == UiStrings.asK())
            return UiStrings.aIb();
        if (key == UiStrings.ark())
            return UiStrings.Dyn();
        if (key == UiStrings.aSr())
            return UiStrings.aSs();
        if (key == UiStrings.arr())
            return UiStrings.ars();
        if (key == UiStrings.aoK())
            return UiStrings.aok();
        if (key == UiStrings.arX())
            return UiStrings.arY();
        if (key == UiStrings.aTJ())
            return MessageTexts.FP();
        if (key == UiStrings.apD())
            return UiStrings.bvJ();
        if (key == UiStrings.aQn())
            return UiStrings.aQo();
        if (key == UiStrings.arm())
            return UiStrings.arO();
        if (key == UiStrings.arq())
            return UiStrings.dg();
        if (key == UiStrings.are())
            return UiStrings.aHj();
        if (key == UiStrings.atD())
            return UiStrings.aIr();

        // Reached for any key that has no entry above, so callers must pass a usable fallback.
        return fallback;
    }

    /// <summary>
    /// Builds the SVG once and caches it in _restaurantGroupSvg, so later calls return that same
    /// cached instance.
    /// </summary>
    private static SvgImage LoadRestaurantGroupIcon()
    {
        if (_restaurantGroupSvg != null) return _restaurantGroupSvg;
        // If parsing fails the exception is swallowed and the field stays null, so this call
        // returns null and the next call tries the parse again.
        try
        {
            using MemoryStream ms = new(System.Text.Encoding.UTF8.GetBytes(MessageTexts.Fp()));
            // The text from MessageTexts.Fp() is encoded as UTF-8 bytes and parsed as SVG markup.
            _restaurantGroupSvg = SvgImage.FromStream(ms);
        }
        catch
        {
            // ignore
        }

        return _restaurantGroupSvg;
    }

    /// <summary>
    /// Sorts keys into groups that share one icon, using the same UiStrings keys that ResolveText
    /// translates. A null key or a key in no group returns null, so callers must accept a tab with
    /// no icon.
    /// </summary>
    private SvgImage GetTabIcon(string key)
    {
        if (key is null)
            return null;
        if (key == UiStrings.apD() || key == UiStrings.ape() || key == UiStrings.apf())
            return ImageResources.bo_product_group5;
        if (key == UiStrings.aQn() || key == UiStrings.aQr() || key == UiStrings.aQL()
            || key == UiStrings.aQK() || key == UiStrings.aQM() || key == UiStrings.aQt())
            return ImageResources.buynow;
        if (key == UiStrings.aQf() || key == UiStrings.aQI() || key == UiStrings.aQg())
            return ImageResources.bo_vendor;
        if (key == UiStrings.aqq() || key == UiStrings.aql() || key == UiStrings.aqN())
            return ImageResources.business_cash1;
        if (key == UiStrings.aqW() || key == UiStrings.aqu() || key == UiStrings.aqS()
            || key == UiStrings.aqt() || key == UiStrings.aqx())
            return ImageResources.twopageview1;
        if (key == UiStrings.anI() || key == UiStrings.anG() || key == UiStrings.anK()
            || key == UiStrings.anZ() || key == UiStrings.ane() || key == UiStrings.anM()
            || key == UiStrings.aNP() || key == UiStrings.aNy())
            return ImageResources.bo_invoice2;
        if (key == UiStrings.arh() || key == UiStrings.arJ() || key == UiStrings.ark()
            || key == UiStrings.arm() || key == UiStrings.arq() || key == UiStrings.aro()
            || key == UiStrings.arr() || key == UiStrings.arv() || key == UiStrings.art())
            return ImageResources.chartsplinearea;
        if (key == UiStrings.aSK() || key == UiStrings.aoG() || key == UiStrings.aSh()
            || key == UiStrings.aSi() || key == UiStrings.aSL() || key == UiStrings.aoK()
            || key == UiStrings.aSG() || key == UiStrings.aoe())
            return ImageResources.financial;
        if (key == UiStrings.arX())
            return ImageResources.bo_kpi_scorecard;
        if (key == UiStrings.aNb() || key == UiStrings.aNH() || key == UiStrings.are())
            return ImageResources.datalabels;
        if (key == UiStrings.aTJ())
            return ImageResources.updatedataextract;
        if (key == UiStrings.asJ() || key == UiStrings.asL() || key == UiStrings.asK())
            return ImageResources.productorderdetail_211;
        if (key == UiStrings.atD())
            return ImageResources.logical;

        return null;
    }

    /// <summary>
    /// Order matters here: prompts and the welcome-page schedule come first, and
    /// ScheduleHomeWelcomeOpen copes on its own with a handle that does not exist yet.
    /// </summary>
    private void OnFormLoad(object sender, EventArgs e)
    {
        InitializeSearchPrompts();
        ScheduleHomeWelcomeOpen(MessageTexts.FQ());
        // Starts the log retention service with the value 45. The call sits before the handle
        // check, so it runs even when the first-run check is skipped.
        RalveDor.AppClasses.SystemTools.DaqiqLogRetentionService.StartOnce(45);
        // BeginInvoke needs a live window handle. Without one, or while the form is being
        // disposed, the first-run setup check is simply not queued.
        if (IsDisposed || Disposing || !IsHandleCreated)
            return;
        try
        {
            // Queued rather than called directly, so the setup check runs after the load event has
            // finished.
            BeginInvoke(new Action(ShowFirstRunSetupIfNeeded));
        }
        catch (InvalidOperationException)
        {
        }
    }

    /// <summary>
    /// Queues OpenHomeWelcomeOnce on the UI thread, or defers it until the handle exists.
    /// </summary>
    private void ScheduleHomeWelcomeOpen(string welcomeCaption)
    {
        try
        {
            if (IsDisposed || Disposing)
                return;
            // A schedule that is already pending is repeated only when the existing welcome tab is
            // missing, disposed or hidden. So a visible tab blocks a second open.
            if (_homeWelcomeOpenScheduled)
            {
                var hw = _homeWelcomeTab;
                if (hw != null && !hw.IsDisposed && hw.Visible)
                    return;
            }

            _homeWelcomeOpenScheduled = true;
            Action openAction = OpenHomeWelcomeOnce;
            if (IsHandleCreated)
            {
                BeginInvoke(openAction);
            }
            else
            {
                // The handler removes itself on first use, so a later handle re-creation does not
                // open the page again.
                EventHandler onCreated = null;
                onCreated = (_, __) =>
                {
                    HandleCreated -= onCreated;
                    if (!IsDisposed && !Disposing)
                        BeginInvoke(openAction);
                };
                HandleCreated += onCreated;
            }
        }
        catch (InvalidOperationException)
        {
            // Scheduling failed, so the flag is cleared to allow a later retry. The page is opened
            // directly only when already on the UI thread with a live handle.
            _homeWelcomeOpenScheduled = false;
            if (IsHandleCreated && !InvokeRequired && !IsDisposed && !Disposing)
                OpenHomeWelcome();
        }
    }

    /// <summary>
    /// Wraps the core open so that any exception is reported through HandleException under the UI
    /// category instead of escaping the caller.
    /// </summary>
    private void OpenHomeWelcome()
    {
        try
        {
            OpenHomeWelcomeCore();
        }
        catch (Exception ex)
        {
            HandleException(
                ex,
                DaqiqErrorCategory.Ui,
                MessageTexts.Fq(),
                MessageTexts.FR(),
                false,
                DaqiqErrorSeverity.Error,
                null);
        }
    }

    private void OpenHomeWelcomeCore()
    {
        // When FrmHomeWelcome.CanOpen() refuses, any open welcome tab is closed as well, not just
        // left in place.
        if (!FrmHomeWelcome.CanOpen())
        {
            CloseHomeWelcome();
            return;
        }

        List<FrmHomeTab.QuickActionDef> qa = GetQuickActionDefs();

        // Reuses the live instance: it refreshes the quick actions and notification summary, then
        // shows, maximizes, activates and raises it instead of creating a second tab.
        if (_homeWelcomeTab != null && !_homeWelcomeTab.IsDisposed)
        {
            _homeWelcomeTab.SetAvailableQuickActions(qa);
            _homeWelcomeTab.UpdateNotificationSummary(_notificationSnapshot);
            if (!_homeWelcomeTab.Visible)
                _homeWelcomeTab.Show();
            _homeWelcomeTab.WindowState = FormWindowState.Maximized;
            _homeWelcomeTab.Activate();
            _homeWelcomeTab.BringToFront();
            return;
        }

        _homeWelcomeTab = new FrmHomeWelcome(qa);
        // Setting MdiParent before Show makes the page open as a tab inside this window.
        _homeWelcomeTab.MdiParent = this;
        _homeWelcomeTab.Text = UiStrings.aeb();
        // Each -= before += keeps a handler from being attached twice to the same instance.
        _homeWelcomeTab.QuickActionRequested -= OnQuickActionRequested;
        _homeWelcomeTab.QuickActionRequested += OnQuickActionRequested;
        _homeWelcomeTab.NotificationCenterRequested -= OpenNotificationCenter;
        _homeWelcomeTab.NotificationCenterRequested += OpenNotificationCenter;
        // ClearHomeWelcomeTab runs when the page closes, so the field does not keep pointing at a
        // closed form.
        _homeWelcomeTab.FormClosed += ClearHomeWelcomeTab;
        _homeWelcomeTab.Show();
        // The notification summary is applied right after Show, and WindowState is set to
        // Maximized after that.
        _homeWelcomeTab.UpdateNotificationSummary(_notificationSnapshot);
        _homeWelcomeTab.WindowState = FormWindowState.Maximized;
        _homeWelcomeTab.BringToFront();
    }

    private void CloseHomeWelcome()
    {
        try
        {
            if (_homeWelcomeTab == null || _homeWelcomeTab.IsDisposed)
                return;
            // AllowProgrammaticClose is always called just before Close.
            _homeWelcomeTab.AllowProgrammaticClose();
            _homeWelcomeTab.Close();
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
        finally
        {
            // The finally block clears the field on every path, even when Close throws, so the
            // next open builds a new page.
            _homeWelcomeTab = null;
        }
    }

    /// <summary>
    /// Connects the welcome page's quick-action event to the shared navigation path, so its buttons
    /// act like other navigation.
    /// </summary>
    private void OnQuickActionRequested(string actionKey)
    {
        DispatchNavigation(actionKey);
    }

    private void ConfigureMdiTabPage(object sender, MdiTabPageEventArgs e)
    {
        // Runs for every MDI tab page, but only the two home forms are changed. Null event data or
        // a page with no content is ignored.
        if (e?.Page == null)
            return;
        if (e.Page.MdiChild is FrmHomeTab || e.Page.MdiChild is FrmHomeWelcome)
        {
            e.Page.ShowCloseButton = DefaultBoolean.True;
            // Uses the same caption that OpenHomeWelcomeCore gives the welcome form, so both home
            // forms show one tab title.
            e.Page.Text = UiStrings.aeb();
        }
    }
}
