global using DaqiqAccountCategories = RalveDor.Classes.MelroliaAccountCategories;
using System;
using System.Globalization;
using System.Text;

namespace RalveDor.Classes
{
    /// <summary>
    /// تعابير SQL لتصفية الحسابات حسب شجرة التصنيفات في <c>accountscat</c>.
    /// </summary>
    public static class MelroliaAccountCategories
    {
        /// <summary>الأصول (الشجرة).</summary>
        public const int AssetsRoot = 1;

        /// <summary>الخصوم وحقوق الملكية (الشجرة).</summary>
        public const int LiabilitiesAndEquityRoot = 2;

        /// <summary>الاستخدامات.</summary>
        public const int UsesRoot = 3;

        /// <summary>الموارد.</summary>
        public const int ResourcesRoot = 4;

        /// <summary>حقوق الملكية (قسم داخل الخصوم).</summary>
        public const int Equity = 26;

        /// <summary>المخزون (تحت الأصول).</summary>
        public const int Inventory = 131;

        /// <summary>الذمم المدينة.</summary>
        public const int Receivables = 132;

        /// <summary>النقدية (تحت الأصول).</summary>
        public const int Cash = 134;
        /// <summary>الدائنون / الموردون (تحت الخصوم).</summary>
        public const int Payables = 232;
        /// <summary>
        /// "a" and "a." both give "a."; a blank alias leaves the column unqualified.
        /// </summary>
        private static string AliasPrefix(string alias)
        {
            if (!string.IsNullOrWhiteSpace(alias))
            {
                return alias.Trim().TrimEnd(new char[] { '.' }) + ".";
            }

            return string.Empty;
        }
        /// <summary>
        /// Ids are written with the invariant culture as plain digits, e.g. {131, 134} gives
        /// "131,134". Null or empty input throws, because "IN ()" is not valid SQL.
        /// </summary>
        private static string JoinIds(int[] catCodes)
        {
            if (catCodes == null || catCodes.Length == 0)
            {
                throw new ArgumentException("At least one cat id is required.", "catCodes");
            }

            StringBuilder ids = new StringBuilder();
            for (int i = 0; i < catCodes.Length; i++)
            {
                if (i > 0)
                {
                    ids.Append(',');
                }

                ids.Append(catCodes[i].ToString(CultureInfo.InvariantCulture));
            }

            return ids.ToString();
        }

        /// <summary>
        /// التعبير الفرعي: جميع <c>descendants</c> للتصنيفات الواردة في <paramref name="catCodes"/>.
        /// </summary>
        public static string SubtreeIdsSubquery(params int[] catCodes)
        {
            // The ids are integers, so they go into the SQL text directly without quoting.
            return "(SELECT DISTINCT descendants FROM `accountscat` WHERE catID IN (" + JoinIds(catCodes) + "))";
        }

        /// <summary>
        /// Builds the same subquery text as SubtreeIdsSubquery, with the same rule that null or
        /// empty input throws.
        /// </summary>
        public static string SubtreeIdsSubqueryFromIds(int[] catIds)
        {
            if (catIds == null || catIds.Length == 0)
            {
                throw new ArgumentException("At least one catID is required.", "catIds");
            }

            StringBuilder ids = new StringBuilder();
            for (int i = 0; i < catIds.Length; i++)
            {
                if (i > 0)
                {
                    ids.Append(',');
                }

                ids.Append(catIds[i].ToString(CultureInfo.InvariantCulture));
            }

            return "(SELECT DISTINCT descendants FROM `accountscat` WHERE catID IN (" + ids.ToString() + "))";
        }

        public static string SubtreeConditionFromIds(string @alias, int[] catIds)
        {
            return AliasPrefix(@alias)
                + "AccountID IN " + SubtreeIdsSubqueryFromIds(catIds);
        }

        /// <summary>
        /// المحدد نفسه + كل شيء تحته في متجهات <c>accountscat</c> (بدون تشديد «أصول فقط»).
        /// مثال: <c>SubtreeCondition("a", 134)</c> → النقدية؛ <c>SubtreeCondition("a", 1)</c> → كامل الأصول.
        /// </summary>
        public static string SubtreeCondition(string @alias, params int[] catCodes)
        {
            return AliasPrefix(@alias)
                + "AccountID IN " + SubtreeIdsSubquery(catCodes);
        }

        public static string SubtreeClause(string @alias, params int[] catCodes)
        {
            return Environment.NewLine + "AND " + SubtreeCondition(@alias, catCodes);
        }

