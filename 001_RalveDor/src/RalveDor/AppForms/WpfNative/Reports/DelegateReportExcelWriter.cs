/*
 * Adapts a caller-supplied delegate to IReportExcelWriter: the constructor rejects a null
 * delegate, and each Write call passes its path and request to that delegate unchanged.
 */
using System;

namespace RalveDor.AppForms.WpfNative.Reports
{
    public sealed class DelegateReportExcelWriter : IReportExcelWriter
    {
        private readonly Action<string, ReportOutputRequest> _write;

        public DelegateReportExcelWriter(Action<string, ReportOutputRequest> write)
        {
            _write = write ?? throw new ArgumentNullException(nameof(write));
        }

        public void Write(string path, ReportOutputRequest request)
        {
            _write(path, request);
        }
    }
}
