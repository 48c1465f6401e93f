/*
 * Stores license data for the provider in three parts: a table of key strings, a CheckState
 * record, and an ActivationState of settings with a signature check. The PlaceholderTokens static
 * constructor fills the key strings that CheckState uses both to write and to read its fields.
 * WriteEncrypted joins twelve key/value pairs into one string, encrypts its UTF-16 bytes in CBC
 * mode and returns Base64; ReadEncrypted reverses each step and assigns the fields it recognises.
 * A string written with one key and IV can only be read back with the same key and IV.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Data;
using System.IO;
using System.Management;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Web.Services.Protocols;
using System.Windows.Forms;

namespace Licensing
{
	internal partial class ProtectedLicenseProvider : LicenseProvider
	{
		internal partial class PlaceholderTokens
		{
			/// <summary>
			/// Runs once, before the first use of any PlaceholderTokens member, and loads every key
			/// from the string table by index; CheckState compares against these fields, so they
			/// are set before any read or write can use them.
			/// </summary>
			static PlaceholderTokens()
			{
				KeyVersion = StringResolver.StringTable.P8ggVKuwd(3270);
				KeyProductName = StringResolver.StringTable.P8ggVKuwd(3316);
				KeyLicenseId = StringResolver.StringTable.P8ggVKuwd(3332);
				KeyLicenseType = StringResolver.StringTable.P8ggVKuwd(3382);
				KeyUserName = StringResolver.StringTable.P8ggVKuwd(3422);
				KeyHostName = StringResolver.StringTable.P8ggVKuwd(3460);
				KeyMachineId = StringResolver.StringTable.P8ggVKuwd(3492);
				KeyOperatingSystem = StringResolver.StringTable.P8ggVKuwd(3530);
				x0RindncUd = StringResolver.StringTable.P8ggVKuwd(3572);
				KeyDeviceName = StringResolver.StringTable.P8ggVKuwd(3614);
				x7yiSOlsnd = StringResolver.StringTable.P8ggVKuwd(3652);
				KeyLanguage = StringResolver.StringTable.P8ggVKuwd(3690);
				KeyRegion = StringResolver.StringTable.P8ggVKuwd(3736);
				KeyStorageFolder = StringResolver.StringTable.P8ggVKuwd(3770);
				KeyLastSeen = StringResolver.StringTable.P8ggVKuwd(3832);
				KeyNonce = StringResolver.StringTable.P8ggVKuwd(3864);
				KeySalt = StringResolver.StringTable.P8ggVKuwd(3890);
				KeyHash = StringResolver.StringTable.P8ggVKuwd(3920);
				KeySignature = StringResolver.StringTable.P8ggVKuwd(3944);
				KeyChecksum = StringResolver.StringTable.P8ggVKuwd(3982);
				R1Ciom0QnF = StringResolver.StringTable.P8ggVKuwd(4014);
				KeyModules = StringResolver.StringTable.P8ggVKuwd(4056);
				KeyNotes = StringResolver.StringTable.P8ggVKuwd(4092);
				KeyCreatedBy = StringResolver.StringTable.P8ggVKuwd(4130);
				KeyUpdatedOn = StringResolver.StringTable.P8ggVKuwd(4164);
				KeyRevision = StringResolver.StringTable.P8ggVKuwd(4200);
				KeyMaxUsers = StringResolver.StringTable.P8ggVKuwd(4228);
				KeyMaxDevices = StringResolver.StringTable.P8ggVKuwd(4234);
				KeyEdition = StringResolver.StringTable.P8ggVKuwd(4240);
				KeyTrialDays = StringResolver.StringTable.P8ggVKuwd(4246);
				KeySerialNumber = StringResolver.StringTable.P8ggVKuwd(4252);
				KeyIssuedOn = StringResolver.StringTable.P8ggVKuwd(4258);
				KeyLastVerified = StringResolver.StringTable.P8ggVKuwd(4264);
				KeyCustomerName = StringResolver.StringTable.P8ggVKuwd(4270);
				KeyExpiresOn = StringResolver.StringTable.P8ggVKuwd(4276);
				KeyIsActive = StringResolver.StringTable.P8ggVKuwd(4282);
				KeyCompanyName = StringResolver.StringTable.P8ggVKuwd(4288);
				KeyProductCode = StringResolver.StringTable.P8ggVKuwd(4294);
				KeyTimeZone = StringResolver.StringTable.P8ggVKuwd(4300);
				KeyUtcOffset = StringResolver.StringTable.P8ggVKuwd(4308);
			}
		}

		internal class CheckState
		{
			/// <summary>
			/// Fields this constructor does not set keep their zero defaults (MaxUsers, MaxDevices,
			/// TrialDays, SerialNumber), and ExpiresOn starts at 1 January 1700; ReadEncrypted
			/// leaves any of these unchanged when its data has no matching key.
			/// </summary>
			public CheckState()
			{
				IssuedOn = DateTime.Now;
				LastVerified = DateTime.Now;
				ExpiresOn = new DateTime(1700, 1, 1);
				Edition = 1;
				CustomerName = "";
				IsActive = true;
				CompanyName = "";
				ProductCode = "";
				serialBuffer = "";
			}

			/// <summary>
			/// Base64 decoding and decryption happen outside the try, so malformed Base64, a wrong
			/// key or bad padding throws to the caller; only failures while parsing the fields
			/// return false.
			/// </summary>
			internal bool ReadEncrypted(string data, byte[] key, byte[] iv)
			{
				byte[] array = Convert.FromBase64String(data);
				SymmetricAlgorithm symmetricAlgorithm = StringResolver.StringTable.UgoYdyJSd();
				symmetricAlgorithm.Mode = CipherMode.CBC;
				ICryptoTransform transform = symmetricAlgorithm.CreateDecryptor(key, iv);
				MemoryStream memoryStream = new MemoryStream();
				CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
				cryptoStream.Write(array, 0, array.Length);
				// FlushFinalBlock processes the last block and removes its padding; without it,
				// ToArray would miss the tail of the plaintext.
				cryptoStream.FlushFinalBlock();
				byte[] array2 = memoryStream.ToArray();
				memoryStream.Close();
				cryptoStream.Close();
				// Decodes as UTF-16 to match the Encoding.Unicode bytes that WriteEncrypted
				// encrypts.
				data = Encoding.Unicode.GetString(array2, 0, array2.Length);
				string[] array3;
				int num;
				try
				{
					array3 = data.Split('|');
					// Entries are read as key/value pairs, so 5 parts give 2 pairs and the fifth
					// part is ignored; unknown keys are skipped, and for a repeated key the last
					// value wins.
					for (num = 0; num < array3.Length / 2; num++)
					{
						if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyMaxUsers)
						{
							// ParseInt throws on a non-numeric value, and the catch then returns
							// false, but any fields assigned earlier in the loop keep their new
							// values.
							MaxUsers = ParseInt(array3[num * 2 + 1]);
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyMaxDevices)
						{
							MaxDevices = ParseInt(array3[num * 2 + 1]);
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyEdition)
						{
							Edition = ParseInt(array3[num * 2 + 1]);
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyTrialDays)
						{
							TrialDays = ParseInt(array3[num * 2 + 1]);
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeySerialNumber)
						{
							SerialNumber = ParseULong(array3[num * 2 + 1]);
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyIssuedOn)
						{
							IssuedOn = ParseDate(array3[num * 2 + 1]);
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyLastVerified)
						{
							LastVerified = ParseDate(array3[num * 2 + 1]);
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyExpiresOn)
						{
							ExpiresOn = ParseDate(array3[num * 2 + 1]);
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyIsActive)
						{
							IsActive = ParseBool(array3[num * 2 + 1]);
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyCustomerName)
						{
							CustomerName = array3[num * 2 + 1];
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyCompanyName)
						{
							CompanyName = array3[num * 2 + 1];
						}
						else if (array3[num * 2] == ProtectedLicenseProvider.PlaceholderTokens.KeyProductCode)
						{
							ProductCode = array3[num * 2 + 1];
						}
					}
				}
				catch
				{
					// Returning false does not undo the fields already assigned, so the object can
					// hold a mix of old and new values.
					return false;
				}
				return true;
			}

			/// <summary>
			/// Only an exact match with table entry 426 gives true; any other string, including
			/// null, gives false. AppendValue writes that same entry for true.
			/// </summary>
			internal bool ParseBool(string value)
			{
				if (value == StringResolver.StringTable.P8ggVKuwd(426))
				{
					return true;
				}
				return false;
			}

			/// <summary>
			/// Convert.ToInt32 returns 0 for null, and throws FormatException for text that is not
			/// a number and OverflowException for one outside the int range.
			/// </summary>
			internal int ParseInt(string value)
			{
				return Convert.ToInt32(value);
			}

			/// <summary>
			/// A negative number or one above ulong.MaxValue throws OverflowException, which
			/// ReadEncrypted turns into false.
			/// </summary>
			internal ulong ParseULong(string value)
			{
				return Convert.ToUInt64(value);
			}

			/// <summary>
			/// Reads the date by fixed position: "202403151230" gives year 2024, month 03, day 15,
			/// hour 12, minute 30. An 8-character input uses table entries 4314 and 426 for hour
			/// and minute.
			/// </summary>
			internal DateTime ParseDate(string input)
			{
				string value = input.Substring(0, 4);
				string value2 = input.Substring(4, 2);
				string value3 = input.Substring(6, 2);
				string text = StringResolver.StringTable.P8ggVKuwd(4314);
				string text2 = StringResolver.StringTable.P8ggVKuwd(426);
				// Input shorter than 8 characters, or 9 to 11 characters long, throws
				// ArgumentOutOfRangeException in Substring; seconds are always 0.
				if (input.Length > 8)
				{
					text = input.Substring(8, 2);
					text2 = input.Substring(10, 2);
				}
				// A value ending with table entry 4320 is built as UTC and converted to local
				// time; any other value is taken as unspecified local time.
				bool flag = input.EndsWith(StringResolver.StringTable.P8ggVKuwd(4320));
				if (flag)
				{
					return new DateTime(Convert.ToInt32(value), Convert.ToInt32(value2), Convert.ToInt32(value3), Convert.ToInt32(text), Convert.ToInt32(text2), 0, DateTimeKind.Utc).ToLocalTime();
				}
				return new DateTime(Convert.ToInt32(value), Convert.ToInt32(value2), Convert.ToInt32(value3), Convert.ToInt32(text), Convert.ToInt32(text2), 0);
			}

			/// <summary>
			/// Rebuilds serialBuffer from the start, so earlier calls leave nothing behind.
			/// ReadEncrypted matches by key, so the order of pairs here can change, but each key
			/// written must be one ReadEncrypted handles.
			/// </summary>
			internal string WriteEncrypted(byte[] key, byte[] iv)
			{
				serialBuffer = "";
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyMaxUsers);
				AppendValue(MaxUsers);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyMaxDevices);
				AppendValue(MaxDevices);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyEdition);
				AppendValue(Edition);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyTrialDays);
				AppendValue(TrialDays);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeySerialNumber);
				AppendValue(SerialNumber);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyIssuedOn);
				AppendValue(IssuedOn);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyLastVerified);
				AppendValue(LastVerified);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyExpiresOn);
				AppendValue(ExpiresOn);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyIsActive);
				AppendValue(IsActive);
				// The three string values are written as they are, so a value containing the
				// character ReadEncrypted splits on makes extra parts and shifts every later pair
				// out of alignment when read.
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyCustomerName);
				AppendValue(CustomerName);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyCompanyName);
				AppendValue(CompanyName);
				AppendKey(ProtectedLicenseProvider.PlaceholderTokens.KeyProductCode);
				AppendValue(ProductCode);
				// Encoding.Unicode has to match the decoding in ReadEncrypted, or the split keys
				// will not compare equal.
				byte[] bytes = Encoding.Unicode.GetBytes(serialBuffer);
				SymmetricAlgorithm symmetricAlgorithm = StringResolver.StringTable.UgoYdyJSd();
				symmetricAlgorithm.Mode = CipherMode.CBC;
				ICryptoTransform transform = symmetricAlgorithm.CreateEncryptor(key, iv);
				MemoryStream memoryStream = new MemoryStream();
				CryptoStream cryptoStream = new CryptoStream(memoryStream, transform, CryptoStreamMode.Write);
				cryptoStream.Write(bytes, 0, bytes.Length);
				cryptoStream.FlushFinalBlock();
				byte[] inArray = memoryStream.ToArray();
				memoryStream.Close();
				cryptoStream.Close();
				// serialBuffer ends up holding the Base64 result, not the plaintext, once this
				// returns.
				serialBuffer = Convert.ToBase64String(inArray);
				return serialBuffer;
			}

			/// <summary>
			/// A separator goes only before keys after the first, so the result looks like key,
			/// sep, value, sep, key, sep, value, with no leading separator.
			/// </summary>
			internal void AppendKey(string key)
			{
				if (serialBuffer.Length > 0)
				{
					serialBuffer += StringResolver.StringTable.P8ggVKuwd(4330);
				}
				serialBuffer += key;
			}

			/// <summary>
			/// Every value gets a separator before it, which pairs it with the key written just
			/// before. A value of any type not handled below throws.
			/// </summary>
			internal void AppendValue(object value)
			{
				serialBuffer += StringResolver.StringTable.P8ggVKuwd(4330);
				if (value is int)
				{
					serialBuffer += ((int)value).ToString();
					return;
				}
				if (value is DateTime)
				{
					ProtectedLicenseProvider.CheckState state = this;
					// Writes year, month, day, hour and minute with no seconds and no UTC marker;
					// ParseDate reads them back by fixed position (4 digits, then 2 each), so
					// these formats must give exactly those widths.
					state.serialBuffer = state.serialBuffer + ((DateTime)value).Year.ToString(StringResolver.StringTable.P8ggVKuwd(4336)) + ((DateTime)value).Month.ToString(StringResolver.StringTable.P8ggVKuwd(4344)) + ((DateTime)value).Day.ToString(StringResolver.StringTable.P8ggVKuwd(4344)) + ((DateTime)value).Hour.ToString(StringResolver.StringTable.P8ggVKuwd(4344)) + ((DateTime)value).Minute.ToString(StringResolver.StringTable.P8ggVKuwd(4344));
					return;
				}
				if (value is ulong)
				{
					serialBuffer += ((ulong)value).ToString();
					return;
				}
				if (value is string)
				{
					serialBuffer += value.ToString();
					return;
				}
				if (value is bool)
				{
					if ((bool)value)
					{
						serialBuffer += StringResolver.StringTable.P8ggVKuwd(426);
						return;
					}
					serialBuffer += StringResolver.StringTable.P8ggVKuwd(4314);
					return;
				}
				// Reached for null and for any type not checked above, such as long or double.
				throw new Exception(StringResolver.StringTable.P8ggVKuwd(4352));
			}

			internal DateTime IssuedOn;

			internal DateTime LastVerified;

			internal DateTime ExpiresOn;

			internal int MaxUsers;

			internal int MaxDevices;

			internal int Edition;

			internal ulong SerialNumber;

			internal int TrialDays;

			internal string CustomerName;

			internal bool IsActive;

			internal string CompanyName;

			internal string ProductCode;

			/// <summary>
			/// Shared by AppendKey, AppendValue and WriteEncrypted while a string is built;
			/// WriteEncrypted clears it at the start.
			/// </summary>
			private string serialBuffer;
		}

		internal partial class ActivationState
		{
			/// <summary>
			/// Bool and int fields not set here stay false or 0 (ShowNagScreen, TimeoutSeconds,
			/// AllowSplit and others); NextCheckDate is one day after construction.
			/// </summary>
			public ActivationState()
			{
				ProductName = "";
				Modules = new ArrayList();
				AllowOffline = true;
				CheckOnStartup = true;
				ServerUrl = "";
				BackupUrl = "";
				ShowSplash = true;
				ValidateChecksum = true;
				LicenseHolder = "";
				IsEnabled = true;
				DefaultLocale = StringResolver.StringTable.P8ggVKuwd(4388);
				GracePeriodDays = 28;
				StorageFolder = ProtectedLicenseProvider.PlaceholderTokens.KeyStorageFolder;
				RetryCount = 5;
				WarningDays = 31;
				NextCheckDate = DateTime.Now.AddDays(1.0);
				MaxSessions = 20;
				BatchSize = 10;
				RefreshMinutes = 60;
				MinimumLevel = 1;
				AllowLogin = true;
				AllowRegister = true;
				AllowReset = true;
				AllowPreview = true;
				AllowGuest = true;
				AllowAnonymous = true;
				AllowSync = true;
				AllowSearch = true;
				AllowFilter = true;
				AllowSort = true;
				AllowCompare = true;
				AllowMerge = true;
				AllowArchive = true;
				AllowRestore = true;
				AllowDelete = true;
				SupportEmail = StringResolver.StringTable.P8ggVKuwd(4406);
				SupportPhone = StringResolver.StringTable.P8ggVKuwd(4718);
				HelpUrl = StringResolver.StringTable.P8ggVKuwd(4940);
				PrivacyUrl = StringResolver.StringTable.P8ggVKuwd(5368);
				TermsUrl = StringResolver.StringTable.P8ggVKuwd(5638);
				ReleaseNotesUrl = StringResolver.StringTable.P8ggVKuwd(5812);
				DownloadUrl = StringResolver.StringTable.P8ggVKuwd(6146);
				UpdateUrl = StringResolver.StringTable.P8ggVKuwd(6200);
				ProxyServer = StringResolver.StringTable.P8ggVKuwd(6362);
				LicenseFilePath = StringResolver.StringTable.P8ggVKuwd(6554);
				LogFilePath = StringResolver.StringTable.P8ggVKuwd(6740);
				AllowTrial = true;
				CacheDays = 90;
				ActivationCode = "";
				UserAgent = StringResolver.StringTable.P8ggVKuwd(6850);
				Properties = new Hashtable();
			}

			/// <summary>
			/// Expects a 4-byte little-endian length n, then n bytes, then the remaining bytes. For
			/// 100 bytes with n = 64, the first block is 64 bytes and the rest is 100 - 4 - 64 = 32
			/// bytes. Both go to UV3Wo3S8Hr with the object built by O1iWAx74Vm.
			/// </summary>
			internal bool VerifySignature(byte[] data)
			{
				try
				{
					MemoryStream input = new MemoryStream(data);
					BinaryReader binaryReader = new BinaryReader(input);
					input.Position = 0L;
					// If n is larger than the bytes left, ReadBytes returns fewer bytes rather
					// than throwing, and the second block is then empty. A negative n throws and
					// ends in false.
					byte[] array = binaryReader.ReadBytes(binaryReader.ReadInt32());
					byte[] value = binaryReader.ReadBytes((int)(input.Length - 4L - (long)array.Length));
					binaryReader.Close();
					return ProtectedLicenseProvider.UV3Wo3S8Hr(ProtectedLicenseProvider.O1iWAx74Vm(StringResolver.StringTable.P8ggVKuwd(848), 2048), value, array);
				}
				catch
				{
				}
				// Any exception while reading or checking ends here, so a false result does not
				// show which step failed.
				return false;
			}

			/// <summary>
			/// Reads a block whose length is given by a single byte, so no block can be longer than
			/// 255 bytes. With offset 0 and data[0] = 3, it copies data[1] to data[3] and moves
			/// offset to 4. A length that runs past the end of data throws in Array.Copy.
			/// </summary>
			private static byte[] ReadPrefixedBlock(ref int offset, byte[] data)
			{
				byte[] array = new byte[data[offset]];
				Array.Copy(data, offset + 1, array, 0, array.Length);
				offset = offset + 1 + array.Length;
				return array;
			}

			internal string ProductName;

			internal ArrayList Modules;

			internal bool AllowOffline;

			internal bool CheckOnStartup;

			internal bool ShowNagScreen;

			internal bool EnableTelemetry;

			internal bool AutoUpdate;

			internal string ServerUrl;

			internal string BackupUrl;

			internal bool UseProxy;

			internal bool AllowExport;

			internal bool ShowSplash;

			internal bool AllowPrint;

			internal bool LogErrors;

			internal bool ValidateChecksum;

			internal bool RequireSignature;

			internal bool AllowNetwork;

			internal bool EnableCache;

			internal string LicenseHolder;

			internal bool IsEnabled;

			internal bool AllowRemote;

			internal bool AllowCustomTheme;

			internal string DefaultLocale;

			internal bool AllowPlugins;

			internal int GracePeriodDays;

			internal string StorageFolder;

			internal int RetryCount;

			internal int TimeoutSeconds;

			internal bool AllowDebug;

			internal bool AllowDowngrade;

			internal int WarningDays;

			internal bool EnforceExpiry;

			internal DateTime NextCheckDate;

			internal bool AllowBeta;

			internal int MaxSessions;

			internal bool UseCompression;

			internal int BatchSize;

			internal bool AllowImport;

			internal int RefreshMinutes;

			internal bool AllowSharing;

			internal int MinimumLevel;

			internal bool ShowLicenseInfo;

			internal bool AllowLogin;

			internal bool AllowRegister;

			internal bool AllowReset;

			internal bool AllowPreview;

			internal bool AllowGuest;

			internal bool AllowAnonymous;

			internal bool AllowSync;

			internal bool AllowSearch;

			internal bool AllowFilter;

			internal bool AllowSort;

			internal bool AllowCompare;

			internal bool AllowMerge;

			internal bool AllowSplit;

			internal bool AllowArchive;

			internal bool AllowRestore;

			internal bool AllowDelete;

			internal string SupportEmail;

			internal string SupportPhone;

			internal string HelpUrl;

			internal string PrivacyUrl;

			internal string TermsUrl;

			internal string ReleaseNotesUrl;

			internal string DownloadUrl;

			internal string UpdateUrl;

			internal string ProxyServer;

			internal string LicenseFilePath;

			internal string LogFilePath;

			internal bool AllowTrial;

			internal int CacheDays;

			internal string ActivationCode;

			internal string UserAgent;

			internal Hashtable Properties;

			/// <summary>
			/// Static, so every ActivationState shares this one reference.
			/// </summary>
			internal static ProtectedLicenseProvider.XmlRsaProvider SharedInstance;
		}
	}
}
