namespace BelnoTro.Sherlock
{
    /// <summary>
    /// These values are stored in the HKEY_CURRENT_USER hive and are common to all installs of Sherlock
    /// regardless of which Navisworks year the install is for.
    /// </summary>
    public static class SherlockCommonRegistryKeyNames
    {
        public const string UserId = "UserId";
        public const string LicenseReturnDate = "LicenseReturnDate";
        public const string LicenseType = "LicenseType";
    }

    /// <summary>
    /// These values are stored in the HKEY_CURRENT_USER hive.
    /// They are specific to the particular Navisworks year of a Sherlock install.
    /// There may be one or more versions of Sherlock installed for different Navisworks versions,
    /// for example Sherlock 2017 and Sherlock 2018.
    /// </summary>
    public static class SherlockYearSpecificRegistryKeyNames
    {
        /// <summary>
        /// These names must match the values that Config reads back, such as "InstallFolder",
        /// "CurrentVersion" and "UpdateTrack".
        /// </summary>
        public const string AcceptedLicense = "AcceptedLicense";
        public const string UpdateTrack = "UpdateTrack";
        public const string CurrentVersion = "CurrentVersion";
        /// <summary>
        /// The constant name differs from the stored value name "ReleaseLocation", which the
        /// ReleaseLocation property reads.
        /// </summary>
        public const string ReleaseUri = "ReleaseLocation";
        public const string InstallFolder = "InstallFolder";
        public const string RootAppFolder = "RootAppFolder";
        public const string ShowUpdateBanner = "ShowUpdateBanner";
    }
}
