/*
 * Holds one print request's settings, identity and an optional callback, defaulting to the
 * analytical template, A5 paper, one copy, and remembering the choice.
 */
using System;

namespace RalveDor.Classes {
    public sealed class SanadPrintSelection {
        public SanadPrintTemplate Template { get; set; } = SanadPrintTemplate.Analytical;
        public SanadPaperSize PaperSize { get; set; } = SanadPaperSize.A5;
        public short Copies { get; set; } = 1;
        public bool RememberChoice { get; set; } = true;
        public int PrintCount { get; set; } = 1;
        /// <summary>
        /// Derived from PrintCount: the default 1 gives false, while 2 or more gives true.
        /// </summary>
        public bool IsReprint { get { return PrintCount > 1; } }
        public bool IsCancelled { get; set; }
        public bool UsePreview { get; set; }
        public int SanadHeadId { get; set; }
        public string SanadCode { get; set; }
        public System.Action OnCustomPrinted { get; set; }

        /// <summary>
        /// IsReprint needs no copying since it follows PrintCount; the clone shares the same
        /// OnCustomPrinted delegate.
        /// </summary>
        public SanadPrintSelection Clone() {
            return new SanadPrintSelection {
                Template = Template,
                PaperSize = PaperSize,
                Copies = Copies,
                RememberChoice = RememberChoice,
                IsCancelled = IsCancelled,
                UsePreview = UsePreview,
                SanadHeadId = SanadHeadId,
                SanadCode = SanadCode,
                PrintCount = PrintCount,
                OnCustomPrinted = OnCustomPrinted
            };
        }
    }
}
