using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace RalveDor
{
    public partial class Regs
    {
        /// <summary>
        /// The iterator methods whose compiled state machines Regs.LineIterators.cs holds (DetailAmountsIterator,
        /// DetailLineIterator, CostCenterLineIterator, DetailFullLinesIterator): each starts one at
        /// the state a fresh iterator method returns (-2) over this entry's Dt_Details.
        /// </summary>
        private IEnumerable<(int, decimal, decimal)> GetDetailAmounts() => new DetailAmountsIterator(-2) { Owner = this };

        private IEnumerable<(int, decimal, decimal, string)> GetDetailLines() => new DetailLineIterator(-2) { Owner = this };

        private IEnumerable<(int, decimal, decimal, int?)> GetCostCenterLines() => new CostCenterLineIterator(-2) { Owner = this };

        private IEnumerable<(int, decimal, decimal, int, decimal, decimal)> GetFxLines() => new DetailFullLinesIterator(-2) { Owner = this };

        /// <summary>The enumerable half of DetailLineIterator (Regs.LineIterators.cs), in the pattern of DetailFullLinesIterator there.</summary>
        private sealed partial class DetailLineIterator
        {
            [DebuggerHidden]
            IEnumerator<ValueTuple<int, decimal, decimal, string>> IEnumerable<ValueTuple<int, decimal, decimal, string>>.GetEnumerator()
            {
                DetailLineIterator local;
                if (this.state == -2 && this.initialThreadId == System.Environment.CurrentManagedThreadId)
                {
                    this.state = 0;
                    local = this;
                }
                else
                {
                    local = new DetailLineIterator(0);
                    local.Owner = this.Owner;
                }

                return local;
            }

            [DebuggerHidden]
            IEnumerator IEnumerable.GetEnumerator() =>
                ((IEnumerable<ValueTuple<int, decimal, decimal, string>>)this).GetEnumerator();
        }

        /// <summary>The field half of ApprovalContext (Regs.LineIterators.cs), as MakeManualRegPermanent (Regs.ManualEntry.cs) fills it.</summary>
        private sealed partial class ApprovalContext
        {
            public Regs Owner;
            public int regHeadId;
            public int approvingUserId;
            public bool negativeCashOverrideApproved;
            public bool writeApprover;
        }

        /// <summary>
        /// The cached lambda of ApprovalContext.PostRegistration (Regs.LineIterators.cs): a posted amount line
        /// carried on as an account line with an empty note.
        /// </summary>
        private sealed class DelegateCache
        {
            public static readonly DelegateCache Shared = new DelegateCache();
            public static Func<ValueTuple<int, decimal, decimal, int, decimal, decimal>, ValueTuple<int, decimal, decimal, string>> LabeledTupleMapper;

            internal ValueTuple<int, decimal, decimal, string> ExtendWithLabel(ValueTuple<int, decimal, decimal, int, decimal, decimal> line) =>
                new ValueTuple<int, decimal, decimal, string>(line.Item1, line.Item2, line.Item3, string.Empty);
        }

        /// <summary>Line shapes that Regs.AccountMatcher compares (account and credit; account, currency and amount).</summary>
        private sealed class AccountCredit<TAccId, TAmount>
        {
            public TAccId AccId { get; set; }
        }

        private sealed class AccountCurrencyAmount<TAccId, TCurrencyId, TAmount>
        {
            public TAccId AccId { get; set; }
            public TCurrencyId CurrencyId { get; set; }
        }
    }
}
