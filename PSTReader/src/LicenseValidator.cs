using System;
using System.IO;

namespace PSTReader.Common
{
    /// <summary>
    /// Result of the license check; no flag set means not licensed.
    /// </summary>
    [Flags]
    public enum LicenseStatus
    {
        Verified = 1,           // The service confirmed the registration
        DemoVersion = 2,        // No certificate, and the service confirmed the device
        Activated = 4,          // A certificate within its validity period was confirmed
        CommondMismatch = 8,    // The service answered but did not confirm the registration
        TimestampMismatch = 16  // The service answered for a certificate outside its validity period
    }

    /// <summary>
    /// Holds the license state of this program. The certificate text is kept in
    /// Properties.Settings.Default.License.
    /// </summary>
    public static class LicenseValidator
    {
        // Placeholder: the program's private key is not part of the sources, so no certificate opens.
        private const string PRIVATE_KEY = @"YOUR_PRIVATE_KEY";

        public static License License { get; private set; }
        public static LicenseStatus LicenseStatus { get; private set; }
        public static LicenseType LicenseType { get; private set; }
        public static DateTime? RegisteredDate { get; private set; }

        /// <summary>
        /// Loads the stored certificate (if any) and asks the license service about it. With no
        /// answer from the service (NA) no flag is set.
        /// </summary>
        public static void CheckLicenseStatus()
        {
            string certificate = Properties.Settings.Default.License;
            License license = null;
            if (!string.IsNullOrEmpty(certificate))
                license = LicenseHelper.LoadCertificate(certificate, PRIVATE_KEY);
            // Run on the thread pool: the call's awaits must not wait for a UI thread blocked here.
            var (status, registered, type) = Task.Run(() => LicenseHelper.ConfirmLicenseRegistrationAsync(license)).Result;
            bool confirmed = status == SERVICE_STATUS.OK || status == SERVICE_STATUS.Created;
            LicenseStatus flags = 0;

            if (status != SERVICE_STATUS.NA)
            {
                if (confirmed)
                    flags |= LicenseStatus.Verified;
                if (confirmed && license == null)
                    flags |= LicenseStatus.DemoVersion;
                if (confirmed && license != null && license.IsValidityPeriod)
                    flags |= LicenseStatus.Activated;
                if (!confirmed)
                    flags |= LicenseStatus.CommondMismatch;
                if (license != null && !license.IsValidityPeriod)
                    flags |= LicenseStatus.TimestampMismatch;
            }

            License = license;
            LicenseType = type ?? LicenseType.Invalid;
            RegisteredDate = registered;
            LicenseStatus = flags;
        }

        /// <summary>
        /// Reads a certificate file; throws when the program cannot open it. On success the
        /// certificate is stored and the status checked again.
        /// </summary>
        public static void LoadLocalLicenseFile(string path)
        {
            string certificate = File.ReadAllText(path);

            if (LicenseHelper.LoadCertificate(certificate, PRIVATE_KEY) == null)
                throw new InvalidDataException("The license certificate cannot be opened.");

            Properties.Settings.Default.License = certificate;
            Properties.Settings.Default.Save();
            CheckLicenseStatus();
        }

        /// <summary>
        /// Forgets the stored certificate and the license status.
        /// </summary>
        public static void RevokeLicense()
        {
            Properties.Settings.Default.License = null;
            Properties.Settings.Default.Save();

            License = null;
            LicenseStatus = 0;
            LicenseType = LicenseType.Invalid;
            RegisteredDate = null;
        }
    }
}
