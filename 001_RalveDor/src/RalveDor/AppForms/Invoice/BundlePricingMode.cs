/*
 * Pricing choices for a bundle line: its normal price, free, a percent discount or a fixed-amount
 * discount.
 */
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.Utils.Menu;
using DevExpress.XtraBars;
using DevExpress.XtraEditors.DXErrorProvider;
using DevExpress.XtraEditors;
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.Preview;
using DevExpress.XtraLayout;
using Newtonsoft.Json;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using DevExpress.XtraGrid.Views.Layout;
using DevExpress.XtraReports.UI;
using DevExpress.XtraGrid.Views.Base;
using System.Data.SqlTypes;
using RalveDor.AppClasses.Backup;
using RalveDor.AppClasses.Core;
using RalveDor.AppClasses.Items;
using RalveDor.AppClasses.Items.Identity;
using RalveDor.AppClasses.Items.Measure;
using RalveDor.AppClasses.Security;
using RalveDor.AppClasses.Pharmacy;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Components;
using RalveDor.AppForms.WpfNative.EntryScreens;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Ui;
using RalveDor.AppForms.Invoice.Renderers;
using RalveDor.AppForms.Invoice.ViewModels;
using RalveDor.AppForms.Invoice.Presenters;
using RalveDor.AppForms.Invoice.Totals;
using RalveDor.AppReborts.Foater;
using RalveDor.AppReborts.Foater.Models;
using MySql.Data.MySqlClient;


namespace RalveDor.AppForms.Invoice
{
    /// <summary>
    /// No explicit numbers, so values follow declaration order: Normal 0 (the default), Free 1,
    /// PercentDiscount 2, ValueDiscount 3. Inserting or reordering members would renumber any
    /// stored values.
    /// </summary>
    public enum BundlePricingMode
    {
        Normal,             // السعر الطبيعي (لكل الوحدات)
        Free,               // مجاني
        PercentDiscount,    // خصم %
        ValueDiscount       // خصم مبلغ
    }
}
