/*
 * Sets the fixed Arabic captions and symbol glyphs for the welcome screen's titles and info rows,
 * then fills the quick-access cards with their defaults. It also releases the designer's
 * components when the form is disposed.
 */
using RalveDor;
using RalveDor.AppForms;
using DevExpress.LookAndFeel;
using DevExpress.UserSkins;
using DevExpress.Skins;
using DevExpress.XtraEditors;
using System.Windows.Forms;

namespace RalveDor.AppForms.Home
{
    public partial class FrmHomeWelcome : XtraForm
    {
        private void ApplyLocalizedTexts()
        {
            lblSystemName.Text = "نظام الحساب الذكي";
            lblSystemDescription.Text = "إدارة الحسابات والفواتير بسهولة ودقة";
            lblQuickTitle.Text = "الوصول السريع";
            lblQuickTitleIcon.Text = "✦";
            lblQuickSubtitle.Text = "اختر ما تريد فتحه";
            lblInfoTitle.Text = "معلومات الشركة";
            lblInfoTitleIcon.Text = "⮞";
            lblClockTitle.Text = "الساعة والتاريخ";
            lblClockTitleIcon.Text = "⏱";
            lblClockHint.Text = "الوقت الحالي للنظام";

            lblInfoCompanyIcon.Text = "⮞";
            lblInfoActivityIcon.Text = "⏱";
            lblInfoAddressIcon.Text = "⌂";
            lblInfoPhoneIcon.Text = "☎";
            lblInfoEmailIcon.Text = "✉";
            lblInfoCurrencyIcon.Text = "$";

            // Runs after the titles and icons have their text, as the last step of setting texts.
            ApplyDefaultQuickCards();
        }

        /// <summary>
        /// Disposes the designer components only on an explicit dispose, then lets the base form
        /// release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
