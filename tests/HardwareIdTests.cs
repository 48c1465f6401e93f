using System.Text.RegularExpressions;
using Xunit;

namespace Licensing.Tests
{
    public class HardwareIdTests
    {
        [Fact]
        public void EveryFlagFalseGivesTheFillerKey()
        {
            Assert.Equal("XXXX-5800-0000-5830-0000-582D", ProtectedLicenseProvider.BuildLicenseKey(false, false, false, false, false, false, false));
            Assert.Equal("XXXX-5800-0000-5830-0000-582D", ProtectedLicenseProvider.BuildAlternateKey(false, false, false, false, false, false, false));
        }

        [Fact]
        public void MachineKeyIsStableAndDisabledGroupsAreDerived()
        {
            string key = ProtectedLicenseProvider.BuildKeyForPlatform(true, true, true, true, true, true);
            Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$"), key);
            Assert.Equal(key, ProtectedLicenseProvider.BuildKeyForPlatform(true, true, true, true, true, true));
            // The groups are the high bytes of hashed properties, not all zero.
            Assert.NotEqual("0000-0000-0000-0000-0000-0000", key);
            Assert.Matches(new Regex("^[0-9A-F]{4}(-[0-9A-F]{4}){5}$"), ProtectedLicenseProvider.BuildLicenseKey(true, true, true, true, true, true, true));

            // Group 2 off: it is read from bytes 6 and 7 of the key so far, the low and high byte
            // of its fourth character, and every other group stays as it was.
            string withoutGroup2 = ProtectedLicenseProvider.BuildKeyForPlatform(false, true, true, true, true, true);
            Assert.Equal(key.Substring(0, 5) + ((int)key[3]).ToString("X2") + "00" + key.Substring(9), withoutGroup2);
        }

        [Fact]
        public void StoredKeyGroupsAreCopied()
        {
            const string stored = "1A2B-3C4D-5E6F-7A8B-9C0D-1E2F";
            Assert.Equal(stored, ProtectedLicenseProvider.ComposeKeySegments(stored, true, true, true, true, true, true));
            Assert.Equal("1A2B-3C4D-0000-7A8B-9C0D-1E2F", ProtectedLicenseProvider.ComposeKeySegments(stored, true, false, true, true, true, true));
        }
    }
}
