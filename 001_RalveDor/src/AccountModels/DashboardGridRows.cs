using System;

namespace AccountModels
{
    // Rows of the dashboard grids, in the order the dashboard service reads its columns; the grid
    // shows them as Item1..ItemN.

    public sealed class CashFlowRow<T1, T2, T3, T4> : Tuple<T1, T2, T3, T4>
    {
        public CashFlowRow(T1 item1, T2 item2, T3 item3, T4 item4) : base(item1, item2, item3, item4) { }
    }

    public sealed class AgingRow<T1, T2, T3, T4, T5, T6> : Tuple<T1, T2, T3, T4, T5, T6>
    {
        public AgingRow(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6) : base(item1, item2, item3, item4, item5, item6) { }
    }

    public sealed class InventoryRow<T1, T2, T3, T4, T5> : Tuple<T1, T2, T3, T4, T5>
    {
        public InventoryRow(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5) : base(item1, item2, item3, item4, item5) { }
    }

    public sealed class CurrencyRow<T1, T2, T3, T4> : Tuple<T1, T2, T3, T4>
    {
        public CurrencyRow(T1 item1, T2 item2, T3 item3, T4 item4) : base(item1, item2, item3, item4) { }
    }

    public sealed class PaymentSummary<T1, T2, T3, T4, T5, T6, T7> : Tuple<T1, T2, T3, T4, T5, T6, T7>
    {
        public PaymentSummary(T1 item1, T2 item2, T3 item3, T4 item4, T5 item5, T6 item6, T7 item7) : base(item1, item2, item3, item4, item5, item6, item7) { }
    }
}
