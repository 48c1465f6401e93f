/*
 * Exercises the license check through LicenseManager on a type marked with the provider. The cases
 * are no license file, no entry assembly, a file with a bad signature, and direct signature
 * verification with framework RSA keys. ValidateLicense caches its outcome in statics, so tests
 * clear IsLicenseChecked first. Dispose deletes the file and resets the guard location so the next
 * test starts clean. The signature tests sign with MD5 through RSACryptoServiceProvider, then
 * check that XmlRsaProvider accepts the result and rejects single-byte changes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Xunit;

// The provider keeps its state in static fields, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Licensing.Tests
{
    /// <summary>
    /// LicenseManager finds the provider through this attribute. Only the type is validated, so it
    /// needs no members.
    /// </summary>
    [LicenseProvider(typeof(ProtectedLicenseProvider))]
    internal class ProtectedType
    {
    }

    public class LicenseCheckTests : IDisposable
    {
        /// <summary>
        /// This is the same path the provider computes, so the file written here is the one it
        /// reads.
        /// </summary>
        private static readonly string LicensePath = ProtectedLicenseProvider.FormatUsageMessage(ProtectedLicenseProvider.LicenseFileName);

        /// <summary>
        /// The license file is read once per process; this lets the next call read it again.
        /// </summary>
        private static void CheckAgain()
        {
            // Throws a null reference if the field is renamed or is no longer static.
            typeof(ProtectedLicenseProvider).GetField("IsLicenseChecked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
        }

        public void Dispose()
        {
            File.Delete(LicensePath);
            // The provider code shown only ever sets HDD, so without this a test that loaded a
            // file would pass HDD on to the next test.
            ProtectedLicenseProvider.RuntimeGuard.GuardState.GetCurrent().Location = ProtectedLicenseProvider.RuntimeEnvironment.AssemblyLocation.None;
        }

        [Fact]
        public void RefusedWithoutLicenseFile()
        {
            File.Delete(LicensePath);
            CheckAgain();
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ProtectedType)));
            // A refusal that threw must not leave the next call with a placeholder license.
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ProtectedType)));
            Assert.False(LicenseManager.IsValid(typeof(ProtectedType)));
            // MachineId was rebuilt on this call with the same six flags, so the two keys must
            // match.
            Assert.Equal(ProtectedLicenseProvider.BuildKeyForPlatform(true, true, true, true, true, true), ProtectedLicenseProvider.MachineId);
            // No file was found, so the location stays at the None that Dispose left.
            Assert.Equal(ProtectedLicenseProvider.RuntimeEnvironment.AssemblyLocation.None, ProtectedLicenseProvider.RuntimeGuard.GuardState.GetCurrent().GetLocation());
            // ProductVersion comes from the protected type's assembly, not the provider's.
            Assert.Equal(typeof(ProtectedType).Assembly.GetName().Version.ToString(), ProtectedLicenseProvider.ProductVersion);
        }

        [Fact]
        public void RefusedWhereNoEntryAssemblyIsKnown()
        {
            // A new app domain has no entry assembly, so the program's folder comes from the
            // fallback in GetExecutablePath.
            AppDomain domain = AppDomain.CreateDomain("Protected", null, new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(ProtectedType).Assembly.Location) });
            try
            {
                // The callback runs in the other domain, which has its own statics and so an unset
                // IsLicenseChecked. Only the exception's type name comes back, through domain
                // data.
                domain.DoCallBack(ValidateInDomain);
                Assert.Equal(typeof(LicenseException).FullName, domain.GetData("refusal"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void ValidateInDomain()
        {
            try
            {
                LicenseManager.Validate(typeof(ProtectedType));
            }
            catch (Exception exception)
            {
                // If Validate succeeds, nothing is stored and the assertion after the callback
                // sees null.
                AppDomain.CurrentDomain.SetData("refusal", exception.GetType().FullName);
            }
        }

        [Fact]
        public void RefusedWithBadSignature()
        {
            using (MemoryStream license = new MemoryStream())
            {
                BinaryWriter writer = new BinaryWriter(license);
                // Writes an Int32 of 256, then 256 zero bytes, then the UTF-8 text.
                writer.Write(256);
                writer.Write(new byte[256]);
                writer.Write(Encoding.UTF8.GetBytes("license data"));
                File.WriteAllBytes(LicensePath, license.ToArray());
            }
            CheckAgain();
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ProtectedType)));
            Assert.Throws<LicenseException>(() => LicenseManager.Validate(typeof(ProtectedType)));
            // The file was found, so the location is HDD even though activation failed.
            Assert.False(ProtectedLicenseProvider.IsActivated);
            Assert.Equal(ProtectedLicenseProvider.RuntimeEnvironment.AssemblyLocation.HDD, ProtectedLicenseProvider.RuntimeGuard.GuardState.GetCurrent().GetLocation());
        }

        [Fact]
        public void FrameworkSignatureVerifiesThroughKeyXml()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                RSAParameters key = rsa.ExportParameters(false);
                // Only the public modulus and exponent go into the XML. The element names come
                // from the string table.
                string xml = "<RSAKeyValue>" + Element(9354, key.Modulus) + Element(9372, key.Exponent) + "</RSAKeyValue>";
                ProtectedLicenseProvider.XmlRsaProvider provider = ProtectedLicenseProvider.O1iWAx74Vm(xml, 2048);
                byte[] data = Encoding.UTF8.GetBytes("license data");
                // The framework signs with PKCS#1 v1.5 padding over an MD5 digest, so
                // StringResolver.Lookup must produce the same digest for verification to pass.
                byte[] signature = rsa.SignData(data, "MD5");

                Assert.True(ProtectedLicenseProvider.UV3Wo3S8Hr(provider, data, signature));
                // One bit of the data is flipped, then restored before one bit of the signature is
                // flipped, and each case must fail.
                data[3] ^= 1;
                Assert.False(ProtectedLicenseProvider.UV3Wo3S8Hr(provider, data, signature));
                data[3] ^= 1;
                signature[100] ^= 1;
                Assert.False(ProtectedLicenseProvider.UV3Wo3S8Hr(provider, data, signature));
            }
        }

        private static string Element(int name, byte[] value)
        {
            string tag = StringResolver.StringTable.Get(name);
            return "<" + tag + ">" + Convert.ToBase64String(value) + "</" + tag + ">";
        }

        [Fact]
        public void VerifySignatureRules()
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048))
            {
                ProtectedLicenseProvider.XmlRsaProvider provider = new ProtectedLicenseProvider.XmlRsaProvider(2048);
                // With the private parameters imported, a changed block can be turned back into a
                // signature through PrivateTransform and then checked.
                provider.ImportParameters(rsa.ExportParameters(true));
                byte[] data = Encoding.UTF8.GetBytes("license data");
                byte[] hash = StringResolver.Lookup.ComputeHash(data);
                // For a 2048-bit key the block is 256 bytes: 0x00, 0x01, filler, a zero separator
                // at 221, the 18-byte prefix from 222 and the 16-byte digest from 240.
                byte[] block = provider.PublicTransform(rsa.SignData(data, "MD5"));
                Func<int, byte, bool> verifyChanged = (index, value) =>
                {
                    byte[] changed = (byte[])block.Clone();
                    changed[index] = value;
                    return provider.VerifySignature(hash, provider.PrivateTransform(changed));
                };

                // Writing zero to byte 0 must still verify, so the block already starts with zero.
                Assert.True(verifyChanged(0, 0));
                // A 255-byte signature, one short of the key's 256, is refused.
                Assert.False(provider.VerifySignature(hash, new byte[255]));
                // Byte 1 must be 1. The type value 2 is refused.
                Assert.False(verifyChanged(1, 2));
                // Every filler byte before the separator must be 0xFF.
                Assert.False(verifyChanged(100, 0xFE));
                // The separator moved: the digest block is then not 34 bytes long.
                Assert.False(verifyChanged(100, 0));
                // Offset 13 of the prefix must be 5, the rest must match the MD5 prefix.
                Assert.False(verifyChanged(222 + 13, 4));
                // A changed byte inside the fixed prefix, other than at offset 13, is refused.
                Assert.False(verifyChanged(222 + 5, 9));
                // The last byte belongs to the digest, so flipping it breaks the digest
                // comparison.
                Assert.False(verifyChanged(255, (byte)(block[255] ^ 1)));
            }
        }
    }
}
