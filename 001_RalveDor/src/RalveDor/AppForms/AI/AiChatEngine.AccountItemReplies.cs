/*
 * Turns chat messages about accounts and items into formatted text replies, each with follow-up
 * suggestions. HandleAccountMessage and HandleItemMessage strip trigger phrases to get a search
 * query. With an empty query they reuse the account or item already stored on the session.
 * Otherwise they search the repository: one hit goes straight to ShowAccount or ShowItem, and
 * several hits are stored on the session as a pending numbered choice. TryResolvePendingChoice
 * later settles that choice from the user's next message. ShowAccount and ShowItem record the
 * shown record as the session's current context and dispatch on the action string to one Build
 * method, which assembles the reply text line by line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using AiTopicModels;
using RalveDor.AppForms.WpfNative;

namespace RalveDor.AppForms.AI
{
    public sealed partial class AiChatEngine
    {
        /// <summary>
        /// Routes an account question. The action is classified from the lowered text, while the
        /// search query comes from the raw text, so the casing of names is kept for the repository
        /// search and the echoed reply.
        /// </summary>
        private AiChatReply HandleAccountMessage(string raw, string lowerTrim, AiChatSession session)
        {
            string action = ClassifyPrimaryIntent(lowerTrim);
            // Account trigger phrases are removed twice, first by the regex and then by
            // RemoveTerms. Whatever remains is treated as the account name or code; a null message
            // becomes an empty query.
            string query = RemoveTerms(Regex.Replace(raw ?? string.Empty, AiChatKeywords.AccountPhrasesRegex, " ", RegexOptions.IgnoreCase), AiChatKeywords.AccountPhraseList.ToArray());
            // A message made only of trigger words, such as a bare balance question, applies to
            // the account already held in the session. This path reads CurrentAccountId.Value, so
            // it depends on HasAccountContext being true only when that id is set.
            if (string.IsNullOrWhiteSpace(query) && session.HasAccountContext)
            {
                return ShowAccount(action, session.CurrentAccountId.Value, session);
            }
            // Empty query with no remembered account: the reply asks which account is meant and
            // offers three canned prompts.
            if (string.IsNullOrWhiteSpace(query))
            {
                return new AiChatReply
                {
                    Text = AiChatReplyTexts.AskAccountTitle,
                    Suggestions = new List<string> { AiChatReplyTexts.SugAskAccountBalance, AiChatReplyTexts.SugAskAccountStatement, AiChatReplyTexts.SugAskAccountLastMovement },
                };
            }

            // The 8 passed here is the cap argument for the search. Every returned option is
            // listed in the numbered reply further down.
            List<ChoiceOption> options = _repo.FindChoiceOptions(query, 8);
            if (options.Count == 0)
            {
                // Even when nothing matches, a stock-style query still answers for the remembered
                // account when one exists, so a stray word left in the query does not lose the
                // context.
                if (session.HasAccountContext && IsStockQuery(lowerTrim))
                    return ShowAccount(action, session.CurrentAccountId.Value, session);

                // Builds the not-found reply. It echoes the query and follows with a popular list
                // loaded with argument 5.
                List<ChoiceOption> popularAccounts = _repo.LoadChoiceOptionsByAccount(5);
                StringBuilder sb = new StringBuilder();
                sb.AppendLine(AiChatReplyTexts.AccountNotFoundLead + query + AiChatReplyTexts.AccountNotFoundHint);
                sb.AppendLine();
                // The popular prefix line is written even when the popular list comes back empty;
                // only the header and bullets depend on it having entries.
                sb.AppendLine(AiChatReplyTexts.AccountPopularPrefix);

                List<string> suggestions;
                if (popularAccounts.Count > 0)
                {
                    sb.AppendLine(AiChatReplyTexts.AkblastAccountsHeader);
                    foreach (ChoiceOption opt in popularAccounts)
                        sb.AppendLine(AiChatReplyTexts.BulletListPrefix + opt.TitleLine);
                }

                // At most the first four popular accounts become clickable suggestions. When none
                // were loaded, the fallback suggestions are used so the reply never has an empty
                // suggestion list.
                suggestions = popularAccounts.Take(4).Select(x => x.ShortSuggestion).ToList();
                if (suggestions.Count == 0)
                    suggestions.AddRange(GetFallbackSuggestions());

                return new AiChatReply
                {
                    Text = sb.ToString().TrimEnd(),
                    Suggestions = suggestions,
                };
            }

            // A single match needs no confirmation and is shown immediately with the classified
            // action.
            if (options.Count == 1)
                return ShowAccount(action, options[0].Id, session);

            // Several matches: kind, action and options are stored on the session so
            // TryResolvePendingChoice can finish the request on the next message. The action is
            // kept so that, for example, a statement request stays a statement request after the
            // user picks.
            session.PendingChoiceKind = PendingChoiceKind.Account;
            session.PendingAction = action;
            session.PendingChoices = options;

            StringBuilder sbChoice = new StringBuilder();
            sbChoice.AppendLine(AiChatReplyTexts.FoundAccountsLead + query + AiChatReplyTexts.ChooseNumberSuffix);
            sbChoice.AppendLine();
            // Rows are numbered from 1 for the user; TryResolvePendingChoice subtracts one to get
            // back to the list index.
            for (int i = 0; i < options.Count; i++)
                sbChoice.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + AiChatReplyTexts.NumberedRowSeparator + options[i].TitleLine);

            return new AiChatReply
            {
                Text = sbChoice.ToString().TrimEnd(),
                Suggestions = options.Take(5).Select(o => o.ShortSuggestion).ToList(),
            };
        }

        /// <summary>
        /// Loads one account and renders it for the given action. It is the shared endpoint for
        /// direct matches, remembered context and resolved pending choices.
        /// </summary>
        private AiChatReply ShowAccount(string action, int accountId, AiChatSession session)
        {
            // The permission check runs before any repository load. Without it, nothing about the
            // account is read or stored on the session.
            if (!CanViewAccountBalances)
            {
                return new AiChatReply
                {
                    Text = AiChatReplyTexts.AccountsNotInProfile,
                    Suggestions = new List<string> { AiChatReplyTexts.SugPendingInvoices, AiChatReplyTexts.SugInvoicesInventory },
                };
            }

            // A null record, for example an id that no longer exists, yields a not-found reply and
            // leaves the session's current account unchanged.
            AccountStatement rec = _repo.LoadAccountBalance(accountId);
            if (rec == null)
            {
                return new AiChatReply
                {
                    Text = AiChatReplyTexts.AccountNotFoundById,
                    Suggestions = new List<string> { AiChatReplyTexts.SugPendingInvoices, AiChatReplyTexts.SugInvalidDataClient },
                };
            }

            // The id and name are taken from the loaded record, not from the argument. This
            // becomes the context that a later message with no query falls back on.
            session.CurrentAccountId = rec.AccountID;
            session.CurrentAccountName = rec.AccountName;

            // Each known action goes to its own builder. Any other value, including null or an
            // unclassified action, falls through to the summary.
            if (action == AiChatAccountActions.AccountStatement)
                return BuildAccountTransactions(rec, session);
            if (action == AiChatAccountActions.AccountLatestInvoice)
                return BuildAccountInvoice(rec, session);
            if (action == AiChatAccountActions.AccountLastMovement)
                return BuildAccountLastEntry(rec, session);
            if (action == AiChatAccountActions.AccountDetails)
                return BuildAccountDetails(rec, session);

            return BuildAccountSummary(rec, session);
        }

        /// <summary>
        /// Renders the full balance overview. It makes two more repository calls, for the latest
        /// invoice and for the last journal line, and each adds its line only when a result comes
        /// back.
        /// </summary>
        private AiChatReply BuildAccountSummary(AccountStatement rec, AiChatSession session)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AiChatReplyTexts.BalanceOfReportTitle + rec.AccountName);
            sb.AppendLine();

            string bal;
            // Balances at or below 0.0001, including negative ones, count as settled. For example,
            // 0.00005 shows as clear, while 120 with side label Debit shows as owed to you. Any
            // other side label, compared case-insensitively, shows as you owe.
            if (rec.BalanceAmount <= 0.0001m)
                bal = AiChatReplyTexts.BalanceClearAccount;
            else if (string.Equals(rec.BalanceSideLabel, AiChatBalanceSideLabels.Debit, StringComparison.OrdinalIgnoreCase))
                bal = AiChatReplyTexts.BalanceTotalOwedToYou;
            else
                bal = AiChatReplyTexts.BalanceTotalYouOwe;

            // The category is appended in parentheses only when it is non-blank, so accounts
            // without a category get no empty brackets.
            sb.AppendLine(AiChatReplyTexts.AccountLabel + rec.AccountName + (!string.IsNullOrWhiteSpace(rec.CategoryName)
                ? AiChatReplyTexts.RoundParenOpen + rec.CategoryName + AiChatReplyTexts.ParenClose
                : AiChatReplyTexts.Empty));
            sb.AppendLine(AiChatReplyTexts.CodeLabel + rec.AccountCode + AiChatReplyTexts.TypeSeparator + rec.AccountTypeLabel);
            sb.AppendLine(AiChatReplyTexts.RemainingBalanceLabel + FormatDecimalWithUnit(rec.BalanceAmount, rec.CurrencyLabel) + AiChatReplyTexts.BalanceStateSeparator + bal);
            sb.AppendLine(AiChatReplyTexts.TotalDebitLabelInStatement + FormatDecimalWithUnit(rec.TotalDebit, rec.CurrencyLabel)
                + AiChatReplyTexts.TotalCreditStatementMiddle + FormatDecimalWithUnit(rec.TotalCredit, rec.CurrencyLabel));
            // The credit line is shown only for a positive limit. A zero or negative limit omits
            // the line, whereas BuildAccountDetails prints a no-limit text instead.
            if (rec.CreditLimit > decimal.Zero)
                sb.AppendLine(AiChatReplyTexts.PermittedCreditLabel + FormatDecimalWithUnit(rec.CreditLimit, rec.CurrencyLabel));
            if (!string.IsNullOrWhiteSpace(rec.Phone))
                sb.AppendLine(AiChatReplyTexts.PhoneLabel + rec.Phone);
            if (rec.LastEntryDate.HasValue)
                sb.AppendLine(AiChatReplyTexts.LastOperationDateLabel + DaqiqFormats.FormatDateTime(rec.LastEntryDate.Value));

            InvoiceSummary latestInvoice = _repo.LoadInvoiceDetail(rec.AccountID);
            if (latestInvoice != null)
            {
                // This invoice line uses the invoice's own currency label, not the account's. It
                // shows the invoice's TotalAmountDisplay after the remaining label.
                sb.AppendLine(AiChatReplyTexts.LatestInvoiceOfAccountLabel + latestInvoice.InvoiceCode + AiChatReplyTexts.RoundParenOpen + latestInvoice.InvoiceTypeName
                              + AiChatReplyTexts.DateShortLabel + DaqiqFormats.FormatDateTime(latestInvoice.InvoiceDate)
                              + AiChatReplyTexts.RemainingInlineLabel + FormatDecimalWithUnit(latestInvoice.TotalAmountDisplay, latestInvoice.CurrencyLabel));
            }

            LedgerEntry lastLedger = _repo.LoadJournalLine(rec.AccountID);
            if (lastLedger != null)
            {
                // A line with a positive credit is reported as credit with that amount; otherwise
                // it is reported as debit. For example, credit 0 and debit 50 gives debit 50.
                decimal amt = lastLedger.Credit > decimal.Zero ? lastLedger.Credit : lastLedger.Debit;
                string kind = lastLedger.Credit > decimal.Zero ? AiChatReplyTexts.LedgerLineKindCredit : AiChatReplyTexts.LedgerLineKindDebit;
                sb.AppendLine(AiChatReplyTexts.LastMovementInLedgerLabel + kind + AiChatReplyTexts.DocNumberInlineLabel + PreferFirst(lastLedger.DocCode, AiChatReplyTexts.EmptyMarker)
                              + AiChatReplyTexts.DateInlineLabel + lastLedger.MoveDate.ToString(AiChatReplyTexts.DateFormatBudget, CultureInfo.InvariantCulture)
                              + AiChatReplyTexts.RemainingInlineLabel + FormatDecimalWithUnit(amt, rec.CurrencyLabel));
            }

            // The suggestions offer the other account views, so the user can move on without
            // retyping the account name.
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
                {
                    AiChatReplyTexts.SugAccountStatement,
                    AiChatReplyTexts.SugAccountLatestInvoice,
                    AiChatReplyTexts.SugAccountLastMovement,
                    AiChatReplyTexts.SugAccountDataClient,
                },
            };
        }

        /// <summary>
        /// Lists recent ledger lines for the account. The period comes from the session's last user
        /// text and defaults to 90 days; 12 is passed as the line cap.
        /// </summary>
        private AiChatReply BuildAccountTransactions(AccountStatement rec, AiChatSession session)
        {
            // The period is parsed from session.LastUserText, not from a parameter. That text must
            // already be set for the current message, or the count comes from an earlier one.
            int days = ParseDayCount(NormalizeText(session.LastUserText), 90);
            List<LedgerEntry> lines = _repo.LoadJournalLines(rec.AccountID, days, 12);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AiChatReplyTexts.LedgerTitle + rec.AccountName + AiChatReplyTexts.RoundParenOpen + rec.AccountCode + AiChatReplyTexts.ParenClose);
            sb.AppendLine(AiChatReplyTexts.StatementBalanceLabel + FormatDecimalWithUnit(rec.BalanceAmount, rec.CurrencyLabel) + AiChatReplyTexts.RoundParenOpen + rec.BalanceSideLabel + AiChatReplyTexts.ParenClose);
            sb.AppendLine(AiChatReplyTexts.TotalDebitLabelInStatement + FormatDecimalWithUnit(rec.TotalDebit, rec.CurrencyLabel)
                + AiChatReplyTexts.TotalCreditStatementMiddle + FormatDecimalWithUnit(rec.TotalCredit, rec.CurrencyLabel));
            sb.AppendLine();
            sb.AppendLine(AiChatReplyTexts.RecentMovesIntro);

            // An empty result still returns the header with balance and totals, followed by a
            // no-movement note.
            if (lines.Count == 0)
            {
                sb.AppendLine(AiChatReplyTexts.NoMovesInPeriod);
            }
            else
            {
                foreach (LedgerEntry ln in lines)
                {
                    // Unlike the summary, a debit is checked first here. A line with both debit
                    // and credit at zero gets the unknown-side text and an amount of 0, taken from
                    // the zero credit.
                    string side = ln.Debit > decimal.Zero
                        ? AiChatReplyTexts.DebitYouOweLine
                        : (ln.Credit > decimal.Zero ? AiChatReplyTexts.CreditIncomingLine : AiChatReplyTexts.UnknownSide);
                    decimal amt = ln.Debit > decimal.Zero ? ln.Debit : ln.Credit;
                    sb.AppendLine(AiChatReplyTexts.LineIndent + ln.MoveDate.ToString(AiChatReplyTexts.DateFormatBudget, CultureInfo.InvariantCulture)
                        + AiChatReplyTexts.LedgerLineDateSeparator + PreferFirst(ln.DocCode, AiChatReplyTexts.RowNoCodePlaceholder)
                        + AiChatReplyTexts.ListItemSeparator + side + AiChatReplyTexts.AmountLabelWithMiddleDot + FormatDecimalWithUnit(amt, rec.CurrencyLabel));
                    // Notes go on their own extra line only when non-blank, so rows without notes
                    // stay single-line.
                    if (!string.IsNullOrWhiteSpace(ln.Notes))
                        sb.AppendLine(AiChatReplyTexts.Notes + ln.Notes);
                }
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { AiChatReplyTexts.SugNeedAccountBalance, AiChatReplyTexts.SugAccountStatement, AiChatReplyTexts.SugAccountLatestInvoice },
            };
        }

        /// <summary>
        /// Shows the latest invoice for the account. When there is none, it returns a single
        /// sentence that still carries the account code and balance, so the reply is not empty.
        /// </summary>
        private AiChatReply BuildAccountInvoice(AccountStatement rec, AiChatSession session)
        {
            InvoiceSummary latestInvoice = _repo.LoadInvoiceDetail(rec.AccountID);
            if (latestInvoice == null)
            {
                return new AiChatReply
                {
                    Text = AiChatReplyTexts.AccountNoInvoicesForAccountPrefix + rec.AccountName + AiChatReplyTexts.RoundParenOpen + rec.AccountCode
                        + AiChatReplyTexts.SpaceBalanceLabel + FormatDecimalWithUnit(rec.BalanceAmount, rec.CurrencyLabel) + AiChatReplyTexts.RoundParenOpen + rec.BalanceSideLabel + AiChatReplyTexts.ParenCloseEnd,
                    Suggestions = new List<string> { AiChatReplyTexts.SugNeedAccountBalance, AiChatReplyTexts.SugAccountLastMovement, AiChatReplyTexts.SugAccountLatestInvoice },
                };
            }

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AiChatReplyTexts.LatestInvoiceForAccountTitle + rec.AccountName);
            sb.AppendLine();
            sb.AppendLine(AiChatReplyTexts.InvoiceLabel + latestInvoice.InvoiceCode + AiChatReplyTexts.RoundParenOpen + latestInvoice.InvoiceTypeName + AiChatReplyTexts.ParenClose);
            sb.AppendLine(AiChatReplyTexts.DateLabel + DaqiqFormats.FormatDateTime(latestInvoice.InvoiceDate));
            sb.AppendLine(AiChatReplyTexts.NetAmountLabel + FormatDecimalWithUnit(latestInvoice.TotalAmountDisplay, latestInvoice.CurrencyLabel));
            sb.AppendLine(AiChatReplyTexts.PaidAmountLabel + FormatDecimalWithUnit(latestInvoice.PaidAmountDisplay, latestInvoice.CurrencyLabel));
            sb.AppendLine(AiChatReplyTexts.InvoiceRemainingLabel + FormatDecimalWithUnit(latestInvoice.RemainingAmountDisplay, latestInvoice.CurrencyLabel));

            // Item summary lines are optional. A null or empty list skips both the blank line and
            // the header.
            if (latestInvoice.ItemsSummary != null && latestInvoice.ItemsSummary.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine(AiChatReplyTexts.ItemsSummaryHeader);
                foreach (string line in latestInvoice.ItemsSummary)
                    sb.AppendLine(AiChatReplyTexts.BulletListPrefix + line);
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string>
                {
                    AiChatReplyTexts.SugNeedAccountBalance,
                    AiChatReplyTexts.SugAccountLatestInvoice,
                    AiChatReplyTexts.SugAccountLastMovement,
                },
            };
        }

        /// <summary>
        /// Shows the single latest ledger line. It uses the same credit-first rule as the summary
        /// but the slash date format, and closes with the account's current balance.
        /// </summary>
        private AiChatReply BuildAccountLastEntry(AccountStatement rec, AiChatSession session)
        {
            LedgerEntry lastLine = _repo.LoadJournalLine(rec.AccountID);
            // With no ledger line, the reply falls back to the account code and balance in one
            // sentence.
            if (lastLine == null)
            {
                return new AiChatReply
                {
                    Text = AiChatReplyTexts.NoLedgerMovementsForAccountPrefix + rec.AccountName + AiChatReplyTexts.RoundParenOpen + rec.AccountCode
                        + AiChatReplyTexts.SpaceBalanceLabel + FormatDecimalWithUnit(rec.BalanceAmount, rec.CurrencyLabel) + AiChatReplyTexts.RoundParenOpen + rec.BalanceSideLabel + AiChatReplyTexts.ParenCloseEnd,
                    Suggestions = new List<string> { AiChatReplyTexts.SugNeedAccountBalance, AiChatReplyTexts.SugAccountStatement, AiChatReplyTexts.SugAccountLastMovement },
                };
            }

            decimal amount = lastLine.Credit > decimal.Zero ? lastLine.Credit : lastLine.Debit;
            string kind = lastLine.Credit > decimal.Zero ? AiChatReplyTexts.LedgerLineCredit : AiChatReplyTexts.LedgerLineDebit;
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AiChatReplyTexts.LastMovementForAccountTitle + rec.AccountName);
            sb.AppendLine();
            sb.AppendLine(AiChatReplyTexts.MoveKindLabel + kind);
            sb.AppendLine(AiChatReplyTexts.DocNumberLabel + PreferFirst(lastLine.DocCode, AiChatReplyTexts.RowNoCodePlaceholder));
            sb.AppendLine(AiChatReplyTexts.DateLabel + lastLine.MoveDate.ToString(AiChatReplyTexts.DateFormatBudgetSlash, CultureInfo.InvariantCulture));
            sb.AppendLine(AiChatReplyTexts.AmountLabel + FormatDecimalWithUnit(amount, rec.CurrencyLabel));
            if (!string.IsNullOrWhiteSpace(lastLine.Notes))
                sb.AppendLine(AiChatReplyTexts.NotesOptionalNotes + lastLine.Notes);
            sb.AppendLine(AiChatReplyTexts.CurrentBillBalanceLabel + FormatDecimalWithUnit(rec.BalanceAmount, rec.CurrencyLabel) + AiChatReplyTexts.RoundParenOpen + rec.BalanceSideLabel + AiChatReplyTexts.ParenClose);

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { AiChatReplyTexts.SugNeedAccountBalance, AiChatReplyTexts.SugAccountStatement, AiChatReplyTexts.SugAccountLastMovement },
            };
        }

        /// <summary>
        /// Contact and limit view. Phone, address and credit are always printed, each with a
        /// placeholder text when the value is missing or the limit is not positive.
        /// </summary>
        private AiChatReply BuildAccountDetails(AccountStatement rec, AiChatSession session)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AiChatReplyTexts.Account + rec.AccountName);
            sb.AppendLine();
            sb.AppendLine(AiChatReplyTexts.AccountLabel + rec.AccountName);
            sb.AppendLine(AiChatReplyTexts.CodeLabel + rec.AccountCode + (!string.IsNullOrWhiteSpace(rec.CategoryName) ? AiChatReplyTexts.RoundParenOpen + rec.CategoryName + AiChatReplyTexts.ParenClose : AiChatReplyTexts.Empty));
            sb.AppendLine(AiChatReplyTexts.PhoneLabel + PreferFirst(rec.Phone, AiChatReplyTexts.NotRecorded));
            sb.AppendLine(AiChatReplyTexts.AddressLabel + PreferFirst(rec.Address, AiChatReplyTexts.NotRecorded));
            sb.AppendLine(AiChatReplyTexts.PermittedCreditLabel + (rec.CreditLimit > decimal.Zero ? FormatDecimalWithUnit(rec.CreditLimit, rec.CurrencyLabel) : AiChatReplyTexts.NoLimit));
            sb.AppendLine(AiChatReplyTexts.RemainingBalanceLabel + FormatDecimalWithUnit(rec.BalanceAmount, rec.CurrencyLabel) + AiChatReplyTexts.RoundParenOpen + rec.BalanceSideLabel + AiChatReplyTexts.ParenClose);

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { AiChatReplyTexts.SugNeedAccountBalance, AiChatReplyTexts.SugAccountStatement, AiChatReplyTexts.SugAccountLastMovement },
            };
        }

        /// <summary>
        /// Item counterpart of HandleAccountMessage. It uses the secondary intent classifier, item
        /// phrases, and the unit id held on the session as its context.
        /// </summary>
        private AiChatReply HandleItemMessage(string raw, string lowerTrim, AiChatSession session)
        {
            string action = ClassifySecondaryIntent(lowerTrim);
            string query = RemoveTerms(Regex.Replace(raw ?? string.Empty, AiChatKeywords.ItemPhrasesRegex, " ", RegexOptions.IgnoreCase), AiChatKeywords.ItemPhraseList.ToArray());

            // Reads CurrentItemUnitId.Value, so it depends on HasItemContext being true only when
            // that id is set.
            if (string.IsNullOrWhiteSpace(query) && session.HasItemContext)
                return ShowItem(action, session.CurrentItemUnitId.Value, session);
            if (string.IsNullOrWhiteSpace(query))
            {
                return new AiChatReply
                {
                    Text = AiChatReplyTexts.ItemAskTitle,
                    Suggestions = new List<string> { AiChatReplyTexts.ItemAskSuggestionFirst, AiChatReplyTexts.ItemAskSuggestionSecond, AiChatReplyTexts.ItemAskSuggestionThird },
                };
            }

            // Item search with the same cap argument of 8 as accounts.
            List<ChoiceOption> options = _repo.FindItemOptions(query, 8);
            if (options.Count == 0)
            {
                // This no-match context fallback is guarded by IsCashQuery, while the account path
                // uses IsStockQuery.
                if (session.HasItemContext && IsCashQuery(lowerTrim))
                    return ShowItem(action, session.CurrentItemUnitId.Value, session);

                // With no match and no usable context, the message goes to the generic contextual
                // reply rather than to a popular-items list.
                return BuildContextualReply(raw, lowerTrim, query, AiChatReplyTexts.ItemContextKeyword, AiChatReplyTexts.ItemContextLabel, GetFollowUpSuggestions());
            }

            if (options.Count == 1)
                return ShowItem(action, options[0].Id, session);

            // Stores the pending choice the same way as the account path, but with kind Item, so
            // TryResolvePendingChoice dispatches to ShowItem.
            session.PendingChoiceKind = PendingChoiceKind.Item;
            session.PendingAction = action;
            session.PendingChoices = options;

            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AiChatReplyTexts.FoundItemsLead + query + AiChatReplyTexts.ChooseNumberSuffix);
            sb.AppendLine();
            for (int i = 0; i < options.Count; i++)
                sb.AppendLine((i + 1).ToString(CultureInfo.InvariantCulture) + AiChatReplyTexts.NumberedRowSeparator + options[i].TitleLine);

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = options.Take(5).Select(o => o.ShortSuggestion).ToList(),
            };
        }

        /// <summary>
        /// Loads one item unit and renders it. Unlike ShowAccount, it has no permission gate here;
        /// cost visibility is checked inside BuildItemDetails.
        /// </summary>
        private AiChatReply ShowItem(string action, int itemUnitId, AiChatSession session)
        {
            ItemStockInfo rec = _repo.LoadItemDetail(itemUnitId);
            if (rec == null)
            {
                return new AiChatReply
                {
                    Text = AiChatReplyTexts.ItemNotFoundInChat,
                    Suggestions = new List<string> { AiChatReplyTexts.SugPendingInvoices, AiChatReplyTexts.ItemSugSearch },
                };
            }

            // The unit id and name are stored from the loaded record, making this item the context
            // for later messages with no query.
            session.CurrentItemUnitId = rec.ItemUnitID;
            session.CurrentItemName = rec.ItemName;

            // The movement and stock actions have their own builders. Every other action,
            // including null, shows the details card.
            if (action == AiChatItemActions.ItemLastMovement)
                return BuildItemMovements(rec, session);
            if (action == AiChatItemActions.ItemStock)
                return BuildItemStock(rec, session);

            return BuildItemDetails(rec, session);
        }

        /// <summary>
        /// The item name goes under AccountLabel, and the purchase price line is added only when
        /// CanViewItemCost is true. The four sale prices and the total stock are always shown.
        /// </summary>
        private AiChatReply BuildItemDetails(ItemStockInfo rec, AiChatSession session)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AiChatReplyTexts.ItemDetailsTitle);
            sb.AppendLine();
            sb.AppendLine(AiChatReplyTexts.AccountLabel + rec.ItemName);
            sb.AppendLine(AiChatReplyTexts.ItemCodeLabel + rec.ItemCode);
            sb.AppendLine(AiChatReplyTexts.BarcodeLabel + PreferFirst(rec.Barcode, AiChatReplyTexts.EmptyMarker));
            sb.AppendLine(AiChatReplyTexts.ItemGroupLabel + PreferFirst(rec.AccountCatName, AiChatReplyTexts.EmptyMarker));
            sb.AppendLine(AiChatReplyTexts.ItemUnitLabel + PreferFirst(rec.UnitName, AiChatReplyTexts.EmptyMarker));
            if (CanViewItemCost)
                sb.AppendLine(AiChatReplyTexts.PurchasePriceLabel + FormatDecimalWithUnit(rec.PurchasePrice, rec.CurrencyLabel));
            sb.AppendLine(AiChatReplyTexts.SalePrice1Label + FormatDecimalWithUnit(rec.SalePrice1, rec.CurrencyLabel));
            sb.AppendLine(AiChatReplyTexts.SalePrice2Label + FormatDecimalWithUnit(rec.SalePrice2, rec.CurrencyLabel));
            sb.AppendLine(AiChatReplyTexts.SalePrice3Label + FormatDecimalWithUnit(rec.SalePrice3, rec.CurrencyLabel));
            sb.AppendLine(AiChatReplyTexts.SalePrice4Label + FormatDecimalWithUnit(rec.SalePrice4, rec.CurrencyLabel));
            sb.AppendLine(AiChatReplyTexts.TotalStockLabel + FormatDecimal(rec.TotalStock));
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { AiChatReplyTexts.SugItemDetailsStock, AiChatReplyTexts.SugItemMove, AiChatReplyTexts.ItemSugSearch },
            };
        }

        /// <summary>
        /// Stock card showing quantity, value and the reorder, minimum and maximum quantities. The
        /// per-store breakdown line is added only when that text is non-blank.
        /// </summary>
        private AiChatReply BuildItemStock(ItemStockInfo rec, AiChatSession session)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AiChatReplyTexts.ItemInventoryHeaderPrefix + rec.ItemName);
            sb.AppendLine();
            sb.AppendLine(AiChatReplyTexts.StockQtyLabel + FormatDecimal(rec.TotalStock));
            sb.AppendLine(AiChatReplyTexts.InventoryValueLabel + FormatDecimalWithUnit(rec.InventoryValue, rec.CurrencyLabel));
            sb.AppendLine(AiChatReplyTexts.ReorderPointLabel + FormatDecimal(rec.ReorderQty));
            sb.AppendLine(AiChatReplyTexts.MinimumQtyLabel + FormatDecimal(rec.MinQty));
            sb.AppendLine(AiChatReplyTexts.MaximumQtyLabel + FormatDecimal(rec.MaxQty));
            if (!string.IsNullOrWhiteSpace(rec.StoreBreakdown))
                sb.AppendLine(AiChatReplyTexts.StoresLabel + rec.StoreBreakdown);
            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { AiChatReplyTexts.ItemSugDetails, AiChatReplyTexts.SugItemMove, AiChatReplyTexts.SugItemFollowUp },
            };
        }

        /// <summary>
        /// Lists recent stock movements. The day count is parsed from the session's last user text
        /// and defaults to 30 days; 8 is passed as the row cap.
        /// </summary>
        private AiChatReply BuildItemMovements(ItemStockInfo rec, AiChatSession session)
        {
            int days = ParseDayCount(NormalizeText(session.LastUserText), 30);
            List<StockMovement> lines = _repo.LoadItemMovements(rec.ItemUnitID, days, 8);
            StringBuilder sb = new StringBuilder();
            sb.AppendLine(AiChatReplyTexts.ItemMovementHeading + rec.ItemName);
            // The parsed day count is printed between the scan-scope label and its suffix.
            sb.AppendLine(AiChatReplyTexts.MonthsScanScopeLabel + days.ToString() + AiChatReplyTexts.MonthsPeriodSuffix);
            sb.AppendLine();
            if (lines.Count == 0)
            {
                sb.AppendLine(AiChatReplyTexts.NoItemMovementsInScope);
            }
            else
            {
                // The invoice code part is added only when the movement has a non-blank code, so
                // movements without an invoice end after the store name.
                foreach (StockMovement ln in lines)
                    sb.AppendLine(AiChatReplyTexts.LineIndent + ln.MoveDate.ToString(AiChatReplyTexts.DateFormatBudget, CultureInfo.InvariantCulture) + AiChatReplyTexts.ListItemSeparator + ln.TransTypeLabel + AiChatReplyTexts.QtyCommaSeparator + FormatDecimal(ln.Qty) + AiChatReplyTexts.CoreStoreLineSeparator + PreferFirst(ln.StoreName, AiChatReplyTexts.EmptyMarker) + (string.IsNullOrWhiteSpace(ln.InvoiceCode) ? string.Empty : AiChatReplyTexts.InvoicePrefixLabel + ln.InvoiceCode));
            }

            return new AiChatReply
            {
                Text = sb.ToString().TrimEnd(),
                Suggestions = new List<string> { AiChatReplyTexts.ItemSugDetails, AiChatReplyTexts.SugItemDetailsStock, AiChatReplyTexts.ItemSugSearch },
            };
        }

        /// <summary>
        /// Tries to settle an open account or item choice from the user's message. It returns true
        /// when it produced a reply, and false when the message should be handled normally instead.
        /// </summary>
        private bool TryResolvePendingChoice(string lowerTrim, AiChatSession session, out AiChatReply reply)
        {
            reply = null;
            // Without a pending kind or a non-empty list there is nothing to resolve, and the
            // message passes through untouched.
            if (session.PendingChoiceKind == PendingChoiceKind.None || session.PendingChoices == null || session.PendingChoices.Count == 0)
                return false;
            // Any of the three keywords clears the pending state and returns default suggestions,
            // so the next message is no longer read as a pick.
            if (lowerTrim == AiChatReplyTexts.ResetKeyword || lowerTrim == AiChatReplyTexts.CancelKeyword
                || lowerTrim == AiChatReplyTexts.CancelKeywordFlat)
            {
                session.ClearPending();
                reply = new AiChatReply
                {
                    Text = AiChatReplyTexts.ChoiceCancelled,
                    Suggestions = GetDefaultSuggestions(),
                };
                return true;
            }

            ChoiceOption picked = null;
            // Text matching runs first. The message is compared, ignoring case, with each option's
            // normalized suggestion text and title line, and blank texts are skipped so an empty
            // message cannot match. The first match in list order wins.
            for (int i = 0; i < session.PendingChoices.Count; i++)
            {
                ChoiceOption row = session.PendingChoices[i];
                string shortText = NormalizeText(row.ShortSuggestion);
                string titleText = NormalizeText(row.TitleLine);
                if ((!string.IsNullOrWhiteSpace(shortText) && string.Equals(shortText, lowerTrim, StringComparison.OrdinalIgnoreCase))
                    || (!string.IsNullOrWhiteSpace(titleText) && string.Equals(titleText, lowerTrim, StringComparison.OrdinalIgnoreCase)))
                {
                    picked = row;
                    break;
                }
            }

            if (picked != null)
            {
                // The action and kind are copied to locals before ClearPending is called, so the
                // dispatch uses the values saved with the list.
                string resolvedPick = session.PendingAction;
                PendingChoiceKind pickedKind = session.PendingChoiceKind;
                session.ClearPending();
                reply = pickedKind == PendingChoiceKind.Account
                    ? ShowAccount(resolvedPick, picked.Id, session)
                    : ShowItem(resolvedPick, picked.Id, session);
                return true;
            }

            // Otherwise the message must contain a number matching the choice regex. A non-match,
            // or a matched value that int.TryParse rejects (for example one too large for int),
            // returns false and lets normal handling proceed.
            Match m = Regex.Match(lowerTrim, AiChatKeywords.PictureChoiceRegex);
            if (!m.Success)
                return false;

            int n;
            if (!int.TryParse(m.Value, out n))
                return false;

            // Converts the displayed 1-based number to an index. For example, "1" picks index 0.
            // With two options, "3" gives index 2, which is out of range.
            n--;
            // An out-of-range pick replies with an error and up to four option suggestions, and it
            // leaves the pending state in place so the user can try again.
            if (n < 0 || n >= session.PendingChoices.Count)
            {
                reply = new AiChatReply
                {
                    Text = AiChatReplyTexts.ChoicePictureOutOfRange,
                    Suggestions = session.PendingChoices.Take(4).Select(h => h.ShortSuggestion).ToList(),
                };
                return true;
            }

            // A valid pick clears the pending state and shows the chosen record with the stored
            // action, the same way as the text-match path.
            ChoiceOption choice = session.PendingChoices[n];
            string resolvedWhole = session.PendingAction;
            PendingChoiceKind wholeKind = session.PendingChoiceKind;
            session.ClearPending();
            reply = wholeKind == PendingChoiceKind.Account
                ? ShowAccount(resolvedWhole, choice.Id, session)
                : ShowItem(resolvedWhole, choice.Id, session);
            return true;
        }
    }
}