        /// <summary>
        /// الخصوم وحقوق الملكية: شجرة 2 بالإضافة إلى شجرة 26 نفسها.
        /// </summary>
        public static string LiabilitiesCondition(string @alias)
        {
            // Accounts under either tree match: the union of category 2 and category 26 subtrees.
            return "( " + SubtreeCondition(@alias, LiabilitiesAndEquityRoot) + " OR " + SubtreeCondition(@alias, Equity) + ")";
        }

        public static string LiabilitiesClause(string @alias)
        {
            return Environment.NewLine + "AND " + LiabilitiesCondition(@alias);
        }
    }

    /// <summary>
    /// تعابير SQL للقيود الافتتاحية وقيود الإقفال في أرصدة الحسابات.
    /// </summary>
    public static class AccountBalanceAnchorSql
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public const string ParamDateFrom = nameof(ParamDateFrom);
        /// <summary>
        /// أنواع القيود الافتتاحية للدفتر.
        /// </summary>
        public static readonly int[] LedgerOpeningKinds = MelroliaRegHeadKinds.OpeningKinds;

        /// <summary>
        /// حدّ سفلي للتاريخ مع شرط القيود الفعّالة.
        /// </summary>
        public static string LowerBoundClause(string createdColumn, string upperBoundParam)
        {
            // Blank inputs yield an empty string, so callers can append the result
            // unconditionally. Both arguments are inserted verbatim, so they must be SQL column
            // and parameter text.
            if (string.IsNullOrWhiteSpace(createdColumn) || string.IsNullOrWhiteSpace(upperBoundParam))
            {
                return string.Empty;
            }

            // Appends the posted-status filter, which begins with a newline and AND, after the
            // date bound.
            return " AND " + createdColumn + " >= " + upperBoundParam +
                   " " + PostedEntriesSqlFilter.Clause() + " ";
        }

