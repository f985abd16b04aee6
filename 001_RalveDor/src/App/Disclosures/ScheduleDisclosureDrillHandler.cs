/*
 * Handles drill-down requests for schedule disclosures. It checks view permission for the target,
 * looks up the disclosure definition by code, then builds a WPF host form seeded with the drill
 * and shows it as a tab through the host. TryReload returns false without using the existing form.
 */
using System;
using System.Windows.Forms;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppForms.WpfNative.Reports.Screens;
using RalveDor.AppReports.Accounts;

namespace App.Disclosures
{
    internal sealed class ScheduleDisclosureDrillHandler : IDrillDownHandler
    {
        public Type TargetType
            => typeof(ScheduleDisclosureDrill);

        /// <summary>
        /// Allowed only when a permission record exists for the target's key and grants view;
        /// reason is null when allowed.
        /// </summary>
        public bool IsAllowed(DrillTarget target, out string reason)
        {
            RalveDor.Permission.PermissionRecord record = RalveDor.Permission.PermissionService.For(target.PermissionKey);
            bool allowed = record != null && record.CanView;
            reason = allowed ? null : Messages.MessageTexts.PermissionDenied();
            return allowed;
        }

        public Form Open(DrillTarget target, IWin32Window owner, IDrillTabHost host)
        {
            // The cast assumes the target matches TargetType; any other DrillTarget throws
            // InvalidCastException here.
            ScheduleDisclosureDrill drill = (ScheduleDisclosureDrill)target;
            // The lookup runs before any form is created, so an unknown code throws without
            // showing anything.
            DisclosureDefinition definition = DisclosureCatalogHelper.GetByCode(drill.DefinitionCode);
            if (definition == null)
                throw new InvalidOperationException(Messages.MessageTexts.DisclosureDefinitionNotFound());

            FrmScheduleDisclosureWpfHost form = new FrmScheduleDisclosureWpfHost
            {
                InitialContext = drill
            };
            // The tab caption is the drill's own display name, or the definition's when that is
            // blank or whitespace.
            host.Show(form, string.IsNullOrWhiteSpace(drill.DisplayName) ? definition.DisplayName : drill.DisplayName, owner);
            return form;
        }

        public bool TryReload(Form existing, DrillTarget target)
        {
            return false;
        }
    }
}
