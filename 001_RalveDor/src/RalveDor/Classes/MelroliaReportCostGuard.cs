global using DaqiqReportCostGuard = RalveDor.Classes.MelroliaReportCostGuard;
using System;
using DevExpress.XtraReports.UI;
using RalveDor.Models;
using RalveDor.Permission;

namespace RalveDor.Classes
{
    /// <summary>
    /// Cost and profit visibility of a report screen: read from the signed-in user's permission
    /// on that screen, and applied to a report by hiding its cost / profit controls (by name, as
    /// <see cref="MelroliaReportBrandingGuard"/> does) when the screen set by UseScreen denies them.
    /// </summary>
    public static class MelroliaReportCostGuard
    {
        private static readonly string[] CostTokens = { "Cost", "تكلفة" };
        private static readonly string[] ProfitTokens = { "Profit", "ربح" };

        [ThreadStatic]
        private static string _screenKey;

        /// <summary>The permission key is read first; a blank one falls back to the screen key.</summary>
        public static void ReadScreenPermission(string screenKey, string permissionKey, out bool canViewCost, out bool canViewProfit)
        {
            PermissionRecord record = PermissionService.For(string.IsNullOrWhiteSpace(permissionKey) ? screenKey : permissionKey);
            canViewCost = record != null && record.CanViewCost;
            canViewProfit = record != null && record.CanViewProfit;
        }

        /// <summary>Sets the screen whose permission Apply reads, until the returned scope is disposed.</summary>
        public static IDisposable UseScreen(string screenKey)
        {
            ScreenScope scope = new ScreenScope(_screenKey);
            _screenKey = screenKey;
            return scope;
        }

        /// <summary>No-op on a null report or with no screen set. Failures are logged, never thrown.</summary>
        public static void Apply(XtraReport report)
        {
            if (report == null || string.IsNullOrWhiteSpace(_screenKey))
            {
                return;
            }

            try
            {
                bool canViewCost, canViewProfit;
                ReadScreenPermission(_screenKey, _screenKey, out canViewCost, out canViewProfit);
                if (canViewCost && canViewProfit)
                {
                    return;
                }

                foreach (Band band in report.Bands)
                {
                    Hide(band, canViewCost, canViewProfit);
                }
            }
            catch (Exception ex)
            {
                MelroliaErrorHandling.TryLogException(ex, MelroliaErrorCategory.Printing, nameof(MelroliaReportCostGuard));
            }
        }

        private static void Hide(Band band, bool canViewCost, bool canViewProfit)
        {
            Hide(band.Controls, canViewCost, canViewProfit);
            foreach (SubBand subBand in band.SubBands)
            {
                Hide(subBand, canViewCost, canViewProfit);
            }
        }

        private static void Hide(XRControlCollection controls, bool canViewCost, bool canViewProfit)
        {
            if (controls == null)
            {
                return;
            }

            foreach (XRControl control in controls)
            {
                string name = control.Name ?? string.Empty;
                if ((!canViewCost && ContainsAny(name, CostTokens)) || (!canViewProfit && ContainsAny(name, ProfitTokens)))
                {
                    control.Visible = false;
                }

                Hide(control.Controls, canViewCost, canViewProfit);
            }
        }

        private static bool ContainsAny(string name, string[] tokens)
        {
            foreach (string token in tokens)
            {
                if (name.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private sealed class ScreenScope : IDisposable
        {
            private readonly string _previous;

            public ScreenScope(string previous)
            {
                _previous = previous;
            }

            public void Dispose()
            {
                _screenKey = _previous;
            }
        }
    }
}
