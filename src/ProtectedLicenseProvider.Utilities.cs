/*
 * Builds machine-bound key strings for the license provider, and adds helpers that read assembly
 * metadata, find the running program's path and show messages. BuildLicenseKey and
 * BuildAlternateKey each produce six four-hex-digit groups joined by hyphens. A requested group
 * takes two bytes from one machine source. A skipped group after the first takes two bytes of the
 * UTF-16 form of the text built so far. When a stored key of at least 29 characters exists and
 * useStoredKey is set, ComposeKeySegments copies groups from it instead, filling skipped groups
 * the same way. Both builders run under SharedLock, and GetExecutablePath caches its first
 * successful result in executablePath.
 */
namespace Licensing
{
    internal partial class ProtectedLicenseProvider : global::System.ComponentModel.LicenseProvider
    {
        /// <summary>
        /// Maps a requested type to one string from the assembly: the six standard text attributes,
        /// System.Version for the assembly version, or AssemblyName for the simple name. Any other
        /// type returns "". A missing attribute also returns "", because index 0 of an empty array
        /// throws and is caught. Any other exception gives "" as well.
        /// </summary>
        private string GetAssemblyAttributeValue(global::System.Reflection.Assembly assembly, global::System.Type attributeType)
        {
            try
            {
                if (attributeType == typeof(global::System.Reflection.AssemblyCompanyAttribute))
                {
                    // The cast cannot fail, because GetCustomAttributes only returns attributes of
                    // the requested type.
                    global::System.Reflection.AssemblyCompanyAttribute attribute = (global::System.Reflection.AssemblyCompanyAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return attribute.Company.ToString();
                }

                if (attributeType == typeof(global::System.Reflection.AssemblyCopyrightAttribute))
                {
                    global::System.Reflection.AssemblyCopyrightAttribute attribute = (global::System.Reflection.AssemblyCopyrightAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return attribute.Copyright.ToString();
                }

                if (attributeType == typeof(global::System.Reflection.AssemblyDescriptionAttribute))
                {
                    global::System.Reflection.AssemblyDescriptionAttribute attribute = (global::System.Reflection.AssemblyDescriptionAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return attribute.Description.ToString();
                }

                if (attributeType == typeof(global::System.Reflection.AssemblyProductAttribute))
                {
                    global::System.Reflection.AssemblyProductAttribute attribute = (global::System.Reflection.AssemblyProductAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return attribute.Product.ToString();
                }

                if (attributeType == typeof(global::System.Reflection.AssemblyTitleAttribute))
                {
                    global::System.Reflection.AssemblyTitleAttribute attribute = (global::System.Reflection.AssemblyTitleAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return attribute.Title.ToString();
                }

                if (attributeType == typeof(global::System.Reflection.AssemblyTrademarkAttribute))
                {
                    global::System.Reflection.AssemblyTrademarkAttribute attribute = (global::System.Reflection.AssemblyTrademarkAttribute)assembly.GetCustomAttributes(attributeType, false)[0];
                    return attribute.Trademark.ToString();
                }

                if (attributeType == typeof(global::System.Version))
                {
                    global::System.Version version = assembly.GetName().Version;
                    // Only an unset version, 0.0.0.0, gives ""; 1.0.0.0 stays whole.
                    return version == new global::System.Version(0, 0, 0, 0) ? "" : version.ToString().Replace("(unspecified)", "");
                }

                // Returns only the simple name, without version, culture or key token.
                if (attributeType == typeof(global::System.Reflection.AssemblyName))
                {
                    return assembly.GetName().Name;
                }
            }
            catch
            {
                return "";
            }

            return "";
        }
        /// <summary>
        /// Shows a message through a handler type if this assembly has one, and otherwise through a
        /// standard message box. Every exception is swallowed, so callers never see a failure from
        /// here.
        /// </summary>
        internal static void ShowMessage(string message)
        {
            try
            {
                try
                {
                    // Scans every type in this assembly for an attribute with a fixed full name.
                    // The first match receives the message through a static member with a fixed
                    // name, invoked with a null target, and the method returns without showing a
                    // message box.
                    global::System.Type[] types = global::System.Reflection.Assembly.GetExecutingAssembly().GetTypes();
                    for (int i = 0; i < types.Length; i++)
                    {
                        foreach (global::System.Object attribute in types[i].GetCustomAttributes(false))
                        {
                            if (attribute.GetType().FullName == "LwkX6Dbr1DuGnN5mnh.tLMQe16Typ8BFUNJ3d")
                            {
                                types[i].InvokeMember("oJIlFaurio2rEnGhPUm", global::System.Reflection.BindingFlags.InvokeMethod, null, null, new System.Object[] { message });
                                return;
                            }
                        }
                    }
                }
                catch (global::System.Exception)
                {
                }

                // Reached when no matching type exists or when the scan or the call throws.
                try
                {
                    global::System.Windows.Forms.MessageBox.Show(message);
                }
                catch (global::System.Exception)
                {
                    // ReportError has an empty body, so a failing message box ends here with no
                    // output.
                    ReportError("MessageBox.Show<br/>" + message + "<br/>This error is probably the result of code patching or other code manipulation.<br/>Please make sure the application is not altered.");
                }
            }
            catch (global::System.Exception)
            {
            }
        }

        /// <summary>
        /// Has an empty body, so callers get no output and no exception from it.
        /// </summary>
        internal static void ReportError(string notShown)
        {
        }

        /// <summary>
        /// Gives the running program's path. The entry assembly's code base is used when there is
        /// one. Without an entry assembly, the process module file name is used, and the executing
        /// assembly's code base is the last resort.
        /// </summary>
        private static string GetExecutablePath()
        {
            try
            {
                // The path is worked out once and kept in executablePath, and later calls return
                // it. A failure returns "" without storing anything, so the next call tries again.
                if (executablePath == null)
                {
                    // GetEntryAssembly can be null, for example when managed code is loaded by an
                    // unmanaged host.
                    global::System.Reflection.Assembly entryAssembly = global::System.Reflection.Assembly.GetEntryAssembly();
                    if (entryAssembly == null)
                    {
                        try
                        {
                            // The buffer is sized to 260 characters. The returned name is
                            // normalized to a full path by GetFullPath.
                            global::System.Text.StringBuilder buffer = new global::System.Text.StringBuilder(0x104);
                            GetModuleFileName(global::System.IntPtr.Zero, buffer, buffer.Capacity);
                            executablePath = global::System.IO.Path.GetFullPath(buffer.ToString());
                        }
                        catch
                        {
                            // entryAssembly is null here; this code is compiled into the
                            // program, so the executing assembly is the program's.
                            string fallbackCodeBase = global::System.Reflection.Assembly.GetExecutingAssembly().EscapedCodeBase;
                            // The Uri constructor throws on text that is not an absolute URI. The
                            // outer catch turns that into "".
                            global::System.Uri fallbackUri = new global::System.Uri(fallbackCodeBase);
                            if (fallbackUri.Scheme == "file")
                            {
                                executablePath = UriToLocalPath(fallbackCodeBase);
                            }
                            else
                            {
                                executablePath = fallbackUri.ToString();
                            }
                        }
                    }
                    else
                    {
                        string codeBase = entryAssembly.EscapedCodeBase;
                        global::System.Uri codeBaseUri = new global::System.Uri(codeBase);
                        // A file: URI becomes a local path. Other schemes, such as a web code
                        // base, keep the URI text.
                        if (codeBaseUri.Scheme == "file")
                        {
                            executablePath = UriToLocalPath(codeBase);
                        }
                        else
                        {
                            executablePath = codeBaseUri.ToString();
                        }
                    }
                }

                return executablePath;
            }
            catch
            {
                return "";
            }
        }

        internal static string UriToLocalPath(string uriString)
        {
            // Throws on text that is not an absolute URI. The callers in this file catch that.
            global::System.Uri uri = new global::System.Uri(uriString);
            // LocalPath turns the URI into a platform path but leaves out the fragment, the text
            // from '#' on. Appending Fragment keeps that text in the result.
            return uri.LocalPath + uri.Fragment;
        }
        /// <summary>
        /// Builds a 29-character key of six groups separated by hyphens. Each flag chooses whether
        /// its group comes from a machine source or from fill bytes. The lock keeps reads of
        /// storedMachineKey and the source calls from interleaving with other holders of
        /// SharedLock.
        /// </summary>
        internal static string BuildLicenseKey(bool useSegment2, bool useSegment3, bool useSegment4, bool useSegment5, bool useSegment1, bool useSegment6, bool useStoredKey)
        {
            lock (SharedLock)
            {
                // 29 is the length of six four-character groups plus five separators, the exact
                // layout ComposeKeySegments reads.
                if (useStoredKey && storedMachineKey != null && storedMachineKey.Length >= 29) return ComposeKeySegments(storedMachineKey, useSegment2, useSegment3, useSegment4, useSegment5, useSegment1, useSegment6);
                string key = "";
                if (useSegment1)
                {
                    // In UTF-16, bytes 3 and 11 are the high bytes of the second and sixth
                    // characters. The source therefore needs at least six characters, or indexing
                    // throws out of the lock. For characters below U+0100 both bytes are 00.
                    byte[] segment1Bytes = System.Text.Encoding.Unicode.GetBytes(MachineNameSource());
                    key = segment1Bytes[3].ToString("X2");
                    key += segment1Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    // A skipped first group is the literal XXXX, because there is no earlier text
                    // to take fill bytes from.
                    key = "XXXX-";
                }

                if (useSegment2)
                {
                    byte[] segment2Bytes = System.Text.Encoding.Unicode.GetBytes(ProcessorCountSource());
                    key += segment2Bytes[3].ToString("X2");
                    key += segment2Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    // A skipped group takes two bytes of the key so far. With the key "XXXX-",
                    // bytes 6 and 7 are 0x58 and 0x00, the fourth 'X', giving "5800-".
                    byte[] fillBytes2 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes2[6].ToString("X2");
                    key += fillBytes2[7].ToString("X2") + "-";
                }

                if (useSegment3)
                {
                    byte[] segment3Bytes = System.Text.Encoding.Unicode.GetBytes(OperatingSystemSource());
                    key += segment3Bytes[3].ToString("X2");
                    key += segment3Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    // Byte 15 is the high byte of the eighth character, and byte 7 is the high
                    // byte of the fourth. After "XXXX-5800-" both are 0x00, giving "0000-". The
                    // key has ten characters here, so both indexes are in range.
                    byte[] fillBytes3 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes3[15].ToString("X2");
                    key += fillBytes3[7].ToString("X2") + "-";
                }

                if (useSegment4)
                {
                    byte[] segment4Bytes = System.Text.Encoding.Unicode.GetBytes(UserDomainSource());
                    key += segment4Bytes[3].ToString("X2");
                    key += segment4Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    // The key is at least 15 characters long here, so bytes 2 and 14 always exist.
                    byte[] fillBytes4 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes4[2].ToString("X2");
                    key += fillBytes4[14].ToString("X2") + "-";
                }

                if (useSegment5)
                {
                    byte[] segment5Bytes = System.Text.Encoding.Unicode.GetBytes(UserNameSource());
                    key += segment5Bytes[3].ToString("X2");
                    key += segment5Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    byte[] fillBytes5 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes5[1].ToString("X2");
                    key += fillBytes5[9].ToString("X2") + "-";
                }

                if (useSegment6)
                {
                    byte[] segment6Bytes = System.Text.Encoding.Unicode.GetBytes(SystemDriveSource());
                    key += segment6Bytes[3].ToString("X2");
                    // The last group has no trailing hyphen, which keeps the full key at 29
                    // characters.
                    key += segment6Bytes[11].ToString("X2");
                }
                else
                {
                    byte[] fillBytes6 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes6[6].ToString("X2");
                    key += fillBytes6[8].ToString("X2");
                }

                return key;
            }
        }

        internal static string GetProviderName()
        {
            // A constant; nothing is looked up.
            return "76DE-5852-36B4-1C14-3187F";
        }

        internal static string GetPlatformName()
        {
            return "1C14";
        }

        /// <summary>
        /// Because GetPlatformName returns "1C14", the comparison holds and the alternate builder
        /// runs. Both branches pass useStoredKey as true, so a long enough stored key wins over
        /// live sources.
        /// </summary>
        internal static string BuildKeyForPlatform(bool useSegment2, bool useSegment3, bool useSegment4, bool useSegment5, bool useSegment1, bool useSegment6)
        {
            if (GetPlatformName() == "1C14") return BuildAlternateKey(useSegment2, useSegment3, useSegment4, useSegment5, useSegment1, useSegment6, true);
            return BuildLicenseKey(useSegment2, useSegment3, useSegment4, useSegment5, useSegment1, useSegment6, true);
        }

        internal static string BuildAlternateKey(bool useSegment2, bool useSegment3, bool useSegment4, bool useSegment5, bool useSegment1, bool useSegment6, bool useStoredKey)
        {
            lock (SharedLock)
            {
                // Same layout as BuildLicenseKey, but the stored key comes from
                // storedAlternateMachineKey and the fifth group from NetworkAddressSource instead of
                // UserNameSource. Everything else must stay in step between the two builders.
                if (useStoredKey && storedAlternateMachineKey != null && storedAlternateMachineKey.Length >= 29) return ComposeKeySegments(storedAlternateMachineKey, useSegment2, useSegment3, useSegment4, useSegment5, useSegment1, useSegment6);
                string key = "";
                if (useSegment1)
                {
                    byte[] segment1Bytes = System.Text.Encoding.Unicode.GetBytes(MachineNameSource());
                    key = segment1Bytes[3].ToString("X2");
                    key += segment1Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    key = "XXXX-";
                }

                if (useSegment2)
                {
                    byte[] segment2Bytes = System.Text.Encoding.Unicode.GetBytes(ProcessorCountSource());
                    key += segment2Bytes[3].ToString("X2");
                    key += segment2Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    byte[] fillBytes2 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes2[6].ToString("X2");
                    key += fillBytes2[7].ToString("X2") + "-";
                }

                if (useSegment3)
                {
                    byte[] segment3Bytes = System.Text.Encoding.Unicode.GetBytes(OperatingSystemSource());
                    key += segment3Bytes[3].ToString("X2");
                    key += segment3Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    byte[] fillBytes3 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes3[15].ToString("X2");
                    key += fillBytes3[7].ToString("X2") + "-";
                }

                if (useSegment4)
                {
                    byte[] segment4Bytes = System.Text.Encoding.Unicode.GetBytes(UserDomainSource());
                    key += segment4Bytes[3].ToString("X2");
                    key += segment4Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    byte[] fillBytes4 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes4[2].ToString("X2");
                    key += fillBytes4[14].ToString("X2") + "-";
                }

                if (useSegment5)
                {
                    // NetworkAddressSource must also give at least six characters, or the indexing
                    // throws.
                    byte[] segment5Bytes = System.Text.Encoding.Unicode.GetBytes(NetworkAddressSource());
                    key += segment5Bytes[3].ToString("X2");
                    key += segment5Bytes[11].ToString("X2") + "-";
                }
                else
                {
                    byte[] fillBytes5 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes5[1].ToString("X2");
                    key += fillBytes5[9].ToString("X2") + "-";
                }

                if (useSegment6)
                {
                    byte[] segment6Bytes = System.Text.Encoding.Unicode.GetBytes(SystemDriveSource());
                    key += segment6Bytes[3].ToString("X2");
                    key += segment6Bytes[11].ToString("X2");
                }
                else
                {
                    byte[] fillBytes6 = System.Text.Encoding.Unicode.GetBytes(key);
                    key += fillBytes6[6].ToString("X2");
                    key += fillBytes6[8].ToString("X2");
                }

                return key;
            }
        }

        /// <summary>
        /// Rebuilds a key from a stored key. Each requested group is copied from offset 0, 5, 10,
        /// 15, 20 or 25, so the separator characters at 4, 9, 14, 19 and 24 are never read. Skipped
        /// groups use the same byte picks as the builders, applied to the output so far. A given
        /// flag mask therefore yields the same fill pattern whether the earlier groups came from a
        /// stored key or from live sources. Callers must pass at least 29 characters.
        /// </summary>
        internal static string ComposeKeySegments(string storedKey, bool useSegment2, bool useSegment3, bool useSegment4, bool useSegment5, bool useSegment1, bool useSegment6)
        {
            string key = "";
            if (useSegment1)
            {
                key = storedKey.Substring(0, 4) + "-";
            }
            else
            {
                key = "XXXX-";
            }

            if (useSegment2)
            {
                key = key + storedKey.Substring(5, 4) + "-";
            }
            else
            {
                // Fill bytes come from the key being built, not from storedKey, matching both
                // builders.
                byte[] fillBytes2 = System.Text.Encoding.Unicode.GetBytes(key);
                key += fillBytes2[6].ToString("X2");
                key += fillBytes2[7].ToString("X2") + "-";
            }

            if (useSegment3)
            {
                key = key + storedKey.Substring(10, 4) + "-";
            }
            else
            {
                byte[] fillBytes3 = System.Text.Encoding.Unicode.GetBytes(key);
                key += fillBytes3[15].ToString("X2");
                key += fillBytes3[7].ToString("X2") + "-";
            }

            if (useSegment4)
            {
                key = key + storedKey.Substring(15, 4) + "-";
            }
            else
            {
                byte[] fillBytes4 = System.Text.Encoding.Unicode.GetBytes(key);
                key += fillBytes4[2].ToString("X2");
                key += fillBytes4[14].ToString("X2") + "-";
            }

            if (useSegment5)
            {
                key = key + storedKey.Substring(20, 4) + "-";
            }
            else
            {
                byte[] fillBytes5 = System.Text.Encoding.Unicode.GetBytes(key);
                key += fillBytes5[1].ToString("X2");
                key += fillBytes5[9].ToString("X2") + "-";
            }

            if (useSegment6)
            {
                // Offset 25 with length 4 reads through index 28. A shorter storedKey makes
                // Substring throw.
                key = key + storedKey.Substring(25, 4);
            }
            else
            {
                byte[] fillBytes6 = System.Text.Encoding.Unicode.GetBytes(key);
                key += fillBytes6[6].ToString("X2");
                key += fillBytes6[8].ToString("X2");
            }

            return key;
        }
    }
}
