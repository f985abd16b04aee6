/*
 * Hosts a WPF voucher-entry surface in a settings-style host form. BuildSurface creates the
 * surface from SanadId, DefaultAccountId and DefaultSanadType, and InitializeSurfaceContent then
 * initializes it and wires a close guard to its change tracker and save. BuildSurface must run
 * first, because InitializeSurfaceContent dereferences the surface without a null check.
 */
using System.Windows;
using RalveDor.AppForms.Settings;

namespace RalveDor.AppForms.Sanadat;

public class FrmSanadQuickWpfHost
    : SettingsSectionHostBase
{
    public int SanadId { get; set; }
    public int DefaultAccountId { get; set; }
    public int DefaultSanadType { get; set; } = 2;

    private SanadQuickWpfSurface? _surface;

    protected override string PermissionKey =>
        global::Localization2.UiStrings.agz();

    protected override string TitleText
    {
        get
        {
            // A SanadId of zero or less selects the new-voucher titles. A positive id selects the
            // existing-voucher titles. In both cases, type 1 picks one string and any other type
            // picks the other.
            if (SanadId <= 0)
            {
                return DefaultSanadType == 1
                    ? global::Localization2.UiStrings.OO()
                    : global::Localization2.UiStrings.EX();
            }

            return DefaultSanadType == 1
                ? global::Messages.MessageTexts.BAp()
                : global::Messages.MessageTexts.BAP();
        }
    }

    protected override UIElement BuildSurface(bool canEdit)
    {
        _surface = new SanadQuickWpfSurface(this, PR, DefaultSanadType)
        {
            InitialSanadId = SanadId,
            DefaultAccountId = DefaultAccountId
        };
        // Titles raised after the form is disposed, and blank titles, are ignored, so the caption
        // keeps its last real value.
        _surface.TitleChanged += title => { if (!IsDisposed && !string.IsNullOrWhiteSpace(title)) Text = title; };
        return _surface;
    }

    protected override void InitializeSurfaceContent()
    {
        _surface!.InitializeSurface();
        WpfNative.FormKit.WireCloseGuard(this, _surface.Tracker, () => _surface.TrySave());
    }

    public void InitEditSanadFromOutside(int sanadId)
    {
        // Before the surface exists, the id is only stored. BuildSurface later passes it in as
        // InitialSanadId.
        if (_surface == null)
        {
            SanadId = sanadId;
            return;
        }

        // Once the surface exists, SanadId changes only when the surface reports that it opened
        // the voucher. A refused open leaves the previous id in place.
        if (_surface.OpenVoucherFromOutside(sanadId))
            SanadId = sanadId;
    }
}
