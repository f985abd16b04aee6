namespace RalveDor.AppForms.Projects
{
    /// <summary>بند في شاشة «المشاريع»: مركز تكلفة يقود ملف مشروع.</summary>
    public sealed class ProjectFileListRow
    {
        public int CenterID { get; set; }

        public string CenterCode { get; set; }

        public string CenterName { get; set; }

        public bool IsActive { get; set; }

        /// <summary>كود الحالة الداخلي: 1 تحت التنفيذ، 2 مستمر، 3 مكتمل، 4 متوقف.</summary>
        public string StatusCode { get; set; }

        /// <summary>نصّ الحالة بالعربية.</summary>
        public string StatusArabic { get; set; }

        /// <summary>معرّف الطرف المتعاقد معه؛ فارغ إن لم يُرتبط طرف مع العقد.</summary>
        public int? CustomerAccountID { get; set; }

        /// <summary>اسم الطرف المتعاقد معه؛ فارغ إذا لم يُرتبط العقد بعد.</summary>
        public string CustomerName { get; set; }

        /// <summary>قيمة عقد المشروع.</summary>
        public decimal ContractValue { get; set; }

        /// <summary>«تابع لـ»: مركز التكلفة الأب؛ فارغ للمشاريع الرئيسية.</summary>
        public string ParentName { get; set; }

        /// <summary>الموقع.</summary>
        public string Location { get; set; }
    }

    /// <summary>ملف مشروع كامل.</summary>
    public sealed class ProjectFileData
    {
        public int CenterID { get; set; }

        public string CenterCode { get; set; }

        public string CenterName { get; set; }

        /// <summary>معرّف مركز التكلفة الأب؛ فارغ للمشاريع الرئيسية.</summary>
        public int? ParentID { get; set; }

        /// <summary>
        /// A new file starts as active.
        /// </summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// A new profile starts in status "1", under execution.
        /// </summary>
        public ProjectProfileService.ProjectProfileData Profile { get; set; } = new ProjectProfileService.ProjectProfileData { ProjectStatus = "1" };

        /// <summary>مشروع جديد لم يُحفظ بعد.</summary>
        public bool IsNew
        {
            // Any CenterID of zero or below counts as unsaved.
            get { return this.CenterID <= 0; }
        }
    }

    /// <summary>طلب إنشاء طرف جديد من نافذة مشروع جديد.</summary>
    public sealed class QuickCustomerRequest
    {
        public string Name { get; set; }

        public string Phone { get; set; }
    }

    /// <summary>
    /// مبالغ «ما قبل النظام» للمشروع.
    /// </summary>
    public sealed class ProjectPreSystemFigures
    {
        public bool HasOpeningEntries { get; set; }

        public decimal CostToDate { get; set; }

        public decimal RevenueToDate { get; set; }

        public decimal BilledToDate { get; set; }
    }
}
