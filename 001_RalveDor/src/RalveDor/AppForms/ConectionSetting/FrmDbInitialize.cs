using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using RalveDor.AppClasses.SystemTools;

namespace RalveDor.AppForms.ConectionSetting
{
    /// <summary>
    /// The database initialization dialog: previews and then runs the demo-data cleanup of
    /// <see cref="MelroliaDemoCleanupService"/> on the current database, with the reason the
    /// service requires. A finished cleanup asks the caller to restart the program.
    /// </summary>
    public class FrmDbInitialize : XtraForm
    {
        private readonly string _connectionString;
        private readonly bool _firstRunCompleted;
        private readonly TextBox _txtReason;
        private readonly Label _lblResult;

        public bool RestartAfterFinish { get; private set; }

        public FrmDbInitialize(string connectionString, bool firstRunCompleted)
        {
            _connectionString = connectionString;
            _firstRunCompleted = firstRunCompleted;
            Name = nameof(FrmDbInitialize);
            Text = "تهيئة قاعدة البيانات";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(560, 260);
            RightToLeft = RightToLeft.Yes;
            RightToLeftLayout = true;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new Padding(12) };
            layout.Controls.Add(new Label { Text = "سبب التهيئة:", AutoSize = true });
            _txtReason = new TextBox { Dock = DockStyle.Fill, Multiline = true, Height = 60 };
            layout.Controls.Add(_txtReason);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
            var btnPreview = new SimpleButton { Text = "معاينة", AutoSize = true };
            var btnRun = new SimpleButton { Text = "تهيئة", AutoSize = true };
            var btnClose = new SimpleButton { Text = "إغلاق", AutoSize = true };
            btnPreview.Click += (s, e) => Run(() => _lblResult.Text = MelroliaDemoCleanupService.Preview().Description);
            btnRun.Click += (s, e) => Run(RunCleanup);
            btnClose.Click += (s, e) => { DialogResult = RestartAfterFinish ? DialogResult.OK : DialogResult.Cancel; };
            buttons.Controls.AddRange(new Control[] { btnPreview, btnRun, btnClose });
            layout.Controls.Add(buttons);
            _lblResult = new Label { AutoSize = true, MaximumSize = new System.Drawing.Size(520, 0) };
            layout.Controls.Add(_lblResult);
            Controls.Add(layout);
        }

        private void RunCleanup()
        {
            if (XtraMessageBox.Show(this, "سيحذف هذا الإجراء البيانات التجريبية من قاعدة البيانات الحالية. متابعة؟", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            DemoCleanupResult result = MelroliaDemoCleanupService.Clean(_txtReason.Text);
            _lblResult.Text = result.Description;
            RestartAfterFinish = true;
        }

        private void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _lblResult.Text = ex.Message;
            }
        }
    }
}
