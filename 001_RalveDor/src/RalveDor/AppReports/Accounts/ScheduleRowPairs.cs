/*
 * Two generic holders whose properties are set only in the constructor: KeyTitle pairs a group key
 * with its title, and AccountAgingRow carries one account's code, name, net and six aging amounts,
 * each typed by its own parameter.
 */
namespace RalveDor.AppReports.Accounts
{
    /// <summary>A group key with its title (the aging schedule's chart groups).</summary>
    internal sealed class KeyTitle<TKey, TTitle>
    {
        /// <summary>
        /// Neither argument is checked, so a null key or title is stored as given.
        /// </summary>
        public KeyTitle(TKey key, TTitle title)
        {
            Key = key;
            Title = title;
        }

        public TKey Key { get; private set; }
        public TTitle Title { get; private set; }
    }

    /// <summary>One account's aging line: code, name, net balance and its age buckets.</summary>
    internal sealed class AccountAgingRow<TCode, TName, TNet, TBeforeCutoff, TUnderOne, TOneToThree, TOverThree, TUnapplied, TNotAged>
    {
        /// <summary>
        /// Values are stored in parameter order without checks, so two buckets of the same type can
        /// be swapped at the call site without a compile error.
        /// </summary>
        public AccountAgingRow(TCode code, TName name, TNet net, TBeforeCutoff beforeCutoff, TUnderOne underOne, TOneToThree oneToThree, TOverThree overThree, TUnapplied unapplied, TNotAged notAged)
        {
            Code = code;
            Name = name;
            Net = net;
            BeforeCutoff = beforeCutoff;
            UnderOne = underOne;
            OneToThree = oneToThree;
            OverThree = overThree;
            Unapplied = unapplied;
            NotAged = notAged;
        }

        public TCode Code { get; private set; }
        public TName Name { get; private set; }
        public TNet Net { get; private set; }
        public TBeforeCutoff BeforeCutoff { get; private set; }
        public TUnderOne UnderOne { get; private set; }
        public TOneToThree OneToThree { get; private set; }
        public TOverThree OverThree { get; private set; }
        public TUnapplied Unapplied { get; private set; }
        public TNotAged NotAged { get; private set; }
    }
}
