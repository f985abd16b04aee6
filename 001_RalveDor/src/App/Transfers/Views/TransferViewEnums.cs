/*
 * Groups four small enums for the transfer views: message and alert kinds, the fields of a scale
 * profile, and the targets an import can write to. Every value is explicit and they run without
 * gaps from 0 in the order shown.
 */
namespace App.Transfers.Views
{
    internal enum MessageKind
    {
        Info = 0,
        Error = 1
    }

    internal enum AlertStyle
    {
        Info = 0,
        Success = 1,
        Danger = 2
    }

    /// <summary>
    /// Primary and Secondary each have Kind, Start, Length and Decimals, at 11 to 14 and 15 to 18.
    /// </summary>
    internal enum ScaleProfileField
    {
        ProfileName = 0,
        ScaleModel = 1,
        VendorName = 2,
        ConnectionType = 3,
        IPAddress = 4,
        Port = 5,
        ExportPath = 6,
        BarcodePrefix = 7,
        BarcodeLength = 8,
        PluStart = 9,
        PluLength = 10,
        PrimaryKind = 11,
        PrimaryStart = 12,
        PrimaryLength = 13,
        PrimaryDecimals = 14,
        SecondaryKind = 15,
        SecondaryStart = 16,
        SecondaryLength = 17,
        SecondaryDecimals = 18,
        Notes = 19
    }

    internal enum ImportTarget
    {
        Item = 0,
        Store = 1,
        Cost = 2,
        Warranty = 3,
        SequenceSample = 4,
        SequenceCount = 5,
        Serials = 6
    }
}
