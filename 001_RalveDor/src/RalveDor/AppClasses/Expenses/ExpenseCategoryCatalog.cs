namespace RalveDor.AppClasses.Expenses
{
    /// <summary>
    /// یک دستهٔ هزینهٔ شخصی با تطبیق چندمرحله‌ای به حساب Setup واقعی را نگه می‌دارد.
    /// Key حتی پس از تغییر برچسب یا ترتیب نمایش، پایدار می‌ماند.
    /// </summary>
    public sealed class ExpenseCategory
    {
        /// <summary>کلید TMC هزینه برای ترجیح آخرین کدحساب؛ هرگز برچسب کاربر-پسند نیست.</summary>
        public string Key { get; set; }

        /// <summary>برچسب شخصی‌سازی‌پذیر نمایشی در شبکهٔ هزینه‌های نوین.</summary>
        public string Name { get; set; }

        /// <summary>نام نمادگرافیک یا شناسهٔ جانمای کارت.</summary>
        public string Glyph { get; set; }

        /// <summary>نام رنگ پالت۰۰۳ برای شارهٔ شخصی‌سازی دسته.</summary>
        public string BadgeColor { get; set; }

        /// <summary>تا سه کدسرحساب تخصصی که پیش از درخت Setup جستجو می‌شوند.</summary>
        public string[] AccountCodes { get; set; }

        /// <summary>نام کدسرحساب راهنمای تکمیلی برای Make و پشتیبانی.</summary>
        public string GuideName { get; set; }
    }

    /// <summary>
    /// نتیجهٔ تطبیق یک دسته با تایپ کامل Setup.
    /// FromGuideCode=True یعنی تطبیق از یک کد تخصصی توصیه‌شده رسیده؛
    /// False یعنی کاربر مستقیماً حساب را انتخاب کرده و دستهٔ درج‌شده از روی همان حساب تعیین شده است.
    /// </summary>
    public sealed class ExpenseAccountResolution
    {
        /// <summary>
        /// The default of 0 means unresolved. IsResolved and Display both test for a value above
        /// zero.
        /// </summary>
        public int AccountId { get; set; }
        public string AccountCode { get; set; }
        public string AccountName { get; set; }
        public bool FromGuideCode { get; set; }

        public bool IsResolved
        {
            get { return AccountId > 0; }
        }

        /// <summary>نمایش مقام تطبیق؛ از این مقام به‌عنوان شارهٔ کنار دکمه استفاده می‌شود.</summary>
        public string Display
        {
            get
            {
                // Returns an empty string when unresolved. Null code or name parts become empty,
                // so the result is never null.
                return AccountId > 0
                    ? (AccountCode ?? string.Empty) + Localization2.UiStrings.PayTypeSeparator() + (AccountName ?? string.Empty)
                    : string.Empty;
            }
        }
    }
}
