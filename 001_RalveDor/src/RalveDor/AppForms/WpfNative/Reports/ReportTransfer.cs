using System;
using DevExpress.XtraPrintingLinks;
using DevExpress.XtraReports.UI;
using RalveDor.AppClasses;
using RalveDor.AppClasses.Reports;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public interface IReportSurface
    {
        /// <summary>Set up the body and the command bar.</summary>
        void InitializeReport();

        /// <summary>Abandon anything still running. Called once, by the window, when the window is closing.</summary>
        void CancelPendingWork();

        string ActiveGuideKey { get; }
    }

    public interface IReportExcelWriter
    {
        void Write(string path, ReportOutputRequest request);
    }

    public interface IReportPrintBuilder
    {
        /// <summary>
        /// A builder declares which print templates it handles. Build takes both the request and
        /// the print settings.
        /// </summary>
        bool Supports(DaqiqPrintTemplate template);
        XtraReport Build(ReportOutputRequest request, ReportPrintSettings settings);
    }

    public interface IReportFilterStore
    {
        /// <summary>
        /// Filter values are kept as key and value strings, so typed values must be converted on
        /// read and on write.
        /// </summary>
        string Read(string key);
        void Write(string key, string value);
    }

    public interface IReportLoadController
    {
        /// <summary>
        /// IsLoading and BusyMessage describe the current load, and Cancel stops it.
        /// </summary>
        bool IsLoading { get; }
        string BusyMessage { get; }
        void Cancel();
        /// <summary>
        /// Only Completed means a result was applied. Superseded, Cancelled and Failed end a load
        /// with nothing applied.
        /// </summary>
        event Action<ReportLoadStatus> StateChanged;
    }

    /// <summary>What a load controller told its observer.</summary>
    public enum ReportLoadStatus
    {
        /// <summary>The load is running.</summary>
        Started,
        /// <summary>The shell's name for a running load.</summary>
        Loading = Started,
        /// <summary>The load finished and its result was applied.</summary>
        Completed,
        /// <summary>A newer load for the same slot was requested before this one finished, so the result was discarded.</summary>
        Superseded,
        /// <summary>The user stopped the load and nothing further was applied.</summary>
        Cancelled,
        /// <summary>The load threw. No partial result was applied.</summary>
        Failed
    }
}