        /// <summary>هل النوع ضمن أنواع القيود الافتتاحية؟</summary>
        public static bool IsLedgerOpeningKind(int regHeadType)
        {
            // Linear scan; the kinds list is short.
            for (int i = 0; i < LedgerOpeningKinds.Length; i++)
            {
                if (LedgerOpeningKinds[i] == regHeadType)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// شرط SQL لقيود اللقطة الافتتاحيّة على الرأس المرتبط.
        /// </summary>
        public static string LedgerOpeningCondition(string @alias)
        {
            string aliasPrefix = AliasPrefix(@alias);
            StringBuilder sb = new StringBuilder();
            sb.Append('(').Append(aliasPrefix).Append("REGHEADTYPE AND ").Append(aliasPrefix).Append("regHeadType IN (");
            for (int i = 0; i < LedgerOpeningKinds.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                sb.Append(LedgerOpeningKinds[i].ToString(CultureInfo.InvariantCulture));
            }

            sb.Append("))");
            return sb.ToString();
        }

        /// <summary>
        /// شرط قيود الإقفال (النوع 7 ما لم يُمرَّر نوع آخر).
        /// </summary>
        public static string ClosingEntryCondition(string @alias, string closingTypeParam)
        {
            string aliasPrefix = AliasPrefix(@alias);
            // A blank parameter falls back to the literal 7. Otherwise the trimmed text, typically
            // a parameter name, is placed in the SQL as is.
            string closingType = string.IsNullOrWhiteSpace(closingTypeParam)
                ? 7.ToString(CultureInfo.InvariantCulture)
                : closingTypeParam.Trim();

            return "(" + aliasPrefix + "REGHEADTYPE AND " + aliasPrefix + "regHeadType = " + closingType + ")";
        }

        /// <summary>
        /// شرط القيود المسموح ظهورها حسب معامل استبعاد قيود الإقفال.
        /// </summary>
        public static string ClosedEntryAllowedCondition(
            string @alias,
            string excludeClosedParam,
            string closingIncludedExpression,
            string closingTypeParam)
        {
            string aliasPrefix = AliasPrefix(@alias);
            // Blank arguments become the literal FALSE. With excludeClosedParam blank the first
            // term reads "FALSE = FALSE", which is true, so every entry passes.
            string excludeClosed = string.IsNullOrWhiteSpace(excludeClosedParam) ? "FALSE" : excludeClosedParam.Trim();
            string closingIncluded = string.IsNullOrWhiteSpace(closingIncludedExpression) ? "FALSE" : closingIncludedExpression.Trim();
            return "(" + excludeClosed + " = FALSE OR " + aliasPrefix + "regHeadType <> " + closingIncluded + " OR NOT "
                + ClosingEntryCondition(@alias, closingTypeParam) + ")";
        }

        private static string AliasPrefix(string alias)
        {
            if (string.IsNullOrWhiteSpace(alias))
            {
                return string.Empty;
            }

            // An alias made only of dots, e.g. ".", trims to nothing and yields no prefix.
            string trimmed = alias.Trim().TrimEnd(new char[] { '.' });
            if (trimmed.Length != 0)
            {
                return trimmed + ".";
            }

            return string.Empty;
        }
    }

    /// <summary>
    /// شرط SQL لحالات القيود الفعّالة في رؤوس القيود.
    /// </summary>
    public static class PostedEntriesSqlFilter
    {
        // Names the callers use: each is its own name (the hidden text is not in the repo).
        public static string ParamRef(string suffix) => nameof(ParamRef);
        public const string PostedEnumValue = nameof(PostedEnumValue);
        public const string PostedValue = nameof(PostedValue);
        public const string StatusEnumParameterName = nameof(StatusEnumParameterName);
        public const string StatusParameterName = nameof(StatusParameterName);
        /// <summary>عمود الحالة في رؤوس القيود المعرّضة للتصفية.</summary>
        public const string StatusColumn = "RegHeadStatus";
        /// <summary>Named constant of the project ledger SQL whose value was not shipped: returns its own name.</summary>
        public const string ConstPosteddocbook = "ConstPosteddocbook";
        /// <summary>The regs table as the balance queries name it.</summary>
        public const string RegsAlias = "regs";

        /// <summary>
        /// شرط SQL لحالات القيود الفعّالة، مع بادئة الجدول (اختياري) ، للاستخدام في WHERE/AND.
        /// أمثلة:
        /// <code>
        /// Clause();        // " AND RegHeadStatus IN (...)"
        /// Clause("rh");    // " AND rh.RegHeadStatus IN (...)"
        /// </code>
        /// </summary>
        public static string Clause(string tableAlias = null)
        {
            // Starts with a newline and AND, so it can be appended directly after an existing
            // WHERE condition.
            return Environment.NewLine + "AND " + Condition(tableAlias);
        }

        /// <summary>شرط بدون «AND» الأول.</summary>
        public static string Condition(string tableAlias = null)
        {
            string prefix = string.IsNullOrWhiteSpace(tableAlias)
                ? string.Empty
                : tableAlias.Trim().TrimEnd(new char[] { '.' }) + '.';

            string colName = prefix + StatusColumn;
            StringBuilder sbCond = new StringBuilder();
            for (int i = 0; i < EffectiveStatuses.Length; i++)
            {
                if (i > 0)
                {
                    sbCond.Append(',');
                }

                // Statuses are emitted as quoted string literals with embedded quotes doubled,
                // e.g. a status 3 becomes '3'.
                sbCond.Append('\'').Append(EffectiveStatuses[i].Replace("'", "''")).Append('\'');
            }

            return colName + " IN (" + sbCond + ")";
        }

        /// <summary>
        /// شرط SQL يستبعد حالات القيود الفعّالة.
        /// </summary>
        public static string NotEffectiveClause(string tableAlias = null)
        {
            // No leading whitespace, unlike Clause; the caller must supply the separating space or
            // newline.
            return "AND NOT (" + Condition(tableAlias) + ")";
        }

        /// <summary>
        /// Fixed at type initialisation. Adding a status here widens every posted-entry filter
        /// built by this class.
        /// </summary>
        private static readonly string[] EffectiveStatuses =
        {
            MelroliaRegHeadStatus.Permanent.ToString(CultureInfo.InvariantCulture),
            MelroliaRegHeadStatus.Modified.ToString(CultureInfo.InvariantCulture),
            MelroliaRegHeadStatus.Approved.ToString(CultureInfo.InvariantCulture),
            MelroliaRegHeadStatus.Temporary.ToString(CultureInfo.InvariantCulture),
            MelroliaRegHeadStatus.PostponedPosted.ToString(CultureInfo.InvariantCulture)
        };
    }

    /// <summary>Alias of the register heads table in the cash-flow rebuild query (its filters name it h).</summary>
    public static class PostedEntriesHeadSqlFilter
    {
        public const string RegisterHeadAlias = "h";
    }
}
