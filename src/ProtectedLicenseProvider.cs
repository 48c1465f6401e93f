/*
 * Supplies licenses to the .NET component licensing system by overriding
 * LicenseProvider.GetLicense and passing requests, as well as a one-time startup check, to
 * ValidateLicense, taking the SyncRoot lock on the background and startup paths. Static state set
 * up by the static constructor holds caches, license file contents, owner details, activation
 * status and per-field cached values, starting as empty, false, null or -1. A reentrancy flag
 * makes nested requests get an empty placeholder license instead of validating again. Native
 * imports give raw file access, process control, window enabling and adapter enumeration, and
 * helpers build path messages and a hex hash string.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Runtime.Metadata;

#pragma warning disable 1591
namespace Licensing
{
    [DesignTimeVisible(false)]
    internal partial class ProtectedLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// These are instance fields, unlike the rest of the state, so each provider object keeps
        /// its own copy, and each starts at zero because the static constructor does not touch
        /// them.
        /// </summary>
        private uint RandomX;
        private uint RandomY;
        private uint RandomZ;
        private uint RandomW;
        private uint RandomBitBuffer;

        private const int IntegrityValue = 1718264361;
        private const double IntToDoubleFactor = 4.6566128730773926E-10;
        private const double UIntToDoubleFactor = 2.3283064365386963E-10;
        private const uint SeedY = 842502087U;
        private const uint SeedZ = 3579807591U;
        private const uint SeedW = 273326509U;
        /// <summary>
        /// Win32 access rights passed as CreateFile's desiredAccess argument; they can be OR-ed
        /// together for read and write access.
        /// </summary>
        private const uint GenericWrite = 1073741824U;
        private const uint GenericRead = 2147483648U;
        /// <summary>
        /// Win32 share-mode flags for CreateFile, letting other handles read or write the same file
        /// while it is open.
        /// </summary>
        private const uint FileShareRead = 1U;
        private const uint FileShareWrite = 2U;
        /// <summary>
        /// Win32 creation dispositions for CreateFile: fail if the file exists, overwrite it,
        /// require it to exist, or open it and create it when missing.
        /// </summary>
        private const uint CreateNew = 1U;
        private const uint CreateAlways = 2U;
        private const uint OpenExisting = 3U;
        private const uint OpenAlways = 4U;

        /// <summary>
        /// SyncRoot is the lock that OnValidateDoWork, OnValidateCompleted and InitializeOnce take
        /// around validation and completion.
        /// </summary>
        internal static object SyncRoot;
        internal static object SharedLock;
        private static SortedList LicenseCache;
        private static SortedList ValidationCache;
        private static bool IsValidating;
        private static bool IsInitialized;
        internal static byte[] PublicKeyBlob;
        internal static byte[] ProtectedKeyBytes;
        internal static byte[] ChecksumKey;
        internal static string ProductName;
        internal static string ProductVersion;
        private static System.Timers.Timer ExpirationTimer;
        private static DateTime LastCheckTime;
        private static byte[] LicenseFileBytes;
        private static bool IsLicenseFileLoaded;
        private static string LicenseOwner;
        private static string LicenseKey;
        private static string ActivationCode;
        private static string RegistrationInfo;
        private static bool IsLicenseChecked;
        private static bool IsLicenseExpired;
        private static object DriveLock;
        private static bool IsDriveScanDone;
        private static bool IsDriveScanRunning;
        private static List<System.IO.DriveInfo> ScannedDrives;
        internal static bool IsActivated;
        internal static int RemainingDays;
        internal static ActivationState CurrentActivation;
        private static string CachedHardwareId;
        internal static string MachineId;
        internal static string LicenseFilePath;
        /// <summary>
        /// Each Cached string from here on is paired with a HasCached flag, and the static
        /// constructor starts every pair at empty and false, so an empty value can be told apart
        /// from one not yet read.
        /// </summary>
        private static string CachedCompany;
        private static bool HasCachedCompany;
        private static string CachedOwnerEmail;
        private static bool HasCachedOwnerEmail;
        private static string CachedSerial;
        private static bool HasCachedSerial;
        private static string CachedEdition;
        private static bool HasCachedEdition;
        private static Hashtable FeatureTable;
        private static string CachedExpiration;
        private static bool HasCachedExpiration;
        private static string CachedComment;
        private static bool HasCachedComment;
        private static string CachedCustomData;
        private static bool HasCachedCustomData;
        private static Hashtable AttributeTable;
        private static string CachedLicenseType;
        private static bool HasCachedLicenseType;
        private static string CachedVersionInfo;
        private static bool HasCachedVersionInfo;

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "EnableWindow")]
        internal static extern bool EnableWindow(IntPtr windowHandle, bool enable);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetModuleFileName", SetLastError = true)]
        public static extern uint GetModuleFileName([System.Runtime.InteropServices.In] IntPtr moduleHandle, [System.Runtime.InteropServices.Out] System.Text.StringBuilder fileName, [System.Runtime.InteropServices.In] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U4)] int size);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "TerminateProcess", CharSet = System.Runtime.InteropServices.CharSet.Auto, SetLastError = true)]
        internal static extern bool TerminateProcess(IntPtr processHandle, int exitCode);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess", CharSet = System.Runtime.InteropServices.CharSet.Ansi, SetLastError = true)]
        internal static extern IntPtr GetCurrentProcess();

        /// <summary>
        /// These imports carry file handles as uint, matching the uint returned by the CreateFile
        /// import below, while CreateFileHandle returns the same handle as IntPtr.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "GetFileSize", SetLastError = true)]
        private static extern uint GetFileSize(uint fileHandle, IntPtr fileSizeHigh);

        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "ReadFile", SetLastError = true)]
        private static extern uint ReadFile(uint fileHandle, byte[] buffer, uint bytesToRead, ref uint bytesRead, IntPtr overlapped);

        [System.Runtime.InteropServices.DllImport("kernel32", EntryPoint = "CreateFile", SetLastError = true)]
        private static extern uint CreateFile(string fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CreateFile")]
        private static extern IntPtr CreateFileHandle(string fileName, uint desiredAccess, int shareMode, IntPtr securityAttributes, int creationDisposition, int flagsAndAttributes, IntPtr templateFile);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "WriteFile", SetLastError = true)]
        private static extern bool WriteFile(uint fileHandle, byte[] buffer, uint bytesToWrite, ref uint bytesWritten, IntPtr overlapped);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        private static extern bool CloseHandle(uint handle);

        /// <summary>
        /// With the Win32 API, bufferLength is in and out: when the buffer is too small, the call
        /// reports the size it needs in that variable.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("iphlpapi.dll", EntryPoint = "GetAdaptersInfo", CharSet = System.Runtime.InteropServices.CharSet.Ansi)]
        internal static extern int GetAdaptersInfo(IntPtr adapterInfo, ref long bufferLength);

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static ProtectedLicenseProvider()
        {
            SyncRoot = new object();
            SharedLock = new object();
            LicenseCache = new SortedList();
            ValidationCache = new SortedList();
            IsValidating = false;
            IsInitialized = false;
            // The key arrays get fixed lengths here, 32 bytes and 16 bytes; their contents are not
            // set by this constructor.
            PublicKeyBlob = new byte[0];
            ProtectedKeyBytes = new byte[32];
            ChecksumKey = new byte[16];
            ProductName = "";
            ProductVersion = "";
            LicenseFileBytes = new byte[0];
            IsLicenseFileLoaded = false;
            LicenseOwner = string.Empty;
            LicenseKey = string.Empty;
            ActivationCode = string.Empty;
            RegistrationInfo = string.Empty;
            IsLicenseChecked = false;
            IsLicenseExpired = false;
            DriveLock = new object();
            IsDriveScanDone = false;
            IsDriveScanRunning = false;
            ScannedDrives = new List<System.IO.DriveInfo>();
            IsActivated = false;
            // RemainingDays stays -1 until validation stores a real count, so -1 marks "not yet
            // known".
            RemainingDays = -1;
            CurrentActivation = null;
            // CachedHardwareId starts as null rather than empty and has no HasCached flag, so null
            // is its only "not computed" marker.
            CachedHardwareId = null;
            MachineId = "";
            LicenseFilePath = "";
            CachedCompany = "";
            HasCachedCompany = false;
            CachedOwnerEmail = "";
            HasCachedOwnerEmail = false;
            CachedSerial = "";
            HasCachedSerial = false;
            CachedEdition = "";
            HasCachedEdition = false;
            FeatureTable = new Hashtable();
            CachedExpiration = "";
            HasCachedExpiration = false;
            CachedComment = "";
            HasCachedComment = false;
            CachedCustomData = "";
            HasCachedCustomData = false;
            AttributeTable = new Hashtable();
            CachedLicenseType = "";
            HasCachedLicenseType = false;
            CachedVersionInfo = "";
            HasCachedVersionInfo = false;
        }

        private static int GetIntegrityValue()
        {
            return IntegrityValue;
        }

        /// <summary>
        /// Unpacks the argument array in the order GetLicense packs it: context, type, instance,
        /// allowExceptions. The first two use "as" and become null on a mismatch, while the bool
        /// cast throws, so both sides must keep this order.
        /// </summary>
        private void OnValidateDoWork(object sender, System.ComponentModel.DoWorkEventArgs args)
        {
            var arguments = (object[])args.Argument;
            LicenseContext context = arguments[0] as LicenseContext;
            Type type = arguments[1] as Type;
            object instance = arguments[2];
            bool allowExceptions = (bool)arguments[3];
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                // Monitor.Enter with a ref flag sets lockTaken only once the lock is held, so the
                // finally block releases only a lock that was really taken.
                System.Threading.Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
                args.Result = ValidateLicense(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Runs after OnValidateDoWork has ended and marks the guard state complete under the same
        /// SyncRoot lock, so completion cannot interleave with another validation holding it.
        /// </summary>
        private void OnValidateCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs args)
        {
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                System.Threading.Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
                RuntimeGuard.GuardState.Complete();
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// LicenseManager calls this override. It returns either a placeholder ProviderLicense with
        /// an empty key or the license that ValidateLicense builds.
        /// </summary>
        public override License GetLicense(LicenseContext context, Type type, object instance, bool allowExceptions)
        {
            // The request is recorded before any early return, so even a reentrant call that gets
            // the placeholder counts as a request.
            RuntimeGuard.GuardState.LicenseRequested = true;
            // While a validation is running, a nested request, for example one raised from inside
            // ValidateLicense, gets an empty placeholder instead of starting a second validation.
            if (IsValidating)
            {
                return new ProviderLicense(this, "");
            }
            IsValidating = true;
            bool runInBackground = true;
            // In design-time usage, such as a form designer, runInBackground is cleared, so no
            // background worker can be started.
            if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
            {
                runInBackground = false;
            }
            if (GetIntegrityValue() != IntegrityValue)
            {
                if (runInBackground)
                {
                    System.ComponentModel.BackgroundWorker worker = (new System.ComponentModel.BackgroundWorker());
                    worker.DoWork += (new System.ComponentModel.DoWorkEventHandler(OnValidateDoWork));
                    worker.RunWorkerCompleted += (new System.ComponentModel.RunWorkerCompletedEventHandler(OnValidateCompleted));
                    worker.RunWorkerAsync(new object[]{context, type, instance, allowExceptions});
                    return new ProviderLicense(this, "");
                }
            }
            // On the synchronous path IsValidating is cleared however ValidateLicense ends, so a
            // refusal that throws does not leave later calls with the placeholder license.
            License license;
            try
            {
                // Only the first four arguments come from the caller; every remaining flag is
                // false, the two strings are empty and the object argument is null.
                license = ValidateLicense(context, type, instance, allowExceptions, false, false, false, "", "", null, false, false, false);
            }
            finally
            {
                IsValidating = false;
            }
            // Complete runs only after ValidateLicense returns normally; if it throws, the
            // exception skips this line, though the finally block has already cleared
            // IsValidating.
            RuntimeGuard.GuardState.Complete();
            return license;
        }

        /// <summary>
        /// Runs one validation for a fixed type with no license context, guarded by IsInitialized.
        /// </summary>
        internal static void InitializeOnce()
        {
            if (IsInitialized)
            {
                return;
            }
            // The flag is set before the lock is taken and before validation runs, so a call that
            // reaches the check afterwards, including one made from inside ValidateLicense,
            // returns at once.
            IsInitialized = true;
            bool lockTaken = false;
            object lockObject = null;
            try
            {
                System.Threading.Monitor.Enter(lockObject = SyncRoot, ref lockTaken);
                // The context is null, and the instance argument is the boxed value true, not a
                // component object; allowExceptions is also true, so a refusal can surface as an
                // exception.
                new ProtectedLicenseProvider().ValidateLicense(null, Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554446)), true, true, false, false, false, "", "", null, false, false, false);
                RuntimeGuard.GuardState.Complete();
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(lockObject);
            }
        }

        /// <summary>
        /// Fills a looked-up format string with the license directory for the current context as
        /// {0} and, as {1}, an assembly name joined to fileName by a looked-up separator; for
        /// assembly "Widgets" and "app.lic", {1} is "Widgets", the separator, then "app.lic".
        /// </summary>
        internal static string FormatUsageMessage(string fileName)
        {
            string directory = GetLicenseDirectory(LicenseManager.CurrentContext);
            return string.Format(
                StringResolver.Lookup.GetString(130),
                directory,
                Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554439)).Assembly.GetName().Name + StringResolver.Lookup.GetString(156) + fileName
            );
        }

        /// <summary>
        /// Takes the same arguments as FormatUsageMessage but fills a different looked-up format
        /// string.
        /// </summary>
        internal static string FormatErrorMessage(string fileName)
        {
            string directory = GetLicenseDirectory(LicenseManager.CurrentContext);
            return string.Format(
                StringResolver.Lookup.GetString(162),
                directory,
                Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554439)).Assembly.GetName().Name + StringResolver.Lookup.GetString(156) + fileName
            );
        }

        /// <summary>
        /// Uses the same format string as FormatUsageMessage, but {0} is the user's temporary
        /// folder from Path.GetTempPath instead of the license directory.
        /// </summary>
        internal static string FormatTempPathMessage(string fileName)
        {
            return string.Format(
                StringResolver.Lookup.GetString(130),
                System.IO.Path.GetTempPath(),
                Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554439)).Assembly.GetName().Name + StringResolver.Lookup.GetString(156) + fileName
            );
        }

        /// <summary>
        /// Null or empty input returns an empty string without hashing, so the hash routine is
        /// never called with zero bytes.
        /// </summary>
        internal static string ComputeHashHex(string text)
        {
            if (text == null || text.Length == 0)
            {
                return string.Empty;
            }
            // Encoding.Default depends on the runtime and machine, the ANSI code page on .NET
            // Framework, so the same text can hash differently on systems with different code
            // pages.
            byte[] data = System.Text.Encoding.Default.GetBytes(text);
            byte[] hash = StringResolver.Lookup.ComputeHash(data);
            // BitConverter.ToString writes two uppercase hex digits per byte joined by hyphens,
            // for example bytes 0x0A, 0xFF become "0A-FF"; the looked-up string is then removed
            // wherever it occurs.
            return BitConverter.ToString(hash).Replace(StringResolver.Lookup.GetString(190), "");
        }
    }
}
#pragma warning restore 1591
