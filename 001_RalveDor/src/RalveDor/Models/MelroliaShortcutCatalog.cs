/*
 * Builds a fresh list of ShortcutEntry records, each pairing a form-title text, a key text and an
 * operation text from UiStrings lookups with a flag that picks one of two type labels. GetAll
 * creates a local list, hands it to AddEntry once per row and returns it. AddEntry only wraps its
 * arguments in a new entry and appends it, so the list keeps the exact order of the calls, and
 * each form-title lookup is used in one unbroken run of calls. TypeText is never stored; it is
 * worked out from IsCore on every read, so no state is shared and no call order is needed.
 */
using System.Collections.Generic;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Models
{
    /// <summary>
    /// Static catalog with no stored state. Every entry is built by GetAll, so editing the list of
    /// AddEntry calls is the only way to add, remove or reclassify a shortcut.
    /// </summary>
    public static class MelroliaShortcutCatalog
    {
        /// <summary>
        /// Plain mutable record with no constructor and no validation: all four stored properties
        /// have public setters, so a caller that gets an entry from GetAll can change any field,
        /// and nothing keeps the fields consistent with the row that built them.
        /// </summary>
        public sealed class ShortcutEntry
        {
            /// <summary>
            /// Set from the first AddEntry argument; rows for the same form share the same lookup,
            /// so grouping or filtering by this text gathers one form's rows, as long as different
            /// lookups don't return equal text.
            /// </summary>
            public string FormTitle { get; set; }
            /// <summary>
            /// Key lookups are reused across many forms, so KeyText alone does not identify an
            /// entry; the pair of FormTitle and KeyText is what tells rows apart.
            /// </summary>
            public string KeyText { get; set; }
            /// <summary>
            /// Operation lookups are also shared, both between forms and between different keys, so
            /// two entries can carry the same Operation text.
            /// </summary>
            public string Operation { get; set; }
            /// <summary>
            /// The only input to TypeText; changing it after construction changes the label read
            /// from TypeText on the next access.
            /// </summary>
            public bool IsCore { get; set; }

            /// <summary>
            /// Read-only derived label: there is no backing field, so it cannot get out of step
            /// with IsCore and it cannot be set directly.
            /// </summary>
            public string TypeText
            {
                // Runs a UiStrings lookup on every read rather than once at construction; for
                // example, an entry built with isCore true returns Huk() each time, and setting
                // IsCore to false later makes the next read return iEw().
                get { return IsCore ? UiStrings.Huk() : UiStrings.iEw(); }
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers may sort, filter or mutate it freely. Every
        /// UiStrings lookup runs again on each call, so the texts are whatever those methods return
        /// at that moment. Nothing is cached between calls. The list holds 234 entries, one per AddEntry
        /// call below.
        /// </summary>
        public static List<ShortcutEntry> GetAll()
        {
            // Local to this call and handed back to the caller at the end, so two calls never
            // share a list and an edit to one result leaves every other result untouched.
            var list = new List<ShortcutEntry>();

            // First row of the first form run: FormTitle is BFf(), KeyText is BFG(), Operation is
            // BFg() and IsCore is true, so its TypeText reads as Huk().
            AddEntry(list, UiStrings.BFf(), UiStrings.BFG(), UiStrings.BFg(), true);
            AddEntry(list, UiStrings.BFf(), UiStrings.BFH(), UiStrings.BFh(), true);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFi(), UiStrings.BFJ(), true);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFj(), UiStrings.BFK(), true);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFk(), UiStrings.BFL(), true);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFl(), UiStrings.BFM(), true);
            // Within this form, the rows passed true come before the rows passed false, but that
            // is only how these calls are written; other forms mix the two, and nothing in GetAll
            // sorts by IsCore.
            AddEntry(list, UiStrings.BFI(), UiStrings.BFm(), UiStrings.BFN(), false);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFn(), UiStrings.BFO(), false);
            // The aiE lookup is used here as an operation text and further down as a form title;
            // the catalog keeps no separation between those roles, so editing what that lookup
            // returns changes both places.
            AddEntry(list, UiStrings.BFI(), UiStrings.BFo(), UiStrings.aiE(), false);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFP(), UiStrings.BFp(), false);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFQ(), UiStrings.BFq(), false);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFR(), UiStrings.BFr(), false);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFS(), UiStrings.BFs(), false);
            AddEntry(list, UiStrings.BFI(), UiStrings.BFT(), UiStrings.BFt(), false);
            // A form with only two rows, both non-core; a form run can hold no core rows at all.
            AddEntry(list, UiStrings.aga(), UiStrings.BFU(), UiStrings.BFu(), false);
            AddEntry(list, UiStrings.aga(), UiStrings.BFV(), UiStrings.BFv(), false);
            // BFH is also the key text of the second row above under a different form title, with
            // a different operation lookup, which shows that one key lookup can map to different
            // operations per form.
            AddEntry(list, UiStrings.BFW(), UiStrings.BFH(), UiStrings.BFw(), true);
            AddEntry(list, UiStrings.BFW(), UiStrings.BFX(), UiStrings.BFx(), true);
            AddEntry(list, UiStrings.BFW(), UiStrings.BFY(), UiStrings.BFy(), true);
            AddEntry(list, UiStrings.BFW(), UiStrings.BFZ(), UiStrings.BFz(), true);
            AddEntry(list, UiStrings.BFW(), UiStrings.BfA(), UiStrings.Bfa(), true);
            AddEntry(list, UiStrings.BFW(), UiStrings.avD(), UiStrings.BfB(), true);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfb(), UiStrings.BfC(), true);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfc(), UiStrings.BfD(), true);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfd(), UiStrings.BfE(), true);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfe(), UiStrings.BfF(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bff(), UiStrings.BfG(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfg(), UiStrings.BfH(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfh(), UiStrings.BfI(), false);
            // Bfi here and BFi further down in this run are two distinct lookups whose names
            // differ only in letter case; swapping one for the other in an edit silently changes
            // the key text without any compile error.
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfi(), UiStrings.BfJ(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfj(), UiStrings.aiP(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.BfK(), UiStrings.Bfk(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.BFi(), UiStrings.BfL(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfl(), UiStrings.BfM(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfm(), UiStrings.BfN(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfn(), UiStrings.BfO(), false);
            AddEntry(list, UiStrings.BFW(), UiStrings.Bfo(), UiStrings.BfP(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.BFH(), UiStrings.Bfp(), true);
            AddEntry(list, UiStrings.aQo(), UiStrings.BfQ(), UiStrings.Bfq(), true);
            AddEntry(list, UiStrings.aQo(), UiStrings.BFY(), UiStrings.BfR(), true);
            // Same key lookup and same operation lookup as a row in the previous form, but a
            // separate call, so changing the arguments of one row leaves the matching row under
            // the other form as it was.
            AddEntry(list, UiStrings.aQo(), UiStrings.BFZ(), UiStrings.BFz(), true);
            AddEntry(list, UiStrings.aQo(), UiStrings.BfA(), UiStrings.Bfr(), true);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfc(), UiStrings.BfS(), true);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfd(), UiStrings.Bfs(), true);
            AddEntry(list, UiStrings.aQo(), UiStrings.BfT(), UiStrings.Bft(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfe(), UiStrings.BfF(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfb(), UiStrings.BfU(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfu(), UiStrings.BfV(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfg(), UiStrings.Bfv(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfh(), UiStrings.BfI(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfi(), UiStrings.BfW(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfj(), UiStrings.aiP(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.BfK(), UiStrings.Bfk(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.BFi(), UiStrings.BfL(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfw(), UiStrings.BfX(), false);
            AddEntry(list, UiStrings.aQo(), UiStrings.Bfl(), UiStrings.Bfx(), false);
            // A new form run starts wherever the first argument changes; there is no separate
            // header call, so moving a row to another form means editing its first argument only.
            AddEntry(list, UiStrings.BfY(), UiStrings.BFU(), UiStrings.Bfy(), true);
            AddEntry(list, UiStrings.BfY(), UiStrings.BFY(), UiStrings.BfZ(), true);
            AddEntry(list, UiStrings.BfY(), UiStrings.BfA(), UiStrings.Bfz(), true);
            // A non-core row between core rows: the list order follows call order, so a view that
            // wants core rows first has to sort or filter by IsCore itself.
            AddEntry(list, UiStrings.BfY(), UiStrings.BGA(), UiStrings.BGa(), false);
            AddEntry(list, UiStrings.BfY(), UiStrings.Bfd(), UiStrings.BGB(), true);
            AddEntry(list, UiStrings.BGb(), UiStrings.BfQ(), UiStrings.BGC(), true);
            AddEntry(list, UiStrings.BGb(), UiStrings.BGc(), UiStrings.BGD(), true);
            AddEntry(list, UiStrings.BGb(), UiStrings.BfA(), UiStrings.BGd(), true);
            AddEntry(list, UiStrings.BGb(), UiStrings.BfK(), UiStrings.BGE(), false);
            AddEntry(list, UiStrings.BGb(), UiStrings.Bfd(), UiStrings.BGe(), true);
            AddEntry(list, UiStrings.BGF(), UiStrings.BfQ(), UiStrings.BGf(), true);
            AddEntry(list, UiStrings.BGF(), UiStrings.BGG(), UiStrings.BGg(), true);
            AddEntry(list, UiStrings.BGF(), UiStrings.BfA(), UiStrings.BGH(), true);
            // The BGh operation lookup is shared by rows in several forms, always with the Bfd key
            // lookup, so one change to that lookup shows up in every one of those rows.
            AddEntry(list, UiStrings.BGF(), UiStrings.Bfd(), UiStrings.BGh(), true);
            AddEntry(list, UiStrings.BGF(), UiStrings.BGI(), UiStrings.BGi(), true);
            AddEntry(list, UiStrings.BGF(), UiStrings.BfK(), UiStrings.BGJ(), false);
            AddEntry(list, UiStrings.aHD(), UiStrings.BfQ(), UiStrings.BGj(), true);
            AddEntry(list, UiStrings.aHD(), UiStrings.BGG(), UiStrings.BGK(), true);
            AddEntry(list, UiStrings.aHD(), UiStrings.Bfd(), UiStrings.BGh(), true);
            AddEntry(list, UiStrings.aHD(), UiStrings.BGI(), UiStrings.BGi(), true);
            AddEntry(list, UiStrings.aHD(), UiStrings.BFU(), UiStrings.BGk(), false);
            AddEntry(list, UiStrings.aHE(), UiStrings.BfQ(), UiStrings.BGL(), true);
            AddEntry(list, UiStrings.aHE(), UiStrings.BGG(), UiStrings.BGl(), true);
            AddEntry(list, UiStrings.aHE(), UiStrings.Bfd(), UiStrings.BGh(), true);
            AddEntry(list, UiStrings.aHE(), UiStrings.BGI(), UiStrings.BGi(), true);
            AddEntry(list, UiStrings.aHE(), UiStrings.BFU(), UiStrings.BGk(), false);
            AddEntry(list, UiStrings.BGM(), UiStrings.BfQ(), UiStrings.BGm(), true);
            AddEntry(list, UiStrings.BGM(), UiStrings.BGG(), UiStrings.BGN(), true);
            AddEntry(list, UiStrings.BGM(), UiStrings.BfA(), UiStrings.BGH(), true);
            AddEntry(list, UiStrings.BGM(), UiStrings.BGn(), UiStrings.BGO(), true);
            AddEntry(list, UiStrings.BGM(), UiStrings.BGo(), UiStrings.BGP(), true);
            AddEntry(list, UiStrings.BGM(), UiStrings.Bfd(), UiStrings.BGp(), true);
            AddEntry(list, UiStrings.BGM(), UiStrings.BGI(), UiStrings.BGQ(), true);
            AddEntry(list, UiStrings.BGM(), UiStrings.BfK(), UiStrings.BGJ(), false);
            AddEntry(list, UiStrings.BGq(), UiStrings.BfQ(), UiStrings.BGm(), true);
            AddEntry(list, UiStrings.BGq(), UiStrings.BfA(), UiStrings.BGR(), true);
            AddEntry(list, UiStrings.BGq(), UiStrings.BGI(), UiStrings.BGQ(), true);
            AddEntry(list, UiStrings.BGq(), UiStrings.Bfd(), UiStrings.BGr(), true);
            // The BfK key lookup is passed false in this run, as it is in most runs that use it,
            // but IsCore is chosen per call, so nothing forces a key to keep the same type across
            // forms.
            AddEntry(list, UiStrings.BGq(), UiStrings.BfK(), UiStrings.BGS(), false);
            AddEntry(list, UiStrings.BGs(), UiStrings.BfQ(), UiStrings.BGT(), true);
            AddEntry(list, UiStrings.BGs(), UiStrings.BGG(), UiStrings.BGt(), true);
            AddEntry(list, UiStrings.BGs(), UiStrings.Bfd(), UiStrings.BGh(), true);
            AddEntry(list, UiStrings.BGs(), UiStrings.BGI(), UiStrings.BGi(), true);
            AddEntry(list, UiStrings.BGs(), UiStrings.BFU(), UiStrings.BGU(), false);
            AddEntry(list, UiStrings.BGs(), UiStrings.BGu(), UiStrings.BGV(), false);
            // A form run may have a single row; a one-row run is still a normal entry and gets no
            // special handling.
            AddEntry(list, UiStrings.BGv(), UiStrings.BGG(), UiStrings.BGW(), true);
            AddEntry(list, UiStrings.BGw(), UiStrings.BFU(), UiStrings.BGX(), true);
            AddEntry(list, UiStrings.BGw(), UiStrings.Bfd(), UiStrings.BGx(), true);
            // This run opens with four non-core rows and ends with a core one, another case where
            // core and non-core order within a form is only the order of the calls.
            AddEntry(list, UiStrings.BGY(), UiStrings.BGy(), UiStrings.BGZ(), false);
            AddEntry(list, UiStrings.BGY(), UiStrings.BGz(), UiStrings.BgA(), false);
            AddEntry(list, UiStrings.BGY(), UiStrings.Bga(), UiStrings.BgB(), false);
            AddEntry(list, UiStrings.BGY(), UiStrings.Bgb(), UiStrings.BgC(), false);
            AddEntry(list, UiStrings.BGY(), UiStrings.Bfd(), UiStrings.Bgc(), true);
            AddEntry(list, UiStrings.BgD(), UiStrings.BfQ(), UiStrings.Bgd(), true);
            AddEntry(list, UiStrings.BgD(), UiStrings.BGG(), UiStrings.BGg(), true);
            AddEntry(list, UiStrings.BgD(), UiStrings.BfA(), UiStrings.BGH(), true);
            AddEntry(list, UiStrings.BgD(), UiStrings.Bfd(), UiStrings.BGh(), true);
            AddEntry(list, UiStrings.BgD(), UiStrings.BGI(), UiStrings.BGi(), true);
            AddEntry(list, UiStrings.BgD(), UiStrings.BfK(), UiStrings.BGJ(), false);
            AddEntry(list, UiStrings.aQA(), UiStrings.BGG(), UiStrings.BgE(), true);
            AddEntry(list, UiStrings.aQA(), UiStrings.BGI(), UiStrings.BGi(), true);
            AddEntry(list, UiStrings.aQA(), UiStrings.Bfd(), UiStrings.BGh(), true);
            AddEntry(list, UiStrings.afu(), UiStrings.BfQ(), UiStrings.Bge(), true);
            AddEntry(list, UiStrings.afu(), UiStrings.BGG(), UiStrings.BgF(), true);
            AddEntry(list, UiStrings.afu(), UiStrings.BfA(), UiStrings.BGH(), true);
            AddEntry(list, UiStrings.afu(), UiStrings.BGA(), UiStrings.Bgf(), true);
            AddEntry(list, UiStrings.afu(), UiStrings.BGu(), UiStrings.BgG(), false);
            AddEntry(list, UiStrings.afu(), UiStrings.Bgg(), UiStrings.BgH(), false);
            AddEntry(list, UiStrings.afu(), UiStrings.Bfd(), UiStrings.BGh(), true);
            AddEntry(list, UiStrings.afv(), UiStrings.BfQ(), UiStrings.Bgh(), true);
            AddEntry(list, UiStrings.afv(), UiStrings.BfA(), UiStrings.BGR(), true);
            AddEntry(list, UiStrings.afv(), UiStrings.BFU(), UiStrings.BgI(), false);
            AddEntry(list, UiStrings.afv(), UiStrings.avE(), UiStrings.Bgi(), false);
            // The il operation lookup is reused under several form titles with the same Bfd key
            // lookup, so those rows differ only in FormTitle and, where it differs, IsCore.
            AddEntry(list, UiStrings.afv(), UiStrings.Bfd(), UiStrings.il(), true);
            AddEntry(list, UiStrings.BgJ(), UiStrings.BGG(), UiStrings.BGt(), true);
            AddEntry(list, UiStrings.BgJ(), UiStrings.BfQ(), UiStrings.Bgj(), true);
            AddEntry(list, UiStrings.BgJ(), UiStrings.Bfd(), UiStrings.BGh(), true);
            AddEntry(list, UiStrings.BgJ(), UiStrings.BFU(), UiStrings.BGU(), false);
            AddEntry(list, UiStrings.BgJ(), UiStrings.BFH(), UiStrings.BgK(), false);
            AddEntry(list, UiStrings.Bgk(), UiStrings.BGG(), UiStrings.BgL(), true);
            AddEntry(list, UiStrings.Bgk(), UiStrings.BfQ(), UiStrings.Bgl(), true);
            AddEntry(list, UiStrings.Bgk(), UiStrings.Bfd(), UiStrings.BgM(), true);
            AddEntry(list, UiStrings.Bgk(), UiStrings.BFU(), UiStrings.BGk(), false);
            AddEntry(list, UiStrings.Bgk(), UiStrings.Bgm(), UiStrings.BgN(), false);
            AddEntry(list, UiStrings.Bgn(), UiStrings.BGG(), UiStrings.BGt(), true);
            AddEntry(list, UiStrings.Bgn(), UiStrings.BFU(), UiStrings.BgO(), false);
            AddEntry(list, UiStrings.Bgn(), UiStrings.BFl(), UiStrings.BgK(), false);
            AddEntry(list, UiStrings.aeL(), UiStrings.BGG(), UiStrings.BGt(), true);
            AddEntry(list, UiStrings.aeL(), UiStrings.BFU(), UiStrings.BgO(), false);
            AddEntry(list, UiStrings.aeL(), UiStrings.BFl(), UiStrings.Bgo(), false);
            AddEntry(list, UiStrings.Iv(), UiStrings.BGG(), UiStrings.BgP(), true);
            AddEntry(list, UiStrings.Iv(), UiStrings.BFl(), UiStrings.Bgo(), false);
            AddEntry(list, UiStrings.Iv(), UiStrings.Bgp(), UiStrings.BgQ(), false);
            AddEntry(list, UiStrings.aGv(), UiStrings.BfQ(), UiStrings.Bgq(), true);
            AddEntry(list, UiStrings.aGv(), UiStrings.BGG(), UiStrings.BgR(), true);
            // BfA is passed false here although other forms pass true for the same key lookup, so
            // the type label of a key can differ from one form to the next.
            AddEntry(list, UiStrings.aGv(), UiStrings.BfA(), UiStrings.BGR(), false);
            AddEntry(list, UiStrings.aGv(), UiStrings.Bfd(), UiStrings.il(), true);
            AddEntry(list, UiStrings.aGt(), UiStrings.BfQ(), UiStrings.Bgr(), true);
            AddEntry(list, UiStrings.aGt(), UiStrings.BGG(), UiStrings.BgS(), true);
            AddEntry(list, UiStrings.aGt(), UiStrings.BfA(), UiStrings.BGR(), false);
            AddEntry(list, UiStrings.aGt(), UiStrings.Bfd(), UiStrings.il(), true);
            AddEntry(list, UiStrings.Bgs(), UiStrings.BGG(), UiStrings.alC(), true);
            AddEntry(list, UiStrings.Bgs(), UiStrings.BFU(), UiStrings.BgT(), false);
            AddEntry(list, UiStrings.Bgs(), UiStrings.Bfd(), UiStrings.Bgt(), true);
            AddEntry(list, UiStrings.gV(), UiStrings.BGG(), UiStrings.BgU(), true);
            AddEntry(list, UiStrings.afw(), UiStrings.BfQ(), UiStrings.Bgu(), true);
            AddEntry(list, UiStrings.afw(), UiStrings.BGG(), UiStrings.BgV(), true);
            AddEntry(list, UiStrings.afw(), UiStrings.BGA(), UiStrings.Bgv(), true);
            AddEntry(list, UiStrings.afw(), UiStrings.BfA(), UiStrings.BgW(), true);
            AddEntry(list, UiStrings.afw(), UiStrings.Bfd(), UiStrings.Bgw(), true);
            AddEntry(list, UiStrings.BgX(), UiStrings.BGG(), UiStrings.Bgx(), true);
            // Both rows of this form are non-core, including the Bfd key lookup that other forms
            // pass as core.
            AddEntry(list, UiStrings.afZ(), UiStrings.Bfi(), UiStrings.BgY(), false);
            AddEntry(list, UiStrings.afZ(), UiStrings.Bfd(), UiStrings.Bgy(), false);
            AddEntry(list, UiStrings.aeU(), UiStrings.BGu(), UiStrings.BgZ(), true);
            AddEntry(list, UiStrings.Bgz(), UiStrings.BGA(), UiStrings.BHA(), true);
            AddEntry(list, UiStrings.Bgz(), UiStrings.BfA(), UiStrings.BHa(), false);
            AddEntry(list, UiStrings.Bgz(), UiStrings.Bfd(), UiStrings.Bgt(), true);
            AddEntry(list, UiStrings.BHB(), UiStrings.BGu(), UiStrings.BHb(), true);
            AddEntry(list, UiStrings.BHB(), UiStrings.BfA(), UiStrings.BHC(), false);
            AddEntry(list, UiStrings.BHB(), UiStrings.avE(), UiStrings.BHc(), false);
            AddEntry(list, UiStrings.BHD(), UiStrings.BfA(), UiStrings.BHd(), false);
            AddEntry(list, UiStrings.BHD(), UiStrings.Bfd(), UiStrings.il(), true);
            // From here the aiE lookup serves as a form title, though earlier it was an operation
            // text; both uses call the same method and get whatever text it returns at that
            // moment.
            AddEntry(list, UiStrings.aiE(), UiStrings.Bfw(), UiStrings.BHE(), false);
            AddEntry(list, UiStrings.aiE(), UiStrings.BHe(), UiStrings.BHF(), false);
            AddEntry(list, UiStrings.aiE(), UiStrings.BfA(), UiStrings.BHf(), false);
            AddEntry(list, UiStrings.aiE(), UiStrings.Bfd(), UiStrings.il(), true);
            AddEntry(list, UiStrings.BHG(), UiStrings.BfA(), UiStrings.BHg(), false);
            AddEntry(list, UiStrings.BHG(), UiStrings.Bfd(), UiStrings.il(), true);
            AddEntry(list, UiStrings.aGK(), UiStrings.BfA(), UiStrings.BHH(), false);
            AddEntry(list, UiStrings.aGK(), UiStrings.BGG(), UiStrings.BHh(), true);
            AddEntry(list, UiStrings.aGK(), UiStrings.Bfd(), UiStrings.il(), true);
            AddEntry(list, UiStrings.aGz(), UiStrings.BfA(), UiStrings.BGR(), false);
            AddEntry(list, UiStrings.aGz(), UiStrings.BGG(), UiStrings.BHI(), true);
            AddEntry(list, UiStrings.aGz(), UiStrings.Bfd(), UiStrings.il(), true);
            AddEntry(list, UiStrings.aIi(), UiStrings.BfA(), UiStrings.BHi(), false);
            AddEntry(list, UiStrings.aIi(), UiStrings.BfK(), UiStrings.BHJ(), false);
            AddEntry(list, UiStrings.aIi(), UiStrings.Bfd(), UiStrings.il(), true);
            // A run of single-row forms follows; each call stands alone and depends on no
            // neighbouring call.
            AddEntry(list, UiStrings.aiS(), UiStrings.BGA(), UiStrings.BHj(), false);
            AddEntry(list, UiStrings.aGy(), UiStrings.BHK(), UiStrings.BHk(), false);
            AddEntry(list, UiStrings.BHL(), UiStrings.BFU(), UiStrings.BHl(), true);
            AddEntry(list, UiStrings.BHL(), UiStrings.Bfd(), UiStrings.BHM(), true);
            AddEntry(list, UiStrings.BHm(), UiStrings.BHN(), UiStrings.BHn(), false);
            AddEntry(list, UiStrings.BHO(), UiStrings.BGG(), UiStrings.BHo(), true);
            AddEntry(list, UiStrings.BHO(), UiStrings.BFU(), UiStrings.BHP(), false);
            AddEntry(list, UiStrings.BHO(), UiStrings.Bfd(), UiStrings.BHp(), true);
            AddEntry(list, UiStrings.BHQ(), UiStrings.BFU(), UiStrings.BHq(), true);
            AddEntry(list, UiStrings.BHQ(), UiStrings.BHR(), UiStrings.BHr(), false);
            AddEntry(list, UiStrings.BHQ(), UiStrings.Bfd(), UiStrings.BHS(), true);
            AddEntry(list, UiStrings.BHs(), UiStrings.BfA(), UiStrings.BHT(), false);
            AddEntry(list, UiStrings.BHs(), UiStrings.Bfd(), UiStrings.BHt(), true);
            // The longest stretch near the end: fourteen rows for one form title, with core rows
            // both at the start and at the end of the run.
            AddEntry(list, UiStrings.aHG(), UiStrings.BfQ(), UiStrings.BHU(), true);
            AddEntry(list, UiStrings.aHG(), UiStrings.BHu(), UiStrings.BHV(), true);
            AddEntry(list, UiStrings.aHG(), UiStrings.BfA(), UiStrings.BHv(), true);
            AddEntry(list, UiStrings.aHG(), UiStrings.BGu(), UiStrings.BHW(), true);
            AddEntry(list, UiStrings.aHG(), UiStrings.BFZ(), UiStrings.BHw(), false);
            AddEntry(list, UiStrings.aHG(), UiStrings.Bfg(), UiStrings.BHX(), false);
            AddEntry(list, UiStrings.aHG(), UiStrings.Bgg(), UiStrings.BHx(), false);
            AddEntry(list, UiStrings.aHG(), UiStrings.BHY(), UiStrings.BHy(), false);
            AddEntry(list, UiStrings.aHG(), UiStrings.BHZ(), UiStrings.BHz(), false);
            AddEntry(list, UiStrings.aHG(), UiStrings.BfT(), UiStrings.BhA(), false);
            AddEntry(list, UiStrings.aHG(), UiStrings.Bha(), UiStrings.BhB(), false);
            // BFG and BFH come back as key lookups here, paired with different operation lookups
            // from the ones in the first form run.
            AddEntry(list, UiStrings.aHG(), UiStrings.BFG(), UiStrings.Bhb(), true);
            AddEntry(list, UiStrings.aHG(), UiStrings.BFH(), UiStrings.BhC(), true);
            AddEntry(list, UiStrings.aHG(), UiStrings.Bfd(), UiStrings.Bhc(), true);
            AddEntry(list, UiStrings.aeV(), UiStrings.BfQ(), UiStrings.BhD(), true);
            AddEntry(list, UiStrings.aeV(), UiStrings.BFZ(), UiStrings.Bhd(), false);
            AddEntry(list, UiStrings.aeV(), UiStrings.BGn(), UiStrings.BhE(), false);
            AddEntry(list, UiStrings.aeV(), UiStrings.avE(), UiStrings.Bhe(), false);
            AddEntry(list, UiStrings.aeV(), UiStrings.Bff(), UiStrings.BhF(), false);
            AddEntry(list, UiStrings.aeV(), UiStrings.Bgg(), UiStrings.Bhf(), false);
            AddEntry(list, UiStrings.aeV(), UiStrings.BfK(), UiStrings.BhG(), false);
            AddEntry(list, UiStrings.aeV(), UiStrings.BfA(), UiStrings.Bhg(), false);
            AddEntry(list, UiStrings.aeV(), UiStrings.BfT(), UiStrings.BhH(), false);
            AddEntry(list, UiStrings.aeV(), UiStrings.BFH(), UiStrings.BhC(), true);
            // Every row in this run after the first reuses a key and operation pair that already
            // appeared above under other form titles.
            AddEntry(list, UiStrings.aeW(), UiStrings.BfA(), UiStrings.Bhh(), false);
            AddEntry(list, UiStrings.aeW(), UiStrings.BFH(), UiStrings.BhC(), true);
            AddEntry(list, UiStrings.aeW(), UiStrings.Bfd(), UiStrings.BHt(), true);
            // Final row; since every row is added in call order, a row appended after this call
            // appears last in the returned list.
            AddEntry(list, UiStrings.BhI(), UiStrings.Bhi(), UiStrings.BhJ(), false);

            // The caller owns the returned list; its count and order are fixed only by the calls
            // above, and no duplicate check ever runs, so two identical calls would give two
            // identical entries.
            return list;
        }

        /// <summary>
        /// Appends one entry to list. isCore defaults to true, but every call above passes it
        /// explicitly. A new call that leaves it out becomes a core entry. No argument is checked:
        /// null strings are stored as given, and list must be non-null. list is always the local list
        /// created in GetAll.
        /// </summary>
        private static void AddEntry(List<ShortcutEntry> list, string formTitle, string keyText, string operation, bool isCore = true)
        {
            // List.Add appends at the end, which is why the output order matches the order of
            // calls in GetAll; the object initializer copies the four arguments as they are, with
            // no trimming and no null check.
            list.Add(new ShortcutEntry
            {
                FormTitle = formTitle,
                KeyText = keyText,
                Operation = operation,
                IsCore = isCore
            });
        }
    }
}
