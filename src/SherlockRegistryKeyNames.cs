/*
 * Keeps registry value names as constants so that code reading and writing them uses the same
 * strings. The names are split into a common set and a year-specific set.
 */
namespace BelnoTro.Sherlock
{
    public static class SherlockCommonRegistryKeyNames
    {
        public const string UserId = "UserId";
        public const string LicenseReturnDate = "LicenseReturnDate";
        public const string LicenseType = "LicenseType";
    }

    public static class SherlockYearSpecificRegistryKeyNames
    {
        public const string AcceptedLicense = "AcceptedLicense";
        public const string UpdateTrack = "UpdateTrack";
        public const string CurrentVersion = "CurrentVersion";
        /// <summary>
        /// The member name differs from the stored name: the value is saved as "ReleaseLocation".
        /// </summary>
        public const string ReleaseUri = "ReleaseLocation";
        public const string InstallFolder = "InstallFolder";
        public const string RootAppFolder = "RootAppFolder";
        public const string ShowUpdateBanner = "ShowUpdateBanner";
    }

}
