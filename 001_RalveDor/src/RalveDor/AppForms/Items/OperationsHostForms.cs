/*
 * Supplies the host forms for the restaurant, warranty, workshop and pharmacy screens. Each passes
 * a form name and an Arabic/English title to PlainSurfaceHostForm and overrides BuildSurface to
 * return the WPF content. Some hosts build a dedicated surface and hand it the base's CanEdit
 * flag; the rest wrap one service call in a ServiceList. A ServiceList receives a delegate, not
 * data, so the service runs only when the base list invokes it. The prescription host adds a
 * number field whose text the delegate reads each time it runs.
 */
using System;
using System.Windows.Controls;
using ItemEditor;
using RalveDor.AppClasses.Pharmacy;
using RalveDor.AppClasses.Restaurant;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.Items
{
    // The screens the navigation opens for restaurant, workshop, warranty and pharmacy that the
    // first commit lacks: each hosts the surface beside it, or the plainest list its service gives.

    public sealed class FrmRestaurantTablesWpfHost : PlainSurfaceHostForm
    {
        /// <summary>
        /// The form name passed is nameof, so it is the class name itself.
        /// </summary>
        public FrmRestaurantTablesWpfHost()
            : base(nameof(FrmRestaurantTablesWpfHost), MyStr.s("الطاولات", "Tables")) { }

        protected override System.Windows.UIElement BuildSurface() => new TableMapControl(CanEdit);
    }

    public sealed class FrmRestaurantKitchenWpfHost : PlainSurfaceHostForm
    {
        public FrmRestaurantKitchenWpfHost()
            : base(nameof(FrmRestaurantKitchenWpfHost), MyStr.s("شاشة المطبخ", "Kitchen")) { }

        /// <summary>
        /// The kitchen board is read through a static service method each time the delegate runs.
        /// </summary>
        protected override System.Windows.UIElement BuildSurface() =>
            new ServiceList(MyStr.s("طلبات المطبخ", "Kitchen orders"), () => MelroliaRestaurantOrderService.GetKitchenBoard());
    }

    public sealed class FrmRestaurantReportsWpfHost : PlainSurfaceHostForm
    {
        public FrmRestaurantReportsWpfHost()
            : base(nameof(FrmRestaurantReportsWpfHost), MyStr.s("تقارير المطعم", "Restaurant reports")) { }

        /// <summary>
        /// The range runs from the first day of the current month to today; on the 17th it covers
        /// days 1 through 17.
        /// </summary>
        protected override System.Windows.UIElement BuildSurface() =>
            new ServiceList(MyStr.s("المبيعات حسب الصنف هذا الشهر", "Sales by item this month"),
                () => MelroliaRestaurantReportsService.ByItem(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today));
    }

    public sealed class FrmWarrantyTrackingWpfHost : PlainSurfaceHostForm
    {
        public FrmWarrantyTrackingWpfHost()
            : base(nameof(FrmWarrantyTrackingWpfHost), MyStr.s("تتبع الضمان", "Warranty tracking")) { }

        protected override System.Windows.UIElement BuildSurface() => new global::App.WarrantyViews.WarrantyView(CanEdit);
    }

    public sealed class FrmWorkshopRepairOrderWpfHost : PlainSurfaceHostForm
    {
        /// <summary>
        /// Unlike the restaurant and warranty hosts, this host and the ones after it pass a literal
        /// form name without the WpfHost suffix.
        /// </summary>
        public FrmWorkshopRepairOrderWpfHost()
            : base("FrmWorkshopRepairOrder", MyStr.s("أوامر الإصلاح", "Repair orders")) { }

        protected override System.Windows.UIElement BuildSurface() => new WorkshopRepairOrderWpfSurface(CanEdit);
    }

    public sealed class FrmWorkshopWipReportWpfHost : PlainSurfaceHostForm
    {
        public FrmWorkshopWipReportWpfHost()
            : base("FrmWorkshopWipReport", MyStr.s("أعمال تحت التنفيذ", "Work in progress")) { }

        protected override System.Windows.UIElement BuildSurface() => new WorkshopWipReportWpfSurface();
    }

    public sealed class FrmPharmacyPatientDoctorWpfHost : PlainSurfaceHostForm
    {
        public FrmPharmacyPatientDoctorWpfHost()
            : base("FrmPharmacyPatientDoctor", MyStr.s("المرضى والأطباء", "Patients and doctors")) { }

        protected override System.Windows.UIElement BuildSurface() => new PharmacyPatientDoctorWpfSurface(CanEdit);
    }

    public sealed class FrmPharmacyInsuranceClaimWpfHost : PlainSurfaceHostForm
    {
        public FrmPharmacyInsuranceClaimWpfHost()
            : base("FrmPharmacyInsuranceClaim", MyStr.s("مطالبات التأمين", "Insurance claims")) { }

        /// <summary>
        /// A new insurance service instance is created each time the delegate runs.
        /// </summary>
        protected override System.Windows.UIElement BuildSurface() =>
            new ServiceList(MyStr.s("المطالبات المعلقة", "Pending claims"), () => new MelroliaPharmacyInsuranceService().GetPendingClaims());
    }

    /// <summary>Prescriptions: look one up by its number through the prescription service.</summary>
    public sealed class FrmPharmacyPrescriptionWpfHost : PlainSurfaceHostForm
    {
        public FrmPharmacyPrescriptionWpfHost()
            : base("FrmPharmacyPrescription", MyStr.s("الوصفات الطبية", "Prescriptions")) { }

        protected override System.Windows.UIElement BuildSurface()
        {
            // Declared before the list because the delegate captures the variable. It stays null
            // until the FormKit.Field call below assigns it, and a null or blank number makes the
            // delegate return null without querying.
            TextBox number = null;
            ServiceList list = null;
            list = new ServiceList(MyStr.s("الوصفة", "Prescription"), () =>
            {
                string no = number?.Text.Trim();
                if (string.IsNullOrEmpty(no)) return null;
                PharmacyPrescriptionDto found = new MelroliaPharmacyPrescriptionService().GetPrescriptionByNo(no);
                // A match is wrapped in a one-element array so the list shows it as a single row;
                // no match yields null.
                return found == null ? null : new[] { found };
            });
            // The out parameter fills the captured variable, so later loads read this box's text.
            list.AddField(FormKit.Field(MyStr.s("رقم الوصفة", "Prescription number"), out number));
            return list;
        }
    }

    /// <summary>A titled list of what one service call returns.</summary>
    internal sealed class ServiceList : PlainListSurface
    {
        public ServiceList(string title, Func<object> load) : base(title, load) { }

        /// <summary>
        /// Makes the field 240 wide, left-aligned and 40 below the top of grid row 2, then adds it
        /// to the surface.
        /// </summary>
        public void AddField(System.Windows.FrameworkElement field)
        {
            field.Width = 240;
            field.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            field.Margin = new System.Windows.Thickness(0, 40, 0, 0);
            SetRow(field, 2);
            Children.Add(field);
        }
    }
}
