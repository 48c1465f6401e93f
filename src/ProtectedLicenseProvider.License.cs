/*
 * Decides whether a type may be used by reading License.lic once per process, verifying its
 * signature and handing out a license bound to the machine key. The first call to ValidateLicense
 * fills the shared static fields, and later calls only read IsActivated. Once activated, it starts
 * the timed checks before returning. Signatures are checked by XmlRsaProvider, which loads an RSA
 * public key from XML into LargeInteger values and compares a padded block against a digest from
 * StringResolver.Lookup.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.IO;
using System.Numerics;
using System.Reflection;
using System.Xml;

namespace Licensing
{
    internal partial class ProtectedLicenseProvider : LicenseProvider
    {
        /// <summary>
        /// FormatUsageMessage turns this name into the full path, here and in the tests.
        /// </summary>
        internal const string LicenseFileName = "License.lic";

        /// <summary>
        /// The parameters after allowExceptions are passed as false, "" or null by every caller
        /// and change nothing.
        /// </summary>
        private License ValidateLicense(LicenseContext context, Type type, object instance, bool allowExceptions, bool flag1, bool flag2, bool flag3, string text1, string text2, object data, bool flag4, bool flag5, bool flag6)
        {
            InitializeOnce();
            // The flag is set before any work, so a read that throws is not retried on the next
            // call. The tests clear it by reflection to force a fresh read.
            if (!IsLicenseChecked)
            {
                IsLicenseChecked = true;
                ProductName = GetAssemblyAttributeValue(type.Assembly, typeof(AssemblyProductAttribute));
                ProductVersion = GetAssemblyAttributeValue(type.Assembly, typeof(Version));
                MachineId = BuildKeyForPlatform(true, true, true, true, true, true);
                LicenseFilePath = FormatUsageMessage(LicenseFileName);
                // Without the file, the location is left as it was and VerifySignature still runs
                // on whatever LicenseFileBytes holds. The test without a file expects a refusal.
                if (File.Exists(LicenseFilePath))
                {
                    LicenseFileBytes = File.ReadAllBytes(LicenseFilePath);
                    IsLicenseFileLoaded = true;
                    RuntimeGuard.GuardState.GetCurrent().Location = RuntimeEnvironment.AssemblyLocation.HDD;
                    RuntimeGuard.GuardState.GetCurrent().LicenseData = LicenseFileBytes;
                }
                CurrentActivation = new ActivationState();
                IsActivated = CurrentActivation.VerifySignature(LicenseFileBytes);
            }
            // StartChecks runs on every successful validation, not only the first.
            if (IsActivated)
            {
                StartChecks(type);
                return new ProviderLicense(this, MachineId);
            }
            // A refusal throws only when the caller allows exceptions. Otherwise null is the
            // refusal.
            if (allowExceptions)
            {
                throw new LicenseException(type, instance, FormatErrorMessage(LicenseFileName));
            }
            return null;
        }

        /// <summary>
        /// At design time the folder of this assembly as the designer resolves it; otherwise the
        /// folder of the running program.
        /// </summary>
        private static string GetLicenseDirectory(LicenseContext context)
        {
            // The program's folder is also used at design time when the designer offers no type
            // resolution service.
            if (context != null && context.UsageMode == LicenseUsageMode.Designtime)
            {
                ITypeResolutionService resolver = (ITypeResolutionService)context.GetService(typeof(ITypeResolutionService));
                if (resolver != null)
                {
                    return Path.GetDirectoryName(resolver.GetPathOfAssembly(typeof(ProtectedLicenseProvider).Assembly.GetName()));
                }
            }
            return Path.GetDirectoryName(GetExecutablePath());
        }

        /// <summary>
        /// The test builds the XML from the public Modulus and Exponent of a framework key and
        /// passes 2048 as the size.
        /// </summary>
        internal static XmlRsaProvider O1iWAx74Vm(string xml, int bits)
        {
            XmlRsaProvider provider = new XmlRsaProvider(bits);
            provider.FromXmlString(xml);
            return provider;
        }

        /// <summary>
        /// The test shows that changing one bit of either the data or the signature makes this
        /// return false.
        /// </summary>
        internal static bool UV3Wo3S8Hr(XmlRsaProvider provider, byte[] data, byte[] signature)
        {
            return provider.VerifySignature(StringResolver.Lookup.ComputeHash(data), signature);
        }

        /// <summary>
        /// An unsigned big-endian integer; the arithmetic is BigInteger's.
        /// </summary>
        internal class LargeInteger
        {
            private readonly BigInteger value;

            /// <summary>
            /// Example: big-endian {0x01, 0x00} becomes {0x00, 0x01, 0x00}, which is 256. Without
            /// the trailing zero, a top byte of 0x80 or more would read as negative.
            /// </summary>
            internal LargeInteger(byte[] bigEndian)
            {
                // BigInteger reads little-endian two's complement, so the bytes are reversed and a
                // zero sign byte is appended.
                byte[] littleEndian = new byte[bigEndian.Length + 1];
                for (int i = 0; i < bigEndian.Length; i++)
                {
                    littleEndian[i] = bigEndian[bigEndian.Length - 1 - i];
                }
                value = new BigInteger(littleEndian);
            }

            private LargeInteger(BigInteger value)
            {
                this.value = value;
            }

            /// <summary>
            /// Drops the sign byte BigInteger adds when the top bit is set, then reverses the
            /// bytes. So 256 gives back {0x01, 0x00}. Leading zero bytes of the original input are
            /// not restored, so a fixed width needs PadToLength.
            /// </summary>
            internal byte[] ToByteArray()
            {
                byte[] bytes = value.ToByteArray();
                int length = bytes.Length > 1 && bytes[bytes.Length - 1] == 0 ? bytes.Length - 1 : bytes.Length;
                byte[] bigEndian = new byte[length];
                for (int i = 0; i < length; i++)
                {
                    bigEndian[i] = bytes[length - 1 - i];
                }
                return bigEndian;
            }

            /// <summary>
            /// All values are non-negative by construction, so the result lies in [0, modulus). A
            /// zero modulus makes BigInteger.ModPow throw.
            /// </summary>
            internal LargeInteger ModPow(LargeInteger exponent, LargeInteger modulus)
            {
                return new LargeInteger(BigInteger.ModPow(value, exponent.value, modulus.value));
            }

            public static bool operator >=(LargeInteger left, LargeInteger right)
            {
                return left.value >= right.value;
            }

            public static bool operator <=(LargeInteger left, LargeInteger right)
            {
                return left.value <= right.value;
            }
        }

        internal partial class XmlRsaProvider
        {
            static XmlRsaProvider()
            {
                // The PKCS#1 v1.5 DigestInfo prefix for a 16-byte MD5 digest, with the 5 at offset
                // 13 held as 0: VerifySignature checks that byte on its own and zeroes it.
                Sha1DigestInfo = new byte[] { 0x30, 0x20, 0x30, 0x0C, 0x06, 0x08, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x02, 0x00, 0x05, 0x00, 0x04, 0x10 };
            }

            /// <summary>
            /// A name that does not match leaves the parameter untouched and returns false, so a
            /// caller can try each expected element name in turn.
            /// </summary>
            private bool TryReadParameter(XmlTextReader reader, string name, string expectedName, ref LargeInteger parameter)
            {
                if (name != expectedName)
                {
                    return false;
                }
                parameter = new LargeInteger(Convert.FromBase64String(reader.ReadString()));
                return true;
            }

            /// <summary>
            /// Right-aligns the data in a zero-filled array: 3 bytes into length 5 gives two
            /// leading zeros. Data longer than the length makes Array.Copy throw.
            /// </summary>
            private static byte[] PadToLength(byte[] data, int length)
            {
                byte[] padded = new byte[length];
                Array.Copy(data, 0, padded, length - data.Length, data.Length);
                return padded;
            }

            /// <summary>
            /// A count of zero returns true. Offsets that run past either array throw instead of
            /// returning false.
            /// </summary>
            private static bool CompareBytes(byte[] first, int firstOffset, byte[] second, int secondOffset, int count)
            {
                for (int i = 0; i < count; i++)
                {
                    if (first[firstOffset + i] != second[secondOffset + i])
                    {
                        return false;
                    }
                }
                return true;
            }
        }
    }
}
