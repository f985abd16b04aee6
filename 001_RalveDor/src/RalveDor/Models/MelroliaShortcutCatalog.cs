using System.Collections.Generic;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Models
{
    /// <summary>
    /// Static catalog with no stored state. Every entry is built by GetAll, so editing the list of
    /// A calls is the only way to add, remove or reclassify a shortcut.
    /// </summary>
    public static class MelroliaShortcutCatalog
    {
        /// <summary>
        /// One row of the catalog: screen title, key combination text, operation text and the
        /// core/extra flag. The setters are public, so a caller can change an entry. That change
        /// stays with the caller because GetAll builds fresh objects on every call.
        /// </summary>
        public sealed class ShortcutEntry
        {
            public string FormTitle { get; set; }
            public string KeyText { get; set; }
            public string Operation { get; set; }
            public bool IsCore { get; set; }

            /// <summary>
            /// Worked out on every read from IsCore rather than stored. Flipping IsCore after
            /// construction changes this text too, and nothing needs resyncing.
            /// </summary>
            public string TypeText
            {
                // Only two outcomes: one UiStrings text for core entries and another for all
                // extras.
                get { return IsCore ? UiStrings.Huk() : UiStrings.iEw(); }
            }
        }

        /// <summary>
        /// Returns a new list on each call, so callers may sort, filter or mutate it freely. Every
        /// UiStrings lookup runs again on each call, so the texts are whatever those methods return
        /// at that moment. Nothing is cached between calls. The list holds 234 entries, one per A
        /// call below.
        /// </summary>
        public static List<ShortcutEntry> GetAll()
        {
            // Entries go in strictly in call order. Nothing sorts, groups or removes duplicates
            // afterwards, so the order of the calls is the order callers receive.
            var list = new List<ShortcutEntry>();

            // Entries for one screen are kept as a contiguous run with the same first argument. A
            // new entry for an existing screen belongs inside that screen's run, or the screen
            // ends up split into separate runs in the returned order.
            A(list, UiStrings.BFf(), UiStrings.BFG(), UiStrings.BFg(), true);
            A(list, UiStrings.BFf(), UiStrings.BFH(), UiStrings.BFh(), true);
            A(list, UiStrings.BFI(), UiStrings.BFi(), UiStrings.BFJ(), true);
            A(list, UiStrings.BFI(), UiStrings.BFj(), UiStrings.BFK(), true);
            A(list, UiStrings.BFI(), UiStrings.BFk(), UiStrings.BFL(), true);
            A(list, UiStrings.BFI(), UiStrings.BFl(), UiStrings.BFM(), true);
            // Within a screen, core entries come first here and extras follow. That is only a
            // convention of this block; other runs mix the two.
            A(list, UiStrings.BFI(), UiStrings.BFm(), UiStrings.BFN(), false);
            A(list, UiStrings.BFI(), UiStrings.BFn(), UiStrings.BFO(), false);
            A(list, UiStrings.BFI(), UiStrings.BFo(), UiStrings.aiE(), false);
            A(list, UiStrings.BFI(), UiStrings.BFP(), UiStrings.BFp(), false);
            A(list, UiStrings.BFI(), UiStrings.BFQ(), UiStrings.BFq(), false);
            A(list, UiStrings.BFI(), UiStrings.BFR(), UiStrings.BFr(), false);
            A(list, UiStrings.BFI(), UiStrings.BFS(), UiStrings.BFs(), false);
            A(list, UiStrings.BFI(), UiStrings.BFT(), UiStrings.BFt(), false);
            A(list, UiStrings.aga(), UiStrings.BFU(), UiStrings.BFu(), false);
            A(list, UiStrings.aga(), UiStrings.BFV(), UiStrings.BFv(), false);
            // Key-text lookups such as BFH, BfA and Bfd are shared across many screens. The same
            // key combination text appears once per screen that offers it, each with its own
            // operation text.
            A(list, UiStrings.BFW(), UiStrings.BFH(), UiStrings.BFw(), true);
            A(list, UiStrings.BFW(), UiStrings.BFX(), UiStrings.BFx(), true);
            A(list, UiStrings.BFW(), UiStrings.BFY(), UiStrings.BFy(), true);
            A(list, UiStrings.BFW(), UiStrings.BFZ(), UiStrings.BFz(), true);
            A(list, UiStrings.BFW(), UiStrings.BfA(), UiStrings.Bfa(), true);
            A(list, UiStrings.BFW(), UiStrings.avD(), UiStrings.BfB(), true);
            A(list, UiStrings.BFW(), UiStrings.Bfb(), UiStrings.BfC(), true);
            A(list, UiStrings.BFW(), UiStrings.Bfc(), UiStrings.BfD(), true);
            A(list, UiStrings.BFW(), UiStrings.Bfd(), UiStrings.BfE(), true);
            A(list, UiStrings.BFW(), UiStrings.Bfe(), UiStrings.BfF(), false);
            A(list, UiStrings.BFW(), UiStrings.Bff(), UiStrings.BfG(), false);
            A(list, UiStrings.BFW(), UiStrings.Bfg(), UiStrings.BfH(), false);
            A(list, UiStrings.BFW(), UiStrings.Bfh(), UiStrings.BfI(), false);
            A(list, UiStrings.BFW(), UiStrings.Bfi(), UiStrings.BfJ(), false);
            A(list, UiStrings.BFW(), UiStrings.Bfj(), UiStrings.aiP(), false);
            A(list, UiStrings.BFW(), UiStrings.BfK(), UiStrings.Bfk(), false);
            // BFi was also used by the BFI screen above. Reusing a key text on another screen adds
            // a separate entry; it does not replace the earlier one.
            A(list, UiStrings.BFW(), UiStrings.BFi(), UiStrings.BfL(), false);
            A(list, UiStrings.BFW(), UiStrings.Bfl(), UiStrings.BfM(), false);
            A(list, UiStrings.BFW(), UiStrings.Bfm(), UiStrings.BfN(), false);
            A(list, UiStrings.BFW(), UiStrings.Bfn(), UiStrings.BfO(), false);
            A(list, UiStrings.BFW(), UiStrings.Bfo(), UiStrings.BfP(), false);
            A(list, UiStrings.aQo(), UiStrings.BFH(), UiStrings.Bfp(), true);
            A(list, UiStrings.aQo(), UiStrings.BfQ(), UiStrings.Bfq(), true);
            A(list, UiStrings.aQo(), UiStrings.BFY(), UiStrings.BfR(), true);
            // Operation texts can also be shared. This row reuses BFz from the BFW screen, so both
            // screens show identical operation wording.
            A(list, UiStrings.aQo(), UiStrings.BFZ(), UiStrings.BFz(), true);
            A(list, UiStrings.aQo(), UiStrings.BfA(), UiStrings.Bfr(), true);
            A(list, UiStrings.aQo(), UiStrings.Bfc(), UiStrings.BfS(), true);
            A(list, UiStrings.aQo(), UiStrings.Bfd(), UiStrings.Bfs(), true);
            A(list, UiStrings.aQo(), UiStrings.BfT(), UiStrings.Bft(), false);
            A(list, UiStrings.aQo(), UiStrings.Bfe(), UiStrings.BfF(), false);
            A(list, UiStrings.aQo(), UiStrings.Bfb(), UiStrings.BfU(), false);
            A(list, UiStrings.aQo(), UiStrings.Bfu(), UiStrings.BfV(), false);
            A(list, UiStrings.aQo(), UiStrings.Bfg(), UiStrings.Bfv(), false);
            A(list, UiStrings.aQo(), UiStrings.Bfh(), UiStrings.BfI(), false);
            A(list, UiStrings.aQo(), UiStrings.Bfi(), UiStrings.BfW(), false);
            A(list, UiStrings.aQo(), UiStrings.Bfj(), UiStrings.aiP(), false);
            A(list, UiStrings.aQo(), UiStrings.BfK(), UiStrings.Bfk(), false);
            A(list, UiStrings.aQo(), UiStrings.BFi(), UiStrings.BfL(), false);
            A(list, UiStrings.aQo(), UiStrings.Bfw(), UiStrings.BfX(), false);
            A(list, UiStrings.aQo(), UiStrings.Bfl(), UiStrings.Bfx(), false);
            A(list, UiStrings.BfY(), UiStrings.BFU(), UiStrings.Bfy(), true);
            A(list, UiStrings.BfY(), UiStrings.BFY(), UiStrings.BfZ(), true);
            A(list, UiStrings.BfY(), UiStrings.BfA(), UiStrings.Bfz(), true);
            // An extra entry sits between core entries of the same screen. Callers that want core
            // shortcuts grouped together must sort or filter by IsCore themselves; the list order
            // does not guarantee it.
            A(list, UiStrings.BfY(), UiStrings.BGA(), UiStrings.BGa(), false);
            A(list, UiStrings.BfY(), UiStrings.Bfd(), UiStrings.BGB(), true);
            A(list, UiStrings.BGb(), UiStrings.BfQ(), UiStrings.BGC(), true);
            A(list, UiStrings.BGb(), UiStrings.BGc(), UiStrings.BGD(), true);
            A(list, UiStrings.BGb(), UiStrings.BfA(), UiStrings.BGd(), true);
            A(list, UiStrings.BGb(), UiStrings.BfK(), UiStrings.BGE(), false);
            A(list, UiStrings.BGb(), UiStrings.Bfd(), UiStrings.BGe(), true);
            A(list, UiStrings.BGF(), UiStrings.BfQ(), UiStrings.BGf(), true);
            A(list, UiStrings.BGF(), UiStrings.BGG(), UiStrings.BGg(), true);
            A(list, UiStrings.BGF(), UiStrings.BfA(), UiStrings.BGH(), true);
            A(list, UiStrings.BGF(), UiStrings.Bfd(), UiStrings.BGh(), true);
            A(list, UiStrings.BGF(), UiStrings.BGI(), UiStrings.BGi(), true);
            A(list, UiStrings.BGF(), UiStrings.BfK(), UiStrings.BGJ(), false);
            A(list, UiStrings.aHD(), UiStrings.BfQ(), UiStrings.BGj(), true);
            A(list, UiStrings.aHD(), UiStrings.BGG(), UiStrings.BGK(), true);
            // BGh, BGi and il are operation texts reused by many screens. Changing what such a
            // lookup returns changes every row that uses it.
            A(list, UiStrings.aHD(), UiStrings.Bfd(), UiStrings.BGh(), true);
            A(list, UiStrings.aHD(), UiStrings.BGI(), UiStrings.BGi(), true);
            A(list, UiStrings.aHD(), UiStrings.BFU(), UiStrings.BGk(), false);
            A(list, UiStrings.aHE(), UiStrings.BfQ(), UiStrings.BGL(), true);
            A(list, UiStrings.aHE(), UiStrings.BGG(), UiStrings.BGl(), true);
            A(list, UiStrings.aHE(), UiStrings.Bfd(), UiStrings.BGh(), true);
            A(list, UiStrings.aHE(), UiStrings.BGI(), UiStrings.BGi(), true);
            A(list, UiStrings.aHE(), UiStrings.BFU(), UiStrings.BGk(), false);
            A(list, UiStrings.BGM(), UiStrings.BfQ(), UiStrings.BGm(), true);
            A(list, UiStrings.BGM(), UiStrings.BGG(), UiStrings.BGN(), true);
            A(list, UiStrings.BGM(), UiStrings.BfA(), UiStrings.BGH(), true);
            A(list, UiStrings.BGM(), UiStrings.BGn(), UiStrings.BGO(), true);
            A(list, UiStrings.BGM(), UiStrings.BGo(), UiStrings.BGP(), true);
            A(list, UiStrings.BGM(), UiStrings.Bfd(), UiStrings.BGp(), true);
            A(list, UiStrings.BGM(), UiStrings.BGI(), UiStrings.BGQ(), true);
            A(list, UiStrings.BGM(), UiStrings.BfK(), UiStrings.BGJ(), false);
            A(list, UiStrings.BGq(), UiStrings.BfQ(), UiStrings.BGm(), true);
            A(list, UiStrings.BGq(), UiStrings.BfA(), UiStrings.BGR(), true);
            A(list, UiStrings.BGq(), UiStrings.BGI(), UiStrings.BGQ(), true);
            A(list, UiStrings.BGq(), UiStrings.Bfd(), UiStrings.BGr(), true);
            A(list, UiStrings.BGq(), UiStrings.BfK(), UiStrings.BGS(), false);
            A(list, UiStrings.BGs(), UiStrings.BfQ(), UiStrings.BGT(), true);
            A(list, UiStrings.BGs(), UiStrings.BGG(), UiStrings.BGt(), true);
            A(list, UiStrings.BGs(), UiStrings.Bfd(), UiStrings.BGh(), true);
            A(list, UiStrings.BGs(), UiStrings.BGI(), UiStrings.BGi(), true);
            A(list, UiStrings.BGs(), UiStrings.BFU(), UiStrings.BGU(), false);
            A(list, UiStrings.BGs(), UiStrings.BGu(), UiStrings.BGV(), false);
            A(list, UiStrings.BGv(), UiStrings.BGG(), UiStrings.BGW(), true);
            A(list, UiStrings.BGw(), UiStrings.BFU(), UiStrings.BGX(), true);
            A(list, UiStrings.BGw(), UiStrings.Bfd(), UiStrings.BGx(), true);
            A(list, UiStrings.BGY(), UiStrings.BGy(), UiStrings.BGZ(), false);
            A(list, UiStrings.BGY(), UiStrings.BGz(), UiStrings.BgA(), false);
            A(list, UiStrings.BGY(), UiStrings.Bga(), UiStrings.BgB(), false);
            A(list, UiStrings.BGY(), UiStrings.Bgb(), UiStrings.BgC(), false);
            A(list, UiStrings.BGY(), UiStrings.Bfd(), UiStrings.Bgc(), true);
            A(list, UiStrings.BgD(), UiStrings.BfQ(), UiStrings.Bgd(), true);
            A(list, UiStrings.BgD(), UiStrings.BGG(), UiStrings.BGg(), true);
            A(list, UiStrings.BgD(), UiStrings.BfA(), UiStrings.BGH(), true);
            A(list, UiStrings.BgD(), UiStrings.Bfd(), UiStrings.BGh(), true);
            A(list, UiStrings.BgD(), UiStrings.BGI(), UiStrings.BGi(), true);
            A(list, UiStrings.BgD(), UiStrings.BfK(), UiStrings.BGJ(), false);
            A(list, UiStrings.aQA(), UiStrings.BGG(), UiStrings.BgE(), true);
            A(list, UiStrings.aQA(), UiStrings.BGI(), UiStrings.BGi(), true);
            A(list, UiStrings.aQA(), UiStrings.Bfd(), UiStrings.BGh(), true);
            A(list, UiStrings.afu(), UiStrings.BfQ(), UiStrings.Bge(), true);
            A(list, UiStrings.afu(), UiStrings.BGG(), UiStrings.BgF(), true);
            A(list, UiStrings.afu(), UiStrings.BfA(), UiStrings.BGH(), true);
            A(list, UiStrings.afu(), UiStrings.BGA(), UiStrings.Bgf(), true);
            A(list, UiStrings.afu(), UiStrings.BGu(), UiStrings.BgG(), false);
            A(list, UiStrings.afu(), UiStrings.Bgg(), UiStrings.BgH(), false);
            A(list, UiStrings.afu(), UiStrings.Bfd(), UiStrings.BGh(), true);
            A(list, UiStrings.afv(), UiStrings.BfQ(), UiStrings.Bgh(), true);
            A(list, UiStrings.afv(), UiStrings.BfA(), UiStrings.BGR(), true);
            A(list, UiStrings.afv(), UiStrings.BFU(), UiStrings.BgI(), false);
            A(list, UiStrings.afv(), UiStrings.avE(), UiStrings.Bgi(), false);
            // The il operation text is paired with the Bfd key on many screens below. Each of
            // those rows is independent, so removing one screen's row leaves the others intact.
            A(list, UiStrings.afv(), UiStrings.Bfd(), UiStrings.il(), true);
            A(list, UiStrings.BgJ(), UiStrings.BGG(), UiStrings.BGt(), true);
            A(list, UiStrings.BgJ(), UiStrings.BfQ(), UiStrings.Bgj(), true);
            A(list, UiStrings.BgJ(), UiStrings.Bfd(), UiStrings.BGh(), true);
            A(list, UiStrings.BgJ(), UiStrings.BFU(), UiStrings.BGU(), false);
            A(list, UiStrings.BgJ(), UiStrings.BFH(), UiStrings.BgK(), false);
            A(list, UiStrings.Bgk(), UiStrings.BGG(), UiStrings.BgL(), true);
            A(list, UiStrings.Bgk(), UiStrings.BfQ(), UiStrings.Bgl(), true);
            A(list, UiStrings.Bgk(), UiStrings.Bfd(), UiStrings.BgM(), true);
            A(list, UiStrings.Bgk(), UiStrings.BFU(), UiStrings.BGk(), false);
            A(list, UiStrings.Bgk(), UiStrings.Bgm(), UiStrings.BgN(), false);
            A(list, UiStrings.Bgn(), UiStrings.BGG(), UiStrings.BGt(), true);
            A(list, UiStrings.Bgn(), UiStrings.BFU(), UiStrings.BgO(), false);
            A(list, UiStrings.Bgn(), UiStrings.BFl(), UiStrings.BgK(), false);
            A(list, UiStrings.aeL(), UiStrings.BGG(), UiStrings.BGt(), true);
            A(list, UiStrings.aeL(), UiStrings.BFU(), UiStrings.BgO(), false);
            A(list, UiStrings.aeL(), UiStrings.BFl(), UiStrings.Bgo(), false);
            A(list, UiStrings.Iv(), UiStrings.BGG(), UiStrings.BgP(), true);
            A(list, UiStrings.Iv(), UiStrings.BFl(), UiStrings.Bgo(), false);
            A(list, UiStrings.Iv(), UiStrings.Bgp(), UiStrings.BgQ(), false);
            A(list, UiStrings.aGv(), UiStrings.BfQ(), UiStrings.Bgq(), true);
            A(list, UiStrings.aGv(), UiStrings.BGG(), UiStrings.BgR(), true);
            A(list, UiStrings.aGv(), UiStrings.BfA(), UiStrings.BGR(), false);
            A(list, UiStrings.aGv(), UiStrings.Bfd(), UiStrings.il(), true);
            A(list, UiStrings.aGt(), UiStrings.BfQ(), UiStrings.Bgr(), true);
            A(list, UiStrings.aGt(), UiStrings.BGG(), UiStrings.BgS(), true);
            A(list, UiStrings.aGt(), UiStrings.BfA(), UiStrings.BGR(), false);
            A(list, UiStrings.aGt(), UiStrings.Bfd(), UiStrings.il(), true);
            A(list, UiStrings.Bgs(), UiStrings.BGG(), UiStrings.alC(), true);
            A(list, UiStrings.Bgs(), UiStrings.BFU(), UiStrings.BgT(), false);
            A(list, UiStrings.Bgs(), UiStrings.Bfd(), UiStrings.Bgt(), true);
            A(list, UiStrings.gV(), UiStrings.BGG(), UiStrings.BgU(), true);
            A(list, UiStrings.afw(), UiStrings.BfQ(), UiStrings.Bgu(), true);
            A(list, UiStrings.afw(), UiStrings.BGG(), UiStrings.BgV(), true);
            A(list, UiStrings.afw(), UiStrings.BGA(), UiStrings.Bgv(), true);
            A(list, UiStrings.afw(), UiStrings.BfA(), UiStrings.BgW(), true);
            A(list, UiStrings.afw(), UiStrings.Bfd(), UiStrings.Bgw(), true);
            A(list, UiStrings.BgX(), UiStrings.BGG(), UiStrings.Bgx(), true);
            A(list, UiStrings.afZ(), UiStrings.Bfi(), UiStrings.BgY(), false);
            A(list, UiStrings.afZ(), UiStrings.Bfd(), UiStrings.Bgy(), false);
            A(list, UiStrings.aeU(), UiStrings.BGu(), UiStrings.BgZ(), true);
            A(list, UiStrings.Bgz(), UiStrings.BGA(), UiStrings.BHA(), true);
            A(list, UiStrings.Bgz(), UiStrings.BfA(), UiStrings.BHa(), false);
            A(list, UiStrings.Bgz(), UiStrings.Bfd(), UiStrings.Bgt(), true);
            A(list, UiStrings.BHB(), UiStrings.BGu(), UiStrings.BHb(), true);
            A(list, UiStrings.BHB(), UiStrings.BfA(), UiStrings.BHC(), false);
            A(list, UiStrings.BHB(), UiStrings.avE(), UiStrings.BHc(), false);
            A(list, UiStrings.BHD(), UiStrings.BfA(), UiStrings.BHd(), false);
            A(list, UiStrings.BHD(), UiStrings.Bfd(), UiStrings.il(), true);
            // aiE also appears above as an operation text on the BFI screen. Here it is passed as
            // a screen title, and the two uses are unrelated as far as this catalog is concerned.
            A(list, UiStrings.aiE(), UiStrings.Bfw(), UiStrings.BHE(), false);
            A(list, UiStrings.aiE(), UiStrings.BHe(), UiStrings.BHF(), false);
            A(list, UiStrings.aiE(), UiStrings.BfA(), UiStrings.BHf(), false);
            A(list, UiStrings.aiE(), UiStrings.Bfd(), UiStrings.il(), true);
            A(list, UiStrings.BHG(), UiStrings.BfA(), UiStrings.BHg(), false);
            A(list, UiStrings.BHG(), UiStrings.Bfd(), UiStrings.il(), true);
            A(list, UiStrings.aGK(), UiStrings.BfA(), UiStrings.BHH(), false);
            A(list, UiStrings.aGK(), UiStrings.BGG(), UiStrings.BHh(), true);
            A(list, UiStrings.aGK(), UiStrings.Bfd(), UiStrings.il(), true);
            A(list, UiStrings.aGz(), UiStrings.BfA(), UiStrings.BGR(), false);
            A(list, UiStrings.aGz(), UiStrings.BGG(), UiStrings.BHI(), true);
            A(list, UiStrings.aGz(), UiStrings.Bfd(), UiStrings.il(), true);
            A(list, UiStrings.aIi(), UiStrings.BfA(), UiStrings.BHi(), false);
            A(list, UiStrings.aIi(), UiStrings.BfK(), UiStrings.BHJ(), false);
            A(list, UiStrings.aIi(), UiStrings.Bfd(), UiStrings.il(), true);
            A(list, UiStrings.aiS(), UiStrings.BGA(), UiStrings.BHj(), false);
            A(list, UiStrings.aGy(), UiStrings.BHK(), UiStrings.BHk(), false);
            A(list, UiStrings.BHL(), UiStrings.BFU(), UiStrings.BHl(), true);
            A(list, UiStrings.BHL(), UiStrings.Bfd(), UiStrings.BHM(), true);
            A(list, UiStrings.BHm(), UiStrings.BHN(), UiStrings.BHn(), false);
            A(list, UiStrings.BHO(), UiStrings.BGG(), UiStrings.BHo(), true);
            A(list, UiStrings.BHO(), UiStrings.BFU(), UiStrings.BHP(), false);
            A(list, UiStrings.BHO(), UiStrings.Bfd(), UiStrings.BHp(), true);
            A(list, UiStrings.BHQ(), UiStrings.BFU(), UiStrings.BHq(), true);
            A(list, UiStrings.BHQ(), UiStrings.BHR(), UiStrings.BHr(), false);
            A(list, UiStrings.BHQ(), UiStrings.Bfd(), UiStrings.BHS(), true);
            A(list, UiStrings.BHs(), UiStrings.BfA(), UiStrings.BHT(), false);
            A(list, UiStrings.BHs(), UiStrings.Bfd(), UiStrings.BHt(), true);
            A(list, UiStrings.aHG(), UiStrings.BfQ(), UiStrings.BHU(), true);
            A(list, UiStrings.aHG(), UiStrings.BHu(), UiStrings.BHV(), true);
            A(list, UiStrings.aHG(), UiStrings.BfA(), UiStrings.BHv(), true);
            A(list, UiStrings.aHG(), UiStrings.BGu(), UiStrings.BHW(), true);
            A(list, UiStrings.aHG(), UiStrings.BFZ(), UiStrings.BHw(), false);
            A(list, UiStrings.aHG(), UiStrings.Bfg(), UiStrings.BHX(), false);
            A(list, UiStrings.aHG(), UiStrings.Bgg(), UiStrings.BHx(), false);
            A(list, UiStrings.aHG(), UiStrings.BHY(), UiStrings.BHy(), false);
            A(list, UiStrings.aHG(), UiStrings.BHZ(), UiStrings.BHz(), false);
            A(list, UiStrings.aHG(), UiStrings.BfT(), UiStrings.BhA(), false);
            A(list, UiStrings.aHG(), UiStrings.Bha(), UiStrings.BhB(), false);
            A(list, UiStrings.aHG(), UiStrings.BFG(), UiStrings.Bhb(), true);
            A(list, UiStrings.aHG(), UiStrings.BFH(), UiStrings.BhC(), true);
            A(list, UiStrings.aHG(), UiStrings.Bfd(), UiStrings.Bhc(), true);
            A(list, UiStrings.aeV(), UiStrings.BfQ(), UiStrings.BhD(), true);
            A(list, UiStrings.aeV(), UiStrings.BFZ(), UiStrings.Bhd(), false);
            A(list, UiStrings.aeV(), UiStrings.BGn(), UiStrings.BhE(), false);
            A(list, UiStrings.aeV(), UiStrings.avE(), UiStrings.Bhe(), false);
            A(list, UiStrings.aeV(), UiStrings.Bff(), UiStrings.BhF(), false);
            A(list, UiStrings.aeV(), UiStrings.Bgg(), UiStrings.Bhf(), false);
            A(list, UiStrings.aeV(), UiStrings.BfK(), UiStrings.BhG(), false);
            A(list, UiStrings.aeV(), UiStrings.BfA(), UiStrings.Bhg(), false);
            A(list, UiStrings.aeV(), UiStrings.BfT(), UiStrings.BhH(), false);
            A(list, UiStrings.aeV(), UiStrings.BFH(), UiStrings.BhC(), true);
            A(list, UiStrings.aeW(), UiStrings.BfA(), UiStrings.Bhh(), false);
            A(list, UiStrings.aeW(), UiStrings.BFH(), UiStrings.BhC(), true);
            A(list, UiStrings.aeW(), UiStrings.Bfd(), UiStrings.BHt(), true);
            // Last entry. Any entry added below this line lands at the end of the returned list.
            A(list, UiStrings.BhI(), UiStrings.Bhi(), UiStrings.BhJ(), false);

            // The caller owns this list; no reference to it is kept here.
            return list;
        }

        /// <summary>
        /// Appends one entry to L. isCore defaults to true, but every call above passes it
        /// explicitly. A new call that leaves it out becomes a core entry. No argument is checked:
        /// null strings are stored as given, and L must be non-null. L is always the local list
        /// created in GetAll.
        /// </summary>
        private static void A(List<ShortcutEntry> L, string formTitle, string keyText, string operation, bool isCore = true)
        {
            L.Add(new ShortcutEntry
            {
                FormTitle = formTitle,
                KeyText = keyText,
                Operation = operation,
                IsCore = isCore
            });
        }
    }
}
