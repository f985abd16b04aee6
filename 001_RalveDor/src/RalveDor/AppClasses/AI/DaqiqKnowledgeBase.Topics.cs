/*
 * Supplies the fixed set of help topics that the search part of DaqiqKnowledgeBase scores against
 * user questions. Each topic is a DaqiqKnowledgeTopic whose Key, Title, Phrases, Keywords,
 * Suggestions and Body all come from UiStrings accessor calls. The wording therefore lives in the
 * string table, and this code only decides which accessor fills which slot and in what order.
 * Multi-line bodies are built with string.Join over Environment.NewLine, so each array entry
 * becomes one line of the body. Position in the list matters wherever topics are searched in this
 * order: ResolveTopic keeps the earlier topic when two scores tie, and GetTopic returns the first
 * key that matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.AppClasses.AI
{
    public static partial class DaqiqKnowledgeBase
    {
        /// <summary>
        /// Builds one batch of help topics and returns a new list on every call. Each topic, each
        /// Phrases, Keywords and Suggestions array, and each joined Body is a new object, so a
        /// caller that changes one of them does not affect later calls. Every text is read from
        /// UiStrings while this method runs, not kept in a field. A list the caller holds on to
        /// therefore keeps the text it had when it was built, and only a new call reads the string
        /// table again.
        /// </summary>
        private static List<DaqiqKnowledgeTopic> BuildAllTopics()
        {
            // The collection initializer adds the topics in the order they are written, and the
            // list keeps that order. Nothing here rejects a repeated Key, Title or phrase, and
            // nothing removes duplicates inside an array. For example, jmO appears in both Phrases
            // and Keywords of the same topic, and so does jNV. Many accessors are shared between
            // topics: a Suggestion often calls the same accessor as another topic's Title (jNO,
            // jOh, jOa, jOv, FyC, jRQ), and many Bodies reuse the same fixed entries (jPm, jOw,
            // jPd, jPh, jOn, jpy, jpz, jri). Changing the text behind one of these accessors
            // changes every topic that calls it, not just the one being edited. To remove a
            // suggestion from one topic, take its entry out of that topic's array rather than
            // changing the shared string.
            return new List<DaqiqKnowledgeTopic>
            {
                new DaqiqKnowledgeTopic
                {
                    // GetTopic compares Key while ignoring case, and ResolveTopic never scores it.
                    // Matching is driven by Title, Phrases and Keywords, and each of these is
                    // normalized before it is compared. A title found in the query adds 20. Here
                    // the first phrase repeats the title accessor, so a query equal to the title
                    // scores 20 + 18 = 38 before any keyword is counted. A keyword equal to the
                    // query adds 15, while a keyword of four or more characters that is only
                    // contained in the query adds 4. NearestKnownTitles lists this Title when the
                    // query contains a normalized keyword of three or more characters or a
                    // normalized phrase of four or more.
                    Key = UiStrings.jlH(),
                    Title = UiStrings.Fjs(),
                    Phrases = new[] { UiStrings.Fjs(), UiStrings.jlh(), UiStrings.jlI(), UiStrings.jli(), UiStrings.jlJ(), UiStrings.jlj(), UiStrings.jlK() },
                    Keywords = new[] { UiStrings.jlk(), UiStrings.jlL(), UiStrings.Of(), UiStrings.aHZ(), UiStrings.jll(), UiStrings.jlM(), UiStrings.jlm(), UiStrings.jlN() },
                    Suggestions = new[] { UiStrings.aHG(), UiStrings.BGq(), UiStrings.aeV(), UiStrings.aiU() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jln(), UiStrings.EmptyValueText(), UiStrings.jlO(), UiStrings.jlo(), UiStrings.EmptyValueText(), UiStrings.jlP(), UiStrings.jlp(), UiStrings.jlQ(), UiStrings.jlq(), UiStrings.jlR(), UiStrings.EmptyValueText(), UiStrings.jlr(), UiStrings.jlS(), UiStrings.jls(), UiStrings.jlT()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jlt(),
                    Title = UiStrings.FjT(),
                    Phrases = new[] { UiStrings.FjT(), UiStrings.aeV(), UiStrings.jlU(), UiStrings.jlu(), UiStrings.jlV(), UiStrings.jlv() },
                    Keywords = new[] { UiStrings.jlW(), UiStrings.jlw(), UiStrings.jlX(), UiStrings.jlx(), UiStrings.jlY(), UiStrings.jly(), UiStrings.jlZ(), UiStrings.jlz() },
                    Suggestions = new[] { UiStrings.aeV(), UiStrings.aHG(), UiStrings.aiU() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jMA(), UiStrings.EmptyValueText(), UiStrings.jlO(), UiStrings.jMa(), UiStrings.EmptyValueText(), UiStrings.jMB(), UiStrings.jMb(), UiStrings.jMC(), UiStrings.jMc(), UiStrings.jMD(), UiStrings.jMd(), UiStrings.jME()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jMe(),
                    Title = UiStrings.jMF(),
                    Phrases = new[] { UiStrings.jMf(), UiStrings.jMG(), UiStrings.jMg(), UiStrings.jMH(), UiStrings.jMh(), UiStrings.jMI(), UiStrings.jMi(), UiStrings.jMJ() },
                    Keywords = new[] { UiStrings.aQo(), UiStrings.aMd(), UiStrings.jMj(), UiStrings.Hfv(), UiStrings.jMK(), UiStrings.jMk(), UiStrings.jML(), UiStrings.jMl(), UiStrings.jMM() },
                    Suggestions = new[] { UiStrings.aQo(), UiStrings.aiU() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jMm(), UiStrings.EmptyValueText(), UiStrings.jMN(), UiStrings.jMn(), UiStrings.EmptyValueText(), UiStrings.jMO(), UiStrings.jMo(), UiStrings.jMP(), UiStrings.jMp(), UiStrings.EmptyValueText(), UiStrings.jMQ(), UiStrings.jMq(), UiStrings.EmptyValueText(), UiStrings.jMR(), UiStrings.jMr(), UiStrings.EmptyValueText(), UiStrings.jMS(), UiStrings.jMs()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jMT(),
                    Title = UiStrings.jMt(),
                    Phrases = new[] { UiStrings.agV(), UiStrings.aqf(), UiStrings.jMU(), UiStrings.jMu(), UiStrings.jMV(), UiStrings.jMv(), UiStrings.jMW(), UiStrings.jMw() },
                    Keywords = new[] { UiStrings.jMX(), UiStrings.jMx(), UiStrings.jMY(), UiStrings.jMy(), UiStrings.jMZ(), UiStrings.jMz(), UiStrings.jmA(), UiStrings.jma() },
                    Suggestions = new[] { UiStrings.aqf(), UiStrings.jmB() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jmb(), UiStrings.EmptyValueText(), UiStrings.jmC(), UiStrings.jmc(), UiStrings.EmptyValueText(), UiStrings.jmD(), UiStrings.jmd(), UiStrings.EmptyValueText(), UiStrings.jmE(), UiStrings.jme(), UiStrings.EmptyValueText(), UiStrings.jmF(), UiStrings.jmf()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jmG(),
                    Title = UiStrings.jmg(),
                    Phrases = new[] { UiStrings.jmH(), UiStrings.jmh(), UiStrings.jmI(), UiStrings.jmi(), UiStrings.jmJ() },
                    Keywords = new[] { UiStrings.xt(), UiStrings.FTK(), UiStrings.FTk(), UiStrings.fic(), UiStrings.aXp(), UiStrings.aDq() },
                    Suggestions = new[] { UiStrings.jmj(), UiStrings.aiP() },
                    Body = UiStrings.jmK()
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jmk(),
                    Title = UiStrings.jmL(),
                    Phrases = new[] { UiStrings.jml(), UiStrings.jmM(), UiStrings.jmm(), UiStrings.jmN(), UiStrings.jmn(), UiStrings.jmO(), UiStrings.jmo(), UiStrings.jmP(), UiStrings.jmp(), UiStrings.jmQ(), UiStrings.iBS(), UiStrings.jmq() },
                    Keywords = new[] { UiStrings.hTF(), UiStrings.jmR(), UiStrings.jmO(), UiStrings.jmr(), UiStrings.jmS(), UiStrings.jms(), UiStrings.jmT(), UiStrings.jmt(), UiStrings.iBW(), UiStrings.iBv() },
                    Suggestions = new[] { UiStrings.jmU(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jmu(), UiStrings.EmptyValueText(), UiStrings.jmV(), UiStrings.jmv(), UiStrings.EmptyValueText(), UiStrings.jmW(), UiStrings.jmw(), UiStrings.EmptyValueText(), UiStrings.jmX(), UiStrings.jmx(), UiStrings.EmptyValueText(), UiStrings.jmY()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jmy(),
                    Title = UiStrings.jmZ(),
                    Phrases = new[] { UiStrings.jmz(), UiStrings.jNA(), UiStrings.jNa(), UiStrings.jNB(), UiStrings.jNb(), UiStrings.jNC(), UiStrings.jNc(), UiStrings.jND() },
                    Keywords = new[] { UiStrings.Cup(), UiStrings.jNd(), UiStrings.cyl(), UiStrings.jNE(), UiStrings.jNe(), UiStrings.ajR(), UiStrings.jNF(), UiStrings.bUl(), UiStrings.EX() },
                    Suggestions = new[] { UiStrings.aiT(), UiStrings.EX() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jNf(), UiStrings.EmptyValueText(), UiStrings.jNG(), UiStrings.jNg(), UiStrings.jNH(), UiStrings.jNh(), UiStrings.EmptyValueText(), UiStrings.jNI(), UiStrings.jNi()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jNJ(),
                    Title = UiStrings.jNj(),
                    Phrases = new[] { UiStrings.jNK(), UiStrings.jNk(), UiStrings.jNL(), UiStrings.jNl(), UiStrings.jNM(), UiStrings.jNm() },
                    Keywords = new[] { UiStrings.fWh(), UiStrings.jNN(), UiStrings.iBv(), UiStrings.EcO(), UiStrings.jNn(), UiStrings.aGv() },
                    Suggestions = new[] { UiStrings.jNO(), UiStrings.jmU(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jNo(), UiStrings.EmptyValueText(), UiStrings.jNP(), UiStrings.jNp(), UiStrings.EmptyValueText(), UiStrings.jNQ(), UiStrings.jNq(), UiStrings.EmptyValueText(), UiStrings.jNR(), UiStrings.jNr(), UiStrings.EmptyValueText(), UiStrings.jNS(), UiStrings.jNs(), UiStrings.EmptyValueText(), UiStrings.jNT()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jNt(),
                    Title = UiStrings.jNO(),
                    Phrases = new[] { UiStrings.jNU(), UiStrings.jNu(), UiStrings.jNV(), UiStrings.jNv(), UiStrings.jNW(), UiStrings.jNw() },
                    Keywords = new[] { UiStrings.jNX(), UiStrings.jNV(), UiStrings.jNx(), UiStrings.FyZ(), UiStrings.jNY() },
                    Suggestions = new[] { UiStrings.jNj(), UiStrings.jNy(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jNZ(), UiStrings.jNz(), UiStrings.EmptyValueText(), UiStrings.jnA(), UiStrings.jna(), UiStrings.EmptyValueText(), UiStrings.jnB(), UiStrings.EmptyValueText(), UiStrings.jnb(), UiStrings.jnC(), UiStrings.EmptyValueText(), UiStrings.jnc(), UiStrings.jnD(), UiStrings.EmptyValueText(), UiStrings.jnd()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jnE(),
                    Title = UiStrings.jne(),
                    Phrases = new[] { UiStrings.jnF(), UiStrings.jnf(), UiStrings.jnG(), UiStrings.jng(), UiStrings.jnH(), UiStrings.jnh() },
                    Keywords = new[] { UiStrings.jnH(), UiStrings.jnI(), UiStrings.jni(), UiStrings.jnJ(), UiStrings.jnj() },
                    Suggestions = new[] { UiStrings.jnK(), UiStrings.jnk(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jnL(), UiStrings.EmptyValueText(), UiStrings.jnl(), UiStrings.jnM(), UiStrings.EmptyValueText(), UiStrings.jnm(), UiStrings.jnN(), UiStrings.EmptyValueText(), UiStrings.jnn(), UiStrings.EmptyValueText(), UiStrings.jnO(), UiStrings.jno(), UiStrings.EmptyValueText(), UiStrings.jnP(), UiStrings.jnp()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jnQ(),
                    Title = UiStrings.jnq(),
                    Phrases = new[] { UiStrings.jnR(), UiStrings.jLB(), UiStrings.jnr(), UiStrings.jnS(), UiStrings.jns(), UiStrings.jnT() },
                    Keywords = new[] { UiStrings.jLB(), UiStrings.jnS(), UiStrings.jnt(), UiStrings.Yo(), UiStrings.jnU(), UiStrings.iND(), UiStrings.jnu() },
                    Suggestions = new[] { UiStrings.jnV(), UiStrings.jne(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jnv(), UiStrings.EmptyValueText(), UiStrings.jnW(), UiStrings.jnw(), UiStrings.EmptyValueText(), UiStrings.jnX(), UiStrings.jnx(), UiStrings.EmptyValueText(), UiStrings.jnY(), UiStrings.EmptyValueText(), UiStrings.jny(), UiStrings.jnZ(), UiStrings.EmptyValueText(), UiStrings.jnz()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jOA(),
                    Title = UiStrings.jOa(),
                    Phrases = new[] { UiStrings.jOB(), UiStrings.jOb(), UiStrings.jOC(), UiStrings.jOc(), UiStrings.jOD(), UiStrings.jOd(), UiStrings.jOE() },
                    Keywords = new[] { UiStrings.jOe(), UiStrings.jOF(), UiStrings.jOf(), UiStrings.jOG(), UiStrings.jOg(), UiStrings.jOH() },
                    Suggestions = new[] { UiStrings.jOh(), UiStrings.jOI(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jOi(), UiStrings.EmptyValueText(), UiStrings.jOJ(), UiStrings.jOj(), UiStrings.EmptyValueText(), UiStrings.jOK(), UiStrings.jOk(), UiStrings.EmptyValueText(), UiStrings.jOL(), UiStrings.jOl(), UiStrings.jOM(), UiStrings.EmptyValueText(), UiStrings.jOm(), UiStrings.jON(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jOO()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jOo(),
                    Title = UiStrings.jOh(),
                    Phrases = new[] { UiStrings.jOP(), UiStrings.jOp(), UiStrings.jOQ(), UiStrings.jOq(), UiStrings.jOR(), UiStrings.jOr(), UiStrings.jOS(), UiStrings.jOs() },
                    Keywords = new[] { UiStrings.GOa(), UiStrings.jOT(), UiStrings.jOt(), UiStrings.jOU(), UiStrings.jOu(), UiStrings.jOV(), UiStrings.aPF() },
                    Suggestions = new[] { UiStrings.jOa(), UiStrings.jOv(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jOW(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.jOX(), UiStrings.EmptyValueText(), UiStrings.jOx(), UiStrings.jOY(), UiStrings.EmptyValueText(), UiStrings.jOy(), UiStrings.jOZ(), UiStrings.EmptyValueText(), UiStrings.jOz(), UiStrings.joA(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.joa()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.joB(),
                    Title = UiStrings.jOI(),
                    Phrases = new[] { UiStrings.job(), UiStrings.joC(), UiStrings.joc(), UiStrings.joD(), UiStrings.jod(), UiStrings.joE() },
                    Keywords = new[] { UiStrings.joe(), UiStrings.GQi(), UiStrings.joF(), UiStrings.jof(), UiStrings.joG() },
                    Suggestions = new[] { UiStrings.jOa(), UiStrings.jOh(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jog(), UiStrings.EmptyValueText(), UiStrings.joH(), UiStrings.joh(), UiStrings.EmptyValueText(), UiStrings.joI(), UiStrings.joi(), UiStrings.EmptyValueText(), UiStrings.joJ(), UiStrings.joj(), UiStrings.EmptyValueText(), UiStrings.joK(), UiStrings.jok(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.joL()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jol(),
                    Title = UiStrings.jOv(),
                    Phrases = new[] { UiStrings.joM(), UiStrings.jom(), UiStrings.joN(), UiStrings.jon(), UiStrings.joO(), UiStrings.joo() },
                    Keywords = new[] { UiStrings.jom(), UiStrings.joP(), UiStrings.jop(), UiStrings.joQ(), UiStrings.joq() },
                    Suggestions = new[] { UiStrings.jOh(), UiStrings.jOa(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.joR(), UiStrings.EmptyValueText(), UiStrings.jor(), UiStrings.joS(), UiStrings.EmptyValueText(), UiStrings.jos(), UiStrings.joT(), UiStrings.EmptyValueText(), UiStrings.jot(), UiStrings.joU(), UiStrings.EmptyValueText(), UiStrings.jou(), UiStrings.joV(), UiStrings.jov(), UiStrings.joW(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jow()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.joX(),
                    Title = UiStrings.Fyc(),
                    Phrases = new[] { UiStrings.jox(), UiStrings.joY(), UiStrings.joy(), UiStrings.joZ(), UiStrings.joz(), UiStrings.FQC(), UiStrings.jPA() },
                    Keywords = new[] { UiStrings.FQc(), UiStrings.FpZ(), UiStrings.jPa(), UiStrings.FQB(), UiStrings.Fpx() },
                    Suggestions = new[] { UiStrings.FyC(), UiStrings.jPB(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jPb(), UiStrings.EmptyValueText(), UiStrings.jPC(), UiStrings.jPc(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.jPD(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jPE(), UiStrings.jPe(), UiStrings.jPF(), UiStrings.jPf(), UiStrings.jPG(), UiStrings.jPg(), UiStrings.jPH(), UiStrings.EmptyValueText(), UiStrings.jPh(), UiStrings.jPI(), UiStrings.jPi(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jPJ()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jPj(),
                    Title = UiStrings.FyC(),
                    Phrases = new[] { UiStrings.jPK(), UiStrings.jPk(), UiStrings.aFD(), UiStrings.jPL(), UiStrings.Fpu(), UiStrings.jgG() },
                    Keywords = new[] { UiStrings.chj(), UiStrings.Fpt(), UiStrings.FpV(), UiStrings.jPl() },
                    Suggestions = new[] { UiStrings.Fyc(), UiStrings.jPB(), UiStrings.Fyd(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jPM(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jPN(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.jPn(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jPO(), UiStrings.jPo(), UiStrings.jPP(), UiStrings.jPp(), UiStrings.jPQ(), UiStrings.jPq(), UiStrings.jPR(), UiStrings.EmptyValueText(), UiStrings.jPh(), UiStrings.jPr(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jPS()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jPs(),
                    Title = UiStrings.jPB(),
                    Phrases = new[] { UiStrings.jPT(), UiStrings.jPt(), UiStrings.jPU(), UiStrings.jPu(), UiStrings.jPV(), UiStrings.FpS(), UiStrings.jPv(), UiStrings.jPW(), UiStrings.jPw(), UiStrings.Fps() },
                    Keywords = new[] { UiStrings.Ga(), UiStrings.Fpq(), UiStrings.jPX(), UiStrings.jPx(), UiStrings.Czf(), UiStrings.jPY(), UiStrings.jPy(), UiStrings.jPZ() },
                    Suggestions = new[] { UiStrings.Fyc(), UiStrings.FyC(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jPz(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jpA(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.jpa(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jpB(), UiStrings.jpb(), UiStrings.jpC(), UiStrings.jpc(), UiStrings.jpD(), UiStrings.EmptyValueText(), UiStrings.jPh(), UiStrings.jpd(), UiStrings.jpE(), UiStrings.EmptyValueText(), UiStrings.jpe(), UiStrings.jpF(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jpf()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jpG(),
                    Title = UiStrings.FyD(),
                    Phrases = new[] { UiStrings.CNh(), UiStrings.dQS(), UiStrings.jpg(), UiStrings.jpH(), UiStrings.FQf() },
                    Keywords = new[] { UiStrings.chK(), UiStrings.de(), UiStrings.FQf(), UiStrings.FQH(), UiStrings.jph() },
                    Suggestions = new[] { UiStrings.Fyc(), UiStrings.FyC(), UiStrings.aiV() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.Cns(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jpI(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.jpi(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jpJ(), UiStrings.jpj(), UiStrings.jpK(), UiStrings.jpk(), UiStrings.jpL(), UiStrings.EmptyValueText(), UiStrings.jPh(), UiStrings.jpl(), UiStrings.jpM(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jpm()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jpN(),
                    Title = UiStrings.FRI(),
                    Phrases = new[] { UiStrings.jpn(), UiStrings.jpO(), UiStrings.jpo(), UiStrings.jpP(), UiStrings.jpp(), UiStrings.Fqf() },
                    Keywords = new[] { UiStrings.chk(), UiStrings.Fqg(), UiStrings.FqH(), UiStrings.ClU() },
                    Suggestions = new[] { UiStrings.FMO(), UiStrings.Fyj(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.afw(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jpQ(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.jpq(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jpR(), UiStrings.jpr(), UiStrings.jpS(), UiStrings.jps(), UiStrings.jpT(), UiStrings.EmptyValueText(), UiStrings.jPh(), UiStrings.jpt(), UiStrings.jpU(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jpu()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jpV(),
                    Title = UiStrings.DKN(),
                    Phrases = new[] { UiStrings.jpv(), UiStrings.jpW(), UiStrings.jpw(), UiStrings.jpX() },
                    Keywords = new[] { UiStrings.arc(), UiStrings.jpx(), UiStrings.jpY() },
                    Suggestions = new[] { UiStrings.aiV(), UiStrings.FxZ(), UiStrings.Fyd() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.DKN(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jpZ(), UiStrings.EmptyValueText(), UiStrings.jpz(), UiStrings.jQA(), UiStrings.EmptyValueText(), UiStrings.jQa(), UiStrings.jQB(), UiStrings.jQb(), UiStrings.jQC(), UiStrings.jQc(), UiStrings.jQD(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jQd(), UiStrings.jQE(), UiStrings.jQe(), UiStrings.jQF(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jQf()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jQG(),
                    Title = UiStrings.DOW(),
                    Phrases = new[] { UiStrings.jQg(), UiStrings.jQH(), UiStrings.jQh(), UiStrings.jQI() },
                    Keywords = new[] { UiStrings.jQi(), UiStrings.jQJ(), UiStrings.jQj() },
                    Suggestions = new[] { UiStrings.DKN(), UiStrings.aiV(), UiStrings.FxZ() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.DOW(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jQK(), UiStrings.EmptyValueText(), UiStrings.jpz(), UiStrings.jQk(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jQL(), UiStrings.jQl(), UiStrings.jQM(), UiStrings.jQm(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jQN()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jQn(),
                    Title = UiStrings.ahD(),
                    Phrases = new[] { UiStrings.jQO(), UiStrings.jgE(), UiStrings.bUe(), UiStrings.jFH() },
                    Keywords = new[] { UiStrings.jQo(), UiStrings.jQP(), UiStrings.jQp(), UiStrings.jQQ() },
                    Suggestions = new[] { UiStrings.FxZ(), UiStrings.DKN(), UiStrings.aiV() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.ahD(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jQq(), UiStrings.EmptyValueText(), UiStrings.jpz(), UiStrings.jQR(), UiStrings.jQr(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jQS(), UiStrings.jQs(), UiStrings.jQT(), UiStrings.jQt(), UiStrings.EmptyValueText(), UiStrings.jQU(), UiStrings.jQu(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jQV()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jQv(),
                    Title = UiStrings.jQW(),
                    Phrases = new[] { UiStrings.jQw(), UiStrings.jQX(), UiStrings.jQx(), UiStrings.jQY(), UiStrings.jQy(), UiStrings.jQZ(), UiStrings.jQz() },
                    Keywords = new[] { UiStrings.jQw(), UiStrings.jQX(), UiStrings.dfD(), UiStrings.jqA(), UiStrings.jqa() },
                    Suggestions = new[] { UiStrings.ahD(), UiStrings.FyD(), UiStrings.aiV() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jqB(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jqb(), UiStrings.EmptyValueText(), UiStrings.jqC(), UiStrings.jqc(), UiStrings.jqD(), UiStrings.jqd(), UiStrings.jqE(), UiStrings.jqe(), UiStrings.jqF(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jqf()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jqG(),
                    Title = UiStrings.aiE(),
                    Phrases = new[] { UiStrings.jqg(), UiStrings.aTH(), UiStrings.jqH(), UiStrings.jqh() },
                    Keywords = new[] { UiStrings.FZK(), UiStrings.FZL(), UiStrings.jqI() },
                    Suggestions = new[] { UiStrings.FPW(), UiStrings.aiT(), UiStrings.aiW() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.aiE(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jqi(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.jqJ(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jqj(), UiStrings.jqK(), UiStrings.jqk(), UiStrings.jqL(), UiStrings.jql(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jqM()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jqm(),
                    Title = UiStrings.FMk(),
                    Phrases = new[] { UiStrings.jgh(), UiStrings.aIQ(), UiStrings.jnS(), UiStrings.jqN() },
                    Keywords = new[] { UiStrings.GW(), UiStrings.FZH(), UiStrings.jqn(), UiStrings.jqO() },
                    Suggestions = new[] { UiStrings.FPv(), UiStrings.FPW(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BwC(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jqo(), UiStrings.EmptyValueText(), UiStrings.jpz(), UiStrings.jqP(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jqp(), UiStrings.jqQ(), UiStrings.jqq(), UiStrings.jqR(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jqr()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jqS(),
                    Title = UiStrings.FyE(),
                    Phrases = new[] { UiStrings.FyV(), UiStrings.jqs(), UiStrings.jqT(), UiStrings.jqt(), UiStrings.jqU(), UiStrings.jqu(), UiStrings.jqV(), UiStrings.jqv(), UiStrings.jqW(), UiStrings.jqw(), UiStrings.jqX(), UiStrings.jqx(), UiStrings.jqY(), UiStrings.jqy(), UiStrings.jqZ(), UiStrings.jqz() },
                    Keywords = new[] { UiStrings.FyV(), UiStrings.jqs(), UiStrings.jqT(), UiStrings.jqX(), UiStrings.jqY() },
                    Suggestions = new[] { UiStrings.FLd(), UiStrings.iI(), UiStrings.DKN(), UiStrings.aiV() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.FyE(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jRA(), UiStrings.EmptyValueText(), UiStrings.jRa(), UiStrings.jRB(), UiStrings.jRb(), UiStrings.EmptyValueText(), UiStrings.jRC(), UiStrings.jRc(), UiStrings.jRD(), UiStrings.jRd(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jRE(), UiStrings.jRe(), UiStrings.jRF(), UiStrings.jRf(), UiStrings.EmptyValueText(), UiStrings.jPh(), UiStrings.jRG(), UiStrings.jRg(), UiStrings.EmptyValueText(), UiStrings.jRH(), UiStrings.jRh(), UiStrings.jRI(), UiStrings.jRi(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jRJ()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jRj(),
                    Title = UiStrings.jRK(),
                    Phrases = new[] { UiStrings.aIr(), UiStrings.jRk(), UiStrings.jRL() },
                    Keywords = new[] { UiStrings.aIr(), UiStrings.Fxo(), UiStrings.GgD() },
                    Suggestions = new[] { UiStrings.Fje(), UiStrings.ahs(), UiStrings.FxZ() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jRK(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jRl(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.jRM(), UiStrings.EmptyValueText(), UiStrings.jRm(), UiStrings.jRN(), UiStrings.jRn(), UiStrings.jRO(), UiStrings.jRo(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jRP()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jRp(),
                    Title = UiStrings.jRQ(),
                    Phrases = new[] { UiStrings.jRq(), UiStrings.jRR(), UiStrings.jRr(), UiStrings.Ux(), UiStrings.jRS(), UiStrings.jRs(), UiStrings.jRT() },
                    Keywords = new[] { UiStrings.jRt(), UiStrings.jRU(), UiStrings.jRu(), UiStrings.jRV(), UiStrings.jRv() },
                    Suggestions = new[] { UiStrings.jRW(), UiStrings.jRw(), UiStrings.aiE() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jRq(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jRX(), UiStrings.EmptyValueText(), UiStrings.jRx(), UiStrings.jRY(), UiStrings.EmptyValueText(), UiStrings.jRy(), UiStrings.jRZ(), UiStrings.EmptyValueText(), UiStrings.jRz(), UiStrings.jrA(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jra()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jrB(),
                    Title = UiStrings.jrb(),
                    Phrases = new[] { UiStrings.jrC(), UiStrings.jrc(), UiStrings.iUW(), UiStrings.jrD(), UiStrings.jrd(), UiStrings.jrE(), UiStrings.jre(), UiStrings.jrF() },
                    Keywords = new[] { UiStrings.jrf(), UiStrings.jrG(), UiStrings.jrg(), UiStrings.fWI(), UiStrings.jrE(), UiStrings.jrH(), UiStrings.jrh() },
                    Suggestions = new[] { UiStrings.jRQ(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jrC(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jrI(), UiStrings.EmptyValueText(), UiStrings.jri(), UiStrings.jrJ(), UiStrings.EmptyValueText(), UiStrings.IEn(), UiStrings.jrj(), UiStrings.EmptyValueText(), UiStrings.jrK(), UiStrings.jrk(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jrL()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jrl(),
                    Title = UiStrings.BOo(),
                    Phrases = new[] { UiStrings.jrM(), UiStrings.jrm(), UiStrings.imm(), UiStrings.jrN(), UiStrings.jrn() },
                    Keywords = new[] { UiStrings.imm(), UiStrings.bAn(), UiStrings.FEr(), UiStrings.Dmv(), UiStrings.jrO() },
                    Suggestions = new[] { UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jro(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jrP(), UiStrings.EmptyValueText(), UiStrings.jrp(), UiStrings.jrQ(), UiStrings.jrq(), UiStrings.EmptyValueText(), UiStrings.jrR(), UiStrings.jrr(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jrS()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jrs(),
                    Title = UiStrings.jrT(),
                    Phrases = new[] { UiStrings.jrt(), UiStrings.cKt(), UiStrings.jrU(), UiStrings.jru(), UiStrings.jrV(), UiStrings.jrv() },
                    Keywords = new[] { UiStrings.jrW(), UiStrings.jrw(), UiStrings.jrt(), UiStrings.anr(), UiStrings.HeO() },
                    Suggestions = new[] { UiStrings.jrX(), UiStrings.jRQ() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jrT(), UiStrings.EmptyValueText(), UiStrings.jrx(), UiStrings.jrY(), UiStrings.EmptyValueText(), UiStrings.jry(), UiStrings.jrZ(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jrz()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jSA(),
                    Title = UiStrings.jrX(),
                    Phrases = new[] { UiStrings.jFD(), UiStrings.uA(), UiStrings.jSa(), UiStrings.jSB(), UiStrings.jSb() },
                    Keywords = new[] { UiStrings.jSC(), UiStrings.FSG(), UiStrings.jSc(), UiStrings.jSD(), UiStrings.jRr() },
                    Suggestions = new[] { UiStrings.jRQ(), UiStrings.jrT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jrX(), UiStrings.EmptyValueText(), UiStrings.jRx(), UiStrings.jSd(), UiStrings.EmptyValueText(), UiStrings.jSE(), UiStrings.jSe(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jSF()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jSf(),
                    Title = UiStrings.jRW(),
                    Phrases = new[] { UiStrings.asW(), UiStrings.jSG(), UiStrings.jSg(), UiStrings.jSH(), UiStrings.jRw(), UiStrings.jSh(), UiStrings.jSI() },
                    Keywords = new[] { UiStrings.cHS(), UiStrings.jSi(), UiStrings.jSJ(), UiStrings.jSj(), UiStrings.jSK() },
                    Suggestions = new[] { UiStrings.jRQ(), UiStrings.jSk(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jSL(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jSl(), UiStrings.EmptyValueText(), UiStrings.jpz(), UiStrings.jSM(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jSm(), UiStrings.jSN(), UiStrings.jSn(), UiStrings.jSO(), UiStrings.jSo(), UiStrings.jSP(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jSp()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jSQ(),
                    Title = UiStrings.jSq(),
                    Phrases = new[] { UiStrings.jSR(), UiStrings.jSr(), UiStrings.aiU(), UiStrings.jSS(), UiStrings.jSs(), UiStrings.jST() },
                    Keywords = new[] { UiStrings.Ghn(), UiStrings.jMj(), UiStrings.jML(), UiStrings.jSt() },
                    Suggestions = new[] { UiStrings.aiT(), UiStrings.jRK() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jSU(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jSu(), UiStrings.EmptyValueText(), UiStrings.jSV(), UiStrings.jSv(), UiStrings.jSW(), UiStrings.jSw(), UiStrings.jSX(), UiStrings.jSx(), UiStrings.jSY(), UiStrings.EmptyValueText(), UiStrings.jSy(), UiStrings.jSZ(), UiStrings.jSz(), UiStrings.EmptyValueText(), UiStrings.jsA(), UiStrings.jsa(), UiStrings.EmptyValueText(), UiStrings.jsB(), UiStrings.EmptyValueText(), UiStrings.jsb(), UiStrings.jsC(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jsc()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jsD(),
                    Title = UiStrings.jsd(),
                    Phrases = new[] { UiStrings.jsE(), UiStrings.jse(), UiStrings.jsF(), UiStrings.jsf(), UiStrings.jsG(), UiStrings.jsg(), UiStrings.jsH() },
                    Keywords = new[] { UiStrings.BZw(), UiStrings.nz(), UiStrings.aVi(), UiStrings.alC(), UiStrings.Fwi() },
                    Suggestions = new[] { UiStrings.jSq(), UiStrings.aru() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jsh(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jsI(), UiStrings.EmptyValueText(), UiStrings.jsi(), UiStrings.jsJ(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jsj(), UiStrings.jsK(), UiStrings.jsk(), UiStrings.EmptyValueText(), UiStrings.jsL(), UiStrings.jsl(), UiStrings.EmptyValueText(), UiStrings.jsM(), UiStrings.jsm()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jsN(),
                    Title = UiStrings.jsn(),
                    Phrases = new[] { UiStrings.jsO(), UiStrings.jso(), UiStrings.jsP(), UiStrings.jsp(), UiStrings.jsQ(), UiStrings.jsq() },
                    Keywords = new[] { UiStrings.Fyw(), UiStrings.jsO(), UiStrings.lI(), UiStrings.jsR() },
                    Suggestions = new[] { UiStrings.jsr(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jsn(), UiStrings.EmptyValueText(), UiStrings.jsS(), UiStrings.jss(), UiStrings.EmptyValueText(), UiStrings.jsT(), UiStrings.jst(), UiStrings.jsU(), UiStrings.EmptyValueText(), UiStrings.jsu(), UiStrings.jsV(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jsv()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jsW(),
                    Title = UiStrings.jsw(),
                    Phrases = new[] { UiStrings.jsX(), UiStrings.jsx(), UiStrings.jsY(), UiStrings.jsy(), UiStrings.jsZ(), UiStrings.jsz() },
                    Keywords = new[] { UiStrings.jTA(), UiStrings.FpX(), UiStrings.jsY(), UiStrings.jTa(), UiStrings.jTB() },
                    Suggestions = new[] { UiStrings.jsr(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jsw(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jTb(), UiStrings.EmptyValueText(), UiStrings.jTC(), UiStrings.jTc(), UiStrings.EmptyValueText(), UiStrings.jTD(), UiStrings.jTd(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jTE()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jTe(),
                    Title = UiStrings.jTF(),
                    Phrases = new[] { UiStrings.agC(), UiStrings.aqC(), UiStrings.jTf(), UiStrings.iIk(), UiStrings.edC(), UiStrings.jTG(), UiStrings.jTg(), UiStrings.jTH(), UiStrings.jTh() },
                    Keywords = new[] { UiStrings.aJQ(), UiStrings.agb(), UiStrings.jTI(), UiStrings.jTi(), UiStrings.jTJ(), UiStrings.lT(), UiStrings.lt(), UiStrings.jTj(), UiStrings.jTK() },
                    Suggestions = new[] { UiStrings.aiJ(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jTk(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jTL(), UiStrings.EmptyValueText(), UiStrings.jpz(), UiStrings.jTl(), UiStrings.EmptyValueText(), UiStrings.jTM(), UiStrings.jTm(), UiStrings.jTN(), UiStrings.jTn(), UiStrings.jTO(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jTo()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jTP(),
                    Title = UiStrings.jTp(),
                    Phrases = new[] { UiStrings.jTQ(), UiStrings.jTq(), UiStrings.emU(), UiStrings.jTR(), UiStrings.jTr(), UiStrings.jTS(), UiStrings.jTs(), UiStrings.jTT() },
                    Keywords = new[] { UiStrings.eNp(), UiStrings.jTt(), UiStrings.cyL(), UiStrings.jTU(), UiStrings.jTu(), UiStrings.jTV(), UiStrings.jTv() },
                    Suggestions = new[] { UiStrings.aiT(), UiStrings.jRK() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jTp(), UiStrings.EmptyValueText(), UiStrings.jTW(), UiStrings.jTw(), UiStrings.EmptyValueText(), UiStrings.jri(), UiStrings.jTX(), UiStrings.EmptyValueText(), UiStrings.jTx(), UiStrings.jTY(), UiStrings.jTy(), UiStrings.jTZ(), UiStrings.EmptyValueText(), UiStrings.jTz(), UiStrings.jtA(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jta()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jtB(),
                    Title = UiStrings.aiJ(),
                    Phrases = new[] { UiStrings.jtb(), UiStrings.jtC(), UiStrings.jtc(), UiStrings.jtD(), UiStrings.jtd(), UiStrings.jtE(), UiStrings.jte(), UiStrings.jtF() },
                    Keywords = new[] { UiStrings.FZT(), UiStrings.jtb(), UiStrings.jtf(), UiStrings.jtG(), UiStrings.Fqd(), UiStrings.jtg(), UiStrings.jtH(), UiStrings.ajZ() },
                    Suggestions = new[] { UiStrings.aiT(), UiStrings.jSq() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.aiJ(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jth(), UiStrings.EmptyValueText(), UiStrings.jpz(), UiStrings.jtI(), UiStrings.EmptyValueText(), UiStrings.jti(), UiStrings.jtJ(), UiStrings.jtj(), UiStrings.jtK(), UiStrings.jtk(), UiStrings.jtL(), UiStrings.jtl(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jtM()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jtm(),
                    Title = UiStrings.jtN(),
                    Phrases = new[] { UiStrings.jtn(), UiStrings.jtO(), UiStrings.jto(), UiStrings.jtP(), UiStrings.jtp(), UiStrings.jtQ(), UiStrings.bQD() },
                    Keywords = new[] { UiStrings.jtq(), UiStrings.jtR(), UiStrings.jtO(), UiStrings.jtr(), UiStrings.DAA() },
                    Suggestions = new[] { UiStrings.jtS(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jtN(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jts(), UiStrings.EmptyValueText(), UiStrings.jtT(), UiStrings.jtt(), UiStrings.jtU(), UiStrings.jtu(), UiStrings.jtV(), UiStrings.EmptyValueText(), UiStrings.jtv(), UiStrings.jtW(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jtw()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jtX(),
                    Title = UiStrings.jtx(),
                    Phrases = new[] { UiStrings.jtY(), UiStrings.jty(), UiStrings.jtZ(), UiStrings.jtz(), UiStrings.jUA(), UiStrings.jUa() },
                    Keywords = new[] { UiStrings.jtY(), UiStrings.fjG(), UiStrings.jUB(), UiStrings.fjg(), UiStrings.jUb(), UiStrings.fjY() },
                    Suggestions = new[] { UiStrings.jtN(), UiStrings.aiJ(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jtx(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jUC(), UiStrings.jUc(), UiStrings.jUD(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.jUd(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jUE(), UiStrings.jUe(), UiStrings.jUF(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jUf()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jUG(),
                    Title = UiStrings.FjV(),
                    Phrases = new[] { UiStrings.FQr(), UiStrings.FQq(), UiStrings.FQx(), UiStrings.FQT(), UiStrings.FQt(), UiStrings.FQS(), UiStrings.jUg(), UiStrings.jUH() },
                    Keywords = new[] { UiStrings.FqB(), UiStrings.jUh(), UiStrings.ClJ(), UiStrings.Clj(), UiStrings.ClK(), UiStrings.jUI(), UiStrings.fYD(), UiStrings.EvC(), UiStrings.FQu(), UiStrings.jUi() },
                    Suggestions = new[] { UiStrings.afY(), UiStrings.jtx(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.FjV(), UiStrings.EmptyValueText(), UiStrings.jUJ(), UiStrings.jUj(), UiStrings.jUK(), UiStrings.jUk(), UiStrings.jUL(), UiStrings.EmptyValueText(), UiStrings.jUl(), UiStrings.jUM(), UiStrings.EmptyValueText(), UiStrings.jUm(), UiStrings.jUN(), UiStrings.EmptyValueText(), UiStrings.jUn(), UiStrings.jUO()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jUo(),
                    Title = UiStrings.jUP(),
                    Phrases = new[] { UiStrings.FQK(), UiStrings.FQk(), UiStrings.FQM(), UiStrings.FQN(), UiStrings.FQn(), UiStrings.FQO(), UiStrings.jUp() },
                    Keywords = new[] { UiStrings.jUQ(), UiStrings.jUq(), UiStrings.jUR(), UiStrings.aL(), UiStrings.chx(), UiStrings.KA(), UiStrings.chY() },
                    Suggestions = new[] { UiStrings.aiJ(), UiStrings.BGq(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jUP(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jUr(), UiStrings.EmptyValueText(), UiStrings.jUS(), UiStrings.jUs(), UiStrings.jUT(), UiStrings.jUt(), UiStrings.EmptyValueText(), UiStrings.jUU(), UiStrings.jUu(), UiStrings.EmptyValueText(), UiStrings.jPh(), UiStrings.jUV()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jUv(),
                    Title = UiStrings.BrM(),
                    Phrases = new[] { UiStrings.Iua(), UiStrings.BFI(), UiStrings.jUW(), UiStrings.jUw(), UiStrings.jUX(), UiStrings.jUx(), UiStrings.jUY(), UiStrings.jUy() },
                    Keywords = new[] { UiStrings.aeb(), UiStrings.jUZ(), UiStrings.jUz(), UiStrings.juA(), UiStrings.jua(), UiStrings.juB(), UiStrings.ako(), UiStrings.BFi() },
                    Suggestions = new[] { UiStrings.jSq(), UiStrings.jUP(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.Iua(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jub(), UiStrings.EmptyValueText(), UiStrings.juC(), UiStrings.juc(), UiStrings.juD(), UiStrings.jud(), UiStrings.juE(), UiStrings.EmptyValueText(), UiStrings.jUU(), UiStrings.jue(), UiStrings.juF(), UiStrings.juf(), UiStrings.juG(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jug()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.juH(),
                    Title = UiStrings.juh(),
                    Phrases = new[] { UiStrings.Zq(), UiStrings.juI(), UiStrings.jui(), UiStrings.juJ(), UiStrings.juj(), UiStrings.juK() },
                    Keywords = new[] { UiStrings.baI(), UiStrings.jui(), UiStrings.Idk(), UiStrings.bfd(), UiStrings.bfe() },
                    Suggestions = new[] { UiStrings.juk(), UiStrings.juL(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.juh(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jul(), UiStrings.EmptyValueText(), UiStrings.jOw(), UiStrings.juM(), UiStrings.jum(), UiStrings.juN(), UiStrings.EmptyValueText(), UiStrings.jtv(), UiStrings.jun(), UiStrings.juO(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.juo()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.juP(),
                    Title = UiStrings.juk(),
                    Phrases = new[] { UiStrings.jup(), UiStrings.juQ(), UiStrings.juq(), UiStrings.juR(), UiStrings.jur(), UiStrings.juS(), UiStrings.jus() },
                    Keywords = new[] { UiStrings.juT(), UiStrings.jut(), UiStrings.juQ(), UiStrings.juR(), UiStrings.juq() },
                    Suggestions = new[] { UiStrings.juL(), UiStrings.juh(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.juk(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.juU(), UiStrings.EmptyValueText(), UiStrings.juu(), UiStrings.juV(), UiStrings.EmptyValueText(), UiStrings.juv(), UiStrings.juW(), UiStrings.juw(), UiStrings.juX(), UiStrings.jux(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.juY()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.juy(),
                    Title = UiStrings.juL(),
                    Phrases = new[] { UiStrings.juZ(), UiStrings.juL(), UiStrings.juz(), UiStrings.jVA(), UiStrings.jVa(), UiStrings.jVB() },
                    Keywords = new[] { UiStrings.jVb(), UiStrings.ia(), UiStrings.FtE(), UiStrings.FrZ(), UiStrings.jVC() },
                    Suggestions = new[] { UiStrings.juk(), UiStrings.juh(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.juL(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jVc(), UiStrings.EmptyValueText(), UiStrings.jVD(), UiStrings.jVd(), UiStrings.jVE(), UiStrings.jVe(), UiStrings.EmptyValueText(), UiStrings.jVF(), UiStrings.jVf(), UiStrings.jVG(), UiStrings.jVg(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jVH()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jVh(),
                    Title = UiStrings.FjG(),
                    Phrases = new[] { UiStrings.hMk(), UiStrings.jVI(), UiStrings.chu(), UiStrings.jVi(), UiStrings.jVJ(), UiStrings.jVj(), UiStrings.jVK(), UiStrings.jVk(), UiStrings.jVL(), UiStrings.jVl(), UiStrings.jVM(), UiStrings.jVm(), UiStrings.jVN() },
                    Keywords = new[] { UiStrings.hMk(), UiStrings.jVI(), UiStrings.cHq(), UiStrings.jVn(), UiStrings.jVO(), UiStrings.jVo(), UiStrings.jVP(), UiStrings.jVp(), UiStrings.jVQ(), UiStrings.jVq(), UiStrings.jVR() },
                    Suggestions = new[] { UiStrings.jVr(), UiStrings.Fjh(), UiStrings.jVS() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jVs(), UiStrings.EmptyValueText(), UiStrings.jVT(), UiStrings.jVt(), UiStrings.EmptyValueText(), UiStrings.jVU(), UiStrings.jVu(), UiStrings.EmptyValueText(), UiStrings.jVV(), UiStrings.jVv(), UiStrings.jVW(), UiStrings.jVw(), UiStrings.jVX(), UiStrings.jVx(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jVY()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jVy(),
                    Title = UiStrings.FjI(),
                    Phrases = new[] { UiStrings.jVZ(), UiStrings.aia(), UiStrings.ajQ(), UiStrings.jRt(), UiStrings.gjL(), UiStrings.jVr(), UiStrings.jVz(), UiStrings.jvA(), UiStrings.jva(), UiStrings.jvB(), UiStrings.jvb(), UiStrings.jvC(), UiStrings.jvc() },
                    Keywords = new[] { UiStrings.ajQ(), UiStrings.jRt(), UiStrings.gjL(), UiStrings.cNM(), UiStrings.jvD(), UiStrings.hQu(), UiStrings.hb(), UiStrings.jvd() },
                    Suggestions = new[] { UiStrings.Fjh(), UiStrings.FjG(), UiStrings.jvE() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jve(), UiStrings.EmptyValueText(), UiStrings.jvF(), UiStrings.jvf(), UiStrings.EmptyValueText(), UiStrings.jvG(), UiStrings.jvg(), UiStrings.jvH(), UiStrings.jvh(), UiStrings.jvI(), UiStrings.jvi(), UiStrings.jvJ(), UiStrings.jvj(), UiStrings.jvK(), UiStrings.jvk(), UiStrings.jvL(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jvl()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jvM(),
                    Title = UiStrings.jvm(),
                    Phrases = new[] { UiStrings.jvN(), UiStrings.jvn(), UiStrings.jvO(), UiStrings.jvo(), UiStrings.jvP(), UiStrings.jvp(), UiStrings.jvQ(), UiStrings.jvq(), UiStrings.jvR() },
                    Keywords = new[] { UiStrings.jvr(), UiStrings.jvS(), UiStrings.EKR(), UiStrings.eGq(), UiStrings.egI(), UiStrings.Jng() },
                    Suggestions = new[] { UiStrings.FjI(), UiStrings.FjG(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jvm(), UiStrings.EmptyValueText(), UiStrings.jvs(), UiStrings.jvT(), UiStrings.EmptyValueText(), UiStrings.jvt(), UiStrings.jvU(), UiStrings.jvu(), UiStrings.jvV(), UiStrings.jvv(), UiStrings.jvW(), UiStrings.jvw(), UiStrings.EmptyValueText(), UiStrings.jvX(), UiStrings.jvx(), UiStrings.jvY(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jvy(), UiStrings.jvZ(), UiStrings.jvz(), UiStrings.jWA(), UiStrings.jWa(), UiStrings.EmptyValueText(), UiStrings.jWB(), UiStrings.jWb()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jWC(),
                    Title = UiStrings.Fjf(),
                    Phrases = new[] { UiStrings.jWc(), UiStrings.jWD(), UiStrings.jWd(), UiStrings.jWE(), UiStrings.jWe(), UiStrings.jWF(), UiStrings.jWf(), UiStrings.jVO(), UiStrings.jWG() },
                    Keywords = new[] { UiStrings.jWg(), UiStrings.jWH(), UiStrings.jVO(), UiStrings.hLF(), UiStrings.jWh(), UiStrings.ejB(), UiStrings.ajf() },
                    Suggestions = new[] { UiStrings.FjG(), UiStrings.jvE(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jWI(), UiStrings.EmptyValueText(), UiStrings.jWi(), UiStrings.EmptyValueText(), UiStrings.jWJ(), UiStrings.jWj(), UiStrings.jWK(), UiStrings.EmptyValueText(), UiStrings.jWk(), UiStrings.jWL(), UiStrings.jWl(), UiStrings.EmptyValueText(), UiStrings.jWM(), UiStrings.jWm(), UiStrings.EmptyValueText(), UiStrings.jWN(), UiStrings.jWn()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jWO(),
                    Title = UiStrings.Fjj(),
                    Phrases = new[] { UiStrings.FDp(), UiStrings.aTc(), UiStrings.jvE(), UiStrings.jWo(), UiStrings.jWP(), UiStrings.jWp(), UiStrings.jWQ(), UiStrings.aIQ(), UiStrings.jWq() },
                    Keywords = new[] { UiStrings.FDp(), UiStrings.FZg(), UiStrings.GW(), UiStrings.jWR(), UiStrings.ejB(), UiStrings.ajf(), UiStrings.GPP() },
                    Suggestions = new[] { UiStrings.Fjh(), UiStrings.FjG(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jWr(), UiStrings.EmptyValueText(), UiStrings.jri(), UiStrings.jWS(), UiStrings.EmptyValueText(), UiStrings.jWs(), UiStrings.jWT(), UiStrings.jWt(), UiStrings.jWU(), UiStrings.jWu(), UiStrings.jWV(), UiStrings.EmptyValueText(), UiStrings.jWv(), UiStrings.jWW()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jWw(),
                    Title = UiStrings.Fjp(),
                    Phrases = new[] { UiStrings.aTt(), UiStrings.aiQ(), UiStrings.jWX(), UiStrings.jWx(), UiStrings.jWY(), UiStrings.jWy(), UiStrings.jWZ(), UiStrings.jWz() },
                    Keywords = new[] { UiStrings.aTt(), UiStrings.FZR(), UiStrings.jwA(), UiStrings.aje(), UiStrings.HBh(), UiStrings.jwa() },
                    Suggestions = new[] { UiStrings.FjG(), UiStrings.jvE(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jwB(), UiStrings.EmptyValueText(), UiStrings.jwb(), UiStrings.jwC(), UiStrings.EmptyValueText(), UiStrings.jwc(), UiStrings.jwD(), UiStrings.jwd(), UiStrings.jwE(), UiStrings.jwe(), UiStrings.jwF(), UiStrings.jwf()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jwG(),
                    Title = UiStrings.FjR(),
                    Phrases = new[] { UiStrings.aTH(), UiStrings.chD(), UiStrings.jwg(), UiStrings.jwH(), UiStrings.jwh(), UiStrings.jwI(), UiStrings.jqh() },
                    Keywords = new[] { UiStrings.aTH(), UiStrings.chD(), UiStrings.jqh(), UiStrings.cHQ(), UiStrings.BgP(), UiStrings.ggM() },
                    Suggestions = new[] { UiStrings.FjI(), UiStrings.Fjh(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jwi(), UiStrings.EmptyValueText(), UiStrings.jwJ(), UiStrings.jwj(), UiStrings.EmptyValueText(), UiStrings.jwK(), UiStrings.jwk(), UiStrings.jwL(), UiStrings.jwl(), UiStrings.EmptyValueText(), UiStrings.jwM(), UiStrings.jwm(), UiStrings.jwN(), UiStrings.jwn(), UiStrings.jwO()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.Fjt(),
                    Title = UiStrings.Fju(),
                    Phrases = new[] { UiStrings.jwo(), UiStrings.jwP(), UiStrings.jwp(), UiStrings.FQR(), UiStrings.akJ(), UiStrings.jwQ(), UiStrings.jwq(), UiStrings.aGA(), UiStrings.Fqd(), UiStrings.jwR() },
                    Keywords = new[] { UiStrings.jwo(), UiStrings.jwr(), UiStrings.FqA(), UiStrings.Fqa(), UiStrings.jwS(), UiStrings.jws() },
                    Suggestions = new[] { UiStrings.FjV(), UiStrings.afY(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jwT(), UiStrings.EmptyValueText(), UiStrings.jri(), UiStrings.jwt(), UiStrings.EmptyValueText(), UiStrings.jwU(), UiStrings.jwu(), UiStrings.jwV(), UiStrings.jwv(), UiStrings.jwW()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jww(),
                    Title = UiStrings.jwX(),
                    Phrases = new[] { UiStrings.Hfy(), UiStrings.jwx(), UiStrings.jwY(), UiStrings.ERu(), UiStrings.jwy(), UiStrings.jwZ(), UiStrings.jwz(), UiStrings.jXA() },
                    Keywords = new[] { UiStrings.ERu(), UiStrings.Hfy(), UiStrings.jXa(), UiStrings.jXB(), UiStrings.Ftx() },
                    Suggestions = new[] { UiStrings.juL(), UiStrings.juk(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BRp(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jXb(), UiStrings.EmptyValueText(), UiStrings.jri(), UiStrings.jXC(), UiStrings.jXc(), UiStrings.jXD(), UiStrings.jXd(), UiStrings.jXE(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jXe()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jXF(),
                    Title = UiStrings.jXf(),
                    Phrases = new[] { UiStrings.FXd(), UiStrings.jXG(), UiStrings.jXg(), UiStrings.fqA(), UiStrings.jXH(), UiStrings.jXh(), UiStrings.jXI(), UiStrings.jXi(), UiStrings.jXJ() },
                    Keywords = new[] { UiStrings.FXd(), UiStrings.FZS(), UiStrings.egH(), UiStrings.DVm(), UiStrings.avI(), UiStrings.aVi(), UiStrings.Oq(), UiStrings.OQ() },
                    Suggestions = new[] { UiStrings.jwX(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BRS(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jXj(), UiStrings.EmptyValueText(), UiStrings.jXK(), UiStrings.jXk(), UiStrings.jXL(), UiStrings.jXl(), UiStrings.EmptyValueText(), UiStrings.bfI(), UiStrings.jXM()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jXm(),
                    Title = UiStrings.jXN(),
                    Phrases = new[] { UiStrings.jXn(), UiStrings.jXO(), UiStrings.jXo(), UiStrings.jXP(), UiStrings.chm(), UiStrings.jXp(), UiStrings.cZe(), UiStrings.jXQ(), UiStrings.jXq(), UiStrings.jXR(), UiStrings.aOM() },
                    Keywords = new[] { UiStrings.chM(), UiStrings.gKs(), UiStrings.jXr(), UiStrings.EUC(), UiStrings.aOp(), UiStrings.aXI(), UiStrings.jXq(), UiStrings.jXS(), UiStrings.jXs() },
                    Suggestions = new[] { UiStrings.jXT(), UiStrings.jXt(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jXN(), UiStrings.EmptyValueText(), UiStrings.jpy(), UiStrings.jXU(), UiStrings.EmptyValueText(), UiStrings.jri(), UiStrings.jXu(), UiStrings.EmptyValueText(), UiStrings.jXV(), UiStrings.jXv(), UiStrings.jXW(), UiStrings.jXw(), UiStrings.jXX(), UiStrings.jXx(), UiStrings.jXY(), UiStrings.jXy(), UiStrings.EmptyValueText(), UiStrings.jXZ(), UiStrings.jXz(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jxA()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jxa(),
                    Title = UiStrings.jXT(),
                    Phrases = new[] { UiStrings.jxB(), UiStrings.jxb(), UiStrings.jxC(), UiStrings.ctF(), UiStrings.jxc(), UiStrings.jxD(), UiStrings.jxd(), UiStrings.jxE() },
                    Keywords = new[] { UiStrings.iLs(), UiStrings.jxe(), UiStrings.jxF(), UiStrings.Ehi(), UiStrings.jxf(), UiStrings.jxG() },
                    Suggestions = new[] { UiStrings.jXN(), UiStrings.jxg(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jXT(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.jxH(), UiStrings.EmptyValueText(), UiStrings.jwJ(), UiStrings.jxh(), UiStrings.jxI(), UiStrings.EmptyValueText(), UiStrings.jxi(), UiStrings.jxJ(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jxj(), UiStrings.jxK(), UiStrings.jxk(), UiStrings.jxL(), UiStrings.jxl(), UiStrings.jxM(), UiStrings.EmptyValueText(), UiStrings.jPh(), UiStrings.jxm(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jxN()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jxn(),
                    Title = UiStrings.jxO(),
                    Phrases = new[] { UiStrings.jxo(), UiStrings.jxP(), UiStrings.jxp(), UiStrings.jxQ(), UiStrings.jxq(), UiStrings.IvD(), UiStrings.jxR() },
                    Keywords = new[] { UiStrings.ajj(), UiStrings.jxr(), UiStrings.jxS(), UiStrings.aLy(), UiStrings.ajY(), UiStrings.jxs() },
                    Suggestions = new[] { UiStrings.jxT(), UiStrings.jxt(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jxU(), UiStrings.EmptyValueText(), UiStrings.jxu(), UiStrings.jxV(), UiStrings.EmptyValueText(), UiStrings.jxv(), UiStrings.jxW(), UiStrings.jxw(), UiStrings.jxX(), UiStrings.jxx(), UiStrings.jxY(), UiStrings.jxy(), UiStrings.EmptyValueText(), UiStrings.jxZ(), UiStrings.jxz(), UiStrings.EmptyValueText(), UiStrings.jYA(), UiStrings.jYa(), UiStrings.EmptyValueText(), UiStrings.jYB(), UiStrings.jYb(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.jYC()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jYc(),
                    Title = UiStrings.BnN(),
                    Phrases = new[] { UiStrings.BXs(), UiStrings.jYD(), UiStrings.jYd(), UiStrings.jYE(), UiStrings.jYe(), UiStrings.jYF(), UiStrings.jYf() },
                    Keywords = new[] { UiStrings.jYD(), UiStrings.jYG(), UiStrings.evn(), UiStrings.jYg(), UiStrings.jYH(), UiStrings.jYh() },
                    Suggestions = new[] { UiStrings.Bnp(), UiStrings.BnS(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BnN(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.Bnn(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jYI(), UiStrings.jYi(), UiStrings.jYJ(), UiStrings.jYj(), UiStrings.jYK(), UiStrings.jYk(), UiStrings.jYL(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.Bno()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jYl(),
                    Title = UiStrings.Bnp(),
                    Phrases = new[] { UiStrings.jYM(), UiStrings.eYK(), UiStrings.jYm(), UiStrings.jYN(), UiStrings.jYn(), UiStrings.Evv(), UiStrings.jYO(), UiStrings.jYo(), UiStrings.jYP() },
                    Keywords = new[] { UiStrings.EYF(), UiStrings.GFG(), UiStrings.jYp(), UiStrings.jYQ(), UiStrings.jYq(), UiStrings.jYR(), UiStrings.jYr(), UiStrings.jXS(), UiStrings.jYS(), UiStrings.cxa() },
                    Suggestions = new[] { UiStrings.BnN(), UiStrings.BnS(), UiStrings.jXN() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.Bnp(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.BnQ(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jYs(), UiStrings.jYT(), UiStrings.jYt(), UiStrings.jYU(), UiStrings.jYu(), UiStrings.jYV(), UiStrings.jYv(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.BnR()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jYW(),
                    Title = UiStrings.BnS(),
                    Phrases = new[] { UiStrings.jYw(), UiStrings.jYX(), UiStrings.jYx(), UiStrings.jYY(), UiStrings.jYy(), UiStrings.jYZ() },
                    Keywords = new[] { UiStrings.jYz(), UiStrings.DVn(), UiStrings.jyA(), UiStrings.jYy(), UiStrings.etp(), UiStrings.jya(), UiStrings.jyB() },
                    Suggestions = new[] { UiStrings.BnN(), UiStrings.Bnp(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BnS(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.Bns(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jyb(), UiStrings.jyC(), UiStrings.jyc(), UiStrings.jyD(), UiStrings.jyd(), UiStrings.jyE(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.Bnt()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jye(),
                    Title = UiStrings.Bro(),
                    Phrases = new[] { UiStrings.jyF(), UiStrings.Esq(), UiStrings.jyf(), UiStrings.jyG(), UiStrings.jyg() },
                    Keywords = new[] { UiStrings.fUt(), UiStrings.jyH(), UiStrings.jyh(), UiStrings.jUZ(), UiStrings.jyI() },
                    Suggestions = new[] { UiStrings.BrM(), UiStrings.jSq(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.Bro(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.BrP(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jyi(), UiStrings.jyJ(), UiStrings.jyj(), UiStrings.jyK(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.BrQ()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jyk(),
                    Title = UiStrings.BrR(),
                    Phrases = new[] { UiStrings.jyL(), UiStrings.jyl(), UiStrings.jyM(), UiStrings.jym(), UiStrings.jyN(), UiStrings.jyn(), UiStrings.jyO() },
                    Keywords = new[] { UiStrings.cHl(), UiStrings.jyo(), UiStrings.jyP(), UiStrings.jyp(), UiStrings.jyQ(), UiStrings.jyq(), UiStrings.cHQ(), UiStrings.jYh(), UiStrings.jyO() },
                    Suggestions = new[] { UiStrings.aiE(), UiStrings.FMk(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BrR(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.Brr(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jyR(), UiStrings.jyr(), UiStrings.jyS(), UiStrings.jys(), UiStrings.jyT(), UiStrings.jyt(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.Brs()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jyU(),
                    Title = UiStrings.Brt(),
                    Phrases = new[] { UiStrings.jyu(), UiStrings.jyV(), UiStrings.jyv(), UiStrings.jyW(), UiStrings.jyw() },
                    Keywords = new[] { UiStrings.jyu(), UiStrings.jyX(), UiStrings.FQE(), UiStrings.jyx(), UiStrings.EUg(), UiStrings.jyY() },
                    Suggestions = new[] { UiStrings.jSq(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.Brt(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.BrU(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jyy(), UiStrings.jyZ(), UiStrings.jyz(), UiStrings.jZA(), UiStrings.jZa(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.BrV()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jZB(),
                    Title = UiStrings.BrW(),
                    Phrases = new[] { UiStrings.jgC(), UiStrings.jZb(), UiStrings.jZC(), UiStrings.jZc(), UiStrings.jZD(), UiStrings.jZd(), UiStrings.jZE() },
                    Keywords = new[] { UiStrings.alC(), UiStrings.jZe(), UiStrings.jZF(), UiStrings.IOH(), UiStrings.jZf(), UiStrings.jZG(), UiStrings.CsU(), UiStrings.jZg(), UiStrings.jZH() },
                    Suggestions = new[] { UiStrings.DKN(), UiStrings.DOW(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BrW(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.Brw(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jZh(), UiStrings.jZI(), UiStrings.jZi(), UiStrings.jZJ(), UiStrings.jZj(), UiStrings.jZK(), UiStrings.jZk(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.Brx()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jZL(),
                    Title = UiStrings.Bry(),
                    Phrases = new[] { UiStrings.jZl(), UiStrings.jZM(), UiStrings.CBU(), UiStrings.jZm(), UiStrings.jZN(), UiStrings.jZn() },
                    Keywords = new[] { UiStrings.aRl(), UiStrings.jZO(), UiStrings.jZo(), UiStrings.bxI(), UiStrings.jZP(), UiStrings.jZp(), UiStrings.jZQ(), UiStrings.jZq() },
                    Suggestions = new[] { UiStrings.FyC(), UiStrings.Fyc(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.Bry(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.BrZ(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jZR(), UiStrings.jZr(), UiStrings.jZS(), UiStrings.jZs(), UiStrings.jZT(), UiStrings.jZt(), UiStrings.jZU(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.BSA()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jZu(),
                    Title = UiStrings.BSB(),
                    Phrases = new[] { UiStrings.inE(), UiStrings.jZV(), UiStrings.jZv(), UiStrings.CnF(), UiStrings.ClL(), UiStrings.jZW() },
                    Keywords = new[] { UiStrings.inE(), UiStrings.jZw(), UiStrings.ClL(), UiStrings.jZX(), UiStrings.jZx(), UiStrings.CnD(), UiStrings.jZY() },
                    Suggestions = new[] { UiStrings.FRI(), UiStrings.jtN(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BSB(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.BSb(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jZy(), UiStrings.jZZ(), UiStrings.jZz(), UiStrings.jzA(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.BSc()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jza(),
                    Title = UiStrings.BSd(),
                    Phrases = new[] { UiStrings.jzB(), UiStrings.jzb(), UiStrings.jzC(), UiStrings.jzc(), UiStrings.jzD() },
                    Keywords = new[] { UiStrings.jzd(), UiStrings.jzE(), UiStrings.jze(), UiStrings.jzc(), UiStrings.jzF(), UiStrings.jzf() },
                    Suggestions = new[] { UiStrings.BOW(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BSd(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.BSE(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jzG(), UiStrings.jzg(), UiStrings.jzH(), UiStrings.jzh(), UiStrings.jzI(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.BSF()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jzi(),
                    Title = UiStrings.BSG(),
                    Phrases = new[] { UiStrings.jYO(), UiStrings.jzJ(), UiStrings.dVA(), UiStrings.jzj(), UiStrings.jzK() },
                    Keywords = new[] { UiStrings.jYq(), UiStrings.jzk(), UiStrings.CPL(), UiStrings.jzL(), UiStrings.jzl() },
                    Suggestions = new[] { UiStrings.aIh(), UiStrings.aNW(), UiStrings.aiT() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.BSG(), UiStrings.EmptyValueText(), UiStrings.jPm(), UiStrings.BSg(), UiStrings.EmptyValueText(), UiStrings.jPd(), UiStrings.jzM(), UiStrings.jzm(), UiStrings.jzN(), UiStrings.jzn(), UiStrings.EmptyValueText(), UiStrings.jOn(), UiStrings.BSh()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jzO(),
                    Title = UiStrings.Fjd(),
                    Phrases = new[] { UiStrings.FMY(), UiStrings.FMz(), UiStrings.jzo(), UiStrings.jzP(), UiStrings.jzp(), UiStrings.jzQ(), UiStrings.jzq() },
                    Keywords = new[] { UiStrings.jFE(), UiStrings.FMy(), UiStrings.jzR(), UiStrings.jzr(), UiStrings.jzS(), UiStrings.jzs(), UiStrings.jzT(), UiStrings.amh() },
                    Suggestions = new[] { UiStrings.DKN(), UiStrings.FMk(), UiStrings.Fyd() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.jzt(), UiStrings.EmptyValueText(), UiStrings.jri(), UiStrings.jzU(), UiStrings.EmptyValueText(), UiStrings.jzu(), UiStrings.jzV(), UiStrings.jzv(), UiStrings.jzW(), UiStrings.jzw()
                    })
                },
                new DaqiqKnowledgeTopic
                {
                    Key = UiStrings.jzX(),
                    Title = UiStrings.FjE(),
                    Phrases = new[] { UiStrings.jzx(), UiStrings.jzY(), UiStrings.jzy(), UiStrings.jzZ(), UiStrings.jzz(), UiStrings.KAA(), UiStrings.KAa() },
                    Keywords = new[] { UiStrings.KAB(), UiStrings.KAb(), UiStrings.KAA(), UiStrings.KAC(), UiStrings.DTy(), UiStrings.KAc() },
                    Suggestions = new[] { UiStrings.DKN(), UiStrings.ahD(), UiStrings.DOW() },
                    Body = string.Join(Environment.NewLine, new[]{
                        UiStrings.KAD(), UiStrings.EmptyValueText(), UiStrings.KAd(), UiStrings.KAE(), UiStrings.KAe(), UiStrings.KAF(), UiStrings.KAf()
                    })
                },
            };
        }
    }
}
