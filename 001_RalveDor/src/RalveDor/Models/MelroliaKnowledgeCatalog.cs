/*
 * Supplies fixed catalog text and contact records and assembles them into two multi-line messages
 * for display. Every public property is expression-bodied, so each read builds a new array or
 * contact object rather than handing out a shared instance. BuildAboutMessage and
 * BuildSupportMessage read those properties in a fixed order, append headings and "- " bullet
 * lines to a StringBuilder, and trim trailing whitespace before returning. AppendBullets is the
 * shared helper that turns a string list into bullet lines, skipping blank entries. No state is
 * kept between calls, so the two builders can be called in any order and any number of times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace RalveDor.Models
{
    public static class MelroliaKnowledgeCatalog
    {
        /// <summary>
        /// Interpolated into the first heading line of BuildAboutMessage; the getter returns the
        /// same literal on every read.
        /// </summary>
        public static string ProductName => "\u062f\u0642\u064a\u0642 \u0643\u064aو";

        /// <summary>
        /// Each read allocates a new five-element array, so a caller that casts the result back to
        /// string[] and edits it changes only its own copy. BuildAboutMessage passes this list to
        /// AppendBullets, which trims each entry and drops blank ones.
        /// </summary>
        public static IReadOnlyList<string> CoreCapabilities => new[]
        {
            "\u0625\u062f\u0627\u0631\u0629 \u0627\u0644\u0637\u0644\u0628\u064a\u0627\u062a \u0648\u0627\u0644\u0645\u0628\u064a\u0639\u0627\u062a \u0648\u0627\u0644\u0645\u0648\u0631\u062f\u064a\u0646 \u0648\u0627\u0644\u0623\u062f\u0648\u064a\u0629 \u0648\u0627\u0644\u0639\u0645\u0644\u0627\u0621.",
            "\u0645\u0639\u0627\u0644\u062c\u0629 \u0627\u0644\u0639\u0645\u0644\u064a\u0627\u062a \u0627\u0644\u062a\u062c\u0627\u0631\u064a\u0629 \u0627\u0644\u062a\u064a \u062a\u0646\u0641\u0630\u0647\u0627 \u0627\u0644\u0634\u0631\u0643\u0629.",
            "\u062a\u0633\u062c\u064a\u0644 \u0627\u0644\u0642\u064a\u0648\u062f \u0627\u0644\u0645\u062d\u0627\u0633\u0628\u064a\u0629 \u0627\u0644\u0646\u0627\u062a\u062c\u0629 \u0639\u0646 \u0643\u0644 \u0639\u0645\u0644\u064a\u0629 \u0628\u0634\u0643\u0644 \u0645\u062a\u0643\u0627\u0645\u0644.",
            "\u0625\u0639\u062f\u0627\u062f \u0627\u0644\u062a\u0642\u0627\u0631\u064a\u0631 \u0627\u0644\u062a\u0634\u063a\u064a\u0644\u064a\u0629 \u0648\u0627\u0644\u0645\u0627\u0644\u064a\u0629 \u0627\u0644\u0623\u0633\u0627\u0633\u064a\u0629.",
            "\u0631\u0628\u0637 \u0627\u0644\u0623\u0642\u0633\u0627\u0645 \u0627\u0644\u0645\u062e\u062a\u0644\u0641\u0629 \u062f\u0627\u062e\u0644 \u0627\u0644\u0646\u0638\u0627\u0645 \u0627\u0644\u0648\u0627\u062d\u062f."
        };

        /// <summary>
        /// Five entries, rendered as bullets in BuildAboutMessage directly after the core
        /// capabilities section; the first entry is printed as an ordinary bullet like the others.
        /// </summary>
        public static IReadOnlyList<string> KeyFeatures => new[]
        {
            "\u0645\u0646 \u0623\u0647\u0645 \u0627\u0644\u0645\u0645\u064a\u0632\u0627\u062a \u0627\u0644\u062a\u064a \u064a\u062a\u0645\u064a\u0632 \u0628\u0647\u0627 \u0646\u0638\u0627\u0645 \u062f\u0642\u064a\u0642 \u0643\u064aو:",
            "\u0627\u0644\u062a\u0643\u0627\u0645\u0644 \u0628\u064a\u0646 \u0627\u0644\u0623\u0642\u0633\u0627\u0645: \u0627\u0644\u062d\u0633\u0627\u0628\u0627\u062a\u060c \u0627\u0644\u0623\u0635\u0646\u0627\u0641\u060c \u0627\u0644\u0645\u0646\u062a\u062c\u0627\u062a\u060c \u0627\u0644\u0645\u0648\u0631\u062f\u064a\u0646\u060c \u0627\u0644\u0639\u0645\u0644\u0627\u0621\u060c \u0627\u0644\u0645\u0628\u064a\u0639\u0627\u062a\u060c \u0627\u0644\u0645\u0634\u062a\u0631\u064a\u0627\u062a\u060c \u0627\u0644\u0642\u064a\u0648\u062f\u060c \u0627\u0644\u062e\u0632\u0627\u0626\u0646\u060c \u0627\u0644\u0645\u0648\u0638\u0641\u064a\u0646\u060c \u0627\u0644\u0625\u062f\u0627\u0631\u0629\u060c \u0627\u0644\u0635\u064a\u062a\u0644\u0629\u060c \u0627\u0644\u062a\u0642\u0627\u0631\u064a\u0631 \u0648\u0627\u0644\u062a\u062d\u0627\u0644\u064a\u0644.",
            "\u0631\u0628\u0637 \u062a\u0644\u0642\u0627\u0626\u064a \u0644\u0643\u0627\u0641\u0629 \u0627\u0644\u0639\u0645\u0644\u064a\u0627\u062a \u0627\u0644\u062a\u062c\u0627\u0631\u064a\u0629 \u0627\u0644\u062a\u064a \u064a\u062a\u0645 \u0625\u0646\u0634\u0627\u0624\u0647\u0627 \u0623\u062b\u0646\u0627\u0621 \u0627\u0644\u062a\u0634\u063a\u064a\u0644\u061b \u0645\u062b\u0644: \u0627\u0644\u0645\u0628\u064a\u0639\u0627\u062a\u060c \u0627\u0644\u0645\u0634\u062a\u0631\u064a\u0627\u062a\u060c \u0627\u0644\u0635\u064a\u062a\u0644\u0629\u060c \u0627\u0644\u062a\u0633\u0648\u064a\u0627\u062a\u060c \u0627\u0644\u0645\u0631\u062a\u062c\u0639\u060c \u0627\u0644\u062a\u0648\u0631\u064a\u062f\u060c \u0627\u0644\u062a\u0634\u063a\u064a\u0644 \u0648\u063a\u064a\u0631\u0647\u0627.",
            "\u062a\u0633\u062c\u064a\u0644 \u062a\u0644\u0642\u0627\u0626\u064a \u0644\u0644\u0642\u064a\u0648\u062f \u0627\u0644\u0645\u062d\u0627\u0633\u0628\u064a\u0629 \u0627\u0644\u062f\u0627\u0627\u0626\u0646\u0629 \u0648\u0627\u0644\u0645\u062f\u064a\u0646\u0629 \u0648\u0627\u0644\u0623\u0631\u0635\u062f\u0629 \u0627\u0644\u0645\u0631\u062a\u0628\u0637\u0629 \u0628\u0643\u0644 \u0639\u0645\u0644\u064a\u0629 \u0647\u064a \u0623\u062d\u062f \u0623\u0647\u0645 \u0627\u0644\u0623\u0647\u062f\u0627\u0641 \u0627\u0644\u062a\u0642\u0646\u064a\u0629 \u0627\u0644\u062a\u064a \u064a\u0642\u0648\u0645 \u0639\u0644\u064a\u0647\u0627 \u0627\u0644\u0646\u0638\u0627\u0645.",
            "\u064a\u0648\u0641\u0631 \u0644\u0644\u0639\u0645\u0644\u0627\u0621 \u0631\u0633\u0627\u0626\u0644 \u0625\u0627\u0628\u0644\u064a\u063a \u0639\u0646 \u0627\u0644\u0623\u062f\u0648\u064a\u0629 \u0625\u0630\u0627 \u0644\u0632\u0645\u0627\u0644\u0645\u0634\u0627\u0631\u0643\u0629."
        };

        /// <summary>
        /// Three entries, printed last among the bullet sections in BuildAboutMessage, after the
        /// accounting principles, even though this property is declared before them.
        /// </summary>
        public static IReadOnlyList<string> VisionPoints => new[]
        {
            "\u0646\u0642\u0648\u0645 \u0628\u062a\u0637\u0648\u064a\u0631 \u0648\u062a\u0645\u0644\u064a\u0643 \u0645\u0634\u0627\u0631\u064a\u0639 \u0631\u0642\u0645\u064a\u0629 \u062a\u062c\u0645\u0639 \u0628\u064a\u0646 \u0627\u0644\u0628\u0633\u0627\u0637\u0629 \u0648\u0627\u0644\u0643\u0641\u0627\u0621\u0629: \u0635\u064a\u062f\u0644\u064aات\u060c \u0645\u0648\u0632\u0639\u064aن\u060c \u0623\u0637\u0628\u0627\u0621\u060c \u0634\u0631\u0643\u0627\u062a \u0623\u062f\u0648\u064a\u0629\u060c \u0645\u062e\u0627\u0632\u0646\u060c \u0645\u063a\u0627\u0632\u0646\u060c \u0623\u0643\u0634\u0646\u062a\u060c \u0634\u0631\u0643\u0627\u062a \u0627\u0644\u0645\u0633\u062a\u0648\u0631\u062f\u0627\u062a\u060c \u062d\u0631\u0643\u0629 \u0633\u064a\u0627\u062d\u064a\u0629\u060c \u0646\u064a\u0631\u0648\u0646\u0647.",
            "\u062f\u0642\u064a\u0642 \u0643\u064aو \u062a\u0638\u0627\u0645 \u0645\u0641\u062a\u0648\u062d \u0642\u0627\u0628\u0644 \u0644\u0644\u0625\u0636\u0627\u0641\u0629 \u0639\u0644\u064a\u0647 \u0644\u062a\u0633\u0647\u064a\u0644 \u0639\u0645\u0644\u0629 \u062a\u0644\u0628\u064a\u0629 \u0637\u0644\u0628\u0627\u062a الحمالين بسهولة واحترافية.",
            "\u0643\u0644 \u0639\u0645\u064a\u0644 \u064a\u0642\u0642\u0648\u0645 \u0644\u0647 \u0645\u0639\u0627\u062f\u0644\u0647 \u0627\u0644\u062d\u0633\u0627\u0628\u064a \u0648\u0627\u0646\u062a \u0647\u0646\u0627 عندنابs \u0646\u0642\u0642\u0648\u0645 \u0628\u0635\u062f\u0642 واخلاص بمحاذاة كل حركه لمساته تجارية."
        };

        /// <summary>
        /// Three entries, printed in BuildAboutMessage between the key features and the vision
        /// points.
        /// </summary>
        public static IReadOnlyList<string> AccountingPrinciples => new[]
        {
            "\u062a\u0642\u0648\u0645 \u062f\u0642\u064a\u0642 \u0643\u064aو \u0639\u0644\u0649 \u0623\u0633\u0627\u0633 \u0627\u0644\u0645\u0628\u0627\u062f\u0626 \u0627\u0644\u0645\u062d\u0627\u0633\u0628\u064a\u0629 \u0627\u0644\u0645\u0639\u062a\u0628\u0631\u0629 \u062f\u0648\u0644\u064a\u064b\u0627 \u0641\u064a \u0627\u0644\u062a\u0648\u062b\u064a\u0642 \u0627\u0644\u0645\u062d\u0627\u0633\u0628\u064a \u0644\u0643\u0627\u0641\u0629 \u0627\u0644\u0639\u0645\u0644\u064a\u0627\u062a.",
            "\u0648\u062a\u0634\u0645\u0644 \u0647\u0630\u0647 \u0627\u0644\u0645\u0628\u0627\u062f\u0626: \u0648\u062d\u062f\u0629 \u0627\u0644\u0639\u0645\u0644\u0629\u060c \u0627\u0644\u0627\u0633\u062a\u0645\u0631\u0627\u0631\u064a\u0629\u060c \u0627\u0644\u0627\u0633\u062a\u062d\u0642\u0627\u0642\u060c \u0627\u0644\u062a\u0637\u0627\u0628\u0642 \u0628\u064a\u0646 \u062a\u0642\u062f\u064a\u0631 \u0627\u0644\u0625\u064a\u0631\u0627\u062f \u0648\u0627\u0644\u0645\u0635\u0631\u0648\u0641\u060c \u0625\u0644\u063a\u0627\u0621 \u0627\u0644\u0645\u0639\u0627\u0645\u0644\u0629 \u0627\u0644\u062f\u0627\u062e\u0644\u064a\u0629\u060c \u0648\u0627\u0644\u062d\u064a\u0627\u062f\u064a\u0629.",
            "\u062a\u0631\u0643\u0632 \u062f\u0642\u064a\u0642 \u0643\u064aو \u0639\u0644\u0649 \u062c\u0648\u062f\u0629 \u0627\u0644\u0645\u0639\u0644\u0648\u0645\u0629 \u0627\u0644\u0645\u062d\u0627\u0633\u0628\u064a\u0629 \u0648\u062f\u0642\u062a\u0647\u0627\u060c \u0648\u0645\u0637\u0627\u0628\u0642\u0629 \u0627\u0644\u0645\u0639\u0627\u0645\u0644\u0629 \u0644\u0644\u0648\u0627\u0642\u0639\u060c \u0648\u0643\u0630\u0644\u0643 \u062a\u0632\u0627\u0645\u0646 \u0627\u0644\u0645\u0639\u0644\u0648\u0645\u0629 \u0627\u0644\u0645\u062d\u0627\u0633\u0628\u064a\u0629 \u0645\u0639 \u0627\u0644\u0623\u062d\u062f\u0627\u062b."
        };

        /// <summary>
        /// Three founder records, built anew on each read. BuildAboutMessage reads only Title,
        /// PersonName, Qualification and Description from them, so these entries set no Phone or
        /// Address.
        /// </summary>
        public static IReadOnlyList<MelroliaContactInfo> FounderProfiles => new[]
        {
            new MelroliaContactInfo
            {
                // Title is the same in all three founder entries, so every founder line in the
                // about message carries the same title segment.
                Title = "\u0639\u0636\u0648 \u0645\u0624\u0633\u0633",
                PersonName = "دكتور منير سالم الحداد",
                Qualification = "\u062f\u0643\u062a\u0648\u0631\u0627\u0647 \u0641\u064a \u0627\u0644\u0637\u0628 \u0627\u0644\u0628\u0634\u0631\u064a\u060c \u0628\u0643\u0627\u0644\u0648\u0631\u064a\u0648\u0633 \u0627\u0644\u0635\u064a\u062f\u0644\u0629\u060c \u0628\u0643\u0627\u0644\u0648\u0631\u064a\u0648\u0633 \u0637\u0628 \u0628\u0634\u0631\u064a",
                Description = "\u0623\u0633\u0633 \u0646\u0638\u0627\u0645 \u062f\u0642\u064a\u0642 \u0643\u064aو \u0644\u0644\u0647\u0627\u062a\u0641 \u0627\u0644\u0630\u0643\u064a \u0627\u0644\u0645\u0635\u0645\u0645 \u0644\u062e\u062f\u0645\u0629 \u0627\u0644\u0637\u0628 \u0627\u0644\u0634\u0644\u064a\u064a \u0645\u0646 \u062e\u0644\u0627\u0644 \u0631\u0628\u0637 \u0627\u0644\u0639\u064a\u0627\u062f\u0627\u062a \u0627\u0644\u062a\u0634\u062e\u064a\u0635\u064a\u0629 \u0628\u0627\u0644\u0635\u064a\u062f\u0644\u064aات."
            },
            new MelroliaContactInfo
            {
                Title = "\u0639\u0636\u0648 \u0645\u0624\u0633\u0633",
                PersonName = "المهندسة سلمى حسن",
                Qualification = "\u0628\u0643\u0627\u0644\u0648\u0631\u064a\u0648\u0633 \u0627\u0644\u0647\u0646\u062f\u0633\u0629\u060c \u0642\u0633\u0645 \u0627\u0644\u0643\u0647\u0631\u0628\u0627\u0621 \u0648\u0627\u0644\u062d\u0627\u0633\u0648\u0628 \u0627\u0644\u0645\u062a\u0642\u062f\u0645",
                Description = "\u0645\u0647\u062a\u0645\u0629 \u0628\u062a\u0637\u0648\u064a\u0631 \u062d\u0644\u0648\u0644 \u0631\u0642\u0645\u064a\u0629 \u0645\u0629 \u0627\u0644\u0623\u0646\u0638\u0645\u0629 \u0627\u0644\u0630\u0643\u064a\u0629 \u0648\u0627\u0644\u0645\u062d\u0627\u0633\u0628ة."
            },
            new MelroliaContactInfo
            {
                Title = "\u0639\u0636\u0648 \u0645\u0624\u0633\u0633",
                PersonName = "المهندس باسم عادل",
                Qualification = "\u0628\u0643\u0627\u0644\u0648\u0631\u064a\u0648\u0633 \u0627\u0644\u0647\u0646\u062f\u0633\u0629 — \u0642\u0633\u0645 \u0627\u0644\u062d\u0627\u0633\u0648\u0628 \u0648\u0634\u0628\u0643\u0627\u062a \u0627\u0644\u0627\u062a\u0635\u0627\u0644 \u0627\u0644\u062e\u064a\u0648\u0637",
                Description = "\u0645\u062a\u062e\u0635\u0635 \u0641\u064a \u0628\u064a\u0626\u0627\u062a \u0627\u0644\u0623\u0639\u0645\u0627\u0644 \u0627\u0644\u0630\u0643\u0627\u0629 الاصطناعي \u0648\u0645\u0639\u0627\u0644\u062c\u0629 \u0627\u0644\u0628\u064a\u0627\u0646\u0627\u062a \u0648\u0627\u0644\u062a\u0643\u0627\u0645\u0644 \u0627\u0644\u0631\u0642\u0645\u064a؛ الأنظمة الموزعة، تحليل البيانات، والتكامل بين الأنظمة التشغيلية والإلكترونية."
            }
        };

        /// <summary>
        /// Three support records, read by both builders. The second entry sets only Description and
        /// Phone, so any line built from it has no name or title part; BuildSupportMessage's
        /// PersonName check exists for this case.
        /// </summary>
        public static IReadOnlyList<MelroliaContactInfo> SupportContacts => new[]
        {
            new MelroliaContactInfo { Title = "\u0645\u0646\u062f\u0648\u0628 CM", PersonName = "سامر نبيل", Description = "V.P.Business Development", Phone = "07700000001" },
            new MelroliaContactInfo { Description = "AI LAB MANAGER", Phone = "07700000002" },
            new MelroliaContactInfo { Title = "\u0627\u0644\u0645\u0637\u0648\u0631", PersonName = "وليد فارس", Description = "Lead Backend Developer", Phone = "07700000003" }
        };

        /// <summary>
        /// A new object on every access: BuildAboutMessage reads this property three times and
        /// BuildSupportMessage five times, and each read constructs a separate but identical
        /// instance. It is the only record here that sets Address.
        /// </summary>
        public static MelroliaContactInfo DistributorProfile => new MelroliaContactInfo
        {
            Title = "\u0639\u0636\u0648 \u0645\u0624\u0633\u0633 \u0648\u0645\u0648\u0632\u0639",
            PersonName = "المهندسة سلمى حسن",
            Qualification = "\u0628\u0643\u0627\u0644\u0648\u0631\u064a\u0648\u0633 \u0627\u0644\u0647\u0646\u062f\u0633\u0629\u060c \u0642\u0633\u0645 \u0627\u0644\u0643\u0647\u0631\u0628\u0627\u0621 \u0648\u0627\u0644\u062d\u0627\u0633\u0648\u0628 \u0627\u0644\u0645\u062a\u0642\u062f\u0645",
            Description = "\u0645\u0647\u062a\u0645\u0629 \u0628\u062a\u0637\u0648\u064a\u0631 \u062d\u0644\u0648\u0644 \u0631\u0642\u0645\u064a\u0629 \u0645\u0629 \u0627\u0644\u0623\u0646\u0638\u0645\u0629 \u0627\u0644\u0630\u0643\u064a\u0629 \u0648\u0627\u0644\u0645\u062d\u0627\u0633\u0628ة.",
            Address = "شارع المثال - بناية 12 - الطابق الثاني - مكتب 7",
            Phone = "07700000004"
        };

        /// <summary>
        /// Builds the long about text: a product heading, an introductory paragraph, four bullet
        /// sections, the founder lines, then support and distributor contacts. Sections are
        /// separated by blank lines from the empty AppendLine calls.
        /// </summary>
        public static string BuildAboutMessage()
        {
            // A local builder per call, so concurrent calls share no mutable state.
            var sb = new StringBuilder();
            sb.AppendLine($"\u0646\u0628\u0630\u0629 \u0639\u0646 {ProductName}");
            sb.AppendLine();
            sb.AppendLine("\u0646\u062a\u0639\u0627\u0645\u0644 \u0645\u0646 \u062e\u0644\u0627\u0644 \u0634\u0628\u0643\u0629 \u0648\u0627\u0633\u0639\u0629 \u0645\u0646 \u0627\u0644\u0639\u0644\u0627\u0642\u0627\u062a \u0627\u0644\u0627\u0633\u062a\u0631\u0627\u062a\u064a\u062c\u064a\u0629 \u0627\u0644\u062a\u064a \u062a\u0633\u0627\u0639\u062f\u0646\u0627 \u0639\u0644\u0649 \u062f\u062e\u0648\u0644 \u0645\u062c\u0627\u0644 \u0623\u0646\u0638\u0645\u0629 \u0635\u064a\u0627\u0646\u0629 \u0627\u0644\u0623\u062c\u0647\u0632\u0629 \u0627\u0644\u0637\u0628\u064a\u0629 \u0628\u0634\u0643\u0644 \u0645\u0648\u062b\u0648\u0642 \u0648\u0645\u062a\u0643\u0627\u0645\u0644. \u0648\u0647\u064a:");
            sb.AppendLine();
            sb.AppendLine("نظام متكامل لإدارة العمل التجاري والمحاسبي.");
            sb.AppendLine("يجمع بين سهولة الاستخدام ودقة النتائج.");
            sb.AppendLine();
            sb.AppendLine("الإمكانات الأساسية:");
            // Empty or all-blank lists add no bullets, leaving the heading directly followed by
            // the blank separator line.
            AppendBullets(sb, CoreCapabilities);
            sb.AppendLine();
            sb.AppendLine("\u0623\u0647\u0645 \u0627\u0644\u0645\u0645\u064a\u0632\u0627\u062a التي يتميز بها النظام:");
            AppendBullets(sb, KeyFeatures);
            sb.AppendLine();
            sb.AppendLine("مبادئنا الرئيسية في معالجة حسابات الشركات:");
            AppendBullets(sb, AccountingPrinciples);
            sb.AppendLine();
            sb.AppendLine("رؤيتنا لتطوير حلول محاسبية موثوقة");
            AppendBullets(sb, VisionPoints);
            sb.AppendLine();
            sb.AppendLine("تعرف على فريقنا المطور");
            // Each founder becomes a single line: the name always, then title, qualification and
            // description only when they are non-blank.
            foreach (var founder in FounderProfiles)
            {
                // PersonName is written unconditionally; a null name interpolates as empty text,
                // giving a bare "- " prefix.
                sb.Append($"- {founder.PersonName}");
                if (!string.IsNullOrWhiteSpace(founder.Title))
                {
                    // Title and qualification are joined with the "، " separator. For a record
                    // with Title and Qualification set and a blank Description, the line reads "-
                    // name، title، qualification".
                    sb.Append($"، {founder.Title}");
                }
                if (!string.IsNullOrWhiteSpace(founder.Qualification))
                {
                    sb.Append($"، {founder.Qualification}");
                }
                if (!string.IsNullOrWhiteSpace(founder.Description))
                {
                    // Description is introduced with ". " rather than the comma separator, so it
                    // reads as a following sentence on the same line.
                    sb.Append($". {founder.Description}");
                }
                // Ends the founder line; the Append calls above add no line break of their own.
                sb.AppendLine();
            }

            sb.AppendLine();
            sb.AppendLine("للدعم الفني والتجاري");
            // Only Phone and Description are printed here; PersonName and Title of support
            // contacts are left out of the about text.
            foreach (var contact in SupportContacts)
            {
                // The ternary omits the separator when Description is blank, so a contact with
                // only a phone yields "- phone" with no dangling "، ".
                sb.AppendLine($"- {contact.Phone}" + (string.IsNullOrWhiteSpace(contact.Description) ? string.Empty : $"، {contact.Description}"));
            }

            // Reads DistributorProfile twice on one line, so two separate instances supply the
            // name and the phone.
            sb.AppendLine($"- مندوب شرڪة دقيق الدواء في مدن الوسط والجنوب: {DistributorProfile.PersonName}، {DistributorProfile.Phone}");
            sb.AppendLine($"- العنوان: {DistributorProfile.Address}");

            // TrimEnd strips the line break left by the last AppendLine, along with any other
            // trailing whitespace, so the returned text does not end with an empty line.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Builds the shorter support text: contact lines with optional names, a distributor block
        /// with one field per line, then fixed note lines. It shares SupportContacts and
        /// DistributorProfile with BuildAboutMessage but formats them differently.
        /// </summary>
        public static string BuildSupportMessage()
        {
            var sb = new StringBuilder();
            sb.AppendLine("\u0644\u0644\u062f\u0639\u0645 الفني في حال حدوث مشكلة أثناء العمل، يمكنك الاتصال:");
            sb.AppendLine();
            sb.AppendLine("للدعم الفني والتجاري");
            foreach (var contact in SupportContacts)
            {
                // Each contact line starts with the bullet; name, phone and description are
                // appended piecewise and the line is closed by the AppendLine below.
                sb.Append($"- ");
                // Skips the name and its trailing "، " when PersonName is blank, so the second
                // support entry renders as "- phone، description".
                if (!string.IsNullOrWhiteSpace(contact.PersonName))
                {
                    sb.Append(contact.PersonName + "، ");
                }
                // Phone is appended without a check; StringBuilder.Append with a null string adds
                // nothing, so a missing phone leaves the line starting directly with the
                // description separator, or with nothing after the bullet.
                sb.Append(contact.Phone);
                if (!string.IsNullOrWhiteSpace(contact.Description))
                {
                    sb.Append($"، {contact.Description}");
                }
                sb.AppendLine();
            }

            sb.AppendLine();
            sb.AppendLine("مندوب شرڪة دقيق الدواء في مدن الوسط والجنوب");
            // Each field goes on its own bullet line through string concatenation; a null field
            // concatenates as empty, leaving a bare "- " line rather than being skipped.
            sb.AppendLine("- " + DistributorProfile.PersonName);
            sb.AppendLine("- " + DistributorProfile.Qualification);
            sb.AppendLine("- " + DistributorProfile.Description);
            sb.AppendLine("- الهاتف: " + DistributorProfile.Phone);
            sb.AppendLine("- العنوان: " + DistributorProfile.Address);
            sb.AppendLine();
            // The closing note lines are fixed literals and do not depend on any catalog property.
            sb.AppendLine("ملاحظة مهمة:");
            sb.AppendLine("- كل عميل يقوم له معادله الحسابي واننا نقوم بكل حركه لمسه تجارية");
            sb.AppendLine("- هو نظام فقال لك انتقدت");
            sb.AppendLine("- تطوير دقيق كيو حالياً على شكل رسايل يعني الف ربه");
            // Same trailing-whitespace trim as BuildAboutMessage, so neither message ends with a
            // line break.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Shared by BuildAboutMessage for all four bullet sections; it writes one "- " line per
        /// usable item and never adds a heading or blank line itself.
        /// </summary>
        private static void AppendBullets(StringBuilder sb, IEnumerable<string> items)
        {
            // Null, empty and whitespace-only items are filtered out before formatting, which also
            // keeps the Trim call below from meeting a null. Duplicate items are not removed and
            // each prints as its own bullet.
            foreach (var item in items.Where(x => !string.IsNullOrWhiteSpace(x)))
            {
                // Trim removes surrounding whitespace, so an item "  text  " becomes "- text".
                sb.AppendLine("- " + item.Trim());
            }
        }
    }
}
