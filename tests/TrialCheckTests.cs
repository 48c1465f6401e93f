/*
 * Drives the three timed checks, ReminderTask, UsageCheckTask and CounterCheckTask, by reflection
 * after StartChecks has created them. Each test asserts the guard status, the number of Expired
 * events and the message the catcher received. Start stops running tasks, deletes the records
 * file, installs the given ActivationState, and only then clears status and messages, so a test
 * sees only what its own check caused. The remaining tests cover CheckState's AES-encrypted
 * key/value records, its date and bool parsing, and the values AppendValue refuses.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Xunit;
using GuardState = Licensing.ProtectedLicenseProvider.RuntimeGuard.GuardState;
using Reason = Licensing.ProtectedLicenseProvider.NotificationKind.Reason;

namespace LwkX6Dbr1DuGnN5mnh
{
    /// <summary>
    /// ShowMessage hands its message to the type that carries an attribute of this name.
    /// </summary>
    public class tLMQe16Typ8BFUNJ3d : Attribute
    {
    }
}

namespace Licensing.Tests
{
    /// <summary>
    /// Carrying the attribute routes the provider's messages into Messages, where tests compare
    /// them with the setting each check is expected to show.
    /// </summary>
    [LwkX6Dbr1DuGnN5mnh.tLMQe16Typ8BFUNJ3d]
    public static class MessageCatcher
    {
        /// <summary>
        /// Shared by all tests and cleared by Start. This works only because the assembly turns off
        /// parallel runs.
        /// </summary>
        public static readonly List<string> Messages = new List<string>();

        public static void oJIlFaurio2rEnGhPUm(string message)
        {
            Messages.Add(message);
        }
    }

    /// <summary>
    /// These begin where a verified license would: they call the starter with settings of their
    /// own, AllowPreview off so that the process is not ended, and run the checks at once.
    /// </summary>
    public class TrialCheckTests : IDisposable
    {
        private static readonly string[] TaskNames = { "ReminderTask", "UsageCheckTask", "CounterCheckTask" };
        /// <summary>
        /// xUnit makes a new instance for each test, so the count starts at zero every time.
        /// </summary>
        private int expiredEvents;

        public TrialCheckTests()
        {
            // Expired is a static event, so Dispose must unsubscribe or later tests would also
            // count into this instance.
            GuardState.Expired += OnExpired;
        }

        private void OnExpired(object sender, EventArgs args)
        {
            expiredEvents++;
        }

        public void Dispose()
        {
            GuardState.Expired -= OnExpired;
            StopTasks();
        }

        private static FieldInfo InstanceField(string taskName)
        {
            // Each task class keeps its running instance in a static Instance field.
            return typeof(ProtectedLicenseProvider).GetNestedType(taskName, BindingFlags.NonPublic).GetField("Instance", BindingFlags.NonPublic | BindingFlags.Static);
        }

        private static void StopTasks()
        {
            foreach (string taskName in TaskNames)
            {
                object task = InstanceField(taskName).GetValue(null);
                if (task != null)
                {
                    ((Timer)task.GetType().GetField("CheckTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(task)).Dispose();
                    InstanceField(taskName).SetValue(null, null);
                }
            }
        }

        private static ProtectedLicenseProvider.ActivationState Settings()
        {
            ProtectedLicenseProvider.ActivationState settings = new ProtectedLicenseProvider.ActivationState();
            settings.AllowPreview = false;
            // With AllowLogin off, a single failing check sets the status.
            // WithAllowLoginEveryStartedCheckMustRunOut covers the opposite case.
            settings.AllowLogin = false;
            // Thirty days ahead, so the expiry check passes unless a test moves the date.
            settings.NextCheckDate = DateTime.Now.AddDays(30);
            return settings;
        }

        private static void Start(ProtectedLicenseProvider.ActivationState settings)
        {
            StopTasks();
            // Removing the records file makes counters and days of use start from a new record.
            File.Delete(ProtectedLicenseProvider.FormatTempPathMessage(ProtectedLicenseProvider.RecordsFileName));
            ProtectedLicenseProvider.CurrentActivation = settings;
            ProtectedLicenseProvider.StartChecks(typeof(ProtectedType));
            // Cleared after StartChecks, so anything raised while starting does not count toward a
            // test's assertions.
            GuardState.GetCurrent().Status = null;
            MessageCatcher.Messages.Clear();
        }

        private static void Run(string taskName, string check)
        {
            object task = InstanceField(taskName).GetValue(null);
            // Each check takes one argument, passed as null, the way a Timer callback receives its
            // state.
            task.GetType().GetMethod(check, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(task, new object[] { null });
        }

        private static ProtectedLicenseProvider.CheckState SharedState()
        {
            object task = InstanceField("ReminderTask").GetValue(null);
            // The tasks share one CheckState, taken here from ReminderTask. The clock test shows
            // that a change made through it is seen by UsageCheckTask.
            return (ProtectedLicenseProvider.CheckState)task.GetType().GetField("state", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(task);
        }

        [Fact]
        public void ExpiryDatePassed()
        {
            ProtectedLicenseProvider.ActivationState settings = Settings();
            // A date in the past makes CheckExpiry fail at once.
            settings.NextCheckDate = DateTime.Now.AddDays(-1);
            Start(settings);
            Run("ReminderTask", "CheckExpiry");
            Assert.Equal(Reason.Expired, GuardState.GetCurrent().Status);
            Assert.Equal(1, expiredEvents);
            // The expiry message is the SupportPhone setting.
            Assert.Equal(new[] { settings.SupportPhone }, MessageCatcher.Messages);
        }

        [Fact]
        public void DaysOfUsePastWarningDays()
        {
            ProtectedLicenseProvider.ActivationState settings = Settings();
            settings.WarningDays = 0;
            settings.EnableCache = true;
            Start(settings);
            // A new record has one day of use, past the none allowed: no days remain.
            Assert.Equal(0, ProtectedLicenseProvider.RemainingDays);
            // With EnableCache on, the usage check reports ExpiredCached rather than Expired, and
            // its message is SupportEmail.
            Run("UsageCheckTask", "CheckUsage");
            Assert.Equal(Reason.ExpiredCached, GuardState.GetCurrent().Status);
            Assert.Equal(1, expiredEvents);
            Assert.Equal(new[] { settings.SupportEmail }, MessageCatcher.Messages);
        }

        [Fact]
        public void TickCountReachesRefreshMinutes()
        {
            ProtectedLicenseProvider.ActivationState settings = Settings();
            // With a limit of two, the first counter run stays below it and the second reaches it.
            settings.RefreshMinutes = 2;
            Start(settings);
            Run("CounterCheckTask", "CheckCounter");
            Assert.Null(GuardState.GetCurrent().Status);
            // After the first run, the guard's MaxDevices reads 1 and the records file exists.
            Assert.Equal(1, GuardState.GetCurrent().MaxDevices);
            Assert.True(File.Exists(ProtectedLicenseProvider.FormatTempPathMessage(ProtectedLicenseProvider.RecordsFileName)));
            Run("CounterCheckTask", "CheckCounter");
            Assert.Equal(Reason.Expired, GuardState.GetCurrent().Status);
            Assert.Equal(1, expiredEvents);
            // The counter check's message is the ReleaseNotesUrl setting.
            Assert.Equal(new[] { settings.ReleaseNotesUrl }, MessageCatcher.Messages);
        }

        [Fact]
        public void WithAllowLoginEveryStartedCheckMustRunOut()
        {
            ProtectedLicenseProvider.ActivationState settings = Settings();
            settings.AllowLogin = true;
            settings.NextCheckDate = DateTime.Now.AddDays(-1);
            settings.WarningDays = 0;
            settings.RefreshMinutes = 1;
            Start(settings);
            // Expiry and usage have both run out, yet with AllowLogin on nothing is reported until
            // the counter check also runs out. With RefreshMinutes at 1, it runs out on its first
            // run.
            Run("ReminderTask", "CheckExpiry");
            Run("UsageCheckTask", "CheckUsage");
            Assert.Null(GuardState.GetCurrent().Status);
            Assert.Equal(0, expiredEvents);
            Run("CounterCheckTask", "CheckCounter");
            Assert.Equal(Reason.Expired, GuardState.GetCurrent().Status);
            Assert.Equal(1, expiredEvents);
        }

        [Fact]
        public void ClockSetBackKeepsTheLatestTimeAndAddsNoDays()
        {
            ProtectedLicenseProvider.ActivationState settings = Settings();
            settings.NextCheckDate = DateTime.Now.AddDays(5);
            Start(settings);
            ProtectedLicenseProvider.CheckState state = SharedState();
            DateTime latest = DateTime.Now.AddDays(10);
            state.IssuedOn = latest;
            state.LastVerified = DateTime.Now.AddDays(3);

            // The expiry date is 5 days ahead of now but before the kept latest time 10 days
            // ahead, so CheckExpiry reports Expired and leaves IssuedOn at that latest time.
            Run("ReminderTask", "CheckExpiry");
            Assert.Equal(latest, state.IssuedOn);
            Assert.Equal(Reason.Expired, GuardState.GetCurrent().Status);
            // The earlier clock adds no days: Edition ends at 1, and LastVerified is brought back
            // to no later than now.
            Run("UsageCheckTask", "CheckUsage");
            Assert.Equal(1, state.Edition);
            Assert.True(state.LastVerified <= DateTime.Now);
        }

        [Fact]
        public void RecordsAreReadAndWrittenEncrypted()
        {
            // A 32-byte key and a 16-byte IV give AES-256 in the CBC mode that Aes.Create uses by
            // default.
            byte[] key = new byte[32];
            byte[] iv = new byte[16];
            key[0] = 7;
            iv[0] = 9;
            // Keys and values alternate, separated by |, in UTF-16 as Encoding.Unicode writes it.
            // The unknown key and its value are skipped, and MaxDevices stays at its default of 0.
            string pairs = ProtectedLicenseProvider.PlaceholderTokens.KeyEdition + "|12|" + ProtectedLicenseProvider.PlaceholderTokens.KeyCustomerName + "|Ann|unknown|x|" + ProtectedLicenseProvider.PlaceholderTokens.KeyIsActive + "|no";
            ProtectedLicenseProvider.CheckState state = new ProtectedLicenseProvider.CheckState();
            Assert.True(state.ReadEncrypted(Transform(Encoding.Unicode.GetBytes(pairs), key, iv, true), key, iv));
            Assert.Equal(12, state.Edition);
            Assert.Equal("Ann", state.CustomerName);
            // IsActive reads "no" as false, because ParseBool accepts only one exact string.
            Assert.False(state.IsActive);
            Assert.Equal(0, state.MaxDevices);

            // WriteEncrypted returns Base64 ciphertext. Decrypting it gives the Unicode text,
            // which is split on a separator from the string table.
            string written = Encoding.Unicode.GetString(Convert.FromBase64String(Transform(Convert.FromBase64String(state.WriteEncrypted(key, iv)), key, iv, false)));
            string[] tokens = written.Split(new[] { StringResolver.StringTable.P8ggVKuwd(4330) }, StringSplitOptions.None);
            // Keys sit at even positions, each followed by its value. A count of 24 shows that
            // more pairs are written than were read.
            Assert.Equal(ProtectedLicenseProvider.PlaceholderTokens.KeyEdition, tokens[4]);
            Assert.Equal("12", tokens[5]);
            Assert.Equal("Ann", tokens[19]);
            Assert.Equal(24, tokens.Length);
        }

        /// <summary>
        /// AES in CBC mode, as the records use it; encryption returns Base64 text, decryption
        /// returns the plain bytes as Base64 too.
        /// </summary>
        private static string Transform(byte[] data, byte[] key, byte[] iv, bool encrypt)
        {
            // Aes.Create defaults to PKCS7 padding, so the ciphertext is always a whole number of
            // 16-byte blocks.
            using (Aes aes = Aes.Create())
            using (ICryptoTransform transform = encrypt ? aes.CreateEncryptor(key, iv) : aes.CreateDecryptor(key, iv))
            {
                return Convert.ToBase64String(transform.TransformFinalBlock(data, 0, data.Length));
            }
        }

        [Fact]
        public void ParseRules()
        {
            ProtectedLicenseProvider.CheckState state = new ProtectedLicenseProvider.CheckState();
            // Twelve digits read as year, month, day, hour and minute, and the kind stays
            // Unspecified.
            Assert.Equal(new DateTime(2026, 1, 2, 10, 30, 0), state.ParseDate("202601021030"));
            Assert.Equal(DateTimeKind.Unspecified, state.ParseDate("202601021030").Kind);
            // With the suffix from the string table, the time is taken as UTC and returned in
            // local time.
            string utc = "202601021030" + StringResolver.StringTable.P8ggVKuwd(4320);
            Assert.Equal(new DateTime(2026, 1, 2, 10, 30, 0, DateTimeKind.Utc).ToLocalTime(), state.ParseDate(utc));
            // Ten digits, which lack the minutes, throw.
            Assert.ThrowsAny<Exception>(() => state.ParseDate("2026010210"));

            // The match is case-sensitive: only the exact table string gives true, and its
            // upper-case form and the empty string give false.
            Assert.True(state.ParseBool(StringResolver.StringTable.P8ggVKuwd(426)));
            Assert.False(state.ParseBool(StringResolver.StringTable.P8ggVKuwd(426).ToUpperInvariant()));
            Assert.False(state.ParseBool(""));
        }

        [Fact]
        public void AppendValueRefusesOtherTypes()
        {
            ProtectedLicenseProvider.CheckState state = new ProtectedLicenseProvider.CheckState();
            // A double and a null string are both refused. Assert.Throws requires the exact type,
            // so the exception thrown is the base Exception itself.
            Assert.Throws<Exception>(() => state.AppendValue(1.5));
            Assert.Throws<Exception>(() => state.AppendValue((string)null));
        }
    }
}
