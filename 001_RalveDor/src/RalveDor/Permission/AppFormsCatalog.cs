/*
 * Holds the catalog of screens and reports that permissions are granted on, each a
 * PermissionCatalogEntry with a key, group, title, area and sort position. BuildEntries takes the
 * fixed list from StaticKnownEntries first, then adds Frm or Xrp form and report types found by
 * reflection in the running assembly, deriving their group, title and area from the lookup tables
 * and name rules below. The merged list is built lazily on first use of AllEntries or the key
 * index, held in two static caches guarded by SyncRoot, and rebuilt only after InvalidateCache.
 * TryGet, NormalizeKey and GetOrCreate trim keys, compare them ignoring case and treat hidden keys
 * as absent.
 */
using DevExpress.Data.NetCompatibility.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraReports.UI;

namespace RalveDor.Permission
{
    public static class AppFormsCatalog
    {
        /// <summary>Keys the main windows name (NavigationRouter, FrmHomeTab); kept as their own names.</summary>
        public const string HubCustomerAdd = nameof(HubCustomerAdd);
        /// <summary>
        /// Each value equals its own identifier through nameof, so renaming a constant changes the
        /// key it stores. None of these keys appears in StaticKnownEntries, and discovery only
        /// takes types named with Frm or Xrp, so TryGet reports them missing and GetOrCreate builds
        /// a fresh, uncached entry for them on each call.
        /// </summary>
        public const string HubDoctorAdd = nameof(HubDoctorAdd);
        public const string HubSupplierAdd = nameof(HubSupplierAdd);
        public const string ReportDisclosureCatalog = nameof(ReportDisclosureCatalog);
        public const string SectorClientManagement = nameof(SectorClientManagement);
        public const string SectorLeases = nameof(SectorLeases);
        public const string SectorProjects = nameof(SectorProjects);
        public const string SectorRestaurantKitchen = nameof(SectorRestaurantKitchen);
        /// <summary>Key of the cost-center apply screen (PermissionService names it; kept as its own name).</summary>
        public const string Form_Finance_CostCenterApply = nameof(Form_Finance_CostCenterApply);
        /// <summary>
        /// The leading 'Form' is not the Frm prefix that DeriveDisplayTitle strips, so a title
        /// derived for this key keeps the whole name: the split gives 'Form Templates Estimation',
        /// and only 'Templates' is one of the words TranslateKnownWords replaces.
        /// </summary>
        public const string FormTemplatesEstimation = nameof(FormTemplatesEstimation);
        /// <summary>Key of the company performance quick view (DaqiqCompanyFinancialPrivacyService names it; kept as its own name).</summary>
        public const string Form_DaqiqCompanyPerformanceQuickView = nameof(Form_DaqiqCompanyPerformanceQuickView);

        /// <summary>
        /// Single lock for both caches. Every read and reset of _entries and _entriesByKey happens
        /// inside it, so a build started by one thread is seen complete by the next, and
        /// BuildEntries, with its reflection scan, runs once after each reset however many threads
        /// ask at the same time.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// Sorted catalog; null until first built and again after InvalidateCache. This class
        /// assigns it whole and never edits it afterwards, so a list already handed out by
        /// AllEntries keeps its contents after a rebuild.
        /// </summary>
        private static List<PermissionCatalogEntry> _entries;
        /// <summary>
        /// Case-insensitive index over _entries, built lazily by EntriesByKey once the list exists.
        /// It must be reset together with _entries, as InvalidateCache does, or lookups would keep
        /// returning entries from the previous build.
        /// </summary>
        private static Dictionary<string, PermissionCatalogEntry> _entriesByKey;

        /// <summary>
        /// Sort rank per group name, read through GroupOrderOf as the second key of the catalog
        /// order after Area. Lower numbers sort first; a name missing here ranks 999, the same as
        /// the catch-all group that ends DetectGroupFromKey. Several names share a number, and
        /// groups of equal rank are not kept apart: their entries sort among each other by
        /// ItemOrder alone, so two groups ranked 107 interleave in insertion order.
        /// </summary>
        private static readonly Dictionary<string, int> GroupOrderMap =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
            {
                ["تسجيل الدخول"] = 10,
                ["الإدارة العامة"] = 20,
                ["المبيعات والمشتريات"] = 30,
                ["المستودعات"] = 40,
                ["المقاولات والمقاولين"] = 50,
                ["فرع السباكة والبرادات"] = 55,
                ["الموظفين والخدمات"] = 60,
                ["شؤون الموظفين"] = 65,
                ["الوثائق"] = 70,
                ["حجز الوثائق"] = 75,
                ["إقرار الوثائق"] = 78,
                ["لوحة التحكم والتقارير"] = 90,
                ["الحسابات الخارجية"] = 100,
                ["إدارة الصندوق والخزينة"] = 105,
                ["مراكز التكلفة"] = 107,
                ["الحسابات الداخلية"] = 107,
                ["الطباعة والتقارير"] = 108,
                ["المالية والمحاسبة"] = 110,
                ["المستخدمين والصلاحيات"] = 120,
                ["سجل حركات النظام"] = 130,
                ["الإعدادات العامة"] = 140,
                ["المنتجات المعلوماتية"] = 150,
                ["إدارة النظام"] = 160,
                ["إدارة التحسينات"] = 170,
                ["المشاريع"] = 180,
                ["شؤون الشركة"] = 190,
                ["أخرى"] = 195,
                ["أدوات"] = 200,
                ["الموظفين"] = 30,
                ["المشتريات"] = 50,
                ["المبيعات"] = 50,
                ["الفواتير"] = 120,
                ["بحث الفواتير"] = 130,
                ["التقارير"] = 140,
                ["الحسابات"] = 130,
                ["الخزينة"] = 150,
                ["الرواتب"] = 150,
                ["السلفيات والقروض"] = 120,
                ["عام"] = 999
            };

        /// <summary>
        /// Keys that DetectAreaFromKeyAndGroup puts in the Documents area whatever group is passed
        /// with them. DetectGroupFromKey also gives these keys fixed groups by name, unless
        /// GroupOverrideMap names them first, and sends the rest to the same group that the
        /// Documents, CallManagement and Plumbing namespace rule returns.
        /// </summary>
        private static readonly HashSet<string> DocumentKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FrmReportTemplateBuilder",
            "FrmReportTemplates",
            "FrmPackingTypes",
            "FrmContainers",
            "FrmBackup",
            "FrmLastMonthCash",
            "FrmFixedAssets",
            "FrmDecisionValue",
            "FrmUpperSide",
            "FrmSideBar",
            "FrmDocuments",
            "FrmDocumentActivity",
            "FrmDocumentExecutionShell",
            "FrmDocumentsAlt",
            "FrmCostBearers",
            "FrmDocumentAssets",
            "FrmMyDocumentAssignments",
            "FrmMyDocumentRequests"
        };

