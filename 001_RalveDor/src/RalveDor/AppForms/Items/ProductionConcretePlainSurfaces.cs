/*
 * Supplies four list surfaces, each a PlainListSurface given an Arabic/English title and a
 * delegate that reads rows from one service. The production order and production board surfaces
 * both read the same order history. The two concrete surfaces read orders and lab tests. Three of
 * them add one button that only raises an event for the host to handle.
 */
using System;
using RalveDor.AppClasses.Workshop;
using RalveDor.AppForms.WpfNative;
using RalveDor.Classes;

namespace RalveDor.AppForms.Items
{
    // The first commit lacks these surfaces; each is the plainest list its host needs, read
    // through the service beside it.

    public sealed class ProductionOrderWpfSurface : PlainListSurface
    {
        public ProductionOrderWpfSurface(int userId, bool canAdd, bool canVoid, Func<string, bool> supervisor, Func<string, string, bool> confirm)
            : base(MyStr.s("أوامر الإنتاج", "Production orders"), () => new ProductionOrderService().GetOrdersHistory()) { }
    }

    public sealed class ProductionBoardWpfSurface : PlainListSurface
    {
        /// <summary>
        /// Raised with no arguments when the full-screen button is clicked; nothing in this class
        /// changes the window itself.
        /// </summary>
        public event Action FullScreenRequested;

        public ProductionBoardWpfSurface(int userId, bool canEdit, Func<string, bool> supervisor)
            : base(MyStr.s("لوحة الإنتاج", "Production board"), () => new ProductionOrderService().GetOrdersHistory())
        {
            AddButton(MyStr.s("ملء الشاشة", "Full screen"), () => FullScreenRequested?.Invoke());
        }
    }

    public sealed class ConcreteOperationsCenterWpfSurface : PlainListSurface
    {
        public event EventHandler CloseRequested;

        public ConcreteOperationsCenterWpfSurface(int userId, bool canNew, bool canEdit, bool canDelete, bool canPrint)
            : base(MyStr.s("مركز عمليات الخرسانة", "Concrete operations center"), () => new ConcreteOrderService().GetOrders(false))
        {
            // The close button passes this surface as the sender and empty event arguments.
            AddButton(MyStr.s("إغلاق", "Close"), () => CloseRequested?.Invoke(this, EventArgs.Empty));
        }
    }

    public sealed class ConcreteLabTestsWpfSurface : PlainListSurface
    {
        public event EventHandler CloseRequested;

        public ConcreteLabTestsWpfSurface(int userId, bool canAdd, bool canEdit, bool canDelete)
            : base(MyStr.s("اختبارات المختبر", "Lab tests"), () => new ConcreteLabTestService().GetLabTests())
        {
            AddButton(MyStr.s("إغلاق", "Close"), () => CloseRequested?.Invoke(this, EventArgs.Empty));
        }
    }
}
