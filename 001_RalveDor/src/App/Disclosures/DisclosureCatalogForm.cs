/*
 * Lists every disclosure definition in a statement grid, with no filters. The base surface drives
 * the work: BuildContent creates the grid and registers it as the primary grid, and LoadData
 * fetches the definitions. HasData judges the result, and ApplyResult fills the grid with one leaf
 * row per definition, keyed by its code.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using RalveDor.AppForms.WpfNative.Reports;
using RalveDor.AppReports.Accounts;

namespace App.Disclosures
{
    /// <summary>
    /// The disclosure catalogue surface the catalogue host builds (not in the first commit), in its
    /// plainest form: every disclosure definition of <see cref="DisclosureCatalogHelper.GetAll"/>,
    /// one row each with its code and display name.
    /// </summary>
    internal sealed class DisclosureCatalogForm : ReportSurfaceBase<List<DisclosureDefinition>>
    {
        private StatementGrid _grid;

        public DisclosureCatalogForm(MelroliaReportHost host, ReportPermissions permissions)
            : base(host, permissions, Localization2.UiStrings.ahf(), Localization2.UiStrings.GLH())
        {
        }

        /// <summary>
        /// No filter controls are added, so every load returns the full catalogue.
        /// </summary>
        protected override void ConfigureFilters(ReportFilterBar bar)
        {
        }

        protected override UIElement BuildContent()
        {
            _grid = new StatementGrid { CodeHeader = "Code", CaptionHeader = "Disclosure", CaptionMinWidth = 320 };
            PrimaryGrid = _grid;
            return _grid;
        }

        protected override List<DisclosureDefinition> LoadData(ReportQuery query, CancellationToken cancellationToken)
        {
            // A null result from GetAll becomes an empty list, so HasData sees a count of 0 rather
            // than null.
            return DisclosureCatalogHelper.GetAll() ?? new List<DisclosureDefinition>();
        }

        protected override bool HasData(List<DisclosureDefinition> result)
        {
            return result != null && result.Count > 0;
        }

        protected override void ApplyResult(ReportQuery query, List<DisclosureDefinition> result)
        {
            // The column list is empty, so rows carry only their code and caption, with no value
            // columns.
            _grid.SetColumns(new List<ReportColumnDefinition>());
            // Each row sits at level 0 and keeps its definition in Tag.
            _grid.SetRows(result.Select(d => new StatementRow(StatementRowKind.Leaf, d.DisplayName, 0) { Key = d.Code, Code = d.Code, Tag = d }).ToList());
        }
    }
}