        /// <summary>
        /// Names that discovery skips even when they pass the type and prefix checks.
        /// IsCandidateFormType looks them up by Type.Name, the class name without its namespace,
        /// ignoring case; some names here are also in HiddenPermissionKeys, which filters them a
        /// second time.
        /// </summary>
        private static readonly HashSet<string> ExcludedDiscoveryKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Tests_Pipeline_Temp.Form1",
            "TestSplashScreen.Form1",
            "TestRibbonTabsMove.Form1",
            "TestAccordionControl.Form1",
            "TestAccordionBar.Form1",
            "FormATest.Form1",
            "DxTestCalculator.Form1",
            "Call.Form1",
            "FrmOne",
            "FrmOneDocumentsTest",
            "FrmTest3",
            "FrmItems",
            "FrmItemsListings",
            "FrmAccountsTree",
            "Izer.Form1",
            "القيود المحاسبية",
            "Employee.FrmEmployees",
            "Employee.FrmVacationTypes",
            "Employee.FrmEmployeeContracts",
            "FrmSalaryAccount",
            "FrmWikiaRelations",
            "FrmAccountsCenter",
            "Employee.FrmGlobalSalaryTransfer",
            "FrmManagementRight",
            "Documents.FrmDocumentPreview",
            "FrmUnifiedVoucher",
            "FrmAccounts",
            "FrmSystemPrinting.FrmChangeCurrency",
            "FrmSystemPrinting.FrmNumericUpDownFormatString",
            "FrmSystemPrinting.FrmFindDialog",
            "FrmSystemPrinting.FrmProgress",
            "FrmSystemPrinting.FrmRepositoryItemComboBox",
            "FrmSystemPrinting.FrmControlProperties",
            "FrmSystemPrinting.FrmMain",
            "FrmSystemPrinting.FrmSelectCssStyle",
            "FrmSystemPrinting.FrmReportEdit",
            "FrmSystemPrinting.FrmStyleEditor",
            "FrmSystemPrinting.FrmExceptionViewer",
            "FrmSystemPrinting.FrmChangeHighlighting",
            "FrmSystemPrinting.FrmRichTextEditor",
            "FrmSystemPrinting.FrmHeaderFooterEdit",
            "FrmSystemPrinting.FrmReplaceDialog",
            "ClsEmployee",
            "DocumentWindowLifecycle"
        };

        /// <summary>
        /// Keys removed everywhere: BuildEntries drops them from both sources, TryGet and
        /// NormalizeKey treat them as unknown, IsDisplayablePermissionKey rejects them and
        /// discovery skips types with these names. Matching ignores case after trimming, so '
        /// frmone ' counts as hidden.
        /// </summary>
        private static readonly HashSet<string> HiddenPermissionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FrmOne",
            "FrmOneDocumentsTest",
            "FrmTest3",
            "FrmItems",
            "FrmItemsListings",
            "FrmAccountsTree",
            "FrmOneDocTest",
            "FrmSpeedSupply",
            "FrmTestNoLayout",
            "FrmTestSaveNoLayout",
            "FrmTestLayout",
            "FrmTestAsyncCancel",
            "FrmTestDialogs",
            "Call.TestCall",
            "FrmJournalEntry",
            "التقارير الموحدة",
            "القيود المحاسبية",
            "القيود",
            "المراكز الربحية/التكلفة",
            "FrmDocumentPreview",
            "FrmAccounts",
            "FrmUnifiedVoucher"
        };

        /// <summary>
        /// Keys reported by IsFeatureOnlyPermissionKey. Unlike hidden keys they stay in the
        /// catalog: all four are in StaticKnownEntries and nothing in this class filters them out.
        /// </summary>
        private static readonly HashSet<string> FeatureOnlyPermissionKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "FrmDirectPayment",
            "FrmPaymentAddenda",
            "السندات",
            "سندات"
        };

        /// <summary>
        /// Titles that DeriveDisplayTitle returns before any word splitting, so they apply to
        /// discovered types and to entries built by GetOrCreate; static entries bring their own
        /// titles and never pass through this map. A title here that holds Latin letters or simply
        /// repeats the key makes a discovered type fail IsArabicDisplayTitle, so that type is left
        /// out of the catalog.
        /// </summary>
        private static readonly Dictionary<string, string> TitleOverrideMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["FrmLogin"] = "تسجيل الدخول",
            ["قيود إعادة تصنيف الحسابات الداخلية"] = "مركز تكلفة للقيود",
            ["FrmSetUpPrinter"] = "طباعة",
            ["FrmXtraReport"] = "معاينة و طباعة",
            ["FrmPrintPermissions"] = "تعيينات الطباعة",
            ["FrmBalanceAdjustmentHelper"] = "تسوية دليل الحسابات",
            ["FrmEditBankAccounts"] = "تعديل الحسابات البنكية",
            ["FrmBankAccounts"] = "المصارف",
            ["FrmCBSReport"] = "التقارير الموحدة",
            ["FrmsetUpReportting"] = "تخصيص التقارير",
            ["FrmCompanyUsersAndRoles"] = "إدارة المستخدمين والصلاحيات",
            ["FrmMasrofat"] = "المشتريات",
            ["FrmMasrofatListing"] = "المشتريات",
            ["FrmDout"] = "المبيعات",
            ["FrmDoutListing"] = "المبيعات",
            ["ClsLoan"] = "السلفيات والقروض",
            ["EmployeeClass"] = "الموظفين",
            ["EmployeeClass.ClsEmployee"] = "الموظفين",
            ["FrmAbout"] = "حول البرنامج",
            ["FrmAccountsIDataManager"] = "إدارة الحسابات",
            ["FrmAccount"] = "حساب",
            ["FrmAccountsDepartment"] = "قسم الحسابات",
            ["FrmAddProject"] = "إضافة مشروع",
            ["FrmAddStore"] = "إضافة مستودع",
            ["FrmPrintPermission"] = "صلاحية الطباعة",
            ["FrmAddUnit"] = "إضافة وحدة",
            ["FrmAggregateAccounts"] = "الحسابات المجمعة",
            ["FrmReportFilter"] = "فلتر التقرير",
            ["FrmEmployeeContracts"] = "عقود العمل",
            ["FrmCompanyActivityLog"] = "سجل حركات الشركة",
            ["FrmGlobalSalaryTransfer"] = "الحوالة الشاملة",
            ["FrmDocumentRequestApproval"] = "إقرار طلبات حجز الوثائق",
            ["FrmCompanyPersonnel"] = "موظفين الشركة",
            ["FrmHomePage"] = "الرئيسية",
            ["FrmDocumentApproval"] = "اعتماد الوثائق",
            ["FrmDocumentBirDecision"] = "قرار البيع (BIR)",
            ["FrmAdvancedPaymentBond"] = "سند الدفع على حساب",
            ["FrmAdvancedReceiptBond"] = "سند القبض على حساب",
            ["FrmIncome"] = "الميزانية",
            ["FrmSellerAccountOpeningBalances"] = "الرصيد الافتتاحي لحسابات البائعين",
            ["FrmSelectData"] = "تحديد البيانات",
            ["FrmEditAccount"] = "تعديل الحساب",
            ["FrmCall"] = "المكالمات",
            ["FrmDashboards"] = "لوحات المعلومات",
            ["FrmDocumentRequest"] = "طلب حجز الوثائق",
            ["FrmPurchaseRefundInvoices"] = "فواتير مرتجع مشتريات",
            ["FrmDocumentsDoutInvoices"] = "فاتورة مبيعات",
            ["FrmDocumentsExpenseRefundInvoices"] = "فاتورة مرتجع مصروف",
            ["FrmDocumentsDoutRefundInvoices"] = "فواتير المرتجع",
            ["FrmSalesRefundInvoices"] = "فواتير مرتجع مبيعات",
            ["FrmSuppliesByStagesDetails"] = "تفاصيل التوريد حسب المراحل",
            ["FrmAccountMovements"] = "حركة حساب",
            ["FrmAcceptMsgs"] = "قبول الرسائل",
            ["FrmDocumentViewAll3"] = "عرض كل الوثائق 3",
            ["FrmDocumentViewAllIDataManager"] = "عرض كل الوثائق (iData)",
            ["FrmDocumentRequestsIDataManager"] = "طلبات حجز الوثائق (iData)",
            ["FrmStaff"] = "الدعاوي",
            ["FrmEmployeeInfo"] = "معلومات الموظف",
            ["FrmDocumentsInvoices"] = "فواتير الرواتب",
            ["FrmDocumentsSalariesPayments"] = "سندات الرواتب",
            ["FrmDocumentsPartialSalaryPayments"] = "سندات رواتب جزئية",
            ["FrmVacationTypes"] = "نوع الإجازة",
            ["FrmDouts"] = "المستودعات",
            ["FrmReportTemplateBuilder"] = "الطباعة",
            ["FrmReportTemplates"] = "قوالب الطباعة",
            ["FrmInvoicesDetailsPrinting"] = "بحث الفواتير",
            ["FrmInvoicesDetailsPrinting2"] = "بحث الفواتير",
            ["FrmTestsSpeed"] = "اختبار السرعة",
            ["FrmAccountAddition"] = "الإضافة",
            ["FrmAccEstiablish"] = "المؤسسات والشركات",
            ["FrmEmployeeLedger"] = "دفتر الموظفين",
            ["FrmAdjustments"] = "قيود الموازنة",
            ["FrmSalesIDataManager"] = "منصة المبيعات",
            ["FrmSales"] = "المبيعات",
            ["FrmMarketingGroupsCustomer"] = "مجموعة مبيعات عملاء",
            ["FrmSuppliesByGroup"] = "التوريد حسب المجموعة",
            ["FrmSuppliesByGroupDetails"] = "تفاصيل التوريد حسب المجموعة",
            ["FrmSuppliesByStages"] = "التوريد حسب المراحل",
            ["FrmExpenseInvoices"] = "فاتورة  مصروف",
            ["FrmDocumentsRevenueInvoices"] = "فاتورة عائدات",
            ["FrmDocumentsRevenueRefundInvoices"] = "فاتورة مرتجع عائدات",
            ["FrmProductionInvoices"] = "فاتورة إنتاج",
            ["FrmExportInvoices"] = "فاتورة تصدير",
            ["FrmLowerBond"] = "سندات توزيع البرادات",
            ["FrmInvoices"] = "الفواتير",
            ["FrmPackingTypes"] = "أنواع التعبئة",
            ["FrmContainers"] = "عبوات",
            ["FrmBackup"] = "النسخ الاحتياطي",
            ["FrmBalances2"] = "ميزان المراجعة",
            ["FrmRevenues"] = "الأرباح و الخسائر",
            ["FrmAccDetails"] = "تفاصيل الحسابات",
            ["FrmAccountingMovements"] = "الحركات المحاسبية",
            ["FrmLastMonthCash"] = "الصندوق آخر الشهر",
            ["FrmFixedAssets"] = "المصاريف الرأسمالية",
            ["FrmStatisticalReport"] = "تقرير إحصائي إيداع",
            ["FrmVaults"] = "الخزائن",
            ["Call.TestCall"] = "Call.TestCall",
            ["FrmCompanyTerms"] = "شروط الشركة",
            ["FrmCompanyInfo"] = "معلومات الشركة",
            ["FrmCustomerData"] = "بيانات الزبون",
            ["ClsSql"] = "واجهة SQL",
            ["FrmDecisionValue"] = "تسجيل قيمة البيع",
            ["FrmUpperSide"] = "الواجهة الأساسية",
            ["FrmSideBar"] = "القائمة الجانبية",
            ["FrmServices"] = "الخدمات",
            ["FrmAccountPartners"] = "أطراف الحساب",
            ["FrmTestLayout"] = "FrmTestLayout",
            ["FrmTestAsyncCancel"] = "FrmTestAsyncCancel",
            ["FrmTestDialogs"] = "FrmTestDialogs",
            ["FrmJournalEntry"] = "قيد محاسبي",
            ["FrmtestPackage"] = "حزمة تجريبية",
            ["FrmDocuments"] = "لوحة التحكم والتقارير",
            ["FrmDocumentActivity"] = "حركة الوثيقة",
            ["FrmDocumentExecutionShell"] = "واجهة",
            ["FrmDocumentsAlt"] = "طرق عرض الوثائق البديلة",
            ["FrmDepartments"] = "الأقسام",
            ["FrmDepartment"] = "تفاصيل القسم",
            ["FrmCostBearers"] = "المشاريع",
            ["FrmDocumentAssets"] = "سُجّل الموجودات",
            ["FrmMyDocumentAssignments"] = "تعييناتي من الوثائق",
            ["FrmMyDocumentRequests"] = "طلبات حجز الوثائق الخاصة بي",
            ["FrmPermissions"] = "صلاحية",
            ["FrmItemsGroups"] = "مجموعة المواد",
            ["FrmItemSpendings"] = "موازنة المواد",
            ["FrmAccountUnits"] = "الحسابات",
            ["FrmCountryName"] = "اسم الدولة (اسم الدولة نفسها)",
            ["FrmCurrencies"] = "العملة",
            ["FrmCheckPrinterInfo"] = "بيانات الطابعة",
            ["FrmSalesPriceList"] = "قائمة أسعار المبيعات",
            ["FrmAccounts"] = "FrmAccounts",
            ["FrmAdditionsTaxes"] = "الاقتطاعات",
            ["FrmCreateVoucher"] = "سند جديد",
            ["FrmActivateAccount"] = "تفعيل الحساب",
            ["FrmAccountsSumReport"] = "تقرير إجمالي الحسابات",
            ["FrmCostCentresTest"] = "مراكز التكلفة",
            ["القيود"] = "القيود",
            ["FrmStopMarksAccountsJournal"] = "قيود تنزيل الحسابات",
            ["FrmTestNoLayout"] = "FrmTestNoLayout",
            ["FrmTestSaveNoLayout"] = "FrmTestSaveNoLayout",
            ["FrmRevenueAccounts"] = "أرصدة الحسابات",
            ["FrmRevenueMovements"] = "حماية و وساطة",
            ["OpeningBalances"] = "الرصيد الافتتاحي",
            ["التقارير الموحدة"] = "التقارير الموحدة",
            ["FrmAdditionalBehaviors"] = "السلوك الإضافي",
            ["FrmAccountsCenter"] = "مركز الحسابات",
            ["FrmManagementRight"] = "الإدارة و الحقوق",
            ["القيود المحاسبية"] = "القيود المحاسبية",
            ["FrmAccountSalary"] = "راتب الحساب",
            ["FrmSalaryAccount"] = "حساب الراتب",
            ["FrmNewMessage"] = "إرسال رسالة",
            ["FrmItems"] = "المواد والخدمات",
            ["FrmSalaryPayment"] = "حساب التوريد والتسليم",
            ["FrmItemsListings"] = "قائمة المواد والخدمات",
            ["FrmSalaryDetails"] = "تفاصيل الراتب",
            ["FrmAccountsTree"] = "شجرة الحسابات (قديم)",
            ["FrmPeriodes"] = "فترات النظام",
            ["FrmWikiaRelations"] = "علاقات الويكيا",
            ["FrmServicesRelations"] = "علاقات الخدمات",
            ["FrmSystemRightNamespaces"] = "نطاقات صلاحيات النظام",
            ["FrmFilteringByDate"] = "التصفية حسب التاريخ",
            ["FrmCustomerAccountOpeningBalances"] = "الرصيد الافتتاحي لحسابات العملاء",
            ["FrmConstructionExecutionSpot"] = "موقع تنفيذ الإنشاءات",
            ["FrmEmployees"] = "الموظفين",
            ["FrmAddDepartment"] = "إضافة قسم",
            ["FrmAddArchive"] = "إضافة أرشبف",
            ["FrmArchiveDetails"] = "تفاصيل الأرشبف",
            ["FrmProjects"] = "المشاريع",
            ["FrmStores"] = "المستودعات",
            ["FrmStore"] = "المستودع",
            ["FrmProduction"] = "الإنتاج",
            ["FrmItemBarcode"] = "باركود المواد",
            ["FrmRawMaterialsUsedInProduction"] = "المواد الخام المستخدمة في الإنتاج",
            ["FrmProujectsTypes"] = "أنواع المشاريع",
            ["FrmTaxes"] = "الضرائب",
            ["FrmUnits"] = "الوحدات",
            ["FrmDocumentAssetDetail"] = "تفاصيل سجل الموجودات",
            ["FrmAnotherUnit"] = "وحدة أخرى",
            ["FrmAreaUnits"] = "وحدات المساحة",
            ["FrmWeightUnits"] = "وحدة الوزن",
            ["FrmVolumeUnits"] = "وحدة الحجم",
            ["FrmPriceUnits"] = "وحدة السعر",
            ["FrmLengthUnits"] = "وحدة الطول",
            ["FrmTimeUnits"] = "وحدة الزمن",
            ["FrmAccountAddres"] = "عنوان الحساب (غير مستعمل حاليا)",
            ["FrmStreetSection"] = "قسم الشارع (غير مستعمل حاليا)",
            ["FrmMarketSection"] = "قسم السوق",
            ["FrmCityDistrict"] = "حي المدينة",
            ["FrmShowReport"] = "عرض التقرير",
            ["FrmMainPageShowReport"] = "عرض التقرير الرئيسي",
            ["FrmStudyReport"] = "تقرير دراسة",
            ["FrmPackingTypesReoprt"] = "تقرير أنواع التعبئة",
            ["FrmAggregatesReport"] = "تقرير المواد المجمعة",
            ["FrmBalancesReport"] = "تقرير الموازنات",
            ["FrmPackages"] = "الحزم",
            ["FrmPackagesItemsReport"] = "تقرير مواد الحزم",
            ["FrmPackageSelections"] = "اختيار الحزمة",
            ["FrmChooseItems"] = "اختيار المواد",
            ["FrmPurchasesPriceList"] = "تحديد الأسعار",
            ["FrmAccountsStatement"] = "كشف حساب",
            ["FrmAccountsFilter"] = "تصفية الحسابات",
            ["FrmTimeFilter"] = "تصفية زمنية",
            ["FrmDatePicker"] = "اختيار تاريخ",
            ["FrmDocumentsReport"] = "تقرير الوثائق",
            ["FrmItemsReport"] = "تقرير المواد",
            ["FrmPackage"] = "حزمة",
            ["المراكز الربحية/التكلفة"] = "المراكز الربحية/التكلفة",
            ["FrmDocumentPreview"] = "الطباعة والتقارير"
        };

        /// <summary>
        /// Groups that DetectGroupFromKey returns before any other rule, matched on the trimmed key
        /// ignoring case. Like the title map it only affects keys that do not come from
        /// StaticKnownEntries, that is discovered types and GetOrCreate results.
        /// </summary>
        private static readonly Dictionary<string, string> GroupOverrideMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["FrmStatisticalReport"] = "الموظفين والخدمات",
            ["FrmVaults"] = "الموظفين والخدمات",
            ["Call.TestCall"] = "الموظفين والخدمات",
            ["FrmCompanyTerms"] = "المبيعات والمشتريات",
            ["FrmCompanyInfo"] = "المبيعات والمشتريات",
            ["FrmCustomerData"] = "مراكز التكلفة",
            ["ClsSql"] = "مراكز التكلفة",
            ["FrmDecisionValue"] = "إقرار الوثائق",
            ["FrmUpperSide"] = "إقرار الوثائق",
            ["FrmSideBar"] = "إقرار الوثائق",
            ["FrmRevenues"] = "الوثائق",
            ["FrmServices"] = "الموظفين والخدمات",
            ["FrmSalesPriceList"] = "المنتجات المعلوماتية",
            ["FrmAccounts"] = "المبيعات والمشتريات",
            ["FrmAccountsStatement"] = "المنتجات المعلوماتية",
            ["FrmAccountsFilter"] = "المنتجات المعلوماتية",
            ["FrmDepartments"] = "لوحة التحكم والتقارير",
            ["FrmDepartment"] = "لوحة التحكم والتقارير",
            ["FrmTimeFilter"] = "المنتجات المعلوماتية",
            ["FrmDatePicker"] = "المنتجات المعلوماتية",
            ["FrmDocumentsReport"] = "المنتجات المعلوماتية",
            ["FrmItemsReport"] = "المنتجات المعلوماتية",
            ["FrmPackage"] = "المنتجات المعلوماتية",
            ["المراكز الربحية/التكلفة"] = "المنتجات المعلوماتية",
            ["FrmDocumentPreview"] = "المنتجات المعلوماتية",
            ["FrmAggregateAccounts"] = "المالية والمحاسبة",
            ["FrmReportFilter"] = "المالية والمحاسبة",
            ["FrmCompanyActivityLog"] = "المالية والمحاسبة",
            ["FrmEmployeeContracts"] = "إدارة الصندوق والخزينة",
            ["FrmGlobalSalaryTransfer"] = "المستودعات"
        };

        /// <summary>
        /// Returns the rank from GroupOrderMap, or 999 when the group is null, empty or unlisted.
        /// Null is turned into an empty string first because a Dictionary lookup throws on a null
        /// key. Example: 'المستودعات' gives 40, while a misspelt group gives 999 and sorts beside
        /// the catch-all group.
        /// </summary>
        public static int GroupOrderOf(string group)
        {
            return GroupOrderMap.TryGetValue(group ?? string.Empty, out int order) ? order : 999;
        }

        /// <summary>
        /// Trims before matching, so surrounding spaces do not hide a key from the check, and blank
        /// input is never hidden. It reads only the fixed set, so calling it never triggers a
        /// catalog build.
        /// </summary>
        public static bool IsHiddenPermissionKey(string key)
        {
            key = (key ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(key) && HiddenPermissionKeys.Contains(key);
        }

        /// <summary>
        /// Same trimming and ignore-case rule as IsHiddenPermissionKey, applied to
        /// FeatureOnlyPermissionKeys; it reads only that set and never triggers a catalog build.
        /// </summary>
        public static bool IsFeatureOnlyPermissionKey(string key)
        {
            key = (key ?? string.Empty).Trim();
            return !string.IsNullOrWhiteSpace(key) && FeatureOnlyPermissionKeys.Contains(key);
        }

        /// <summary>
        /// Builds a new list on every read by projecting each catalog entry to its FormName, Group
        /// and Title in catalog order, so callers can change the returned list without touching the
        /// cache. The first read builds the catalog.
        /// </summary>
        public static List<(string Key, string Group, string Title)> Forms
        {
            get
            {
                return AllEntries
                    .Select(entry => (entry.FormName, entry.Group, entry.Title))
                    .ToList();
            }
        }

        /// <summary>
        /// Builds the catalog under SyncRoot on first access and returns the cached list after
        /// that; threads arriving during the first build wait on the lock and receive the same
        /// instance. Because the build scans the assembly by reflection, the first read, and the
        /// first after InvalidateCache, is the slow one.
        /// </summary>
        public static IReadOnlyList<PermissionCatalogEntry> AllEntries
        {
            get
            {
                lock (SyncRoot)
                {
                    if (_entries == null)
                    {
                        _entries = BuildEntries();
                    }

                    return _entries;
                }
            }
        }

        /// <summary>
        /// Index behind TryGet. It can be the first thing to touch the cache, so it builds _entries
        /// itself before indexing. Entries with a null FormName are skipped, and for keys that
        /// differ only in case the first in catalog order is kept; BuildEntries already merges
        /// ignoring case, so each kept key appears once.
        /// </summary>
        private static Dictionary<string, PermissionCatalogEntry> EntriesByKey
        {
            get
            {
                lock (SyncRoot)
                {
                    if (_entries == null)
                    {
                        _entries = BuildEntries();
                    }

                    if (_entriesByKey == null)
                    {
                        // Uses the same ignore-case comparer as the merge in BuildEntries, so a
                        // key found here matches the key that was kept there regardless of how the
                        // caller spells its case.
                        var dictionary = new Dictionary<string, PermissionCatalogEntry>(StringComparer.OrdinalIgnoreCase);
                        foreach (PermissionCatalogEntry entry in _entries)
                        {
                            if (entry == null || entry.FormName == null || dictionary.ContainsKey(entry.FormName))
                            {
                                continue;
                            }

                            dictionary[entry.FormName] = entry;
                        }

                        _entriesByKey = dictionary;
                    }

                    return _entriesByKey;
                }
            }
        }

        /// <summary>
        /// Projects the same triples as Forms but does not copy them. AllEntries is read when the
        /// method is called; enumeration is deferred yet stays on that list even if InvalidateCache
        /// runs before it. No duplicates are removed here, since catalog keys are already unique
        /// ignoring case.
        /// </summary>
        public static IEnumerable<(string Key, string Group, string Title)> DistinctForms()
        {
            return AllEntries.Select(entry => (entry.FormName, entry.Group, entry.Title));
        }

        /// <summary>
        /// Keys in catalog order. Distinct uses the same ignore-case comparer as the catalog, so it
        /// keeps the first spelling of any key and an array of every catalog key results.
        /// </summary>
        public static string[] FormNames()
        {
            return AllEntries
                .Select(entry => entry.FormName)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Maps a key to the spelling stored in the catalog, or returns the trimmed input when the
        /// key is unknown; blank and hidden keys become an empty string. Example: ' frmlogin ' is
        /// trimmed, found ignoring case and returned as 'FrmLogin', while 'FrmOne', being hidden,
        /// gives an empty string.
        /// </summary>
        public static string NormalizeKey(string key)
        {
            key = (key ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key) || IsHiddenPermissionKey(key))
            {
                return string.Empty;
            }

            return TryGet(key, out PermissionCatalogEntry entry)
                ? entry.FormName
                : key;
        }

        /// <summary>
        /// Trims the key and looks it up ignoring case in the index. Hidden keys fail before the
        /// index is touched, so asking about them never triggers a build, and an empty or null key
        /// finds nothing because no entry has an empty FormName. A found entry is the cached
        /// instance, shared by every caller.
        /// </summary>
        public static bool TryGet(string key, out PermissionCatalogEntry entry)
        {
            key = (key ?? string.Empty).Trim();
            if (IsHiddenPermissionKey(key))
            {
                entry = null;
                return false;
            }

            return EntriesByKey.TryGetValue(key, out entry);
        }

        /// <summary>
        /// Returns the cached entry when the key is known; otherwise builds a new entry that is
        /// never added to the catalog, so two calls for the same unknown key give two separate
        /// objects. Hidden and blank keys both end at the empty placeholder, because NormalizeKey
        /// turns them into an empty string; its GroupOrder is the catch-all rank 999 and its
        /// ItemOrder 9999.
        /// </summary>
        public static PermissionCatalogEntry GetOrCreate(string key)
        {
            if (TryGet(key, out PermissionCatalogEntry existing))
            {
                return existing;
            }

            key = NormalizeKey(key);
            if (string.IsNullOrWhiteSpace(key))
            {
                return new PermissionCatalogEntry
                {
                    FormName = string.Empty,
                    Group = string.Empty,
                    Title = string.Empty,
                    Area = PermissionArea.General,
                    GroupOrder = GroupOrderOf("عام"),
                    ItemOrder = 9999
                };
            }

            // For an unknown key the group is derived with no namespace, so every namespace test
            // runs against an empty string. The area is computed with a null group, so it is
            // Documents only for members of DocumentKeys, even when the derived group is one that
            // would mark a discovered type as Documents.
            string group = DetectGroupFromKey(key, null);
            return new PermissionCatalogEntry
            {
                FormName = key,
                Group = group,
                Title = DeriveDisplayTitle(key),
                Area = DetectAreaFromKeyAndGroup(key, null),
                GroupOrder = GroupOrderOf(group),
                ItemOrder = 9999
            };
        }

        /// <summary>
        /// Uses the stored Area for catalog keys. Any other key falls back to
        /// DetectAreaFromKeyAndGroup without a group, which answers Documents only for DocumentKeys
        /// members; an unknown 'FrmFoo' therefore counts as General.
        /// </summary>
        public static bool IsDocumentsArea(string key)
        {
            return TryGet(key, out PermissionCatalogEntry entry)
                ? entry.Area == PermissionArea.Documents
                : DetectAreaFromKeyAndGroup(key, null) == PermissionArea.Documents;
        }

        /// <summary>
        /// Drops both caches together under the lock. The next read of AllEntries, TryGet or any
        /// other lookup rebuilds and repeats the reflection scan, while lists and entries already
        /// handed out keep their old values.
        /// </summary>
        public static void InvalidateCache()
        {
            lock (SyncRoot)
            {
                _entries = null;
                _entriesByKey = null;
            }
        }

        /// <summary>
        /// Merges the two sources into one set keyed by FormName ignoring case. Static entries go
        /// in first, in list order; a later static entry with the same key would replace the
        /// earlier one. Discovered entries are added only for keys not yet present, so a static
        /// entry always wins over a found type of the same name. Hidden keys are skipped in both
        /// passes and use up no ItemOrder.
        /// </summary>
        private static List<PermissionCatalogEntry> BuildEntries()
        {
            var merged = new Dictionary<string, PermissionCatalogEntry>(StringComparer.OrdinalIgnoreCase);
            // One counter spans both passes, so discovered entries always get higher ItemOrder
            // values than static ones and sort after them when area and group rank are equal.
            int itemOrder = 0;

            foreach (PermissionCatalogEntry entry in StaticKnownEntries())
            {
                if (entry == null || IsHiddenPermissionKey(entry.FormName))
                {
                    continue;
                }

                // The rank always comes from GroupOrderMap here, so an entry's group must be spelt
                // as in that map or it sorts at 999.
                entry.GroupOrder = GroupOrderOf(entry.Group);
                entry.ItemOrder = ++itemOrder;
                merged[entry.FormName] = entry;
            }

            foreach (PermissionCatalogEntry entry in DiscoveredEntries())
            {
                if (entry == null || IsHiddenPermissionKey(entry.FormName) || merged.ContainsKey(entry.FormName))
                {
                    continue;
                }

                entry.GroupOrder = GroupOrderOf(entry.Group);
                entry.ItemOrder = ++itemOrder;
                merged[entry.FormName] = entry;
            }

            // Final order: Area by its enum value, then group rank, then ItemOrder, then Title in
            // the current culture. Every kept entry holds its own ItemOrder, so within one rank
            // entries keep their insertion order: static list position first, then discovery
            // order.
            return merged.Values
                .OrderBy(entry => entry.Area)
                .ThenBy(entry => entry.GroupOrder)
                .ThenBy(entry => entry.ItemOrder)
                .ThenBy(entry => entry.Title, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Fixed entries with set groups and titles; the area is General unless given. A new array
        /// of new entry objects is made on each call, which matters because BuildEntries writes
        /// GroupOrder and ItemOrder into them. Hidden keys listed here, such as FrmItems, are
        /// dropped by BuildEntries.
        /// </summary>
        private static IEnumerable<PermissionCatalogEntry> StaticKnownEntries()
        {
            return new[]
            {
                CreateEntry("FrmLogin", "تسجيل الدخول", "تسجيل الدخول"),
                CreateEntry("FrmSetUpPrinter", "الإدارة العامة", "طباعة"),
                CreateEntry("FrmNewMessage", "الإدارة العامة", "إرسال رسالة"),
                CreateEntry("FrmXtraReport", "الإدارة العامة", "معاينة و طباعة"),
                CreateEntry("FrmPrintPermissions", "الإدارة العامة", "تعيينات الطباعة"),
                CreateEntry("FrmBalanceAdjustmentHelper", "الإدارة العامة", "تسوية دليل الحسابات"),
                CreateEntry("FrmEditBankAccounts", "الإدارة العامة", "تعديل الحسابات البنكية"),
                CreateEntry("FrmCBSReport", "الإعدادات العامة", "التقارير الموحدة"),
                CreateEntry("FrmsetUpReportting", "الإدارة العامة", "تخصيص التقارير"),
                CreateEntry("FrmPrintPermission", "الإدارة العامة", "صلاحية الطباعة"),
                CreateEntry("FrmCompanyUsersAndRoles", "المبيعات والمشتريات", "إدارة المستخدمين والصلاحيات"),
                CreateEntry("FrmMasrofat", "المبيعات والمشتريات", "المشتريات"),
                CreateEntry("FrmMasrofatListing", "المبيعات والمشتريات", "المشتريات"),
                CreateEntry("FrmDout", "المبيعات والمشتريات", "المبيعات"),
                CreateEntry("FrmDoutListing", "المبيعات والمشتريات", "المبيعات"),
                CreateEntry("ClsLoan", "المبيعات والمشتريات", "السلفيات والقروض"),
                CreateEntry("EmployeeClass", "المبيعات والمشتريات", "الموظفين"),
                CreateEntry("EmployeeClass.ClsEmployee", "المبيعات والمشتريات", "الموظفين"),
                CreateEntry("FrmAbout", "المبيعات والمشتريات", "حول البرنامج"),
                CreateEntry("FrmAccountsIDataManager", "المبيعات والمشتريات", "إدارة الحسابات"),
                CreateEntry("FrmAccount", "المبيعات والمشتريات", "حساب"),
                CreateEntry("FrmAccountsDepartment", "المبيعات والمشتريات", "قسم الحسابات"),
                CreateEntry("FrmAddProject", "المبيعات والمشتريات", "إضافة مشروع"),
                CreateEntry("FrmAddStore", "المبيعات والمشتريات", "إضافة مستودع"),
                CreateEntry("FrmAddUnit", "الطباعة والتقارير", "إضافة وحدة"),
                CreateEntry("FrmAggregateAccounts", "المالية والمحاسبة", "الحسابات المجمعة"),
                CreateEntry("FrmReportFilter", "المالية والمحاسبة", "فلتر التقرير"),
                CreateEntry("FrmDocumentRequestApproval", "الطباعة والتقارير", "إقرار طلبات حجز الوثائق"),
                CreateEntry("FrmCompanyPersonnel", "المالية والمحاسبة", "موظفين الشركة"),
                CreateEntry("FrmHomePage", "الطباعة والتقارير", "الرئيسية"),
                CreateEntry("FrmCall", "المالية والمحاسبة", "المكالمات"),
                CreateEntry("FrmDashboards", "المالية والمحاسبة", "لوحات المعلومات"),
                CreateEntry("FrmAcceptMsgs", "المالية والمحاسبة", "قبول الرسائل"),
                CreateEntry("FrmDocumentRequest", "المالية والمحاسبة", "طلب حجز الوثائق"),
                CreateEntry("FrmCompanyActivityLog", "المالية والمحاسبة", "سجل حركات الشركة"),
                CreateEntry("FrmEmployees", "المالية والمحاسبة", "الموظفين"),
                CreateEntry("FrmVacationTypes", "المالية والمحاسبة", "نوع الإجازة"),
                CreateEntry("FrmEmployeeContracts", "إدارة الصندوق والخزينة", "عقود العمل"),
                CreateEntry("FrmGlobalSalaryTransfer", "المستودعات", "الحوالة الشاملة"),
                CreateEntry("FrmSelectTheDocument", "الطباعة والتقارير", "اختيار الوثيقة"),
                CreateEntry("FrmDocumentActions", "الطباعة والتقارير", "إجراءات الوثيقة", PermissionArea.Documents),
                CreateEntry("FrmDocumentApproval", "الطباعة والتقارير", "اعتماد الوثائق", PermissionArea.Documents),
                CreateEntry("FrmDocumentBirDecision", "الطباعة والتقارير", "قرار البيع (BIR)"),
                CreateEntry("FrmAdvancedPaymentBond", "الطباعة والتقارير", "سند الدفع على حساب"),
                CreateEntry("FrmAdvancedReceiptBond", "الطباعة والتقارير", "سند القبض على حساب"),
                CreateEntry("FrmBankAccounts", "إدارة الصندوق والخزينة", "المصارف"),
                CreateEntry("FrmDocumentViewAll", "إدارة الصندوق والخزينة", "عرض كل الوثائق", PermissionArea.Documents),
                CreateEntry("السندات", "إدارة الصندوق والخزينة", "السندات", PermissionArea.Documents),
                CreateEntry("FrmDocumentViewAll2", "إدارة الصندوق والخزينة", "عرض كل الوثائق 2"),
                CreateEntry("FrmDocumentViewAll3", "إدارة الصندوق والخزينة", "عرض كل الوثائق 3"),
                CreateEntry("FrmDocumentViewAllIDataManager", "إدارة الصندوق والخزينة", "عرض كل الوثائق (iData)"),
                CreateEntry("سندات", "إدارة الصندوق والخزينة", "سندات"),
                CreateEntry("FrmDocumentRequestsIDataManager", "إدارة الصندوق والخزينة", "طلبات حجز الوثائق (iData)", PermissionArea.Documents),
                CreateEntry("FrmStaff", "إدارة الصندوق والخزينة", "الدعاوي", PermissionArea.Documents),
                CreateEntry("FrmEmployeeInfo", "إدارة الصندوق والخزينة", "معلومات الموظف", PermissionArea.Documents),
                CreateEntry("FrmDocumentsInvoices", "إدارة الصندوق والخزينة", "فواتير الرواتب", PermissionArea.Documents),
                CreateEntry("FrmDocumentsSalariesPayments", "إدارة الصندوق والخزينة", "سندات الرواتب", PermissionArea.Documents),
                CreateEntry("FrmDocumentsPartialSalaryPayments", "إدارة الصندوق والخزينة", "سندات رواتب جزئية", PermissionArea.Documents),
                CreateEntry("FrmDocumentsLoan", "الإعدادات العامة", "سلفيات وقروض"),
                CreateEntry("FrmDocumentsLoanPayments", "إدارة الصندوق والخزينة", "سندات سلفيات وقروض"),
                CreateEntry("FrmPlots", "إدارة الصندوق والخزينة", "أرض"),
                CreateEntry("FrmDays", "الإعدادات العامة", "أيام"),
                CreateEntry("FrmPlotsDetails", "الإعدادات العامة", "تفاصيل الأرض"),
                CreateEntry("FrmPlotsBuyerInfo", "الإعدادات العامة", "معلومات المشتري"),
                CreateEntry("FrmPlotsBuyerData", "الإعدادات العامة", "بيانات المشتري"),
                CreateEntry("FrmAccountsTaker", "الإعدادات العامة", "الحسابات الخارجية"),
                CreateEntry("FrmAttachment", "الإعدادات العامة", "المرفقات"),
                CreateEntry("FrmArchive", "فرع السباكة والبرادات", "أرشبف الأموال"),
                CreateEntry("FrmLibrary", "فرع السباكة والبرادات", "المكتبة"),
                CreateEntry("FrmDouts", "المستودعات", "المستودعات"),
                CreateEntry("FrmReportTemplateBuilder", "المستودعات", "الطباعة", PermissionArea.Documents),
                CreateEntry("FrmReportTemplates", "المستودعات", "قوالب الطباعة", PermissionArea.Documents),
                CreateEntry("FrmSalesRefundInvoices", "المستودعات", "فواتير مرتجع مبيعات", PermissionArea.Documents),
                CreateEntry("FrmPurchaseRefundInvoices", "مراكز التكلفة", "فواتير مرتجع مشتريات", PermissionArea.Documents),
                CreateEntry("FrmDocumentsDoutInvoices", "مراكز التكلفة", "فاتورة مبيعات", PermissionArea.Documents),
                CreateEntry("FrmDocumentsDoutRefundInvoices", "مراكز التكلفة", "فواتير المرتجع", PermissionArea.Documents),
                CreateEntry("FrmExpenseInvoices", "مراكز التكلفة", "فاتورة  مصروف", PermissionArea.Documents),
                CreateEntry("FrmDocumentsExpenseRefundInvoices", "مراكز التكلفة", "فاتورة مرتجع مصروف", PermissionArea.Documents),
                CreateEntry("FrmDocumentsRevenueInvoices", "مراكز التكلفة", "فاتورة عائدات", PermissionArea.Documents),
                CreateEntry("FrmDocumentsRevenueRefundInvoices", "مراكز التكلفة", "فاتورة مرتجع عائدات", PermissionArea.Documents),
                CreateEntry("FrmProductionInvoices", "مراكز التكلفة", "فاتورة إنتاج", PermissionArea.Documents),
                CreateEntry("FrmExportInvoices", "مراكز التكلفة", "فاتورة تصدير", PermissionArea.Documents),
                CreateEntry("FrmLowerBond", "مراكز التكلفة", "سندات توزيع البرادات", PermissionArea.Documents),
                CreateEntry("FrmInvoices", "مراكز التكلفة", "الفواتير", PermissionArea.Documents),
                CreateEntry("FrmInvoicesList", "المستودعات", "بحث الفواتير", PermissionArea.Documents),
                CreateEntry("FrmInvoicesDetails", "المستودعات", "بحث الفواتير", PermissionArea.Documents),
                CreateEntry("FrmInvoicesDetailsPrinting", "المقاولات والمقاولين", "بحث الفواتير"),
                CreateEntry("FrmInvoicesDetailsPrinting2", "المقاولات والمقاولين", "بحث الفواتير"),
                CreateEntry("FrmTestsSpeed", "المقاولات والمقاولين", "اختبار السرعة"),
                CreateEntry("FrmAccountAddition", "المقاولات والمقاولين", "الإضافة"),
                CreateEntry("FrmAccEstiablish", "المقاولات والمقاولين", "المؤسسات والشركات"),
                CreateEntry("FrmEmployeeLedger", "المقاولات والمقاولين", "دفتر الموظفين"),
                CreateEntry("FrmAdjustments", "المقاولات والمقاولين", "قيود الموازنة"),
                CreateEntry("FrmSalesIDataManager", "المقاولات والمقاولين", "منصة المبيعات"),
                CreateEntry("FrmSales", "المقاولات والمقاولين", "المبيعات"),
                CreateEntry("FrmMarketingGroupsCustomer", "المقاولات والمقاولين", "مجموعة مبيعات عملاء"),
                CreateEntry("FrmSuppliesByGroup", "المقاولات والمقاولين", "التوريد حسب المجموعة"),
                CreateEntry("FrmSuppliesByGroupDetails", "المقاولات والمقاولين", "تفاصيل التوريد حسب المجموعة"),
                CreateEntry("FrmSuppliesByStages", "المقاولات والمقاولين", "التوريد حسب المراحل"),
                CreateEntry("FrmSuppliesByStagesDetails", "المقاولات والمقاولين", "تفاصيل التوريد حسب المراحل", PermissionArea.Documents),
                CreateEntry("FrmEditSouppliesByStages", "المقاولات والمقاولين", "تفاصيل التوريد حسب المراحل", PermissionArea.Documents),
                CreateEntry("FrmSpendingsProduction", "المقاولات والمقاولين", "مصاريف الإنتاج", PermissionArea.Documents),
                CreateEntry("FrmResourceTree", "حجز الوثائق", "مصدر التكلفة", PermissionArea.Documents),
                CreateEntry("FrmBasicResourceList", "حجز الوثائق", "أساسيَّات مصدر التكلفة", PermissionArea.Documents),
                CreateEntry("FrmCosting", "حجز الوثائق", "تكلفة الإنتاج"),
                CreateEntry("FrmPackingTypes", "الموظفين والخدمات", "أنواع التعبئة", PermissionArea.Documents),
                CreateEntry("FrmContainers", "الموظفين والخدمات", "عبوات", PermissionArea.Documents),
                CreateEntry("FrmBalances", "الموظفين والخدمات", "الحسابات الختامية"),
                CreateEntry("FrmBackup", "الوثائق", "النسخ الاحتياطي", PermissionArea.Documents),
                CreateEntry("FrmBalances2", "الوثائق", "ميزان المراجعة"),
                CreateEntry("FrmRevenues", "الوثائق", "الأرباح و الخسائر"),
                CreateEntry("FrmIncome", "الوثائق", "الميزانية"),
                CreateEntry("FrmAccDetails", "الوثائق", "تفاصيل الحسابات"),
                CreateEntry("FrmAccountingMovements", "الوثائق", "الحركات المحاسبية"),
                CreateEntry("FrmLastMonthCash", "الوثائق", "الصندوق آخر الشهر", PermissionArea.Documents),
                CreateEntry("FrmFixedAssets", "الوثائق", "المصاريف الرأسمالية", PermissionArea.Documents),
                CreateEntry("FrmStatisticalReport", "الموظفين والخدمات", "تقرير إحصائي إيداع", PermissionArea.Documents),
                CreateEntry("FrmVaults", "الموظفين والخدمات", "الخزائن", PermissionArea.Documents),
                CreateEntry("FrmCompanyTerms", "المبيعات والمشتريات", "شروط الشركة", PermissionArea.Documents),
                CreateEntry("FrmCompanyInfo", "المبيعات والمشتريات", "معلومات الشركة", PermissionArea.Documents),
                CreateEntry("FrmCustomerData", "مراكز التكلفة", "بيانات الزبون", PermissionArea.Documents),
                CreateEntry("ClsSql", "مراكز التكلفة", "واجهة SQL", PermissionArea.Documents),
                CreateEntry("FrmDecisionValue", "إقرار الوثائق", "تسجيل قيمة البيع", PermissionArea.Documents),
                CreateEntry("FrmUpperSide", "إقرار الوثائق", "الواجهة الأساسية", PermissionArea.Documents),
                CreateEntry("FrmSideBar", "إقرار الوثائق", "القائمة الجانبية", PermissionArea.Documents),
                CreateEntry("FrmServices", "الموظفين والخدمات", "الخدمات", PermissionArea.Documents),
                CreateEntry("FrmDocuments", "لوحة التحكم والتقارير", "لوحة التحكم والتقارير", PermissionArea.Documents),
                CreateEntry("FrmDocumentActivity", "لوحة التحكم والتقارير", "حركة الوثيقة", PermissionArea.Documents),
                CreateEntry("FrmDocumentExecutionShell", "لوحة التحكم والتقارير", "واجهة", PermissionArea.Documents),
                CreateEntry("FrmDocumentsAlt", "لوحة التحكم والتقارير", "طرق عرض الوثائق البديلة", PermissionArea.Documents),
                CreateEntry("FrmDepartments", "لوحة التحكم والتقارير", "الأقسام", PermissionArea.Documents),
                CreateEntry("FrmDepartment", "لوحة التحكم والتقارير", "تفاصيل القسم", PermissionArea.Documents),
                CreateEntry("FrmCostBearers", "الحسابات الخارجية", "المشاريع", PermissionArea.Documents),
                CreateEntry("FrmDocumentAssets", "الحسابات الخارجية", "سُجّل الموجودات", PermissionArea.Documents),
                CreateEntry("FrmMyDocumentAssignments", "الحسابات الخارجية", "تعييناتي من الوثائق", PermissionArea.Documents),
                CreateEntry("FrmMyDocumentRequests", "الحسابات الخارجية", "طلبات حجز الوثائق الخاصة بي", PermissionArea.Documents),
                CreateEntry("FrmPermissions", "المستخدمين والصلاحيات", "صلاحية"),
                CreateEntry("FrmAddDepartment", "المستخدمين والصلاحيات", "إضافة قسم"),
                CreateEntry("FrmAddArchive", "الإعدادات العامة", "إضافة أرشبف"),
                CreateEntry("FrmArchiveDetails", "الإعدادات العامة", "تفاصيل الأرشبف"),
                CreateEntry("FrmProjects", "الإعدادات العامة", "المشاريع"),
                CreateEntry("FrmStores", "الإعدادات العامة", "المستودعات"),
                CreateEntry("FrmStore", "الإعدادات العامة", "المستودع"),
                CreateEntry("FrmProduction", "الإعدادات العامة", "الإنتاج"),
                CreateEntry("FrmItemBarcode", "الإعدادات العامة", "باركود المواد"),
                CreateEntry("FrmRawMaterialsUsedInProduction", "الإعدادات العامة", "المواد الخام المستخدمة في الإنتاج"),
                CreateEntry("FrmProujectsTypes", "الإعدادات العامة", "أنواع المشاريع"),
                CreateEntry("FrmTaxes", "الإعدادات العامة", "الضرائب"),
                CreateEntry("FrmUnits", "الإعدادات العامة", "الوحدات"),
                CreateEntry("FrmDocumentAssetDetail", "الإعدادات العامة", "تفاصيل سجل الموجودات"),
                CreateEntry("FrmAnotherUnit", "الإعدادات العامة", "وحدة أخرى"),
                CreateEntry("FrmAreaUnits", "الإعدادات العامة", "وحدات المساحة"),
                CreateEntry("FrmWeightUnits", "سجل حركات النظام", "وحدة الوزن"),
                CreateEntry("FrmVolumeUnits", "سجل حركات النظام", "وحدة الحجم"),
                CreateEntry("FrmPriceUnits", "سجل حركات النظام", "وحدة السعر"),
                CreateEntry("FrmLengthUnits", "سجل حركات النظام", "وحدة الطول"),
                CreateEntry("FrmTimeUnits", "سجل حركات النظام", "وحدة الزمن"),
                CreateEntry("FrmItemsGroups", "سجل حركات النظام", "مجموعة المواد"),
                CreateEntry("FrmItemSpendings", "سجل حركات النظام", "موازنة المواد"),
                CreateEntry("FrmAccountUnits", "سجل حركات النظام", "الحسابات"),
                CreateEntry("FrmCountryName", "سجل حركات النظام", "اسم الدولة (اسم الدولة نفسها)"),
                CreateEntry("FrmCurrencies", "سجل حركات النظام", "العملة"),
                CreateEntry("FrmAccountAddres", "المنتجات المعلوماتية", "عنوان الحساب (غير مستعمل حاليا)"),
                CreateEntry("FrmStreetSection", "المنتجات المعلوماتية", "قسم الشارع (غير مستعمل حاليا)"),
                CreateEntry("FrmMarketSection", "المنتجات المعلوماتية", "قسم السوق"),
                CreateEntry("FrmCityDistrict", "المنتجات المعلوماتية", "حي المدينة"),
                CreateEntry("FrmShowReport", "المنتجات المعلوماتية", "عرض التقرير"),
                CreateEntry("FrmMainPageShowReport", "المنتجات المعلوماتية", "عرض التقرير الرئيسي"),
                CreateEntry("FrmStudyReport", "المنتجات المعلوماتية", "تقرير دراسة"),
                CreateEntry("FrmPackingTypesReoprt", "المنتجات المعلوماتية", "تقرير أنواع التعبئة"),
                CreateEntry("FrmAggregatesReport", "المنتجات المعلوماتية", "تقرير المواد المجمعة"),
                CreateEntry("FrmBalancesReport", "المنتجات المعلوماتية", "تقرير الموازنات"),
                CreateEntry("FrmAccountsStatement", "المنتجات المعلوماتية", "كشف حساب"),
                CreateEntry("FrmAccountsFilter", "المنتجات المعلوماتية", "تصفية الحسابات"),
                CreateEntry("FrmTimeFilter", "المنتجات المعلوماتية", "تصفية زمنية"),
                CreateEntry("FrmDatePicker", "المنتجات المعلوماتية", "اختيار تاريخ"),
                CreateEntry("FrmDocumentsReport", "المنتجات المعلوماتية", "تقرير الوثائق"),
                CreateEntry("FrmItemsReport", "المنتجات المعلوماتية", "تقرير المواد"),
                CreateEntry("FrmPackage", "المنتجات المعلوماتية", "حزمة"),
                CreateEntry("FrmPackages", "المنتجات المعلوماتية", "الحزم"),
                CreateEntry("FrmPackagesItemsReport", "المنتجات المعلوماتية", "تقرير مواد الحزم"),
                CreateEntry("FrmPackageSelections", "المنتجات المعلوماتية", "اختيار الحزمة"),
                CreateEntry("FrmChooseItems", "المنتجات المعلوماتية", "اختيار المواد"),
                CreateEntry("FrmPurchasesPriceList", "المنتجات المعلوماتية", "تحديد الأسعار"),
                CreateEntry("FrmtestPackage", "المنتجات المعلوماتية", "حزمة تجريبية"),
                CreateEntry("FrmSalesPriceList", "المنتجات المعلوماتية", "قائمة أسعار المبيعات"),
                CreateEntry("FrmAccountMovements", "المنتجات المعلوماتية", "حركة حساب"),
                CreateEntry("FrmNotesDateTime", "المنتجات المعلوماتية", "ملاحظات وتواريخ", PermissionArea.Documents),
                CreateEntry("FrmPrintingSettings", "المنتجات المعلوماتية", "إعدادات الطباعة العامة"),
                CreateEntry("FrmCheckPrinterInfo", "المستخدمين والصلاحيات", "بيانات الطابعة"),
                CreateEntry("FrmAdditionsTaxes", "إدارة النظام", "الاقتطاعات"),
                CreateEntry("FrmCreateVoucher", "إدارة النظام", "سند جديد"),
                CreateEntry("FrmActivateAccount", "إدارة النظام", "تفعيل الحساب"),
                CreateEntry("FrmAccountsSumReport", "إدارة النظام", "تقرير إجمالي الحسابات"),
                CreateEntry("FrmCostCentresTest", "إدارة النظام", "مراكز التكلفة"),
                CreateEntry("FrmStopMarksAccountsJournal", "شؤون الشركة", "قيود تنزيل الحسابات"),
                CreateEntry("FrmAccountPartners", "أدوات", "أطراف الحساب"),
                CreateEntry("FrmRevenueAccounts", "أدوات", "أرصدة الحسابات"),
                CreateEntry("FrmRevenueMovements", "أدوات", "حماية و وساطة"),
                CreateEntry("OpeningBalances", "أدوات", "الرصيد الافتتاحي"),
                CreateEntry("FrmAdditionalBehaviors", "أدوات", "السلوك الإضافي"),
                CreateEntry("FrmAccountsCenter", "أدوات", "مركز الحسابات"),
                CreateEntry("FrmManagementRight", "أدوات", "الإدارة و الحقوق"),
                CreateEntry("FrmAccountSalary", "إدارة التحسينات", "راتب الحساب"),
                CreateEntry("FrmSalaryAccount", "إدارة التحسينات", "حساب الراتب"),
                CreateEntry("FrmCalculationCenter", "إدارة التحسينات", "مركز الحسابات"),
                CreateEntry("FrmItems", "إدارة التحسينات", "المواد والخدمات"),
                CreateEntry("FrmSalaryPayment", "إدارة التحسينات", "حساب التوريد والتسليم"),
                CreateEntry("FrmItemsListings", "إدارة التحسينات", "قائمة المواد والخدمات"),
                CreateEntry("FrmSalaryDetails", "إدارة التحسينات", "تفاصيل الراتب"),
                CreateEntry("FrmAccountsTree", "أخرى", "شجرة الحسابات (قديم)"),
                CreateEntry("قيود إعادة تصنيف الحسابات الداخلية", "المشاريع", "مركز تكلفة للقيود"),
                CreateEntry("frmSalaryCollaborations", "المشاريع", "تحديد الراتب"),
                CreateEntry("FrmPaymentAddenda", "المشاريع", "دفع ذيل - (طلبات الدفع الخاصة)"),
                CreateEntry("FrmDirectPayment", "المشاريع", "إعلام دفع"),
                CreateEntry("FrmSelectData", "إدارة النظام", "تحديد البيانات"),
                CreateEntry("FrmEditAccount", "إدارة النظام", "تعديل الحساب"),
                CreateEntry("FrmPeriodes", "المشاريع", "فترات النظام"),
                CreateEntry("FrmWikiaRelations", "المشاريع", "علاقات الويكيا"),
                CreateEntry("FrmServicesRelations", "إدارة التحسينات", "علاقات الخدمات"),
                CreateEntry("FrmSystemRightNamespaces", "إدارة التحسينات", "نطاقات صلاحيات النظام"),
                CreateEntry("FrmFilteringByDate", "شؤون الشركة", "التصفية حسب التاريخ"),
                CreateEntry("FrmSellerAccountOpeningBalances", "شؤون الشركة", "الرصيد الافتتاحي لحسابات البائعين"),
                CreateEntry("FrmCustomerAccountOpeningBalances", "شؤون الشركة", "الرصيد الافتتاحي لحسابات العملاء"),
                CreateEntry("FrmConstructionExecutionSpot", "شؤون الشركة", "موقع تنفيذ الإنشاءات")
            };
        }

        /// <summary>
        /// Lazily yields an entry for each type that passes IsCandidateFormType, keyed by its class
        /// name, with the namespace used only to pick a group. A type is dropped when its derived
        /// title has a Latin letter or no Arabic letter, or when its group is blank or the
        /// catch-all one, so a type matching no override and no naming rule never appears.
        /// GroupOrder and ItemOrder are left for BuildEntries to fill.
        /// </summary>
        private static IEnumerable<PermissionCatalogEntry> DiscoveredEntries()
        {
            foreach (Type type in LoadableTypes())
            {
                if (!IsCandidateFormType(type))
                {
                    continue;
                }

                // Two types with the same class name in different namespaces give the same key;
                // BuildEntries keeps whichever the scan yields first.
                string key = type.Name;
                string group = DetectGroupFromKey(key, type.Namespace);
                string title = DeriveDisplayTitle(key);
                if (!IsArabicDisplayTitle(title) || IsNonEditableLookupGroup(group))
                {
                    continue;
                }

                yield return new PermissionCatalogEntry
                {
                    FormName = key,
                    Group = group,
                    Title = title,
                    Area = DetectAreaFromKeyAndGroup(key, group)
                };
            }
        }

        /// <summary>
        /// True when the text has at least one character in U+0600 to U+06FF and no ASCII letter;
        /// digits, spaces and punctuation count for neither. Examples: 'عرض كل الوثائق 3' passes,
        /// 'قرار البيع (BIR)' fails on the B, and '123' fails for want of an Arabic letter.
        /// Characters outside that block, such as the Arabic presentation forms, do not count as
        /// Arabic.
        /// </summary>
        public static bool IsArabicDisplayTitle(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return false;
            }

            bool hasArabic = false;
            foreach (char c in title)
            {
                if (c >= '\u0600' && c <= '\u06FF')
                {
                    hasArabic = true;
                    continue;
                }

                // Returns at the first ASCII letter, so one Latin word anywhere rejects the title
                // even after Arabic letters were seen.
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))
                {
                    return false;
                }
            }

            return hasArabic;
        }

        /// <summary>
        /// Looser than IsArabicDisplayTitle: one character in the same block is enough and Latin
        /// letters are allowed, so 'قرار البيع (BIR)' passes here.
        /// </summary>
        private static bool ContainsArabic(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            foreach (char c in text)
            {
                if (c >= '\u0600' && c <= '\u06FF')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A blank group, or the catch-all group returned last by DetectGroupFromKey, marks a type
        /// that matched no rule, and discovery leaves such types out. Surrounding spaces are
        /// ignored.
        /// </summary>
        private static bool IsNonEditableLookupGroup(string group)
        {
            return string.IsNullOrWhiteSpace(group)
                || string.Equals(group.Trim(), "عام", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True only for keys present in the catalog whose title holds at least one Arabic letter;
        /// unlike discovery it accepts mixed titles. Example: 'FrmDocumentBirDecision' is
        /// displayable even though its title contains 'BIR', whereas any unknown key is not.
        /// </summary>
        public static bool IsDisplayablePermissionKey(string key)
        {
            key = (key ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key) || IsHiddenPermissionKey(key))
            {
                return false;
            }

            return TryGet(key, out PermissionCatalogEntry entry)
                && entry != null
                && ContainsArabic(entry.Title);
        }

        /// <summary>
        /// The cheap name checks run before the IsAssignableFrom checks. A type must be a concrete,
        /// non-generic WinForms/XtraForm form or an XtraReport, named with the Frm or Xrp prefix
        /// (any case), and outside the excluded namespaces.
        /// </summary>
        /// <summary>
        /// The assembly's types. Where the WPF assemblies are missing (Mono), the types that name
        /// them cannot load: the others are listed, as they are where WPF is present.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes()
        {
            // Scans only the assembly that holds this class. When some types fail to load,
            // GetTypes throws and the exception's Types array has null slots for them; those and
            // any type that Loads rejects are filtered out, and the rest are returned.
            try { return Assembly.GetExecutingAssembly().GetTypes(); }
            catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null && Loads(t)); }
        }

        /// <summary>
        /// Probes a type by asking whether it derives from Form; the answer is discarded and only a
        /// TypeLoadException matters, which marks a type whose base chain cannot be resolved. Types
        /// kept here can then go through the Form test in IsCandidateFormType without that
        /// exception.
        /// </summary>
        private static bool Loads(Type type)
        {
            try { typeof(Form).IsAssignableFrom(type); return true; }
            catch (TypeLoadException) { return false; }
        }

        private static bool IsCandidateFormType(Type type)
        {
            // Abstract and open generic types cannot be instantiated as screens, and a blank name
            // could not serve as a key.
            if (type == null || type.IsAbstract || type.IsGenericTypeDefinition || string.IsNullOrWhiteSpace(type.Name))
            {
                return false;
            }

            // Both sets are checked by class name before any type tests, ignoring case.
            if (ExcludedDiscoveryKeys.Contains(type.Name) || IsHiddenPermissionKey(type.Name))
            {
                return false;
            }

            // Suffix filter on the class name, ignoring case: 'FrmOrdersViewModel' or
            // 'FrmDataSource' is rejected even if it derives from Form.
            if (type.Name.EndsWith("Repository", StringComparison.OrdinalIgnoreCase)
                || type.Name.EndsWith("ViewModel", StringComparison.OrdinalIgnoreCase)
                || type.Name.EndsWith("Source", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // A type counts only if it derives from a WinForms Form, which XtraForm does, or from
            // XtraReport; anything else, such as a user control whose name starts with Frm, is
            // rejected.
            bool isForm = typeof(Form).IsAssignableFrom(type) || typeof(XtraForm).IsAssignableFrom(type);
            bool isReport = typeof(XtraReport).IsAssignableFrom(type);
            if (!isForm && !isReport)
            {
                return false;
            }

            if (!type.Name.StartsWith("Frm", StringComparison.OrdinalIgnoreCase)
                && !type.Name.StartsWith("Xrp", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string @namespace = type.Namespace ?? string.Empty;
            // Substring test on the namespace, ignoring case: a namespace such as
            // 'Demo.WindowsFormsApp1' is excluded, while a type with no namespace is read as an
            // empty string and passes.
            if (@namespace.Contains("WindowsFormsApp", StringComparison.OrdinalIgnoreCase)
                || @namespace.Contains("Tests_Pipeline_Temp", StringComparison.OrdinalIgnoreCase)
                || @namespace.Contains("TestRibbon", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Picks a group by the first rule that matches, in this order: GroupOverrideMap, the
        /// DocumentKeys cases, the Xrp report rules, the namespace substrings for forms, two key
        /// tests, and finally the catch-all group. Order decides when several rules fit: an Xrp
        /// report in a 'Backup' namespace takes the report branch and never reaches the later
        /// Backup test for forms. Namespace tests are ordinal and case-sensitive, so 'Admin'
        /// matches 'Shop.Admin' but not 'Shop.admin'.
        /// </summary>
        private static string DetectGroupFromKey(string key, string @namespace)
        {
            key = (key ?? string.Empty).Trim();

            if (GroupOverrideMap.TryGetValue(key, out string overrideGroup))
            {
                return overrideGroup;
            }

            string ns = @namespace ?? string.Empty;

            // Each DocumentKeys member goes to a fixed group by name, and members not named below,
            // such as FrmPackingTypes, share the last fallback. Keys that are also in
            // GroupOverrideMap, like FrmDecisionValue, have already returned their override before
            // this point.
            if (DocumentKeys.Contains(key))
            {
                if (string.Equals(key, "FrmBackup", StringComparison.OrdinalIgnoreCase))
                {
                    return "الوثائق";
                }

                if (string.Equals(key, "FrmDocuments", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "FrmDocumentActivity", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "FrmDocumentExecutionShell", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "FrmDocumentsAlt", StringComparison.OrdinalIgnoreCase))
                {
                    return "لوحة التحكم والتقارير";
                }

                if (string.Equals(key, "FrmCostBearers", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "FrmDocumentAssets", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "FrmMyDocumentAssignments", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "FrmMyDocumentRequests", StringComparison.OrdinalIgnoreCase))
                {
                    return "الحسابات الخارجية";
                }

                if (string.Equals(key, "FrmReportTemplateBuilder", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(key, "FrmReportTemplates", StringComparison.OrdinalIgnoreCase))
                {
                    return "المستودعات";
                }

                return "الموظفين والخدمات";
            }

            // Reports are grouped only by namespace words and never reach the form rules below, so
            // the 'Loss' test here handles reports while the later one handles forms. Example: a
            // report named 'XrpPayslip' in namespace 'App.Reports.Salary' matches 'Salary' in the
            // first test.
            if (key.StartsWith("Xrp", StringComparison.OrdinalIgnoreCase))
            {
                if (ns.Contains("Accounting")
                    || ns.Contains("Profit")
                    || ns.Contains("Loss")
                    || ns.Contains("Vault")
                    || ns.Contains("Voucher")
                    || ns.Contains("Salary"))
                {
                    return "سجل حركات النظام";
                }

                if (ns.Contains("Backup") || ns.Contains("Sidebar"))
                {
                    return "الإعدادات العامة";
                }

                if (ns.Contains("Production"))
                {
                    return "المنتجات المعلوماتية";
                }

                if (ns.Contains("Tree"))
                {
                    return "المنتجات المعلوماتية";
                }

                // A report whose namespace holds none of these words still receives a group here,
                // so reports never fall to the catch-all group and are never dropped by
                // IsNonEditableLookupGroup.
                return "الإعدادات العامة";
            }

            // Form rules from here on are tried in this order, so a namespace like
            // 'Shop.UsersAdmin' matches 'Admin' here before the 'User' test further down is
            // reached.
            if (ns.Contains("Admin"))
            {
                return "الإدارة العامة";
            }

            if (ns.Contains("Environment") || ns.Contains("Bug") || ns.Contains("Manager"))
            {
                return "الإدارة العامة";
            }

            if (ns.Contains("Backup") || ns.Contains("ClsMasrofat"))
            {
                return "المبيعات والمشتريات";
            }

            // The third word comes from Localization2.UiStrings.MeasureKeyPrefix, so which
            // namespaces land here depends on that string, and this test runs before every rule
            // below it.
            if (ns.Contains("Supply") || ns.Contains("Weighing") || ns.Contains(Localization2.UiStrings.MeasureKeyPrefix()))
            {
                return "المقاولات والمقاولين";
            }

            if (ns.Contains("BulkClosure"))
            {
                return "المستودعات";
            }

            if (ns.Contains("User") || ns.Contains("Users"))
            {
                return "إدارة النظام";
            }

            // The second test reads the key, not the namespace, and ignores case: any form whose
            // name contains 'Permission' lands here unless an earlier namespace rule already
            // matched.
            if (ns.Contains("Plastic") || key.Contains("Permission", StringComparison.OrdinalIgnoreCase))
            {
                return "المستخدمين والصلاحيات";
            }

            // Only forms reach this 'Loss' test, since Xrp keys have already returned from the
            // report branch.
            if (ns.Contains("Loss"))
            {
                return "سجل حركات النظام";
            }

            if (ns.Contains("Project"))
            {
                return "المشاريع";
            }

            if (ns.Contains("Update"))
            {
                return "إدارة التحسينات";
            }

            // 'versions' is matched exactly as written, in lower case, because these namespace
            // tests are case-sensitive.
            if (ns.Contains("versions") || ns.Contains("Attachment"))
            {
                return "أدوات";
            }

            if (ns.Contains("Documents") || ns.Contains("CallManagement") || ns.Contains("Plumbing"))
            {
                return "الموظفين والخدمات";
            }

            // Discovery only passes names starting with Frm or Xrp, so this key test can only
            // match keys that arrive through GetOrCreate.
            if (key.StartsWith("OneDoc", StringComparison.OrdinalIgnoreCase))
            {
                return "تسجيل الدخول";
            }

            // Catch-all group: GroupOrderOf ranks it 999, and discovery drops any type that ends
            // here.
            return "عام";
        }

        /// <summary>
        /// Documents when the key is a DocumentKeys member or the group is one of the seven listed
        /// groups, compared ignoring case; anything else, a null group included, is General.
        /// Discovered entries pass their derived group, so a found form grouped by the Documents
        /// namespace rule becomes Documents, while GetOrCreate and IsDocumentsArea pass null and
        /// rely on DocumentKeys alone.
        /// </summary>
        private static PermissionArea DetectAreaFromKeyAndGroup(string key, string group)
        {
            if (DocumentKeys.Contains(key))
            {
                return PermissionArea.Documents;
            }

            if (!string.IsNullOrWhiteSpace(group))
            {
                if (string.Equals(group, "الموظفين والخدمات", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(group, "الوثائق", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(group, "شؤون الموظفين", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(group, "لوحة التحكم والتقارير", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(group, "الحسابات الخارجية", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(group, "المستودعات", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(group, "إقرار الوثائق", StringComparison.OrdinalIgnoreCase))
                {
                    return PermissionArea.Documents;
                }
            }

            return PermissionArea.General;
        }

        /// <summary>
        /// Title for a key without a static entry: the override if one exists; otherwise the key
        /// without a leading Frm or Xrp, split into words before each capital that follows a
        /// non-capital, then passed to TranslateKnownWords. Runs of capitals stay together, so
        /// 'FrmXMLImport' yields the single word 'XMLImport'. Example: 'FrmDocumentViewAll4' splits
        /// into 'Document View All4'; the first two words are translated, and the word step leaves
        /// 'All4' in Latin because it is not the token 'All'.
        /// </summary>
        private static string DeriveDisplayTitle(string key)
        {
            key = (key ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(key))
            {
                return string.Empty;
            }

            if (TitleOverrideMap.TryGetValue(key, out string overrideTitle))
            {
                return overrideTitle;
            }

            string name = key;
            // Only one prefix is removed, and only at the start; case is ignored, so 'frmorders'
            // also loses its first three letters.
            if (name.StartsWith("Frm", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(3);
            }
            else if (name.StartsWith("Xrp", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(3);
            }

            List<char> chars = new List<char>(name.Length + 10);
            for (int i = 0; i < name.Length; i++)
            {
                char current = name[i];
                // The i > 0 test keeps a space from being added before the first letter. Digits
                // and Arabic letters are never upper case, so they never start a new word.
                if (i > 0 && char.IsUpper(current) && !char.IsUpper(name[i - 1]))
                {
                    chars.Add(' ');
                }

                chars.Add(current);
            }

            return TranslateKnownWords(new string(chars.ToArray()).Trim());
        }

        /// <summary>
        /// Replaces whole English words, ignoring case, with Arabic words, one token per
        /// ReplaceWord call in the order written; the fixed Arabic outputs never equal a later
        /// English token, so each word is changed at most once. Singular and plural are separate
        /// tokens, so 'Template' and 'Templates' each need their own line, and any word without a
        /// line here stays in Latin.
        /// </summary>
        private static string TranslateKnownWords(string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            string result = title.Trim();
            result = ReplaceWord(result, "Documents", "الوثائق");
            result = ReplaceWord(result, "Permissions", "صلاحيات");
            result = ReplaceWord(result, "Roles", "صلاحيات");
            result = ReplaceWord(result, "Print", "الطباعة");
            result = ReplaceWord(result, "Builder", "منشئ");
            result = ReplaceWord(result, "Template", "قالب");
            result = ReplaceWord(result, "Templates", "قوالب");
            result = ReplaceWord(result, "Report", "تقرير");
            result = ReplaceWord(result, "Reports", "تقارير");
            result = ReplaceWord(result, "Document", "وثيقة");
            result = ReplaceWord(result, "Cost", "تكلفة");
            result = ReplaceWord(result, "Bearers", "الجهات");
            result = ReplaceWord(result, "Execution", "تنفيذ");
            result = ReplaceWord(result, "Shell", "واجهة");
            result = ReplaceWord(result, "Preview", "معاينة");
            result = ReplaceWord(result, "Activity", "حركة");
            result = ReplaceWord(result, "Project", "المشروع");
            result = ReplaceWord(result, "Invoice", "الفواتير");
            result = ReplaceWord(result, "Invoices", "الفواتير");
            result = ReplaceWord(result, "Assets", "أصول");
            result = ReplaceWord(result, "Register", "سجل");
            // The replacement for 'Customer' comes from
            // Localization2.UiStrings.DefaultCustomerName rather than a fixed word.
            result = ReplaceWord(result, "Customer", Localization2.UiStrings.DefaultCustomerName());
            result = ReplaceWord(result, "Request", "طلب");
            result = ReplaceWord(result, "Approval", "اعتماد");
            result = ReplaceWord(result, "Decision", "قرار");
            result = ReplaceWord(result, "BIR", "بيع");
            result = ReplaceWord(result, "Permission", "صلاحية");
            result = ReplaceWord(result, "Advanced", "دفعة");
            result = ReplaceWord(result, "Payment", "سند دفع");
            result = ReplaceWord(result, "Bond", "سند");
            result = ReplaceWord(result, "Receipt", "سند قبض");
            result = ReplaceWord(result, "View", "عرض");
            result = ReplaceWord(result, "All", "الكل");
            result = ReplaceWord(result, "Allocation", "تخصيص");
            result = ReplaceWord(result, "Employee", "الموظف");
            result = ReplaceWord(result, "Payroll", "الرواتب");
            result = ReplaceWord(result, "Loan", "السلفيات والقروض");
            result = ReplaceWord(result, "Archive", "أرشيف");
            result = ReplaceWord(result, "Sales", "المبيعات");
            result = ReplaceWord(result, "Purchase", "المشتريات");
            result = ReplaceWord(result, "Expense", "المصاريف");
            result = ReplaceWord(result, "Refund", "المرتجع");
            result = ReplaceWord(result, "Costs", "التكاليف");
            result = ReplaceWord(result, "Center", "المركز");
            result = ReplaceWord(result, "List", "قائمة");
            result = ReplaceWord(result, "Store", "المستودع");
            result = ReplaceWord(result, "Items", "المواد");
            result = ReplaceWord(result, "Item", "المادة");
            result = ReplaceWord(result, "Projects", "المشاريع");

            // Two last replacements taken from Localization2.UiStrings: the first swaps a source
            // text for a target text, the second turns a separator into a space, and the result is
            // trimmed once more.
            result = result
                .Replace(Localization2.UiStrings.TitleCleanupSource(), Localization2.UiStrings.TitleCleanupTarget())
                .Replace(Localization2.UiStrings.ReferenceSeparator(), " ")
                .Trim();

            // If the cleanup leaves nothing, the trimmed English title from before translation is
            // returned instead, so a non-blank input never produces an empty title.
            if (!string.IsNullOrWhiteSpace(result))
            {
                return result;
            }

            return title.Trim();
        }

        /// <summary>
        /// Token-level replace: splits on spaces, drops empty pieces and rejoins with single
        /// spaces, so 'Sales  Report' becomes 'Sales Report' even when no token matches. A piece
        /// must equal the token entirely, ignoring case: 'Reports' is not matched by 'Report', and
        /// 'Report,' with a comma is not matched at all. Null text comes back as an empty string,
        /// and whitespace-only text comes back unchanged.
        /// </summary>
        private static string ReplaceWord(string text, string token, string replacement)
        {
            if (string.IsNullOrWhiteSpace(text) || string.IsNullOrWhiteSpace(token))
            {
                return text ?? string.Empty;
            }

            string[] parts = text.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.Equals(parts[i], token, StringComparison.OrdinalIgnoreCase))
                {
                    parts[i] = replacement;
                }
            }

            return string.Join(" ", parts);
        }

        /// <summary>
        /// Sets only key, group, title and area; GroupOrder and ItemOrder keep their defaults until
        /// BuildEntries assigns them. Group and title are taken as given, without GroupOverrideMap,
        /// TitleOverrideMap or any check of their values.
        /// </summary>
        internal static PermissionCatalogEntry CreateEntry(string formName, string group, string title, PermissionArea area = PermissionArea.General)
        {
            return new PermissionCatalogEntry
            {
                FormName = formName,
                Group = group,
                Title = title,
                Area = area
            };
        }
    }
}
