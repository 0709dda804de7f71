/*
 * Holds the decoded licence as a single shared instance. The database overload reads the first
 * License row, throwing InvalidLicenseException when there is none, and passes its data and key to
 * the second overload. That overload decodes the data through NativeCalls.KeyDecrypt, parses the
 * JSON as LicenseInfo and stores the result. The lock covers only reads and writes of instance,
 * not the load, so callers that both find no instance each decode it and the last one stored
 * stays. Reset clears the instance, so the next call reads the row again.
 */
using DataAccess;

namespace CytaTo
{
    /// <summary>
    /// The licence in force: read from the License row and decoded by NativeCalls.KeyDecrypt.
    /// The instance is kept until Reset.
    /// </summary>
    public class AgileLicenseManager
    {
        private static readonly object lockObject = new object();
        private static AgileLicenseManager? instance;

        public string LicenseKey { get; private set; }
        public int NumberOfUsers { get; private set; }

        private AgileLicenseManager(string licenseKey, ILicenseInfo licenseInfo)
        {
            LicenseKey = licenseKey;
            NumberOfUsers = licenseInfo.NumberOfUsers;
        }

        public static AgileLicenseManager GetInstance(AgileDbContext db, ILogger logger)
        {
            lock (lockObject)
            {
                if (instance != null)
                    return instance;
            }

            License? license = db.Licenses.FirstOrDefault();

            if (license == null)
                throw new InvalidLicenseException();

            return GetInstance(license.LicData, license.LicKey, db, logger);
        }

        public static AgileLicenseManager GetInstance(string licData, string licenseKey, AgileDbContext db, ILogger logger)
        {
            string? json = Shared.Support.GetString(NativeCalls.KeyDecrypt(Shared.Support.GetPointer(licData)));

            // GetString gives null when the native call answers a zero pointer, so a null here
            // means the data could not be decoded.
            if (json == null)
            {
                logger.LogWarning("The licence data could not be decoded");
                throw new InvalidLicenseException();
            }

            AgileLicenseManager licenseManager = new AgileLicenseManager(licenseKey, Shared.Support.Deserialize<LicenseInfo>(json));

            lock (lockObject)
            {
                instance = licenseManager;
            }

            return licenseManager;
        }

        public static void Reset()
        {
            lock (lockObject)
            {
                instance = null;
            }
        }
    }
}
