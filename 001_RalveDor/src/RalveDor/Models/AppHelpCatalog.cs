/*
 * Holds the application's help topics in one static lookup table, each topic pairing a key with a
 * title, a category, a short description, steps and owner tips, all taken from calls on UiStrings.
 * The table is built once, when the class is first touched, and then shared by every caller for
 * the life of the process. Get answers a single topic by its exact key, and GetByCategory lists
 * every topic of one category sorted by title. Both methods only read the table, so nothing has to
 * be called first beyond loading the class.
 */
using System.Collections.Generic;
using System.Linq;
using UiStrings = Localization2.UiStrings;

namespace RalveDor.Models
{
    /// <summary>
    /// قاعدة بيانات معلومات المساعدة للتطبيق
    /// </summary>
    public static class AppHelpCatalog
    {
        /// <summary>
        /// Built by a collection initializer, which runs Add once per entry when the type is
        /// initialized, so every key must be non-null and distinct: a repeated key or a null key
        /// throws there, and the failure surfaces as a TypeInitializationException on first use of
        /// the class, making Get and GetByCategory unusable. Each entry repeats the same UiStrings
        /// call as both the dictionary key and its Key property, so a new entry must use one call
        /// in both places or Get will return a topic whose Key differs from the lookup key. The
        /// strings are read only once, at initialization, and kept from then on. The default string
        /// comparer makes lookups ordinal and case-sensitive. Readonly only fixes the field itself;
        /// the dictionary's contents can still be changed by code holding it.
        /// </summary>
        public static readonly Dictionary<string, AppHelpTopicInfo> Items = new Dictionary<string, AppHelpTopicInfo>
        {
            {
                UiStrings.BmP(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BmP(),
                    Title = UiStrings.Bmp(),
                    Category = AppHelpCategory.GettingStarted,
                    ShortDescription = UiStrings.BmQ(),
                    Steps = UiStrings.Bmq(),
                    TipsForOwner = UiStrings.BmR()
                }
            },
            {
                UiStrings.Bmr(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bmr(),
                    Title = UiStrings.BmS(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.Bms(),
                    Steps = UiStrings.BmT(),
                    TipsForOwner = UiStrings.Bmt()
                }
            },
            {
                UiStrings.BmU(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BmU(),
                    Title = UiStrings.Bmu(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BmV(),
                    Steps = UiStrings.Bmv(),
                    TipsForOwner = UiStrings.BmW()
                }
            },
            {
                UiStrings.Bmw(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bmw(),
                    Title = UiStrings.aIj(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.BmX(),
                    Steps = UiStrings.Bmx(),
                    TipsForOwner = UiStrings.BmY()
                }
            },
            {
                UiStrings.Bmy(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bmy(),
                    Title = UiStrings.BmZ(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.Bmz(),
                    Steps = UiStrings.BNA(),
                    TipsForOwner = UiStrings.BNa()
                }
            },
            {
                UiStrings.BNB(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNB(),
                    Title = UiStrings.BNb(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BNC(),
                    Steps = UiStrings.BNc(),
                    TipsForOwner = UiStrings.BND()
                }
            },
            {
                UiStrings.BNd(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNd(),
                    Title = UiStrings.BNE(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.BNe(),
                    Steps = UiStrings.BNF(),
                    TipsForOwner = UiStrings.BNf()
                }
            },
            {
                UiStrings.BNG(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNG(),
                    Title = UiStrings.BNg(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BNH(),
                    Steps = UiStrings.BNh(),
                    TipsForOwner = UiStrings.BNI()
                }
            },
            {
                UiStrings.BNi(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNi(),
                    Title = UiStrings.BNJ(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BNj(),
                    Steps = UiStrings.BNK(),
                    TipsForOwner = UiStrings.BNk()
                }
            },
            {
                UiStrings.BNL(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNL(),
                    Title = UiStrings.BNl(),
                    Category = AppHelpCategory.GettingStarted,
                    ShortDescription = UiStrings.BNM(),
                    Steps = UiStrings.BNm(),
                    TipsForOwner = UiStrings.BNN()
                }
            },
            {
                UiStrings.BNn(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNn(),
                    Title = UiStrings.BNO(),
                    Category = AppHelpCategory.Basics,
                    ShortDescription = UiStrings.BNo(),
                    Steps = UiStrings.BNP(),
                    TipsForOwner = UiStrings.BNp()
                }
            },
            {
                UiStrings.BNQ(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNQ(),
                    Title = UiStrings.BNq(),
                    Category = AppHelpCategory.Basics,
                    ShortDescription = UiStrings.BNR(),
                    Steps = UiStrings.BNr(),
                    TipsForOwner = UiStrings.BNS()
                }
            },
            {
                UiStrings.BNs(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNs(),
                    Title = UiStrings.BNT(),
                    Category = AppHelpCategory.Basics,
                    ShortDescription = UiStrings.BNt(),
                    Steps = UiStrings.BNU(),
                    TipsForOwner = UiStrings.BNu()
                }
            },
            {
                UiStrings.BNV(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNV(),
                    Title = UiStrings.BNv(),
                    Category = AppHelpCategory.Basics,
                    ShortDescription = UiStrings.BNW(),
                    Steps = UiStrings.BNw(),
                    TipsForOwner = UiStrings.BNX()
                }
            },
            {
                UiStrings.BNx(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BNx(),
                    Title = UiStrings.BNY(),
                    Category = AppHelpCategory.ProjectsCostCenters,
                    ShortDescription = UiStrings.BNy(),
                    Steps = UiStrings.BNZ(),
                    TipsForOwner = UiStrings.BNz()
                }
            },
            {
                UiStrings.BnA(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BnA(),
                    Title = UiStrings.Bna(),
                    Category = AppHelpCategory.ProjectsCostCenters,
                    ShortDescription = UiStrings.BnB(),
                    Steps = UiStrings.Bnb(),
                    TipsForOwner = UiStrings.BnC()
                }
            },
            {
                UiStrings.Bnc(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bnc(),
                    Title = UiStrings.BnD(),
                    Category = AppHelpCategory.ProjectsCostCenters,
                    ShortDescription = UiStrings.Bnd(),
                    Steps = UiStrings.BnE(),
                    TipsForOwner = UiStrings.Bne()
                }
            },
            {
                UiStrings.BnF(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BnF(),
                    Title = UiStrings.Bnf(),
                    Category = AppHelpCategory.ProjectsCostCenters,
                    ShortDescription = UiStrings.BnG(),
                    Steps = UiStrings.Bng(),
                    TipsForOwner = UiStrings.BnH()
                }
            },
            {
                UiStrings.Bnh(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bnh(),
                    Title = UiStrings.BnI(),
                    Category = AppHelpCategory.ProjectsCostCenters,
                    ShortDescription = UiStrings.Bni(),
                    Steps = UiStrings.BnJ(),
                    TipsForOwner = UiStrings.Bnj()
                }
            },
            {
                UiStrings.BnK(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BnK(),
                    Title = UiStrings.Bnk(),
                    Category = AppHelpCategory.ProjectsCostCenters,
                    ShortDescription = UiStrings.BnL(),
                    Steps = UiStrings.Bnl(),
                    TipsForOwner = UiStrings.BnM()
                }
            },
            {
                UiStrings.Bnm(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bnm(),
                    Title = UiStrings.BnN(),
                    Category = AppHelpCategory.ProjectsCostCenters,
                    ShortDescription = UiStrings.Bnn(),
                    Steps = UiStrings.BnO(),
                    TipsForOwner = UiStrings.Bno()
                }
            },
            {
                UiStrings.BnP(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BnP(),
                    Title = UiStrings.Bnp(),
                    Category = AppHelpCategory.ProjectsCostCenters,
                    ShortDescription = UiStrings.BnQ(),
                    Steps = UiStrings.Bnq(),
                    TipsForOwner = UiStrings.BnR()
                }
            },
            {
                UiStrings.Bnr(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bnr(),
                    Title = UiStrings.BnS(),
                    Category = AppHelpCategory.ProjectsCostCenters,
                    ShortDescription = UiStrings.Bns(),
                    Steps = UiStrings.BnT(),
                    TipsForOwner = UiStrings.Bnt()
                }
            },
            {
                UiStrings.BnU(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BnU(),
                    Title = UiStrings.Bnu(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BnV(),
                    Steps = UiStrings.Bnv(),
                    TipsForOwner = UiStrings.BnW()
                }
            },
            {
                UiStrings.Bnw(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bnw(),
                    Title = UiStrings.BnX(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.Bnx(),
                    Steps = UiStrings.BnY(),
                    TipsForOwner = UiStrings.Bny()
                }
            },
            {
                UiStrings.BnZ(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BnZ(),
                    Title = UiStrings.Bnz(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BOA(),
                    Steps = UiStrings.BOa(),
                    TipsForOwner = UiStrings.BOB()
                }
            },
            {
                UiStrings.BOb(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOb(),
                    Title = UiStrings.BOC(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BOc(),
                    Steps = UiStrings.BOD(),
                    TipsForOwner = UiStrings.BOd()
                }
            },
            {
                UiStrings.BOE(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOE(),
                    Title = UiStrings.BOe(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.BOF(),
                    Steps = UiStrings.BOf(),
                    TipsForOwner = UiStrings.BOG()
                }
            },
            {
                UiStrings.BOg(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOg(),
                    Title = UiStrings.BOH(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.BOh(),
                    Steps = UiStrings.BOI(),
                    TipsForOwner = UiStrings.BOi()
                }
            },
            {
                UiStrings.BOJ(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOJ(),
                    Title = UiStrings.BOj(),
                    Category = AppHelpCategory.Purchases,
                    ShortDescription = UiStrings.BOK(),
                    Steps = UiStrings.BOk(),
                    TipsForOwner = UiStrings.BOL()
                }
            },
            {
                UiStrings.BOl(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOl(),
                    Title = UiStrings.BOM(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BOm(),
                    Steps = UiStrings.BON(),
                    TipsForOwner = UiStrings.BOn()
                }
            },
            {
                UiStrings.BOO(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOO(),
                    Title = UiStrings.BOo(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BOP(),
                    Steps = UiStrings.BOp(),
                    TipsForOwner = UiStrings.BOQ()
                }
            },
            {
                UiStrings.BOq(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOq(),
                    Title = UiStrings.BOR(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BOr(),
                    Steps = UiStrings.BOS(),
                    TipsForOwner = UiStrings.BOs()
                }
            },
            {
                UiStrings.BOT(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOT(),
                    Title = UiStrings.BOt(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BOU(),
                    Steps = UiStrings.BOu(),
                    TipsForOwner = UiStrings.BOV()
                }
            },
            {
                UiStrings.BOv(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOv(),
                    Title = UiStrings.BOW(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BOw(),
                    Steps = UiStrings.BOX(),
                    TipsForOwner = UiStrings.BOx()
                }
            },
            {
                UiStrings.BOY(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BOY(),
                    Title = UiStrings.BOy(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BOZ(),
                    Steps = UiStrings.BOz(),
                    TipsForOwner = UiStrings.BoA()
                }
            },
            {
                UiStrings.Boa(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Boa(),
                    Title = UiStrings.BoB(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.Bob(),
                    Steps = UiStrings.BoC(),
                    TipsForOwner = UiStrings.Boc()
                }
            },
            {
                UiStrings.BoD(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BoD(),
                    Title = UiStrings.Bod(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.BoE(),
                    Steps = UiStrings.Boe(),
                    TipsForOwner = UiStrings.BoF()
                }
            },
            {
                UiStrings.Bof(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bof(),
                    Title = UiStrings.BoG(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.Bog(),
                    Steps = UiStrings.BoH(),
                    TipsForOwner = UiStrings.Boh()
                }
            },
            {
                UiStrings.BoI(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BoI(),
                    Title = UiStrings.Boi(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.BoJ(),
                    Steps = UiStrings.Boj(),
                    TipsForOwner = UiStrings.BoK()
                }
            },
            {
                UiStrings.Bok(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bok(),
                    Title = UiStrings.BoL(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.Bol(),
                    Steps = UiStrings.BoM(),
                    TipsForOwner = UiStrings.Bom()
                }
            },
            {
                UiStrings.BoN(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BoN(),
                    Title = UiStrings.Bon(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BoO(),
                    Steps = UiStrings.Boo(),
                    TipsForOwner = UiStrings.BoP()
                }
            },
            {
                UiStrings.Bop(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bop(),
                    Title = UiStrings.BoQ(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.Boq(),
                    Steps = UiStrings.BoR(),
                    TipsForOwner = UiStrings.Bor()
                }
            },
            {
                UiStrings.BoS(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BoS(),
                    Title = UiStrings.Bos(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.BoT(),
                    Steps = UiStrings.Bot(),
                    TipsForOwner = UiStrings.BoU()
                }
            },
            {
                UiStrings.Bou(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bou(),
                    Title = UiStrings.BoV(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.Bov(),
                    Steps = UiStrings.BoW(),
                    TipsForOwner = UiStrings.Bow()
                }
            },
            {
                UiStrings.BoX(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BoX(),
                    Title = UiStrings.Box(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.BoY(),
                    Steps = UiStrings.Boy(),
                    TipsForOwner = UiStrings.BoZ()
                }
            },
            {
                UiStrings.Boz(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Boz(),
                    Title = UiStrings.BPA(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPa(),
                    Steps = UiStrings.BPB(),
                    TipsForOwner = UiStrings.BPb()
                }
            },
            {
                UiStrings.BPC(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPC(),
                    Title = UiStrings.BPc(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPD(),
                    Steps = UiStrings.BPd(),
                    TipsForOwner = UiStrings.BPE()
                }
            },
            {
                UiStrings.BPe(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPe(),
                    Title = UiStrings.BPF(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPf(),
                    Steps = UiStrings.BPG(),
                    TipsForOwner = UiStrings.BPg()
                }
            },
            {
                UiStrings.BPH(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPH(),
                    Title = UiStrings.BPh(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPI(),
                    Steps = UiStrings.BPi(),
                    TipsForOwner = UiStrings.BPJ()
                }
            },
            {
                UiStrings.BPj(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPj(),
                    Title = UiStrings.BPK(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPk(),
                    Steps = UiStrings.BPL(),
                    TipsForOwner = UiStrings.BPl()
                }
            },
            {
                UiStrings.BPM(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPM(),
                    Title = UiStrings.BPm(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPN(),
                    Steps = UiStrings.BPn(),
                    TipsForOwner = UiStrings.BPO()
                }
            },
            {
                UiStrings.BPo(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPo(),
                    Title = UiStrings.akI(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPP(),
                    Steps = UiStrings.BPp(),
                    TipsForOwner = UiStrings.BPQ()
                }
            },
            {
                UiStrings.BPq(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPq(),
                    Title = UiStrings.BPR(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPr(),
                    Steps = UiStrings.BPS(),
                    TipsForOwner = UiStrings.BPs()
                }
            },
            {
                UiStrings.BPT(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPT(),
                    Title = UiStrings.BPt(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPU(),
                    Steps = UiStrings.BPu(),
                    TipsForOwner = UiStrings.BPV()
                }
            },
            {
                UiStrings.BPv(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPv(),
                    Title = UiStrings.BPW(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPw(),
                    Steps = UiStrings.BPX(),
                    TipsForOwner = UiStrings.BPx()
                }
            },
            {
                UiStrings.BPY(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BPY(),
                    Title = UiStrings.BPy(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BPZ(),
                    Steps = UiStrings.BPz(),
                    TipsForOwner = UiStrings.BpA()
                }
            },
            {
                UiStrings.Bpa(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bpa(),
                    Title = UiStrings.BpB(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.Bpb(),
                    Steps = UiStrings.BpC(),
                    TipsForOwner = UiStrings.Bpc()
                }
            },
            {
                UiStrings.BpD(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BpD(),
                    Title = UiStrings.Bpd(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BpE(),
                    Steps = UiStrings.Bpe(),
                    TipsForOwner = UiStrings.BpF()
                }
            },
            {
                UiStrings.Bpf(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bpf(),
                    Title = UiStrings.BpG(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.Bpg(),
                    Steps = UiStrings.BpH(),
                    TipsForOwner = UiStrings.Bph()
                }
            },
            {
                UiStrings.BpI(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BpI(),
                    Title = UiStrings.Bpi(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BpJ(),
                    Steps = UiStrings.Bpj(),
                    TipsForOwner = UiStrings.BpK()
                }
            },
            {
                UiStrings.Bpk(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bpk(),
                    Title = UiStrings.BpL(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.Bpl(),
                    Steps = UiStrings.BpM(),
                    TipsForOwner = UiStrings.Bpm()
                }
            },
            {
                UiStrings.BpN(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BpN(),
                    Title = UiStrings.Bpn(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.BpO(),
                    Steps = UiStrings.Bpo(),
                    TipsForOwner = UiStrings.BpP()
                }
            },
            {
                UiStrings.Bpp(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bpp(),
                    Title = UiStrings.BpQ(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.Bpq(),
                    Steps = UiStrings.BpR(),
                    TipsForOwner = UiStrings.Bpr()
                }
            },
            {
                UiStrings.BpS(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BpS(),
                    Title = UiStrings.Bps(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.BpT(),
                    Steps = UiStrings.Bpt(),
                    TipsForOwner = UiStrings.BpU()
                }
            },
            {
                UiStrings.Bpu(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bpu(),
                    Title = UiStrings.BpV(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.Bpv(),
                    Steps = UiStrings.BpW(),
                    TipsForOwner = UiStrings.Bpw()
                }
            },
            {
                UiStrings.BpX(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BpX(),
                    Title = UiStrings.Bpx(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BpY(),
                    Steps = UiStrings.Bpy(),
                    TipsForOwner = UiStrings.BpZ()
                }
            },
            {
                UiStrings.Bpz(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bpz(),
                    Title = UiStrings.BQA(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BQa(),
                    Steps = UiStrings.BQB(),
                    TipsForOwner = UiStrings.BQb()
                }
            },
            {
                UiStrings.BQC(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQC(),
                    Title = UiStrings.BQc(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BQD(),
                    Steps = UiStrings.BQd(),
                    TipsForOwner = UiStrings.BQE()
                }
            },
            {
                UiStrings.BQe(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQe(),
                    Title = UiStrings.BQF(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BQf(),
                    Steps = UiStrings.BQG(),
                    TipsForOwner = UiStrings.BQg()
                }
            },
            {
                UiStrings.BQH(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQH(),
                    Title = UiStrings.BQh(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BQI(),
                    Steps = UiStrings.BQi(),
                    TipsForOwner = UiStrings.BQJ()
                }
            },
            {
                UiStrings.BQj(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQj(),
                    Title = UiStrings.BQK(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BQk(),
                    Steps = UiStrings.BQL(),
                    TipsForOwner = UiStrings.BQl()
                }
            },
            {
                UiStrings.BQM(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQM(),
                    Title = UiStrings.BQm(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BQN(),
                    Steps = UiStrings.BQn(),
                    TipsForOwner = UiStrings.BQO()
                }
            },
            {
                UiStrings.BQo(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQo(),
                    Title = UiStrings.BQP(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BQp(),
                    Steps = UiStrings.BQQ(),
                    TipsForOwner = UiStrings.BQq()
                }
            },
            {
                UiStrings.BQR(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQR(),
                    Title = UiStrings.BQr(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BQS(),
                    Steps = UiStrings.BQs(),
                    TipsForOwner = UiStrings.BQT()
                }
            },
            {
                UiStrings.BQt(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQt(),
                    Title = UiStrings.BQU(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BQu(),
                    Steps = UiStrings.BQV(),
                    TipsForOwner = UiStrings.BQv()
                }
            },
            {
                UiStrings.BQW(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQW(),
                    Title = UiStrings.BQw(),
                    Category = AppHelpCategory.GettingStarted,
                    ShortDescription = UiStrings.BQX(),
                    Steps = UiStrings.BQx(),
                    TipsForOwner = UiStrings.BQY()
                }
            },
            {
                UiStrings.BQy(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BQy(),
                    Title = UiStrings.BQZ(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.BQz(),
                    Steps = UiStrings.BqA(),
                    TipsForOwner = UiStrings.Bqa()
                }
            },
            {
                UiStrings.BqB(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BqB(),
                    Title = UiStrings.Bqb(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.BqC(),
                    Steps = UiStrings.Bqc(),
                    TipsForOwner = UiStrings.BqD()
                }
            },
            {
                UiStrings.Bqd(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bqd(),
                    Title = UiStrings.BqE(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.Bqe(),
                    Steps = UiStrings.BqF(),
                    TipsForOwner = UiStrings.Bqf()
                }
            },
            {
                UiStrings.BqG(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BqG(),
                    Title = UiStrings.Bqg(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BqH(),
                    Steps = UiStrings.Bqh(),
                    TipsForOwner = UiStrings.BqI()
                }
            },
            {
                UiStrings.Bqi(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bqi(),
                    Title = UiStrings.BqJ(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.Bqj(),
                    Steps = UiStrings.BqK(),
                    TipsForOwner = UiStrings.Bqk()
                }
            },
            {
                UiStrings.BqL(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BqL(),
                    Title = UiStrings.Bql(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BqM(),
                    Steps = UiStrings.Bqm(),
                    TipsForOwner = UiStrings.BqN()
                }
            },
            {
                UiStrings.Bqn(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bqn(),
                    Title = UiStrings.BqO(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.Bqo(),
                    Steps = UiStrings.BqP(),
                    TipsForOwner = UiStrings.Bqp()
                }
            },
            {
                UiStrings.BqQ(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BqQ(),
                    Title = UiStrings.Bqq(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BqR(),
                    Steps = UiStrings.Bqr(),
                    TipsForOwner = UiStrings.BqS()
                }
            },
            {
                UiStrings.Bqs(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bqs(),
                    Title = UiStrings.BqT(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.Bqt(),
                    Steps = UiStrings.BqU(),
                    TipsForOwner = UiStrings.Bqu()
                }
            },
            {
                UiStrings.BqV(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BqV(),
                    Title = UiStrings.Bqv(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BqW(),
                    Steps = UiStrings.Bqw(),
                    TipsForOwner = UiStrings.BqX()
                }
            },
            {
                UiStrings.Bqx(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Bqx(),
                    Title = UiStrings.BqY(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.Bqy(),
                    Steps = UiStrings.BqZ(),
                    TipsForOwner = UiStrings.Bqz()
                }
            },
            {
                UiStrings.BRA(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRA(),
                    Title = UiStrings.BRa(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BRB(),
                    Steps = UiStrings.BRb(),
                    TipsForOwner = UiStrings.BRC()
                }
            },
            {
                UiStrings.BRc(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRc(),
                    Title = UiStrings.BRD(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BRd(),
                    Steps = UiStrings.BRE(),
                    TipsForOwner = UiStrings.BRe()
                }
            },
            {
                UiStrings.BRF(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRF(),
                    Title = UiStrings.BRf(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BRG(),
                    Steps = UiStrings.BRg(),
                    TipsForOwner = UiStrings.BRH()
                }
            },
            {
                UiStrings.BRh(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRh(),
                    Title = UiStrings.BRI(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BRi(),
                    Steps = UiStrings.BRJ(),
                    TipsForOwner = UiStrings.BRj()
                }
            },
            {
                UiStrings.BRK(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRK(),
                    Title = UiStrings.BRk(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BRL(),
                    Steps = UiStrings.BRl(),
                    TipsForOwner = UiStrings.BRM()
                }
            },
            {
                UiStrings.BRm(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRm(),
                    Title = UiStrings.BRN(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BRn(),
                    Steps = UiStrings.BRO(),
                    TipsForOwner = UiStrings.BRo()
                }
            },
            {
                UiStrings.BRP(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRP(),
                    Title = UiStrings.BRp(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BRQ(),
                    Steps = UiStrings.BRq(),
                    TipsForOwner = UiStrings.BRR()
                }
            },
            {
                UiStrings.BRr(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRr(),
                    Title = UiStrings.BRS(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BRs(),
                    Steps = UiStrings.BRT(),
                    TipsForOwner = UiStrings.BRt()
                }
            },
            {
                UiStrings.BRU(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRU(),
                    Title = UiStrings.BRu(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BRV(),
                    Steps = UiStrings.BRv(),
                    TipsForOwner = UiStrings.BRW()
                }
            },
            {
                UiStrings.BRw(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRw(),
                    Title = UiStrings.BRX(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BRx(),
                    Steps = UiStrings.BRY(),
                    TipsForOwner = UiStrings.BRy()
                }
            },
            {
                UiStrings.BRZ(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BRZ(),
                    Title = UiStrings.BRz(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BrA(),
                    Steps = UiStrings.Bra(),
                    TipsForOwner = UiStrings.BrB()
                }
            },
            {
                UiStrings.Brb(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Brb(),
                    Title = UiStrings.BrC(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.Brc(),
                    Steps = UiStrings.BrD(),
                    TipsForOwner = UiStrings.Brd()
                }
            },
            {
                UiStrings.BrE(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BrE(),
                    Title = UiStrings.Bre(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BrF(),
                    Steps = UiStrings.Brf(),
                    TipsForOwner = UiStrings.BrG()
                }
            },
            {
                UiStrings.Brg(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Brg(),
                    Title = UiStrings.BrH(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.Brh(),
                    Steps = UiStrings.BrI(),
                    TipsForOwner = UiStrings.Bri()
                }
            },
            {
                UiStrings.BrJ(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BrJ(),
                    Title = UiStrings.Brj(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BrK(),
                    Steps = UiStrings.Brk(),
                    TipsForOwner = UiStrings.BrL()
                }
            },
            {
                UiStrings.Brl(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Brl(),
                    Title = UiStrings.BrM(),
                    Category = AppHelpCategory.HomeTabQuickActions,
                    ShortDescription = UiStrings.Brm(),
                    Steps = UiStrings.BrN(),
                    TipsForOwner = UiStrings.Brn()
                }
            },
            {
                UiStrings.BrO(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BrO(),
                    Title = UiStrings.Bro(),
                    Category = AppHelpCategory.HomeTabQuickActions,
                    ShortDescription = UiStrings.BrP(),
                    Steps = UiStrings.Brp(),
                    TipsForOwner = UiStrings.BrQ()
                }
            },
            {
                UiStrings.Brq(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Brq(),
                    Title = UiStrings.BrR(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.Brr(),
                    Steps = UiStrings.BrS(),
                    TipsForOwner = UiStrings.Brs()
                }
            },
            {
                UiStrings.BrT(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BrT(),
                    Title = UiStrings.Brt(),
                    Category = AppHelpCategory.Basics,
                    ShortDescription = UiStrings.BrU(),
                    Steps = UiStrings.Bru(),
                    TipsForOwner = UiStrings.BrV()
                }
            },
            {
                UiStrings.Brv(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.Brv(),
                    Title = UiStrings.BrW(),
                    Category = AppHelpCategory.Reports,
                    ShortDescription = UiStrings.Brw(),
                    Steps = UiStrings.BrX(),
                    TipsForOwner = UiStrings.Brx()
                }
            },
            {
                UiStrings.BrY(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BrY(),
                    Title = UiStrings.Bry(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BrZ(),
                    Steps = UiStrings.Brz(),
                    TipsForOwner = UiStrings.BSA()
                }
            },
            {
                UiStrings.BSa(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSa(),
                    Title = UiStrings.BSB(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BSb(),
                    Steps = UiStrings.BSC(),
                    TipsForOwner = UiStrings.BSc()
                }
            },
            {
                UiStrings.BSD(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSD(),
                    Title = UiStrings.BSd(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BSE(),
                    Steps = UiStrings.BSe(),
                    TipsForOwner = UiStrings.BSF()
                }
            },
            {
                UiStrings.BSf(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSf(),
                    Title = UiStrings.BSG(),
                    Category = AppHelpCategory.AdvancedAccounting,
                    ShortDescription = UiStrings.BSg(),
                    Steps = UiStrings.BSH(),
                    TipsForOwner = UiStrings.BSh()
                }
            },
            {
                UiStrings.BSI(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSI(),
                    Title = UiStrings.BSi(),
                    Category = AppHelpCategory.ItemsInventory,
                    ShortDescription = UiStrings.BSJ(),
                    Steps = UiStrings.BSj(),
                    TipsForOwner = UiStrings.BSK()
                }
            },
            {
                UiStrings.BSk(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSk(),
                    Title = UiStrings.BSL(),
                    Category = AppHelpCategory.SalesInvoices,
                    ShortDescription = UiStrings.BSl(),
                    Steps = UiStrings.BSM(),
                    TipsForOwner = UiStrings.BSm()
                }
            },
            {
                UiStrings.BSN(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSN(),
                    Title = UiStrings.BSn(),
                    Category = AppHelpCategory.Maintenance,
                    ShortDescription = UiStrings.BSO(),
                    Steps = UiStrings.BSo(),
                    TipsForOwner = UiStrings.BSP()
                }
            },
            {
                UiStrings.BSp(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSp(),
                    Title = UiStrings.BSQ(),
                    Category = AppHelpCategory.HomeTabQuickActions,
                    ShortDescription = UiStrings.BSq(),
                    Steps = UiStrings.BSR(),
                    TipsForOwner = UiStrings.BSr()
                }
            },
            {
                UiStrings.BSS(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSS(),
                    Title = UiStrings.BSs(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BST(),
                    Steps = UiStrings.BSt(),
                    TipsForOwner = UiStrings.BSU()
                }
            },
            {
                UiStrings.BSu(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSu(),
                    Title = UiStrings.BSV(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BSv(),
                    Steps = UiStrings.BSW(),
                    TipsForOwner = UiStrings.BSw()
                }
            },
            {
                UiStrings.BSX(),
                new AppHelpTopicInfo
                {
                    Key = UiStrings.BSX(),
                    Title = UiStrings.BSx(),
                    Category = AppHelpCategory.Accounts,
                    ShortDescription = UiStrings.BSY(),
                    Steps = UiStrings.BSy(),
                    TipsForOwner = UiStrings.BSZ()
                }
            },
        };

        /// <summary>
        /// الحصول على معلومات موضوع المساعدة حسب المفتاح
        /// </summary>
        public static AppHelpTopicInfo Get(string key)
        {
            // Returns null for a null or empty key before the lookup, because TryGetValue throws
            // ArgumentNullException on a null key; the empty case is treated the same way, so
            // callers get one "no topic" answer for both.
            if (string.IsNullOrEmpty(key)) return null;
            // TryGetValue is used rather than the indexer, so an unknown key does not throw
            // KeyNotFoundException; on a miss the out variable is set to the default for the class
            // type, which is null, and the returned bool is not needed.
            Items.TryGetValue(key, out var info);
            // The result is the shared instance stored in the table, not a copy, so any change a
            // caller makes to its properties is seen by every later Get and GetByCategory. The
            // result is null both for a null or empty key and for a key that is not in the table,
            // e.g. a key differing from a stored one only in letter case.
            return info;
        }

        /// <summary>
        /// الحصول على قائمة مواضيع معينة حسب الفئة
        /// </summary>
        public static IEnumerable<AppHelpTopicInfo> GetByCategory(AppHelpCategory category)
        {
            // The query is deferred: nothing is filtered or sorted until the caller enumerates it,
            // and each enumeration runs the filter and sort again over the current table contents,
            // so changing the dictionary while the result is being enumerated throws
            // InvalidOperationException. A category with no topics yields an empty sequence, never
            // null. OrderBy uses the default string comparer, which is culture-sensitive, so the
            // order of titles can follow the current culture; it is a stable sort, so topics with
            // equal titles keep their order from the dictionary's enumeration. A null Title sorts
            // before every non-null title.
            return Items.Values.Where(x => x.Category == category).OrderBy(x => x.Title);
        }
    }
}
