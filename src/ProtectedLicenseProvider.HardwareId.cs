using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;

namespace Licensing
{
    internal partial class ProtectedLicenseProvider : System.ComponentModel.LicenseProvider
    {
        // The seven sources of the hardware ID groups. The builders read the high bytes of
        // characters 1 and 5 of each, so every source is passed through SourceHash.

        private static string MachineNameSource()
        {
            return SourceHash(Environment.MachineName);
        }

        private static string ProcessorCountSource()
        {
            return SourceHash(Environment.ProcessorCount.ToString());
        }

        private static string OperatingSystemSource()
        {
            return SourceHash(Environment.OSVersion.ToString());
        }

        private static string UserDomainSource()
        {
            return SourceHash(Environment.UserDomainName);
        }

        private static string UserNameSource()
        {
            return SourceHash(Environment.UserName);
        }

        /// <summary>
        /// The physical address of the first network adapter that is not the loopback one.
        /// </summary>
        private static string NetworkAddressSource()
        {
            string address = "";
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    address = adapter.GetPhysicalAddress().ToString();
                    break;
                }
            }
            return SourceHash(address);
        }

        /// <summary>
        /// The root of the drive that holds the framework, the system drive.
        /// </summary>
        private static string SystemDriveSource()
        {
            return SourceHash(Path.GetPathRoot(typeof(object).Assembly.Location));
        }

        /// <summary>
        /// The MD5 hash of the value as 8 characters, two hash bytes to a character, so that the
        /// high byte of every character depends on the value.
        /// </summary>
        private static string SourceHash(string value)
        {
            byte[] hash = StringResolver.Lookup.ComputeHash(Encoding.Unicode.GetBytes(value));
            char[] characters = new char[hash.Length / 2];
            for (int i = 0; i < characters.Length; i++)
            {
                characters[i] = (char)(hash[2 * i] << 8 | hash[2 * i + 1]);
            }
            return new string(characters);
        }
    }
}
