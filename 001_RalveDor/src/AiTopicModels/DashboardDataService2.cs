/*
 * Reads company, dashboard, account, invoice, item, stock, currency, user and fiscal-year data
 * from a MySQL database and turns each result into a small result object or a ready-made answer
 * card. Most methods take SQL text from Localization2.UiStrings, sometimes spliced with fragments
 * from helpers such as MelroliaInvoiceKinds or PostedEntriesSqlFilter, bind MySqlParameter values,
 * and read rows through the DatabaseAccess held in _db. Several methods build on others: dashboard
 * counts reuse the customer and supplier card builders, the name-search card calls
 * FindChoiceOptions, and the balance, item and sales-row loaders call LoadCompanySettings for a
 * currency label. NULL columns become 0, null, empty text or DateTime.MinValue through ToInt,
 * ToDecimal or explicit DBNull checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using MySql.Data.MySqlClient;
using RalveDor.Classes;
using RalveDor.AppForms.AI;

namespace AiTopicModels
{
    /// <summary>
    /// مستودع بيانات الشريك الذكي: يركّب استعلامات قاعدة البيانات للنيّات المختلفة
    /// (رصيد حساب، حركة حساب، تفاصيل فاتورة، مخزون صنف...). كل عملية تعيد DTO داخلياً.
    /// </summary>
    internal sealed class DashboardDataService2
    {
        /// <summary>
        /// The constructor creates one DatabaseAccess, and every querying method of the instance
        /// shares it. Each query opens its own command and reader through it and disposes both in
        /// using blocks before the method returns.
        /// </summary>
        private readonly RalveDor.Classes.DatabaseAccess _db;

        public DashboardDataService2()
        {
            _db = new DatabaseAccess();
        }

        /// <summary>إعدادات الشركة: الاسم وتعدد العملات وعملة الأساس.</summary>
        public CompanyProfile LoadCompanySettings()
        {
            // Only the first row of the settings query is read. When there is no row, an empty
            // CompanyProfile comes back rather than null, so callers can still run their ??
            // currency fallback chain without a null check.
            var sql = Localization2.UiStrings.FZV();
            using (var cmd = this._db.CreateCommand(sql))
            using (var dr = cmd.ExecuteReader())
            {
                if (!dr.Read())
                {
                    return new CompanyProfile();
                }

                // Only a non-NULL value equal to 1 sets AllowMultiCurrency, so NULL, 0 and 2 all
                // give false. The text columns keep NULL as null rather than empty text, and the
                // ?? currency chains elsewhere in this class depend on that.
                return new CompanyProfile
                {
                    CompanyName = dr[Localization2.UiStrings.iv()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.iv()]),
                    AllowMultiCurrency = dr[Localization2.UiStrings.iP()] != DBNull.Value &&
                                         Convert.ToInt32(dr[Localization2.UiStrings.iP()], CultureInfo.InvariantCulture) == 1,
                    CurrNameFallback = dr[Localization2.UiStrings.iY()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.iY()]),
                    BaseCurrencyCode = dr[Localization2.UiStrings.nG()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.nG()]),
                    BaseCurrencyName = dr[Localization2.UiStrings.mu()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.mu()])
                };
            }
        }

        /// <summary>لوحة ملخص المنظومة الكلية.</summary>
        public DashboardStats LoadDashboardCounts()
        {
            // Each statistic costs a separate round trip. A scalar query that returns no row gives
            // null from ExecuteScalar, and ToInt or ToDecimal turns that into 0, so an empty
            // database yields zeros instead of an exception.
            var stats = new DashboardStats();
            var accountCountSql = Localization2.UiStrings.FZv();
            stats.AccountCount = ToInt(_db.ExecuteScalar(accountCountSql, null));

            // Customer and supplier counts go through the card builders, so the dashboard and the
            // answer cards count by the same category query. The card's title and texts are built
            // and then discarded here.
            stats.CustomerCount = this.BuildCustomerCountCard().Count;

            stats.SupplierCount = this.BuildSupplierCountCard().Count;

            // BuildItemSummaryCard reuses the FZW() and FZw() texts used here for item and unit
            // counts. Editing either string changes both the dashboard and that card.
            var itemCountSql = Localization2.UiStrings.FZW();
            string unitCountSql = Localization2.UiStrings.FZw();
            stats.ItemCount = ToInt(_db.ExecuteScalar(itemCountSql, null));

            stats.ItemUnitCount = ToInt(_db.ExecuteScalar(unitCountSql, null));

            string invoiceCountSql = Localization2.UiStrings.FZX();
            stats.InvoiceCount = ToInt(_db.ExecuteScalar(invoiceCountSql, null));

            // The on-hand expression from MelroliaStockMovements sits between the FZx() and FZY()
            // fragments, so its text must fit that position.
            string inventorySql = Localization2.UiStrings.FZx() + MelroliaStockMovements.OnHandExpr(Localization2.UiStrings.EmptyValueText(), Localization2.UiStrings.QuantityField()) + Localization2.UiStrings.FZY();
            stats.InventoryValue = ToDecimal(_db.ExecuteScalar(inventorySql, null));

            // Sales and purchases share the FZy()/axF() wrapper and differ only in the
            // invoice-kind list spliced between the two pieces. Any change to the wrapper
            // therefore affects both totals at once.
            string salesSql = Localization2.UiStrings.FZy() +
                              MelroliaInvoiceKinds.In(Localization2.UiStrings.EmptyValueText(), MelroliaInvoiceKinds.SaleKinds) +
                              Localization2.UiStrings.axF();
            stats.TotalSales = ToDecimal(_db.ExecuteScalar(salesSql, null));

            string purchasesSql = Localization2.UiStrings.FZy() +
                                  MelroliaInvoiceKinds.In(Localization2.UiStrings.EmptyValueText(), MelroliaInvoiceKinds.PurchaseKinds) +
                                  Localization2.UiStrings.axF();
            stats.TotalPurchases = ToDecimal(_db.ExecuteScalar(purchasesSql, null));

            var latestSql = Localization2.UiStrings.FZZ();
            using (var cmd = this._db.CreateCommand(latestSql))
            using (var dr = cmd.ExecuteReader())
            {
                // If the latest-invoice query returns no row, LatestInvoiceCode and
                // LatestInvoiceDate keep whatever DashboardStats starts with. A row with a NULL
                // date gives DateTime.MinValue instead.
                if (dr.Read())
                {
                    stats.LatestInvoiceCode = dr[Localization2.UiStrings.mi()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.mi()]);
                    stats.LatestInvoiceDate = dr[Localization2.UiStrings.mr()] == DBNull.Value
                        ? DateTime.MinValue
                        : Convert.ToDateTime(dr[Localization2.UiStrings.mr()], CultureInfo.InvariantCulture);
                }
            }

            return stats;
        }

        /// <summary>ملخص المبيعات: عدد الفواتير والإجمالي والمدفوع والمتبقي وآخر فاتورة.</summary>
        public SalesSummary LoadInvoiceSummary()
        {
            // Two independent queries fill one summary: the aggregated totals first, then the most
            // recent sale invoice. A missing row in either query leaves its fields at their
            // initial values.
            var summary = new SalesSummary();
            var totalsSql = Localization2.UiStrings.FZz() +
                            MelroliaInvoiceKinds.In(Localization2.UiStrings.EmptyValueText(), MelroliaInvoiceKinds.SaleKinds) +
                            Localization2.UiStrings.axF();
            using (var cmd = this._db.CreateCommand(totalsSql))
            using (var dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    // The four aggregate columns pass through ToInt and ToDecimal. NULL sums, for
                    // example when no invoice of the listed kinds exists, therefore become 0
                    // rather than DBNull.
                    summary.InvoiceCount = ToInt(dr[Localization2.UiStrings.czP()]);
                    summary.TotalSales = ToDecimal(dr[Localization2.UiStrings.FzA()]);
                    summary.TotalPaid = ToDecimal(dr[Localization2.UiStrings.Fza()]);
                    summary.TotalRemaining = ToDecimal(dr[Localization2.UiStrings.FzB()]);
                }
            }

            // This query uses the same sale-kind list as the totals query, wrapped by Fzb() and
            // FzC(). Which row counts as the last one depends entirely on the ordering written in
            // that SQL text.
            var lastSql = Localization2.UiStrings.Fzb() +
                          MelroliaInvoiceKinds.In(Localization2.UiStrings.EmptyValueText(), MelroliaInvoiceKinds.SaleKinds) +
                          Localization2.UiStrings.FzC();
            using (var cmd = this._db.CreateCommand(lastSql))
            using (var dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    summary.LastInvoiceCode = dr[Localization2.UiStrings.mi()] == DBNull.Value
                        ? null
                        : Convert.ToString(dr[Localization2.UiStrings.mi()]);
                    summary.LastInvoiceDate = dr[Localization2.UiStrings.mr()] == DBNull.Value
                        ? DateTime.MinValue
                        : Convert.ToDateTime(dr[Localization2.UiStrings.mr()], CultureInfo.InvariantCulture);
                }
            }

            return summary;
        }

        /// <summary>أفضل الأصناف مبيعاً.</summary>
        public List<TopItemSales> LoadItemSalesRows(int fromValue, int limit)
        {
            var rows = new List<TopItemSales>();
            // A full settings query runs on every call just to label the currency. The label is
            // the first non-null value among code, name, fallback name and aVN(); because ?? skips
            // only null, a non-null empty code still wins.
            var company = this.LoadCompanySettings();
            string currency = company.BaseCurrencyCode ?? company.BaseCurrencyName ?? company.CurrNameFallback ?? Localization2.UiStrings.aVN();
            // The statement is assembled from five pieces in SQL order: the head, the sale-kind
            // filter on cYB(), a middle fragment, the non-gift line condition on bWU(), and the
            // Fzd() tail. The tail must contain the FzE() and Fze() placeholders bound below.
            string sql = Localization2.UiStrings.Fzc() +
                         MelroliaInvoiceKinds.In(Localization2.UiStrings.cYB(), MelroliaInvoiceKinds.SaleKinds) +
                         Localization2.UiStrings.FzD() +
                         MelroliaInvoiceKinds.NonGiftLine(Localization2.UiStrings.bWU()) +
                         Localization2.UiStrings.Fzd();
            using (var cmd = this._db.CreateCommand(sql))
            {
                // fromValue and limit travel as MySqlParameter values rather than being pasted
                // into the text. Their parameter names must match the placeholders inside the
                // statement.
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.FzE(), fromValue));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Every row receives the same currency label, which is computed once
                        // before the query runs. NULL quantities and totals become 0.
                        rows.Add(new TopItemSales
                        {
                            ItemName = dr[Localization2.UiStrings.ItemCodeField()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.ItemCodeField()]),
                            TotalQty = ToDecimal(dr[Localization2.UiStrings.cuD()]),
                            TotalSales = ToDecimal(dr[Localization2.UiStrings.FzA()]),
                            CurrencyLabel = currency
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>إجابة جاهزة: عدد الحسابات.</summary>
        public TopicSummary BuildAccountCountCard()
        {
            // This card uses the same FZv() count text as LoadDashboardCounts, so the card and the
            // dashboard show the same account figure.
            var title = Localization2.UiStrings.FzF();
            int count = ToInt(_db.ExecuteScalar(Localization2.UiStrings.FZv(), null));
            var extra = Localization2.UiStrings.Fzf();
            return new TopicSummary
            {
                Title = title,
                Count = count,
                ExtraText = extra,
                SampleSuggestion = Localization2.UiStrings.Ebp()
            };
        }

        /// <summary>
        /// Customers are counted by the category value cah(). LoadCustomerAccountSummaries passes
        /// the same value, which keeps the customer count and the customer summaries on one
        /// category.
        /// </summary>
        public TopicSummary BuildCustomerCountCard()
        {
            int count = this.CountPartiesByCategory(Localization2.UiStrings.cah());
            var title = Localization2.UiStrings.FzG();
            var extra = Localization2.UiStrings.Fzg();
            return new TopicSummary
            {
                Title = title,
                Count = count,
                ExtraText = extra,
                SampleSuggestion = Localization2.UiStrings.Ebp()
            };
        }

        /// <summary>إجابة جاهزة: عدد الأصناف.</summary>
        public TopicSummary BuildItemCountCard()
        {
            // The count comes from FzH(), which is a separate text from the FZW() item count used
            // by LoadDashboardCounts and BuildItemSummaryCard.
            var sql = Localization2.UiStrings.FzH();
            return new TopicSummary
            {
                Title = Localization2.UiStrings.Fxb(),
                Count = ToInt(_db.ExecuteScalar(sql, null)),
                ExtraText = Localization2.UiStrings.Fzh(),
                SampleSuggestion = Localization2.UiStrings.DDt()
            };
        }

        /// <summary>
        /// The count comes from FzI(), not the FZw() text the dashboard uses for item units, so the
        /// two unit figures come from separate queries.
        /// </summary>
        public TopicSummary BuildUnitCountCard()
        {
            var sql = Localization2.UiStrings.FzI();
            int count = ToInt(_db.ExecuteScalar(sql, null));
            var extra = Localization2.UiStrings.Fzi();
            return new TopicSummary
            {
                Title = Localization2.UiStrings.bfp(),
                Count = count,
                ExtraText = extra,
                SampleSuggestion = Localization2.UiStrings.Ebp()
            };
        }

        /// <summary>
        /// Suppliers are counted by the category value FzJ(), the same value
        /// LoadSupplierAccountSummaries passes.
        /// </summary>
        public TopicSummary BuildSupplierCountCard()
        {
            int count = this.CountPartiesByCategory(Localization2.UiStrings.FzJ());
            var title = Localization2.UiStrings.Fzj();
            var extra = Localization2.UiStrings.FzK();
            return new TopicSummary
            {
                Title = title,
                Count = count,
                ExtraText = extra,
                SampleSuggestion = Localization2.UiStrings.Fzk()
            };
        }

        /// <summary>لقطة مالية للوحة من تاريخ آخر قيد حتى اليوم.</summary>
        public bool TryBuildFinancialSnapshot(out DashboardFinancialSnapshot snapshot, out DateTime fromDate, out DateTime toDate)
        {
            snapshot = null;
            // The range runs from the date ResolveAnchorDate finds for today up to today. Both out
            // dates are assigned before the try block, so the caller receives them even when the
            // snapshot fails and false comes back.
            fromDate = ResolveAnchorDate(DateTime.Today);
            toDate = DateTime.Today;
            try
            {
                // The constructor argument 7 and the third BuildSnapshot argument 0 are passed as
                // fixed values. A null snapshot is reported as false, just like a thrown
                // exception.
                var service = new DashboardFinancialConsistencyService(7);
                snapshot = service.BuildSnapshot(fromDate, toDate, 0);
                return snapshot != null;
            }
            catch (Exception ex)
            {
                // An exception from the snapshot service is logged through TryLogException with
                // the General category and Error severity and then swallowed. The method returns
                // false with snapshot set to null and does not rethrow.
                RalveDor.Models.DaqiqErrorHandling.TryLogException(ex, RalveDor.Models.DaqiqErrorCategory.General, Localization2.UiStrings.FzL(), null, Localization2.UiStrings.Flo(), Localization2.UiStrings.Fzl(), null, null, null, RalveDor.Models.DaqiqErrorSeverity.Error);
                snapshot = null;
                return false;
            }
        }

        /// <summary>تاريخ آخر قيد حتى التاريخ المعطى، وإلا بداية سنته.</summary>
        private DateTime ResolveAnchorDate(DateTime date)
        {
            // Only the date part of the argument is bound, so the time of day never affects the
            // search. Example: if the scalar is NULL or there is no row for a date in year Y, the
            // result is 1 January of Y at midnight.
            var sql = Localization2.UiStrings.FzM();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BKh(), date.Date));
                var value = cmd.ExecuteScalar();
                if (value != null && value != DBNull.Value)
                {
                    // The found value is truncated to its date part, so a timestamp returned by
                    // the query becomes midnight of that day.
                    var found = Convert.ToDateTime(value, CultureInfo.InvariantCulture);
                    return found.Date;
                }
            }

            return new DateTime(date.Year, 1, 1);
        }

        /// <summary>عدّ الأطراف لتصنيف معين.</summary>
        private int CountPartiesByCategory(string category)
        {
            // This is one scalar query, with the category bound under the dqZ() name. No matching
            // rows or a NULL result both yield 0.
            var sql = Localization2.UiStrings.Fzm();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.dqZ(), category));
                return ToInt(cmd.ExecuteScalar());
            }
        }

        /// <summary>إجابة جاهزة: بحث بالاسم.</summary>
        public TopicSummary BuildCustomerSearchCard(string name)
        {
            // The trimmed name is wrapped in lh() on both sides and bound as BAx(). A null name
            // becomes an empty string, so the pattern is then just the two lh() pieces. The title
            // and suggestion use the name as given, untrimmed, and a null name concatenates as
            // empty text.
            var pattern = Localization2.UiStrings.lh() + (name ?? string.Empty).Trim() + Localization2.UiStrings.lh();
            var sql = Localization2.UiStrings.FzN();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BAx(), pattern));
                var count = ToInt(cmd.ExecuteScalar());
                var title = Localization2.UiStrings.Fzn() + name;
                return new TopicSummary
                {
                    Title = title,
                    Count = count,
                    ExtraText = count > 0 ? Localization2.UiStrings.FzO() + name + Localization2.UiStrings.Fzo() + name : null,
                    SampleSuggestion = name
                };
            }
        }

        /// <summary>إجابة جاهزة: حساب/عميل/مورد بالاسم (أفضل تطابق).</summary>
        public TopicSummary BuildItemSearchCard(string name)
        {
            // The name is resolved through FindChoiceOptions with a limit of 3, but only the first
            // option is used. The query's own ordering therefore decides the match, and the other
            // two options are fetched and ignored.
            var options = this.FindChoiceOptions(name, 3);
            if (options.Count == 0)
            {
                // With no options the card has Count 0, the FzP() title followed by the raw name,
                // and no ExtraText. The second query is skipped entirely.
                return new TopicSummary
                {
                    Title = Localization2.UiStrings.FzP() + name,
                    Count = 0,
                    SampleSuggestion = Localization2.UiStrings.Ebp()
                };
            }

            var best = options[0];
            var sql = Localization2.UiStrings.Fzp();
            using (var cmd = this._db.CreateCommand(sql))
            {
                // The second query counts by the chosen option's Id, bound as eQd(). The title and
                // suggestion use that option's short name, not the text the user typed.
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.eQd(), best.Id));
                var count = ToInt(cmd.ExecuteScalar());
                var title = Localization2.UiStrings.FzQ() + best.ShortSuggestion;
                return new TopicSummary
                {
                    Title = title,
                    Count = count,
                    ExtraText = Localization2.UiStrings.Fzq(),
                    SampleSuggestion = best.ShortSuggestion
                };
            }
        }

        /// <summary>إجابة جاهزة: عدد الأصناف والوحدات.</summary>
        public TopicOverview BuildItemSummaryCard()
        {
            // Count comes from FZW(), and the extra text appends the FZw() count formatted by
            // FormatScalarCount. This card therefore costs two queries.
            var title = Localization2.UiStrings.FzR();
            int count = ToInt(_db.ExecuteScalar(Localization2.UiStrings.FZW(), null));
            var extra = Localization2.UiStrings.Fzr() + this.FormatScalarCount(Localization2.UiStrings.FZw());
            return new TopicOverview
            {
                Title = title,
                Count = count,
                ExtraText = extra,
                SampleSuggestion = Localization2.UiStrings.FOI()
            };
        }

        /// <summary>إجابة جاهزة: صنف بالاسم (أو كود).</summary>
        public TopicOverview BuildItemNameSearchCard(string name)
        {
            // Pattern building, null handling and zero-match behaviour match
            // BuildCustomerSearchCard. This method runs the FzS() statement and uses its own title
            // and hint strings.
            var pattern = Localization2.UiStrings.lh() + (name ?? string.Empty).Trim() + Localization2.UiStrings.lh();
            var sql = Localization2.UiStrings.FzS();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BAx(), pattern));
                var count = ToInt(cmd.ExecuteScalar());
                var title = Localization2.UiStrings.Fzs() + name;
                return new TopicOverview
                {
                    Title = title,
                    Count = count,
                    ExtraText = count > 0 ? Localization2.UiStrings.FzT() + name + Localization2.UiStrings.Fzt() + name : null,
                    SampleSuggestion = name
                };
            }
        }

        /// <summary>قيمة عددية من استعلام يعيد عموداً واحداً، منسّقة كنص.</summary>
        private string FormatScalarCount(string sql)
        {
            // A null or DBNull scalar becomes 0 before formatting. The bfq() format is applied
            // with invariant culture, so the output does not depend on the current thread culture.
            return ToInt(_db.ExecuteScalar(sql, null)).ToString(Localization2.UiStrings.bfq(), CultureInfo.InvariantCulture);
        }

        private static string WrapColumnExpression(string column)
        {
            // The column text is placed between the FzU() and Fzu() fragments. FindChoiceOptions
            // uses this to wrap its account, customer and supplier columns the same way.
            return Localization2.UiStrings.FzU() + column + Localization2.UiStrings.Fzu();
        }

        /// <summary>
        /// تطبيع للبحث بالاسم: توحيد أشكال الألف والهاء والياء واستبدال النمط بفاصل.
        /// </summary>
        private static string NormalizeSearchText(string text)
        {
            // Null, empty or whitespace-only input returns empty text without running the
            // replacements.
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;
            var result = text.Trim();
            // The hamza and madda forms of alef fold to bare alef, ta marbuta to ha, and alef
            // maqsura to ya, so these spelling variants compare equal. For example, أحمد becomes
            // احمد and مكتبة becomes مكتبه.
            result = result.Replace('أ', 'ا').Replace('إ', 'ا').Replace('آ', 'ا').Replace('ة', 'ه').Replace('ى', 'ي');
            // The regex replacement runs after the character folding and before the final Trim.
            // Separators it produces at either end are therefore removed.
            result = System.Text.RegularExpressions.Regex.Replace(result, Localization2.UiStrings.bOz(), Localization2.UiStrings.FieldSeparator());
            return result.Trim();
        }

        /// <summary>
        /// يعيد أفضل الحسابات التي تطابق النص بعد تطبيعه: مطابقة تامة، ثم تمهيدية، ثم جزئية بالكلمات.
        /// </summary>
        public List<ChoiceOption> FindChoiceOptions(string text, int limit)
        {
            // One input is turned into several bound search forms: raw (trimmed only), norm
            // (normalised), like (norm wrapped in lh()), pref (norm followed by lh()), and up to
            // three token patterns. For example, محمد علي gives the tokens محمد and علي; t1 and t2
            // wrap them, and t3 is lh() alone.
            var options = new List<ChoiceOption>();
            string raw = (text ?? string.Empty).Trim();
            string norm = NormalizeSearchText(raw);
            string like = Localization2.UiStrings.lh() + norm + Localization2.UiStrings.lh();
            string pref = norm + Localization2.UiStrings.lh();
            // Tokens are split on single spaces after normalisation, and empty entries are
            // dropped, so repeated spaces create no empty tokens. Words beyond the third do not
            // get a token pattern of their own.
            string[] toks = norm.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // With no tokens (blank input), t1 reuses like. t2 and t3 fall back to lh() alone when
            // the input has fewer than two or three words.
            string t1 = toks.Length > 0 ? Localization2.UiStrings.lh() + toks[0] + Localization2.UiStrings.lh() : like;
            string t2 = toks.Length > 1 ? Localization2.UiStrings.lh() + toks[1] + Localization2.UiStrings.lh() : Localization2.UiStrings.lh();
            string t3 = toks.Length > 2 ? Localization2.UiStrings.lh() + toks[2] + Localization2.UiStrings.lh() : Localization2.UiStrings.lh();
            // The wrapped account expression is spliced into the statement seven times, and the
            // customer and supplier expressions twice each. A change to WrapColumnExpression or to
            // these column fragments alters every one of those comparisons together.
            string acc = WrapColumnExpression(Localization2.UiStrings.FzV());
            string cust = WrapColumnExpression(Localization2.UiStrings.Fzv());
            string sup = WrapColumnExpression(Localization2.UiStrings.FzW());
            string sql = Localization2.UiStrings.Fzw() + acc + Localization2.UiStrings.FzX() + acc + Localization2.UiStrings.Fzx() + acc + Localization2.UiStrings.FzY() + acc
                + Localization2.UiStrings.Fzy() + cust + Localization2.UiStrings.FzZ() + sup + Localization2.UiStrings.Fzz() + acc + Localization2.UiStrings.fAA() + acc
                + Localization2.UiStrings.fAa() + acc + Localization2.UiStrings.fAB() + cust + Localization2.UiStrings.fAb() + sup + Localization2.UiStrings.fAC();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BAx(), like));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fAc(), pref));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fAD(), raw));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fAd(), norm));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fAE(), t1));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fAe(), t2));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fAF(), t3));
                // The limit goes under the same Fze() name the other list methods use. How ranking
                // and the limit combine is decided by the SQL text.
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var n = dr[Localization2.UiStrings.aa()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.aa()]);
                        var code = dr[Localization2.UiStrings.z()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.z()]);
                        var cat = dr[Localization2.UiStrings.ac()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.ac()]);
                        var type = dr[Localization2.UiStrings.DAt()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.DAt()]);
                        var tl = dr[Localization2.UiStrings.CWV()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.CWV()]);
                        // The title line starts with the code, PayTypeSeparator() and the name. It
                        // then appends the type after LB(), the tl column after fAf(), and the
                        // ac() column after LB(), each only when non-blank, so missing data leaves
                        // no dangling separators. NULL columns become empty text here rather than
                        // null.
                        var head = new System.Text.StringBuilder();
                        head.Append(code).Append(Localization2.UiStrings.PayTypeSeparator()).Append(n);
                        if (!string.IsNullOrWhiteSpace(type)) head.Append(Localization2.UiStrings.LB()).Append(type);
                        if (!string.IsNullOrWhiteSpace(tl)) head.Append(Localization2.UiStrings.fAf()).Append(tl);
                        if (!string.IsNullOrWhiteSpace(cat)) head.Append(Localization2.UiStrings.LB()).Append(cat);
                        options.Add(new ChoiceOption
                        {
                            Id = ToInt(dr[Localization2.UiStrings.ey()]),
                            TitleLine = head.ToString(),
                            ShortSuggestion = n
                        });
                    }
                }
            }

            return options;
        }

        /// <summary>
        /// قائمة الحسابات كخيارات مع حدّ أقصى للعدد.
        /// </summary>
        public List<ChoiceOption> LoadChoiceOptionsByAccount(int limit)
        {
            // This is an unfiltered account list capped by limit; the order comes from the fAG()
            // statement.
            var options = new List<ChoiceOption>();
            var sql = Localization2.UiStrings.fAG();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        var n = dr[Localization2.UiStrings.aa()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.aa()]);
                        var code = dr[Localization2.UiStrings.z()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.z()]);
                        var type = dr[Localization2.UiStrings.DAt()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.DAt()]);
                        options.Add(new ChoiceOption
                        {
                            Id = ToInt(dr[Localization2.UiStrings.ey()]),
                            TitleLine = code + Localization2.UiStrings.PayTypeSeparator() + n
                                        + (!string.IsNullOrWhiteSpace(type)
                                            ? Localization2.UiStrings.Er() + type + Localization2.UiStrings.EU()
                                            : Localization2.UiStrings.EmptyValueText()),
                            ShortSuggestion = n
                        });
                    }
                }
            }

            return options;
        }

        /// <summary>بطاقة حساب واحد (اسم/كود/هاتف/رصيد وطبيعة).</summary>
        public AccountStatement LoadAccountBalance(int accountId)
        {
            // Settings are read first for the currency label. Then one composite statement runs:
            // the fAg() head, an opening clause from MelroliaRegHeadKinds, fAH(), the
            // posted-entries condition, the anchor lower-bound clause from
            // AccountBalanceAnchorSql, and the fAh() tail, in that SQL order.
            var company = this.LoadCompanySettings();
            string e = company.BaseCurrencyCode ?? company.BaseCurrencyName ?? company.CurrNameFallback ?? Localization2.UiStrings.aVN();
            var u = Localization2.UiStrings.fAg()
                + MelroliaRegHeadKinds.OpeningClause(Localization2.UiStrings.bqG(), Localization2.UiStrings.bes())
                + Localization2.UiStrings.fAH()
                + PostedEntriesSqlFilter.Condition(Localization2.UiStrings.bqG())
                + AccountBalanceAnchorSql.LowerBoundClause(Localization2.UiStrings.bqE(), Localization2.UiStrings.CWK())
                + Localization2.UiStrings.fAh();
            using (var cmd = this._db.CreateCommand(u))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.CPV(), accountId));
                using (var dr = cmd.ExecuteReader())
                {
                    // An unknown account id yields no row, and the method returns null rather than
                    // an empty statement.
                    if (!dr.Read())
                    {
                        return null;
                    }

                    var rawOpening = ToDecimal(dr[Localization2.UiStrings.Dem()]);
                    var deb = ToDecimal(dr[Localization2.UiStrings.bhp()]);
                    var cre = ToDecimal(dr[Localization2.UiStrings.DAx()]);
                    var nature = ToInt(dr[Localization2.UiStrings.CPs()]);
                    // Nature 1 flips the sign of the raw opening balance; any other nature keeps
                    // it. Example: nature 1 with a raw opening of 500 gives OpeningBalance -500.
                    var openingSigned = nature == 1 ? -rawOpening : rawOpening;
                    // For nature 1 the net is credit minus debit; otherwise it is debit minus
                    // credit. Example: debit 100 and credit 250 give 150 for nature 1 and -150 for
                    // any other nature.
                    var net = nature == 1 ? (cre - deb) : (deb - cre);
                    // BalanceAmount is the absolute net, and the side label carries the sign. A
                    // non-negative net gets the same label as NatureLabel, and a negative net gets
                    // the other one. Example: nature 0 with net -150 gives amount 150 with label
                    // bfe(), while NatureLabel is bfd().
                    return new AccountStatement
                    {
                        AccountID = ToInt(dr[Localization2.UiStrings.ey()]),
                        AccountCode = dr[Localization2.UiStrings.z()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.z()]),
                        AccountName = dr[Localization2.UiStrings.aa()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.aa()]),
                        AccountTypeLabel = MapAccountTypeLabel(dr[Localization2.UiStrings.eZ()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.eZ()])),
                        CategoryName = dr[Localization2.UiStrings.DAt()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.DAt()]),
                        Phone = dr[Localization2.UiStrings.ac()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.ac()]),
                        Address = dr[Localization2.UiStrings.iW()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.iW()]),
                        NatureLabel = nature == 1 ? Localization2.UiStrings.bfe() : Localization2.UiStrings.bfd(),
                        CurrencyLabel = e,
                        OpeningBalance = openingSigned,
                        TotalDebit = deb,
                        TotalCredit = cre,
                        BalanceAmount = Math.Abs(net),
                        BalanceSideLabel = net >= 0
                            ? (nature == 1 ? Localization2.UiStrings.bfe() : Localization2.UiStrings.bfd())
                            : (nature == 1 ? Localization2.UiStrings.bfd() : Localization2.UiStrings.bfe()),
                        CreditLimit = ToDecimal(dr[Localization2.UiStrings.DDb()]),
                        LastEntryDate = dr[Localization2.UiStrings.fAI()] == DBNull.Value
                            ? null
                            : (DateTime?)Convert.ToDateTime(dr[Localization2.UiStrings.fAI()], CultureInfo.InvariantCulture)
                    };
                }
            }
        }

        /// <summary>حركات حساب معين.</summary>
        public List<LedgerEntry> LoadJournalLines(int accountId, int fromValue, int limit)
        {
            var entries = new List<LedgerEntry>();
            // The posted-entries filter is spliced as a clause on bqG() between fAi() and fAJ().
            // The account id, the FzE() start value and the Fze() limit are bound as parameters.
            var sql = Localization2.UiStrings.fAi()
                      + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.bqG())
                      + Localization2.UiStrings.fAJ();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.CPV(), accountId));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.FzE(), fromValue));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Notes pass through JournalNoteDisplay.Clean only when the column is
                        // non-NULL, so NULL notes stay null. A NULL date becomes DateTime.MinValue
                        // and NULL amounts become 0.
                        entries.Add(new LedgerEntry
                        {
                            MoveDate = dr[Localization2.UiStrings.fAj()] == DBNull.Value
                                ? DateTime.MinValue
                                : Convert.ToDateTime(dr[Localization2.UiStrings.fAj()], CultureInfo.InvariantCulture),
                            DocCode = dr[Localization2.UiStrings.WY()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.WY()]),
                            Debit = ToDecimal(dr[Localization2.UiStrings.WX()]),
                            Credit = ToDecimal(dr[Localization2.UiStrings.Ww()]),
                            Notes = dr[Localization2.UiStrings.HA()] == DBNull.Value ? null : JournalNoteDisplay.Clean(Convert.ToString(dr[Localization2.UiStrings.HA()]))
                        });
                    }
                }
            }

            return entries;
        }

        /// <summary>آخر حركة لحساب.</summary>
        public LedgerEntry LoadJournalLine(int accountId)
        {
            // The column mapping is the same as in LoadJournalLines, but at most one row is read,
            // and the fAK()/fAk() statement decides which entry that is. No entry yields null.
            var sql = Localization2.UiStrings.fAK()
                      + PostedEntriesSqlFilter.Clause(Localization2.UiStrings.bqG())
                      + Localization2.UiStrings.fAk();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.CPV(), accountId));
                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        return null;
                    }

                    return new LedgerEntry
                    {
                        MoveDate = dr[Localization2.UiStrings.fAj()] == DBNull.Value
                            ? DateTime.MinValue
                            : Convert.ToDateTime(dr[Localization2.UiStrings.fAj()], CultureInfo.InvariantCulture),
                        DocCode = dr[Localization2.UiStrings.WY()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.WY()]),
                        Debit = ToDecimal(dr[Localization2.UiStrings.WX()]),
                        Credit = ToDecimal(dr[Localization2.UiStrings.Ww()]),
                        Notes = dr[Localization2.UiStrings.HA()] == DBNull.Value ? null : JournalNoteDisplay.Clean(Convert.ToString(dr[Localization2.UiStrings.HA()]))
                    };
                }
            }
        }

        /// <summary>فاتورة واحدة مع ملخص أصنافها.</summary>
        public InvoiceSummary LoadInvoiceDetail(int invoiceId)
        {
            // The invoice type label is produced inside the SQL by
            // MelroliaInvoiceKinds.TypeNameCase, so the mn() column already holds display text.
            // The header reader is disposed before the item-line query runs.
            var sql = Localization2.UiStrings.fAL()
                      + MelroliaInvoiceKinds.TypeNameCase(Localization2.UiStrings.cYB(), null)
                      + Localization2.UiStrings.fAl();
            InvoiceSummary invoice = null;
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.CPV(), invoiceId));
                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        // No header row means an unknown id, and null is returned without querying
                        // any lines.
                        return null;
                    }

                    // CurrencyLabel falls back to aVN() when the column is NULL. Every item line
                    // later appends this same label, so the header and its lines always show one
                    // currency.
                    invoice = new InvoiceSummary
                    {
                        InvoiceID = ToInt(dr[Localization2.UiStrings.mG()]),
                        InvoiceCode = dr[Localization2.UiStrings.mi()] == DBNull.Value
                            ? null : Convert.ToString(dr[Localization2.UiStrings.mi()]),
                        InvoiceTypeName = dr[Localization2.UiStrings.mn()] == DBNull.Value
                            ? null : Convert.ToString(dr[Localization2.UiStrings.mn()]),
                        InvoiceDate = dr[Localization2.UiStrings.mr()] == DBNull.Value
                            ? DateTime.MinValue
                            : Convert.ToDateTime(dr[Localization2.UiStrings.mr()], CultureInfo.InvariantCulture),
                        TotalAmountDisplay = ToDecimal(dr[Localization2.UiStrings.fAM()]),
                        PaidAmountDisplay = ToDecimal(dr[Localization2.UiStrings.fAm()]),
                        RemainingAmountDisplay = ToDecimal(dr[Localization2.UiStrings.fAN()]),
                        CurrencyLabel = dr[Localization2.UiStrings.fAn()] == DBNull.Value ? Localization2.UiStrings.aVN() : Convert.ToString(dr[Localization2.UiStrings.fAn()]),
                        ItemsSummary = new List<string>()
                    };
                }
            }

            // Lines are fetched only for a positive InvoiceID. A header whose id column is NULL or
            // 0 returns with an empty ItemsSummary.
            if (invoice != null && invoice.InvoiceID > 0)
            {
                var linesSql = Localization2.UiStrings.fAO();
                using (var cmd = this._db.CreateCommand(linesSql))
                {
                    cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.adg(), invoice.InvoiceID));
                    using (var dr = cmd.ExecuteReader())
                    {
                        while (dr.Read())
                        {
                            // A missing item name shows cHt(). A missing unit adds nothing, so no
                            // stray separator appears.
                            var item = dr[Localization2.UiStrings.ItemCodeField()] == DBNull.Value ? Localization2.UiStrings.cHt() : Convert.ToString(dr[Localization2.UiStrings.ItemCodeField()]);
                            var unit = dr[Localization2.UiStrings.ItemNameField()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.ItemNameField()]);
                            var qty = ToDecimal(dr[Localization2.UiStrings.QuantityField()]);
                            var tot = ToDecimal(dr[Localization2.UiStrings.PriceAltField()]);
                            var ut = string.IsNullOrWhiteSpace(unit) ? string.Empty : Localization2.UiStrings.FieldSeparator() + unit;
                            // Each summary string is the item, Fld(), the quantity, the optional
                            // separator and unit, Lj(), the line total, then the separator and
                            // currency. Both numbers use the aYG() format under invariant culture.
                            invoice.ItemsSummary.Add(item + Localization2.UiStrings.Fld() + qty.ToString(Localization2.UiStrings.aYG(), CultureInfo.InvariantCulture)
                                + ut + Localization2.UiStrings.Lj() + tot.ToString(Localization2.UiStrings.aYG(), CultureInfo.InvariantCulture) + Localization2.UiStrings.FieldSeparator() + invoice.CurrencyLabel);
                        }
                    }
                }
            }

            return invoice;
        }

        /// <summary>خيارات الأصناف المطابقة للنص.</summary>
        public List<RalveDor.AppForms.AI.ChoiceOption> FindItemOptions(string text, int limit)
        {
            // Unlike FindChoiceOptions, the input is only trimmed and not normalised, so letter
            // variants are not folded. like, pref and raw are bound under the same parameter names
            // FindChoiceOptions uses: BAx(), fAc() and fAD().
            var options = new List<RalveDor.AppForms.AI.ChoiceOption>();
            string raw = (text ?? string.Empty).Trim();
            string like = Localization2.UiStrings.lh() + raw + Localization2.UiStrings.lh();
            string pref = raw + Localization2.UiStrings.lh();
            var sql = Localization2.UiStrings.fAo();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.BAx(), like));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fAc(), pref));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fAD(), raw));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // ItemCodeField() supplies the display name and UnitIdField() supplies the
                        // option Id. A chosen option therefore carries an item-unit id, which is
                        // the kind of id LoadItemDetail and LoadItemMovements take.
                        var n = dr[Localization2.UiStrings.ItemCodeField()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.ItemCodeField()]);
                        var code = dr[Localization2.UiStrings.My()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.My()]);
                        var unit = dr[Localization2.UiStrings.ItemNameField()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.ItemNameField()]);
                        var cust = dr[Localization2.UiStrings.MZ()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.MZ()]);
                        var cat = dr[Localization2.UiStrings.mf()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.mf()]);
                        var sub = dr[Localization2.UiStrings.Xo()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.Xo()]);
                        // After the code and name, the optional parts follow in a fixed order:
                        // mf(), unit, Xo(), MZ(). Each is prefixed by LB() and skipped when blank.
                        var head = new System.Text.StringBuilder();
                        head.Append(code).Append(Localization2.UiStrings.PayTypeSeparator()).Append(n);
                        if (!string.IsNullOrWhiteSpace(cat)) head.Append(Localization2.UiStrings.LB()).Append(cat);
                        if (!string.IsNullOrWhiteSpace(unit)) head.Append(Localization2.UiStrings.LB()).Append(unit);
                        if (!string.IsNullOrWhiteSpace(sub)) head.Append(Localization2.UiStrings.LB()).Append(sub);
                        if (!string.IsNullOrWhiteSpace(cust)) head.Append(Localization2.UiStrings.LB()).Append(cust);
                        options.Add(new RalveDor.AppForms.AI.ChoiceOption
                        {
                            Id = ToInt(dr[Localization2.UiStrings.UnitIdField()]),
                            TitleLine = head.ToString(),
                            ShortSuggestion = n
                        });
                    }
                }
            }

            return options;
        }

        /// <summary>بطاقة صنف واحد (كود/اسم/وحدة قياس/رصيد/أسعار).</summary>
        public ItemStockInfo LoadItemDetail(int itemUnitId)
        {
            // Settings are read before the item query, so even an unknown id costs two queries.
            // The row is looked up by the item-unit id bound as ByB(); no row returns null.
            var company = this.LoadCompanySettings();
            string e = company.BaseCurrencyCode ?? company.BaseCurrencyName ?? company.CurrNameFallback ?? Localization2.UiStrings.aVN();
            var sql = Localization2.UiStrings.fAP();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId));
                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        return null;
                    }

                    ItemStockInfo result = new ItemStockInfo
                    {
                        ItemUnitID = ToInt(dr[Localization2.UiStrings.UnitIdField()])
                    };
                    result.ItemID = ToInt(dr[Localization2.UiStrings.bot()]);
                    result.ItemCode = dr[Localization2.UiStrings.My()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.My()]);
                    result.ItemName = dr[Localization2.UiStrings.ItemCodeField()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.ItemCodeField()]);
                    result.Barcode = dr[Localization2.UiStrings.MZ()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.MZ()]);
                    result.AccountCatName = dr[Localization2.UiStrings.mf()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.mf()]);
                    result.UnitName = dr[Localization2.UiStrings.ItemNameField()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.ItemNameField()]);
                    result.PurchasePrice = ToDecimal(dr[Localization2.UiStrings.aXZ()]);
                    result.SalePrice1 = ToDecimal(dr[Localization2.UiStrings.aXz()]);
                    result.SalePrice2 = ToDecimal(dr[Localization2.UiStrings.axA()]);
                    result.SalePrice3 = ToDecimal(dr[Localization2.UiStrings.axa()]);
                    result.SalePrice4 = ToDecimal(dr[Localization2.UiStrings.axB()]);
                    result.TotalStock = ToDecimal(dr[Localization2.UiStrings.fAp()]);
                    // InventoryValue is computed here, not read from the query: stock times
                    // purchase price. For example, 12 units at 3.5 give 42, and a NULL stock or
                    // price counts as 0, giving 0.
                    result.InventoryValue = result.TotalStock * result.PurchasePrice;
                    result.MinQty = ToDecimal(dr[Localization2.UiStrings.cJq()]);
                    result.MaxQty = ToDecimal(dr[Localization2.UiStrings.cJR()]);
                    result.ReorderQty = ToDecimal(dr[Localization2.UiStrings.cJr()]);
                    // StoreBreakdown is passed through as the single text the query returns, or
                    // null.
                    result.StoreBreakdown = dr[Localization2.UiStrings.fAQ()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.fAQ()]);
                    result.CurrencyLabel = e;
                    return result;
                }
            }
        }

        /// <summary>حركات مخزون لصنف معين.</summary>
        public List<StockMovement> LoadItemMovements(int itemUnitId, int fromValue, int limit)
        {
            var movements = new List<StockMovement>();
            // Rows are selected by the item-unit id with the FzE() start value and the Fze()
            // limit. A NULL type label shows aKc() and a NULL date becomes DateTime.MinValue.
            var sql = Localization2.UiStrings.fAq();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.ByB(), itemUnitId));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.FzE(), fromValue));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        movements.Add(new StockMovement
                        {
                            MoveDate = dr[Localization2.UiStrings.cYU()] == DBNull.Value
                                ? DateTime.MinValue
                                : Convert.ToDateTime(dr[Localization2.UiStrings.cYU()], CultureInfo.InvariantCulture),
                            InvoiceCode = dr[Localization2.UiStrings.mi()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.mi()]),
                            StoreName = dr[Localization2.UiStrings.Xo()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.Xo()]),
                            Qty = ToDecimal(dr[Localization2.UiStrings.QuantityField()]),
                            TransTypeLabel = dr[Localization2.UiStrings.fAR()] == DBNull.Value
                                ? Localization2.UiStrings.aKc()
                                : Convert.ToString(dr[Localization2.UiStrings.fAR()])
                        });
                    }
                }
            }

            return movements;
        }

        /// <summary>بطاقة المستخدم الحالي (الدور والصندوق ومركز التكلفة).</summary>
        public UserInfo LoadCurrentUserContext()
        {
            // Both ids come from application settings. A user id of zero or less returns null
            // before any query, while the cash-box id is bound whatever its value, so the query
            // decides how a missing box is handled.
            var userId = global::App.AppSettings2.Default.CurrentUserID;
            var cashBoxId = global::App.AppSettings2.Default.AccCashBoxID;
            if (userId <= 0)
            {
                return null;
            }

            var sql = Localization2.UiStrings.fAr();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.aDT(), userId));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fAS(), cashBoxId));
                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        return null;
                    }

                    return new UserInfo
                    {
                        UserID = ToInt(dr[Localization2.UiStrings.tt()]),
                        UserName = dr[Localization2.UiStrings.tr()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.tr()]),
                        FullName = dr[Localization2.UiStrings.tS()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.tS()]),
                        RoleName = dr[Localization2.UiStrings.tu()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.tu()]),
                        CashBoxName = dr[Localization2.UiStrings.DDT()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.DDT()]),
                        CostCenterName = dr[Localization2.UiStrings.cWx()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.cWx()])
                    };
                }
            }
        }

        /// <summary>السنة المالية الفعّالة (من الإعدادات أو السنة المفتوحة).</summary>
        public FiscalYearInfo LoadActiveFiscalYear()
        {
            // A positive configured id selects fAs(), with that id bound as bqp(). Otherwise fAT()
            // runs with no parameters.
            var fid = global::App.AppSettings2.Default.ActiveFiscalYearID;
            string sql;
            if (fid > 0)
            {
                sql = Localization2.UiStrings.fAs();
            }
            else
            {
                sql = Localization2.UiStrings.fAT();
            }

            using (var cmd = this._db.CreateCommand(sql))
            {
                // The parameter is added under the same fid > 0 test that chose the statement, so
                // fAT() never receives a parameter.
                if (fid > 0)
                {
                    cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.bqp(), fid));
                }

                using (var dr = cmd.ExecuteReader())
                {
                    if (dr.Read())
                    {
                        // IsClosed is false for NULL; otherwise Convert.ToBoolean decides, and it
                        // accepts numeric 0/1 as well as boolean values.
                        return new FiscalYearInfo
                        {
                            FiscalYearID = ToInt(dr[Localization2.UiStrings.gC()]),
                            Name = dr[Localization2.UiStrings.gN()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.gN()]),
                            StartDate = dr[Localization2.UiStrings.gX()] == DBNull.Value
                                ? DateTime.MinValue
                                : Convert.ToDateTime(dr[Localization2.UiStrings.gX()], CultureInfo.InvariantCulture),
                            EndDate = dr[Localization2.UiStrings.gY()] == DBNull.Value
                                ? DateTime.MinValue
                                : Convert.ToDateTime(dr[Localization2.UiStrings.gY()], CultureInfo.InvariantCulture),
                            IsClosed = dr[Localization2.UiStrings.gZ()] != DBNull.Value && Convert.ToBoolean(dr[Localization2.UiStrings.gZ()])
                        };
                    }
                }
            }

            // This point is reached whenever the first query returned no row, including when a
            // configured id matches nothing. The fAt() query needs no parameters, and if it also
            // finds no row, null is returned.
            var sqlFallback = Localization2.UiStrings.fAt();
            using (var cmd = this._db.CreateCommand(sqlFallback))
            {
                using (var dr = cmd.ExecuteReader())
                {
                    if (!dr.Read())
                    {
                        return null;
                    }

                    return new FiscalYearInfo
                    {
                        FiscalYearID = ToInt(dr[Localization2.UiStrings.gC()]),
                        Name = dr[Localization2.UiStrings.gN()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.gN()]),
                        StartDate = dr[Localization2.UiStrings.gX()] == DBNull.Value
                            ? DateTime.MinValue
                            : Convert.ToDateTime(dr[Localization2.UiStrings.gX()], CultureInfo.InvariantCulture),
                        EndDate = dr[Localization2.UiStrings.gY()] == DBNull.Value
                            ? DateTime.MinValue
                            : Convert.ToDateTime(dr[Localization2.UiStrings.gY()], CultureInfo.InvariantCulture),
                        IsClosed = dr[Localization2.UiStrings.gZ()] != DBNull.Value && Convert.ToBoolean(dr[Localization2.UiStrings.gZ()])
                    };
                }
            }
        }

        /// <summary>ملخص المخازن: عدد الأصناف والكمية والقيمة.</summary>
        public List<StockSummaryRow> LoadStoreStockRows()
        {
            // The query takes no parameters. Each row becomes one entry, with NULL counts and
            // amounts as 0.
            var rows = new List<StockSummaryRow>();
            var sql = Localization2.UiStrings.fAU();
            using (var cmd = this._db.CreateCommand(sql))
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    rows.Add(new StockSummaryRow
                    {
                        StoreID = ToInt(dr[Localization2.UiStrings.hW()]),
                        StoreName = dr[Localization2.UiStrings.Xo()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.Xo()]),
                        ItemCount = ToInt(dr[Localization2.UiStrings.DAk()]),
                        TotalQty = ToDecimal(dr[Localization2.UiStrings.cuD()]),
                        InventoryValue = ToDecimal(dr[Localization2.UiStrings.fAu()])
                    });
                }
            }

            return rows;
        }

        /// <summary>قائمة العملات (كود/اسم/سعر التحويل/أساس/نشطة).</summary>
        public List<CurrencyRate> LoadCurrencyRates()
        {
            var rates = new List<CurrencyRate>();
            var sql = Localization2.UiStrings.fAV();
            using (var cmd = this._db.CreateCommand(sql))
            using (var dr = cmd.ExecuteReader())
            {
                while (dr.Read())
                {
                    // IsBase treats NULL as false, but IsActive treats NULL as true, so a currency
                    // with no active flag is listed as active.
                    rates.Add(new CurrencyRate
                    {
                        CurrencyID = ToInt(dr[Localization2.UiStrings.iO()]),
                        CurrencyCode = dr[Localization2.UiStrings.nG()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.nG()]),
                        CurrencyName = dr[Localization2.UiStrings.mu()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.mu()]),
                        RateToBase = ToDecimal(dr[Localization2.UiStrings.bPV()]),
                        IsBase = dr[Localization2.UiStrings.bPU()] != DBNull.Value && Convert.ToBoolean(dr[Localization2.UiStrings.bPU()]),
                        IsActive = dr[Localization2.UiStrings.tR()] == DBNull.Value || Convert.ToBoolean(dr[Localization2.UiStrings.tR()])
                    });
                }
            }

            return rates;
        }

        /// <summary>ملخص حسابات العملاء من فواتير البيع.</summary>
        public List<AccountActivityRow> LoadCustomerAccountSummaries(int limit)
        {
            // The sale kind ids are joined by JoinIds and written into the statement text, while
            // the category cah() is bound as a parameter.
            return this.LoadAccountSummaries(Localization2.UiStrings.cah(), JoinIds(MelroliaInvoiceKinds.SaleKinds), limit);
        }

        /// <summary>ملخص حسابات الموردين من فواتير الشراء.</summary>
        public List<AccountActivityRow> LoadSupplierAccountSummaries(int limit)
        {
            return this.LoadAccountSummaries(Localization2.UiStrings.FzJ(), JoinIds(MelroliaInvoiceKinds.PurchaseKinds), limit);
        }

        /// <summary>
        /// يضم أرقام أنواع الفواتير بفواصل للاستخدام داخل الاستعلام.
        /// </summary>
        private static string JoinIds(int[] ids)
        {
            // The ids are written with invariant culture and separated by commas without spaces.
            // For example, {1, 4, 7} gives "1,4,7", a single id 5 gives "5", and an empty array
            // gives empty text.
            var sb = new System.Text.StringBuilder();
            for (var i = 0; i < ids.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }

                sb.Append(ids[i].ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        /// <summary>ملخص حسابات العملاء من فواتير البيع مع قيمة بداية.</summary>
        public List<AccountActivityRow> LoadCustomerAccountSummariesInRange(int fromValue, int limit)
        {
            // This differs from LoadCustomerAccountSummaries only by the FzE() start value and the
            // fAY() statement it leads to.
            return this.LoadAccountSummariesInRange(Localization2.UiStrings.cah(), JoinIds(MelroliaInvoiceKinds.SaleKinds), fromValue, limit);
        }

        /// <summary>ملخص حسابات الموردين من فواتير الشراء مع قيمة بداية.</summary>
        public List<AccountActivityRow> LoadSupplierAccountSummariesInRange(int fromValue, int limit)
        {
            return this.LoadAccountSummariesInRange(Localization2.UiStrings.FzJ(), JoinIds(MelroliaInvoiceKinds.PurchaseKinds), fromValue, limit);
        }

        /// <summary>أفضل الأصناف مبيعاً بحدّ أقصى للعدد.</summary>
        public List<TopItemSales> LoadPurchaseItemRows(int limit)
        {
            // The first three fragments are shared with LoadItemSalesRows, but the statement ends
            // with fAv() and binds only the limit, with no fromValue parameter.
            var rows = new List<TopItemSales>();
            var company = this.LoadCompanySettings();
            string currency = company.BaseCurrencyCode ?? company.BaseCurrencyName ?? company.CurrNameFallback ?? Localization2.UiStrings.aVN();
            string sql = Localization2.UiStrings.Fzc() +
                         MelroliaInvoiceKinds.In(Localization2.UiStrings.cYB(), MelroliaInvoiceKinds.SaleKinds) +
                         Localization2.UiStrings.FzD() +
                         MelroliaInvoiceKinds.NonGiftLine(Localization2.UiStrings.bWU()) +
                         Localization2.UiStrings.fAv();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        rows.Add(new TopItemSales
                        {
                            ItemName = dr[Localization2.UiStrings.ItemCodeField()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.ItemCodeField()]),
                            TotalQty = ToDecimal(dr[Localization2.UiStrings.cuD()]),
                            TotalSales = ToDecimal(dr[Localization2.UiStrings.FzA()]),
                            CurrencyLabel = currency
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>أصناف مع كميتها وقيمتها وآخر تاريخ بيع.</summary>
        public List<ItemStockRow> LoadItemStockRows(int fromValue, int limit)
        {
            var rows = new List<ItemStockRow>();
            // NULL quantity and value become 0. LastSaleDate stays null when the kw()-row has no
            // sale date in cUu(), instead of becoming MinValue.
            var sql = Localization2.UiStrings.fAW()
                + MelroliaInvoiceKinds.In(Localization2.UiStrings.cYB(), MelroliaInvoiceKinds.SaleKinds)
                + Localization2.UiStrings.fAw();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.FzE(), fromValue));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        rows.Add(new ItemStockRow
                        {
                            ItemName = dr[Localization2.UiStrings.ItemCodeField()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.ItemCodeField()]),
                            CurrentQty = ToDecimal(dr[Localization2.UiStrings.kw()]),
                            InventoryValue = ToDecimal(dr[Localization2.UiStrings.fAu()]),
                            LastSaleDate = dr[Localization2.UiStrings.cUu()] == DBNull.Value ? null : (DateTime?)Convert.ToDateTime(dr[Localization2.UiStrings.cUu()],
                                CultureInfo.InvariantCulture)
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>ملخص حسابات تصنيف معين من فواتير الأنواع المعطاة.</summary>
        private List<AccountActivityRow> LoadAccountSummaries(string category, string kindIds, int limit)
        {
            var rows = new List<AccountActivityRow>();
            // string.Format puts kindIds at the {0} placeholder of fAX(). Any other literal braces
            // in that text would have to be doubled, or Format throws a FormatException.
            var sql = string.Format(CultureInfo.InvariantCulture,
                Localization2.UiStrings.fAX(), kindIds);
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.dqZ(), category));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        rows.Add(new AccountActivityRow
                        {
                            AccountID = ToInt(dr[Localization2.UiStrings.ey()]),
                            AccountCode = dr[Localization2.UiStrings.z()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.z()]),
                            AccountName = dr[Localization2.UiStrings.aa()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.aa()]),
                            InvoiceCount = ToInt(dr[Localization2.UiStrings.czP()]),
                            TotalAmount = ToDecimal(dr[Localization2.UiStrings.eN()]),
                            LastInvoiceDate = dr[Localization2.UiStrings.fAx()] == DBNull.Value ? null : (DateTime?)Convert.ToDateTime(dr[Localization2.UiStrings.fAx()],
                                CultureInfo.InvariantCulture)
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>ملخص حسابات تصنيف معين من فواتير الأنواع المعطاة مع قيمة بداية.</summary>
        private List<AccountActivityRow> LoadAccountSummariesInRange(string category, string kindIds, int fromValue, int limit)
        {
            var rows = new List<AccountActivityRow>();
            // The same string.Format rule applies to fAY(). The category, start value and limit
            // are then bound as parameters.
            var sql = string.Format(CultureInfo.InvariantCulture, Localization2.UiStrings.fAY(), kindIds);
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.dqZ(), category));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.FzE(), fromValue));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        rows.Add(new AccountActivityRow
                        {
                            AccountID = ToInt(dr[Localization2.UiStrings.ey()]),
                            AccountCode = dr[Localization2.UiStrings.z()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.z()]),
                            AccountName = dr[Localization2.UiStrings.aa()] == DBNull.Value ? null : Convert.ToString(dr[Localization2.UiStrings.aa()]),
                            InvoiceCount = ToInt(dr[Localization2.UiStrings.czP()]),
                            TotalAmount = ToDecimal(dr[Localization2.UiStrings.eN()]),
                            LastInvoiceDate = dr[Localization2.UiStrings.fAx()] == DBNull.Value ? null : (DateTime?)Convert.ToDateTime(dr[Localization2.UiStrings.fAx()],
                                CultureInfo.InvariantCulture)
                        });
                    }
                }
            }

            return rows;
        }

        private static string MapAccountTypeLabel(string type)
        {
            // Blank input maps to FR(), and five known type values map to their labels. Any other
            // value is returned unchanged, so unknown types still display as stored.
            if (string.IsNullOrWhiteSpace(type)) return Localization2.UiStrings.FR();
            if (type == Localization2.UiStrings.aXV()) return Localization2.UiStrings.FU();
            if (type == Localization2.UiStrings.bat()) return Localization2.UiStrings.Fu();
            if (type == Localization2.UiStrings.baT()) return Localization2.UiStrings.FV();
            if (type == Localization2.UiStrings.BVp()) return Localization2.UiStrings.Fv();
            if (type == Localization2.UiStrings.baU()) return Localization2.UiStrings.DTN();
            return type;
        }

        private static int ToInt(object value)
        {
            // Null (no row from ExecuteScalar) and DBNull both give 0. Anything else goes through
            // Convert.ToInt32 with invariant culture: a long 42 becomes 42, a decimal 2.5 rounds
            // to 2, and a value above int.MaxValue throws an OverflowException.
            if (value == null || value == DBNull.Value)
            {
                return 0;
            }

            return Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        private static decimal ToDecimal(object value)
        {
            // Null handling matches ToInt. Strings are parsed with invariant culture, so "1.5"
            // reads as 1.5 whatever the machine's decimal separator is.
            if (value == null || value == DBNull.Value)
            {
                return 0m;
            }

            return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
        }

        /// <summary>ملخص المخزون واستهلاك الشهر الحالي.</summary>
        public InventorySummary LoadPackagingSummary()
        {
            // Two queries run: on-hand totals from fAy(), then consumption filtered by the sale
            // kinds through faa()/faB(). A missing row in either leaves its fields as
            // InventorySummary initialises them.
            var summary = new InventorySummary();
            var stockSql = Localization2.UiStrings.fAy();
            using (var cmd = this._db.CreateCommand(stockSql))
            using (var dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    summary.PackagingItemsCount = ToInt(dr[Localization2.UiStrings.fAZ()]);
                    summary.TotalOnHandQty = ToDecimal(dr[Localization2.UiStrings.fAz()]);
                    summary.TotalOnHandCostValue = ToDecimal(dr[Localization2.UiStrings.faA()]);
                }
            }

            var consumedSql = Localization2.UiStrings.faa() +
                              MelroliaInvoiceKinds.In(Localization2.UiStrings.cYB(), MelroliaInvoiceKinds.SaleKinds) +
                              Localization2.UiStrings.faB();
            using (var cmd = this._db.CreateCommand(consumedSql))
            using (var dr = cmd.ExecuteReader())
            {
                if (dr.Read())
                {
                    summary.ThisMonthConsumedQty = ToDecimal(dr[Localization2.UiStrings.fab()]);
                    summary.ThisMonthConsumedCost = ToDecimal(dr[Localization2.UiStrings.faC()]);
                }
            }

            return summary;
        }

        /// <summary>الحسابات التي لها أرصدة (مدين أو دائن).</summary>
        public List<AccountStatement> LoadAccountBalances(bool debitSide, int limit)
        {
            var rows = new List<AccountStatement>();
            // debitSide chooses between paired texts. disp is bound as the fag() parameter, while
            // the Czl()/bqS() choice, nMin and aMin go into the {0}, {1} and {2} placeholders.
            // Format runs over the whole assembled text, including the helper fragments, so braces
            // in any of them would also be read as placeholders.
            var disp = debitSide ? Localization2.UiStrings.faD() : Localization2.UiStrings.fac();
            var nMin = debitSide ? Localization2.UiStrings.faE() : Localization2.UiStrings.fad();
            var aMin = debitSide ? Localization2.UiStrings.faF() : Localization2.UiStrings.fae();
            var sql = string.Format(CultureInfo.InvariantCulture,
                          Localization2.UiStrings.faf() +
                          PostedEntriesSqlFilter.Condition(Localization2.UiStrings.bqG()) +
                          AccountBalanceAnchorSql.LowerBoundClause(Localization2.UiStrings.bqE(), Localization2.UiStrings.CWK()) +
                          Localization2.UiStrings.faG(),
                debitSide ? Localization2.UiStrings.Czl() : Localization2.UiStrings.bqS(), nMin, aMin);
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.fag(), disp));
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Only id, code, name and balance are filled. NULL code or name becomes
                        // empty text here, whereas LoadAccountBalance uses null.
                        rows.Add(new AccountStatement
                        {
                            AccountID = ToInt(dr[Localization2.UiStrings.ey()]),
                            AccountCode = dr[Localization2.UiStrings.z()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.z()]),
                            AccountName = dr[Localization2.UiStrings.aa()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.aa()]),
                            BalanceAmount = ToDecimal(dr[Localization2.UiStrings.faH()])
                        });
                    }
                }
            }

            return rows;
        }

        /// <summary>أصناف تحت مستوى الطلب.</summary>
        public List<ItemStockInfo> LoadItemStockLevels(int limit)
        {
            var rows = new List<ItemStockInfo>();
            // Only the limit is bound. Each row fills ItemID, name, unit, ReorderQty and
            // TotalStock, and the other ItemStockInfo fields keep their defaults.
            var sql = Localization2.UiStrings.fah();
            using (var cmd = this._db.CreateCommand(sql))
            {
                cmd.Parameters.Add(new MySqlParameter(Localization2.UiStrings.Fze(), limit));
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        rows.Add(new ItemStockInfo
                        {
                            ItemID = ToInt(dr[Localization2.UiStrings.bot()]),
                            ItemName = dr[Localization2.UiStrings.ItemCodeField()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.ItemCodeField()]),
                            UnitName = dr[Localization2.UiStrings.ItemNameField()] == DBNull.Value ? string.Empty : Convert.ToString(dr[Localization2.UiStrings.ItemNameField()]),
                            ReorderQty = ToDecimal(dr[Localization2.UiStrings.cJr()]),
                            TotalStock = ToDecimal(dr[Localization2.UiStrings.kw()])
                        });
                    }
                }
            }

            return rows;
        }
    }
}
