/*
 * Builds a right-to-left WPF campaign panel in code and runs a WhatsApp offer campaign through
 * WhatsAppCampaignService. The segment box lists every CampaignSegmentKind value. The preview
 * button asks the service for that segment's audience, fills the grid and keeps the result in
 * _preview. The send button passes that stored preview's recipients and exclusion counts to the
 * automated send. The host calls InitializeSurface to set the send permission and the starting
 * tab, and listens to HelpRequested.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RalveDor.AppClasses.Sharing;
using RalveDor.Permission;

namespace RalveDor.AppForms.Sharing
{
    /// <summary>
    /// WhatsApp campaigns hosted by FrmWhatsAppCampaignsHub: choose a segment, preview its
    /// audience and send the offer through WhatsAppCampaignService.
    /// </summary>
    public sealed class WhatsAppCampaignsWpfSurface : UserControl
    {
        private readonly TabControl _tabs = new TabControl();
        private readonly ComboBox _segment = new ComboBox { MinWidth = 200, Margin = new Thickness(4) };
        private readonly TextBox _title = new TextBox { MinWidth = 240, Margin = new Thickness(4) };
        private readonly TextBox _body = new TextBox { AcceptsReturn = true, MinHeight = 80, Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
        private readonly DataGrid _recipients = new DataGrid { AutoGenerateColumns = true, IsReadOnly = true, Margin = new Thickness(4) };
        private readonly TextBlock _status = new TextBlock { Margin = new Thickness(6) };
        private readonly Button _send = new Button { Content = "إرسال", MinWidth = 100, Margin = new Thickness(4) };
        /// <summary>
        /// Last audience loaded by ReloadActiveTab. Send uses it as it is, so a segment change made
        /// after a preview has no effect on sending until the preview is loaded again.
        /// </summary>
        private CampaignAudiencePreview _preview;

        /// <summary>
        /// Raised by the question-mark button. The surface shows no help itself; the host decides
        /// what happens.
        /// </summary>
        public event Action HelpRequested;

        public WhatsAppCampaignsWpfSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            // The box holds the enum values themselves, and ReloadActiveTab casts them back from
            // SelectedItem. Selecting index 0 means a segment is already chosen before the user
            // touches the box.
            _segment.ItemsSource = Enum.GetValues(typeof(CampaignSegmentKind));
            _segment.SelectedIndex = 0;
            var preview = new Button { Content = "معاينة الجمهور", MinWidth = 110, Margin = new Thickness(4) };
            var help = new Button { Content = "?", MinWidth = 30, Margin = new Thickness(4) };
            preview.Click += (s, e) => ReloadActiveTab();
            _send.Click += (s, e) => Send();
            help.Click += (s, e) => HelpRequested?.Invoke();

            var bar = new WrapPanel();
            bar.Children.Add(_segment);
            bar.Children.Add(_title);
            bar.Children.Add(preview);
            bar.Children.Add(_send);
            bar.Children.Add(help);
            // In the DockPanel the bar and body dock to the top and the status docks to the
            // bottom. The grid is added last, so it fills the space that is left.
            var campaign = new DockPanel();
            DockPanel.SetDock(bar, Dock.Top);
            DockPanel.SetDock(_body, Dock.Top);
            DockPanel.SetDock(_status, Dock.Bottom);
            campaign.Children.Add(bar);
            campaign.Children.Add(_body);
            campaign.Children.Add(_status);
            campaign.Children.Add(_recipients);
            _tabs.Items.Add(new TabItem { Header = "حملة عروض", Content = campaign });
            Content = _tabs;
        }

        public void InitializeSurface(System.Windows.Forms.IWin32Window owner, PermissionRecord permission, int tabIndex)
        {
            // Sending is allowed only with a permission record that grants CanAdd, and a null
            // record disables it. Preview stays available either way.
            _send.IsEnabled = permission != null && permission.CanAdd;
            SelectTab(tabIndex);
        }

        public void SelectTab(int tabIndex)
        {
            // Indexes outside the tab list are ignored. With the single campaign tab, only 0
            // selects anything.
            if (tabIndex >= 0 && tabIndex < _tabs.Items.Count) _tabs.SelectedIndex = tabIndex;
        }

        public void ReloadActiveTab()
        {
            _preview = WhatsAppCampaignService.BuildAudiencePreview((CampaignSegmentKind)_segment.SelectedItem);
            _recipients.ItemsSource = _preview.EligibleRecipients;
            // Shown as eligible over total; for example, 120 eligible out of 150 segment customers
            // gives "120 / 150".
            _status.Text = _preview.EligibleRecipients.Count + " / " + _preview.TotalSegmentCustomers;
        }

        private void Send()
        {
            // A send made before any preview loads the current segment first, so _preview is not
            // null.
            if (_preview == null) ReloadActiveTab();
            OverdueReminderOutcome outcome = WhatsAppCampaignService.SendCampaignAutomated(
                _preview.EligibleRecipients, _preview.Segment, _title.Text, _body.Text, null, null,
                _preview.ExcludedMissingPhoneCount, _preview.ExcludedOptOutCount);
            // Reports sent over matched, taken from the service's outcome.
            _status.Text = outcome.Sent + " / " + outcome.TotalMatched;
        }
    }
}
