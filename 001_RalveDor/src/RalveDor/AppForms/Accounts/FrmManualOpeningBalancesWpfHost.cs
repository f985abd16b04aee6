/*
 * Hosts an opening-balance editor in a settings form: the editor gets a callback that closes the
 * form, its tracker drives the unsaved mark, loading starts on initialization, and the editor can
 * veto closing.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using RalveDor.AppForms.Settings;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Accounts
{
    public sealed class FrmManualOpeningBalancesWpfHost : SettingsSectionHostBase
    {
        ItemEditor.OpeningBalanceControl _surface;

        protected override string PermissionKey
        {
            get
            {
                return nameof(FrmManualOpeningBalances);
            }
        }

        protected override string TitleText
        {
            get
            {
                return Localization2.UiStrings.aqY();
            }
        }

        protected override System.Windows.UIElement BuildSurface(bool canEdit)
        {
            _surface =
new
ItemEditor.OpeningBalanceControl
(
base.PR,
() =>
{
if (!base.IsDisposed
&& !base.Disposing)
{
// Close is queued rather than called inside the callback; the disposal check repeats because the
// form may be disposed before the queued call runs.
BeginInvoke(
(
Action)
(
() =>
{
if (!base.IsDisposed
&& !base.Disposing)
Close();
}
)
);
}
}
,

this
);

MelroliaUnsavedMark.Bind(this,_surface.Tracker);
return _surface;
        }

        protected override void InitializeSurfaceContent()
        {
            _surface.LoadViewAsync();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A close that is already cancelled stays cancelled; otherwise the editor decides from
            // the close reason.
            if (!e.Cancel
&& _surface!=null
&&!_surface.CanClose
(
e.CloseReason
)
)

{
e.Cancel=true;
}

base.OnFormClosing(e);
        }
    }
}
