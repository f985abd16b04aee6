/*
 * Contract between the modern home view and its host. The host opens screens by nav name and opens
 * the notification center. It also exposes notifications and recent items, with events raised when
 * they or nav visibility change.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Notifications;
using RalveDor.AppClasses.Ui;
using RalveDor.Models;

namespace RalveDor.AppForms.Home.Modern
{
    public interface IModernHomeHost
    {
        void OpenNav(string navName);
        void OpenNotificationCenter();
        NotificationSnapshot CurrentNotifications { get; }
        event Action<NotificationSnapshot> NotificationsChanged;
        IReadOnlyList<NavItem> RecentItems { get; }
        event Action RecentItemsChanged;
        event Action NavVisibilityChanged;
    }
}
