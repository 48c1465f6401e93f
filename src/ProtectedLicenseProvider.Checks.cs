using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Licensing
{
    internal partial class ProtectedLicenseProvider : LicenseProvider
    {
        internal const string RecordsFileName = "Records.dat";

        /// <summary>
        /// Off until the program turns it on: while the expiry message is up, a reminder then keeps
        /// the main window disabled, first after ReminderDelay milliseconds.
        /// </summary>
        internal static bool ReminderEnabled;
        internal static int ReminderDelay;

        internal static void WriteRecords(ref CheckState state, Type type, bool flag, object data)
        {
            File.WriteAllText(FormatTempPathMessage(RecordsFileName), state.WriteEncrypted(ProtectedKeyBytes, ChecksumKey));
        }

        /// <summary>
        /// Starts the three trial checks once the license has verified. They share one record
        /// state, the current settings and one attempt counter whose limit is the number of
        /// checks started here; each calls its check every minute.
        /// </summary>
        internal static void StartChecks(Type type)
        {
            CheckState state = new CheckState();
            string records = FormatTempPathMessage(RecordsFileName);
            if (File.Exists(records))
            {
                state.ReadEncrypted(File.ReadAllText(records), ProtectedKeyBytes, ChecksumKey);
            }
            AttemptCounter attempts = new AttemptCounter();
            if (ReminderTask.Instance == null)
            {
                ReminderTask.Instance = new ReminderTask(CurrentActivation, state, type, LicenseFileBytes, ProtectedKeyBytes);
                ReminderTask.Instance.Attempts = attempts;
                ReminderTask.Instance.CheckTimer = new Timer(ReminderTask.Instance.CheckExpiry, null, 60000, 60000);
                attempts.Limit++;
            }
            if (UsageCheckTask.Instance == null)
            {
                UsageCheckTask.Instance = new UsageCheckTask(CurrentActivation, state, type, LicenseFileBytes, ProtectedKeyBytes);
                UsageCheckTask.Instance.Attempts = attempts;
                UsageCheckTask.Instance.CheckTimer = new Timer(UsageCheckTask.Instance.CheckUsage, null, 60000, 60000);
                attempts.Limit++;
            }
            if (CounterCheckTask.Instance == null)
            {
                CounterCheckTask.Instance = new CounterCheckTask(CurrentActivation, state, type, LicenseFileBytes, ProtectedKeyBytes);
                CounterCheckTask.Instance.Attempts = attempts;
                CounterCheckTask.Instance.CheckTimer = new Timer(CounterCheckTask.Instance.CheckCounter, null, 60000, 60000);
                attempts.Limit++;
            }
            RemainingDays = Math.Max(0, CurrentActivation.WarningDays - state.Edition);
        }

        /// <summary>
        /// This task runs the expiry steps once the latest time seen passes NextCheckDate.
        /// </summary>
        private partial class ReminderTask
        {
            internal static ReminderTask Instance;
            internal Timer CheckTimer;
            private ActivationState settings;
            private CheckState state;
            internal AttemptCounter Attempts;
            private bool attemptCounted;
            private Type W0q2alsfUK;
            private byte[] payload;
            private byte[] key;

            public ReminderTask(ActivationState settings, CheckState state, Type targetType, byte[] payload, byte[] key)
            {
                this.settings = settings;
                this.state = state;
                this.W0q2alsfUK = targetType;
                this.payload = payload;
                this.key = key;
            }
        }

        internal class ReminderTimerHost
        {
            internal static Timer ReminderTimer;

            internal void OnReminder(object timerState)
            {
                try
                {
                    EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                }
                catch
                {
                }
            }
        }

        internal class RuntimeGuard
        {
            /// <summary>
            /// The state of the current license.
            /// </summary>
            internal class GuardState
            {
                private static readonly GuardState current = new GuardState();
                internal static bool LicenseRequested;
                internal static bool IsComplete;

                /// <summary>
                /// Raised when a trial check has expired.
                /// </summary>
                internal static event EventHandler Expired;

                internal NotificationKind.Reason? Status;
                internal RuntimeEnvironment.AssemblyLocation Location;
                internal byte[] LicenseData = new byte[0];
                internal int Edition;
                internal int MaxDevices;

                internal static GuardState GetCurrent()
                {
                    return current;
                }

                internal static void Complete()
                {
                    IsComplete = true;
                }

                internal static void OnExpired()
                {
                    Expired?.Invoke(current, EventArgs.Empty);
                }

                internal void SetStatus(NotificationKind.Reason reason)
                {
                    Status = reason;
                }

                internal RuntimeEnvironment.AssemblyLocation GetLocation()
                {
                    return Location;
                }

                internal byte[] GetLicenseData()
                {
                    return LicenseData;
                }

                internal void SaveToDisk(byte[] data)
                {
                    File.WriteAllBytes(LicenseFilePath, data);
                }

                /// <summary>
                /// No license is loaded from an assembly here, so there is no file to write: the
                /// state keeps the data.
                /// </summary>
                internal void SaveToAssembly(byte[] data)
                {
                    LicenseData = data;
                }

                internal void SetEdition(int days)
                {
                    Edition = days;
                }

                internal void SetMaxDevices(int count)
                {
                    MaxDevices = count;
                }
            }
        }
    }
}
