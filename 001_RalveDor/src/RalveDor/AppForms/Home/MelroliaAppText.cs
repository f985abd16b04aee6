/*
 * Holds the home view's display strings (greetings, company detail lines, time markers, culture
 * codes, glyph names and user labels) as constants whose values are their own identifiers,
 * produced by nameof. For example, WelcomeGreetingMorning holds "WelcomeGreetingMorning".
 */
namespace RalveDor.AppForms.Home
{
    /// <summary>Hidden-string holder named by its callers: each member returns its own name; nothing is decoded.</summary>
    public static class MelroliaAppText
    {
        public const string ClockZerosPlaceholder = nameof(ClockZerosPlaceholder);
        public const string CompanyActivityLine = nameof(CompanyActivityLine);
        public const string CompanyAddressLine = nameof(CompanyAddressLine);
        public const string CompanyCurrencyLine = nameof(CompanyCurrencyLine);
        public const string CompanyEmailLine = nameof(CompanyEmailLine);
        public const string CompanyNameLine = nameof(CompanyNameLine);
        public const string CompanyPhoneLine = nameof(CompanyPhoneLine);
        /// <summary>
        /// Both culture-code constants hold their identifier text, the same as every other member.
        /// </summary>
        public const string CultureCodeArabicSaudi = nameof(CultureCodeArabicSaudi);
        public const string CultureCodeEnglishUs = nameof(CultureCodeEnglishUs);
        public const string DefaultUserLabel = nameof(DefaultUserLabel);
        public const string MelroliaBrandFontName = nameof(MelroliaBrandFontName);
        public const string MoonIconGlyph = nameof(MoonIconGlyph);
        public const string SunIconGlyph = nameof(SunIconGlyph);
        /// <summary>
        /// There are four time markers in two pairs, TimeAmMarker with TimePmMarker and
        /// TimeArabicAm with TimeArabicPm, and each has a distinct value.
        /// </summary>
        public const string TimeAmMarker = nameof(TimeAmMarker);
        public const string TimeArabicAm = nameof(TimeArabicAm);
        public const string TimeArabicPm = nameof(TimeArabicPm);
        public const string TimePmMarker = nameof(TimePmMarker);
        public const string UserNameLabel = nameof(UserNameLabel);
        /// <summary>
        /// Five greeting constants cover morning, noon, afternoon, evening and a generic case. This
        /// class does not decide which one applies at a given hour.
        /// </summary>
        public const string WelcomeGreetingAfternoon = nameof(WelcomeGreetingAfternoon);
        public const string WelcomeGreetingEvening = nameof(WelcomeGreetingEvening);
        public const string WelcomeGreetingGeneric = nameof(WelcomeGreetingGeneric);
        public const string WelcomeGreetingMorning = nameof(WelcomeGreetingMorning);
        public const string WelcomeGreetingNoon = nameof(WelcomeGreetingNoon);
    }
}
