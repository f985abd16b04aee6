using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace RalveDor.AppForms.Invoice
{
    public partial class FrmInvoicePro
    {
        /// <summary>
        /// Designer part: creates the control fields declared in FrmInvoicePro.cs and places them in
        /// the header, entry and bottom panels. Sizes, texts and events are set by the pieces that
        /// use the controls (the WPF surfaces cover the visible header and bottom).
        /// </summary>
        private void InitializeComponents()
        {
            pnlHeader = new PanelControl(); pnlEntry = new PanelControl(); pnlBottom = new PanelControl();
            detailsPanel = new PanelControl(); boxTotalInvoice = new PanelControl(); boxPrevBalance = new PanelControl();
            lblInvoiceNo = new LabelControl(); lblDate = new LabelControl(); lblCurrency = new LabelControl();
            lblAccount = new LabelControl(); lblStore = new LabelControl(); lblItem = new LabelControl();
            lblBoxTotal1 = new LabelControl(); lblBoxTotal2 = new LabelControl(); lblType = new LabelControl();
            lblQty = new LabelControl(); labelControl1 = new LabelControl(); labelControl2 = new LabelControl();
            labelControl3 = new LabelControl(); labelControl5 = new LabelControl(); labelControl6 = new LabelControl();
            txtInvoiceNo = new TextEdit(); txtItem = new TextEdit(); txtPhone = new TextEdit();
            txtAccName = new TextEdit(); txtAddress = new TextEdit(); txtNote = new MemoEdit();
            txtOriginInvoice = new ButtonEdit(); deDate = new DateEdit();
            SpnExchangeRate = new SpinEdit(); spTotalInvoice = new SpinEdit(); spPrevBalance = new SpinEdit();
            viewCurrency = new GridView(); viewAcc = new GridView(); viewStore = new GridView(); gridView1 = new GridView();
            LkpCurrency = new GridLookUpEdit(); accountLookup = new GridLookUpEdit();
            LkpStore = new GridLookUpEdit(); LkpCostCenter = new GridLookUpEdit();
            LkpCurrency.Properties.PopupView = viewCurrency; accountLookup.Properties.PopupView = viewAcc;
            LkpStore.Properties.PopupView = viewStore; LkpCostCenter.Properties.PopupView = gridView1;
            LkpType = new LookUpEdit(); LkpPayType = new LookUpEdit(); LkpSlaesType = new LookUpEdit(); LkpDefaultPriceType = new LookUpEdit();
            chkPrint = new CheckEdit(); chkQuickCash = new CheckEdit(); chkInstallments = new CheckEdit(); chkPricesIncludeTax = new CheckEdit();
            btnReturnFromInvoice = new SimpleButton(); btnInstallmentSchedule = new SimpleButton(); btnNew = new SimpleButton();
            btnSave = new SimpleButton(); btnDelete = new SimpleButton(); BtnShowArbahItems = new SimpleButton(); BtnAddAttachment = new SimpleButton();
            gridControl = new GridControl(); gridView = new GridView();
            gridControl.MainView = gridView;
            gridControl.Dock = DockStyle.Fill;

            pnlHeader.Controls.AddRange(new Control[]
            {
                lblInvoiceNo, txtInvoiceNo, lblDate, deDate, lblCurrency, LkpCurrency, SpnExchangeRate,
                lblAccount, accountLookup, lblStore, LkpStore, lblType, LkpType, labelControl1, txtAddress,
                labelControl2, txtAccName, labelControl3, txtPhone, labelControl5, LkpCostCenter, LkpPayType,
                labelControl6, LkpSlaesType, LkpDefaultPriceType, btnReturnFromInvoice, txtOriginInvoice
            });
            pnlEntry.Controls.AddRange(new Control[] { lblItem, txtItem, lblQty, BtnShowArbahItems });
            boxTotalInvoice.Controls.AddRange(new Control[] { lblBoxTotal1, spTotalInvoice });
            boxPrevBalance.Controls.AddRange(new Control[] { lblBoxTotal2, spPrevBalance });
            detailsPanel.Controls.Add(gridControl);
            pnlBottom.Controls.AddRange(new Control[]
            {
                boxTotalInvoice, boxPrevBalance, txtNote, chkPrint, chkQuickCash, chkInstallments,
                btnInstallmentSchedule, chkPricesIncludeTax, btnNew, btnSave, btnDelete, BtnAddAttachment
            });
            pnlHeader.Dock = DockStyle.Top; pnlEntry.Dock = DockStyle.Top;
            pnlBottom.Dock = DockStyle.Bottom; detailsPanel.Dock = DockStyle.Fill;

            SuspendLayout();
            Controls.Add(detailsPanel);
            Controls.Add(pnlEntry);
            Controls.Add(pnlHeader);
            Controls.Add(pnlBottom);
            Name = nameof(FrmInvoicePro);
            ResumeLayout(false);
        }
    }
}
