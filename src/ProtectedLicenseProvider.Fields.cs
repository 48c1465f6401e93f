/*
 * Holds the static state and nested types that the provider's other parts share: the stored
 * machine keys and executable path, a count paired with a limit, the string keys that name fields
 * in the records, and two enums. CheckState reads and writes records as key/value text, with
 * PlaceholderTokens supplying the keys. Reason tells why a timed check failed. AssemblyLocation
 * tells where the license bytes came from.
 */
namespace Licensing
{
    internal partial class ProtectedLicenseProvider : global::System.ComponentModel.LicenseProvider
    {
        private static string executablePath;
        private static string storedMachineKey;
        private static string storedAlternateMachineKey;

        /// <summary>
        /// Neither field is set here, so both start at zero.
        /// </summary>
        internal class AttemptCounter
        {
            internal int Count;
            internal int Limit;
        }

        internal partial class PlaceholderTokens
        {
            /// <summary>
            /// These are the keys written before each value in a record. The records test builds
            /// input from KeyEdition, KeyCustomerName and KeyIsActive and finds KeyEdition among
            /// the written tokens.
            /// </summary>
            internal static string KeyVersion;
            internal static string KeyProductName;
            internal static string KeyLicenseId;
            internal static string KeyLicenseType;
            internal static string KeyUserName;
            internal static string KeyHostName;
            internal static string KeyMachineId;
            internal static string KeyOperatingSystem;
            internal static string x0RindncUd;
            internal static string KeyDeviceName;
            internal static string x7yiSOlsnd;
            internal static string KeyLanguage;
            internal static string KeyRegion;
            internal static string KeyStorageFolder;
            internal static string KeyLastSeen;
            internal static string KeyNonce;
            internal static string KeySalt;
            internal static string KeyHash;
            internal static string KeySignature;
            internal static string KeyChecksum;
            internal static string R1Ciom0QnF;
            internal static string KeyModules;
            internal static string KeyNotes;
            internal static string KeyCreatedBy;
            internal static string KeyUpdatedOn;
            internal static string KeyRevision;
            internal static string KeyMaxUsers;
            internal static string KeyMaxDevices;
            internal static string KeyEdition;
            internal static string KeyTrialDays;
            internal static string KeySerialNumber;
            internal static string KeyIssuedOn;
            internal static string KeyLastVerified;
            internal static string KeyCustomerName;
            internal static string KeyExpiresOn;
            internal static string KeyIsActive;
            internal static string KeyCompanyName;
            internal static string KeyProductCode;
            internal static string KeyTimeZone;
            internal static string KeyUtcOffset;
        }

        internal class NotificationKind
        {
            /// <summary>
            /// In the trial tests, the expiry-date and counter checks report Expired, and the usage
            /// check reports ExpiredCached when EnableCache is on.
            /// </summary>
            internal enum Reason
            {
                Expired,
                ExpiredCached
            }
        }

        internal class RuntimeEnvironment
        {
            internal enum AssemblyLocation
            {
                // No license has been loaded yet.
                None,
                /// <summary>
                /// ValidateLicense sets HDD when License.lic is found on disk. In the code shown,
                /// no other value is ever set by the provider.
                /// </summary>
                HDD,
                ExternalAssembly
            }
        }
    }
}
