/*
 * Declares a project-wide alias, MelroliaKnowledgeBase, for the static DaqiqKnowledgeBase class,
 * then fills that class's static lookup tables from Localization2.UiStrings calls. Every table
 * here is built once during type initialization, so a string call that throws or a regex pattern
 * that fails to parse leaves the whole type unusable. Details maps screen keys to entries that
 * CreateDetail builds from one string and two string arrays. The other tables hold group notes,
 * project screen groupings, phrase lists, stop words, regexes, term replacements and synonyms, and
 * many of them reuse the same strings. Details, GroupBenefit and the project tables ignore case,
 * while SearchStopWords, TechWordToArabic and Synonyms match case exactly.
 */
global using MelroliaKnowledgeBase = RalveDor.AppClasses.AI.DaqiqKnowledgeBase;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace RalveDor.AppClasses.AI
{
    public static partial class DaqiqKnowledgeBase
    {
        /// <summary>
        /// A private lock object can only be reached by code in this class, so no outside caller
        /// can take the same lock and stall code that locks on it, as could happen when locking on
        /// the type or on a public instance. Being static, one instance covers state shared by
        /// every caller and every partial file of this static class.
        /// </summary>
        private static readonly object SyncRoot = new object();
        /// <summary>
        /// long.MinValue sits below every other long, so until the field is first assigned it
        /// compares unequal to, and less than, any other epoch value. It is a plain static long,
        /// not readonly. A 64-bit read or write is not guaranteed atomic when the process runs as
        /// 32-bit, so a read taken outside a lock can see half of a concurrent write.
        /// </summary>
        private static long _cacheDbEpoch = long.MinValue;

        /// <summary>
        /// The collection initializer assigns through the indexer, so two keys that compare equal
        /// under OrdinalIgnoreCase, including keys that differ only in case, do not throw. The
        /// later entry silently replaces the earlier one. A key call that returns null throws
        /// during type initialization. Each CreateDetail call runs once, in textual order, when the
        /// type is first used. The two arrays it receives vary in length: the first entry passes
        /// four and seven strings. Strings are shared across entries. KBG closes the first array of
        /// afD, afE, afF, afG and afH, and Lr sits in the last array of aIx, aGQ and lY, so
        /// changing one of these strings changes every entry that uses it.
        /// </summary>
        private static readonly Dictionary<string, KnowledgeEntry> Details = new Dictionary<string, KnowledgeEntry>(StringComparer.OrdinalIgnoreCase)
        {
            [Localization2.UiStrings.It()] = CreateDetail(Localization2.UiStrings.KAK(),
                new[] { Localization2.UiStrings.KAk(), Localization2.UiStrings.KAL(), Localization2.UiStrings.KAl(), Localization2.UiStrings.KAM() },
                new[] { Localization2.UiStrings.Iw(), Localization2.UiStrings.ijM(), Localization2.UiStrings.Iby(), Localization2.UiStrings.KAm(), Localization2.UiStrings.jh(), Localization2.UiStrings.KAN(), Localization2.UiStrings.KAn() }),

            [Localization2.UiStrings.aec()] = CreateDetail(Localization2.UiStrings.KAO(),
                new[] { Localization2.UiStrings.KAo(), Localization2.UiStrings.KAP(), Localization2.UiStrings.KAp(), Localization2.UiStrings.KAQ(), Localization2.UiStrings.KAq() },
                new[] { Localization2.UiStrings.KAR(), Localization2.UiStrings.KAr(), Localization2.UiStrings.KAS(), Localization2.UiStrings.KAs(), Localization2.UiStrings.jll(), Localization2.UiStrings.uA(), Localization2.UiStrings.KAT(), Localization2.UiStrings.KAt() }),

            [Localization2.UiStrings.aiB()] = CreateDetail(Localization2.UiStrings.KAU(),
                new[] { Localization2.UiStrings.KAu(), Localization2.UiStrings.KAV(), Localization2.UiStrings.KAv(), Localization2.UiStrings.KAW(), Localization2.UiStrings.KAw() },
                new[] { Localization2.UiStrings.KAX(), Localization2.UiStrings.KAx(), Localization2.UiStrings.KAY(), Localization2.UiStrings.KAy(), Localization2.UiStrings.KAZ(), Localization2.UiStrings.KAz(), Localization2.UiStrings.KaA(), Localization2.UiStrings.Kaa() }),

            [Localization2.UiStrings.aed()] = CreateDetail(Localization2.UiStrings.KaB(),
                new[] { Localization2.UiStrings.Kab(), Localization2.UiStrings.KaC(), Localization2.UiStrings.Kac(), Localization2.UiStrings.KaD() },
                new[] { Localization2.UiStrings.Kad(), Localization2.UiStrings.ih(), Localization2.UiStrings.aaL(), Localization2.UiStrings.aaN(), Localization2.UiStrings.KaE(), Localization2.UiStrings.Kae() }),

            [Localization2.UiStrings.aee()] = CreateDetail(Localization2.UiStrings.KaF(),
                new[] { Localization2.UiStrings.Kaf(), Localization2.UiStrings.KaG(), Localization2.UiStrings.Kag(), Localization2.UiStrings.KaH() },
                new[] { Localization2.UiStrings.awo(), Localization2.UiStrings.Fvj(), Localization2.UiStrings.Kah(), Localization2.UiStrings.KaI() }),

            [Localization2.UiStrings.aef()] = CreateDetail(Localization2.UiStrings.Kai(),
                new[] { Localization2.UiStrings.KaJ(), Localization2.UiStrings.Kaj(), Localization2.UiStrings.KaK(), Localization2.UiStrings.Kak(), Localization2.UiStrings.KaL(), Localization2.UiStrings.Kal() },
                new[] { Localization2.UiStrings.Bgn(), Localization2.UiStrings.aeG(), Localization2.UiStrings.KaM(), Localization2.UiStrings.Dka(), Localization2.UiStrings.Edm(), Localization2.UiStrings.DkB(), Localization2.UiStrings.Kam(), Localization2.UiStrings.KaN(), Localization2.UiStrings.Kan(), Localization2.UiStrings.KaO(), Localization2.UiStrings.aSU(), Localization2.UiStrings.Kao() }),

            [Localization2.UiStrings.aHN()] = CreateDetail(Localization2.UiStrings.KaP(),
                new[] { Localization2.UiStrings.Kap(), Localization2.UiStrings.KaQ(), Localization2.UiStrings.Kaq(), Localization2.UiStrings.KaR() },
                new[] { Localization2.UiStrings.Kar(), Localization2.UiStrings.iUW(), Localization2.UiStrings.KaS(), Localization2.UiStrings.jrD(), Localization2.UiStrings.Kas(), Localization2.UiStrings.aSU(), Localization2.UiStrings.KaT() }),

            [Localization2.UiStrings.aFV()] = CreateDetail(Localization2.UiStrings.Kat(),
                new[] { Localization2.UiStrings.KaU(), Localization2.UiStrings.Kau(), Localization2.UiStrings.KaV(), Localization2.UiStrings.Kav(), Localization2.UiStrings.KaW(), Localization2.UiStrings.Kaw() },
                new[] { Localization2.UiStrings.aFv(), Localization2.UiStrings.aNp(), Localization2.UiStrings.KaX(), Localization2.UiStrings.Kax(), Localization2.UiStrings.KaY(), Localization2.UiStrings.Kay(), Localization2.UiStrings.bUb(), Localization2.UiStrings.exO(), Localization2.UiStrings.EdZ(), Localization2.UiStrings.KaZ(),
                        Localization2.UiStrings.cxa(), Localization2.UiStrings.EYF(), Localization2.UiStrings.GFG(), Localization2.UiStrings.jYp(), Localization2.UiStrings.Kaz(), Localization2.UiStrings.jYg(), Localization2.UiStrings.jYD(), Localization2.UiStrings.evn(), Localization2.UiStrings.jYG() }),

            [Localization2.UiStrings.afC()] = CreateDetail(Localization2.UiStrings.KBA(),
                new[] { Localization2.UiStrings.KBa(), Localization2.UiStrings.KBB(), Localization2.UiStrings.KBb(), Localization2.UiStrings.KBC() },
                new[] { Localization2.UiStrings.aOp(), Localization2.UiStrings.KBc(), Localization2.UiStrings.KBD(), Localization2.UiStrings.jYq(), Localization2.UiStrings.cYy(), Localization2.UiStrings.jXQ(), Localization2.UiStrings.KBd() }),

            [Localization2.UiStrings.afD()] = CreateDetail(Localization2.UiStrings.KBE(),
                new[] { Localization2.UiStrings.KBe(), Localization2.UiStrings.KBF(), Localization2.UiStrings.KBf(), Localization2.UiStrings.KBG() },
                new[] { Localization2.UiStrings.KBg(), Localization2.UiStrings.KBH(), Localization2.UiStrings.KBh(), Localization2.UiStrings.KBI(), Localization2.UiStrings.KBi() }),

            [Localization2.UiStrings.afE()] = CreateDetail(Localization2.UiStrings.KBJ(),
                new[] { Localization2.UiStrings.KBj(), Localization2.UiStrings.KBK(), Localization2.UiStrings.KBk(), Localization2.UiStrings.KBG() },
                new[] { Localization2.UiStrings.FBP(), Localization2.UiStrings.KBL(), Localization2.UiStrings.KBl(), Localization2.UiStrings.afe() }),

            [Localization2.UiStrings.afF()] = CreateDetail(Localization2.UiStrings.KBM(),
                new[] { Localization2.UiStrings.KBm(), Localization2.UiStrings.KBN(), Localization2.UiStrings.KBn(), Localization2.UiStrings.KBG() },
                new[] { Localization2.UiStrings.aOw(), Localization2.UiStrings.eZR(), Localization2.UiStrings.KBO(), Localization2.UiStrings.KBo(), Localization2.UiStrings.KBP(), Localization2.UiStrings.KBp(), Localization2.UiStrings.KBQ() }),

            [Localization2.UiStrings.afG()] = CreateDetail(Localization2.UiStrings.KBq(),
                new[] { Localization2.UiStrings.KBR(), Localization2.UiStrings.KBr(), Localization2.UiStrings.KBG() },
                new[] { Localization2.UiStrings.aOY(), Localization2.UiStrings.KBS(), Localization2.UiStrings.KBs(), Localization2.UiStrings.KBT() }),

            [Localization2.UiStrings.afH()] = CreateDetail(Localization2.UiStrings.KBt(),
                new[] { Localization2.UiStrings.KBU(), Localization2.UiStrings.KBu(), Localization2.UiStrings.KBG() },
                new[] { Localization2.UiStrings.KBV(), Localization2.UiStrings.KBv(), Localization2.UiStrings.KBW(), Localization2.UiStrings.afh(), Localization2.UiStrings.Evv(), Localization2.UiStrings.jYR() }),

            [Localization2.UiStrings.GV()] = CreateDetail(Localization2.UiStrings.KBw(),
                new[] { Localization2.UiStrings.KBX(), Localization2.UiStrings.KBx(), Localization2.UiStrings.KBY(), Localization2.UiStrings.KBy(), Localization2.UiStrings.KBZ() },
                new[] { Localization2.UiStrings.HJ(), Localization2.UiStrings.gV(), Localization2.UiStrings.KBz(), Localization2.UiStrings.KbA(), Localization2.UiStrings.Kba(), Localization2.UiStrings.KbB(), Localization2.UiStrings.Kbb(), Localization2.UiStrings.gb(), Localization2.UiStrings.gp() }),

            [Localization2.UiStrings.aeJ()] = CreateDetail(Localization2.UiStrings.KbC(),
                new[] { Localization2.UiStrings.Kbc(), Localization2.UiStrings.KbD(), Localization2.UiStrings.Kbd(), Localization2.UiStrings.KbE() },
                new[] { Localization2.UiStrings.jqx(), Localization2.UiStrings.FPG(), Localization2.UiStrings.Kbe(), Localization2.UiStrings.KbF() }),

            [Localization2.UiStrings.ael()] = CreateDetail(Localization2.UiStrings.Kbf(),
                new[] { Localization2.UiStrings.KbG(), Localization2.UiStrings.Kbg(), Localization2.UiStrings.KbH(), Localization2.UiStrings.Kbh() },
                new[] { Localization2.UiStrings.aNZ(), Localization2.UiStrings.IoT(), Localization2.UiStrings.KbI(), Localization2.UiStrings.Kbi(), Localization2.UiStrings.Bgj(), Localization2.UiStrings.FnT(), Localization2.UiStrings.Ml(), Localization2.UiStrings.KbJ(), Localization2.UiStrings.ImF() }),

            [Localization2.UiStrings.aeK()] = CreateDetail(Localization2.UiStrings.Kbj(),
                new[] { Localization2.UiStrings.KbK(), Localization2.UiStrings.Kbk(), Localization2.UiStrings.KbL() },
                new[] { Localization2.UiStrings.aeL(), Localization2.UiStrings.iYb(), Localization2.UiStrings.Kbl() }),

            [Localization2.UiStrings.aew()] = CreateDetail(Localization2.UiStrings.KbM(),
                new[] { Localization2.UiStrings.Kbm(), Localization2.UiStrings.KbN(), Localization2.UiStrings.Kbn(), Localization2.UiStrings.KbO(), Localization2.UiStrings.Kbo() },
                new[] { Localization2.UiStrings.KbP(), Localization2.UiStrings.DFE(), Localization2.UiStrings.Kbp(), Localization2.UiStrings.KbQ(), Localization2.UiStrings.Fqm() }),

            [Localization2.UiStrings.aex()] = CreateDetail(Localization2.UiStrings.Kbq(),
                new[] { Localization2.UiStrings.KbR(), Localization2.UiStrings.Kbr(), Localization2.UiStrings.KbS(), Localization2.UiStrings.Kbs(), Localization2.UiStrings.KbT(), Localization2.UiStrings.Kbt(), Localization2.UiStrings.KbU() },
                new[] { Localization2.UiStrings.eD(), Localization2.UiStrings.FqL(), Localization2.UiStrings.azy(), Localization2.UiStrings.Kbu(), Localization2.UiStrings.KbV(), Localization2.UiStrings.Kbv() }),

            [Localization2.UiStrings.agq()] = CreateDetail(Localization2.UiStrings.KbW(),
                new[] { Localization2.UiStrings.Kbw(), Localization2.UiStrings.KbX(), Localization2.UiStrings.Kbx() },
                new[] { Localization2.UiStrings.anr(), Localization2.UiStrings.aAu(), Localization2.UiStrings.jTa(), Localization2.UiStrings.jsY(), Localization2.UiStrings.KbY() }),

            [Localization2.UiStrings.aey()] = CreateDetail(Localization2.UiStrings.Kby(),
                new[] { Localization2.UiStrings.KbZ(), Localization2.UiStrings.Kbz(), Localization2.UiStrings.KCA(), Localization2.UiStrings.KCa(), Localization2.UiStrings.KCB(), Localization2.UiStrings.KCb() },
                new[] { Localization2.UiStrings.FQB(), Localization2.UiStrings.FQc(), Localization2.UiStrings.Fpz(), Localization2.UiStrings.KCC(), Localization2.UiStrings.Fpx(), Localization2.UiStrings.KCc(), Localization2.UiStrings.KCD(), Localization2.UiStrings.KCd() }),

            [Localization2.UiStrings.aFc()] = CreateDetail(Localization2.UiStrings.KCE(),
                new[] { Localization2.UiStrings.KCe(), Localization2.UiStrings.KCF(), Localization2.UiStrings.KCf(), Localization2.UiStrings.KCG() },
                new[] { Localization2.UiStrings.DlQ(), Localization2.UiStrings.Fpt(), Localization2.UiStrings.FpV(), Localization2.UiStrings.jgG(), Localization2.UiStrings.aFD() }),

            [Localization2.UiStrings.aFP()] = CreateDetail(Localization2.UiStrings.KCg(),
                new[] { Localization2.UiStrings.KCH(), Localization2.UiStrings.KCh(), Localization2.UiStrings.KCI(), Localization2.UiStrings.KCi(), Localization2.UiStrings.KCJ(), Localization2.UiStrings.KCj() },
                new[] { Localization2.UiStrings.KCK(), Localization2.UiStrings.KCk(), Localization2.UiStrings.KCL(), Localization2.UiStrings.KCl(), Localization2.UiStrings.KCM(), Localization2.UiStrings.GvF() }),

            [Localization2.UiStrings.aFQ()] = CreateDetail(Localization2.UiStrings.KCm(),
                new[] { Localization2.UiStrings.KCN(), Localization2.UiStrings.KCn(), Localization2.UiStrings.KCO(), Localization2.UiStrings.KCo(), Localization2.UiStrings.KCP(), Localization2.UiStrings.KCp(), Localization2.UiStrings.KCQ() },
                new[] { Localization2.UiStrings.KCq(), Localization2.UiStrings.KCR(), Localization2.UiStrings.KCr(), Localization2.UiStrings.KCS(), Localization2.UiStrings.KCs(), Localization2.UiStrings.KCT(), Localization2.UiStrings.KCt(), Localization2.UiStrings.KCU() }),

            [Localization2.UiStrings.aFR()] = CreateDetail(Localization2.UiStrings.KCu(),
                new[] { Localization2.UiStrings.KCV(), Localization2.UiStrings.KCv(), Localization2.UiStrings.KCW(), Localization2.UiStrings.KCw(), Localization2.UiStrings.KCX(), Localization2.UiStrings.KCx(), Localization2.UiStrings.KCY(), Localization2.UiStrings.KCy() },
                new[] { Localization2.UiStrings.aRl(), Localization2.UiStrings.KCZ(), Localization2.UiStrings.bxI(), Localization2.UiStrings.KCz(), Localization2.UiStrings.KcA(), Localization2.UiStrings.CEY(), Localization2.UiStrings.CFA() }),

            [Localization2.UiStrings.aFS()] = CreateDetail(Localization2.UiStrings.Kca(),
                new[] { Localization2.UiStrings.KcB(), Localization2.UiStrings.Kcb(), Localization2.UiStrings.KcC(), Localization2.UiStrings.Kcc(), Localization2.UiStrings.KcD() },
                new[] { Localization2.UiStrings.Kcd(), Localization2.UiStrings.KcE(), Localization2.UiStrings.Kce(), Localization2.UiStrings.GRD(), Localization2.UiStrings.KcF() }),

            [Localization2.UiStrings.aFT()] = CreateDetail(Localization2.UiStrings.Kcf(),
                new[] { Localization2.UiStrings.KcG(), Localization2.UiStrings.Kcg(), Localization2.UiStrings.KcH(), Localization2.UiStrings.Kch(), Localization2.UiStrings.KcI(), Localization2.UiStrings.Kci() },
                new[] { Localization2.UiStrings.KcJ(), Localization2.UiStrings.Kcj(), Localization2.UiStrings.KcK(), Localization2.UiStrings.Kck(), Localization2.UiStrings.KcL() }),

            [Localization2.UiStrings.aFU()] = CreateDetail(Localization2.UiStrings.Kcl(),
                new[] { Localization2.UiStrings.KcM(), Localization2.UiStrings.Kcm(), Localization2.UiStrings.KcN(), Localization2.UiStrings.Kcn(), Localization2.UiStrings.KcO(), Localization2.UiStrings.Kco() },
                new[] { Localization2.UiStrings.KcP(), Localization2.UiStrings.Kcp(), Localization2.UiStrings.KcQ(), Localization2.UiStrings.Kcq(), Localization2.UiStrings.KcR() }),

            [Localization2.UiStrings.aFe()] = CreateDetail(Localization2.UiStrings.Kcr(),
                new[] { Localization2.UiStrings.KcS(), Localization2.UiStrings.Kcs(), Localization2.UiStrings.KcT(), Localization2.UiStrings.Kct(), Localization2.UiStrings.KcU(), Localization2.UiStrings.Kcu() },
                new[] { Localization2.UiStrings.jPV(), Localization2.UiStrings.Ga(), Localization2.UiStrings.Fpq(), Localization2.UiStrings.jPU(), Localization2.UiStrings.FpS(), Localization2.UiStrings.Fps(), Localization2.UiStrings.KcV(), Localization2.UiStrings.jPY(), Localization2.UiStrings.jPy() }),

            [Localization2.UiStrings.aFf()] = CreateDetail(Localization2.UiStrings.Kcv(),
                new[] { Localization2.UiStrings.KcW(), Localization2.UiStrings.Kcw(), Localization2.UiStrings.KcX(), Localization2.UiStrings.Kcx() },
                new[] { Localization2.UiStrings.chK(), Localization2.UiStrings.de(), Localization2.UiStrings.FQf(), Localization2.UiStrings.KcY(), Localization2.UiStrings.FQg(), Localization2.UiStrings.FQH() }),

            [Localization2.UiStrings.aFi()] = CreateDetail(Localization2.UiStrings.Kcy(),
                new[] { Localization2.UiStrings.KcZ(), Localization2.UiStrings.Kcz(), Localization2.UiStrings.KDA(), Localization2.UiStrings.KDa() },
                new[] { Localization2.UiStrings.aRX(), Localization2.UiStrings.CPL(), Localization2.UiStrings.KDB(), Localization2.UiStrings.Lp() }),

            [Localization2.UiStrings.aFh()] = CreateDetail(Localization2.UiStrings.KDb(),
                new[] { Localization2.UiStrings.KDC(), Localization2.UiStrings.KDc(), Localization2.UiStrings.KDD(), Localization2.UiStrings.KDd() },
                new[] { Localization2.UiStrings.KDE(), Localization2.UiStrings.KDe(), Localization2.UiStrings.KBd(), Localization2.UiStrings.KaZ(), Localization2.UiStrings.KDF(), Localization2.UiStrings.KDf(), Localization2.UiStrings.jYQ(), Localization2.UiStrings.eqK() }),

            [Localization2.UiStrings.aFZ()] = CreateDetail(Localization2.UiStrings.KDG(),
                new[] { Localization2.UiStrings.KDg(), Localization2.UiStrings.KDH(), Localization2.UiStrings.KDh(), Localization2.UiStrings.KDI() },
                new[] { Localization2.UiStrings.jYw(), Localization2.UiStrings.KDi(), Localization2.UiStrings.jYY(), Localization2.UiStrings.KDJ(), Localization2.UiStrings.etp(), Localization2.UiStrings.etj(), Localization2.UiStrings.jyB(), Localization2.UiStrings.jYX(), Localization2.UiStrings.KDj(), Localization2.UiStrings.jYy() }),

            [Localization2.UiStrings.afA()] = CreateDetail(Localization2.UiStrings.KDK(),
                new[] { Localization2.UiStrings.KDk(), Localization2.UiStrings.KDL(), Localization2.UiStrings.KDl(), Localization2.UiStrings.KDM() },
                new[] { Localization2.UiStrings.jYx(), Localization2.UiStrings.KDm(), Localization2.UiStrings.jYX(), Localization2.UiStrings.KDN(), Localization2.UiStrings.KDn(), Localization2.UiStrings.eUs(), Localization2.UiStrings.euf() }),

            [Localization2.UiStrings.aFk()] = CreateDetail(Localization2.UiStrings.KDO(),
                new[] { Localization2.UiStrings.KDo(), Localization2.UiStrings.KDP(), Localization2.UiStrings.KDp(), Localization2.UiStrings.KDQ(), Localization2.UiStrings.KDq(), Localization2.UiStrings.KDR(), Localization2.UiStrings.KDr() },
                new[] { Localization2.UiStrings.FqO(), Localization2.UiStrings.KbA(), Localization2.UiStrings.KDS(), Localization2.UiStrings.FqP(), Localization2.UiStrings.FqQ(), Localization2.UiStrings.Kbp(), Localization2.UiStrings.KDs() }),

            [Localization2.UiStrings.aFg()] = CreateDetail(Localization2.UiStrings.KDT(),
                new[] { Localization2.UiStrings.KDt(), Localization2.UiStrings.KDU(), Localization2.UiStrings.KDu(), Localization2.UiStrings.KDV(), Localization2.UiStrings.KDv(), Localization2.UiStrings.KDW(), Localization2.UiStrings.KDw() },
                new[] { Localization2.UiStrings.ajg(), Localization2.UiStrings.eID(), Localization2.UiStrings.aki(), Localization2.UiStrings.KDX(), Localization2.UiStrings.KDx(), Localization2.UiStrings.KDY(), Localization2.UiStrings.KDy(), Localization2.UiStrings.KDZ(), Localization2.UiStrings.KDz(), Localization2.UiStrings.KdA(), Localization2.UiStrings.Kda() }),

            [Localization2.UiStrings.aFl()] = CreateDetail(Localization2.UiStrings.KdB(),
                new[] { Localization2.UiStrings.Kdb(), Localization2.UiStrings.KdC(), Localization2.UiStrings.Kdc(), Localization2.UiStrings.KdD() },
                new[] { Localization2.UiStrings.DKN(), Localization2.UiStrings.DMd(), Localization2.UiStrings.jpx(), Localization2.UiStrings.Kdd(), Localization2.UiStrings.KdE() }),

            [Localization2.UiStrings.aft()] = CreateDetail(Localization2.UiStrings.Kde(),
                new[] { Localization2.UiStrings.KdF(), Localization2.UiStrings.Kdf(), Localization2.UiStrings.KdG() },
                new[] { Localization2.UiStrings.kA(), Localization2.UiStrings.aVk(), Localization2.UiStrings.jfG(), Localization2.UiStrings.Kdg() }),

            [Localization2.UiStrings.afU()] = CreateDetail(Localization2.UiStrings.KdH(),
                new[] { Localization2.UiStrings.Kdh(), Localization2.UiStrings.KdI(), Localization2.UiStrings.Kdi(), Localization2.UiStrings.KdJ(), Localization2.UiStrings.Kdj() },
                new[] { Localization2.UiStrings.aoX(), Localization2.UiStrings.eZv(), Localization2.UiStrings.KdK(), Localization2.UiStrings.Kdk(), Localization2.UiStrings.KdL(), Localization2.UiStrings.Kdl(), Localization2.UiStrings.fje(), Localization2.UiStrings.aVq(), Localization2.UiStrings.KdM(), Localization2.UiStrings.Kdm() }),

            [Localization2.UiStrings.afX()] = CreateDetail(Localization2.UiStrings.KdN(),
                new[] { Localization2.UiStrings.Kdn(), Localization2.UiStrings.KdO(), Localization2.UiStrings.Kdo(), Localization2.UiStrings.KdP(), Localization2.UiStrings.Kdp(), Localization2.UiStrings.KdQ() },
                new[] { Localization2.UiStrings.FqC(), Localization2.UiStrings.FqD(), Localization2.UiStrings.Fqa(), Localization2.UiStrings.fMs(), Localization2.UiStrings.Kdq(), Localization2.UiStrings.KdR(), Localization2.UiStrings.Kdr(), Localization2.UiStrings.KdS(), Localization2.UiStrings.Kds(), Localization2.UiStrings.KdT(), Localization2.UiStrings.Kdt() }),

            [Localization2.UiStrings.aif()] = CreateDetail(Localization2.UiStrings.KdU(),
                new[] { Localization2.UiStrings.Kdu(), Localization2.UiStrings.KdV(), Localization2.UiStrings.Kdv(), Localization2.UiStrings.KdW(), Localization2.UiStrings.Kdw() },
                new[] { Localization2.UiStrings.KdX(), Localization2.UiStrings.ELY(), Localization2.UiStrings.cHq(), Localization2.UiStrings.Kdx(), Localization2.UiStrings.KdY(), Localization2.UiStrings.bfJ(), Localization2.UiStrings.bfj(), Localization2.UiStrings.Kdy(), Localization2.UiStrings.jWG(), Localization2.UiStrings.jVn(), Localization2.UiStrings.KdZ() }),

            [Localization2.UiStrings.aHb()] = CreateDetail(Localization2.UiStrings.Kdz(),
                new[] { Localization2.UiStrings.KEA(), Localization2.UiStrings.KEa(), Localization2.UiStrings.KEB(), Localization2.UiStrings.KEb() },
                new[] { Localization2.UiStrings.FrF(), Localization2.UiStrings.EoR(), Localization2.UiStrings.KEC(), Localization2.UiStrings.KEc(), Localization2.UiStrings.KED(), Localization2.UiStrings.HGG(), Localization2.UiStrings.ilv() }),

            [Localization2.UiStrings.aie()] = CreateDetail(Localization2.UiStrings.KEd(),
                new[] { Localization2.UiStrings.KEE(), Localization2.UiStrings.KEe(), Localization2.UiStrings.KEF(), Localization2.UiStrings.KEf() },
                new[] { Localization2.UiStrings.KEG(), Localization2.UiStrings.ajU(), Localization2.UiStrings.KEg(), Localization2.UiStrings.ajQ(), Localization2.UiStrings.KEH(), Localization2.UiStrings.KEh(), Localization2.UiStrings.KEI() }),

            [Localization2.UiStrings.aic()] = CreateDetail(Localization2.UiStrings.KEi(),
                new[] { Localization2.UiStrings.KEJ(), Localization2.UiStrings.KEj(), Localization2.UiStrings.KEK(), Localization2.UiStrings.KEk(), Localization2.UiStrings.KEL() },
                new[] { Localization2.UiStrings.ajR(), Localization2.UiStrings.KEl(), Localization2.UiStrings.KEM(), Localization2.UiStrings.KEm(), Localization2.UiStrings.KEN(), Localization2.UiStrings.KEn() }),

            [Localization2.UiStrings.aGR()] = CreateDetail(Localization2.UiStrings.KEO(),
                new[] { Localization2.UiStrings.KEo(), Localization2.UiStrings.KEP(), Localization2.UiStrings.KEp(), Localization2.UiStrings.KEQ() },
                new[] { Localization2.UiStrings.Dma(), Localization2.UiStrings.KEq(), Localization2.UiStrings.KER(), Localization2.UiStrings.KEr(), Localization2.UiStrings.KES(), Localization2.UiStrings.KEs() }),

            [Localization2.UiStrings.aGS()] = CreateDetail(Localization2.UiStrings.KET(),
                new[] { Localization2.UiStrings.KEt(), Localization2.UiStrings.KEU(), Localization2.UiStrings.KEu() },
                new[] { Localization2.UiStrings.KEV(), Localization2.UiStrings.KEv(), Localization2.UiStrings.KEW(), Localization2.UiStrings.KEw() }),

            [Localization2.UiStrings.agi()] = CreateDetail(Localization2.UiStrings.KEX(),
                new[] { Localization2.UiStrings.KEx(), Localization2.UiStrings.KEY(), Localization2.UiStrings.KEy(), Localization2.UiStrings.KEZ() },
                new[] { Localization2.UiStrings.aQs(), Localization2.UiStrings.KEz(), Localization2.UiStrings.KeA(), Localization2.UiStrings.Kea(), Localization2.UiStrings.KeB() }),

            [Localization2.UiStrings.aIG()] = CreateDetail(Localization2.UiStrings.Keb(),
                new[] { Localization2.UiStrings.KeC(), Localization2.UiStrings.Kec(), Localization2.UiStrings.KeD(), Localization2.UiStrings.Ked() },
                new[] { Localization2.UiStrings.aVq(), Localization2.UiStrings.FDp(), Localization2.UiStrings.fje(), Localization2.UiStrings.KeE(), Localization2.UiStrings.Kee(), Localization2.UiStrings.KeF() }),

            [Localization2.UiStrings.air()] = CreateDetail(Localization2.UiStrings.Kef(),
                new[] { Localization2.UiStrings.KeG(), Localization2.UiStrings.Keg(), Localization2.UiStrings.KeH(), Localization2.UiStrings.Keh() },
                new[] { Localization2.UiStrings.KeI(), Localization2.UiStrings.Kei(), Localization2.UiStrings.KeJ(), Localization2.UiStrings.Kej(), Localization2.UiStrings.KeK() }),

            [Localization2.UiStrings.aIS()] = CreateDetail(Localization2.UiStrings.Kek(),
                new[] { Localization2.UiStrings.KeL(), Localization2.UiStrings.Kel(), Localization2.UiStrings.KeM(), Localization2.UiStrings.Kem() },
                new[] { Localization2.UiStrings.aIT(), Localization2.UiStrings.HjR(), Localization2.UiStrings.KeN(), Localization2.UiStrings.jZx(), Localization2.UiStrings.Ken(), Localization2.UiStrings.bwf() }),

            [Localization2.UiStrings.afV()] = CreateDetail(Localization2.UiStrings.KeO(),
                new[] { Localization2.UiStrings.Keo(), Localization2.UiStrings.KeP(), Localization2.UiStrings.Kep() },
                new[] { Localization2.UiStrings.KeQ(), Localization2.UiStrings.eED(), Localization2.UiStrings.Keq(), Localization2.UiStrings.KeR() }),

            [Localization2.UiStrings.aIx()] = CreateDetail(Localization2.UiStrings.Ker(),
                new[] { Localization2.UiStrings.KeS(), Localization2.UiStrings.Kes(), Localization2.UiStrings.KeT() },
                new[] { Localization2.UiStrings.Lr(), Localization2.UiStrings.Ket(), Localization2.UiStrings.KeU(), Localization2.UiStrings.Keu(), Localization2.UiStrings.KeV() }),

            [Localization2.UiStrings.aIy()] = CreateDetail(Localization2.UiStrings.Kev(),
                new[] { Localization2.UiStrings.KeW(), Localization2.UiStrings.Kew(), Localization2.UiStrings.KeX() },
                new[] { Localization2.UiStrings.jtd(), Localization2.UiStrings.Kex(), Localization2.UiStrings.KeY(), Localization2.UiStrings.DAA(), Localization2.UiStrings.Key() }),

            [Localization2.UiStrings.afW()] = CreateDetail(Localization2.UiStrings.KeZ(),
                new[] { Localization2.UiStrings.Kez(), Localization2.UiStrings.KFA(), Localization2.UiStrings.KFa(), Localization2.UiStrings.KFB() },
                new[] { Localization2.UiStrings.chk(), Localization2.UiStrings.aoZ(), Localization2.UiStrings.Fqf(), Localization2.UiStrings.Fqg(), Localization2.UiStrings.FqH(), Localization2.UiStrings.jpo() }),

            [Localization2.UiStrings.aGY()] = CreateDetail(Localization2.UiStrings.KFb(),
                new[] { Localization2.UiStrings.KFC(), Localization2.UiStrings.KFc(), Localization2.UiStrings.KFD(), Localization2.UiStrings.KFd() },
                new[] { Localization2.UiStrings.KFE(), Localization2.UiStrings.KFe(), Localization2.UiStrings.KFF(), Localization2.UiStrings.KFf(), Localization2.UiStrings.KFG(), Localization2.UiStrings.KFg(), Localization2.UiStrings.KFH(), Localization2.UiStrings.KFh() }),

            [Localization2.UiStrings.aIH()] = CreateDetail(Localization2.UiStrings.KFI(),
                new[] { Localization2.UiStrings.KFi(), Localization2.UiStrings.KFJ(), Localization2.UiStrings.KFj(), Localization2.UiStrings.KFK() },
                new[] { Localization2.UiStrings.KFk(), Localization2.UiStrings.KFL(), Localization2.UiStrings.KFl(), Localization2.UiStrings.KFM(), Localization2.UiStrings.KFm(), Localization2.UiStrings.KFN() }),

            [Localization2.UiStrings.aGi()] = CreateDetail(Localization2.UiStrings.KFn(),
                new[] { Localization2.UiStrings.KFO(), Localization2.UiStrings.KFo(), Localization2.UiStrings.KFP(), Localization2.UiStrings.KFp() },
                new[] { Localization2.UiStrings.jOG(), Localization2.UiStrings.jOe(), Localization2.UiStrings.KFQ(), Localization2.UiStrings.KFq(), Localization2.UiStrings.KFR(), Localization2.UiStrings.FWP(), Localization2.UiStrings.KFr(), Localization2.UiStrings.KFS(), Localization2.UiStrings.job(), Localization2.UiStrings.KFs(), Localization2.UiStrings.jOH() }),

            [Localization2.UiStrings.aGj()] = CreateDetail(Localization2.UiStrings.KFT(),
                new[] { Localization2.UiStrings.KFt(), Localization2.UiStrings.KFU(), Localization2.UiStrings.KFu(), Localization2.UiStrings.KFV() },
                new[] { Localization2.UiStrings.jOq(), Localization2.UiStrings.KFv(), Localization2.UiStrings.aPF(), Localization2.UiStrings.KFW(), Localization2.UiStrings.jom(), Localization2.UiStrings.joP(), Localization2.UiStrings.jOV(), Localization2.UiStrings.KFw(), Localization2.UiStrings.KFX(), Localization2.UiStrings.GOa() }),

            [Localization2.UiStrings.aGZ()] = CreateDetail(Localization2.UiStrings.KFx(),
                new[] { Localization2.UiStrings.KFY(), Localization2.UiStrings.KFy(), Localization2.UiStrings.KFZ(), Localization2.UiStrings.KFz() },
                new[] { Localization2.UiStrings.apU(), Localization2.UiStrings.KfA(), Localization2.UiStrings.Kfa(), Localization2.UiStrings.KfB(), Localization2.UiStrings.Kfb(), Localization2.UiStrings.KfC(), Localization2.UiStrings.Kfc(), Localization2.UiStrings.KfD(), Localization2.UiStrings.Goi() }),

            [Localization2.UiStrings.aII()] = CreateDetail(Localization2.UiStrings.Kfd(),
                new[] { Localization2.UiStrings.KfE(), Localization2.UiStrings.Kfe(), Localization2.UiStrings.KfF(), Localization2.UiStrings.Kff() },
                new[] { Localization2.UiStrings.KfG(), Localization2.UiStrings.Kfg(), Localization2.UiStrings.Gpo(), Localization2.UiStrings.KfH(), Localization2.UiStrings.GQw() }),

            [Localization2.UiStrings.agA()] = CreateDetail(Localization2.UiStrings.Kfh(),
                new[] { Localization2.UiStrings.KfI(), Localization2.UiStrings.Kfi(), Localization2.UiStrings.KfJ(), Localization2.UiStrings.Kfj() },
                new[] { Localization2.UiStrings.aXh(), Localization2.UiStrings.KfK(), Localization2.UiStrings.Kfk(), Localization2.UiStrings.KfL(), Localization2.UiStrings.Kfl(), Localization2.UiStrings.KfM(), Localization2.UiStrings.Kfm(), Localization2.UiStrings.KfN(), Localization2.UiStrings.Kfn(), Localization2.UiStrings.KfO() }),

            [Localization2.UiStrings.aIJ()] = CreateDetail(Localization2.UiStrings.Kfo(),
                new[] { Localization2.UiStrings.KfP(), Localization2.UiStrings.Kfp(), Localization2.UiStrings.KfQ(), Localization2.UiStrings.Kfq(), Localization2.UiStrings.KfR(), Localization2.UiStrings.Kfr() },
                new[] { Localization2.UiStrings.iLs(), Localization2.UiStrings.KfS(), Localization2.UiStrings.htI(), Localization2.UiStrings.jxe(), Localization2.UiStrings.Kfs(), Localization2.UiStrings.KfT(), Localization2.UiStrings.Kft(), Localization2.UiStrings.ctF(), Localization2.UiStrings.ctN() }),

            [Localization2.UiStrings.aFW()] = CreateDetail(Localization2.UiStrings.KfU(),
                new[] { Localization2.UiStrings.Kfu(), Localization2.UiStrings.KfV(), Localization2.UiStrings.Kfv(), Localization2.UiStrings.KfW(), Localization2.UiStrings.Kfw(), Localization2.UiStrings.KfX(), Localization2.UiStrings.Kfx() },
                new[] { Localization2.UiStrings.chM(), Localization2.UiStrings.gKs(), Localization2.UiStrings.KfY(), Localization2.UiStrings.aFw(), Localization2.UiStrings.jXr(), Localization2.UiStrings.jXP(), Localization2.UiStrings.jXs(), Localization2.UiStrings.aOM(), Localization2.UiStrings.jXR(), Localization2.UiStrings.jXq(), Localization2.UiStrings.aOp() }),

            [Localization2.UiStrings.aFX()] = CreateDetail(Localization2.UiStrings.Kfy(),
                new[] { Localization2.UiStrings.KfZ(), Localization2.UiStrings.Kfz(), Localization2.UiStrings.KGA(), Localization2.UiStrings.KGa(), Localization2.UiStrings.KGB(), Localization2.UiStrings.KGb() },
                new[] { Localization2.UiStrings.EUC(), Localization2.UiStrings.KGC(), Localization2.UiStrings.jXp(), Localization2.UiStrings.KGc(), Localization2.UiStrings.KGD(), Localization2.UiStrings.KGd(), Localization2.UiStrings.KGE() }),

            [Localization2.UiStrings.aFY()] = CreateDetail(Localization2.UiStrings.KGe(),
                new[] { Localization2.UiStrings.KGF(), Localization2.UiStrings.KGf(), Localization2.UiStrings.KGG(), Localization2.UiStrings.KGg(), Localization2.UiStrings.KGH() },
                new[] { Localization2.UiStrings.aOJ(), Localization2.UiStrings.KGh(), Localization2.UiStrings.ESX(), Localization2.UiStrings.KGI(), Localization2.UiStrings.KGi(), Localization2.UiStrings.KGJ(), Localization2.UiStrings.ErY() }),

            [Localization2.UiStrings.afR()] = CreateDetail(Localization2.UiStrings.KGj(),
                new[] { Localization2.UiStrings.KGK(), Localization2.UiStrings.KGk(), Localization2.UiStrings.KGL(), Localization2.UiStrings.KGl(), Localization2.UiStrings.KGM(), Localization2.UiStrings.KGm(), Localization2.UiStrings.KGN(), Localization2.UiStrings.KGn() },
                new[] { Localization2.UiStrings.afS(), Localization2.UiStrings.jxC(), Localization2.UiStrings.KGO(), Localization2.UiStrings.jxD(), Localization2.UiStrings.ctA(), Localization2.UiStrings.KGo(), Localization2.UiStrings.jxG(), Localization2.UiStrings.KGP(), Localization2.UiStrings.KGp() }),

            [Localization2.UiStrings.aGM()] = CreateDetail(Localization2.UiStrings.KGQ(),
                new[] { Localization2.UiStrings.KGq(), Localization2.UiStrings.KGR(), Localization2.UiStrings.KGr(), Localization2.UiStrings.KGS() },
                new[] { Localization2.UiStrings.FOd(), Localization2.UiStrings.KGs(), Localization2.UiStrings.bvJ(), Localization2.UiStrings.KGT(), Localization2.UiStrings.KGt(), Localization2.UiStrings.cHt() }),

            [Localization2.UiStrings.aGN()] = CreateDetail(Localization2.UiStrings.KGU(),
                new[] { Localization2.UiStrings.KGu(), Localization2.UiStrings.KGV(), Localization2.UiStrings.KGv(), Localization2.UiStrings.KGW(), Localization2.UiStrings.KGw() },
                new[] { Localization2.UiStrings.KGX(), Localization2.UiStrings.IyP(), Localization2.UiStrings.KGx(), Localization2.UiStrings.KGY(), Localization2.UiStrings.KGy(), Localization2.UiStrings.ea(), Localization2.UiStrings.dYe(), Localization2.UiStrings.KGZ(), Localization2.UiStrings.KGz() }),

            [Localization2.UiStrings.aGT()] = CreateDetail(Localization2.UiStrings.KgA(),
                new[] { Localization2.UiStrings.Kga(), Localization2.UiStrings.KgB(), Localization2.UiStrings.Kgb() },
                new[] { Localization2.UiStrings.KgC(), Localization2.UiStrings.Kgc(), Localization2.UiStrings.KgD() }),

            [Localization2.UiStrings.aGV()] = CreateDetail(Localization2.UiStrings.Kgd(),
                new[] { Localization2.UiStrings.KgE(), Localization2.UiStrings.Kge(), Localization2.UiStrings.KgF() },
                new[] { Localization2.UiStrings.aGv(), Localization2.UiStrings.cYA(), Localization2.UiStrings.iBv(), Localization2.UiStrings.EcO(), Localization2.UiStrings.Kgf(), Localization2.UiStrings.jNn() }),

            [Localization2.UiStrings.aGQ()] = CreateDetail(Localization2.UiStrings.KgG(),
                new[] { Localization2.UiStrings.Kgg(), Localization2.UiStrings.KgH(), Localization2.UiStrings.Kgh() },
                new[] { Localization2.UiStrings.Lr(), Localization2.UiStrings.KgI(), Localization2.UiStrings.Kgi(), Localization2.UiStrings.KgJ() }),

            [Localization2.UiStrings.age()] = CreateDetail(Localization2.UiStrings.Kgj(),
                new[] { Localization2.UiStrings.KgK(), Localization2.UiStrings.Kgk(), Localization2.UiStrings.KgL(), Localization2.UiStrings.Kgl() },
                new[] { Localization2.UiStrings.fh(), Localization2.UiStrings.NG(), Localization2.UiStrings.MP(), Localization2.UiStrings.KgM(), Localization2.UiStrings.ahj(), Localization2.UiStrings.Kgm() }),

            [Localization2.UiStrings.aDr()] = CreateDetail(Localization2.UiStrings.KgN(),
                new[] { Localization2.UiStrings.Kgn(), Localization2.UiStrings.KgO(), Localization2.UiStrings.Kgo(), Localization2.UiStrings.KgP(), Localization2.UiStrings.Kgp() },
                new[] { Localization2.UiStrings.agF(), Localization2.UiStrings.SimplifiedInvoiceTitle(), Localization2.UiStrings.TaxInvoiceTitle(), Localization2.UiStrings.dYF(), Localization2.UiStrings.KgQ() }),

            [Localization2.UiStrings.agf()] = CreateDetail(Localization2.UiStrings.Kgq(),
                new[] { Localization2.UiStrings.KgR(), Localization2.UiStrings.Kgr(), Localization2.UiStrings.KgS(), Localization2.UiStrings.Kgs() },
                new[] { Localization2.UiStrings.jmn(), Localization2.UiStrings.jmO(), Localization2.UiStrings.KgT(), Localization2.UiStrings.Kgt(), Localization2.UiStrings.KgU(), Localization2.UiStrings.jmN(), Localization2.UiStrings.jmr(), Localization2.UiStrings.jmS(), Localization2.UiStrings.jms() }),

            [Localization2.UiStrings.lY()] = CreateDetail(Localization2.UiStrings.Kgu(),
                new[] { Localization2.UiStrings.KgV(), Localization2.UiStrings.Kgv(), Localization2.UiStrings.KgW(), Localization2.UiStrings.Kgw(), Localization2.UiStrings.KgX(), Localization2.UiStrings.Kgx() },
                new[] { Localization2.UiStrings.aQo(), Localization2.UiStrings.dYS(), Localization2.UiStrings.KgY(), Localization2.UiStrings.Kgy(), Localization2.UiStrings.Lr(), Localization2.UiStrings.KgZ(), Localization2.UiStrings.Kgz(), Localization2.UiStrings.jMf(), Localization2.UiStrings.KHA() }),

            [Localization2.UiStrings.agu()] = CreateDetail(Localization2.UiStrings.KHa(),
                new[] { Localization2.UiStrings.KHB(), Localization2.UiStrings.KHb(), Localization2.UiStrings.KHC(), Localization2.UiStrings.KHc() },
                new[] { Localization2.UiStrings.jMX(), Localization2.UiStrings.jMy(), Localization2.UiStrings.jMY(), Localization2.UiStrings.jMZ(), Localization2.UiStrings.jMz(), Localization2.UiStrings.jMx(), Localization2.UiStrings.KHD(), Localization2.UiStrings.KHd() }),

            [Localization2.UiStrings.agW()] = CreateDetail(Localization2.UiStrings.KHE(),
                new[] { Localization2.UiStrings.KHe(), Localization2.UiStrings.KHF(), Localization2.UiStrings.KHf() },
                new[] { Localization2.UiStrings.KHG(), Localization2.UiStrings.KHg(), Localization2.UiStrings.KHH(), Localization2.UiStrings.KHh(), Localization2.UiStrings.KHI(), Localization2.UiStrings.agV() }),

            [Localization2.UiStrings.agX()] = CreateDetail(Localization2.UiStrings.KHi(),
                new[] { Localization2.UiStrings.KHJ(), Localization2.UiStrings.KHj(), Localization2.UiStrings.KHK(), Localization2.UiStrings.KHk() },
                new[] { Localization2.UiStrings.KHL(), Localization2.UiStrings.KHl(), Localization2.UiStrings.KHM(), Localization2.UiStrings.jmA(), Localization2.UiStrings.KHm() }),

            [Localization2.UiStrings.agh()] = CreateDetail(Localization2.UiStrings.KHN(),
                new[] { Localization2.UiStrings.KHn(), Localization2.UiStrings.KHO(), Localization2.UiStrings.KHo(), Localization2.UiStrings.KHP() },
                new[] { Localization2.UiStrings.ajf(), Localization2.UiStrings.HgQ(), Localization2.UiStrings.KHp(), Localization2.UiStrings.cpw(), Localization2.UiStrings.FXH(), Localization2.UiStrings.FXh() }),

            [Localization2.UiStrings.aIF()] = CreateDetail(Localization2.UiStrings.KHQ(),
                new[] { Localization2.UiStrings.KHq(), Localization2.UiStrings.KHR(), Localization2.UiStrings.KHr(), Localization2.UiStrings.KHS() },
                new[] { Localization2.UiStrings.OU(), Localization2.UiStrings.KHs(), Localization2.UiStrings.DAA(), Localization2.UiStrings.KHT() }),

            [Localization2.UiStrings.agZ()] = CreateDetail(Localization2.UiStrings.KHt(),
                new[] { Localization2.UiStrings.KHU(), Localization2.UiStrings.KHu(), Localization2.UiStrings.KHV(), Localization2.UiStrings.KHv() },
                new[] { Localization2.UiStrings.fI(), Localization2.UiStrings.avI(), Localization2.UiStrings.EX(), Localization2.UiStrings.Ew(), Localization2.UiStrings.KHW() }),

            [Localization2.UiStrings.agz()] = CreateDetail(Localization2.UiStrings.KHw(),
                new[] { Localization2.UiStrings.KHX(), Localization2.UiStrings.KHx(), Localization2.UiStrings.KHY(), Localization2.UiStrings.KHy() },
                new[] { Localization2.UiStrings.KHZ(), Localization2.UiStrings.KHz(), Localization2.UiStrings.bUl(), Localization2.UiStrings.aVn(), Localization2.UiStrings.KhA() }),

            [Localization2.UiStrings.aHa()] = CreateDetail(Localization2.UiStrings.Kha(),
                new[] { Localization2.UiStrings.KhB(), Localization2.UiStrings.Khb(), Localization2.UiStrings.KhC(), Localization2.UiStrings.Khc() },
                new[] { Localization2.UiStrings.aHB(), Localization2.UiStrings.KhD(), Localization2.UiStrings.Jot() }),

            [Localization2.UiStrings.aHc()] = CreateDetail(Localization2.UiStrings.Khd(),
                new[] { Localization2.UiStrings.KhE(), Localization2.UiStrings.Khe(), Localization2.UiStrings.KhF(), Localization2.UiStrings.Khf(), Localization2.UiStrings.KhG() },
                new[] { Localization2.UiStrings.aHD(), Localization2.UiStrings.Cuq(), Localization2.UiStrings.FW(), Localization2.UiStrings.Khg(), Localization2.UiStrings.cqo(), Localization2.UiStrings.jNE(), Localization2.UiStrings.Jot(), Localization2.UiStrings.KBg(), Localization2.UiStrings.JfJ(), Localization2.UiStrings.ajR() }),

            [Localization2.UiStrings.aHd()] = CreateDetail(Localization2.UiStrings.KhH(),
                new[] { Localization2.UiStrings.Khh(), Localization2.UiStrings.KhI(), Localization2.UiStrings.Khi(), Localization2.UiStrings.KhJ(), Localization2.UiStrings.Khj() },
                new[] { Localization2.UiStrings.jmz(), Localization2.UiStrings.Cup(), Localization2.UiStrings.jNd(), Localization2.UiStrings.jNa(), Localization2.UiStrings.cyl(), Localization2.UiStrings.KhK(), Localization2.UiStrings.Khk(), Localization2.UiStrings.cmB(), Localization2.UiStrings.KhL() }),

            [Localization2.UiStrings.aHe()] = CreateDetail(Localization2.UiStrings.Khl(),
                new[] { Localization2.UiStrings.KhM(), Localization2.UiStrings.Khm(), Localization2.UiStrings.KhN(), Localization2.UiStrings.Khn() },
                new[] { Localization2.UiStrings.fi(), Localization2.UiStrings.aVi(), Localization2.UiStrings.aHl(), Localization2.UiStrings.INQ(), Localization2.UiStrings.EW(), Localization2.UiStrings.imm(), Localization2.UiStrings.Dmv() }),

            [Localization2.UiStrings.Rh()] = CreateDetail(Localization2.UiStrings.KhO(),
                new[] { Localization2.UiStrings.Kho(), Localization2.UiStrings.KhP(), Localization2.UiStrings.Khp(), Localization2.UiStrings.KhQ(), Localization2.UiStrings.Khq(), Localization2.UiStrings.KhR() },
                new[] { Localization2.UiStrings.Khr(), Localization2.UiStrings.fr(), Localization2.UiStrings.avi(), Localization2.UiStrings.BGm(), Localization2.UiStrings.jsE(), Localization2.UiStrings.KhS(), Localization2.UiStrings.Khs(), Localization2.UiStrings.KhT() }),

            [Localization2.UiStrings.RI()] = CreateDetail(Localization2.UiStrings.Kht(),
                new[] { Localization2.UiStrings.KhU(), Localization2.UiStrings.Khu(), Localization2.UiStrings.KhV(), Localization2.UiStrings.Khv(), Localization2.UiStrings.KhW(), Localization2.UiStrings.Khw() },
                new[] { Localization2.UiStrings.aHG(), Localization2.UiStrings.jlk(), Localization2.UiStrings.KhX(), Localization2.UiStrings.Of(), Localization2.UiStrings.Khx(), Localization2.UiStrings.KhY(), Localization2.UiStrings.Khy(), Localization2.UiStrings.jzo(), Localization2.UiStrings.KhZ() }),

            [Localization2.UiStrings.aeu()] = CreateDetail(Localization2.UiStrings.Khz(),
                new[] { Localization2.UiStrings.KIA(), Localization2.UiStrings.KIa(), Localization2.UiStrings.KIB(), Localization2.UiStrings.KIb(), Localization2.UiStrings.KIC(), Localization2.UiStrings.KIc() },
                new[] { Localization2.UiStrings.aeV(), Localization2.UiStrings.KID(), Localization2.UiStrings.jlW(), Localization2.UiStrings.jlw(), Localization2.UiStrings.jlX(), Localization2.UiStrings.KId(), Localization2.UiStrings.KIE(), Localization2.UiStrings.jly(), Localization2.UiStrings.KIe() }),

            [Localization2.UiStrings.aev()] = CreateDetail(Localization2.UiStrings.KIF(),
                new[] { Localization2.UiStrings.KIf(), Localization2.UiStrings.KIG(), Localization2.UiStrings.KIg(), Localization2.UiStrings.KIH(), Localization2.UiStrings.KIh() },
                new[] { Localization2.UiStrings.aeW(), Localization2.UiStrings.KII(), Localization2.UiStrings.iok(), Localization2.UiStrings.KIi(), Localization2.UiStrings.KIJ(), Localization2.UiStrings.FvR(), Localization2.UiStrings.KIj(), Localization2.UiStrings.KIK() }),

            [Localization2.UiStrings.aHg()] = CreateDetail(Localization2.UiStrings.KIk(),
                new[] { Localization2.UiStrings.KIL(), Localization2.UiStrings.KIl(), Localization2.UiStrings.KIM(), Localization2.UiStrings.KIm() },
                new[] { Localization2.UiStrings.aHH(), Localization2.UiStrings.KIN(), Localization2.UiStrings.KIn(), Localization2.UiStrings.imm(), Localization2.UiStrings.jrm(), Localization2.UiStrings.jrM() }),

            [Localization2.UiStrings.aHh()] = CreateDetail(Localization2.UiStrings.KIO(),
                new[] { Localization2.UiStrings.KIo(), Localization2.UiStrings.KIP(), Localization2.UiStrings.KIp() },
                new[] { Localization2.UiStrings.aHi(), Localization2.UiStrings.KIQ(), Localization2.UiStrings.Gfq(), Localization2.UiStrings.KIq() }),

            [Localization2.UiStrings.aIK()] = CreateDetail(Localization2.UiStrings.KIR(),
                new[] { Localization2.UiStrings.KIr(), Localization2.UiStrings.KIS(), Localization2.UiStrings.KIs(), Localization2.UiStrings.KIT() },
                new[] { Localization2.UiStrings.aIk(), Localization2.UiStrings.FXL(), Localization2.UiStrings.KIt(), Localization2.UiStrings.KIU(), Localization2.UiStrings.KIu() }),

            [Localization2.UiStrings.ahf()] = CreateDetail(Localization2.UiStrings.KIV(),
                new[] { Localization2.UiStrings.KIv(), Localization2.UiStrings.KIW(), Localization2.UiStrings.KIw(), Localization2.UiStrings.KIX() },
                new[] { Localization2.UiStrings.arY(), Localization2.UiStrings.jQH(), Localization2.UiStrings.KIx(), Localization2.UiStrings.KIY(), Localization2.UiStrings.EvG() }),

            [Localization2.UiStrings.ahd()] = CreateDetail(Localization2.UiStrings.KIy(),
                new[] { Localization2.UiStrings.KIZ(), Localization2.UiStrings.KIz(), Localization2.UiStrings.KiA(), Localization2.UiStrings.Kia(), Localization2.UiStrings.KiB(), Localization2.UiStrings.Kib() },
                new[] { Localization2.UiStrings.ed(), Localization2.UiStrings.KiC(), Localization2.UiStrings.jQP(), Localization2.UiStrings.KbV(), Localization2.UiStrings.Kbv(), Localization2.UiStrings.ehd() }),

            [Localization2.UiStrings.ahe()] = CreateDetail(Localization2.UiStrings.Kic(),
                new[] { Localization2.UiStrings.KiD(), Localization2.UiStrings.Kid(), Localization2.UiStrings.KiE(), Localization2.UiStrings.Kie() },
                new[] { Localization2.UiStrings.aru(), Localization2.UiStrings.KiF(), Localization2.UiStrings.Kif() }),

            [Localization2.UiStrings.aIo()] = CreateDetail(Localization2.UiStrings.KiG(),
                new[] { Localization2.UiStrings.Kig(), Localization2.UiStrings.KiH(), Localization2.UiStrings.Kih(), Localization2.UiStrings.KiI() },
                new[] { Localization2.UiStrings.aIP(), Localization2.UiStrings.aVR(), Localization2.UiStrings.Kii(), Localization2.UiStrings.TW(), Localization2.UiStrings.KiJ() }),

            [Localization2.UiStrings.aIL()] = CreateDetail(Localization2.UiStrings.Kij(),
                new[] { Localization2.UiStrings.KiK(), Localization2.UiStrings.Kik(), Localization2.UiStrings.KiL() },
                new[] { Localization2.UiStrings.Kil(), Localization2.UiStrings.cHs(), Localization2.UiStrings.KiM(), Localization2.UiStrings.aMd(), Localization2.UiStrings.aMz() }),

            [Localization2.UiStrings.aIm()] = CreateDetail(Localization2.UiStrings.Kim(),
                new[] { Localization2.UiStrings.KiN(), Localization2.UiStrings.Kin(), Localization2.UiStrings.KiO(), Localization2.UiStrings.Kio(), Localization2.UiStrings.KiP() },
                new[] { Localization2.UiStrings.jgh(), Localization2.UiStrings.aVq(), Localization2.UiStrings.cTu(), Localization2.UiStrings.FZj(), Localization2.UiStrings.Kip(), Localization2.UiStrings.KiQ(), Localization2.UiStrings.Kiq(), Localization2.UiStrings.KiR(), Localization2.UiStrings.Kir() }),

            [Localization2.UiStrings.aIn()] = CreateDetail(Localization2.UiStrings.KiS(),
                new[] { Localization2.UiStrings.KiN(), Localization2.UiStrings.Kis(), Localization2.UiStrings.KiT(), Localization2.UiStrings.Kit() },
                new[] { Localization2.UiStrings.jnS(), Localization2.UiStrings.jLB(), Localization2.UiStrings.KiU() }),

            [Localization2.UiStrings.aIp()] = CreateDetail(Localization2.UiStrings.Kiu(),
                new[] { Localization2.UiStrings.KiV(), Localization2.UiStrings.Kiv(), Localization2.UiStrings.KiW() },
                new[] { Localization2.UiStrings.aIQ(), Localization2.UiStrings.Kiw() }),

            [Localization2.UiStrings.aIq()] = CreateDetail(Localization2.UiStrings.KiX(),
                new[] { Localization2.UiStrings.Kix(), Localization2.UiStrings.KiY(), Localization2.UiStrings.Kiy(), Localization2.UiStrings.KiZ() },
                new[] { Localization2.UiStrings.aIr(), Localization2.UiStrings.Kiz(), Localization2.UiStrings.KJA(), Localization2.UiStrings.GgD() }),

            [Localization2.UiStrings.aid()] = CreateDetail(Localization2.UiStrings.KJa(),
                new[] { Localization2.UiStrings.KJB(), Localization2.UiStrings.KJb(), Localization2.UiStrings.KJC(), Localization2.UiStrings.KJc() },
                new[] { Localization2.UiStrings.chD(), Localization2.UiStrings.aTH(), Localization2.UiStrings.cHQ(), Localization2.UiStrings.jqh(), Localization2.UiStrings.hql() }),

            [Localization2.UiStrings.aiq()] = CreateDetail(Localization2.UiStrings.KJD(),
                new[] { Localization2.UiStrings.KJd(), Localization2.UiStrings.KJE(), Localization2.UiStrings.KJe(), Localization2.UiStrings.KJF() },
                new[] { Localization2.UiStrings.aTM(), Localization2.UiStrings.KJf(), Localization2.UiStrings.KJG(), Localization2.UiStrings.KJg() }),

            [Localization2.UiStrings.Uw()] = CreateDetail(Localization2.UiStrings.KJH(),
                new[] { Localization2.UiStrings.KJh(), Localization2.UiStrings.KJI(), Localization2.UiStrings.KJi(), Localization2.UiStrings.KJJ(), Localization2.UiStrings.KJj() },
                new[] { Localization2.UiStrings.KJK(), Localization2.UiStrings.KAY(), Localization2.UiStrings.eGu(), Localization2.UiStrings.jRq() }),

            [Localization2.UiStrings.aIz()] = CreateDetail(Localization2.UiStrings.KJk(),
                new[] { Localization2.UiStrings.KJL(), Localization2.UiStrings.KJl(), Localization2.UiStrings.KJM(), Localization2.UiStrings.KJm(), Localization2.UiStrings.KJN(), Localization2.UiStrings.KJn(), Localization2.UiStrings.KJO() },
                new[] { Localization2.UiStrings.jvr(), Localization2.UiStrings.jVZ(), Localization2.UiStrings.jvS(), Localization2.UiStrings.eGq(), Localization2.UiStrings.KJo(), Localization2.UiStrings.KJP(), Localization2.UiStrings.jvR(), Localization2.UiStrings.Jng(), Localization2.UiStrings.KJp(), Localization2.UiStrings.egI(), Localization2.UiStrings.jvq() }),

            [Localization2.UiStrings.aip()] = CreateDetail(Localization2.UiStrings.KJQ(),
                new[] { Localization2.UiStrings.KJq(), Localization2.UiStrings.KJR(), Localization2.UiStrings.KJr(), Localization2.UiStrings.KJS(), Localization2.UiStrings.KJs(), Localization2.UiStrings.KJT(), Localization2.UiStrings.KJt() },
                new[] { Localization2.UiStrings.FXd(), Localization2.UiStrings.aDV(), Localization2.UiStrings.KJU(), Localization2.UiStrings.KJu(), Localization2.UiStrings.KJV(), Localization2.UiStrings.KJv(), Localization2.UiStrings.KJW(), Localization2.UiStrings.cjp(), Localization2.UiStrings.IbZ(), Localization2.UiStrings.cjQ(), Localization2.UiStrings.XI() }),

            [Localization2.UiStrings.aio()] = CreateDetail(Localization2.UiStrings.KJw(),
                new[] { Localization2.UiStrings.KJX(), Localization2.UiStrings.KJx(), Localization2.UiStrings.KJY(), Localization2.UiStrings.KJy() },
                new[] { Localization2.UiStrings.KJZ(), Localization2.UiStrings.KJz(), Localization2.UiStrings.KjA(), Localization2.UiStrings.hCN(), Localization2.UiStrings.eMj(), Localization2.UiStrings.ajb() }),

            [Localization2.UiStrings.ais()] = CreateDetail(Localization2.UiStrings.Kja(),
                new[] { Localization2.UiStrings.KjB(), Localization2.UiStrings.Kjb(), Localization2.UiStrings.KjC() },
                new[] { Localization2.UiStrings.aiT(), Localization2.UiStrings.atF(), Localization2.UiStrings.Fwy(), Localization2.UiStrings.FXA() }),

            [Localization2.UiStrings.aiu()] = CreateDetail(Localization2.UiStrings.Kjc(),
                new[] { Localization2.UiStrings.KjD(), Localization2.UiStrings.Kjd(), Localization2.UiStrings.KjE() },
                new[] { Localization2.UiStrings.aiV(), Localization2.UiStrings.FwW(), Localization2.UiStrings.Kje() }),

            [Localization2.UiStrings.aiv()] = CreateDetail(Localization2.UiStrings.KjF(),
                new[] { Localization2.UiStrings.Kjf(), Localization2.UiStrings.KjG(), Localization2.UiStrings.Kjg() },
                new[] { Localization2.UiStrings.FwN(), Localization2.UiStrings.aiW(), Localization2.UiStrings.KjH(), Localization2.UiStrings.Kjh(), Localization2.UiStrings.KjI() }),

            [Localization2.UiStrings.aHY()] = CreateDetail(Localization2.UiStrings.Kji(),
                new[] { Localization2.UiStrings.KjJ(), Localization2.UiStrings.Kjj(), Localization2.UiStrings.KjK(), Localization2.UiStrings.Kjk() },
                new[] { Localization2.UiStrings.arI(), Localization2.UiStrings.kT(), Localization2.UiStrings.KjL(), Localization2.UiStrings.Kjl() }),

            [Localization2.UiStrings.aHz()] = CreateDetail(Localization2.UiStrings.KjM(),
                new[] { Localization2.UiStrings.Kjm(), Localization2.UiStrings.KjN(), Localization2.UiStrings.Kjn(), Localization2.UiStrings.KjO() },
                new[] { Localization2.UiStrings.arK(), Localization2.UiStrings.Kjo(), Localization2.UiStrings.KjP(), Localization2.UiStrings.Kjp() }),

            [Localization2.UiStrings.aha()] = CreateDetail(Localization2.UiStrings.KjQ(),
                new[] { Localization2.UiStrings.Kjq(), Localization2.UiStrings.KjR(), Localization2.UiStrings.Kjr(), Localization2.UiStrings.KjS() },
                new[] { Localization2.UiStrings.bQi(), Localization2.UiStrings.Kjs(), Localization2.UiStrings.FYk(), Localization2.UiStrings.cXi(), Localization2.UiStrings.KjT() }),

            [Localization2.UiStrings.ahc()] = CreateDetail(Localization2.UiStrings.Kjt(),
                new[] { Localization2.UiStrings.KjU(), Localization2.UiStrings.Kjq(), Localization2.UiStrings.Kju(), Localization2.UiStrings.KjV() },
                new[] { Localization2.UiStrings.ars(), Localization2.UiStrings.bUe(), Localization2.UiStrings.Kjv(), Localization2.UiStrings.CSN(), Localization2.UiStrings.KjW() }),

            [Localization2.UiStrings.ahb()] = CreateDetail(Localization2.UiStrings.Kjw(),
                new[] { Localization2.UiStrings.Kjm(), Localization2.UiStrings.KjX(), Localization2.UiStrings.Kjx() },
                new[] { Localization2.UiStrings.dg(), Localization2.UiStrings.Dzp(), Localization2.UiStrings.dBI(), Localization2.UiStrings.KjY() }),

            [Localization2.UiStrings.aHK()] = CreateDetail(Localization2.UiStrings.Kjy(),
                new[] { Localization2.UiStrings.KjZ(), Localization2.UiStrings.Kjz(), Localization2.UiStrings.KKA() },
                new[] { Localization2.UiStrings.KKa(), Localization2.UiStrings.FSL(), Localization2.UiStrings.KKB() }),

            [Localization2.UiStrings.aHL()] = CreateDetail(Localization2.UiStrings.KKb(),
                new[] { Localization2.UiStrings.KKC(), Localization2.UiStrings.KKc(), Localization2.UiStrings.KKD() },
                new[] { Localization2.UiStrings.aHl(), Localization2.UiStrings.fXR(), Localization2.UiStrings.KKd() }),

            [Localization2.UiStrings.aHS()] = CreateDetail(Localization2.UiStrings.KKE(),
                new[] { Localization2.UiStrings.KKe(), Localization2.UiStrings.KKF(), Localization2.UiStrings.KKf() },
                new[] { Localization2.UiStrings.aHs(), Localization2.UiStrings.FZd(), Localization2.UiStrings.KKG(), Localization2.UiStrings.FRy() }),

            [Localization2.UiStrings.aHV()] = CreateDetail(Localization2.UiStrings.KKg(),
                new[] { Localization2.UiStrings.KKH(), Localization2.UiStrings.KKh(), Localization2.UiStrings.KKI(), Localization2.UiStrings.KKi() },
                new[] { Localization2.UiStrings.jph(), Localization2.UiStrings.KKJ(), Localization2.UiStrings.KKj(), Localization2.UiStrings.KKK() }),

            [Localization2.UiStrings.aIA()] = CreateDetail(Localization2.UiStrings.KKk(),
                new[] { Localization2.UiStrings.KKL(), Localization2.UiStrings.KKl(), Localization2.UiStrings.KKM(), Localization2.UiStrings.KKm() },
                new[] { Localization2.UiStrings.aIa(), Localization2.UiStrings.Dm(), Localization2.UiStrings.KKN(), Localization2.UiStrings.KKn(), Localization2.UiStrings.KKO(), Localization2.UiStrings.KKo(), Localization2.UiStrings.KKP() }),

            [Localization2.UiStrings.aIB()] = CreateDetail(Localization2.UiStrings.KKp(),
                new[] { Localization2.UiStrings.KKQ(), Localization2.UiStrings.KKq(), Localization2.UiStrings.KKR(), Localization2.UiStrings.KKr() },
                new[] { Localization2.UiStrings.aIb(), Localization2.UiStrings.KKS(), Localization2.UiStrings.KKs(), Localization2.UiStrings.KKT(), Localization2.UiStrings.KKt(), Localization2.UiStrings.KKU() }),

            [Localization2.UiStrings.ahS()] = CreateDetail(Localization2.UiStrings.KKu(),
                new[] { Localization2.UiStrings.KKV(), Localization2.UiStrings.KKv(), Localization2.UiStrings.KKW(), Localization2.UiStrings.KKw() },
                new[] { Localization2.UiStrings.ahs(), Localization2.UiStrings.Fxw(), Localization2.UiStrings.KKX() }),

            [Localization2.UiStrings.aHJ()] = CreateDetail(Localization2.UiStrings.KKx(),
                new[] { Localization2.UiStrings.KKY(), Localization2.UiStrings.KKy(), Localization2.UiStrings.KKZ() },
                new[] { Localization2.UiStrings.KKz(), Localization2.UiStrings.Gfq(), Localization2.UiStrings.KkA() }),

            [Localization2.UiStrings.aHO()] = CreateDetail(Localization2.UiStrings.Kka(),
                new[] { Localization2.UiStrings.KkB(), Localization2.UiStrings.Kkb(), Localization2.UiStrings.KkC() },
                new[] { Localization2.UiStrings.BtC(), Localization2.UiStrings.EdY(), Localization2.UiStrings.KaZ() }),

            [Localization2.UiStrings.aHP()] = CreateDetail(Localization2.UiStrings.Kkc(),
                new[] { Localization2.UiStrings.etX(), Localization2.UiStrings.KkD(), Localization2.UiStrings.Kkd() },
                new[] { Localization2.UiStrings.Btf(), Localization2.UiStrings.KDe(), Localization2.UiStrings.bUb() }),

            [Localization2.UiStrings.aHQ()] = CreateDetail(Localization2.UiStrings.KkE(),
                new[] { Localization2.UiStrings.Kke(), Localization2.UiStrings.KkF(), Localization2.UiStrings.Kkf() },
                new[] { Localization2.UiStrings.Fva(), Localization2.UiStrings.aol(), Localization2.UiStrings.KkG() }),

            [Localization2.UiStrings.afJ()] = CreateDetail(Localization2.UiStrings.Kkg(),
                new[] { Localization2.UiStrings.KkH(), Localization2.UiStrings.Kkh(), Localization2.UiStrings.KkI(), Localization2.UiStrings.Kki() },
                new[] { Localization2.UiStrings.afj(), Localization2.UiStrings.KkJ(), Localization2.UiStrings.Kkj(), Localization2.UiStrings.KkK(), Localization2.UiStrings.Kkk(), Localization2.UiStrings.KkL(), Localization2.UiStrings.evX(), Localization2.UiStrings.aOc(), Localization2.UiStrings.Kkl() }),

            [Localization2.UiStrings.afK()] = CreateDetail(Localization2.UiStrings.KkM(),
                new[] { Localization2.UiStrings.Kkm(), Localization2.UiStrings.KkN(), Localization2.UiStrings.Kkn(), Localization2.UiStrings.KkO() },
                new[] { Localization2.UiStrings.afk(), Localization2.UiStrings.FaT(), Localization2.UiStrings.Kko(), Localization2.UiStrings.aoh(), Localization2.UiStrings.KkP(), Localization2.UiStrings.Kkp(), Localization2.UiStrings.aop() }),

            [Localization2.UiStrings.afL()] = CreateDetail(Localization2.UiStrings.KkQ(),
                new[] { Localization2.UiStrings.Kkq(), Localization2.UiStrings.KkR(), Localization2.UiStrings.Kkr() },
                new[] { Localization2.UiStrings.aoh(), Localization2.UiStrings.KkS(), Localization2.UiStrings.Kks(), Localization2.UiStrings.cxv(), Localization2.UiStrings.KBL() }),

            [Localization2.UiStrings.afM()] = CreateDetail(Localization2.UiStrings.KkT(),
                new[] { Localization2.UiStrings.Kkq(), Localization2.UiStrings.Kkt(), Localization2.UiStrings.KkU() },
                new[] { Localization2.UiStrings.aoi(), Localization2.UiStrings.JcG(), Localization2.UiStrings.eve(), Localization2.UiStrings.Jck(), Localization2.UiStrings.JcK() }),

            [Localization2.UiStrings.afN()] = CreateDetail(Localization2.UiStrings.Kku(),
                new[] { Localization2.UiStrings.KkV(), Localization2.UiStrings.Kkv(), Localization2.UiStrings.KkW() },
                new[] { Localization2.UiStrings.Kkw(), Localization2.UiStrings.KkK(), Localization2.UiStrings.Kkk(), Localization2.UiStrings.KkL(), Localization2.UiStrings.eWF() }),

            [Localization2.UiStrings.afI()] = CreateDetail(Localization2.UiStrings.KkX(),
                new[] { Localization2.UiStrings.Kkx(), Localization2.UiStrings.KkY(), Localization2.UiStrings.Kky() },
                new[] { Localization2.UiStrings.aOM(), Localization2.UiStrings.KkZ(), Localization2.UiStrings.Kkz(), Localization2.UiStrings.KLA() }),

            [Localization2.UiStrings.afO()] = CreateDetail(Localization2.UiStrings.KLa(),
                new[] { Localization2.UiStrings.KLB(), Localization2.UiStrings.KLb(), Localization2.UiStrings.KLC(), Localization2.UiStrings.KLc() },
                new[] { Localization2.UiStrings.Kkp(), Localization2.UiStrings.KLD(), Localization2.UiStrings.Kks(), Localization2.UiStrings.KkS(), Localization2.UiStrings.KLd(), Localization2.UiStrings.KLE(), Localization2.UiStrings.KLe() }),

            [Localization2.UiStrings.afP()] = CreateDetail(Localization2.UiStrings.KLF(),
                new[] { Localization2.UiStrings.KLf(), Localization2.UiStrings.KLG(), Localization2.UiStrings.KLg(), Localization2.UiStrings.KLH() },
                new[] { Localization2.UiStrings.KLh(), Localization2.UiStrings.KLI(), Localization2.UiStrings.KLi(), Localization2.UiStrings.JdI(), Localization2.UiStrings.KLJ() }),

            [Localization2.UiStrings.afQ()] = CreateDetail(Localization2.UiStrings.KLj(),
                new[] { Localization2.UiStrings.KLK(), Localization2.UiStrings.KLk(), Localization2.UiStrings.KLL() },
                new[] { Localization2.UiStrings.aop(), Localization2.UiStrings.KLl(), Localization2.UiStrings.KLM(), Localization2.UiStrings.cxJ(), Localization2.UiStrings.KLm(), Localization2.UiStrings.aOY() }),

            [Localization2.UiStrings.aim()] = CreateDetail(Localization2.UiStrings.KLN(),
                new[] { Localization2.UiStrings.KLn(), Localization2.UiStrings.KLO(), Localization2.UiStrings.KLo(), Localization2.UiStrings.KLP(), Localization2.UiStrings.KLp() },
                new[] { Localization2.UiStrings.asW(), Localization2.UiStrings.cHS(), Localization2.UiStrings.jSg(), Localization2.UiStrings.KLQ(), Localization2.UiStrings.jSK() }),

            [Localization2.UiStrings.ain()] = CreateDetail(Localization2.UiStrings.KLq(),
                new[] { Localization2.UiStrings.KLR(), Localization2.UiStrings.KLr(), Localization2.UiStrings.KLS() },
                new[] { Localization2.UiStrings.jRw(), Localization2.UiStrings.KLs(), Localization2.UiStrings.jSh(), Localization2.UiStrings.jSI(), Localization2.UiStrings.KLT() }),

            [Localization2.UiStrings.ait()] = CreateDetail(Localization2.UiStrings.KLt(),
                new[] { Localization2.UiStrings.KLU(), Localization2.UiStrings.KLu(), Localization2.UiStrings.KLV(), Localization2.UiStrings.KLv() },
                new[] { Localization2.UiStrings.aiU(), Localization2.UiStrings.jSR(), Localization2.UiStrings.jML(), Localization2.UiStrings.KLW(), Localization2.UiStrings.jSt() }),

            [Localization2.UiStrings.afy()] = CreateDetail(Localization2.UiStrings.KLw(),
                new[] { Localization2.UiStrings.KLX(), Localization2.UiStrings.KLx(), Localization2.UiStrings.KLY(), Localization2.UiStrings.KLy(), Localization2.UiStrings.KLZ(), Localization2.UiStrings.KLz() },
                new[] { Localization2.UiStrings.FQr(), Localization2.UiStrings.jtg(), Localization2.UiStrings.KlA(), Localization2.UiStrings.fhH(), Localization2.UiStrings.cqN(), Localization2.UiStrings.Kla(), Localization2.UiStrings.KlB(), Localization2.UiStrings.FQp(), Localization2.UiStrings.Klb() }),

            [Localization2.UiStrings.aGb()] = CreateDetail(Localization2.UiStrings.KlC(),
                new[] { Localization2.UiStrings.Klc(), Localization2.UiStrings.KlD(), Localization2.UiStrings.Kld(), Localization2.UiStrings.KlE() },
                new[] { Localization2.UiStrings.FQq(), Localization2.UiStrings.Kle(), Localization2.UiStrings.fxC(), Localization2.UiStrings.KlF(), Localization2.UiStrings.FQw(), Localization2.UiStrings.Bwu() }),

            [Localization2.UiStrings.afz()] = CreateDetail(Localization2.UiStrings.Klf(),
                new[] { Localization2.UiStrings.KlG(), Localization2.UiStrings.Klg(), Localization2.UiStrings.KlH(), Localization2.UiStrings.Klh(), Localization2.UiStrings.KlI() },
                new[] { Localization2.UiStrings.FQS(), Localization2.UiStrings.Kli(), Localization2.UiStrings.FQt(), Localization2.UiStrings.FQu(), Localization2.UiStrings.KlJ(), Localization2.UiStrings.Klj() }),

            [Localization2.UiStrings.aGP()] = CreateDetail(Localization2.UiStrings.KlK(),
                new[] { Localization2.UiStrings.Klk(), Localization2.UiStrings.KlL(), Localization2.UiStrings.Kll() },
                new[] { Localization2.UiStrings.KlM(), Localization2.UiStrings.yW(), Localization2.UiStrings.Klm(), Localization2.UiStrings.KlN() }),

            [Localization2.UiStrings.aet()] = CreateDetail(Localization2.UiStrings.Kln(),
                new[] { Localization2.UiStrings.KlO(), Localization2.UiStrings.Klo(), Localization2.UiStrings.KlP(), Localization2.UiStrings.Klp(), Localization2.UiStrings.KlQ(), Localization2.UiStrings.Klq() },
                new[] { Localization2.UiStrings.anp(), Localization2.UiStrings.KlR(), Localization2.UiStrings.Klr(), Localization2.UiStrings.KlS(), Localization2.UiStrings.Kls(), Localization2.UiStrings.KlT(), Localization2.UiStrings.fPx(), Localization2.UiStrings.baI(), Localization2.UiStrings.Klt() }),

            [Localization2.UiStrings.agB()] = CreateDetail(Localization2.UiStrings.KlU(),
                new[] { Localization2.UiStrings.Klu(), Localization2.UiStrings.KlV(), Localization2.UiStrings.Klv(), Localization2.UiStrings.KlW(), Localization2.UiStrings.Klw(), Localization2.UiStrings.KlX() },
                new[] { Localization2.UiStrings.agC(), Localization2.UiStrings.edC(), Localization2.UiStrings.igW(), Localization2.UiStrings.Klx(), Localization2.UiStrings.KlY(), Localization2.UiStrings.iHE(), Localization2.UiStrings.jTf(), Localization2.UiStrings.iIk(), Localization2.UiStrings.Kly() }),

            [Localization2.UiStrings.agc()] = CreateDetail(Localization2.UiStrings.KlZ(),
                new[] { Localization2.UiStrings.Klz(), Localization2.UiStrings.KMA(), Localization2.UiStrings.KMa(), Localization2.UiStrings.KMB(), Localization2.UiStrings.KMb() },
                new[] { Localization2.UiStrings.aqC(), Localization2.UiStrings.jTh(), Localization2.UiStrings.KMC(), Localization2.UiStrings.ClK(), Localization2.UiStrings.KMc(), Localization2.UiStrings.BMB(), Localization2.UiStrings.KMD(), Localization2.UiStrings.KMd() }),

            [Localization2.UiStrings.Bwq()] = CreateDetail(Localization2.UiStrings.KME(),
                new[] { Localization2.UiStrings.KMe(), Localization2.UiStrings.KMF(), Localization2.UiStrings.KMf(), Localization2.UiStrings.KMG(), Localization2.UiStrings.KMg(), Localization2.UiStrings.KMH(), Localization2.UiStrings.KMh() },
                new[] { Localization2.UiStrings.BwR(), Localization2.UiStrings.KMI(), Localization2.UiStrings.iHe(), Localization2.UiStrings.KMi(), Localization2.UiStrings.ihn(), Localization2.UiStrings.iIs(), Localization2.UiStrings.KMJ(), Localization2.UiStrings.KMj() }),

            [Localization2.UiStrings.agd()] = CreateDetail(Localization2.UiStrings.KMK(),
                new[] { Localization2.UiStrings.KMk(), Localization2.UiStrings.KML(), Localization2.UiStrings.KMl(), Localization2.UiStrings.KMM(), Localization2.UiStrings.KMm() },
                new[] { Localization2.UiStrings.agE(), Localization2.UiStrings.KMN(), Localization2.UiStrings.KMn(), Localization2.UiStrings.KMO(), Localization2.UiStrings.KMo(), Localization2.UiStrings.KMP(), Localization2.UiStrings.KMp() }),

            [Localization2.UiStrings.aGa()] = CreateDetail(Localization2.UiStrings.KMQ(),
                new[] { Localization2.UiStrings.KMq(), Localization2.UiStrings.KMR(), Localization2.UiStrings.KMr(), Localization2.UiStrings.KMS() },
                new[] { Localization2.UiStrings.KMs(), Localization2.UiStrings.KMT(), Localization2.UiStrings.KMt(), Localization2.UiStrings.KMU(), Localization2.UiStrings.KMu(), Localization2.UiStrings.KMV(), Localization2.UiStrings.EFw(), Localization2.UiStrings.KMv() }),

            [Localization2.UiStrings.aGc()] = CreateDetail(Localization2.UiStrings.KMW(),
                new[] { Localization2.UiStrings.KMw(), Localization2.UiStrings.KMX(), Localization2.UiStrings.KMx(), Localization2.UiStrings.KMY(), Localization2.UiStrings.KMy() },
                new[] { Localization2.UiStrings.aPM(), Localization2.UiStrings.KMZ(), Localization2.UiStrings.KMz(), Localization2.UiStrings.KmA(), Localization2.UiStrings.Kma(), Localization2.UiStrings.KmB(), Localization2.UiStrings.fzA(), Localization2.UiStrings.Kmb() }),

            [Localization2.UiStrings.aGd()] = CreateDetail(Localization2.UiStrings.KmC(),
                new[] { Localization2.UiStrings.Kmc(), Localization2.UiStrings.KmD(), Localization2.UiStrings.Kmd(), Localization2.UiStrings.KmE(), Localization2.UiStrings.Kme() },
                new[] { Localization2.UiStrings.KmF(), Localization2.UiStrings.Kmf(), Localization2.UiStrings.GEx(), Localization2.UiStrings.KmG(), Localization2.UiStrings.Kmg(), Localization2.UiStrings.KmH() }),

            [Localization2.UiStrings.aGe()] = CreateDetail(Localization2.UiStrings.Kmh(),
                new[] { Localization2.UiStrings.KmI(), Localization2.UiStrings.Kmi(), Localization2.UiStrings.KmJ(), Localization2.UiStrings.Kmj(), Localization2.UiStrings.KmK(), Localization2.UiStrings.Kmk() },
                new[] { Localization2.UiStrings.KmL(), Localization2.UiStrings.Kml(), Localization2.UiStrings.KmM(), Localization2.UiStrings.Kmm(), Localization2.UiStrings.KmN(), Localization2.UiStrings.Kmn(), Localization2.UiStrings.KmO(), Localization2.UiStrings.GcA(), Localization2.UiStrings.GCw(), Localization2.UiStrings.Kmo(), Localization2.UiStrings.KmP(), Localization2.UiStrings.Kmp() }),

            [Localization2.UiStrings.aGf()] = CreateDetail(Localization2.UiStrings.KmQ(),
                new[] { Localization2.UiStrings.Kmq(), Localization2.UiStrings.KmR(), Localization2.UiStrings.Kmr(), Localization2.UiStrings.KmS() },
                new[] { Localization2.UiStrings.Kms(), Localization2.UiStrings.KmT(), Localization2.UiStrings.Kmt(), Localization2.UiStrings.KmU(), Localization2.UiStrings.Kmu(), Localization2.UiStrings.KmV(), Localization2.UiStrings.Kmv(), Localization2.UiStrings.KmW(), Localization2.UiStrings.Kmw() }),

            [Localization2.UiStrings.aGg()] = CreateDetail(Localization2.UiStrings.KmX(),
                new[] { Localization2.UiStrings.Kmx(), Localization2.UiStrings.KmY(), Localization2.UiStrings.Kmy(), Localization2.UiStrings.KmZ(), Localization2.UiStrings.Kmz() },
                new[] { Localization2.UiStrings.KNA(), Localization2.UiStrings.KNa(), Localization2.UiStrings.KNB(), Localization2.UiStrings.KNb(), Localization2.UiStrings.KNC(), Localization2.UiStrings.KNc() }),

            [Localization2.UiStrings.aGh()] = CreateDetail(Localization2.UiStrings.KND(),
                new[] { Localization2.UiStrings.KNd(), Localization2.UiStrings.KNE(), Localization2.UiStrings.KNe(), Localization2.UiStrings.KNF() },
                new[] { Localization2.UiStrings.KNf(), Localization2.UiStrings.KNG(), Localization2.UiStrings.KNg(), Localization2.UiStrings.KNH(), Localization2.UiStrings.KNh(), Localization2.UiStrings.KNI() }),
        };

        /// <summary>
        /// One benefit note per group key, twenty-four in all, compared by ordinal ignoring case.
        /// Group keys share strings with screen keywords. kA, fh and fI are each the first keyword
        /// of a Details entry (aft, age and agZ), so one string serves as both a group key here and
        /// a screen keyword there. A repeated key keeps only the last note, with no error.
        /// </summary>
        private static readonly Dictionary<string, string> GroupBenefit = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Localization2.UiStrings.aeb()] = Localization2.UiStrings.KNi(),
            [Localization2.UiStrings.aeC()] = Localization2.UiStrings.KNJ(),
            [Localization2.UiStrings.aek()] = Localization2.UiStrings.KNj(),
            [Localization2.UiStrings.afx()] = Localization2.UiStrings.KNK(),
            [Localization2.UiStrings.kA()] = Localization2.UiStrings.KNk(),
            [Localization2.UiStrings.Fqd()] = Localization2.UiStrings.KNL(),
            [Localization2.UiStrings.aGL()] = Localization2.UiStrings.KNl(),
            [Localization2.UiStrings.fh()] = Localization2.UiStrings.KNM(),
            [Localization2.UiStrings.agg()] = Localization2.UiStrings.KNm(),
            [Localization2.UiStrings.aJP()] = Localization2.UiStrings.KNN(),
            [Localization2.UiStrings.fI()] = Localization2.UiStrings.KNn(),
            [Localization2.UiStrings.aHF()] = Localization2.UiStrings.KNO(),
            [Localization2.UiStrings.aFa()] = Localization2.UiStrings.KNo(),
            [Localization2.UiStrings.aeZ()] = Localization2.UiStrings.KNP(),
            [Localization2.UiStrings.aHI()] = Localization2.UiStrings.KNp(),
            [Localization2.UiStrings.aHy()] = Localization2.UiStrings.KNQ(),
            [Localization2.UiStrings.aeI()] = Localization2.UiStrings.KNq(),
            [Localization2.UiStrings.ahJ()] = Localization2.UiStrings.KNR(),
            [Localization2.UiStrings.aIl()] = Localization2.UiStrings.KNr(),
            [Localization2.UiStrings.aiA()] = Localization2.UiStrings.KNS(),
            [Localization2.UiStrings.aii()] = Localization2.UiStrings.KNs(),
            [Localization2.UiStrings.aIR()] = Localization2.UiStrings.KNT(),
            [Localization2.UiStrings.aiH()] = Localization2.UiStrings.KNt(),
            [Localization2.UiStrings.aIs()] = Localization2.UiStrings.KNU(),
        };

        /// <summary>
        /// Six screen keys mapped to their menu titles. Each key is also a Details key, and none
        /// appears in ProjectsHubReports or ProjectsInnerScreens. Titles reuse strings from
        /// elsewhere: afJ maps to afj and afI maps to aOM, and each of those is also the first
        /// keyword of that screen's Details entry.
        /// </summary>
        private static readonly Dictionary<string, string> ProjectsMenuTitles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [Localization2.UiStrings.afJ()] = Localization2.UiStrings.afj(), [Localization2.UiStrings.aFV()] = Localization2.UiStrings.aFv(),
            [Localization2.UiStrings.aFZ()] = Localization2.UiStrings.aOa(), [Localization2.UiStrings.aFW()] = Localization2.UiStrings.aOe(),
            [Localization2.UiStrings.aFY()] = Localization2.UiStrings.aFy(), [Localization2.UiStrings.afI()] = Localization2.UiStrings.aOM()
        };

        /// <summary>
        /// Six report screens. Every member is also a key of Details, and none is in
        /// ProjectsInnerScreens or among the keys of ProjectsMenuTitles, so as written each project
        /// screen in these three collections belongs to exactly one of them. Case is ignored, so
        /// two strings that differ only in case count as one member.
        /// </summary>
        private static readonly HashSet<string> ProjectsHubReports = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization2.UiStrings.aHO(), Localization2.UiStrings.aHP(), Localization2.UiStrings.aHQ(), Localization2.UiStrings.afL(), Localization2.UiStrings.afM(), Localization2.UiStrings.afN(),
        };

        /// <summary>
        /// Twelve inner project screens, all keys of Details and disjoint from ProjectsHubReports
        /// and from the keys of ProjectsMenuTitles. The HashSet collection initializer calls Add,
        /// which returns false on a repeat instead of throwing, so a duplicate here would shrink
        /// the set without notice.
        /// </summary>
        private static readonly HashSet<string> ProjectsInnerScreens = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            Localization2.UiStrings.afK(), Localization2.UiStrings.afC(), Localization2.UiStrings.afD(), Localization2.UiStrings.afE(), Localization2.UiStrings.afF(), Localization2.UiStrings.afG(),
            Localization2.UiStrings.afH(), Localization2.UiStrings.afA(), Localization2.UiStrings.aFh(), Localization2.UiStrings.afO(), Localization2.UiStrings.afP(), Localization2.UiStrings.afQ()
        };

        /// <summary>
        /// Forty phrases kept as an array, which preserves this order and would keep duplicates,
        /// unlike the HashSets in this file. readonly fixes only the array reference: elements can
        /// still be overwritten at run time, and because the array is one shared instance, every
        /// reader sees such a write. KNX, KNx and FpO are also in SearchStopWords.
        /// </summary>
        private static readonly string[] LocatorPhrases = new string[]
        {
            Localization2.UiStrings.KNu(), Localization2.UiStrings.KNV(), Localization2.UiStrings.KNv(), Localization2.UiStrings.KNW(), Localization2.UiStrings.KNw(), Localization2.UiStrings.jEd(), Localization2.UiStrings.jEe(), Localization2.UiStrings.jEF(), Localization2.UiStrings.jEf(), Localization2.UiStrings.KNX(),
            Localization2.UiStrings.KNx(), Localization2.UiStrings.jEH(), Localization2.UiStrings.jEh(), Localization2.UiStrings.jEL(), Localization2.UiStrings.jEl(), Localization2.UiStrings.jEK(), Localization2.UiStrings.jEk(), Localization2.UiStrings.jEE(), Localization2.UiStrings.KNY(), Localization2.UiStrings.KNy(),
            Localization2.UiStrings.KNZ(), Localization2.UiStrings.KNz(), Localization2.UiStrings.KnA(), Localization2.UiStrings.FpO(), Localization2.UiStrings.Kna(), Localization2.UiStrings.KnB(), Localization2.UiStrings.Knb(), Localization2.UiStrings.KnC(), Localization2.UiStrings.Knc(), Localization2.UiStrings.KnD(),
            Localization2.UiStrings.jEO(), Localization2.UiStrings.jEo(), Localization2.UiStrings.jEP(), Localization2.UiStrings.jEp(), Localization2.UiStrings.Knd(), Localization2.UiStrings.KnE(), Localization2.UiStrings.Kne(), Localization2.UiStrings.KnF(), Localization2.UiStrings.jEi(), Localization2.UiStrings.jEj(),
        };
        /// <summary>
        /// Twenty-six phrases in a fixed order. The same rules as LocatorPhrases apply: readonly
        /// does not stop element writes, and the array is one shared instance.
        /// </summary>
        private static readonly string[] BenefitPhrases = new string[]
        {
            Localization2.UiStrings.jEz(), Localization2.UiStrings.jea(), Localization2.UiStrings.Knf(), Localization2.UiStrings.jeB(), Localization2.UiStrings.jeA(), Localization2.UiStrings.KnG(), Localization2.UiStrings.Kng(), Localization2.UiStrings.jeb(), Localization2.UiStrings.jeC(), Localization2.UiStrings.jec(),
            Localization2.UiStrings.jeD(), Localization2.UiStrings.jed(), Localization2.UiStrings.KnH(), Localization2.UiStrings.Knh(), Localization2.UiStrings.KnI(), Localization2.UiStrings.Kni(), Localization2.UiStrings.KnJ(), Localization2.UiStrings.Knj(), Localization2.UiStrings.KnK(), Localization2.UiStrings.Knk(),
            Localization2.UiStrings.KnL(), Localization2.UiStrings.Knl(), Localization2.UiStrings.KnM(), Localization2.UiStrings.Knm(), Localization2.UiStrings.KnN(), Localization2.UiStrings.Knn(),
        };
        /// <summary>
        /// Built with StringComparer.Ordinal, unlike the case-insensitive dictionaries and sets
        /// above, so a word matches only when its case is identical to the string returned here.
        /// Text checked against this set must be brought to the same case first, or mixed-case
        /// forms are not found. The constructor keeps one copy of each repeated string and raises
        /// no error. KNX, KNx and FpO also appear in LocatorPhrases, so those strings serve in both
        /// lists.
        /// </summary>
        private static readonly HashSet<string> SearchStopWords = new HashSet<string>(
            new[] {
                Localization2.UiStrings.KNX(), Localization2.UiStrings.KNx(), Localization2.UiStrings.FpO(), Localization2.UiStrings.KnO(), Localization2.UiStrings.Kno(), Localization2.UiStrings.KnP(), Localization2.UiStrings.Knp(), Localization2.UiStrings.KnQ(), Localization2.UiStrings.Knq(), Localization2.UiStrings.FpH(), Localization2.UiStrings.Fwj(),
                Localization2.UiStrings.KnR(), Localization2.UiStrings.FwI(), Localization2.UiStrings.Knr(), Localization2.UiStrings.FpP(), Localization2.UiStrings.KnS(), Localization2.UiStrings.Kns(), Localization2.UiStrings.KnT(), Localization2.UiStrings.FRo(), Localization2.UiStrings.FRP(), Localization2.UiStrings.FRp(),
                Localization2.UiStrings.gx(), Localization2.UiStrings.FyN(), Localization2.UiStrings.Fyn(), Localization2.UiStrings.Foz(), Localization2.UiStrings.Fnt(), Localization2.UiStrings.Knt(), Localization2.UiStrings.KnU(), Localization2.UiStrings.Knu(), Localization2.UiStrings.KnV(), Localization2.UiStrings.Knv(),
                Localization2.UiStrings.KnW(), Localization2.UiStrings.jFU(), Localization2.UiStrings.FpN(), Localization2.UiStrings.Knw(), Localization2.UiStrings.Fym(), Localization2.UiStrings.FyO(), Localization2.UiStrings.Fya(), Localization2.UiStrings.KnX(), Localization2.UiStrings.Knx(), Localization2.UiStrings.KnY(),
                Localization2.UiStrings.Kny(),
            },
            StringComparer.Ordinal);

        /// <summary>
        /// The pattern text comes from a localization call, so what it matches is decided there,
        /// not here. RegexOptions.Compiled moves the cost of building the matcher into type
        /// initialization in exchange for faster matches later. An invalid pattern throws while the
        /// static fields are initialized, which leaves the whole class unusable for the rest of the
        /// AppDomain. No RegexOptions.IgnoreCase is passed, so matching is case-sensitive unless
        /// the pattern turns it on inline. No match timeout is given, so the AppDomain default
        /// applies. A Regex instance is immutable, so this one static object can serve concurrent
        /// callers.
        /// </summary>
        private static readonly Regex RxFormOrReport = new Regex(Localization2.UiStrings.KnZ(), RegexOptions.Compiled);

        /// <summary>
        /// Built the same way as RxFormOrReport. The pattern comes from a localization call and is
        /// compiled during type initialization. Matching is case-sensitive unless set inline, and
        /// no explicit timeout is given.
        /// </summary>
        private static readonly Regex RxSnakeCase =
            new Regex(Localization2.UiStrings.Knz(), RegexOptions.Compiled);
        /// <summary>
        /// Same construction as RxSnakeCase. An invalid pattern text fails the type initializer for
        /// the whole class.
        /// </summary>
        private static readonly Regex RxDottedCamel =
            new Regex(Localization2.UiStrings.KOA(), RegexOptions.Compiled);

        /// <summary>
        /// Six fixed term replacements, matched with StringComparer.Ordinal, so a term whose case
        /// differs from the key has no entry. Indexer assignment means a repeated key would keep
        /// only the last value, with no error.
        /// </summary>
        private static readonly Dictionary<string, string> TechWordToArabic =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                [Localization2.UiStrings.KOa()] = Localization2.UiStrings.KOB(),
                [Localization2.UiStrings.KOb()] = Localization2.UiStrings.KOC(),
                [Localization2.UiStrings.KOc()] = Localization2.UiStrings.KOD(),
                [Localization2.UiStrings.aKC()] = Localization2.UiStrings.KOd(),
                [Localization2.UiStrings.cNQ()] = Localization2.UiStrings.KOE(),
                [Localization2.UiStrings.KOe()] = Localization2.UiStrings.KOF(),
            };
        /// <summary>
        /// Same construction as the regexes above. Its pattern comes from a localization call, so
        /// the characters it covers are set there.
        /// </summary>
        private static readonly Regex RxArabicDiacritics =
            new Regex(Localization2.UiStrings.KOf(), RegexOptions.Compiled);
        /// <summary>
        /// Same construction as the regexes above. The pattern call bOz is also used outside this
        /// block, so changing it affects other callers too.
        /// </summary>
        private static readonly Regex RxWhitespaceRun =
            new Regex(Localization2.UiStrings.bOz(), RegexOptions.Compiled);

        /// <summary>
        /// Keys are compared with StringComparer.Ordinal, so case must match exactly. Each key maps
        /// to one shared array of related terms. The map is neither symmetric nor closed. KOH is
        /// listed under cHt and has an entry of its own, yet that entry does not list cHt back. KOI
        /// appears only under KOH, so a single lookup of cHt does not yield KOI. Several values are
        /// also Details keywords: avI maps to KHW, and both avI and KHW are keywords of the agZ
        /// screen. Indexer assignment means a repeated key replaces the earlier array without
        /// error. The arrays are single shared instances, so a write to an element is seen by every
        /// later lookup.
        /// </summary>
        private static readonly Dictionary<string, string[]> Synonyms =
            new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            [Localization2.UiStrings.cHt()] = new[] { Localization2.UiStrings.FOF(), Localization2.UiStrings.KOG(), Localization2.UiStrings.KOg(), Localization2.UiStrings.cxs(), Localization2.UiStrings.KOH(), Localization2.UiStrings.KOh() },
            [Localization2.UiStrings.KOH()] = new[] { Localization2.UiStrings.cxs(), Localization2.UiStrings.KOG(), Localization2.UiStrings.KOI() },
            [Localization2.UiStrings.aVi()] = new[] { Localization2.UiStrings.EW(), Localization2.UiStrings.KOi(), Localization2.UiStrings.Fyv() },
            [Localization2.UiStrings.avI()] = new[] { Localization2.UiStrings.KHW(), Localization2.UiStrings.bUl(), Localization2.UiStrings.aVn() },
            [Localization2.UiStrings.Frs()] = new[] { Localization2.UiStrings.FrI(), Localization2.UiStrings.MN(), Localization2.UiStrings.TaxInvoiceKeyword(), Localization2.UiStrings.FrT() },
            [Localization2.UiStrings.aVk()] = new[] { Localization2.UiStrings.jfG(), Localization2.UiStrings.Fyz() },
            [Localization2.UiStrings.cHW()] = new[] { Localization2.UiStrings.FnT(), Localization2.UiStrings.ML(), Localization2.UiStrings.Ml(), Localization2.UiStrings.FnR() },
            [Localization2.UiStrings.chj()] = new[] { Localization2.UiStrings.Fpt(), Localization2.UiStrings.KOJ() },
            [Localization2.UiStrings.KOj()] = new[] { Localization2.UiStrings.KOK() },
            [Localization2.UiStrings.aji()] = new[] { Localization2.UiStrings.dey(), Localization2.UiStrings.ajj() },
            [Localization2.UiStrings.Fve()] = new[] { Localization2.UiStrings.KOk(), Localization2.UiStrings.Dka(), Localization2.UiStrings.Edm() },
            [Localization2.UiStrings.KOL()] = new[] { Localization2.UiStrings.aMd(), Localization2.UiStrings.KgY() },
            [Localization2.UiStrings.aVR()] = new[] { Localization2.UiStrings.gAd(), Localization2.UiStrings.KOl() },
            [Localization2.UiStrings.KOM()] = new[] { Localization2.UiStrings.jqh(), Localization2.UiStrings.FZk() },
        };
    }
}
