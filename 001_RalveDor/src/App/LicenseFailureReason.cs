/*
 * Enumerates license failure causes; Unknown is 0, which is also the value of
 * default(LicenseFailureReason).
 */
namespace App
{
    internal enum LicenseFailureReason
    {
        Unknown = 0,
        StorageUnavailable = 1,
        FileCorrupt = 2,
        WrongMachine = 3,
        Expired = 4,
        ClockTampered = 5,
        TrialFootprint = 6,
        TrialAnchorFailed = 7,
        UnknownLicenseType = 8,
    }
}
