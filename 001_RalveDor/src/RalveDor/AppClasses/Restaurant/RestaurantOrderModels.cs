/*
 * Restaurant order classifiers: how a customer is identified, the order kind, its status and how a
 * bill is split. Status numbers jump from 4 to 9 for Cancelled. None of these enums defines 0, so
 * a default value names no member.
 */
namespace RalveDor.AppClasses.Restaurant
{
    public enum RestaurantCustomerIdentityTier
    {
        Account = 1,
        Phone = 2,
        Named = 3,
        AnonymousWalkIn = 4
    }

    public enum RestaurantOrderKind
    {
        DineIn = 1,    // داخلي
        Takeaway = 2,  // تيك أواي
        Delivery = 3,  // مشوار
        AppDelivery = 4 // توصيل تطبيق
    }

    public enum RestaurantOrderStatus
    {
        Open = 1,
        InKitchen = 2,
        Ready = 3,
        Delivered = 4,
        Cancelled = 9
    }

    public enum RestaurantSplitMode
    {
        Equal = 1,    // متساوي
        ByLines = 2,  // حسب الأصناف
        BySeats = 3,  // حسب المقاعد
        Custom = 4    // مبلغ مخصص
    }
}
