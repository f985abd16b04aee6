/*
 * Turns a chat message into an AiChatReply that holds display text, follow-up suggestions and
 * actions. Public Process passes the text and session to BuildSessionReply. When that reply has no
 * actions and is not flagged as an unmatched fallback, Process fills them from
 * ArabicDialectNormalizer, then runs ApplyReplyPolicies to sanitize the text and filter the
 * suggestions. ProcessCore checks a normalized message against keyword lists in a fixed order and
 * returns a fixed reply. The data-backed Build methods read through one DashboardDataService2,
 * write numbered lines with invariant-culture numbers and dates, and show inventory cost or value
 * lines only to users with the Owner or Admin role.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using AiTopicModels;
using App.Transfers.Views;
using RalveDor;
using RalveDor.AppClasses;
using RalveDor.AppClasses.AI;
using RalveDor.AppClasses.SystemTools;
using RalveDor.AppForms.WpfNative;
using RalveDor.Models;
using Localization2;

namespace RalveDor.AppForms.AI
{
    /// <summary>
    /// محرك الشات الذكي. مسؤول عن: فهم نية المستخدم، استدعاء المستودع، بناء الرد.
    /// </summary>
    public sealed partial class AiChatEngine
    {
        /// <summary>
        /// The only data source used by the builders in this class. Each builder calls it again on
        /// every message instead of keeping results in fields here, so every reply reflects what
        /// the repository returns at that moment.
        /// </summary>
        private readonly DashboardDataService2 _repo;
        private readonly PrayerTimeService _online;
        private readonly QuoteProvider _wisdom;
        private readonly FinancialSummaryLoader _financialAnalyzer;
        private const int DefaultSuggestionsCount = 7;
        /// <summary>
        /// Static, so one list is shared by every AiChatEngine instance and every chat session, not
        /// kept per conversation.
        /// </summary>
        private static List<string> _lastSuggestionSet;

        // =============================================================
        // صلاحيات العرض التفصيلي (تكلفة/قيمة)
        // =============================================================
        private static bool CanViewItemCost
        {
            // A getter, so the role is checked again on every read, including once per row inside
            // the stock loops. It gates the inventory value and cost lines in the stock and
            // inventory builders. Party amounts, account balances and sales totals elsewhere are
            // printed without this check.
            get { return AppSecurityContext.HasAnyRole("Owner", "Admin"); }
        }

        /// <summary>
        /// Each engine creates its own instances of all four services. Callers have no way to pass
        /// in shared or substitute instances.
        /// </summary>
        public AiChatEngine()
        {
            _repo = new DashboardDataService2();
            _online = new PrayerTimeService();
            _wisdom = new QuoteProvider();
            _financialAnalyzer = new FinancialSummaryLoader();
        }

        /// <summary>
        /// Picks a fixed reply by running the keyword checks in this order, and the first match
        /// wins. A message holding terms from two lists gets the earlier intent: one containing
        /// both a thanks term and a handoff term is answered as thanks. Only the normalized text is
        /// matched, and userText is not read here. A message that matches no list gets the general
        /// fallback below.
        /// </summary>
        private AiChatReply ProcessCore(string userText, string norm)
        {
            if (IsGreeting(norm)) return BuildGreeting();
            if (IsHelp(norm)) return BuildHelp();
            if (IsThanks(norm)) return BuildThanks();
            if (IsHandoffTransfer(norm)) return BuildHandoff();
            if (IsAccountingExplanation(norm)) return BuildAccountingHelper();
            if (IsPriceCompare(norm)) return BuildPriceCheck();
            if (IsFinancialAdvisor(norm)) return BuildFinancialAdvisor();
            // The fallback text is a header, an empty entry and the sample questions, joined with
            // Environment.NewLine. The empty entry becomes a blank line between the header and the
            // samples.
            return new AiChatReply
            {
                Text = string.Join(Environment.NewLine, new[]
                {
                    UiStrings.AiAssistantUnknown(),
                    string.Empty,
                    UiStrings.TryAsking(),
                    UiStrings.MealSalesSuggestion(),
                    UiStrings.HungerSalesSuggestion(),
                    UiStrings.DessertSalesSuggestion(),
                    UiStrings.ColdDrinkSalesSuggestions(),
                    UiStrings.HotDrinkSalesSuggestions(),
                    UiStrings.SweetSalesSuggestions(),
                    UiStrings.BeautySalesSuggestions()
                }),
                Suggestions = new List<string>
                {
                    UiStrings.AiSuggestionMeal(),
                    UiStrings.AiSuggestionDessert(),
                    UiStrings.AiSuggestionPriceCheck(),
                    UiStrings.AiSuggestionMyPermissions(),
                    UiStrings.AiSuggestionBalance()
                }
            };
        }

        // =============================================================
        // كشف النية
        // =============================================================
        private static bool IsGreeting(string norm)
        {
            // Each Is* check builds its term array from UiStrings on every call. Editing those
            // strings changes which messages reach each intent without any change here.
            return ContainsAnyTerm(norm, new[]
            {
                UiStrings.AiSuggestionMeal(),
                UiStrings.AiGreetingAr(),
                UiStrings.AiGreetingModernTalk(),
                UiStrings.HelloCommandStandard(),
                UiStrings.HelloCommandClassic(),
                UiStrings.AiGreetingHelloLatin()
            });
        }

        /// <summary>
        /// Runs only after the greeting check fails, so a message that also contains a greeting
        /// term never reaches help.
        /// </summary>
        private static bool IsHelp(string norm)
        {
            return ContainsAnyTerm(norm, new[]
            {
                UiStrings.AiSuggestionDessert(),
                UiStrings.AiHelpKeyword(),
                UiStrings.AiHelpKeywordAr(),
                UiStrings.CapabilitiesStandard(),
                UiStrings.CapabilitiesKeyword(),
                UiStrings.WhatCanDoAbout()
            });
        }

        private static bool IsThanks(string norm)
        {
            // Thanks is checked before handoff. A message that thanks and also asks for a person
            // gets the thanks reply.
            return ContainsAnyTerm(norm, new[]
            {
                UiStrings.ThanksKeyword(),
                UiStrings.ThanksKeywordAr(),
                UiStrings.AiSuggestionPriceCheck(),
                UiStrings.ThanksKeywordExtra(),
                UiStrings.ThanksKeywordAlt()
            });
        }

        private static bool IsHandoffTransfer(string norm)
        {
            // Placed ahead of the accounting, price and advisor checks, so a request for a person
            // in the same message overrides those topics.
            return ContainsAnyTerm(norm, new[]
            {
                UiStrings.IntentTransferHuman(),
                UiStrings.IntentHumanHelp(),
                UiStrings.IntentRequestCashier(),
                UiStrings.IntentWorkerEn()
            });
        }

        private static bool IsAccountingExplanation(string norm)
        {
            // This term list reuses the suggestion text AiSuggestionMyPermissions next to the
            // explain-intent terms.
            return ContainsAnyTerm(norm, new[]
            {
                UiStrings.AiSuggestionMyPermissions(),
                UiStrings.IntentExplainJournalEntry(),
                UiStrings.IntentExplainAccountNature(),
                UiStrings.IntentExplainStockLink(),
                UiStrings.IntentExplainDailySummary(),
                UiStrings.IntentExplainCashBox(),
                UiStrings.IntentExplainCashBoxAlt()
            });
        }

        private static bool IsPriceCompare(string norm)
        {
            // The price intent is tried before the financial advisor intent. A message holding
            // terms from both gets the price-check reply.
            return ContainsAnyTerm(norm, new[]
            {
                UiStrings.IntentCheckPrice(),
                UiStrings.IntentCheckClassicPrice(),
                UiStrings.AiSuggestionBalance(),
                UiStrings.IntentComparePrice(),
                UiStrings.IntentComparePriceAlt(),
                UiStrings.IntentComparePriceExtra()
            });
        }

        private static bool IsFinancialAdvisor(string norm)
        {
            // The last intent tried. It wins only when none of the earlier lists matched;
            // otherwise the message falls through to the unknown reply.
            return ContainsAnyTerm(norm, new[]
            {
                UiStrings.IntentFinancialAdvisor(),
                UiStrings.IntentFinancialAdvisorAlt(),
                UiStrings.IntentUncertainPurchasing(),
                UiStrings.IntentDecisionSupport()
            });
        }

        // =============================================================
        // بناء الرد
        // =============================================================
        private AiChatReply BuildGreeting()
        {
            // A fixed reply built only from UiStrings. It makes no repository call.
            var reply = new AiChatReply();
            reply.Text = string.Join(Environment.NewLine, new[]
            {
                UiStrings.GreetingReply(),
                string.Empty,
                UiStrings.GreetingHint1(),
                UiStrings.GreetingHint2()
            });
            // Suggestions are ordinary strings. When the user taps one, it comes back through
            // Process as a new message.
            reply.Suggestions = new List<string>
            {
                UiStrings.AiSuggestionDessert(),
                UiStrings.AiSuggestionPriceCheck(),
                UiStrings.AiSuggestionBalance(),
                UiStrings.AiSuggestionMyPermissions()
            };
            return reply;
        }

        private AiChatReply BuildHelp()
        {
            var reply = new AiChatReply();
            // An empty string after the header yields one blank line once the parts are joined
            // with Environment.NewLine.
            reply.Text = string.Join(Environment.NewLine, new[]
            {
                UiStrings.HelpReply(),
                string.Empty,
                UiStrings.HelpLine1(),
                UiStrings.HelpLine2(),
                UiStrings.HelpLine3(),
                UiStrings.HelpLine4(),
                UiStrings.HelpLine5(),
                UiStrings.HelpLine6(),
                UiStrings.HelpLine7()
            });
            // This list offers AiSuggestionAccounts, which the unknown reply in ProcessCore does
            // not include.
            reply.Suggestions = new List<string>
            {
                UiStrings.AiSuggestionMeal(),
                UiStrings.AiSuggestionPriceCheck(),
                UiStrings.AiSuggestionBalance(),
                UiStrings.AiSuggestionAccounts()
            };
            return reply;
        }

        private AiChatReply BuildThanks()
        {
            var reply = new AiChatReply();
            // Same shape as the other fixed replies: a header, a blank line, then six body lines.
            reply.Text = string.Join(Environment.NewLine, new[]
            {
                UiStrings.ThanksReply(),
                string.Empty,
                UiStrings.ThanksLine1(),
                UiStrings.ThanksLine2(),
                UiStrings.ThanksLine3(),
                UiStrings.ThanksLine4(),
                UiStrings.ThanksLine5(),
                UiStrings.ThanksLine6()
            });
            reply.Suggestions = new List<string>
            {
                UiStrings.AiSuggestionDessert(),
                UiStrings.IntentHumanHelp(),
                UiStrings.AiSuggestionMyPermissions(),
                UiStrings.AiSuggestionBalance()
            };
            return reply;
        }

        private AiChatReply BuildHandoff()
        {
            var reply = new AiChatReply();
            // A fixed text only. Nothing here contacts a person or changes the session; any
            // follow-up action comes from the actions inferred in Process.
            reply.Text = string.Join(Environment.NewLine, new[]
            {
                UiStrings.HandoffReply(),
                string.Empty,
                UiStrings.HandoffHint1(),
                UiStrings.HandoffHint2()
            });
            reply.Suggestions = new List<string>
            {
                UiStrings.AiSuggestionMeal(),
                UiStrings.AiSuggestionDessert(),
                UiStrings.AiSuggestionBalance(),
                UiStrings.AiSuggestionAccounts()
            };
            return reply;
        }

        private AiChatReply BuildAccountingHelper()
        {
            var reply = new AiChatReply();
            // Three explanation lines follow the header. None of them depends on the user's data.
            reply.Text = string.Join(Environment.NewLine, new[]
            {
                UiStrings.AccountingHelperReply(),
                string.Empty,
                UiStrings.AccountingHelper1(),
                UiStrings.AccountingHelper2(),
                UiStrings.AccountingHelper3()
            });
            reply.Suggestions = new List<string>
            {
                UiStrings.AiSuggestionMeal(),
                UiStrings.AiSuggestionBalance(),
                UiStrings.AiSuggestionAccounts(),
                UiStrings.AiSuggestionDessert()
            };
            return reply;
        }

        private AiChatReply BuildPriceCheck()
        {
            var reply = new AiChatReply();
            // Only describes the price-check steps. No prices are loaded here.
            reply.Text = string.Join(Environment.NewLine, new[]
            {
                UiStrings.PriceCheckIntro(),
                string.Empty,
                UiStrings.PriceCheckStep1(),
                UiStrings.PriceCheckStep2()
            });
            reply.Suggestions = new List<string>
            {
                UiStrings.AiSuggestionDessert(),
                UiStrings.AiSuggestionMyPermissions(),
                UiStrings.IntentHumanHelp(),
                UiStrings.AiSuggestionAccounts()
            };
            return reply;
        }

        private AiChatReply BuildFinancialAdvisor()
        {
            var reply = new AiChatReply();
            // Advisor text is fixed. The financial analyzer field is not consulted in this method.
            reply.Text = string.Join(Environment.NewLine, new[]
            {
                UiStrings.FinancialAdvisorReply(),
                string.Empty,
                UiStrings.FinancialAdvisorHint()
            });
            reply.Suggestions = new List<string>
            {
                UiStrings.AiSuggestionMeal(),
                UiStrings.AiSuggestionDessert(),
                UiStrings.AiSuggestionPriceCheck(),
                UiStrings.AiSuggestionMyPermissions()
            };
            return reply;
        }

        private AiChatReply BuildMyPermissions()
        {
            // A null context is treated as no signed-in user, and the reply explains that instead
            // of listing fields.
            var sess = _repo.LoadCurrentUserContext();
            if (sess == null)
            {
                return new AiChatReply
                {
                    Text = UiStrings.PermNotLoggedIn(),
                    Suggestions = new List<string> { UiStrings.AiSuggestionWhatCanDoAbout(), UiStrings.AiSuggestionMyRole(), UiStrings.AiSuggestionHelp() }
                };
            }

            // FullName is used unless it is null, empty or whitespace; otherwise UserName is used,
            // which may itself be empty. The line below therefore still runs it through
            // PreferFirst with PermNone as the fallback.
            string who = !string.IsNullOrWhiteSpace(sess.FullName) ? sess.FullName : sess.UserName;
            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.PermHeaderFmt());
            sb.AppendLine();
            sb.AppendLine(UiStrings.LabelName() + PreferFirst(who, UiStrings.PermNone()));
            sb.AppendLine(UiStrings.LabelLoginUsername() + PreferFirst(sess.UserName, UiStrings.PermNone()));
            sb.AppendLine(UiStrings.LabelRole() + PreferFirst(sess.RoleName, UiStrings.PermNone()));
            sb.AppendLine(UiStrings.LabelCashBox() + PreferFirst(sess.CashBoxName, UiStrings.PermNone()));
            sb.AppendLine(UiStrings.LabelCostCenter() + PreferFirst(sess.CostCenterName, UiStrings.PermNone()));
            // TrimEnd removes the newline left by the last AppendLine, so the text does not end
            // with an empty line.
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { UiStrings.AiSuggestionWhatCanDoAbout(), UiStrings.AiSuggestionMyRole(), UiStrings.AiSuggestionDesktopShortcuts() }
            };
        }

        private AiChatReply BuildCurrentPeriod()
        {
            // A null result means no active fiscal year, and the short no-period message is
            // returned instead.
            var period = _repo.LoadActiveFiscalYear();
            if (period == null)
            {
                return new AiChatReply
                {
                    Text = UiStrings.PeriodNoCurrent(),
                    Suggestions = new List<string> { UiStrings.AiCCMy(), UiStrings.AiSuggestionMyRole(), UiStrings.AiSuggestionSystemHelp() }
                };
            }

            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.PeriodHeader());
            sb.AppendLine();
            sb.AppendLine(UiStrings.LabelName() + PreferFirst(period.Name, UiStrings.PermNone()));
            // Both dates use UiStrings.FormatDate with the invariant culture. The output is in the
            // Gregorian calendar with ASCII digits whatever the thread culture is.
            sb.AppendLine(UiStrings.LabelPeriodFrom() + period.StartDate.ToString(UiStrings.FormatDate(), CultureInfo.InvariantCulture));
            sb.AppendLine(UiStrings.LabelPeriodTo() + period.EndDate.ToString(UiStrings.FormatDate(), CultureInfo.InvariantCulture));
            // Status depends only on IsClosed. A period whose end date has passed but is not
            // closed still shows as open.
            sb.AppendLine(UiStrings.LabelStatus() + (period.IsClosed ? UiStrings.StatusClosed() : UiStrings.StatusOpen()));
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { UiStrings.AiCCMy(), UiStrings.AiSuggestionMyRole(), UiStrings.AiSuggestionSystemHelp() }
            };
        }

        private AiChatReply BuildCurrentCostCenter()
        {
            // This loads the same user context as BuildMyPermissions, but a null context gets the
            // cost-center message AiCCNone.
            var sess = _repo.LoadCurrentUserContext();
            if (sess == null)
            {
                return new AiChatReply
                {
                    Text = UiStrings.AiCCNone(),
                    Suggestions = new List<string> { UiStrings.AiCCMy(), UiStrings.AiSuggestionWhatCanDoAbout(), UiStrings.AiSuggestionHelp() }
                };
            }

            string who = !string.IsNullOrWhiteSpace(sess.FullName) ? sess.FullName : sess.UserName;
            // PreferFirst receives the session's cost center name with AiCCUnassigned as the
            // fallback.
            string cc = PreferFirst(sess.CostCenterName, UiStrings.AiCCUnassigned());
            return new AiChatReply
            {
                Text = UiStrings.PermServerLabel() + PreferFirst(who, UiStrings.EmptyValueText()) + UiStrings.AiCCAssigned() + cc,
                Suggestions = new List<string> { UiStrings.AiCCMy(), UiStrings.AiSuggestionWhatCanDoAbout(), UiStrings.AiSuggestionHelp() }
            };
        }

        private AiChatReply BuildStockByWarehouse()
        {
            // Settings are loaded before the empty check, so an empty store list still costs a
            // settings query.
            var rows = _repo.LoadStoreStockRows();
            var settings = _repo.LoadCompanySettings();
            // The base currency code, name and fallback name are passed to FirstNonEmpty in that
            // order. The result is used only as the unit label after amounts.
            string cur = FirstNonEmpty(settings.BaseCurrencyCode, settings.BaseCurrencyName, settings.CurrNameFallback);

            if (rows.Count == 0)
            {
                return new AiChatReply
                {
                    Text = UiStrings.AiStockByStoreNone(),
                    Suggestions = new List<string> { UiStrings.AiSuggestionDesktopShortcuts(), UiStrings.AiStockByStoreAlt(), UiStrings.AiSuggestionSystemHelp() }
                };
            }

            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.AiStockByStoreTitle());
            sb.AppendLine();
            // Totals accumulate for every row whatever the role. For example, stores with
            // quantities 10 and 5.5 and values 200 and 50 give a total quantity of 15.5 and a
            // total value of 250. The value total is printed only when CanViewItemCost allows it.
            decimal totalQtyAll = 0m;
            decimal totalValueAll = 0m;
            for (int i = 0; i < rows.Count; i++)
            {
                var w = rows[i];
                totalQtyAll += w.TotalQty;
                totalValueAll += w.InventoryValue;
                // Rows are numbered from 1 using i + 1 in the invariant culture, followed by the
                // store name or the AiStockByStoreEmpty fallback.
                sb.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + UiStrings.ListDotSeparator() + PreferFirst(w.StoreName, UiStrings.AiStockByStoreEmpty()));
                sb.AppendLine(UiStrings.AiStockItemCount() + FormatInt(w.ItemCount));
                sb.AppendLine(UiStrings.AiStockTotalQty() + FormatDecimal(w.TotalQty));
                // Read once per store, so the role lookup runs for every row.
                if (CanViewItemCost)
                    sb.AppendLine(UiStrings.AiStockInvValue() + FormatDecimalWithUnit(w.InventoryValue, cur));
            }
            sb.AppendLine();
            sb.AppendLine(UiStrings.AiStockTotalAll());
            sb.AppendLine(UiStrings.AiStockSumQty() + FormatDecimal(totalQtyAll));
            // Without the cost role, the footer shows only the summed quantity.
            if (CanViewItemCost)
                sb.AppendLine(UiStrings.AiStockSumValue() + FormatDecimalWithUnit(totalValueAll, cur));
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { UiStrings.AiStockByStoreAlt(), UiStrings.AiSuggestionDesktopShortcuts(), UiStrings.AiSuggestionInventoryBelow() }
            };
        }

        private AiChatReply BuildCurrencies()
        {
            // Only an empty list is checked here. The loop assumes the repository never returns
            // null.
            var items = _repo.LoadCurrencyRates();
            if (items.Count == 0)
            {
                return new AiChatReply
                {
                    Text = UiStrings.AiCurrNone(),
                    Suggestions = new List<string> { UiStrings.AiCurrStatic(), UiStrings.AiSuggestionHelp(), UiStrings.AiSuggestionSystemHelp() }
                };
            }

            // FirstOrDefault takes the first row flagged IsBase. If several rows are flagged, each
            // gets the base marker in the loop but only the first is named in the footer. If none
            // is flagged, the footer is left out.
            CurrencyRate baseCurr = items.FirstOrDefault(c => c.IsBase);
            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.AiCurrTitle());
            sb.AppendLine();

            for (int i = 0; i < items.Count; i++)
            {
                var c = items[i];
                sb.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + UiStrings.ListDotSeparator() + PreferFirst(c.CurrencyName, UiStrings.AiCurrUnknownName()) + UiStrings.ParenLeft() + PreferFirst(c.CurrencyCode, UiStrings.EmptyMarker()) + UiStrings.ParenRight());
                // The rate uses UiStrings.FormatRate in the invariant culture, so the decimal
                // separator is always a period.
                sb.AppendLine(UiStrings.AiCurrRate() + c.RateToBase.ToString(UiStrings.FormatRate(), CultureInfo.InvariantCulture));
                // The base marker is appended after the active or inactive word, so a base
                // currency that is inactive shows both.
                sb.AppendLine(UiStrings.AiCurrStatus() + (c.IsActive ? UiStrings.AiCurrActive() : UiStrings.AiCurrInactive()) + (c.IsBase ? UiStrings.AiCurrBase() : string.Empty));
            }

            if (baseCurr != null)
            {
                sb.AppendLine();
                sb.AppendLine(UiStrings.AiCurrBaseLine() + PreferFirst(baseCurr.CurrencyName, UiStrings.AiCurrUnknownName()) + UiStrings.ParenLeft() + PreferFirst(baseCurr.CurrencyCode, UiStrings.EmptyMarker()) + UiStrings.ParenRight());
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { UiStrings.AiCurrStatic(), UiStrings.AiSuggestionHelp(), UiStrings.AiSuggestionSystemHelp() }
            };
        }

        private AiChatReply BuildTopCustomers()
        {
            // Requests 5 rows from the loader. The final false selects the count and amount layout
            // in BuildPartyRank.
            return BuildPartyRank(
                UiStrings.AiTopCustomersTitle(),
                _repo.LoadCustomerAccountSummaries(5),
                UiStrings.AiTopCustomersEmpty(),
                new List<string>
                {
                    UiStrings.AiTopCustomersAlt1(),
                    UiStrings.AiCraReport(),
                    UiStrings.AiSuggestionSales()
                },
                false);
        }

        private AiChatReply BuildTopSuppliers()
        {
            // Same layout as the customer ranking, fed from the supplier loader with the same row
            // count of 5.
            return BuildPartyRank(
                UiStrings.AiTopSuppliersTitle(),
                _repo.LoadSupplierAccountSummaries(5),
                UiStrings.AiTopSuppliersEmpty(),
                new List<string>
                {
                    UiStrings.AiTopSuppliersAlt1(),
                    UiStrings.AiSuggestionPayables(),
                    UiStrings.AiSuggestionSales()
                },
                false);
        }

        private AiChatReply BuildCustomersInRange()
        {
            // The values 30 and 5 are passed to the loader unchanged. The final true selects the
            // layout that shows only the last invoice date.
            return BuildPartyRank(
                UiStrings.AiRangeCustomersTitle(),
                _repo.LoadCustomerAccountSummariesInRange(30, 5),
                UiStrings.AiRangeCustomersEmpty(),
                new List<string>
                {
                    UiStrings.AiSuggestionPayables(),
                    UiStrings.AiTopSuppliersAlt1(),
                    UiStrings.AiSuggestionPartyBalances()
                },
                true);
        }

        private AiChatReply BuildSuppliersInRange()
        {
            // The supplier counterpart of BuildCustomersInRange, with the same arguments and
            // layout flag.
            return BuildPartyRank(
                UiStrings.AiRangeSuppliersTitle(),
                _repo.LoadSupplierAccountSummariesInRange(30, 5),
                UiStrings.AiRangeSuppliersEmpty(),
                new List<string>
                {
                    UiStrings.AiCraReport(),
                    UiStrings.AiTopCustomersAlt1(),
                    UiStrings.AiSuggestionPartyBalances()
                },
                true);
        }

        /// <summary>
        /// Shared renderer for the four party lists. Each row shows a numbered name with an
        /// optional account code, then either the invoice count, taxable amount and full
        /// last-invoice date, or only the last invoice date. The currency label comes from company
        /// settings, not from the rows. Amounts are not gated by CanViewItemCost.
        /// </summary>
        private AiChatReply BuildPartyRank(string title, List<AccountActivityRow> rows, string emptyMessage, List<string> suggestions, bool lastInvoiceOnly = false)
        {
            var settings = _repo.LoadCompanySettings();
            string cur = FirstNonEmpty(settings.BaseCurrencyCode, settings.BaseCurrencyName, settings.CurrNameFallback);

            // A null or empty list returns the caller's empty message. A null suggestion list is
            // replaced with an empty one in both return paths.
            if (rows == null || rows.Count == 0)
            {
                return new AiChatReply
                {
                    Text = emptyMessage,
                    Suggestions = suggestions ?? new List<string>()
                };
            }

            var sb = new StringBuilder();
            sb.AppendLine(title);
            sb.AppendLine();

            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // The account code, wrapped in the thin parentheses, is added only when it is not
                // blank. Otherwise the name stands alone.
                sb.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + UiStrings.ListDotSeparator() + PreferFirst(r.AccountName, UiStrings.AiParty()) + (string.IsNullOrWhiteSpace(r.AccountCode) ? string.Empty : UiStrings.AiParenThin() + r.AccountCode + UiStrings.AiParenThinClose()));
                // Full mode prints the count and the amount. Last-only mode prints the date with
                // FormatDate, or the AiNoInvoices text when there is no date.
                if (!lastInvoiceOnly)
                {
                    sb.AppendLine(UiStrings.AiInvoiceCountLabel() + FormatInt(r.InvoiceCount));
                    sb.AppendLine(UiStrings.AiTaxableAmountLabel() + FormatDecimalWithUnit(r.TotalAmount, cur));
                }
                else
                {
                    sb.AppendLine(UiStrings.AiLastInvoice() + (r.LastInvoiceDate.HasValue ? r.LastInvoiceDate.Value.ToString(UiStrings.FormatDate(), CultureInfo.InvariantCulture) : UiStrings.AiNoInvoices()));
                }
                // The !lastInvoiceOnly test keeps the date from printing twice. In full mode a row
                // with a date gets it through MelroliaFormats.FormatDateTime, while a row without
                // one gets no date line at all.
                if (r.LastInvoiceDate.HasValue && !lastInvoiceOnly)
                    sb.AppendLine(UiStrings.AiLastInvoice() + MelroliaFormats.FormatDateTime(r.LastInvoiceDate.Value));
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = suggestions ?? new List<string>()
            };
        }

        private AiChatReply BuildTopSellingItems()
        {
            // The row count of 5 is passed through. Each row carries its own CurrencyLabel, so
            // this list does not use the company base currency the other builders read from
            // settings.
            var rows = _repo.LoadPurchaseItemRows(5);
            if (rows.Count == 0)
            {
                return new AiChatReply
                {
                    Text = UiStrings.AiTopSellingEmpty(),
                    Suggestions = new List<string> { UiStrings.AiSuggestionInventoryBelow(), UiStrings.AiSuggestionSales(), UiStrings.AiSuggestionPartyBalances() }
                };
            }

            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.AiTopSellingTitle());
            sb.AppendLine();
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                // ItemName is printed as returned, without a fallback, and the quantity and sales
                // amount share one line per item.
                sb.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + UiStrings.ListDotSeparator() + r.ItemName + UiStrings.AiSoldLabel() + FormatDecimal(r.TotalQty) + UiStrings.AiSalesPrefix() + FormatDecimalWithUnit(r.TotalSales, r.CurrencyLabel));
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { UiStrings.AiSuggestionInventoryBelow(), UiStrings.AiSuggestionSales(), UiStrings.AiSuggestionPayables() }
            };
        }

        private AiChatReply BuildInventoryBelow()
        {
            // The values 30 and 5 go to LoadItemStockRows unchanged. Settings are read before the
            // empty check only to get the currency label for the cost lines.
            var rows = _repo.LoadItemStockRows(30, 5);
            var settings = _repo.LoadCompanySettings();
            string cur = FirstNonEmpty(settings.BaseCurrencyCode, settings.BaseCurrencyName, settings.CurrNameFallback);
            if (rows.Count == 0)
            {
                return new AiChatReply
                {
                    Text = UiStrings.InvBelowNone(),
                    Suggestions = new List<string> { UiStrings.AiSuggestionTopSelling(), UiStrings.AiSuggestionHelp(), UiStrings.AiSuggestionPartyBalances() }
                };
            }

            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.InvBelowTitle());
            sb.AppendLine();
            for (int i = 0; i < rows.Count; i++)
            {
                var r = rows[i];
                sb.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + UiStrings.ListDotSeparator() + PreferFirst(r.ItemName, UiStrings.InvBelowItem()));
                sb.AppendLine(UiStrings.InvBelowQty() + FormatDecimal(r.CurrentQty));
                // Only the cost line is gated. The quantity and last-sale lines are shown to every
                // role.
                if (CanViewItemCost)
                    sb.AppendLine(UiStrings.InvCostValue() + FormatDecimalWithUnit(r.InventoryValue, cur));
                // A null LastSaleDate shows the InvBelowEmpty text instead of a date.
                sb.AppendLine(UiStrings.InvBelowLast() + (r.LastSaleDate.HasValue ? r.LastSaleDate.Value.ToString(UiStrings.FormatDate(), CultureInfo.InvariantCulture) : UiStrings.InvBelowEmpty()));
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { UiStrings.AiSuggestionTopSelling(), UiStrings.AiSuggestionHelp(), UiStrings.AiSuggestionPayables() }
            };
        }

        private AiChatReply BuildReconciliationAudit()
        {
            try
            {
                // The auditor is called with null. Any exception it throws, or any exception while
                // formatting the report, is caught below.
                var report = MelroliaReconciliationAuditor.RunFullAudit(null);
                int totalChecks = report.Checks.Count;
                int passedChecks = report.Checks.Count(c => c.Passed);
                // Failed is derived from the two counts: 12 checks with 10 passed gives 2 failed.
                // That figure feeds the "failed N of M" text.
                int failedChecks = totalChecks - passedChecks;

                var sb = new StringBuilder();
                sb.AppendLine(UiStrings.AuditTitle());
                sb.AppendLine();
                // The choice between the all-passed text and the failure count comes from
                // report.AllPassed, not from failedChecks computed above.
                sb.AppendLine(UiStrings.AuditResultLabel() + (report.AllPassed ? UiStrings.AuditAllPassed() : UiStrings.AuditFailedPrefix() + FormatInt(failedChecks) + UiStrings.AuditOfLabel() + FormatInt(totalChecks)));
                // ExecutedAtUtc is converted to the machine's local time before formatting with
                // the invariant culture.
                sb.AppendLine(UiStrings.AuditExecutedAt() + report.ExecutedAtUtc.ToLocalTime().ToString(UiStrings.FormatDateTimePattern(), CultureInfo.InvariantCulture));
                sb.AppendLine();
                foreach (var check in report.Checks)
                {
                    string mark = check.Passed ? UiStrings.AuditPassMark() : UiStrings.AuditFailMark();
                    sb.AppendLine(UiStrings.AuditBullet() + mark + UiStrings.ParenLeft() + check.CheckCode + UiStrings.ListDotSeparator() + check.Title);
                    // Sample details are added only for failed checks whose detail text is not
                    // blank. Passed checks always get a single line.
                    if (!check.Passed && !string.IsNullOrWhiteSpace(check.SampleDetails))
                        sb.AppendLine(UiStrings.AuditSampleLabel() + check.SampleDetails);
                }

                return new AiChatReply
                {
                    Text = sb.ToString().TrimEnd(),
                    Suggestions = new List<string> { UiStrings.AiSuggestionCheckAudit(), UiStrings.AiSuggestionSystemHelp(), UiStrings.AiSuggestionReorder(), UiStrings.AiSuggestionAuditLog() }
                };
            }
            catch (Exception ex)
            {
                // The failure is logged with Warning severity and is not rethrown. The caller gets
                // a short failure reply with two suggestions instead of an exception.
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.General, UiStrings.AuditErrorSource(), null, UiStrings.AuditErrorOperation(), UiStrings.AuditErrorMessage(), null, null, null, MelroliaErrorSeverity.Warning);
                return new AiChatReply
                {
                    Text = UiStrings.AuditFailedText(),
                    Suggestions = new List<string> { UiStrings.AiSuggestionCheckAudit(), UiStrings.AiSuggestionSystemHelp() }
                };
            }
        }

        private AiChatReply BuildInventorySummary()
        {
            var settings = _repo.LoadCompanySettings();
            string cur = FirstNonEmpty(settings.BaseCurrencyCode, settings.BaseCurrencyName, settings.CurrNameFallback);
            // The summary is used without a null check, so every field below is read straight from
            // it.
            var summary = _repo.LoadPackagingSummary();

            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.InvSumTitle());
            sb.AppendLine();
            sb.AppendLine(UiStrings.InvSumPackTypes());
            sb.AppendLine(UiStrings.InvSumPackHeader());
            sb.AppendLine(UiStrings.InvSumPackQty() + FormatInt(summary.PackagingItemsCount) + UiStrings.InvSumPackNote());
            sb.AppendLine(UiStrings.InvSumStockSite() + FormatDecimal(summary.TotalOnHandQty));
            // Cost roles see the on-hand cost value and this month's consumed cost next to the
            // quantity. Other roles get only the consumed quantity on the else branch.
            if (CanViewItemCost)
            {
                sb.AppendLine(UiStrings.InvSumCost() + FormatDecimalWithUnit(summary.TotalOnHandCostValue, cur));
                sb.AppendLine(UiStrings.InvSumThisMonthUsed() + FormatDecimal(summary.ThisMonthConsumedQty) + UiStrings.InvSumDesktop() + FormatDecimalWithUnit(summary.ThisMonthConsumedCost, cur));
            }
            else
            {
                sb.AppendLine(UiStrings.InvSumThisMonthUsed() + FormatDecimal(summary.ThisMonthConsumedQty));
            }
            sb.AppendLine();
            // The closing steps are fixed lines printed for every role.
            sb.AppendLine(UiStrings.InvSumToMatchExactStock());
            sb.AppendLine(UiStrings.InvSumStep1());
            sb.AppendLine(UiStrings.InvSumStep2());
            sb.AppendLine(UiStrings.InvSumStep3());

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { UiStrings.AiSuggestionLowStock(), UiStrings.AiSuggestionPackaging(), UiStrings.AiSuggestionHelp(), UiStrings.AiSuggestionCheckAudit() }
            };
        }

        private AiChatReply BuildTrialBalance()
        {
            var settings = _repo.LoadCompanySettings();
            string cur = FirstNonEmpty(settings.BaseCurrencyCode, settings.BaseCurrencyName, settings.CurrNameFallback);
            // Two separate queries, one with true and one with false, each capped at 5 by the
            // argument. The true list is printed under the positive heading and the false list
            // under the negative heading.
            var strongest = _repo.LoadAccountBalances(true, 5);
            var weakest = _repo.LoadAccountBalances(false, 5);

            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.TBCheckTitleBalance());
            sb.AppendLine();
            sb.AppendLine(UiStrings.TBCheckPositive());
            // An empty list still prints its heading, followed by a "none" line, so the reply
            // always has both sections.
            if (strongest.Count == 0)
            {
                sb.AppendLine(UiStrings.TBCheckNoPositive());
            }
            else
            {
                for (int i = 0; i < strongest.Count; i++)
                {
                    var a = strongest[i];
                    // Name and code are printed as returned, without the PreferFirst fallbacks
                    // used elsewhere. Balances are shown with the base currency label.
                    sb.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + UiStrings.ListDotSeparator() + a.AccountName + UiStrings.ParenLeft() + a.AccountCode + UiStrings.TBCheckBalanceSep() + FormatDecimalWithUnit(a.BalanceAmount, cur));
                }
            }

            sb.AppendLine();
            sb.AppendLine(UiStrings.TBCheckNegative());
            if (weakest.Count == 0)
            {
                sb.AppendLine(UiStrings.TBCheckNoNegative());
            }
            else
            {
                // Numbering restarts at 1 for the second section, because the index is local to
                // each loop.
                for (int i = 0; i < weakest.Count; i++)
                {
                    var a = weakest[i];
                    sb.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + UiStrings.ListDotSeparator() + a.AccountName + UiStrings.ParenLeft() + a.AccountCode + UiStrings.TBCheckBalanceSep() + FormatDecimalWithUnit(a.BalanceAmount, cur));
                }
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { UiStrings.AiSuggestionPayables(), UiStrings.AiTopCustomersAlt1(), UiStrings.AiSuggestionSystemHelp(), UiStrings.AiSuggestionCheckAudit() }
            };
        }

        private AiChatReply BuildUnmatchedSalesMemory()
        {
            // Requests 8 rows. Unlike the other list builders, an empty result still returns the
            // title, followed by the empty-state line.
            var rows = _repo.LoadItemStockLevels(8);
            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.AiSalesMemoryTitle());
            sb.AppendLine();
            if (rows.Count == 0)
            {
                sb.AppendLine(UiStrings.AiSalesMemoryEmpty());
            }
            else
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    var r = rows[i];
                    // The threshold part is appended only when ReorderQty is above zero. A zero or
                    // negative value appends EmptyValueText instead. The unit falls back to the
                    // same text when blank.
                    sb.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + UiStrings.ListDotSeparator() + r.ItemName + UiStrings.AiStockLevelSep() + FormatDecimal(r.TotalStock) + UiStrings.FieldSeparator() + PreferFirst(r.UnitName, UiStrings.EmptyValueText()) + (r.ReorderQty > 0m ? UiStrings.AiPopularThreshold() + FormatDecimal(r.ReorderQty) : UiStrings.EmptyValueText()));
                }
            }
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { UiStrings.AiSuggestionHelp(), UiStrings.AiSuggestionTopSelling(), UiStrings.AiSuggestionInventoryBelow(), UiStrings.AiSuggestionReorder() }
            };
        }

        private AiChatReply BuildAppHelpFromCatalog()
        {
            // The catalog lookup may return null. The fixed module lines below print either way.
            AppHelpTopicInfo topic = AppHelpCatalog.Get(UiStrings.AiTopicKeyAppOverview());
            var sb = new StringBuilder();
            sb.AppendLine(UiStrings.AiHelpHeading());
            sb.AppendLine();
            sb.AppendLine(UiStrings.AiHelpModule1());
            sb.AppendLine(UiStrings.AiHelpAddItem());
            sb.AppendLine(UiStrings.AiHelpStockSite());
            sb.AppendLine(UiStrings.AiHelpDebts());
            sb.AppendLine();
            sb.AppendLine(UiStrings.AiHelpModule2());
            sb.AppendLine(UiStrings.AiHelpAdd());
            sb.AppendLine(UiStrings.AiHelpPost());
            sb.AppendLine(UiStrings.AiHelpNeg());
            sb.AppendLine();
            sb.AppendLine(UiStrings.AiHelpModule3());
            sb.AppendLine(UiStrings.AiHelpTreeAccounting());
            sb.AppendLine(UiStrings.AiHelpParties());
            sb.AppendLine(UiStrings.AiHelpModule3Extra());
            sb.AppendLine();
            sb.AppendLine(UiStrings.AiHelpModule4());
            sb.AppendLine(UiStrings.AiHelpPermBlocked());
            // Owner tips and their heading are added only when the topic exists and its
            // TipsForOwner is not blank.
            if (topic != null && !string.IsNullOrWhiteSpace(topic.TipsForOwner))
            {
                sb.AppendLine();
                sb.AppendLine(UiStrings.AiHelpStepsSuggestion());
                sb.AppendLine(topic.TipsForOwner);
            }
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
                {
                    UiStrings.AiSuggestionGettingStarted(),
                    UiStrings.AiSuggestionScreens(),
                    UiStrings.AiSuggestionSystemHelp(),
                    UiStrings.AiSuggestionSales()
                }
            };
        }

        /// <summary>
        /// نقطة الدخول العامة: يبني الرد للجلسة، ثم يستنتج الإجراءات الذكية عند غيابها، ويطبّق سياسات تنظيف النص والاقتراحات.
        /// </summary>
        public AiChatReply Process(string userText, AiChatSession session)
        {
            // The replacement session exists only inside this call, so state written to it does
            // not reach the caller.
            if (session == null)
                session = new AiChatSession();

            var reply = BuildSessionReply(userText, session);
            // Inference runs only when a reply exists, has no actions and is not flagged
            // IsFallbackUnmatched. Actions set by a builder are never overwritten. A null reply
            // passes straight to ApplyReplyPolicies, which returns null.
            if (reply != null
                && (reply.Actions == null || reply.Actions.Count == 0)
                && !reply.IsFallbackUnmatched)
            {
                // Normalization is recomputed from the raw userText here, because
                // BuildSessionReply returns only the reply. The inference also sees the reply
                // text.
                var norm = ArabicDialectNormalizer.CanonicalizeForIntent(userText);
                reply.Actions = ArabicDialectNormalizer.InferSmartActions(norm, reply.Text);
            }

            return ApplyReplyPolicies(reply, session);
        }

        private AiChatReply ApplyReplyPolicies(AiChatReply reply, AiChatSession session)
        {
            if (reply == null)
                return null;

            // The text is sanitized even when there are no suggestions, so every non-null reply
            // leaves through SanitizeUserFacingText.
            reply.Text = MelroliaKnowledgeBase.SanitizeUserFacingText(reply.Text);
            // A null or empty suggestion list is returned untouched, so callers may still receive
            // null Suggestions.
            if (reply.Suggestions == null || reply.Suggestions.Count == 0)
                return reply;

            // Order matters. Blank entries are dropped, the rest are sanitized and trimmed,
            // entries left empty are dropped, IsSuggestionVisible filters, then duplicates are
            // removed by ordinal comparison, keeping the first occurrence. If sanitizing leaves
            // them unchanged, "A", " A ", "" and "B" become "A" and "B".
            var normalized = reply.Suggestions
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(MelroliaKnowledgeBase.SanitizeUserFacingText)
                .Select(s => (s ?? string.Empty).Trim())
                .Where(s => s.Length > 0)
                .Where(IsSuggestionVisible)
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // When the session has pending choices, the list is kept as filtered so far and not
            // narrowed by CanAnswer.
            bool keepSessionSidOnly = session != null
                && session.PendingChoices != null
                && session.PendingChoices.Count > 0;

            if (!keepSessionSidOnly)
            {
                // Narrowing applies only if at least one suggestion passes CanAnswer. If none
                // pass, the full visible list is kept rather than sending an empty list.
                var canAnswer = normalized.Where(CanAnswer).ToList();
                if (canAnswer.Count > 0)
                    normalized = canAnswer;
            }

            // The filtered list replaces the reply's own list, so the caller sees only the
            // processed suggestions.
            reply.Suggestions = normalized;
            return reply;
        }
    }
}
