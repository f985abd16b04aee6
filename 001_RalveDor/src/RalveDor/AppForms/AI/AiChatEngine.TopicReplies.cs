/*
 * Builds the chat reply for each topic the engine answers: in-app help, business and sales counts,
 * top-selling items, currency, financial position, record lookups, online lookups and fixed help
 * sections. Each builder pulls data from _repo, _online, _wisdom or _financialAnalyzer. It writes
 * labelled lines from Localization2.UiStrings into a StringBuilder, trims the trailing newline and
 * returns an AiChatReply with Text and a short list of follow-up Suggestions. The online builders
 * share state through AiChatSession: a successful lookup stores the location query and display
 * text, and ResolveLocationQuery reads that query back when a later message names no place. The
 * two Normalize helpers strip fixed word lists from free text before the text reaches an online or
 * knowledge lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AiTopicModels;
using App.Transfers.Views;

namespace RalveDor.AppForms.AI
{
    public sealed partial class AiChatEngine
    {
        /// <summary>
        /// Produces the general help answer, and BuildHelpTopic also returns it when a question
        /// matches no catalog topic. The text is a fixed run of UiStrings lines plus one line
        /// holding the catalog size. The six suggestions are fixed and do not depend on the
        /// catalog's contents.
        /// </summary>
        private AiChatReply BuildHelpOverview()
        {
            // The count is read fresh from AppHelpCatalog.Items on every call, so topics added to
            // the catalog show up here with no other change.
            var visibleCount = RalveDor.Models.AppHelpCatalog.Items.Count;

            var sb = new StringBuilder();
            sb.AppendLine(Localization2.UiStrings.FNO());
            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.FNo());
            sb.AppendLine();
            // The count is formatted with InvariantCulture so its digits do not change with the
            // user's regional settings; for 42 catalog items the line is the FNP label followed by
            // "42".
            sb.AppendLine(Localization2.UiStrings.FNP() + visibleCount.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.FNp());
            sb.AppendLine(Localization2.UiStrings.Fmh());
            sb.AppendLine(Localization2.UiStrings.FNQ());
            sb.AppendLine(Localization2.UiStrings.FNq());
            sb.AppendLine(Localization2.UiStrings.FNR());
            sb.AppendLine(Localization2.UiStrings.Fml());
            sb.AppendLine(Localization2.UiStrings.FNr());
            sb.AppendLine(Localization2.UiStrings.FNS());

            // TrimEnd removes the newline that the last AppendLine leaves behind, so the chat
            // bubble does not end in an empty line; every builder in this file trims the same way.
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
                {
                  Localization2.UiStrings.FMx(),
                  Localization2.UiStrings.FNs(),
                  Localization2.UiStrings.FNT(),
                  Localization2.UiStrings.FNt(),
                  Localization2.UiStrings.cpw(),
                  Localization2.UiStrings.aiV()
                }
            };
        }
        /// <summary>
        /// Answers a question about one help topic by looking it up in AppHelpCatalog with the
        /// cleaned question text. The reply has three labelled blocks: description, steps and tips.
        /// </summary>
        private AiChatReply BuildHelpTopic(string cleanedQuestion)
        {
            // Whatever matching rules AppHelpCatalog.Get applies decide which topic is found; this
            // method only checks whether the result is null.
            var topic = RalveDor.Models.AppHelpCatalog.Get(cleanedQuestion);

            // When no topic matches, the general overview is returned instead of an error, so the
            // user still gets the list of help options.
            if (topic == null)
                return BuildHelpOverview();

            var sb = new StringBuilder();
            sb.AppendLine(topic.Title);
            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.FNU());
            // Missing topic fields are written as empty strings, so a topic with no description
            // still keeps its label line and layout instead of failing.
            sb.AppendLine(topic.ShortDescription ?? string.Empty);
            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.FNu());
            sb.AppendLine(topic.Steps ?? string.Empty);
            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.FNH());
            sb.AppendLine(topic.TipsForOwner ?? string.Empty);

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new System.Collections.Generic.List<string>
                {
                    Localization2.UiStrings.aiT(),
                    Localization2.UiStrings.aiV(),
                    Localization2.UiStrings.FNs(),
                    Localization2.UiStrings.FNT(),
                    Localization2.UiStrings.cpw()
                }
            };
        }
        /// <summary>
        /// Builds a snapshot of record counts and money totals for the whole business from the
        /// repository's dashboard counts. The session argument is not read here.
        /// </summary>
        private AiChatReply BuildBusinessSummary(AiChatSession session)
        {
            var counts = _repo.LoadDashboardCounts();
            var settings = _repo.LoadCompanySettings();
            // The currency label falls back in order from code to name to the CurrNameFallback
            // setting. FirstNonEmpty is given them in that order, and the same three fields in the
            // same order are used by the other money replies in this file.
            var currencyName = FirstNonEmpty(
                settings.BaseCurrencyCode,
                settings.BaseCurrencyName,
                settings.CurrNameFallback);

            var sb = new StringBuilder();
            sb.AppendLine(Localization2.UiStrings.FNV());
            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.FNv() + FormatInt(counts.AccountCount));
            sb.AppendLine(Localization2.UiStrings.FNW() + FormatInt(counts.CustomerCount));
            sb.AppendLine(Localization2.UiStrings.FNw() + FormatInt(counts.SupplierCount));
            sb.AppendLine(Localization2.UiStrings.FNX() + FormatInt(counts.ItemCount));
            sb.AppendLine(Localization2.UiStrings.FNx() + FormatInt(counts.ItemUnitCount));
            sb.AppendLine(Localization2.UiStrings.FNY() + FormatInt(counts.InvoiceCount));
            sb.AppendLine(Localization2.UiStrings.FNy() + FormatDecimalWithUnit(counts.InventoryValue, currencyName));
            sb.AppendLine(Localization2.UiStrings.FNZ() + FormatDecimalWithUnit(counts.TotalSales, currencyName));
            sb.AppendLine(Localization2.UiStrings.FNz() + FormatDecimalWithUnit(counts.TotalPurchases, currencyName));

            // The latest-invoice line is added only when the repository reports an invoice code.
            // An empty database therefore gives a summary with no dangling label or default date.
            if (!string.IsNullOrWhiteSpace(counts.LatestInvoiceCode))
            {
                // The date goes through DaqiqFormats.FormatDateTime, which keeps date formatting
                // in the same form as the rest of the UI.
                sb.AppendLine(Localization2.UiStrings.FnA() + counts.LatestInvoiceCode + Localization2.UiStrings.BBJ() + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatDateTime(counts.LatestInvoiceDate));
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
                {
                    Localization2.UiStrings.Fna(),
                    Localization2.UiStrings.FnB(),
                    Localization2.UiStrings.FLF(),
                    Localization2.UiStrings.Cjh()
                }
            };
        }

        /// <summary>
        /// Answers a question about currency from company settings alone, with no database totals.
        /// The text is a label, the resolved currency label, and one of two endings chosen by
        /// AllowMultiCurrency.
        /// </summary>
        private AiChatReply BuildCurrencyReply()
        {
            var settings = _repo.LoadCompanySettings();

            // The sentence is built by plain concatenation, not a StringBuilder, because it is a
            // single line; Fnc() is appended when multi-currency is allowed and FnC() otherwise.
            return new AiChatReply
            {
                Text =
                Localization2.UiStrings.Fnb() +
                FirstNonEmpty(settings.BaseCurrencyCode, settings.BaseCurrencyName, settings.CurrNameFallback) +
                (settings.AllowMultiCurrency ? Localization2.UiStrings.Fnc() : Localization2.UiStrings.FnC()),
                Suggestions = new List<string>
            {
                Localization2.UiStrings.Cjh(),
                Localization2.UiStrings.FLy(),
                Localization2.UiStrings.FLF(),
                Localization2.UiStrings.FnD()
            }
            };
        }

        /// <summary>
        /// Summarises invoices from LoadInvoiceSummary: invoice count, sales, paid and remaining
        /// amounts, all in the base currency label.
        /// </summary>
        private AiChatReply BuildSalesSummary(AiChatSession session)
        {
            // The local is named today, but the period it covers is whatever LoadInvoiceSummary
            // returns; this method applies no date filter itself.
            var today = _repo.LoadInvoiceSummary();
            var settings = _repo.LoadCompanySettings();
            var currencyName = FirstNonEmpty(
                settings.BaseCurrencyCode,
                settings.BaseCurrencyName,
                settings.CurrNameFallback);

            var sb = new StringBuilder();
            sb.AppendLine(Localization2.UiStrings.Fnd());
            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.FnE() + FormatInt(today.InvoiceCount));
            sb.AppendLine(Localization2.UiStrings.Fne() + FormatDecimalWithUnit(today.TotalSales, currencyName));
            sb.AppendLine(Localization2.UiStrings.FnF() + FormatDecimalWithUnit(today.TotalPaid, currencyName));
            sb.AppendLine(Localization2.UiStrings.Fnf() + FormatDecimalWithUnit(today.TotalRemaining, currencyName));

            // As in the business summary, the last-invoice line is skipped when there is no
            // invoice code. Here only the time is shown, through DaqiqFormats.FormatTime.
            if (!string.IsNullOrWhiteSpace(today.LastInvoiceCode))
            {
                sb.AppendLine(Localization2.UiStrings.FnG() + today.LastInvoiceCode + Localization2.UiStrings.Fng() + RalveDor.AppForms.WpfNative.DaqiqFormats.FormatTime(today.LastInvoiceDate));
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
                {
                    Localization2.UiStrings.FnD(),
                    Localization2.UiStrings.FLF(),
                    Localization2.UiStrings.FLy(),
                    Localization2.UiStrings.iI()
                }
            };
        }

        /// <summary>
        /// Lists up to five best-selling items over a day window taken from the question text. When
        /// there are no rows it returns a short message that still states the window used.
        /// </summary>
        private AiChatReply BuildTopItemsReply(string cleaned, AiChatSession session)
        {
            // ParseDayCount is given 30 as its second argument, which this method then treats as
            // the window when the text yields it. For example, if 30 comes back, the header and
            // the empty message both show 30.
            var days = ParseDayCount(cleaned, 30);
            // The repository call is capped at 5 rows, so the numbered list below never has more
            // than five entries.
            var rows = _repo.LoadItemSalesRows(days, 5);

            // With no rows, the reply is built from FnH, the day count and Fnh, so the user sees
            // which window came back empty instead of an empty list.
            if (rows.Count == 0)
            {
                return new AiChatReply
                {
                    Text = Localization2.UiStrings.FnH() + days.ToString() + Localization2.UiStrings.Fnh(),
                    Suggestions = new List<string>
                {
                    Localization2.UiStrings.Cjh(),
                    Localization2.UiStrings.FLy(),
                    Localization2.UiStrings.FLF(),
                    Localization2.UiStrings.aIR()
                }
                };
            }

            var sb = new StringBuilder();
            sb.AppendLine(Localization2.UiStrings.FnI() + days.ToString() + Localization2.UiStrings.Fni());
            sb.AppendLine();

            // Rows are numbered from 1 in the order the repository returns them; this loop does
            // not re-sort.
            for (var i = 0; i < rows.Count; i++)
            {
                var row = rows[i];
                // Each row shows its own CurrencyLabel rather than the company base currency, so
                // an item sold in another currency keeps that row's label. Example: the second row
                // for an item with 12.5 units sold becomes "2", the MT separator, the name, then
                // the quantity and sales parts.
                sb.AppendLine(
                    (i + 1).ToString(CultureInfo.InvariantCulture) + Localization2.UiStrings.MT() +
                    row.ItemName +
                    Localization2.UiStrings.Fld() + FormatDecimal(row.TotalQty) +
                    Localization2.UiStrings.FlE() + FormatDecimalWithUnit(row.TotalSales, row.CurrencyLabel));
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
                {
                    Localization2.UiStrings.Cjh(),
                    Localization2.UiStrings.FnJ(),
                    Localization2.UiStrings.Fnj(),
                    Localization2.UiStrings.FLF()
                }
            };
        }

        /// <summary>
        /// Answers a general knowledge question by stripping fixed filler words from the question
        /// and passing the rest to _wisdom.GetRandomQuote. The result is prefixed with the FnK
        /// label.
        /// </summary>
        private AiChatReply BuildKnowledgeReply(string cleanedQuestion)
        {
            // Normalizing first means only the meaningful part of the question reaches _wisdom;
            // the word list is in NormalizeKnowledgeQuery.
            var wisdomQuestion = NormalizeKnowledgeQuery(cleanedQuestion);
            var answer = _wisdom.GetRandomQuote(wisdomQuestion);

            return new AiChatReply
            {
                Text = Localization2.UiStrings.FnK() + answer,
                Suggestions = new List<string>
        {
            Localization2.UiStrings.Fnk(),
            Localization2.UiStrings.FnL(),
            Localization2.UiStrings.FLy(),
            Localization2.UiStrings.FLF()
        }
            };
        }

        /// <summary>
        /// Handles a location lookup through _online.GetCurrentWeather. On success it records the
        /// place in the session so a follow-up message with no place can reuse it.
        /// </summary>
        private AiChatReply BuildOnlineLocationReply(string cleaned, AiChatSession session)
        {
            // If the cleaned text names no place after normalization, the query comes from the
            // session's last successful location.
            var effectiveQuery = ResolveLocationQuery(cleaned, session);
            var result = _online.GetCurrentWeather(effectiveQuery);

            // Session state is updated only on success, so a failed lookup does not replace a
            // place that worked earlier.
            if (result.Success)
            {
                // The resolved query is stored, not the raw text, so a later call to
                // ResolveLocationQuery gets a string already stripped of filler words.
                session.CurrentOnlineLocationQuery = effectiveQuery;
                session.CurrentOnlineLocationDisplay = result.LocationDisplay;
            }

            // Suggestions are built from the display name the service returned. When the lookup
            // failed and LocationDisplay is blank, only the two place-free prompts remain.
            return new AiChatReply
            {
                Text = result.Text,
                Suggestions = BuildSuggestionList(result.LocationDisplay, Localization2.UiStrings.Fnl(), Localization2.UiStrings.FnM(), Localization2.UiStrings.Fnm(), Localization2.UiStrings.aIR())
            };
        }

        /// <summary>
        /// Same flow as BuildOnlineLocationReply, but it calls _online.GetWeatherSnapshot and
        /// passes a different first suggestion prefix.
        /// </summary>
        private AiChatReply BuildOnlineSearchReply(string cleaned, AiChatSession session)
        {
            var effectiveQuery = ResolveLocationQuery(cleaned, session);
            // The same session fallback applies here, so a place set by either online reply can be
            // reused by the other.
            var result = _online.GetWeatherSnapshot(effectiveQuery);

            if (result.Success)
            {
                session.CurrentOnlineLocationQuery = effectiveQuery;
                session.CurrentOnlineLocationDisplay = result.LocationDisplay;
            }

            // FnN and Fnl are used as the two place prefixes here, in the reverse order of the
            // location reply.
            return new AiChatReply
            {
                Text = result.Text,
                Suggestions = BuildSuggestionList(result.LocationDisplay, Localization2.UiStrings.FnN(), Localization2.UiStrings.Fnl(), Localization2.UiStrings.Fnn(), Localization2.UiStrings.aIR())
            };
        }

        /// <summary>
        /// Looks up by a keyword rather than by the message text. The keyword goes through
        /// ResolveSchoolScope, and the result comes from _online.GetPrayerTimesByMethod.
        /// </summary>
        private AiChatReply BuildOnlineDetailReply(string cleaned, string weatherKeyword, AiChatSession session)
        {
            // cleaned is not read here; only weatherKeyword decides the query, so the session
            // fallback used by the other online replies does not apply.
            var query = ResolveSchoolScope(weatherKeyword);
            var result = _online.GetPrayerTimesByMethod(query);

            // Unlike the two replies above, this one checks session for null before writing to it.
            if (result.Success && session != null)
            {
                // Both session fields are set to the service's LocationDisplay, not to the query
                // sent. A later ResolveLocationQuery therefore reuses the display text as its next
                // query.
                session.CurrentOnlineLocationQuery = result.LocationDisplay;
                session.CurrentOnlineLocationDisplay = result.LocationDisplay;
            }

            return new AiChatReply
            {
                Text = result.Text,
                Suggestions = new List<string>
        {
            Localization2.UiStrings.Fnn(),
            Localization2.UiStrings.FnO(),
            Localization2.UiStrings.Fno(),
            Localization2.UiStrings.aIR()
        }
            };
        }

        /// <summary>
        /// Returns the online service's status text as is, with four fixed suggestions; it reads no
        /// session or repository data.
        /// </summary>
        private AiChatReply BuildOnlineStatusReply()
        {
            var quote = _online.GetStatusText();

            return new AiChatReply
            {
                Text = quote,
                Suggestions = new List<string> { Localization2.UiStrings.FnP(), Localization2.UiStrings.Fnp(), Localization2.UiStrings.FnQ(), Localization2.UiStrings.aIR() }
            };
        }
        /// <summary>
        /// Answers a question about record counts or a record search. A subject is found by
        /// removing known terms from the text, and a chain of term checks then picks one repository
        /// card. The checks run in order and the first match wins.
        /// </summary>
        private AiChatReply BuildRecordsReply(string cleaned, string normalized, AiChatSession session)
        {
            // The removal list overlaps the terms used in the checks below, so a question made
            // only of those terms leaves an empty subject. RemoveTerms works on cleaned, while the
            // checks read normalized.
            var subject = RemoveTerms(
                cleaned,
                new[]
                {
                    Localization2.UiStrings.Fnq(), Localization2.UiStrings.bWc(), Localization2.UiStrings.cHW(), Localization2.UiStrings.UG(), Localization2.UiStrings.FnR(), Localization2.UiStrings.CPx(), Localization2.UiStrings.Fnr(), Localization2.UiStrings.FnS(), Localization2.UiStrings.Fns(), Localization2.UiStrings.ML(), Localization2.UiStrings.FnT(), Localization2.UiStrings.eBU(),
                    Localization2.UiStrings.ZB(), Localization2.UiStrings.Ml(), Localization2.UiStrings.Fnt(), Localization2.UiStrings.FnU(), Localization2.UiStrings.Fnu(), Localization2.UiStrings.FnV(), Localization2.UiStrings.cOA(), Localization2.UiStrings.Fnv(), Localization2.UiStrings.FnW(), Localization2.UiStrings.Fnw(), Localization2.UiStrings.zU(), Localization2.UiStrings.aXd(),
                    Localization2.UiStrings.dOS(), Localization2.UiStrings.FnX(), Localization2.UiStrings.aeb(), Localization2.UiStrings.Fnx(), Localization2.UiStrings.FnY()
                });

            // Exactly one branch below assigns this, so the first matching term group decides the
            // card. For example, text with both an item term and a customer term gets the item
            // count card.
            TopicSummary smartResult;

            if (ContainsAnyTerm(normalized, new[] { Localization2.UiStrings.Fny(), Localization2.UiStrings.FnZ(), Localization2.UiStrings.bfj() }))
            {
                smartResult = _repo.BuildItemCountCard();
            }
            else if (ContainsAnyTerm(normalized, new[] { Localization2.UiStrings.Fnz(), Localization2.UiStrings.FOA(), Localization2.UiStrings.bfJ() }))
            {
                // Reached only when no item term matched, so the unit count card is chosen by a
                // unit term on its own.
                smartResult = _repo.BuildUnitCountCard();
            }
            else if (ContainsAnyTerm(
                normalized,
                new[] { Localization2.UiStrings.Fnr(), Localization2.UiStrings.CPx(), Localization2.UiStrings.Fns(), Localization2.UiStrings.FnS(), Localization2.UiStrings.ML(), Localization2.UiStrings.FnT() }))
            {
                // The customer term group shares Fnr, CPx, Fns, FnS, ML and FnT with the subject
                // removal list, so these words never stay in the subject.
                smartResult = _repo.BuildCustomerCountCard();
            }
            else if (ContainsAnyTerm(
                normalized,
                new[] { Localization2.UiStrings.Ml(), Localization2.UiStrings.ZB(), Localization2.UiStrings.FOa(), Localization2.UiStrings.eBU() }))
            {
                // The supplier group is checked after customers, so text matching both groups gets
                // the customer count card.
                smartResult = _repo.BuildSupplierCountCard();
            }
            else if (ContainsAnyTerm(normalized, new[] { Localization2.UiStrings.Fnu(), Localization2.UiStrings.FnU() }) &&
                     !string.IsNullOrWhiteSpace(subject))
            {
                // A name search for items is made only when there is a subject left; a search term
                // with nothing after it falls through to the later branches.
                smartResult = _repo.BuildItemSearchCard(subject);
            }
            else if (!string.IsNullOrWhiteSpace(subject) &&
                     !ContainsAnyTerm(normalized, new[] { Localization2.UiStrings.cOA(), Localization2.UiStrings.Fnv(), Localization2.UiStrings.FnW() }))
            {
                // Any remaining subject is treated as a customer search unless the text holds one
                // of cOA, Fnv or FnW; in that case it ends at the account count card.
                smartResult = _repo.BuildCustomerSearchCard(subject);
            }
            else
            {
                // The account count card is the default, used when nothing matched or the subject
                // is empty.
                smartResult = _repo.BuildAccountCountCard();
            }

            // A null card means the repository could not build one; a fixed message and three
            // suggestions are returned.
            if (smartResult == null)
            {
                return new AiChatReply
                {
                    Text = Localization2.UiStrings.FOB(),
                    Suggestions = new List<string>
                    {
                        Localization2.UiStrings.FLy(),
                        Localization2.UiStrings.FLF(),
                        Localization2.UiStrings.aIR()
                    }
                };
            }

            // A zero count with a subject means the search found nothing, so control goes to
            // BuildContextualReply with the subject. A zero count without a subject still shows
            // the card, with 0 as its count.
            if (smartResult.Count == 0 &&
                !string.IsNullOrWhiteSpace(subject))
            {
                return BuildContextualReply(
                    cleaned,
                    normalized,
                    subject,
                    Localization2.UiStrings.cHW(),
                    Localization2.UiStrings.FOb(),
                    GetFallbackSuggestions());
            }

            // The card body is its title, a blank line, the count, and an optional extra line only
            // when ExtraText is not blank.
            var sb = new StringBuilder();
            sb.AppendLine(smartResult.Title);
            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.FOC() + FormatInt(smartResult.Count));

            if (!string.IsNullOrWhiteSpace(smartResult.ExtraText))
            {
                sb.AppendLine(Localization2.UiStrings.EQ() + smartResult.ExtraText);
            }

            // The first two suggestions reuse the card's sample through PreferFirst, given
            // SampleSuggestion and Ebp(), so the follow-ups point at a record that exists.
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
        {
            Localization2.UiStrings.erD() + PreferFirst(smartResult.SampleSuggestion, Localization2.UiStrings.Ebp()),
            Localization2.UiStrings.FOc() + PreferFirst(smartResult.SampleSuggestion, Localization2.UiStrings.Ebp()) + Localization2.UiStrings.FOD(),
            Localization2.UiStrings.FLK(),
            Localization2.UiStrings.FLy()
        }
            };
        }

        /// <summary>
        /// Looks up items by name. With no subject left it shows the item summary card instead; the
        /// result is formatted like BuildRecordsReply.
        /// </summary>
        private AiChatReply BuildRecordSearchReply(string cleaned, string normalized, AiChatSession session)
        {
            // This removal list differs from the one in BuildRecordsReply, so the same wording can
            // leave a different subject here.
            var subject = RemoveTerms(
                cleaned,
                new[]
                {
                    Localization2.UiStrings.Fnq(), Localization2.UiStrings.bWc(), Localization2.UiStrings.cHt(), Localization2.UiStrings.FOd(), Localization2.UiStrings.aKG(), Localization2.UiStrings.FOE(), Localization2.UiStrings.FOe(), Localization2.UiStrings.FOF(), Localization2.UiStrings.bWE(), Localization2.UiStrings.cxs(), Localization2.UiStrings.bvJ(),
                    Localization2.UiStrings.Fnt(), Localization2.UiStrings.FnU(), Localization2.UiStrings.DBD(), Localization2.UiStrings.FOf(), Localization2.UiStrings.CDC(), Localization2.UiStrings.eIa(), Localization2.UiStrings.Edm(), Localization2.UiStrings.FOG(), Localization2.UiStrings.ajN(), Localization2.UiStrings.dOS(), Localization2.UiStrings.aXd(),
                    Localization2.UiStrings.aVk(), Localization2.UiStrings.XK(), Localization2.UiStrings.cYA(), Localization2.UiStrings.XJ()
                });

            // An empty subject gives the summary card, and a non-empty one a name search. No
            // further term checks are made.
            TopicOverview smartResult = string.IsNullOrWhiteSpace(subject)
                ? _repo.BuildItemSummaryCard()
                : _repo.BuildItemNameSearchCard(subject);

            // A null card gives the FOg message and three fixed suggestions instead of an empty
            // card.
            if (smartResult == null)
            {
                return new AiChatReply
                {
                    Text = Localization2.UiStrings.FOg(),
                    Suggestions = new List<string>
                    {
                        Localization2.UiStrings.FnD(),
                        Localization2.UiStrings.aIR(),
                        Localization2.UiStrings.FLy()
                    }
                };
            }

            // An empty search result is passed to BuildContextualReply with cHt and FOH, and it
            // uses GetFollowUpSuggestions rather than the fallback list used for records.
            if (smartResult.Count == 0 &&
                !string.IsNullOrWhiteSpace(subject))
            {
                return BuildContextualReply(
                    cleaned,
                    normalized,
                    subject,
                    Localization2.UiStrings.cHt(),
                    Localization2.UiStrings.FOH(),
                    GetFollowUpSuggestions());
            }

            // The layout matches BuildRecordsReply: title, blank line, count, and the extra line
            // only when present.
            var sb = new StringBuilder();
            sb.AppendLine(smartResult.Title);
            sb.AppendLine();
            sb.AppendLine(Localization2.UiStrings.FOC() + FormatInt(smartResult.Count));
            if (!string.IsNullOrWhiteSpace(smartResult.ExtraText))
            {
                sb.AppendLine(Localization2.UiStrings.EQ() + smartResult.ExtraText);
            }

            // Here PreferFirst gets a different second argument for each suggestion, FOI and FOJ,
            // used when the card gives no sample.
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
        {
            Localization2.UiStrings.FOh()+ PreferFirst(smartResult.SampleSuggestion, Localization2.UiStrings.FOI()),
            Localization2.UiStrings.FOi()+ PreferFirst(smartResult.SampleSuggestion, Localization2.UiStrings.FOJ()),
            Localization2.UiStrings.FnD(),
            Localization2.UiStrings.FLy()
        }
            };
        }

        /// <summary>
        /// Reports the financial position from two sources: _financialAnalyzer gives balance-sheet
        /// figures, and an optional dashboard snapshot gives period income and cash flow. When the
        /// snapshot is missing, the analyzer's own revenue, expense and net figures are shown
        /// instead.
        /// </summary>
        private AiChatReply BuildFinancialReply(string normalized)
        {
            var settings = _repo.LoadCompanySettings();
            var currencyName = FirstNonEmpty(settings.BaseCurrencyCode, settings.BaseCurrencyName, settings.CurrNameFallback);
            // detailed only decides the heading line; both headings are followed by the same body.
            var detailed = ContainsAnyTerm(normalized, new[] { Localization2.UiStrings.FOj(), Localization2.UiStrings.FOK(), Localization2.UiStrings.FOk(), Localization2.UiStrings.FNn(), Localization2.UiStrings.arK() });

            RalveDor.Classes.DashboardFinancialSnapshot snapshot;
            DateTime fromDate;
            DateTime toDate;
            // The try call sets the period dates through out parameters; toDate is passed to the
            // analyzer whether or not the call succeeded.
            var hasFinance = _repo.TryBuildFinancialSnapshot(out snapshot, out fromDate, out toDate);

            // Without a snapshot, fiscal year id 0 is passed, and the analyzer decides what that
            // means through HasFiscalYear below.
            var result = hasFinance && snapshot != null
                ? _financialAnalyzer.BuildSummary(snapshot.FiscalYearId, toDate)
                : _financialAnalyzer.BuildSummary(0, toDate);

            var sb = new StringBuilder();
            sb.AppendLine(detailed ? Localization2.UiStrings.FOl() : Localization2.UiStrings.FOL());
            sb.AppendLine();

            // With no fiscal year, the reply stops after two explanation lines and two
            // suggestions, so none of the figures below are shown.
            if (!result.HasFiscalYear)
            {
                sb.AppendLine(Localization2.UiStrings.FOM());
                sb.AppendLine(Localization2.UiStrings.FOm());
                return new AiChatReply { Text = sb.ToString().TrimEnd(), Suggestions = new List<string> { Localization2.UiStrings.gV(), Localization2.UiStrings.FLy() } };
            }

            // The as-of date uses the gv() format with InvariantCulture, so the calendar and
            // digits stay the same under any user culture; the period dates below use the same
            // pattern.
            sb.AppendLine(Localization2.UiStrings.FON() + result.AsOfDate.ToString(Localization2.UiStrings.gv(), CultureInfo.InvariantCulture) + Localization2.UiStrings.FOn());
            sb.AppendLine(Localization2.UiStrings.FOO() + FormatDecimalWithUnit(result.CurrentAssets, currencyName));
            sb.AppendLine(Localization2.UiStrings.FOo() + FormatDecimalWithUnit(result.CurrentLiabilities, currencyName));
            sb.AppendLine(Localization2.UiStrings.FOP() + FormatDecimalWithUnit(result.Equity, currencyName));
            sb.AppendLine(Localization2.UiStrings.FOp() + FormatDecimalWithUnit(result.CashAndBanks, currencyName));
            sb.AppendLine(Localization2.UiStrings.FOQ() + FormatDecimalWithUnit(result.Receivables, currencyName));
            sb.AppendLine(Localization2.UiStrings.FOq() + FormatDecimalWithUnit(result.Inventory, currencyName));
            sb.AppendLine(Localization2.UiStrings.FOR() + FormatDecimalWithUnit(result.Payables, currencyName));
            sb.AppendLine(Localization2.UiStrings.FOr() + FormatDecimalWithUnit(result.WorkingCapital, currencyName));
            // Current ratio: CurrentAssets and CurrentLiabilities go to AnalyticsRatio.Times, and
            // FormatTimes gets DiX() as its second argument.
            sb.AppendLine(Localization2.UiStrings.FOS() + RalveDor.Classes.AnalyticsRatio.FormatTimes(RalveDor.Classes.AnalyticsRatio.Times(result.CurrentAssets, result.CurrentLiabilities), Localization2.UiStrings.DiX()));
            // Quick ratio: inventory is taken off assets first. For assets 1000, inventory 400 and
            // liabilities 300, Times receives 600 and 300, while the line above received 1000 and
            // 300.
            sb.AppendLine(Localization2.UiStrings.FOs() + RalveDor.Classes.AnalyticsRatio.FormatTimes(RalveDor.Classes.AnalyticsRatio.Times(result.CurrentAssets - result.Inventory, result.CurrentLiabilities), Localization2.UiStrings.DiX()));

            // When the snapshot was built, its period figures and cash-flow lines are listed under
            // a header naming the from and to dates.
            if (hasFinance)
            {
                sb.AppendLine();
                sb.AppendLine(Localization2.UiStrings.FOT() + fromDate.ToString(Localization2.UiStrings.gv(), CultureInfo.InvariantCulture) + Localization2.UiStrings.aYe() + toDate.ToString(Localization2.UiStrings.gv(), CultureInfo.InvariantCulture) + Localization2.UiStrings.ColonSuffix());
                sb.AppendLine();
                sb.AppendLine(Localization2.UiStrings.FOt() + FormatDecimalWithUnit(snapshot.Revenue, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOU() + FormatDecimalWithUnit(snapshot.CostOfSales, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOu() + FormatDecimalWithUnit(snapshot.OperatingExpense, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOV() + FormatDecimalWithUnit(snapshot.OtherExpense, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOv() + FormatDecimalWithUnit(snapshot.IncomeTax, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOW() + FormatDecimalWithUnit(snapshot.NetProfitBeforeTax, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOw() + FormatDecimalWithUnit(snapshot.NetProfitAfterTax, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOX() + FormatDecimalWithUnit(snapshot.CFO, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOx() + FormatDecimalWithUnit(snapshot.CFI, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOY() + FormatDecimalWithUnit(snapshot.CFF, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOy() + FormatDecimalWithUnit(snapshot.CashStart, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOZ() + FormatDecimalWithUnit(snapshot.CashEnd, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOz() + FormatDecimalWithUnit(snapshot.CashDelta, currencyName));
            }
            else
            {
                // Without a snapshot there are only three lines, and they come from the analyzer's
                // Revenue, Expenses and NetResult.
                sb.AppendLine();
                sb.AppendLine(Localization2.UiStrings.FOt() + FormatDecimalWithUnit(result.Revenue, currencyName));
                sb.AppendLine(Localization2.UiStrings.FoA() + FormatDecimalWithUnit(result.Expenses, currencyName));
                sb.AppendLine(Localization2.UiStrings.FOw() + FormatDecimalWithUnit(result.NetResult, currencyName));
            }

            sb.AppendLine();
            // The closing sentence uses the same net figure printed above: the snapshot's
            // after-tax profit when there is one, otherwise the analyzer's NetResult.
            sb.AppendLine(DescribePosition(result, hasFinance ? snapshot.NetProfitAfterTax : result.NetResult));

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
                {
                    Localization2.UiStrings.FNn(),
                    Localization2.UiStrings.FLF(),
                    Localization2.UiStrings.FLy(),
                    Localization2.UiStrings.Cjh()
                }
            };
        }

        /// <summary>
        /// Builds the closing sentence from the opening Foa text, one of three parts for the sign
        /// of working capital, and one of three for the sign of the net figure, giving nine
        /// possible endings. Example: working capital -500 and net 1200 give Foa, Fob, Foc.
        /// </summary>
        private static string DescribePosition(FinancialSummary result, decimal netMetric)
        {
            var sb = new StringBuilder();
            sb.Append(Localization2.UiStrings.Foa());

            // Zero is its own case, so a working capital of exactly 0m gets FoC rather than the
            // positive or negative wording.
            if (result.WorkingCapital > 0m)
                sb.Append(Localization2.UiStrings.FoB());
            else if (result.WorkingCapital < 0m)
                sb.Append(Localization2.UiStrings.Fob());
            else
                sb.Append(Localization2.UiStrings.FoC());

            // The net figure is tested separately from working capital, so the two parts can point
            // in opposite directions.
            if (netMetric > 0m)
                sb.Append(Localization2.UiStrings.Foc());
            else if (netMetric < 0m)
                sb.Append(Localization2.UiStrings.FoD());
            else
                sb.Append(Localization2.UiStrings.Fod());

            return sb.ToString();
        }
        /// <summary>
        /// Builds suggestions for the online replies. The two place prompts are added only when a
        /// display name exists, then the optional prompts, with duplicates dropped and at most four
        /// kept.
        /// </summary>
        private static List<string> BuildSuggestionList(
            string locationDisplay,
            string weatherPrefix,
            string prayerPrefix,
            string quotePrompt,
            string straightPath)
        {
            var suggestions = new List<string>();

            // A failed lookup usually has no display name, so no prefix is paired with a blank
            // place.
            if (!string.IsNullOrWhiteSpace(locationDisplay))
            {
                suggestions.Add(weatherPrefix + locationDisplay);
                suggestions.Add(prayerPrefix + locationDisplay);
            }

            if (!string.IsNullOrWhiteSpace(quotePrompt))
                suggestions.Add(quotePrompt);

            if (!string.IsNullOrWhiteSpace(straightPath))
                suggestions.Add(straightPath);

            // Distinct compares whole strings and keeps first occurrences in order. If both
            // prefixes were equal, the two place prompts would collapse into one and the list
            // would have three entries.
            return suggestions
                .Distinct()
                .Take(4)
                .ToList();
        }
        /// <summary>
        /// Picks the query for an online lookup: the message's own place text after normalization,
        /// otherwise the session's last stored query. It can return an empty string when neither
        /// exists.
        /// </summary>
        private static string ResolveLocationQuery(string cleaned, AiChatSession session)
        {
            var query = NormalizeLocationText(cleaned);

            // session may be null here, and then the blank query is returned as is.
            if (string.IsNullOrWhiteSpace(query) &&
                session != null &&
                !string.IsNullOrWhiteSpace(session.CurrentOnlineLocationQuery))
            {
                query = session.CurrentOnlineLocationQuery;
            }

            return query;
        }
        /// <summary>
        /// Strips fixed words and marks from free text so only the place part is left; each match
        /// becomes the FieldSeparator string, and the result is trimmed.
        /// </summary>
        private static string NormalizeLocationText(string text)
        {
            // Null input is treated as empty, so every caller gets a string back and never a null.
            var value = text ?? string.Empty;

            // Three fixed strings become the separator before the word list runs, so the removals
            // below see the text after that step.
            value = value
                .Replace(Localization2.UiStrings.EIx(), Localization2.UiStrings.FieldSeparator())
                .Replace(Localization2.UiStrings.Jg(), Localization2.UiStrings.FieldSeparator())
                .Replace(Localization2.UiStrings.FoE(), Localization2.UiStrings.FieldSeparator());

            var removeWords = new[]
            {
                Localization2.UiStrings.Foe(), Localization2.UiStrings.FoF(),
                Localization2.UiStrings.Fof(), Localization2.UiStrings.FoG(),
                Localization2.UiStrings.Fog(), Localization2.UiStrings.FoH(),
                Localization2.UiStrings.Foh(), Localization2.UiStrings.FoI(),
                Localization2.UiStrings.Foi(), Localization2.UiStrings.FoJ(),
                Localization2.UiStrings.Foj(), Localization2.UiStrings.FoK(),
                Localization2.UiStrings.Fok(), Localization2.UiStrings.bvW(),
                Localization2.UiStrings.FoL(), Localization2.UiStrings.Fol(),
                Localization2.UiStrings.Fnn(), Localization2.UiStrings.FoM(),
                Localization2.UiStrings.Fom(), Localization2.UiStrings.FoN(),
                Localization2.UiStrings.Fon(), Localization2.UiStrings.FoO(),
                Localization2.UiStrings.Foo(), Localization2.UiStrings.FoP(),
                Localization2.UiStrings.Fop(), Localization2.UiStrings.FoQ(),
                Localization2.UiStrings.Foq(), Localization2.UiStrings.FoR(),
                Localization2.UiStrings.For(), Localization2.UiStrings.FoS(),
                Localization2.UiStrings.Fnt(), Localization2.UiStrings.Fos(),
                Localization2.UiStrings.FoT(), Localization2.UiStrings.Fot(),
                Localization2.UiStrings.FoU(), Localization2.UiStrings.Fou()
            };

            // Each word is escaped, so it matches as literal text, not as a pattern, and case is
            // ignored. Matching is by substring, so a word inside a longer word is replaced as
            // well.
            foreach (var word in removeWords)
            {
                value = Regex.Replace(
                    value,
                    Regex.Escape(word),
                    Localization2.UiStrings.FieldSeparator(),
                    RegexOptions.IgnoreCase);
            }

            // After the word removals, the bOz() pattern is applied as a real regular expression,
            // not escaped, with the separator as replacement.
            value = Regex.Replace(value, Localization2.UiStrings.bOz(), Localization2.UiStrings.FieldSeparator());

            // Trim removes separators left at either end once leading or trailing words are gone.
            return value.Trim();
        }
        /// <summary>
        /// Same method as NormalizeLocationText, with a shorter word list and no first replacement
        /// step; the bOz() pass and the final trim are the same.
        /// </summary>
        private static string NormalizeKnowledgeQuery(string text)
        {
            var value = text ?? string.Empty;

            var removeWords = new[]
            {
                Localization2.UiStrings.FNB(), Localization2.UiStrings.FoV(),
                Localization2.UiStrings.Fov(), Localization2.UiStrings.FoW(),
                Localization2.UiStrings.Fow(), Localization2.UiStrings.FoX(),
                Localization2.UiStrings.Fox(), Localization2.UiStrings.FoY(),
                Localization2.UiStrings.Foy(), Localization2.UiStrings.FoZ(),
                Localization2.UiStrings.Foz(), Localization2.UiStrings.Fnt()
            };

            // Literal, case-insensitive, substring removal, in list order.
            foreach (var word in removeWords)
            {
                value = Regex.Replace(
                    value,
                    Regex.Escape(word),
                    Localization2.UiStrings.FieldSeparator(),
                    RegexOptions.IgnoreCase);
            }

            value = Regex.Replace(value, Localization2.UiStrings.bOz(), Localization2.UiStrings.FieldSeparator());

            return value.Trim();
        }
        /// <summary>
        /// Returns a fixed help text and four suggestions for one help area. The body is built from
        /// localized lines, and each string.Empty entry gives a blank line when they are joined.
        /// </summary>
        private AiChatReply BuildSectionReply(HelpArea page)
        {
            // Each case builds a new reply with nothing shared between calls. FPB appears in
            // several sections, so changing it affects all of them.
            switch (page)
            {
                case HelpArea.AccountingGeneral:
                    // string.Join with Environment.NewLine adds no separator after the last line,
                    // so these texts need no TrimEnd.
                    return new AiChatReply
                    {
                        Text = string.Join(Environment.NewLine, new[]
                        {
                            Localization2.UiStrings.FPA(),
                            string.Empty,
                            Localization2.UiStrings.FPa(),
                            string.Empty,
                            Localization2.UiStrings.FPB(),
                            Localization2.UiStrings.FPb(),
                            Localization2.UiStrings.FPC(),
                            Localization2.UiStrings.FPc(),
                            string.Empty,
                            Localization2.UiStrings.FPD(),
                            Localization2.UiStrings.FPd(),
                            Localization2.UiStrings.FPE(),
                            Localization2.UiStrings.FPe(),
                            Localization2.UiStrings.FPF()
                        }),
                        Suggestions = new System.Collections.Generic.List<string>
                        {
                            Localization2.UiStrings.FPf(),
                            Localization2.UiStrings.FPG(),
                            Localization2.UiStrings.aHs(),
                            Localization2.UiStrings.FLF()
                        }
                    };
                // The inventory section's last suggestion comes from FlF, a separate method from
                // the FLF used in other sections.
                case HelpArea.Inventory:
                    return new AiChatReply
                    {
                        Text = string.Join(Environment.NewLine, new[]
                        {
                            Localization2.UiStrings.FPg(),
                            string.Empty,
                            Localization2.UiStrings.FPH(),
                            string.Empty,
                            Localization2.UiStrings.FPB(),
                            Localization2.UiStrings.FPh(),
                            Localization2.UiStrings.FPI(),
                            Localization2.UiStrings.FPi(),
                            Localization2.UiStrings.FPJ(),
                            string.Empty,
                            Localization2.UiStrings.FPj()
                        }),
                        Suggestions = new System.Collections.Generic.List<string>
                        {
                            Localization2.UiStrings.FnJ(),
                            Localization2.UiStrings.FLK(),
                            Localization2.UiStrings.FLo(),
                            Localization2.UiStrings.FlF()
                        }
                    };
                case HelpArea.Invoices:
                    return new AiChatReply
                    {
                        Text = string.Join(Environment.NewLine, new[]
                        {
                            Localization2.UiStrings.FPK(),
                            string.Empty,
                            Localization2.UiStrings.FPk(),
                            string.Empty,
                            Localization2.UiStrings.FPB(),
                            Localization2.UiStrings.FPL(),
                            Localization2.UiStrings.FPl(),
                            Localization2.UiStrings.FPM(),
                            Localization2.UiStrings.FPm(),
                            string.Empty,
                            Localization2.UiStrings.FPN()
                        }),
                        Suggestions = new System.Collections.Generic.List<string>
                        {
                            Localization2.UiStrings.FNs(),
                            Localization2.UiStrings.FNT(),
                            Localization2.UiStrings.Cjh(),
                            Localization2.UiStrings.cpw()
                        }
                    };
                case HelpArea.Reports:
                    return new AiChatReply
                    {
                        Text = string.Join(Environment.NewLine, new[]
                        {
                            Localization2.UiStrings.FPn(),
                            string.Empty,
                            Localization2.UiStrings.FPO(),
                            string.Empty,
                            Localization2.UiStrings.FPB(),
                            Localization2.UiStrings.FPo(),
                            Localization2.UiStrings.FPP(),
                            Localization2.UiStrings.FPp(),
                            Localization2.UiStrings.FPQ()
                        }),
                        Suggestions = new System.Collections.Generic.List<string>
                        {
                            Localization2.UiStrings.aiV(),
                            Localization2.UiStrings.FNT(),
                            Localization2.UiStrings.FLF(),
                            Localization2.UiStrings.aHs()
                        }
                    };
                // This area has no text of its own and returns whatever BuildReportHelpReply
                // builds.
                case HelpArea.ProjectsCostCenters:
                    return BuildReportHelpReply();
                case HelpArea.Permissions:
                    return new AiChatReply
                    {
                        Text = string.Join(Environment.NewLine, new[]
                        {
                            Localization2.UiStrings.FPq(),
                            string.Empty,
                            Localization2.UiStrings.FPR(),
                            Localization2.UiStrings.FPr(),
                            Localization2.UiStrings.FPS(),
                            Localization2.UiStrings.FPs(),
                            Localization2.UiStrings.FPT(),
                            string.Empty,
                            Localization2.UiStrings.FPt(),
                            Localization2.UiStrings.FPU(),
                            Localization2.UiStrings.FPu(),
                            Localization2.UiStrings.FPV()
                        }),
                        Suggestions = new System.Collections.Generic.List<string>
                        {
                            Localization2.UiStrings.FPv(),
                            Localization2.UiStrings.FPW(),
                            Localization2.UiStrings.FNs(),
                            Localization2.UiStrings.aIR()
                        }
                    };
                case HelpArea.BackupRestore:
                    return new AiChatReply
                    {
                        Text = string.Join(Environment.NewLine, new[]
                        {
                            Localization2.UiStrings.FPw(),
                            string.Empty,
                            Localization2.UiStrings.FPX(),
                            string.Empty,
                            Localization2.UiStrings.FPB(),
                            Localization2.UiStrings.FPx(),
                            Localization2.UiStrings.FPY(),
                            Localization2.UiStrings.FPy(),
                            Localization2.UiStrings.FPZ(),
                            string.Empty,
                            Localization2.UiStrings.FPz()
                        }),
                        Suggestions = new System.Collections.Generic.List<string>
                        {
                            Localization2.UiStrings.FpA(),
                            Localization2.UiStrings.Fno(),
                            Localization2.UiStrings.FPW(),
                            Localization2.UiStrings.aIR()
                        }
                    };
                case HelpArea.ErrorsLogs:
                    return new AiChatReply
                    {
                        Text = string.Join(Environment.NewLine, new[]
                        {
                            Localization2.UiStrings.Fpa(),
                            string.Empty,
                            Localization2.UiStrings.FpB(),
                            string.Empty,
                            Localization2.UiStrings.FPB(),
                            Localization2.UiStrings.Fpb(),
                            Localization2.UiStrings.FpC(),
                            Localization2.UiStrings.Fpc(),
                            Localization2.UiStrings.FpD()
                        }),
                        Suggestions = new System.Collections.Generic.List<string>
                        {
                            Localization2.UiStrings.FPW(),
                            Localization2.UiStrings.Fno(),
                            Localization2.UiStrings.aIR(),
                            Localization2.UiStrings.aiT()
                        }
                    };
                case HelpArea.SettingsPrinters:
                    return new AiChatReply
                    {
                        Text = string.Join(Environment.NewLine, new[]
                        {
                            Localization2.UiStrings.Fpd(),
                            string.Empty,
                            Localization2.UiStrings.FpE(),
                            string.Empty,
                            Localization2.UiStrings.FPB(),
                            Localization2.UiStrings.Fpe(),
                            Localization2.UiStrings.FpF(),
                            Localization2.UiStrings.Fpf(),
                            Localization2.UiStrings.FpG()
                        }),
                        Suggestions = new System.Collections.Generic.List<string>
                        {
                            Localization2.UiStrings.FNT(),
                            Localization2.UiStrings.aiV(),
                            Localization2.UiStrings.Fpg(),
                            Localization2.UiStrings.aIR()
                        }
                    };
                // Any HelpArea value without a case, including ones added to the enum later, goes
                // to BuildFallbackReply with a null argument.
                default:
                    return BuildFallbackReply(null);
            }
        }
    }
}
