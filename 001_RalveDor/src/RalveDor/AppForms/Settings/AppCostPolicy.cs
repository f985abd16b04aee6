/*
 * Cost policy settings. Three members carry Obsolete, so any use raises a compiler warning. They
 * keep their numbers, so a stored 1, 2 or 4 still names a member.
 */
using System;

namespace RalveDor.AppForms.Settings
{
    public enum AppCostPolicy
    {
        FifoPerStore = 0,
        [Obsolete("أُلغيت كسياسة تكلفة محاسبية (دفعة 81) - تُطبَّع إلى FIFO.")]
        LastPurchasePerStore = 1,
        [Obsolete("أُلغيت كسياسة تكلفة محاسبية (دفعة 81) - تُطبَّع إلى FIFO.")]
        LastPurchaseGlobal = 2,
        WeightedAverageGlobal = 3,
        [Obsolete("أُلغيت كسياسة تكلفة محاسبية (دفعة 81) - تُطبَّع إلى FIFO.")]
        PurPriceFallback = 4
    }
}
