/*
 * Rewrites SQL text so DEFINER=user@host clauses are removed and views run as SQL SECURITY
 * INVOKER. It also applies that rewrite to template files. NormalizeSql does the text work in
 * three regex passes in a fixed order. The file methods read UTF-8, call it, and write only when
 * the result differs, and the Has methods only test for definers.
 */
global using DaqiqSqlViewDefinerCleaner = RalveDor.Classes.MelroliaSqlViewDefinerCleaner;
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RalveDor.Classes
{
    /// <summary>
    /// Removes DEFINER clauses from view-related DDL and marks views as SQL SECURITY INVOKER.
    /// </summary>
    public static class MelroliaSqlViewDefinerCleaner
    {
        /// <summary>
        /// Needs both user and host quoted with backticks, single or double quotes, so NormalizeSql
        /// leaves an unquoted DEFINER=root@localhost in place.
        /// </summary>
        private static readonly Regex AnyDefinerRegex = new Regex(
            @"DEFINER\s*=\s*(?:`[^`]*`|'[^']*'|""[^""]*"")\s*@\s*(?:`[^`]*`|'[^']*'|""[^""]*"")",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>Matches DEFINER=root@localhost in any quoting style.</summary>
        private static readonly Regex RootLocalDefinerRegex = new Regex(
            @"DEFINER\s*=\s*(?:" +
            @"`root`\s*@\s*`localhost`|" +
            @"'root'\s*@\s*'localhost'|" +
            @"""root""\s*@\s*""localhost""|" +
            @"root\s*@\s*localhost" +
            @")",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches either mode with its trailing whitespace, so DEFINER is switched and an existing
        /// INVOKER is rewritten to itself with a single space.
        /// </summary>
        private static readonly Regex SqlSecurityDefinerRegex = new Regex(
            @"SQL\s+SECURITY\s+(?:DEFINER|INVOKER)\s+", 
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Matches only when VIEW directly follows CREATE. Lookaheads consume nothing, so the match
        /// is just CREATE, whitespace and VIEW.
        /// </summary>
        private static readonly Regex CreateViewWithoutSecurityRegex = new Regex(
            @"CREATE\s+VIEW(?!\s+SECURITY)(?=\s*(?:`|ALGORITHM|DEFINER|\(|SELECT|WITH))",
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        // ═══════════════════════════════════════════════════════════════════════
        // PUBLIC API
        // ═══════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Strips DEFINER clauses from a template before import.
        /// Returns path of a normalized copy, or the original path if unchanged.
        /// </summary>
        public static string PrepareTemplateForImport(string templateSqlPath)
        {
            if (string.IsNullOrWhiteSpace(templateSqlPath)) return templateSqlPath;
            if (!File.Exists(templateSqlPath)) return templateSqlPath;

            string raw = File.ReadAllText(templateSqlPath, Encoding.UTF8);
            string normalized = NormalizeSql(raw);
            if (string.Equals(raw, normalized, StringComparison.Ordinal))
                return templateSqlPath;

            // A timestamp plus a GUID keeps calls from colliding; nothing here deletes the copy.
            string temp = Path.Combine(
                Path.GetTempPath(),
                "MelroliaTemplate_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_" +
                Guid.NewGuid().ToString("N") + ".sql");
            File.WriteAllText(temp, normalized, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            return temp;
        }

        /// <summary>Normalizes a template file in place.</summary>
        public static void NormalizeTemplateFileInPlace(string templateSqlPath)
        {
            if (string.IsNullOrWhiteSpace(templateSqlPath)) return;
            if (!File.Exists(templateSqlPath)) return;

            string raw = File.ReadAllText(templateSqlPath, Encoding.UTF8);
            string normalized = NormalizeSql(raw);
            // Writing only on change leaves a clean file byte-for-byte as it was, with no BOM
            // added.
            if (!string.Equals(raw, normalized, StringComparison.Ordinal))
            {
                File.WriteAllText(templateSqlPath, normalized, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            }
        }

        public static bool HasRootLocalViewDefiner(string sql)
        {
            // Searches the whole text, not just views, and also accepts the unquoted form.
            if (string.IsNullOrEmpty(sql)) return false;
            return RootLocalDefinerRegex.IsMatch(sql);
        }

        public static bool HasAnyViewDefiner(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return false;
            return AnyDefinerRegex.IsMatch(sql);
        }

        public static string NormalizeSql(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;

            string output = sql;
            // Definers go first so CREATE DEFINER=`a`@`b` VIEW v becomes CREATE  VIEW v, with
            // CREATE and VIEW adjacent as the third pass requires.
            output = AnyDefinerRegex.Replace(output, string.Empty);
            output = SqlSecurityDefinerRegex.Replace(output, "SQL SECURITY INVOKER ");
            output = CreateViewWithoutSecurityRegex.Replace(output, m =>
            {
                string val = m.Value;
                // VIEW ends the match, so inserting before it keeps the spacing. For example,
                // CREATE VIEW `v` becomes CREATE SQL SECURITY INVOKER VIEW `v`, and a rerun finds
                // SQL between CREATE and VIEW, so it adds nothing.
                int idx = val.LastIndexOf("VIEW", StringComparison.OrdinalIgnoreCase);
                if (idx >= 0) return val.Substring(0, idx) + "SQL SECURITY INVOKER " + val.Substring(idx);
                return val;
            });
            return output;
        }
    }
}
