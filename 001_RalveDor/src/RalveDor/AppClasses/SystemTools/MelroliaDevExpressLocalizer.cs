/*
 * Installs replacement string localizers for four DevExpress control families (grid, editors,
 * print preview and bars) and sets DevExpress's default fonts from the family name in
 * MelroliaFontProvider.ResolvedFamily. Register is the entry point and runs once behind a flag. It
 * calls RegisterLocalizers, which assigns one instance of each nested localizer subclass to that
 * family's static Active property, and then calls SetDefaultFont. The grid and editor localizers
 * answer known ids through a switch that calls Localization2.UiStrings or Messages.MessageTexts on
 * every lookup. The preview and bar localizers instead read two static dictionaries whose strings
 * are computed once, when the class's static fields are initialized. Any id not handled falls
 * through to the DevExpress base localizer, so only the listed ids change.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace RalveDor.AppClasses.SystemTools
{
    // DevExpress controls have built-in English strings for grid filter
    // panels, editors, printing preview buttons and bar menus.
    // We replace those with Arabic.
    public static class MelroliaDevExpressLocalizer
    {
        /// <summary>
        /// Size for the editor default font built in SetDefaultFont, in points, because the
        /// Font(string, float) constructor used there measures in points.
        /// </summary>
        private const float DefaultFontSize = 9f;
        /// <summary>
        /// Size for the menu default font. It is a separate constant from DefaultFontSize although
        /// both hold 9, so the menu font can be resized without touching the editor font.
        /// </summary>
        private const float DefaultMenuFontSize = 9f;
        /// <summary>
        /// Set at the start of the first Register call, before any work is done, so every later
        /// Register call returns at once whatever the first call achieved.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// Guards RegisterLocalizers on its own because that method is public and can be called
        /// without Register. Whichever path runs first installs the localizers, and the other finds
        /// this flag already true.
        /// </summary>
        private static bool _localizersRegistered;

        /// <summary>
        /// One-time setup: localizers first, then fonts. Example: the first call sees _registered
        /// false, sets it, installs the four localizers and then the fonts. A second call stops at
        /// the guard and neither reapplies nor undoes anything.
        /// </summary>
        public static void Register()
        {
            // Returning here makes repeated calls harmless: no localizer is replaced a second time
            // and no new Font objects are created.
            if (_registered) return;
            // The flag goes up before the two calls. If SetDefaultFont throws something other than
            // ArgumentException, the exception leaves Register, and a later call still returns at
            // the guard above.
            _registered = true;
            // If RegisterLocalizers was already called directly, its own flag turns this call into
            // an immediate return, so the localizers are never installed twice.
            RegisterLocalizers();
            // Runs after the localizers are in place. Its failures are limited to the
            // ArgumentException it catches itself; anything else propagates to the caller of
            // Register.
            SetDefaultFont();
        }

        // Swaps DevExpress' built-in English string tables for Arabic ones
        // for the grid, the editors, the print preview and the bars.
        public static void RegisterLocalizers()
        {
            // A second call returns here, so this class assigns each DevExpress Active slot at
            // most once.
            if (_localizersRegistered) return;
            // Raised before the four assignments, so an assignment that throws is not attempted
            // again on a later call.
            _localizersRegistered = true;
            // Each assignment has its own try block, so an exception from one is discarded and the
            // remaining families are still localized. The family whose assignment failed keeps
            // whatever localizer was active before. GridLocalizer.Active is a static property, so
            // this single GridStringLocalizer instance serves every grid in the process from here
            // on.
            try { DevExpress.XtraGrid.Localization.GridLocalizer.Active = new GridStringLocalizer(); } catch (Exception) { }
            // The editors' localizer is replaced the same way. An exception here does not stop the
            // preview and bar assignments below.
            try { DevExpress.XtraEditors.Controls.Localizer.Active = new ControlsStringLocalizer(); } catch (Exception) { }
            // PreviewStringLocalizer reads the static ArabicPreviewStrings dictionary. That
            // dictionary is built during the static initialization of this class, which has
            // already happened by the time this static method runs.
            try { DevExpress.XtraPrinting.Localization.PreviewLocalizer.Active = new PreviewStringLocalizer(); } catch (Exception) { }
            // Last of the four independent assignments. Its localizer reads ArabicBarStrings the
            // same way the preview localizer reads its dictionary.
            try { DevExpress.XtraBars.Localization.BarLocalizer.Active = new BarStringLocalizer(); } catch (Exception) { }
        }

        /// <summary>
        /// Builds the editor and menu default fonts from one family name at fixed sizes, then hands
        /// the editor font to DevExpress appearance objects. Nothing changes when the family name
        /// is blank.
        /// </summary>
        private static void SetDefaultFont()
        {
            // Only ArgumentException is caught. Any other exception thrown inside leaves this
            // method and so leaves Register.
            try
            {
                // Read once and used for both fonts, so the editor and menu defaults always share
                // a family.
                string fontFamily = MelroliaFontProvider.ResolvedFamily;
                // Null, empty or whitespace-only names end the method with DevExpress's own
                // default fonts untouched. For example, a value of three spaces returns here
                // before any Font is created.
                if (string.IsNullOrWhiteSpace(fontFamily)) return;
                // With the constant above, this is a 9-point font in the resolved family, set as
                // the default editor font.
                DevExpress.XtraEditors.WindowsFormsSettings.DefaultFont = new Font(fontFamily, DefaultFontSize);
                // A separate Font object sized by DefaultMenuFontSize. There is no rollback: if
                // this line throws ArgumentException, the editor default set on the line above
                // stays in place.
                DevExpress.XtraEditors.WindowsFormsSettings.DefaultMenuFont = new Font(fontFamily, DefaultMenuFontSize);
                // Reads back the editor default just assigned, so this line must stay after that
                // assignment. Placed earlier, it would pick up whatever default was there before.
                DevExpress.Utils.AppearanceObject.DefaultFont = DevExpress.XtraEditors.WindowsFormsSettings.DefaultFont;
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Maps print-preview string ids, cast from integers, to text from Localization2.UiStrings.
        /// Each method runs once during static initialization and its result is stored, so later
        /// changes in what those methods return are not seen here. Several ids share a helper: 315,
        /// 370, 378, 383, 404, 409, 414 and 420 all use kQz(), and 566 to 575 reuse the helpers of
        /// 555 and 557 to 565. With this indexer-style initializer a repeated key overwrites the
        /// earlier entry instead of throwing, and entry order has no effect on lookup.
        /// </summary>
        private static readonly Dictionary<DevExpress.XtraPrinting.Localization.PreviewStringId, string> ArabicPreviewStrings = new Dictionary<DevExpress.XtraPrinting.Localization.PreviewStringId, string>
        {
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)2] = Localization2.UiStrings.al(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)1] = Localization2.UiStrings.aI(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)3] = Localization2.UiStrings.IEF(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)4] = Localization2.UiStrings.EIS(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)6] = Localization2.UiStrings.kOm(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)447] = Localization2.UiStrings.kOm(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)448] = Localization2.UiStrings.aTt(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)449] = Localization2.UiStrings.kON(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)450] = Localization2.UiStrings.kOn(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)451] = Localization2.UiStrings.kOO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)452] = Localization2.UiStrings.kOo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)453] = Localization2.UiStrings.kOP(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)454] = Localization2.UiStrings.eml(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)455] = Localization2.UiStrings.il(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)456] = Localization2.UiStrings.kOp(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)457] = Localization2.UiStrings.kOQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)458] = Localization2.UiStrings.cvp(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)459] = Localization2.UiStrings.dST(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)460] = Localization2.UiStrings.kOq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)461] = Localization2.UiStrings.kOR(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)462] = Localization2.UiStrings.ajY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)463] = Localization2.UiStrings.kOr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)464] = Localization2.UiStrings.kOS(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)465] = Localization2.UiStrings.kOs(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)466] = Localization2.UiStrings.kOT(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)467] = Localization2.UiStrings.tc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)468] = Localization2.UiStrings.kOt(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)469] = Localization2.UiStrings.emg(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)470] = Localization2.UiStrings.Iym(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)471] = Localization2.UiStrings.IyN(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)472] = Localization2.UiStrings.Iyn(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)473] = Localization2.UiStrings.Iyo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)474] = Localization2.UiStrings.kOU(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)475] = Localization2.UiStrings.kOu(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)476] = Localization2.UiStrings.kOV(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)477] = Localization2.UiStrings.kOv(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)478] = Localization2.UiStrings.kOW(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)479] = Localization2.UiStrings.il(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)480] = Localization2.UiStrings.kOw(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)481] = Localization2.UiStrings.Esx(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)482] = Localization2.UiStrings.eMh(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)483] = Localization2.UiStrings.KOD(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)484] = Localization2.UiStrings.kOO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)485] = Localization2.UiStrings.HW(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)486] = Localization2.UiStrings.EUz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)487] = Localization2.UiStrings.kOX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)488] = Localization2.UiStrings.kOx(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)489] = Localization2.UiStrings.kOY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)490] = Localization2.UiStrings.kOQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)491] = Localization2.UiStrings.cvp(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)492] = Localization2.UiStrings.kOy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)493] = Localization2.UiStrings.kOq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)494] = Localization2.UiStrings.kOR(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)495] = Localization2.UiStrings.kOZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)496] = Localization2.UiStrings.kOr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)497] = Localization2.UiStrings.kON(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)498] = Localization2.UiStrings.kOs(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)499] = Localization2.UiStrings.kOT(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)500] = Localization2.UiStrings.tc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)501] = Localization2.UiStrings.emg(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)502] = Localization2.UiStrings.kOz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)503] = Localization2.UiStrings.koA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)504] = Localization2.UiStrings.koa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)505] = Localization2.UiStrings.koB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)506] = Localization2.UiStrings.kob(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)507] = Localization2.UiStrings.koC(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)508] = Localization2.UiStrings.kOV(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)509] = Localization2.UiStrings.koc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)510] = Localization2.UiStrings.koD(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)511] = Localization2.UiStrings.kod(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)512] = Localization2.UiStrings.kOw(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)513] = Localization2.UiStrings.koE(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)514] = Localization2.UiStrings.IOK(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)515] = Localization2.UiStrings.koe(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)516] = Localization2.UiStrings.kOO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)517] = Localization2.UiStrings.kON(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)518] = Localization2.UiStrings.IKL(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)519] = Localization2.UiStrings.koF(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)520] = Localization2.UiStrings.kOX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)521] = Localization2.UiStrings.kof(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)522] = Localization2.UiStrings.koG(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)523] = Localization2.UiStrings.kog(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)524] = Localization2.UiStrings.koH(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)525] = Localization2.UiStrings.koh(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)526] = Localization2.UiStrings.koI(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)527] = Localization2.UiStrings.koi(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)528] = Localization2.UiStrings.koJ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)529] = Localization2.UiStrings.koj(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)530] = Localization2.UiStrings.koK(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)531] = Localization2.UiStrings.kok(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)532] = Localization2.UiStrings.koL(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)533] = Localization2.UiStrings.kol(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)534] = Localization2.UiStrings.koM(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)535] = Localization2.UiStrings.kom(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)536] = Localization2.UiStrings.koN(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)537] = Localization2.UiStrings.kon(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)538] = Localization2.UiStrings.koO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)539] = Localization2.UiStrings.koo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)540] = Localization2.UiStrings.koP(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)541] = Localization2.UiStrings.kop(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)542] = Localization2.UiStrings.koQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)543] = Localization2.UiStrings.koq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)544] = Localization2.UiStrings.koR(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)545] = Localization2.UiStrings.kor(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)546] = Localization2.UiStrings.koS(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)547] = Localization2.UiStrings.kos(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)548] = Localization2.UiStrings.koT(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)549] = Localization2.UiStrings.kot(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)550] = Localization2.UiStrings.koK(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)551] = Localization2.UiStrings.koU(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)552] = Localization2.UiStrings.kou(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)553] = Localization2.UiStrings.koV(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)554] = Localization2.UiStrings.kov(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)555] = Localization2.UiStrings.eMy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)556] = Localization2.UiStrings.koW(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)557] = Localization2.UiStrings.kow(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)558] = Localization2.UiStrings.koX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)559] = Localization2.UiStrings.kox(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)560] = Localization2.UiStrings.koY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)561] = Localization2.UiStrings.koy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)562] = Localization2.UiStrings.koZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)563] = Localization2.UiStrings.elr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)564] = Localization2.UiStrings.koz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)565] = Localization2.UiStrings.kPA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)566] = Localization2.UiStrings.eMy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)567] = Localization2.UiStrings.kow(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)568] = Localization2.UiStrings.koX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)569] = Localization2.UiStrings.kox(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)570] = Localization2.UiStrings.koY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)571] = Localization2.UiStrings.koy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)572] = Localization2.UiStrings.koZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)573] = Localization2.UiStrings.elr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)574] = Localization2.UiStrings.koz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)575] = Localization2.UiStrings.kPA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)576] = Localization2.UiStrings.kPa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)577] = Localization2.UiStrings.kPB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)578] = Localization2.UiStrings.kPb(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)579] = Localization2.UiStrings.kPC(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)580] = Localization2.UiStrings.kPc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)581] = Localization2.UiStrings.kPD(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)582] = Localization2.UiStrings.kPd(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)583] = Localization2.UiStrings.kPE(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)584] = Localization2.UiStrings.elq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)587] = Localization2.UiStrings.kPa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)588] = Localization2.UiStrings.kPb(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)589] = Localization2.UiStrings.kPC(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)590] = Localization2.UiStrings.kPc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)591] = Localization2.UiStrings.kPD(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)592] = Localization2.UiStrings.kPd(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)593] = Localization2.UiStrings.kPE(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)594] = Localization2.UiStrings.elq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)597] = Localization2.UiStrings.kPe(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)598] = Localization2.UiStrings.kPF(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)599] = Localization2.UiStrings.kPf(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)600] = Localization2.UiStrings.kPG(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)601] = Localization2.UiStrings.kPg(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)602] = Localization2.UiStrings.kPH(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)603] = Localization2.UiStrings.kPh(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)604] = Localization2.UiStrings.kPI(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)605] = Localization2.UiStrings.kPi(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)606] = Localization2.UiStrings.kPJ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)607] = Localization2.UiStrings.kPj(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)608] = Localization2.UiStrings.kPK(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)609] = Localization2.UiStrings.kPk(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)610] = Localization2.UiStrings.kPL(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)611] = Localization2.UiStrings.kPl(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)612] = Localization2.UiStrings.kPM(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)613] = Localization2.UiStrings.kPm(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)614] = Localization2.UiStrings.kPN(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)615] = Localization2.UiStrings.kPn(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)616] = Localization2.UiStrings.kPO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)617] = Localization2.UiStrings.kPo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)618] = Localization2.UiStrings.kPP(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)619] = Localization2.UiStrings.kPp(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)620] = Localization2.UiStrings.kPQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)621] = Localization2.UiStrings.kPq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)622] = Localization2.UiStrings.kPR(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)623] = Localization2.UiStrings.kPr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)624] = Localization2.UiStrings.kPS(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)625] = Localization2.UiStrings.kPs(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)626] = Localization2.UiStrings.kPT(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)627] = Localization2.UiStrings.kPt(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)628] = Localization2.UiStrings.kPU(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)629] = Localization2.UiStrings.kPu(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)630] = Localization2.UiStrings.kPV(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)631] = Localization2.UiStrings.kPv(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)632] = Localization2.UiStrings.kPW(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)633] = Localization2.UiStrings.kPw(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)634] = Localization2.UiStrings.kPX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)635] = Localization2.UiStrings.KRy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)636] = Localization2.UiStrings.kPx(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)637] = Localization2.UiStrings.kPY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)638] = Localization2.UiStrings.kPy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)639] = Localization2.UiStrings.kPZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)640] = Localization2.UiStrings.kPz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)643] = Localization2.UiStrings.kPY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)644] = Localization2.UiStrings.kPy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)645] = Localization2.UiStrings.kPZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)646] = Localization2.UiStrings.kPz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)647] = Localization2.UiStrings.kpA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)8] = Localization2.UiStrings.kOR(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)10] = Localization2.UiStrings.ajY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)12] = Localization2.UiStrings.kOr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)14] = Localization2.UiStrings.kON(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)16] = Localization2.UiStrings.kOT(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)18] = Localization2.UiStrings.emg(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)20] = Localization2.UiStrings.tc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)22] = Localization2.UiStrings.kOO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)24] = Localization2.UiStrings.cvp(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)26] = Localization2.UiStrings.Iym(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)28] = Localization2.UiStrings.IyN(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)30] = Localization2.UiStrings.Iyn(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)32] = Localization2.UiStrings.Iyo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)34] = Localization2.UiStrings.kOU(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)36] = Localization2.UiStrings.kpa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)38] = Localization2.UiStrings.kpB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)40] = Localization2.UiStrings.kOs(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)42] = Localization2.UiStrings.kOq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)44] = Localization2.UiStrings.kpb(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)46] = Localization2.UiStrings.kpC(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)48] = Localization2.UiStrings.kOY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)49] = Localization2.UiStrings.kOX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)50] = Localization2.UiStrings.kof(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)51] = Localization2.UiStrings.kOQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)53] = Localization2.UiStrings.kOV(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)54] = Localization2.UiStrings.kOw(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)55] = Localization2.UiStrings.kpc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)56] = Localization2.UiStrings.kpD(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)278] = Localization2.UiStrings.elG(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)279] = Localization2.UiStrings.aLX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)280] = Localization2.UiStrings.kpa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)281] = Localization2.UiStrings.kpd(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)282] = Localization2.UiStrings.kpE(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)283] = Localization2.UiStrings.ajY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)284] = Localization2.UiStrings.kOv(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)285] = Localization2.UiStrings.kpe(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)286] = Localization2.UiStrings.EJU(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)287] = Localization2.UiStrings.kpF(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)288] = Localization2.UiStrings.Oz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)289] = Localization2.UiStrings.kpf(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)290] = Localization2.UiStrings.kpG(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)291] = Localization2.UiStrings.kpg(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)292] = Localization2.UiStrings.kpH(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)293] = Localization2.UiStrings.KOC(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)294] = Localization2.UiStrings.kph(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)295] = Localization2.UiStrings.kpI(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)296] = Localization2.UiStrings.kpi(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)297] = Localization2.UiStrings.egH(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)298] = Localization2.UiStrings.kpE(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)59] = Localization2.UiStrings.kpJ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)58] = Localization2.UiStrings.eMy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)61] = Localization2.UiStrings.elr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)62] = Localization2.UiStrings.koz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)64] = Localization2.UiStrings.koZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)66] = Localization2.UiStrings.kow(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)68] = Localization2.UiStrings.koY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)69] = Localization2.UiStrings.koy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)71] = Localization2.UiStrings.koX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)72] = Localization2.UiStrings.kox(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)74] = Localization2.UiStrings.koW(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)92] = Localization2.UiStrings.PageNumberFormat(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)96] = Localization2.UiStrings.kpj(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)93] = Localization2.UiStrings.kpK(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)94] = Localization2.UiStrings.kGi(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)97] = Localization2.UiStrings.kpk(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)98] = Localization2.UiStrings.ai(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)113] = Localization2.UiStrings.kpL(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)232] = Localization2.UiStrings.kpl(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)266] = Localization2.UiStrings.kpM(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)267] = Localization2.UiStrings.elQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)268] = Localization2.UiStrings.kpm(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)269] = Localization2.UiStrings.kpN(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)270] = Localization2.UiStrings.kpn(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)271] = Localization2.UiStrings.kpO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)272] = Localization2.UiStrings.kpo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)273] = Localization2.UiStrings.kpP(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)274] = Localization2.UiStrings.koZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)275] = Localization2.UiStrings.kpp(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)276] = Localization2.UiStrings.kpQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)277] = Localization2.UiStrings.kpq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)76] = Localization2.UiStrings.kpR(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)78] = Localization2.UiStrings.kpr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)80] = Localization2.UiStrings.kpS(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)82] = Localization2.UiStrings.kps(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)84] = Localization2.UiStrings.kpT(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)86] = Localization2.UiStrings.kpt(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)88] = Localization2.UiStrings.kpU(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)89] = Localization2.UiStrings.kpu(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)650] = Localization2.UiStrings.EUz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)649] = Localization2.UiStrings.kpV(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)197] = Localization2.UiStrings.kpv(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)198] = Localization2.UiStrings.kpW(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)199] = Localization2.UiStrings.kpw(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)200] = Localization2.UiStrings.kpX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)201] = Localization2.UiStrings.kpx(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)202] = Localization2.UiStrings.kpY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)203] = Localization2.UiStrings.kpy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)311] = Localization2.UiStrings.kpZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)312] = Localization2.UiStrings.kpz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)313] = Localization2.UiStrings.kQA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)314] = Localization2.UiStrings.kQa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)233] = Localization2.UiStrings.JCQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)234] = Localization2.UiStrings.kQB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)235] = Localization2.UiStrings.kQb(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)115] = Localization2.UiStrings.ak(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)186] = Localization2.UiStrings.aTt(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)116] = Localization2.UiStrings.kQC(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)117] = Localization2.UiStrings.kQc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)118] = Localization2.UiStrings.kQD(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)119] = Localization2.UiStrings.kQd(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)120] = Localization2.UiStrings.kQE(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)121] = Localization2.UiStrings.kQe(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)122] = Localization2.UiStrings.kQF(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)123] = Localization2.UiStrings.kQf(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)124] = Localization2.UiStrings.kQG(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)125] = Localization2.UiStrings.kQg(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)126] = Localization2.UiStrings.kQH(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)127] = Localization2.UiStrings.kQh(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)128] = Localization2.UiStrings.kQI(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)129] = Localization2.UiStrings.kQi(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)130] = Localization2.UiStrings.kQJ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)134] = Localization2.UiStrings.kQj(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)135] = Localization2.UiStrings.kQK(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)136] = Localization2.UiStrings.kQk(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)138] = Localization2.UiStrings.kQL(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)139] = Localization2.UiStrings.kQl(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)140] = Localization2.UiStrings.aLy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)168] = Localization2.UiStrings.cvp(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)185] = Localization2.UiStrings.kQM(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)187] = Localization2.UiStrings.kQm(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)192] = Localization2.UiStrings.kQN(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)193] = Localization2.UiStrings.kQn(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)194] = Localization2.UiStrings.kQO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)173] = Localization2.UiStrings.kQo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)174] = Localization2.UiStrings.kQP(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)175] = Localization2.UiStrings.kQp(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)165] = Localization2.UiStrings.kQQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)188] = Localization2.UiStrings.kQq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)141] = Localization2.UiStrings.kQR(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)142] = Localization2.UiStrings.kQr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)143] = Localization2.UiStrings.kQS(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)148] = Localization2.UiStrings.kQs(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)149] = Localization2.UiStrings.kQT(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)435] = Localization2.UiStrings.kQt(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)436] = Localization2.UiStrings.kQU(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)437] = Localization2.UiStrings.kQu(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)438] = Localization2.UiStrings.kQV(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)439] = Localization2.UiStrings.kQv(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)440] = Localization2.UiStrings.kQW(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)441] = Localization2.UiStrings.kQw(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)442] = Localization2.UiStrings.kQX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)443] = Localization2.UiStrings.kQx(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)444] = Localization2.UiStrings.kQY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)445] = Localization2.UiStrings.kQy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)446] = Localization2.UiStrings.kQZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)315] = Localization2.UiStrings.kQz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)370] = Localization2.UiStrings.kQz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)378] = Localization2.UiStrings.kQz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)383] = Localization2.UiStrings.kQz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)404] = Localization2.UiStrings.kQz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)409] = Localization2.UiStrings.kQz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)414] = Localization2.UiStrings.kQz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)420] = Localization2.UiStrings.kQz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)362] = Localization2.UiStrings.kqA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)375] = Localization2.UiStrings.kqA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)380] = Localization2.UiStrings.kqA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)400] = Localization2.UiStrings.kqA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)405] = Localization2.UiStrings.kqA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)410] = Localization2.UiStrings.kqA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)363] = Localization2.UiStrings.kqa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)376] = Localization2.UiStrings.kqa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)381] = Localization2.UiStrings.kqa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)401] = Localization2.UiStrings.kqa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)406] = Localization2.UiStrings.kqa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)411] = Localization2.UiStrings.kqa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)364] = Localization2.UiStrings.kqB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)377] = Localization2.UiStrings.kqB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)382] = Localization2.UiStrings.kqB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)402] = Localization2.UiStrings.kqB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)407] = Localization2.UiStrings.kqB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)412] = Localization2.UiStrings.kqB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)365] = Localization2.UiStrings.kqb(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)403] = Localization2.UiStrings.kqb(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)408] = Localization2.UiStrings.kqb(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)413] = Localization2.UiStrings.kqb(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)316] = Localization2.UiStrings.kqC(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)321] = Localization2.UiStrings.kqc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)322] = Localization2.UiStrings.kqD(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)323] = Localization2.UiStrings.kqd(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)324] = Localization2.UiStrings.kqE(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)325] = Localization2.UiStrings.kqe(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)326] = Localization2.UiStrings.kqF(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)327] = Localization2.UiStrings.kqf(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)328] = Localization2.UiStrings.kPZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)329] = Localization2.UiStrings.KXc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)330] = Localization2.UiStrings.kqG(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)331] = Localization2.UiStrings.kqg(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)332] = Localization2.UiStrings.JCQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)339] = Localization2.UiStrings.kqH(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)340] = Localization2.UiStrings.JCQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)342] = Localization2.UiStrings.kqh(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)343] = Localization2.UiStrings.kqI(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)344] = Localization2.UiStrings.ECO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)345] = Localization2.UiStrings.kqi(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)346] = Localization2.UiStrings.kqJ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)317] = Localization2.UiStrings.kqj(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)318] = Localization2.UiStrings.kqK(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)319] = Localization2.UiStrings.kqk(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)653] = Localization2.UiStrings.kqL(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)670] = Localization2.UiStrings.kqL(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)366] = Localization2.UiStrings.kql(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)367] = Localization2.UiStrings.ECO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)368] = Localization2.UiStrings.kqM(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)369] = Localization2.UiStrings.kqm(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)371] = Localization2.UiStrings.kqN(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)372] = Localization2.UiStrings.kqn(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)373] = Localization2.UiStrings.kqO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)374] = Localization2.UiStrings.kqo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)379] = Localization2.UiStrings.kqo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)384] = Localization2.UiStrings.kqO(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)385] = Localization2.UiStrings.kqP(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)386] = Localization2.UiStrings.kqo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)387] = Localization2.UiStrings.kqp(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)389] = Localization2.UiStrings.kqQ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)390] = Localization2.UiStrings.kqq(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)391] = Localization2.UiStrings.kqR(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)392] = Localization2.UiStrings.abT(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)393] = Localization2.UiStrings.kqr(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)394] = Localization2.UiStrings.kqS(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)395] = Localization2.UiStrings.kqs(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)396] = Localization2.UiStrings.kqT(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)398] = Localization2.UiStrings.kqt(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)399] = Localization2.UiStrings.kqU(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)415] = Localization2.UiStrings.kqN(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)416] = Localization2.UiStrings.kqn(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)417] = Localization2.UiStrings.kqu(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)418] = Localization2.UiStrings.kqV(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)419] = Localization2.UiStrings.kqv(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)776] = Localization2.UiStrings.kqW(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)777] = Localization2.UiStrings.hJo(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)778] = Localization2.UiStrings.kqw(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)779] = Localization2.UiStrings.kqX(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)780] = Localization2.UiStrings.kqx(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)675] = Localization2.UiStrings.kqY(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)676] = Localization2.UiStrings.kqy(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)678] = Localization2.UiStrings.ak(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)679] = Localization2.UiStrings.kqZ(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)682] = Localization2.UiStrings.kqz(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)683] = Localization2.UiStrings.kRA(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)684] = Localization2.UiStrings.kRa(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)685] = Localization2.UiStrings.kRB(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)688] = Localization2.UiStrings.kRb(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)689] = Localization2.UiStrings.kRC(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)690] = Localization2.UiStrings.kRc(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)691] = Localization2.UiStrings.kRD(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)694] = Localization2.UiStrings.kRd(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)695] = Localization2.UiStrings.kRE(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)696] = Localization2.UiStrings.kRe(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)699] = Localization2.UiStrings.kRF(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)701] = Localization2.UiStrings.kRf(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)702] = Localization2.UiStrings.kRG(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)674] = Localization2.UiStrings.kRg(),
            [(DevExpress.XtraPrinting.Localization.PreviewStringId)660] = Localization2.UiStrings.kqL()
        };

        /// <summary>
        /// Maps bar string ids, cast from integers, to Localization2.UiStrings text evaluated once
        /// at static initialization, like the preview dictionary. Some helpers are shared across
        /// families: GMB() serves bar ids 5 and 14 and grid id 2, cvp() serves bar id 125, grid id
        /// 176 and several preview ids, and JCQ() serves bar id 28 and grid id 27. Editing one of
        /// these changes every place that uses it. Ids missing from this table keep DevExpress's
        /// own bar text through the base localizer.
        /// </summary>
        private static readonly Dictionary<DevExpress.XtraBars.Localization.BarString, string> ArabicBarStrings = new Dictionary<DevExpress.XtraBars.Localization.BarString, string>
        {
            [(DevExpress.XtraBars.Localization.BarString)109] = Localization2.UiStrings.kRH(),
            [(DevExpress.XtraBars.Localization.BarString)37] = Localization2.UiStrings.il(),
            [(DevExpress.XtraBars.Localization.BarString)38] = Localization2.UiStrings.tc(),
            [(DevExpress.XtraBars.Localization.BarString)39] = Localization2.UiStrings.emg(),
            [(DevExpress.XtraBars.Localization.BarString)40] = Localization2.UiStrings.kRh(),
            [(DevExpress.XtraBars.Localization.BarString)41] = Localization2.UiStrings.IEF(),
            [(DevExpress.XtraBars.Localization.BarString)42] = Localization2.UiStrings.kRI(),
            [(DevExpress.XtraBars.Localization.BarString)22] = Localization2.UiStrings.kRi(),
            [(DevExpress.XtraBars.Localization.BarString)23] = Localization2.UiStrings.kRJ(),
            [(DevExpress.XtraBars.Localization.BarString)24] = Localization2.UiStrings.kRj(),
            [(DevExpress.XtraBars.Localization.BarString)26] = Localization2.UiStrings.kRK(),
            [(DevExpress.XtraBars.Localization.BarString)25] = Localization2.UiStrings.kRk(),
            [(DevExpress.XtraBars.Localization.BarString)27] = Localization2.UiStrings.kRL(),
            [(DevExpress.XtraBars.Localization.BarString)28] = Localization2.UiStrings.JCQ(),
            [(DevExpress.XtraBars.Localization.BarString)77] = Localization2.UiStrings.kRl(),
            [(DevExpress.XtraBars.Localization.BarString)78] = Localization2.UiStrings.kRM(),
            [(DevExpress.XtraBars.Localization.BarString)79] = Localization2.UiStrings.kRm(),
            [(DevExpress.XtraBars.Localization.BarString)80] = Localization2.UiStrings.kRN(),
            [(DevExpress.XtraBars.Localization.BarString)81] = Localization2.UiStrings.kRn(),
            [(DevExpress.XtraBars.Localization.BarString)71] = Localization2.UiStrings.kRO(),
            [(DevExpress.XtraBars.Localization.BarString)72] = Localization2.UiStrings.kRo(),
            [(DevExpress.XtraBars.Localization.BarString)73] = Localization2.UiStrings.kRP(),
            [(DevExpress.XtraBars.Localization.BarString)74] = Localization2.UiStrings.kRp(),
            [(DevExpress.XtraBars.Localization.BarString)75] = Localization2.UiStrings.kRQ(),
            [(DevExpress.XtraBars.Localization.BarString)76] = Localization2.UiStrings.kRq(),
            [(DevExpress.XtraBars.Localization.BarString)110] = Localization2.UiStrings.kRR(),
            [(DevExpress.XtraBars.Localization.BarString)111] = Localization2.UiStrings.kRr(),
            [(DevExpress.XtraBars.Localization.BarString)112] = Localization2.UiStrings.kRS(),
            [(DevExpress.XtraBars.Localization.BarString)113] = Localization2.UiStrings.kRs(),
            [(DevExpress.XtraBars.Localization.BarString)114] = Localization2.UiStrings.kRT(),
            [(DevExpress.XtraBars.Localization.BarString)115] = Localization2.UiStrings.kRt(),
            [(DevExpress.XtraBars.Localization.BarString)116] = Localization2.UiStrings.kRU(),
            [(DevExpress.XtraBars.Localization.BarString)117] = Localization2.UiStrings.kRu(),
            [(DevExpress.XtraBars.Localization.BarString)118] = Localization2.UiStrings.kRV(),
            [(DevExpress.XtraBars.Localization.BarString)119] = Localization2.UiStrings.kRv(),
            [(DevExpress.XtraBars.Localization.BarString)120] = Localization2.UiStrings.kRW(),
            [(DevExpress.XtraBars.Localization.BarString)121] = Localization2.UiStrings.kRw(),
            [(DevExpress.XtraBars.Localization.BarString)122] = Localization2.UiStrings.kRX(),
            [(DevExpress.XtraBars.Localization.BarString)123] = Localization2.UiStrings.kRx(),
            [(DevExpress.XtraBars.Localization.BarString)124] = Localization2.UiStrings.kRY(),
            [(DevExpress.XtraBars.Localization.BarString)125] = Localization2.UiStrings.cvp(),
            [(DevExpress.XtraBars.Localization.BarString)126] = Localization2.UiStrings.kRy(),
            [(DevExpress.XtraBars.Localization.BarString)2] = Localization2.UiStrings.kRZ(),
            [(DevExpress.XtraBars.Localization.BarString)3] = Localization2.UiStrings.kRz(),
            [(DevExpress.XtraBars.Localization.BarString)4] = Localization2.UiStrings.krA(),
            [(DevExpress.XtraBars.Localization.BarString)5] = Localization2.UiStrings.GMB(),
            [(DevExpress.XtraBars.Localization.BarString)6] = Localization2.UiStrings.kra(),
            [(DevExpress.XtraBars.Localization.BarString)7] = Localization2.UiStrings.krB(),
            [(DevExpress.XtraBars.Localization.BarString)8] = Localization2.UiStrings.aI(),
            [(DevExpress.XtraBars.Localization.BarString)14] = Localization2.UiStrings.GMB(),
            [(DevExpress.XtraBars.Localization.BarString)69] = Localization2.UiStrings.krb(),
            [(DevExpress.XtraBars.Localization.BarString)70] = Localization2.UiStrings.krC(),
            [(DevExpress.XtraBars.Localization.BarString)108] = Localization2.UiStrings.gzZ()
        };

        /// <summary>
        /// Private and sealed, so the only instance is the one RegisterLocalizers assigns to
        /// GridLocalizer.Active. It overrides nothing but GetLocalizedString.
        /// </summary>
        private sealed class GridStringLocalizer : DevExpress.XtraGrid.Localization.GridLocalizer
        {
            /// <summary>
            /// The grid asks for text by GridStringId. Ids listed in the switch get text from
            /// Messages.MessageTexts or Localization2.UiStrings, fetched fresh on each call rather
            /// than cached. Any other id returns the base GridLocalizer text. Example: id 14
            /// returns UiStrings.al(), while id 1 has no case and goes to the base.
            /// </summary>
            public override string GetLocalizedString(DevExpress.XtraGrid.Localization.GridStringId id)
            {
                // Case order carries no meaning. C# rejects duplicate case labels, so each id maps
                // to exactly one source, and moving cases around changes nothing.
                switch (id)
                {
                    // Case values are raw integers cast to GridStringId. The compiler accepts any
                    // integer, so editing a number quietly moves the text to a different grid
                    // string.
                    case (DevExpress.XtraGrid.Localization.GridStringId)86:
                        return Messages.MessageTexts.aYe();
                    // Shares MessageTexts.aYF() with editor id 6 in ControlsStringLocalizer, so a
                    // change to that method affects both control families.
                    case (DevExpress.XtraGrid.Localization.GridStringId)193:
                        return Messages.MessageTexts.aYF();
                    // cvp() is also stored for bar id 125 and for preview ids 24, 168, 458 and
                    // 491.
                    case (DevExpress.XtraGrid.Localization.GridStringId)176:
                        return Localization2.UiStrings.cvp();
                    // GSa() is also returned for editor id 9, so both localizers show the same
                    // text for these two ids.
                    case (DevExpress.XtraGrid.Localization.GridStringId)177:
                        return Localization2.UiStrings.GSa();
                    // Ids 178 and 179 come from two different UiStrings methods, OX() and OW(),
                    // and stay independent of each other.
                    case (DevExpress.XtraGrid.Localization.GridStringId)178:
                        return Localization2.UiStrings.OX();
                    case (DevExpress.XtraGrid.Localization.GridStringId)179:
                        return Localization2.UiStrings.OW();
                    // The run from here through id 43 (ids 33, 34, 92, 44, 37, 38, 79, 41, 45, 39,
                    // 36, 94 and 43) is served entirely from Messages.MessageTexts, not
                    // Localization2.UiStrings.
                    case (DevExpress.XtraGrid.Localization.GridStringId)33:
                        return Messages.MessageTexts.aYf();
                    case (DevExpress.XtraGrid.Localization.GridStringId)34:
                        return Messages.MessageTexts.aYG();
                    case (DevExpress.XtraGrid.Localization.GridStringId)92:
                        return Messages.MessageTexts.aYg();
                    case (DevExpress.XtraGrid.Localization.GridStringId)44:
                        return Messages.MessageTexts.aYH();
                    case (DevExpress.XtraGrid.Localization.GridStringId)37:
                        return Messages.MessageTexts.aYh();
                    case (DevExpress.XtraGrid.Localization.GridStringId)38:
                        return Messages.MessageTexts.aYI();
                    case (DevExpress.XtraGrid.Localization.GridStringId)79:
                        return Messages.MessageTexts.aYi();
                    case (DevExpress.XtraGrid.Localization.GridStringId)41:
                        return Messages.MessageTexts.aYJ();
                    case (DevExpress.XtraGrid.Localization.GridStringId)45:
                        return Messages.MessageTexts.aYj();
                    case (DevExpress.XtraGrid.Localization.GridStringId)39:
                        return Messages.MessageTexts.aYK();
                    case (DevExpress.XtraGrid.Localization.GridStringId)36:
                        return Messages.MessageTexts.aYk();
                    case (DevExpress.XtraGrid.Localization.GridStringId)94:
                        return Messages.MessageTexts.aYL();
                    case (DevExpress.XtraGrid.Localization.GridStringId)43:
                        return Messages.MessageTexts.aYl();
                    // Ids 22 to 27 alternate between the two sources: 22, 25 and 27 use
                    // Localization2.UiStrings, while 23, 24 and 26 use Messages.MessageTexts.
                    case (DevExpress.XtraGrid.Localization.GridStringId)22:
                        return Localization2.UiStrings.bfi();
                    case (DevExpress.XtraGrid.Localization.GridStringId)23:
                        return Messages.MessageTexts.aYM();
                    case (DevExpress.XtraGrid.Localization.GridStringId)24:
                        return Messages.MessageTexts.aYm();
                    case (DevExpress.XtraGrid.Localization.GridStringId)25:
                        return Localization2.UiStrings.xU();
                    case (DevExpress.XtraGrid.Localization.GridStringId)26:
                        return Messages.MessageTexts.aYN();
                    // JCQ() is also stored for bar id 28 and for preview ids 233, 332 and 340.
                    case (DevExpress.XtraGrid.Localization.GridStringId)27:
                        return Localization2.UiStrings.JCQ();
                    // GMB() also backs bar ids 5 and 14 in ArabicBarStrings. Because those values
                    // were captured at static initialization, a change there only shows up for
                    // this grid id until the dictionary is rebuilt.
                    case (DevExpress.XtraGrid.Localization.GridStringId)2:
                        return Localization2.UiStrings.GMB();
                    case (DevExpress.XtraGrid.Localization.GridStringId)3:
                        return Localization2.UiStrings.izm();
                    // Id 10 takes its text from Messages.MessageTexts, unlike its UiStrings-backed
                    // neighbours 2, 3, 12 and 13.
                    case (DevExpress.XtraGrid.Localization.GridStringId)10:
                        return Messages.MessageTexts.aYn();
                    // al() is shared with editor id 66 and preview id 2.
                    case (DevExpress.XtraGrid.Localization.GridStringId)14:
                        return Localization2.UiStrings.al();
                    // aI() is shared with editor id 67, preview id 1 and bar id 8, making it the
                    // most widely reused helper across the four localizers.
                    case (DevExpress.XtraGrid.Localization.GridStringId)17:
                        return Localization2.UiStrings.aI();
                    // Id 15 sits between the UiStrings-backed ids 14 and 17 but draws from
                    // Messages.MessageTexts.
                    case (DevExpress.XtraGrid.Localization.GridStringId)15:
                        return Messages.MessageTexts.aYO();
                    case (DevExpress.XtraGrid.Localization.GridStringId)12:
                        return Localization2.UiStrings.ES();
                    case (DevExpress.XtraGrid.Localization.GridStringId)13:
                        return Localization2.UiStrings.Fyo();
                    // Every id not named above, for example id 1, gets the GridLocalizer base
                    // text, so this override changes only the listed ids and leaves the rest as
                    // DevExpress ships them.
                    default:
                        return base.GetLocalizedString(id);
                }
            }
        }

        /// <summary>
        /// Private and sealed editor localizer. RegisterLocalizers creates its only instance and
        /// assigns it to Localizer.Active.
        /// </summary>
        private sealed class ControlsStringLocalizer : DevExpress.XtraEditors.Controls.Localizer
        {
            /// <summary>
            /// Same shape as the grid override, keyed by the editors' StringId and evaluated on
            /// every call. Example: id 70 returns UiStrings.ai(). Id 7 falls between the listed 6
            /// and 8, so it goes to the base.
            /// </summary>
            public override string GetLocalizedString(DevExpress.XtraEditors.Controls.StringId id)
            {
                // As in the grid switch, case labels are unique and their order does not affect
                // which text is returned.
                switch (id)
                {
                    // Ids 66 to 72 form an unbroken run answered from Localization2.UiStrings. Ids
                    // 66 and 67 reuse the helpers behind grid ids 14 and 17.
                    case (DevExpress.XtraEditors.Controls.StringId)66:
                        return Localization2.UiStrings.al();
                    case (DevExpress.XtraEditors.Controls.StringId)67:
                        return Localization2.UiStrings.aI();
                    case (DevExpress.XtraEditors.Controls.StringId)68:
                        return Localization2.UiStrings.aj();
                    case (DevExpress.XtraEditors.Controls.StringId)69:
                        return Localization2.UiStrings.aK();
                    // ai() is also stored for preview id 98, so both places read the same helper.
                    case (DevExpress.XtraEditors.Controls.StringId)70:
                        return Localization2.UiStrings.ai();
                    case (DevExpress.XtraEditors.Controls.StringId)71:
                        return Localization2.UiStrings.ah();
                    case (DevExpress.XtraEditors.Controls.StringId)72:
                        return Localization2.UiStrings.aJ();
                    // Within 73 to 79, ids 73, 75 and 77 come from Messages.MessageTexts and the
                    // rest from Localization2.UiStrings.
                    case (DevExpress.XtraEditors.Controls.StringId)73:
                        return Messages.MessageTexts.aYo();
                    // Ids 8 and 9 sit apart from the 66 to 79 block. Id 9 shares GSa() with grid
                    // id 177.
                    case (DevExpress.XtraEditors.Controls.StringId)8:
                        return Localization2.UiStrings.bUj();
                    case (DevExpress.XtraEditors.Controls.StringId)9:
                        return Localization2.UiStrings.GSa();
                    case (DevExpress.XtraEditors.Controls.StringId)74:
                        return Localization2.UiStrings.EUA();
                    case (DevExpress.XtraEditors.Controls.StringId)75:
                        return Messages.MessageTexts.aYP();
                    // egH() is also stored for preview id 297.
                    case (DevExpress.XtraEditors.Controls.StringId)76:
                        return Localization2.UiStrings.egH();
                    case (DevExpress.XtraEditors.Controls.StringId)77:
                        return Messages.MessageTexts.aYp();
                    case (DevExpress.XtraEditors.Controls.StringId)78:
                        return Localization2.UiStrings.HY();
                    case (DevExpress.XtraEditors.Controls.StringId)79:
                        return Localization2.UiStrings.eFG();
                    // Shares MessageTexts.aYF() with grid id 193.
                    case (DevExpress.XtraEditors.Controls.StringId)6:
                        return Messages.MessageTexts.aYF();
                    // Unlisted editor ids keep the text supplied by the DevExpress base Localizer.
                    default:
                        return base.GetLocalizedString(id);
                }
            }
        }

        /// <summary>
        /// Private and sealed preview localizer. It has no switch and delegates every decision to
        /// the ArabicPreviewStrings table.
        /// </summary>
        private sealed class PreviewStringLocalizer : DevExpress.XtraPrinting.Localization.PreviewLocalizer
        {
            /// <summary>
            /// Looks the id up in ArabicPreviewStrings; the nested class can read that private
            /// static field of its enclosing class. Example: id 447 is a key, so the stored kOm()
            /// string is returned, the same string stored for id 6. Id 5 is not a key and goes to
            /// the base.
            /// </summary>
            public override string GetLocalizedString(DevExpress.XtraPrinting.Localization.PreviewStringId id)
            {
                string arabicPreviewText;
                // TryGetValue decides on key presence alone, so an entry whose stored string is
                // null is returned as null instead of falling back to the base.
                if (!ArabicPreviewStrings.TryGetValue(id, out arabicPreviewText))
                {
                    // Reached for every id absent from the table, such as 585 or 586 between the
                    // keys 584 and 587.
                    return base.GetLocalizedString(id);
                }
                // The string was computed when the dictionary was built, not on this call, so
                // repeated lookups of one id return the same text.
                return arabicPreviewText;
            }
        }

        /// <summary>
        /// Private and sealed bar localizer, built the same way as the preview one but reading
        /// ArabicBarStrings.
        /// </summary>
        private sealed class BarStringLocalizer : DevExpress.XtraBars.Localization.BarLocalizer
        {
            /// <summary>
            /// Example: id 8 is a key and returns the stored aI() text. Id 9 is not a key (the
            /// table jumps from 8 to 14), so the base BarLocalizer supplies the text.
            /// </summary>
            public override string GetLocalizedString(DevExpress.XtraBars.Localization.BarString id)
            {
                string arabicBarText;
                // As with the preview table, only the presence of the key matters here, not
                // whether the stored value is null.
                if (!ArabicBarStrings.TryGetValue(id, out arabicBarText))
                {
                    // Falls back for every id missing from ArabicBarStrings, leaving those bar
                    // strings as DevExpress defines them.
                    return base.GetLocalizedString(id);
                }
                // The value was fixed during static initialization and does not change between
                // calls.
                return arabicBarText;
            }
        }
    }
}
