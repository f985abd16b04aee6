/*
 * Holds one saved assignment of a design template to a document, together with that document's
 * print switches, as plain settable data marked Serializable. ShowLogo and ShowSocialQr start as
 * true, and every other flag starts as false until it is set.
 */
global using MelroliaDocumentPrintBinding = RalveDor.Models.DaqiqDocumentPrintBinding;
using DevExpress.XtraPrinting;
using System;
using System.Drawing.Printing;
using System.Security.Cryptography;

namespace RalveDor.Models
{
    /// <summary>
    /// إسناد ملف تصميم لمستند مُحدّد مع خيارات طباعته.
    /// </summary>
    [Serializable]
    public sealed class DaqiqDocumentPrintBinding
    {
        public string DocumentKey { get; set; }
        public string DisplayName { get; set; }
        public string TemplateCode { get; set; }
        public string ProfileKey { get; set; }
        public bool PrintAfterSave { get; set; }
        public bool ShowSignature { get; set; }
        public bool ShowStamp { get; set; }
        public bool ShowLogo { get; set; } = true;
        public bool ShowSocialQr { get; set; } = true;

        public DaqiqDocumentPrintBinding()
        {
        }
    }
}
