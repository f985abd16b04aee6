/*
 * Resolves currency names, symbols, labels and decimal places for display, and spells amounts out
 * in words. Every database lookup first checks DatabaseAccess.IsDatabaseApplied and then loads the
 * whole currency table through a new Currencies instance and Data_Get(false). When the database is
 * not ready, a row is missing or a query throws, results fall back through caller-supplied
 * candidates, the base currency, the configured CurrName setting and finally a fixed UiStrings
 * text. Each lookup path has a static int flag, so a failure is logged once and logged again only
 * after a later successful query resets the flag. ResolveTableCurrencyLabel collects hints from a
 * DataTable's extended properties and columns and passes them to FormatCurrencyLabel.
 * FormatAmountInWords splits a value through MoneyPrintFormat and spells each part with IntToText
 * and BlockToText.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Globalization;
using System.Threading;
using RalveDor;
using RalveDor.Classes;
using RalveDor.Models;
using UiStrings = Localization2.UiStrings;

namespace App
{
    /// <summary>
    /// مساعد منسق لعرض العملة حسب الوحدة النقدية الرئيسية + الجزء.
    /// </summary>
    internal static class CurrencyFormatter
    {
        /// <summary>
        /// Each flag holds 0 or 1, and 1 means the failure for that lookup has already been logged.
        /// Some flags are shared: _currencyNameLookupWarningLogged serves ResolveCurrencyNameById
        /// and both branches of ResolveCurrencyName, and _baseCurrencyLookupWarningLogged serves
        /// both base-currency resolvers. A success in one of those methods therefore re-arms
        /// logging for all the others that share its flag.
        /// </summary>
        private static int _currencyDisplayLookupWarningLogged;
        private static int _baseCurrencyLookupWarningLogged;
        private static int _currencyNameLookupWarningLogged;
        private static int _currencyNameByIdWarningLogged;
        private static int _currencySymbolByIdWarningLogged;
        private static int _baseCurrencySettingsWarningLogged;
        private static int _currencyMinorUnitLookupWarningLogged;
        private static int _widestDecimalsLookupWarningLogged;

        /// <summary>
        /// التحقق من أن قاعدة البيانات مطبقة وجاهزة للاستعلام.
        /// </summary>
        private static bool IsMasterDatabaseReady()
        {
            // This is the only readiness gate. Every method that builds a Currencies instance
            // checks it first and returns its non-database fallback when it is false, so no query
            // runs before the database is applied.
            return DatabaseAccess.IsDatabaseApplied;
        }

        /// <summary>
        /// Logs an exception at most once per flag until ResetCurrencyWarning clears that flag.
        /// This keeps a repeating failure, for example one inside a grid's formatting loop, from
        /// flooding the error log.
        /// </summary>
        private static void LogCurrencyWarning(ref int flag, Exception exception, string message, string operationKey)
        {
            // Interlocked.Exchange writes 1 and returns the previous value in one atomic step. Of
            // two threads failing at the same moment, only the one that sees 0 goes on to log. A
            // second failure in a row sees 1 and returns silently.
            if (Interlocked.Exchange(ref flag, 1) == 1)
                return;

            // The message and operation key come from the caller. The category is always Currency
            // and the severity is always Error. The other optional arguments are passed as null.
            MelroliaErrorHandling.TryLogException(
                exception,
                MelroliaErrorCategory.Currency,
                message,
                null,
                UiStrings.DsN(),
                operationKey,
                null,
                null,
                null,
                MelroliaErrorSeverity.Error);
        }

        /// <summary>
        /// Called after a lookup query completes without throwing, even when it found nothing. The
        /// next failure of that lookup is then logged again.
        /// </summary>
        private static void ResetCurrencyWarning(ref int flag)
        {
            Interlocked.Exchange(ref flag, 0);
        }

        /// <summary>
        /// يتحقق من وجود عمود في DataTable.
        /// </summary>
        public static bool HasColumn(DataTable dt, string columnName)
        {
            // A null table or a blank column name yields false instead of throwing. Callers can
            // therefore chain this check in front of row[...] reads without their own null checks.
            return dt != null &&
                   !string.IsNullOrWhiteSpace(columnName) &&
                   dt.Columns.Contains(columnName);
        }

        /// <summary>
        /// تحويل آمن إلى decimal من Invariant ثم الثقافة الحالية.
        /// </summary>
        public static decimal ToDecimal(object value)
        {
            // A null or DBNull value becomes 0, so a missing value cannot be told apart from a
            // real zero.
            if (value == null || value == DBNull.Value) return 0m;
            if (value is decimal) return (decimal)value;

            decimal result;
            // The invariant parse runs first, so text is read with '.' as the decimal point.
            // NumberStyles.Any also accepts currency symbols, group separators, parentheses and
            // exponents.
            string invariant = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (decimal.TryParse(invariant, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;

            // The current-culture attempt is reached only when the invariant parse fails. This
            // lets text typed in the user's culture still convert.
            string current = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (decimal.TryParse(current, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
                return result;

            // Text that parses under neither culture yields 0 instead of an exception.
            return 0m;
        }

        /// <summary>
        /// تحويل آمن إلى int من Invariant ثم الثقافة الحالية مع fallback للأرقام العشرية.
        /// </summary>
        public static int ToInt(object value)
        {
            // As in ToDecimal, null and DBNull become 0, and a boxed int is returned unchanged
            // without any string round trip.
            if (value == null || value == DBNull.Value) return 0;
            if (value is int) return (int)value;

            string invariant = Convert.ToString(value, CultureInfo.InvariantCulture);
            int result;
            // An integer parse with NumberStyles.Any accepts "12.0" but rejects "12.7", because
            // non-zero fractional digits cannot form an int.
            if (int.TryParse(invariant, NumberStyles.Any, CultureInfo.InvariantCulture, out result))
                return result;

            decimal decResult;
            // Text that failed as an int is parsed as a decimal and rounded to the nearest whole
            // number, with ties going to the even neighbour. For example, "12.7" gives 13, "2.5"
            // gives 2 and "3.5" gives 4. Values outside the int range skip this step and fall
            // through to the current-culture attempts.
            if (decimal.TryParse(invariant, NumberStyles.Any, CultureInfo.InvariantCulture, out decResult) &&
                decResult >= int.MinValue && decResult <= int.MaxValue)
            {
                return decimal.ToInt32(decimal.Round(decResult, 0, MidpointRounding.ToEven));
            }

            // The same two-step parse is repeated under the current culture for text that the
            // invariant culture could not read.
            string current = Convert.ToString(value, CultureInfo.CurrentCulture);
            if (int.TryParse(current, NumberStyles.Any, CultureInfo.CurrentCulture, out result))
                return result;

            if (decimal.TryParse(current, NumberStyles.Any, CultureInfo.CurrentCulture, out decResult) &&
                decResult >= int.MinValue && decResult <= int.MaxValue)
            {
                return decimal.ToInt32(decimal.Round(decResult, 0, MidpointRounding.ToEven));
            }

            // Text that parses under neither culture, or that is out of range under both, becomes
            // 0.
            return 0;
        }

        /// <summary>
        /// Returns the first argument that is not null or whitespace, trimmed. It never returns
        /// null: an all-blank or null array gives string.Empty. For example, (" ", " USD ", "EUR")
        /// gives "USD".
        /// </summary>
        private static string FirstNotEmpty(params string[] values)
        {
            if (values == null) return string.Empty;

            foreach (string itemValue in values)
            {
                if (!string.IsNullOrWhiteSpace(itemValue))
                    return itemValue.Trim();
            }

            return string.Empty;
        }

        /// <summary>
        /// Scans the rows in order and returns the first non-null value in the column. It returns
        /// null when the column is absent, the table has no rows or every value is DBNull.
        /// </summary>
        private static object TryGetFirstExistingColumnValue(DataTable dt, string columnName)
        {
            if (!HasColumn(dt, columnName) || dt.Rows.Count == 0)
                return null;

            foreach (DataRow row in dt.Rows)
            {
                // Deleted rows are skipped because reading a field of a deleted row throws
                // DeletedRowInaccessibleException.
                if (row == null || row.RowState == DataRowState.Deleted)
                    continue;

                if (row[columnName] != DBNull.Value && row[columnName] != null)
                    return row[columnName];
            }

            return null;
        }

        /// <summary>
        /// Returns null rather than an empty string when no value exists. FirstNotEmpty treats both
        /// the same way, so callers can list several columns in a row.
        /// </summary>
        private static string GetColumnText(DataTable dt, string columnName)
        {
            object value = TryGetFirstExistingColumnValue(dt, columnName);
            return value != null ? Convert.ToString(value) : null;
        }

        /// <summary>
        /// Finds the row whose UiStrings.iO() column equals currencyId, after converting it with
        /// ToInt. It returns the first non-blank of the UiStrings.bPx(), mu() and nG() columns. It
        /// returns empty for an id of zero or less, an unready database, a missing table or column,
        /// no matching row, or a caught exception.
        /// </summary>
        private static string ResolveCurrencyDisplayById(int currencyId)
        {
            if (currencyId <= 0)
                return string.Empty;

            if (!IsMasterDatabaseReady())
                return string.Empty;

            try
            {
                Currencies currencies = new Currencies();
                currencies.Data_Get(false);
                DataTable dt = currencies.Dt_Get;
                // A missing table or id column is treated as a completed query. The warning flag
                // is reset rather than set, because nothing threw.
                if (dt == null || dt.Rows.Count == 0 || !HasColumn(dt, UiStrings.iO()))
                {
                    ResetCurrencyWarning(ref _currencyDisplayLookupWarningLogged);
                    return string.Empty;
                }

                string result = string.Empty;
                foreach (DataRow row in dt.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted)
                        continue;

                    if (ToInt(row[UiStrings.iO()]) != currencyId)
                        continue;

                    // The column order here differs from ResolveCurrencyNameById, which tries mu()
                    // first. Each column is read only when HasColumn confirms it, so an absent
                    // column counts as null instead of throwing.
                    result = PickName(
                        Convert.ToString(HasColumn(dt, UiStrings.bPx()) ? row[UiStrings.bPx()] : null),
                        Convert.ToString(HasColumn(dt, UiStrings.mu()) ? row[UiStrings.mu()] : null),
                        Convert.ToString(HasColumn(dt, UiStrings.nG()) ? row[UiStrings.nG()] : null),
                        null);
                    // Only the first matching row is used, and duplicate ids further down the
                    // table are ignored.
                    break;
                }

                ResetCurrencyWarning(ref _currencyDisplayLookupWarningLogged);
                return result;
            }
            catch (Exception ex)
            {
                // The exception is logged at most once, and the method then falls through to
                // return an empty string.
                LogCurrencyWarning(ref _currencyDisplayLookupWarningLogged, ex, UiStrings.Dsn(), UiStrings.DsO());
            }

            return string.Empty;
        }

        /// <summary>
        /// This scan matches the same id as ResolveCurrencyDisplayById but produces a name. It
        /// passes the row's mu(), nG() and bPx() values into ResolveCurrencyName, which loads the
        /// table a second time to map the name to its canonical form.
        /// </summary>
        private static string ResolveCurrencyNameById(int currencyId)
        {
            if (currencyId <= 0)
                return string.Empty;

            if (!IsMasterDatabaseReady())
                return string.Empty;

            try
            {
                Currencies currencies = new Currencies();
                currencies.Data_Get(false);
                DataTable dt = currencies.Dt_Get;
                if (dt == null || dt.Rows.Count == 0 || !HasColumn(dt, UiStrings.iO()))
                {
                    ResetCurrencyWarning(ref _currencyNameLookupWarningLogged);
                    return string.Empty;
                }

                string result = string.Empty;
                foreach (DataRow row in dt.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted)
                        continue;

                    if (ToInt(row[UiStrings.iO()]) != currencyId)
                        continue;

                    // ResolveCurrencyName uses mu() as the name candidate. Only when mu() is blank
                    // is nG() tried as a rate candidate, with bPx() as the last fallback.
                    result = ResolveCurrencyName(
                        Convert.ToString(HasColumn(dt, UiStrings.mu()) ? row[UiStrings.mu()] : null),
                        Convert.ToString(HasColumn(dt, UiStrings.nG()) ? row[UiStrings.nG()] : null),
                        Convert.ToString(HasColumn(dt, UiStrings.bPx()) ? row[UiStrings.bPx()] : null));
                    break;
                }

                ResetCurrencyWarning(ref _currencyNameLookupWarningLogged);
                return result;
            }
            catch (Exception ex)
            {
                LogCurrencyWarning(ref _currencyNameLookupWarningLogged, ex, UiStrings.Dso(), UiStrings.DsP());
            }

            return string.Empty;
        }

        /// <summary>
        /// Gets the base currency id from MultiCurrencyDbCompat and resolves its display text by
        /// id. It returns empty when the database is not ready, the id is zero or less, no display
        /// text exists, or a call throws.
        /// </summary>
        private static string ResolveBaseCurrencyDisplay()
        {
            if (!IsMasterDatabaseReady())
                return string.Empty;

            try
            {
                MultiCurrencyDbCompat multiCurrencyDbCompat = new MultiCurrencyDbCompat(new DatabaseAccess());
                int baseCurrencyId = multiCurrencyDbCompat.ResolveBaseCurrencyId();
                string display = (baseCurrencyId > 0) ? ResolveCurrencyDisplayById(baseCurrencyId) : string.Empty;
                // The flag is reset as soon as the id query succeeds, even when no display text is
                // then found.
                ResetCurrencyWarning(ref _baseCurrencyLookupWarningLogged);
                if (!string.IsNullOrWhiteSpace(display))
                    return display;
            }
            catch (Exception ex)
            {
                LogCurrencyWarning(ref _baseCurrencyLookupWarningLogged, ex, UiStrings.Dsq(), UiStrings.DsR());
            }

            return string.Empty;
        }

        /// <summary>
        /// Works like ResolveBaseCurrencyDisplay but returns the canonical name from
        /// ResolveCurrencyNameById instead of the symbol-first display text.
        /// ResolveDefaultCurrencyName uses it as its second step.
        /// </summary>
        private static string ResolveBaseCurrencyName()
        {
            if (!IsMasterDatabaseReady())
                return string.Empty;

            try
            {
                MultiCurrencyDbCompat multiCurrencyDbCompat = new MultiCurrencyDbCompat(new DatabaseAccess());
                int baseCurrencyId = multiCurrencyDbCompat.ResolveBaseCurrencyId();
                string display = (baseCurrencyId > 0) ? ResolveCurrencyNameById(baseCurrencyId) : string.Empty;
                ResetCurrencyWarning(ref _baseCurrencyLookupWarningLogged);
                if (!string.IsNullOrWhiteSpace(display))
                    return display;
            }
            catch (Exception ex)
            {
                LogCurrencyWarning(ref _baseCurrencyLookupWarningLogged, ex, UiStrings.Dsp(), UiStrings.DsQ());
            }

            return string.Empty;
        }

        /// <summary>
        /// Returns the first non-blank of up to four values, trimmed, in the order given. It never
        /// consults the database.
        /// </summary>
        public static string PickName(string currencySymbol, string currencyRateName, string currencyRateSub, string currencyRateSubSub = null)
        {
            return FirstNotEmpty(currencySymbol, currencyRateName, currencyRateSub, currencyRateSubSub);
        }

        /// <summary>
        /// Maps free text to the name held in the currency table. A non-blank nameCandidate is
        /// matched against the mu(), nG() and bPx() columns of every row, ignoring case, and when
        /// it is present rateCandidate and fallbackName are never used. Only a blank nameCandidate
        /// lets rateCandidate be tried. For example, "usd" matching a row whose nG() is "USD"
        /// returns that row's mu() text when it is non-blank.
        /// </summary>
        public static string ResolveCurrencyName(string nameCandidate, string rateCandidate, string fallbackName = null)
        {
            string normalizedCandidate = FirstNotEmpty(nameCandidate);
            if (!string.IsNullOrWhiteSpace(normalizedCandidate))
            {
                if (!IsMasterDatabaseReady())
                    return normalizedCandidate;

                try
                {
                    Currencies currencies = new Currencies();
                    currencies.Data_Get(false);
                    DataTable dt = currencies.Dt_Get;
                    string resolvedName = null;

                    // A null table simply produces no match. The flag is still reset below because
                    // no exception occurred.
                    if (dt != null)
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            if (row == null || row.RowState == DataRowState.Deleted)
                                continue;

                            string name = Convert.ToString(HasColumn(dt, UiStrings.mu()) ? row[UiStrings.mu()] : null);
                            string sub = Convert.ToString(HasColumn(dt, UiStrings.nG()) ? row[UiStrings.nG()] : null);
                            string subSub = Convert.ToString(HasColumn(dt, UiStrings.bPx()) ? row[UiStrings.bPx()] : null);

                            if (string.Equals(normalizedCandidate, name, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(normalizedCandidate, sub, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(normalizedCandidate, subSub, StringComparison.OrdinalIgnoreCase))
                            {
                                // The row's name is preferred, then its nG() value, and finally
                                // the trimmed candidate itself when both are blank.
                                resolvedName = FirstNotEmpty(name, sub, normalizedCandidate);
                                break;
                            }
                        }
                    }

                    ResetCurrencyWarning(ref _currencyNameLookupWarningLogged);
                    if (!string.IsNullOrWhiteSpace(resolvedName))
                        return resolvedName;
                }
                catch (Exception ex)
                {
                    LogCurrencyWarning(ref _currencyNameLookupWarningLogged, ex, UiStrings.Dsr(), UiStrings.DsS());
                }

                // When no row matches, or the query throws, the trimmed candidate comes back
                // unchanged. This branch therefore never returns empty.
                return normalizedCandidate;
            }

            if (!string.IsNullOrWhiteSpace(rateCandidate))
            {
                if (!IsMasterDatabaseReady())
                    return FirstNotEmpty(fallbackName, rateCandidate);

                try
                {
                    Currencies currencies = new Currencies();
                    currencies.Data_Get(false);
                    DataTable dt = currencies.Dt_Get;
                    string resolvedName = null;

                    if (dt != null)
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            if (row == null || row.RowState == DataRowState.Deleted)
                                continue;

                            string name = Convert.ToString(HasColumn(dt, UiStrings.mu()) ? row[UiStrings.mu()] : null);
                            string sub = Convert.ToString(HasColumn(dt, UiStrings.nG()) ? row[UiStrings.nG()] : null);
                            string subSub = Convert.ToString(HasColumn(dt, UiStrings.bPx()) ? row[UiStrings.bPx()] : null);

                            // rateCandidate is compared as given, without trimming, and only
                            // against nG() and bPx(). A rate value that equals just a row's mu()
                            // text does not match here.
                            if (string.Equals(rateCandidate, sub, StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(rateCandidate, subSub, StringComparison.OrdinalIgnoreCase))
                            {
                                resolvedName = FirstNotEmpty(name, sub, rateCandidate);
                                break;
                            }
                        }
                    }

                    ResetCurrencyWarning(ref _currencyNameLookupWarningLogged);
                    if (!string.IsNullOrWhiteSpace(resolvedName))
                        return resolvedName;
                }
                catch (Exception ex)
                {
                    LogCurrencyWarning(ref _currencyNameLookupWarningLogged, ex, UiStrings.Dss(), UiStrings.DsT());
                }
            }

            // Reached when both candidates are blank, when the rate match fails, or after a caught
            // exception. The result is empty only when fallbackName and rateCandidate are both
            // blank.
            return FirstNotEmpty(fallbackName, rateCandidate);
        }

        /// <summary>
        /// Like PickName, this trims and returns the first non-blank of the values given, with no
        /// database lookup.
        /// </summary>
        public static string PickFirstValue(string first, string second, string third = null)
        {
            return FirstNotEmpty(first, second, third);
        }

        /// <summary>
        /// يحل اسم/رمز العملة باستخدام المعرف أولًا ثم الحقول النصية المتاحة.
        /// </summary>
        public static string ResolveNameOrFallback(int currencyId, string nameCandidate = null, string fallbackName = null)
        {
            // Tries each source in turn and stops at the first non-blank result: the id lookup,
            // then nameCandidate, then fallbackName, then the default-name chain. A blank
            // candidate passed to ResolveCurrencyName with null fallbacks yields empty, which
            // moves on to the next step.
            string resolved = string.Empty;
            if (currencyId > 0)
            {
                resolved = ResolveCurrencyNameById(currencyId);
                if (!string.IsNullOrWhiteSpace(resolved))
                    return resolved;
            }

            resolved = ResolveCurrencyName(nameCandidate, null, null);
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved;

            resolved = ResolveCurrencyName(fallbackName, null, null);
            if (!string.IsNullOrWhiteSpace(resolved))
                return resolved;

            return GetDefaultCurrencyName(null);
        }

        /// <summary>
        /// Unlike ResolveNameOrFallback, a row matching currencyId ends the method with whatever
        /// ResolveCurrencyName returns for it, even a blank result. The candidates below are tried
        /// only when no row matches or the query throws.
        /// </summary>
        public static string LookupNameByIdOrFallback(int currencyId, string nameCandidate = null, string rateCandidate = null, string fallbackName = null)
        {
            if (currencyId > 0 && IsMasterDatabaseReady())
            {
                try
                {
                    Currencies currencies = new Currencies();
                    currencies.Data_Get(false);
                    DataTable dt = currencies.Dt_Get;
                    bool found = false;
                    string byId = null;

                    if (dt != null && HasColumn(dt, UiStrings.iO()))
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            if (row == null || row.RowState == DataRowState.Deleted)
                                continue;

                            if (ToInt(row[UiStrings.iO()]) != currencyId)
                                continue;

                            // Passing fallbackName as the third argument means that a matched row
                            // with no name or nG() value returns the caller's fallback instead of
                            // a blank.
                            byId = ResolveCurrencyName(
                                Convert.ToString(HasColumn(dt, UiStrings.mu()) ? row[UiStrings.mu()] : null),
                                Convert.ToString(HasColumn(dt, UiStrings.nG()) ? row[UiStrings.nG()] : null),
                                fallbackName);
                            found = true;
                            break;
                        }
                    }

                    ResetCurrencyWarning(ref _currencyNameByIdWarningLogged);
                    if (found)
                        return byId;
                }
                catch (Exception ex)
                {
                    LogCurrencyWarning(ref _currencyNameByIdWarningLogged, ex, UiStrings.Dst(), UiStrings.DsU());
                }
            }

            // Both candidates go through the name mapping. When nameCandidate is non-blank,
            // rateCandidate is ignored, as ResolveCurrencyName's branches dictate.
            string normalized = ResolveCurrencyName(nameCandidate, rateCandidate, null);
            if (!string.IsNullOrWhiteSpace(normalized))
                return normalized;

            // GetDefaultCurrencyName is evaluated before this call, so the default-name chain runs
            // even when fallbackName is non-blank. A non-blank fallbackName still wins, either
            // mapped through the table or trimmed.
            return ResolveCurrencyName(fallbackName, null, GetDefaultCurrencyName(null));
        }

        /// <summary>
        /// Returns a symbol. For a matching id row it takes bPx(), then nG(), then fallbackName.
        /// Otherwise it takes symbolCandidate, then rateCandidate, then fallbackName, then the
        /// default name. Candidates here are only trimmed and never mapped through the currency
        /// table.
        /// </summary>
        public static string LookupSymbolById(int currencyId, string symbolCandidate = null, string rateCandidate = null, string fallbackName = null)
        {
            if (currencyId > 0 && IsMasterDatabaseReady())
            {
                try
                {
                    Currencies currencies = new Currencies();
                    currencies.Data_Get(false);
                    DataTable dt = currencies.Dt_Get;
                    bool found = false;
                    string byId = null;

                    if (dt != null && HasColumn(dt, UiStrings.iO()))
                    {
                        foreach (DataRow row in dt.Rows)
                        {
                            if (row == null || row.RowState == DataRowState.Deleted)
                                continue;

                            if (ToInt(row[UiStrings.iO()]) != currencyId)
                                continue;

                            // A matched row returns immediately, even if its result is blank, in
                            // the same way as LookupNameByIdOrFallback.
                            byId = PickFirstValue(
                                Convert.ToString(HasColumn(dt, UiStrings.bPx()) ? row[UiStrings.bPx()] : null),
                                Convert.ToString(HasColumn(dt, UiStrings.nG()) ? row[UiStrings.nG()] : null),
                                fallbackName);
                            found = true;
                            break;
                        }
                    }

                    ResetCurrencyWarning(ref _currencySymbolByIdWarningLogged);
                    if (found)
                        return byId;
                }
                catch (Exception ex)
                {
                    LogCurrencyWarning(ref _currencySymbolByIdWarningLogged, ex, UiStrings.Dsu(), UiStrings.DsV());
                }
            }

            string normalized = PickFirstValue(symbolCandidate, rateCandidate, null);
            if (!string.IsNullOrWhiteSpace(normalized))
                return normalized;

            // ResolveDefaultCurrencyName is evaluated eagerly as an argument, so its database
            // lookups run even when fallbackName is already set.
            return PickFirstValue(fallbackName, null, ResolveDefaultCurrencyName(null));
        }

        /// <summary>
        /// يحصل على العملة الأساسية أو المعرفة في التكوين.
        /// </summary>
        public static string ResolveDefaultCurrencyName(string currencyCode = null)
        {
            // Resolution order: the explicit code mapped through the table, then the base
            // currency's name, then the CurrName application setting, and finally the fixed text
            // UiStrings.ctX().
            string display = ResolveCurrencyName(currencyCode, null, null);
            if (!string.IsNullOrWhiteSpace(display))
                return display;

            display = ResolveBaseCurrencyName();
            if (!string.IsNullOrWhiteSpace(display))
                return display;

            try
            {
                // Only ConfigurationErrorsException is caught around the settings read.
                // ResolveCurrencyName handles its own failures internally.
                display = ResolveCurrencyName(AppSettings2.Default?.CurrName, null, null);
                if (!string.IsNullOrWhiteSpace(display))
                    return display;
            }
            catch (ConfigurationErrorsException ex)
            {
                LogCurrencyWarning(ref _baseCurrencySettingsWarningLogged, ex, UiStrings.Dsv(), UiStrings.DsW());
            }

            return UiStrings.ctX();
        }

        /// <summary>
        /// Uses the first candidate column that exists in the row's table and holds non-null,
        /// non-blank text as the name candidate. Blank column names, absent columns and null values
        /// are skipped. The result then goes through ResolveNameOrFallback, where currencyId still
        /// takes precedence over the text.
        /// </summary>
        public static string ResolveFromRowColumns(DataRow row, int currencyId, string fallbackName = null, params string[] candidateColumns)
        {
            string nameCandidate = string.Empty;

            if (row != null && row.Table != null && candidateColumns != null)
            {
                foreach (string columnName in candidateColumns)
                {
                    if (string.IsNullOrWhiteSpace(columnName) ||
                        !row.Table.Columns.Contains(columnName) ||
                        row[columnName] == null ||
                        row[columnName] == DBNull.Value)
                    {
                        continue;
                    }

                    nameCandidate = Convert.ToString(row[columnName]);
                    if (!string.IsNullOrWhiteSpace(nameCandidate))
                        break;
                }
            }

            return ResolveNameOrFallback(currencyId, nameCandidate, fallbackName);
        }

        /// <summary>
        /// Delegates directly to ResolveDefaultCurrencyName, so both names give identical results.
        /// </summary>
        public static string GetDefaultCurrencyName(string currencyCode = null)
        {
            return ResolveDefaultCurrencyName(currencyCode);
        }

        public static string ComposeLabel(string currencyCode, string minorUnitLabel)
        {
            // TrimEnd with an empty character array removes trailing white space only. Leading
            // spaces in currencyCode are kept.
            string major = string.IsNullOrWhiteSpace(currencyCode) ? string.Empty : currencyCode.TrimEnd(Array.Empty<char>());
            // The name shown is resolved from minorUnitLabel through the default-name chain, not
            // from currencyCode. When that name is blank, only the trimmed code is returned.
            string currencyName = GetDefaultCurrencyName(minorUnitLabel);
            return string.IsNullOrWhiteSpace(currencyName) ? major : (major + UiStrings.gc() + currencyName);
        }

        public static string PrefixedName(string currencyCode = null)
        {
            // GetDefaultCurrencyName falls back to the configured or fixed default name, so the
            // prefix is followed by some name even for a null code.
            return UiStrings.Dsw() + GetDefaultCurrencyName(currencyCode);
        }

        public static string FormatCurrencyLabel(string majorUnitLabel, string minorUnitLabel, object minorUnitValue, bool appendValueSuffix)
        {
            // minorUnitLabel is resolved through the default-name chain to produce the currency
            // name shown. A blank majorUnitLabel reuses that same name, which then triggers the
            // short form below.
            string currencyName = GetDefaultCurrencyName(minorUnitLabel);
            string resolvedMajorUnitLabel = string.IsNullOrWhiteSpace(majorUnitLabel) ? currencyName : ResolveCurrencyName(majorUnitLabel, null, majorUnitLabel.Trim());
            // When both labels resolve to the same text, ignoring case, the short form DsX() plus
            // the name is returned. In that case the value suffix is never added, even if
            // appendValueSuffix is true.
            if (string.Equals(resolvedMajorUnitLabel, currencyName, StringComparison.OrdinalIgnoreCase))
                return UiStrings.DsX() + currencyName;
            string result = UiStrings.Dsx() + resolvedMajorUnitLabel + UiStrings.DsY() + currencyName;

            if (appendValueSuffix)
            {
                // The suffix is appended only for a positive value. A null, DBNull, unparseable or
                // zero minorUnitValue becomes 0 in ToDecimal and adds nothing. The number is
                // written with the UiStrings.bPv() format in the invariant culture.
                decimal minorValue = ToDecimal(minorUnitValue);
                if (minorValue > 0m)
                    result += UiStrings.Dsy() + minorValue.ToString(UiStrings.bPv(), CultureInfo.InvariantCulture);
            }

            return result;
        }

        /// <summary>
        /// Builds a column header label for a table of amounts. An explicit Dsk() extended property
        /// wins outright. Otherwise the method gathers a currency name, a major label, a reference
        /// value and a suffix decision from extended properties and columns, then calls
        /// FormatCurrencyLabel.
        /// </summary>
        public static string ResolveTableCurrencyLabel(DataTable dt, string fallbackMinorUnitName = null)
        {
            if (dt != null)
            {
                // PropertyCollection is a Hashtable, so a missing key reads as null and
                // Convert.ToString turns it into an empty string instead of throwing.
                string explicitName = Convert.ToString(dt.ExtendedProperties[UiStrings.Dsk()]);
                if (!string.IsNullOrWhiteSpace(explicitName))
                    return explicitName.Trim();
            }

            // All arguments are evaluated before FirstNotEmpty runs, so ResolveDefaultCurrencyName
            // is called even when an earlier property or column already supplies a name.
            string candidate = FirstNotEmpty(
                dt == null ? null : Convert.ToString(dt.ExtendedProperties[UiStrings.nE()]),
                GetColumnText(dt, UiStrings.nE()),
                GetColumnText(dt, UiStrings.ne()),
                GetColumnText(dt, UiStrings.nF()),
                fallbackMinorUnitName,
                ResolveDefaultCurrencyName(fallbackMinorUnitName));
            // The chosen text is mapped once more through the default-name chain, so a code such
            // as the nE() value becomes the table's canonical name when a row matches.
            candidate = GetDefaultCurrencyName(candidate);

            // Without rows there are no column values to read, so the label falls back to the
            // prefixed form.
            if (dt == null || dt.Rows.Count == 0)
                return PrefixedName(candidate);

            // A DsL() property equal to "True", ignoring case, selects a fixed prefix plus the
            // name and skips the value and suffix logic.
            if (dt.ExtendedProperties.Contains(UiStrings.DsL()) &&
                string.Equals(Convert.ToString(dt.ExtendedProperties[UiStrings.DsL()]), bool.TrueString, StringComparison.OrdinalIgnoreCase))
                return UiStrings.Dsl() + candidate;

            // The major label comes from the first non-blank of an extended property and five
            // columns, scanned in each column's first non-null row. When none are present it
            // equals candidate, and FormatCurrencyLabel then returns the short form, because both
            // sides resolve from the same text.
            string explicitCandidate = FirstNotEmpty(
                Convert.ToString(dt.ExtendedProperties[UiStrings.CVp()]),
                GetColumnText(dt, UiStrings.mu()),
                GetColumnText(dt, UiStrings.nG()),
                GetColumnText(dt, UiStrings.iY()),
                GetColumnText(dt, UiStrings.mV()),
                GetColumnText(dt, UiStrings.nf()),
                candidate);
            // The value used for the optional suffix is the nD() property, or the first non-null
            // value from four columns in order, and 1 when none exists. A default of 1 means the
            // suffix can appear even without any value column.
            object valueReference =
                (dt.ExtendedProperties[UiStrings.nD()] ??
                 TryGetFirstExistingColumnValue(dt, UiStrings.nD()) ??
                 TryGetFirstExistingColumnValue(dt, UiStrings.nd()) ??
                 TryGetFirstExistingColumnValue(dt, UiStrings.DsM()) ??
                 TryGetFirstExistingColumnValue(dt, UiStrings.Dsm()) ??
                 1m);
            // Both ids come from the first row holding a non-null value in their column. An absent
            // column gives ToInt(null), which is 0.
            int fromCurrencyId = ToInt(TryGetFirstExistingColumnValue(dt, UiStrings.iO()));
            int toCurrencyId = ToInt(TryGetFirstExistingColumnValue(dt, UiStrings.io()));
            // A suffix is requested when both ids are positive and differ, or when any one of the
            // listed columns merely exists. Their values are never read. For example, ids 3 and 5
            // request a suffix, while ids 3 and 3 do not unless one of those columns is present.
            bool appendValueSuffix =
                (fromCurrencyId > 0 && toCurrencyId > 0 && fromCurrencyId != toCurrencyId) ||
                HasColumn(dt, UiStrings.bIE()) ||
                HasColumn(dt, UiStrings.bIe()) ||
                HasColumn(dt, UiStrings.CUT()) ||
                HasColumn(dt, UiStrings.nM()) ||
                HasColumn(dt, UiStrings.DsZ()) ||
                HasColumn(dt, UiStrings.Dsz()) ||
                HasColumn(dt, UiStrings.nN()) ||
                HasColumn(dt, UiStrings.no()) ||
                HasColumn(dt, UiStrings.nq());

            return FormatCurrencyLabel(explicitCandidate, candidate, valueReference, appendValueSuffix);
        }

        public static string FormatAmountInWords(decimal value, string currencyCode)
        {
            // MoneyPrintFormat chooses the unit names and the splitting rules for this currency
            // and value. Split returns the sign separately from non-negative integer and fraction
            // parts as longs.
            MoneyPrintFormat fmt = MoneyPrintFormat.ForValue(currencyCode, value);
            bool isNegative;
            long integerPortion, fractionPortion;
            fmt.Split(value, out isNegative, out integerPortion, out fractionPortion);

            string columnLabel = fmt.MajorUnitName;
            string fractionLabel = fmt.MinorUnitName;

            // The integer part is always spelled, even when it is zero, in which case IntToText
            // returns UiStrings.CuR(). The major unit name follows after the field separator.
            string result = (isNegative ? UiStrings.Cur() : string.Empty)
                          + IntToText(integerPortion)
                          + UiStrings.FieldSeparator()
                          + columnLabel;

            // The fraction clause is added only for a positive fraction. For example, a split into
            // 1250 and 50 yields the words for 1250 and the major name, then CuY(), the words for
            // 50 and the minor name.
            if (fractionPortion > 0)
                result += UiStrings.CuY() + IntToText(fractionPortion) + UiStrings.FieldSeparator() + fractionLabel;

            // The spelled text is wrapped between the fixed UiStrings.DTA() and DTa() texts.
            return UiStrings.DTA() + result + UiStrings.DTa();
        }

        /// <summary>
        /// Major-unit name for the given currency code.
        /// </summary>
        public static string GetMajorUnitName(string currencyCode)
        {
            // Reads only MoneyPrintFormat, with no database lookup in this file.
            return MoneyPrintFormat.For(currencyCode).MajorUnitName;
        }

        /// <summary>
        /// Minor-unit name for the given currency code.
        /// </summary>
        public static string GetMinorUnitName(string currencyCode)
        {
            // Reads only MoneyPrintFormat, as GetMajorUnitName does.
            return MoneyPrintFormat.For(currencyCode).MinorUnitName;
        }

        /// <summary>
        /// Number of decimals that should drive formatting everywhere.
        /// </summary>
        public static int GetDecimalPlaces(string currencyCode)
        {
            // Goes through GetCurrencyFormat, so the result is the matched row's decimal places or
            // 2, clamped to the range 0 to 6.
            int dec;
            string name, minor;
            GetCurrencyFormat(currencyCode, out dec, out name, out minor);
            return dec;
        }

        /// <summary>
        /// Returns the largest decimal-places value among the active currencies,
        /// never below the given floor and never above 6.
        /// </summary>
        public static int GetWidestDecimals(int floor)
        {
            // A negative floor is raised to 0. For example, with a floor of 2 and active rows
            // holding 3 and 8, the scan reaches 8 and the clamp below returns 6.
            int widest = (floor < 0) ? 0 : floor;
            if (!IsMasterDatabaseReady())
                return (widest <= 6) ? widest : 6;

            try
            {
                Currencies currencies = new Currencies();
                currencies.Data_Get(false);
                DataTable dt = currencies.Dt_Get;
                // A missing table, no rows or no BBs() column return the floor as it stands,
                // without scanning.
                if (dt == null || dt.Rows.Count == 0 || !HasColumn(dt, UiStrings.BBs()))
                {
                    ResetCurrencyWarning(ref _widestDecimalsLookupWarningLogged);
                    return widest;
                }

                // When the tR() column exists, a row is skipped only when its value is non-null
                // and converts to false. Rows with a null value still count.
                bool hasActive = HasColumn(dt, UiStrings.tR());
                foreach (DataRow row in dt.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted)
                        continue;
                    if (hasActive)
                    {
                        object active = row[UiStrings.tR()];
                        if (active != null && active != DBNull.Value && !Convert.ToBoolean(active))
                            continue;
                    }
                    // A null or unparseable decimal value reads as 0 and so never raises the
                    // maximum.
                    int dec = ToInt(row[UiStrings.BBs()]);
                    if (dec > widest) widest = dec;
                }

                ResetCurrencyWarning(ref _widestDecimalsLookupWarningLogged);
            }
            catch (Exception ex)
            {
                // If a row's value cannot be converted, the exception stops the scan. The maximum
                // found so far is kept and then clamped below.
                LogCurrencyWarning(ref _widestDecimalsLookupWarningLogged, ex, UiStrings.DTB(), UiStrings.DTb());
            }

            // The upper clamp applies after a full scan or after a caught failure.
            if (widest > 6) widest = 6;

            return widest;
        }

        /// <summary>
        /// Combines the loose-matched table row with fallbacks. Decimal places are clamped to the
        /// range 0 to 6, the major name falls back to the mapped code and then the default name,
        /// and the minor name falls back to a name inferred from the code and major name and then
        /// to UiStrings.DTC().
        /// </summary>
        public static void GetCurrencyFormat(string currencyCode, out int decimalPlaces, out string majorUnitName, out string minorUnitName)
        {
            CurrencyInfo fallback = BuildCurrencyMinorUnitFallback(currencyCode);

            decimalPlaces = fallback.DecimalPlaces;
            if (decimalPlaces < 0)
                decimalPlaces = 0;
            if (decimalPlaces > 6)
                decimalPlaces = 6;

            majorUnitName = FirstNotEmpty(
                fallback.MajorUnitName,
                ResolveCurrencyName(currencyCode, null, GetDefaultCurrencyName(null)),
                UiStrings.aVN());
            minorUnitName = FirstNotEmpty(
                fallback.MinorUnitName,
                Currencies.InferDefaultMinorUnitName(fallback.CurrencyCode, majorUnitName),
                UiStrings.DTC());
        }

        /// <summary>
        /// Starts from a default of 2 decimals with names derived from the code, then replaces it
        /// with the first row that loosely matches the code. A blank code matches the very first
        /// non-deleted row, because MatchesCurrencyLooseForMinorUnits returns true for blank input.
        /// </summary>
        private static CurrencyInfo BuildCurrencyMinorUnitFallback(string currencyCode)
        {
            string normalizedCode = (currencyCode ?? string.Empty).Trim();
            // The default names are computed before the readiness check. ResolveCurrencyName and
            // the default-name chain apply their own checks.
            CurrencyInfo fallback = new CurrencyInfo
            {
                CurrencyCode = normalizedCode,
                MajorUnitName = ResolveCurrencyName(normalizedCode, null, GetDefaultCurrencyName(null)),
                MinorUnitName = Currencies.InferDefaultMinorUnitName(normalizedCode, normalizedCode),
                DecimalPlaces = 2
            };

            if (!IsMasterDatabaseReady())
                return fallback;

            try
            {
                Currencies currencies = new Currencies();
                currencies.Data_Get(false);
                DataTable dt = currencies.Dt_Get;
                if (dt == null || dt.Rows.Count == 0)
                {
                    ResetCurrencyWarning(ref _currencyMinorUnitLookupWarningLogged);
                    return fallback;
                }

                CurrencyInfo minorUnitResult = null;
                foreach (DataRow row in dt.Rows)
                {
                    if (row == null || row.RowState == DataRowState.Deleted)
                        continue;

                    string rowCode = Convert.ToString(HasColumn(dt, UiStrings.nG()) ? row[UiStrings.nG()] : null);
                    string currencyName = Convert.ToString(HasColumn(dt, UiStrings.mu()) ? row[UiStrings.mu()] : null);
                    string currencySymbol = Convert.ToString(HasColumn(dt, UiStrings.bPx()) ? row[UiStrings.bPx()] : null);
                    string currencySubCode = Convert.ToString(HasColumn(dt, UiStrings.bPT()) ? row[UiStrings.bPT()] : null);

                    // Matching is by equality or by substring in either direction, against the
                    // row's code, name, symbol and bPT() value. The first match wins, so the row
                    // order in the table decides ties.
                    if (!MatchesCurrencyLooseForMinorUnits(normalizedCode, rowCode, currencyName, currencySymbol, currencySubCode))
                        continue;

                    string minorUnitName = Convert.ToString(HasColumn(dt, UiStrings.bPW()) ? row[UiStrings.bPW()] : null);
                    // An absent BBs() column gives 2. A present but null value gives 0 through
                    // ToInt, and a negative value is raised to 0 below.
                    int decPlaces = HasColumn(dt, UiStrings.BBs()) ? ToInt(row[UiStrings.BBs()]) : 2;

                    minorUnitResult = new CurrencyInfo
                    {
                        CurrencyCode = rowCode,
                        MajorUnitName = FirstNotEmpty(currencyName, rowCode, currencySymbol, fallback.MajorUnitName),
                        MinorUnitName = FirstNotEmpty(
                            minorUnitName,
                            Currencies.InferDefaultMinorUnitName(rowCode, currencyName),
                            fallback.MinorUnitName),
                        DecimalPlaces = (decPlaces > 0) ? decPlaces : 0
                    };
                    break;
                }

                ResetCurrencyWarning(ref _currencyMinorUnitLookupWarningLogged);
                if (minorUnitResult != null)
                    return minorUnitResult;
            }
            catch (Exception ex)
            {
                LogCurrencyWarning(ref _currencyMinorUnitLookupWarningLogged, ex, UiStrings.DTc(), UiStrings.DTD());
            }

            // Returned when the database is not ready, when no row matches, or after a logged
            // exception.
            return fallback;
        }

        /// <summary>
        /// A blank input matches everything. Otherwise a candidate matches when it equals the input
        /// ignoring case, or when either string contains the other. For example, input "EUR"
        /// matches candidate "EURO". Blank candidates are skipped, and only the candidates are
        /// trimmed here.
        /// </summary>
        private static bool MatchesCurrencyLooseForMinorUnits(string input, params string[] candidates)
        {
            if (string.IsNullOrWhiteSpace(input))
                return true;

            foreach (string candidateRaw in candidates)
            {
                if (string.IsNullOrWhiteSpace(candidateRaw))
                    continue;

                string candidate = candidateRaw.Trim();
                if (string.Equals(input, candidate, StringComparison.OrdinalIgnoreCase))
                    return true;

                if (candidate.IndexOf(input, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    input.IndexOf(candidate, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// يحوّل العدد الصحيح إلى نص كامل باستخدام المجموعة الصحيحة (آلاف/مليون) حسب الرقم.
        /// </summary>
        private static string IntToText(long value)
        {
            // Zero returns UiStrings.CuR() directly, because the loop below would produce no parts
            // for it.
            if (value == 0) return UiStrings.CuR();
            // A negative value is spelled as its absolute value with the same UiStrings.Cur()
            // prefix that FormatAmountInWords uses for a negative amount.
            if (value < 0) return UiStrings.Cur() + IntToText(Math.Abs(value));

            // Index i in these three arrays names the group worth 1000 to the power i. Index 0 is
            // empty, because the lowest block is spelled without a group word.
            string[] groups = {
                UiStrings.EmptyValueText(), UiStrings.CuS(), UiStrings.Cus(), UiStrings.CuT(), UiStrings.Cut()
            };
            string[] dualGroups = {
                UiStrings.EmptyValueText(), UiStrings.CuU(), UiStrings.Cuu(), UiStrings.CuV(), UiStrings.Cuv()
            };
            string[] pluralGroups = {
                UiStrings.EmptyValueText(), UiStrings.CuW(), UiStrings.Cuw(), UiStrings.CuX(), UiStrings.Cux()
            };

            List<string> parts = new List<string>();
            int index = 0;
            // Each pass takes the lowest three digits as a block, then divides by 1000 and moves
            // to the next group index.
            while (value > 0)
            {
                int block = (int)(value % 1000);
                if (block > 0)
                {
                    string text;
                    // The wording depends on the block's count: a count of 1 uses the groups word
                    // alone, 2 uses the dualGroups word alone, 3 to 10 use the number plus the
                    // pluralGroups word, and any other count uses the number plus the groups word.
                    // For example, 2,005,000 gives dualGroups[2] followed by the words for 5 with
                    // pluralGroups[1].
                    if (index == 0)
                    {
                        text = BlockToText(block);
                    }
                    else if (block == 1)
                    {
                        text = groups[index];
                    }
                    else if (block == 2)
                    {
                        text = dualGroups[index];
                    }
                    else if (block >= 3 && block <= 10)
                    {
                        text = BlockToText(block) + UiStrings.FieldSeparator() + pluralGroups[index];
                    }
                    else
                    {
                        text = BlockToText(block) + UiStrings.FieldSeparator() + groups[index];
                    }
                    // Inserting at the front keeps the highest group first, because blocks are
                    // read from the lowest upward.
                    parts.Insert(0, text);
                }

                value /= 1000;
                index++;
            }

            // Blank parts are dropped so that an empty entry never adds a stray joiner.
            return string.Join(UiStrings.CuY(), parts.FindAll(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Spells 1 to 999. The hundreds word comes first, then the remainder, where a value of 20
        /// or more is written as the unit word, CuY() and the tens word. For example, 345 gives
        /// hundreds[3], CuY(), small[5], CuY(), tens[4]. For 317, teens[7] follows hundreds[3].
        /// </summary>
        private static string BlockToText(int value)
        {
            string[] small = {
                UiStrings.EmptyValueText(), UiStrings.Cuy(), UiStrings.CuZ(), UiStrings.Cuz(), UiStrings.CVA(), UiStrings.CVa(), UiStrings.CVB(), UiStrings.CVb(), UiStrings.CVC(), UiStrings.CVc()
            };
            string[] tens = {
                UiStrings.EmptyValueText(), UiStrings.EmptyValueText(), UiStrings.CVD(), UiStrings.CVd(), UiStrings.CVE(), UiStrings.CVe(), UiStrings.CVF(), UiStrings.CVf(), UiStrings.CVG(), UiStrings.CVg()
            };
            string[] teens = {
                UiStrings.CVl(), UiStrings.CVM(), UiStrings.CVm(), UiStrings.DTd(), UiStrings.DTE(), UiStrings.DTe(), UiStrings.DTF(), UiStrings.DTf(), UiStrings.DTG(), UiStrings.DTg()
            };
            string[] hundreds = {
                UiStrings.EmptyValueText(), UiStrings.CVH(), UiStrings.CVh(), UiStrings.CVI(), UiStrings.CVi(), UiStrings.CVJ(), UiStrings.CVj(), UiStrings.CVK(), UiStrings.CVk(), UiStrings.CVL()
            };

            List<string> parts = new List<string>();
            // For blocks below 1000, hundred is 0 to 9 and rest is 0 to 99, which keeps every
            // array index in bounds.
            int hundred = value / 100;
            int rest = value % 100;
            if (hundred > 0) parts.Add(hundreds[hundred]);
            if (rest > 0)
            {
                // Values 10 to 19 come from teens at offset rest minus 10, so 10 reads teens[0].
                // Values below 10 come from small.
                if (rest < 10) parts.Add(small[rest]);
                else if (rest < 20) parts.Add(teens[rest - 10]);
                else
                {
                    int unit = rest % 10;
                    int ten = rest / 10;
                    if (unit > 0) parts.Add(small[unit] + UiStrings.CuY() + tens[ten]);
                    else parts.Add(tens[ten]);
                }
            }

            return string.Join(UiStrings.CuY(), parts.FindAll(p => !string.IsNullOrWhiteSpace(p)));
        }

        /// <summary>
        /// Holds the result of BuildCurrencyMinorUnitFallback. Both places that create one set all
        /// four properties.
        /// </summary>
        private sealed class CurrencyInfo
        {
            public string CurrencyCode { get; set; }

            public string MajorUnitName { get; set; }

            public string MinorUnitName { get; set; }

            /// <summary>
            /// The default of 2 applies only when an instance is created without setting
            /// DecimalPlaces.
            /// </summary>
            public int DecimalPlaces { get; set; } = 2;
        }
    }
}
