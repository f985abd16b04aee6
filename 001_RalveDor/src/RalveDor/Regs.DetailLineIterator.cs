using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace RalveDor
{
    public partial class Regs
    {
        /// <summary>
        /// The iterator methods whose compiled state machines Regs.9.cs holds (DetailAmountsIterator,
        /// DetailLineIterator, CostCenterLineIterator, DetailFullLinesIterator): each starts one at
        /// the state a fresh iterator method returns (-2) over this entry's Dt_Details.
        /// </summary>
        private IEnumerable<(int, decimal, decimal)> GetDetailAmounts() => new DetailAmountsIterator(-2) { Owner = this };

        private IEnumerable<(int, decimal, decimal, string)> GetDetailLines() => new DetailLineIterator(-2) { Owner = this };

        private IEnumerable<(int, decimal, decimal, int?)> GetCostCenterLines() => new CostCenterLineIterator(-2) { Owner = this };

        private IEnumerable<(int, decimal, decimal, int, decimal, decimal)> GetFxLines() => new DetailFullLinesIterator(-2) { Owner = this };

        /// <summary>The enumerable half of DetailLineIterator (Regs.9.cs), in the pattern of DetailFullLinesIterator there.</summary>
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
