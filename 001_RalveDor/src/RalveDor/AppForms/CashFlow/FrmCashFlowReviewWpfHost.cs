/*
 * Supplies a cash-flow review WPF view to its settings-section base class, along with the
 * permission key and title text, and then starts the view's own initialization.
 */
using System.Windows;
using AiTopicModels;
using RalveDor.AppForms.Settings;
using RalveDor.Classes;
using Localization2;

namespace RalveDor.AppForms.CashFlow
{
    public sealed class FrmCashFlowReviewWpfHost : SettingsSectionHostBase
    {
        /// <summary>
        /// Assigned only in BuildSurface, so InitializeSurfaceContent needs BuildSurface to have
        /// run first.
        /// </summary>
        private CashFlowReviewView _surface;
        /// <summary>The application's alert service, which the review view shows its messages through.</summary>
        private readonly ClsMain _dialogService = ClsMain.Instance;

        protected override string PermissionKey => UiStrings.CashFlowPermissionKey();
        protected override string TitleText => UiStrings.CashFlowTitle();

        protected override UIElement BuildSurface(bool canEdit)
        {
            // Each build creates a fresh view that gets the same shared alert service.
            _surface = new CashFlowReviewView(_dialogService);
            return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.InitializeAsync();
        }
    }
}
