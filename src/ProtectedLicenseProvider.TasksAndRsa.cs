/*
 * Timer callbacks here enforce three trial limits for the license provider: a stored date
 * (ReminderTask.CheckExpiry), days of use summed into Edition (UsageCheckTask.CheckUsage), and a
 * per-tick count kept in MaxDevices (CounterCheckTask.CheckCounter). Each callback works under the
 * shared SyncRoot lock and writes its CheckState back through WriteRecords. Once the limit is
 * passed, it counts one attempt per task instance. When the attempt rule is met, it sets an
 * expired status, saves license data by assembly location, disposes its own timer, and may show a
 * templated message. It then calls OnExpired and, when AllowPreview is set, ends the process.
 * XmlRsaProvider loads RSA parameters from XML or RSAParameters, applies the raw public or private
 * exponent, and checks PKCS#1 v1.5 style signature blocks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Runtime.Metadata;

#nullable disable
namespace Licensing
{
  internal partial class ProtectedLicenseProvider : LicenseProvider
  {
    private partial class ReminderTask
    {
      /// <summary>
      /// Timer callback. IssuedOn only moves forward, so it holds the latest clock time seen; if
      /// the clock is set back, the later stored value is still what gets compared with
      /// NextCheckDate.
      /// </summary>
      internal void CheckExpiry(object timerState)
      {
        lock (ProtectedLicenseProvider.SyncRoot)
        {
          // True when the current time is at or after IssuedOn. The new IssuedOn is passed by ref
          // to WriteRecords along with W0q2alsfUK before the limit is tested.
          if (DateTime.Compare(DateTime.Now, this.state.IssuedOn) >= 0)
          {
            this.state.IssuedOn = DateTime.Now;
            ProtectedLicenseProvider.WriteRecords(ref this.state, this.W0q2alsfUK, true, null);
          }
          if (this.state.IssuedOn >= this.settings.NextCheckDate)
          {
            // The timer fires repeatedly, so this flag keeps Attempts.Count from rising more than
            // once per task instance.
            if (!this.attemptCounted)
            {
              ++this.Attempts.Count;
              this.attemptCounted = true;
            }
            // With AllowLogin, expiry waits until Count reaches Limit (Limit 3: Count 2 continues,
            // Count 3 expires). Without AllowLogin, any nonzero Count expires at once.
            if (this.settings.AllowLogin && this.Attempts.Limit <= this.Attempts.Count || !this.settings.AllowLogin && this.Attempts.Count > 0)
            {
              // Every exception in the expiry path is swallowed, so a failure partway leaves
              // whatever steps already ran in place.
              try
              {
                if (this.settings != null && this.settings.EnableCache)
                  RuntimeGuard.GuardState.GetCurrent().SetStatus(NotificationKind.Reason.ExpiredCached);
                else
                  RuntimeGuard.GuardState.GetCurrent().SetStatus(NotificationKind.Reason.Expired);
                // License data is saved only for the HDD and ExternalAssembly locations; any other
                // location saves nothing.
                if (RuntimeGuard.GuardState.GetCurrent().GetLocation() == ProtectedLicenseProvider.RuntimeEnvironment.AssemblyLocation.HDD)
                  RuntimeGuard.GuardState.GetCurrent().SaveToDisk(RuntimeGuard.GuardState.GetCurrent().GetLicenseData());
                if (RuntimeGuard.GuardState.GetCurrent().GetLocation() == ProtectedLicenseProvider.RuntimeEnvironment.AssemblyLocation.ExternalAssembly)
                  RuntimeGuard.GuardState.GetCurrent().SaveToAssembly(RuntimeGuard.GuardState.GetCurrent().GetLicenseData());
                // Disposing the timer stops further callbacks from this task; the reminder timer
                // below is separate.
                this.CheckTimer.Dispose();
                if (this.settings.AllowSync)
                {
                  // The SupportPhone text is a template. Its two placeholder tokens become
                  // NextCheckDate and the current time, both formatted with the current culture.
                  string str = this.settings.SupportPhone.Replace(ProtectedLicenseProvider.PlaceholderTokens.KeySignature, this.settings.NextCheckDate.ToString()).Replace(ProtectedLicenseProvider.PlaceholderTokens.KeyChecksum, DateTime.Now.ToString());
                  if (this.settings.AllowPreview)
                  {
                    // The reminder first fires after ReminderDelay and then every 30000 ms (30
                    // seconds).
                    if (ProtectedLicenseProvider.ReminderEnabled)
                      ProtectedLicenseProvider.ReminderTimerHost.ReminderTimer = new Timer(new ProtectedLicenseProvider.ReminderTimerHost().OnReminder, (object) null, ProtectedLicenseProvider.ReminderDelay, 30000);
                    try
                    {
                      // EnableWindow is called with false for the main window handle; any
                      // exception is ignored so the message is still shown.
                      ProtectedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                    }
                    catch
                    {
                    }
                  }
                  // ShowMessage runs while SyncRoot is still held, so other callbacks that lock it
                  // wait until it returns.
                  ProtectedLicenseProvider.ShowMessage(str);
                }
                // OnExpired runs whether or not a message was shown. Without AllowPreview the
                // callback returns here and the process keeps running.
                RuntimeGuard.GuardState.OnExpired();
                if (!this.settings.AllowPreview)
                  return;
                try
                {
                  // Ends the current process with exit code 1; failures are ignored.
                  ProtectedLicenseProvider.TerminateProcess(ProtectedLicenseProvider.GetCurrentProcess(), 1);
                }
                catch
                {
                }
              }
              catch
              {
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Tracks how many days the product has been used and expires it once Edition goes above
    /// WarningDays. Its attempt logic matches ReminderTask's.
    /// </summary>
    private class UsageCheckTask
    {
      /// <summary>
      /// Holds the running task; Stop clears it to null.
      /// </summary>
      internal static ProtectedLicenseProvider.UsageCheckTask Instance;
      internal Timer CheckTimer;
      private ProtectedLicenseProvider.ActivationState settings;
      private ProtectedLicenseProvider.CheckState state;
      internal ProtectedLicenseProvider.AttemptCounter Attempts;
      /// <summary>
      /// Set the first time the limit is passed, so that each instance adds only one attempt.
      /// </summary>
      private bool attemptCounted;
      private Type targetType;
      private byte[] payload;
      private byte[] key;

      /// <summary>
      /// Safe to call before CheckTimer is assigned. Besides disposing the timer, it clears the
      /// static Instance.
      /// </summary>
      public void Stop()
      {
        if (this.CheckTimer != null)
          this.CheckTimer.Dispose();
        ProtectedLicenseProvider.UsageCheckTask.Instance = (ProtectedLicenseProvider.UsageCheckTask) null;
      }

      public UsageCheckTask(
        ProtectedLicenseProvider.ActivationState settings,
        ProtectedLicenseProvider.CheckState state,
        Type targetType,
        byte[] payload,
        byte[] key)
      {
        this.payload = new byte[0];
        this.key = new byte[0];
        this.settings = settings;
        this.state = state;
        this.targetType = targetType;
        this.payload = payload;
        this.key = key;
      }

      /// <summary>
      /// Timer callback. Whole elapsed days since LastVerified are added to Edition, and then
      /// LastVerified is reset.
      /// </summary>
      internal void CheckUsage(object timerState)
      {
        lock (ProtectedLicenseProvider.SyncRoot)
        {
          int edition = this.state.Edition;
          // Holds exactly when the whole-day difference is nonzero. A gap under 24 hours changes
          // nothing; a gap of 36 hours counts as 1 day and the remaining 12 hours are dropped when
          // LastVerified resets.
          if (edition != this.state.Edition + Math.Abs(DateTime.Now.Subtract(this.state.LastVerified).Days))
          {
            DateTime dateTime = DateTime.Now;
            // Days are added only if the clock moved forward (LastVerified 3 days ago, Edition 5:
            // Edition becomes 8). If the clock moved back, Edition stays the same but LastVerified
            // is still moved to now.
            if (dateTime.CompareTo(this.state.LastVerified) > 0)
              this.state.Edition += Math.Abs(DateTime.Now.Subtract(this.state.LastVerified).Days);
            this.state.LastVerified = DateTime.Now;
            RuntimeGuard.GuardState.GetCurrent().SetEdition(this.state.Edition);
            ProtectedLicenseProvider.WriteRecords(ref this.state, this.targetType, true, null);
          }
          // Continues only when Edition is strictly above WarningDays (WarningDays 30: Edition 30
          // returns, Edition 31 goes on).
          if (this.state.Edition <= this.settings.WarningDays)
            return;
          if (!this.attemptCounted)
          {
            ++this.Attempts.Count;
            this.attemptCounted = true;
          }
          // The same attempt rule as CheckExpiry, written as its negation: return unless the Limit
          // is reached with AllowLogin, or Count is nonzero without it.
          if (!(this.settings.AllowLogin && this.Attempts.Limit <= this.Attempts.Count) && (this.settings.AllowLogin || this.Attempts.Count <= 0))
            return;
          try
          {
            if (this.settings != null && this.settings.EnableCache)
              RuntimeGuard.GuardState.GetCurrent().SetStatus(NotificationKind.Reason.ExpiredCached);
            else
              RuntimeGuard.GuardState.GetCurrent().SetStatus(NotificationKind.Reason.Expired);
            if (RuntimeGuard.GuardState.GetCurrent().GetLocation() == ProtectedLicenseProvider.RuntimeEnvironment.AssemblyLocation.HDD)
              RuntimeGuard.GuardState.GetCurrent().SaveToDisk(RuntimeGuard.GuardState.GetCurrent().GetLicenseData());
            if (RuntimeGuard.GuardState.GetCurrent().GetLocation() == ProtectedLicenseProvider.RuntimeEnvironment.AssemblyLocation.ExternalAssembly)
              RuntimeGuard.GuardState.GetCurrent().SaveToAssembly(RuntimeGuard.GuardState.GetCurrent().GetLicenseData());
            this.CheckTimer.Dispose();
            if (this.settings.AllowAnonymous)
            {
              // The remaining-days value is clamped at zero. This point is reached only with
              // Edition above WarningDays, so with WarningDays 30 and Edition 32 the raw value is
              // -2 and becomes 0.
              int num = this.settings.WarningDays - this.state.Edition;
              if (num < 0)
                num = 0;
              // The SupportEmail template's three tokens become the used days, the allowed days
              // and the remaining days.
              string str = this.settings.SupportEmail.Replace(ProtectedLicenseProvider.PlaceholderTokens.KeyLastSeen, this.state.Edition.ToString()).Replace(ProtectedLicenseProvider.PlaceholderTokens.KeyHash, this.settings.WarningDays.ToString()).Replace(ProtectedLicenseProvider.PlaceholderTokens.KeyNonce, num.ToString());
              if (this.settings.AllowPreview)
              {
                if (ProtectedLicenseProvider.ReminderEnabled)
                  ProtectedLicenseProvider.ReminderTimerHost.ReminderTimer = new Timer(new ProtectedLicenseProvider.ReminderTimerHost().OnReminder, (object) null, ProtectedLicenseProvider.ReminderDelay, 30000);
                try
                {
                  ProtectedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
                }
                catch
                {
                }
              }
              ProtectedLicenseProvider.ShowMessage(str);
            }
            RuntimeGuard.GuardState.OnExpired();
            if (!this.settings.AllowPreview)
              return;
            try
            {
              ProtectedLicenseProvider.TerminateProcess(ProtectedLicenseProvider.GetCurrentProcess(), 1);
            }
            catch
            {
            }
          }
          catch
          {
          }
        }
      }
    }

    /// <summary>
    /// Counts timer ticks in state.MaxDevices and expires the product once the count reaches
    /// RefreshMinutes.
    /// </summary>
    private class CounterCheckTask
    {
      internal static ProtectedLicenseProvider.CounterCheckTask Instance;
      internal Timer CheckTimer;
      private ProtectedLicenseProvider.ActivationState settings;
      private ProtectedLicenseProvider.CheckState state;
      internal ProtectedLicenseProvider.AttemptCounter Attempts;
      private bool attemptCounted;
      private Type targetType;
      private byte[] payload;
      private byte[] key;

      public void Stop()
      {
        if (this.CheckTimer != null)
          this.CheckTimer.Dispose();
        ProtectedLicenseProvider.CounterCheckTask.Instance = (ProtectedLicenseProvider.CounterCheckTask) null;
      }

      public CounterCheckTask(
        ProtectedLicenseProvider.ActivationState settings,
        ProtectedLicenseProvider.CheckState state,
        Type targetType,
        byte[] payload,
        byte[] key)
      {
        this.payload = new byte[0];
        this.key = new byte[0];
        this.settings = settings;
        this.state = state;
        this.targetType = targetType;
        this.payload = payload;
        this.key = key;
      }

      /// <summary>
      /// Timer callback. The count is raised, pushed to GuardState and written back on every tick,
      /// before the limit is checked. Unlike the other two tasks, the expiry steps here have no
      /// catch-all.
      /// </summary>
      internal void CheckCounter(object timerState)
      {
        lock (ProtectedLicenseProvider.SyncRoot)
        {
          ++this.state.MaxDevices;
          RuntimeGuard.GuardState.GetCurrent().SetMaxDevices(this.state.MaxDevices);
          ProtectedLicenseProvider.WriteRecords(ref this.state, this.targetType, true, null);
          // The limit is inclusive (RefreshMinutes 5: the tick that takes MaxDevices from 4 to 5
          // carries on past this check).
          if (this.state.MaxDevices < this.settings.RefreshMinutes)
            return;
          if (!this.attemptCounted)
          {
            ++this.Attempts.Count;
            this.attemptCounted = true;
          }
          if (!(this.settings.AllowLogin && this.Attempts.Limit <= this.Attempts.Count) && (this.settings.AllowLogin || this.Attempts.Count <= 0))
            return;
          if (this.settings != null && this.settings.EnableCache)
            RuntimeGuard.GuardState.GetCurrent().SetStatus(NotificationKind.Reason.ExpiredCached);
          else
            RuntimeGuard.GuardState.GetCurrent().SetStatus(NotificationKind.Reason.Expired);
          if (RuntimeGuard.GuardState.GetCurrent().GetLocation() == ProtectedLicenseProvider.RuntimeEnvironment.AssemblyLocation.HDD)
            RuntimeGuard.GuardState.GetCurrent().SaveToDisk(RuntimeGuard.GuardState.GetCurrent().GetLicenseData());
          if (RuntimeGuard.GuardState.GetCurrent().GetLocation() == ProtectedLicenseProvider.RuntimeEnvironment.AssemblyLocation.ExternalAssembly)
            RuntimeGuard.GuardState.GetCurrent().SaveToAssembly(RuntimeGuard.GuardState.GetCurrent().GetLicenseData());
          this.CheckTimer.Dispose();
          if (this.settings.AllowMerge)
          {
            // The remaining count is clamped at zero. MaxDevices is at least RefreshMinutes here,
            // so the value shown is 0.
            int num = this.settings.RefreshMinutes - this.state.MaxDevices;
            if (num < 0)
              num = 0;
            // The ReleaseNotesUrl template's tokens become the current count, the limit and the
            // remaining count.
            string str = this.settings.ReleaseNotesUrl.Replace(ProtectedLicenseProvider.PlaceholderTokens.KeyUpdatedOn, this.state.MaxDevices.ToString()).Replace(ProtectedLicenseProvider.PlaceholderTokens.KeyRevision, this.settings.RefreshMinutes.ToString()).Replace(ProtectedLicenseProvider.PlaceholderTokens.KeySalt, num.ToString());
            if (this.settings.AllowPreview)
            {
              if (ProtectedLicenseProvider.ReminderEnabled)
                ProtectedLicenseProvider.ReminderTimerHost.ReminderTimer = new Timer(new ProtectedLicenseProvider.ReminderTimerHost().OnReminder, (object) null, ProtectedLicenseProvider.ReminderDelay, 30000);
              try
              {
                ProtectedLicenseProvider.EnableWindow(Process.GetCurrentProcess().MainWindowHandle, false);
              }
              catch
              {
              }
            }
            ProtectedLicenseProvider.ShowMessage(str);
          }
          RuntimeGuard.GuardState.OnExpired();
          if (!this.settings.AllowPreview)
            return;
          try
          {
            ProtectedLicenseProvider.TerminateProcess(ProtectedLicenseProvider.GetCurrentProcess(), 1);
          }
          catch
          {
          }
        }
      }
    }

    /// <summary>
    /// The attribute names ProtectedLicenseProvider as the provider that LicenseManager consults
    /// for this class.
    /// </summary>
    [LicenseProvider(typeof (ProtectedLicenseProvider))]
    private class LicenseValidator
    {
      private void ValidateLicense()
      {
        // LicenseManager.Validate throws a LicenseException when the provider grants no valid
        // license for the resolved type.
        LicenseManager.Validate(Type.GetTypeFromHandle(MetadataResolver.GetTypeHandle(33554446)));
      }
    }

    /// <summary>
    /// The License object handed back by the provider. LicenseKey returns the key passed to the
    /// constructor, and Dispose releases nothing.
    /// </summary>
    internal class ProviderLicense : License
    {
      private object owner;
      private string key;
      internal object Context;

      public override string LicenseKey => this.key;

      public ProviderLicense(object owner, string key)
      {
        this.owner = owner;
        this.key = key;
      }

      public override void Dispose()
      {
      }
    }

    internal partial class XmlRsaProvider : RSA
    {
      private const int BlockTypePrivate = 1;
      private const int BlockTypePublic = 2;
      /// <summary>
      /// Only its first 18 bytes are compared, as the expected prefix ahead of the hash in a
      /// signature block.
      /// </summary>
      internal static byte[] Sha1DigestInfo;
      /// <summary>
      /// Both the required input length of the transforms and their output length. The default of
      /// 256 matches a 2048-bit modulus, and keySize / 8 truncates (1024 gives 128).
      /// </summary>
      internal int KeySizeBytes;
      internal ProtectedLicenseProvider.LargeInteger Modulus;
      internal ProtectedLicenseProvider.LargeInteger PublicExponent;
      internal ProtectedLicenseProvider.LargeInteger PrimeP;
      internal ProtectedLicenseProvider.LargeInteger PrimeQ;
      internal ProtectedLicenseProvider.LargeInteger PrimeExponentP;
      internal ProtectedLicenseProvider.LargeInteger PrimeExponentQ;
      internal ProtectedLicenseProvider.LargeInteger InverseQ;
      internal ProtectedLicenseProvider.LargeInteger PrivateExponentD;

      public XmlRsaProvider() => this.KeySizeBytes = 256;

      public XmlRsaProvider(int keySize) => this.KeySizeBytes = keySize / 8;

      /// <summary>
      /// Every parameter is cleared first, so any parameter missing from the XML stays null
      /// afterwards.
      /// </summary>
      public override void FromXmlString(string xmlString)
      {
        using (StringReader input = new StringReader(xmlString))
        {
          using (XmlTextReader xmlTextReader = new XmlTextReader((TextReader) input))
          {
            // A document that contains a DTD throws an XmlException instead of being processed.
            xmlTextReader.DtdProcessing = DtdProcessing.Prohibit;
            this.Modulus = this.PublicExponent = this.PrimeP = this.PrimeQ = this.PrimeExponentP = this.PrimeExponentQ = this.InverseQ = this.PrivateExponentD = (ProtectedLicenseProvider.LargeInteger) null;
            while (true)
            {
              // MoveToContent skips declarations, comments and whitespace. It returns None at end
              // of input, which ends the method.
              XmlNodeType xmlNodeType = xmlTextReader.MoveToContent();
              switch (xmlNodeType)
              {
                case XmlNodeType.None:
                  return;
                case XmlNodeType.Element:
                  string localName = xmlTextReader.Name;
                  // The names are tried in order, and the chain stops at the first
                  // TryReadParameter call that returns true. An element matching none of them is
                  // passed over with ReadString; on a wrapper element, ReadString stops at the
                  // first child tag, so the child elements are read next.
                  if (!this.TryReadParameter(xmlTextReader, localName, StringResolver.StringTable.Get(9354), ref this.Modulus) && !this.TryReadParameter(xmlTextReader, localName, StringResolver.StringTable.Get(9372), ref this.PublicExponent) && !this.TryReadParameter(xmlTextReader, localName, StringResolver.StringTable.Get(9392), ref this.PrimeP) && !this.TryReadParameter(xmlTextReader, localName, StringResolver.StringTable.Get(9398), ref this.PrimeQ) && !this.TryReadParameter(xmlTextReader, localName, StringResolver.StringTable.Get(9404), ref this.PrimeExponentP) && !this.TryReadParameter(xmlTextReader, localName, StringResolver.StringTable.Get(9412), ref this.PrimeExponentQ) && !this.TryReadParameter(xmlTextReader, localName, StringResolver.StringTable.Get(9420), ref this.InverseQ) && !this.TryReadParameter(xmlTextReader, localName, StringResolver.StringTable.Get(4258), ref this.PrivateExponentD))
                    xmlTextReader.ReadString();
                  break;
                case XmlNodeType.EndElement:
                  xmlTextReader.ReadEndElement();
                  break;
                default:
                  // Any other node reached here, such as bare text, throws ArgumentException.
                  throw new ArgumentException();
              }
            }
          }
        }
      }

      /// <summary>
      /// Only the private parts become null when absent. KeySizeBytes is not changed here, so the
      /// transforms still expect the length set by the constructor.
      /// </summary>
      public override void ImportParameters(RSAParameters parameters)
      {
        this.Modulus = new ProtectedLicenseProvider.LargeInteger(parameters.Modulus);
        this.PublicExponent = new ProtectedLicenseProvider.LargeInteger(parameters.Exponent);
        this.PrimeP = !object.ReferenceEquals((object) parameters.P, (object) null) ? new ProtectedLicenseProvider.LargeInteger(parameters.P) : (ProtectedLicenseProvider.LargeInteger) null;
        this.PrimeQ = !object.ReferenceEquals((object) parameters.Q, (object) null) ? new ProtectedLicenseProvider.LargeInteger(parameters.Q) : (ProtectedLicenseProvider.LargeInteger) null;
        this.PrimeExponentP = !object.ReferenceEquals((object) parameters.DP, (object) null) ? new ProtectedLicenseProvider.LargeInteger(parameters.DP) : (ProtectedLicenseProvider.LargeInteger) null;
        this.PrimeExponentQ = !object.ReferenceEquals((object) parameters.DQ, (object) null) ? new ProtectedLicenseProvider.LargeInteger(parameters.DQ) : (ProtectedLicenseProvider.LargeInteger) null;
        this.InverseQ = !object.ReferenceEquals((object) parameters.InverseQ, (object) null) ? new ProtectedLicenseProvider.LargeInteger(parameters.InverseQ) : (ProtectedLicenseProvider.LargeInteger) null;
        this.PrivateExponentD = !object.ReferenceEquals((object) parameters.D, (object) null) ? new ProtectedLicenseProvider.LargeInteger(parameters.D) : (ProtectedLicenseProvider.LargeInteger) null;
      }

      /// <summary>
      /// With includePrivateParameters, all six private fields must be set, or a null dereference
      /// is thrown.
      /// </summary>
      public override RSAParameters ExportParameters(bool includePrivateParameters)
      {
        RSAParameters parameters = new RSAParameters();
        parameters.Modulus = this.Modulus.ToByteArray();
        parameters.Exponent = this.PublicExponent.ToByteArray();
        if (includePrivateParameters)
        {
          parameters.P = this.PrimeP.ToByteArray();
          parameters.Q = this.PrimeQ.ToByteArray();
          parameters.DP = this.PrimeExponentP.ToByteArray();
          parameters.DQ = this.PrimeExponentQ.ToByteArray();
          parameters.InverseQ = this.InverseQ.ToByteArray();
          parameters.D = this.PrivateExponentD.ToByteArray();
        }
        return parameters;
      }

      /// <summary>
      /// Raw RSA with the public exponent: it checks the length, that Modulus is present and that
      /// the value is below Modulus, then computes data^e mod n. VerifySignature needs this output
      /// to keep its leading zero byte at the fixed KeySizeBytes length.
      /// </summary>
      public byte[] PublicTransform(byte[] data)
      {
        if (data.Length != this.KeySizeBytes)
          throw new ArgumentException(StringResolver.StringTable.Get(9440));
        if (object.ReferenceEquals((object) this.Modulus, (object) null))
          throw new ArgumentException(StringResolver.StringTable.Get(9512));
        ProtectedLicenseProvider.LargeInteger value = new ProtectedLicenseProvider.LargeInteger(data);
        if (value >= this.Modulus)
          throw new ArgumentException(StringResolver.StringTable.Get(9538));
        byte[] byteArray = value.ModPow(this.PublicExponent, this.Modulus).ToByteArray();
        return ProtectedLicenseProvider.XmlRsaProvider.PadToLength(byteArray, this.KeySizeBytes);
      }

      /// <summary>
      /// The same steps with the private exponent D. Only D and Modulus are used, not the per-prime
      /// values.
      /// </summary>
      public byte[] PrivateTransform(byte[] data)
      {
        if (data.Length != this.KeySizeBytes)
          throw new ArgumentException(StringResolver.StringTable.Get(9440));
        if (object.ReferenceEquals((object) this.PrivateExponentD, (object) null))
          throw new ArgumentException(StringResolver.StringTable.Get(9584));
        ProtectedLicenseProvider.LargeInteger value = new ProtectedLicenseProvider.LargeInteger(data);
        if (value >= this.Modulus)
          throw new ArgumentException(StringResolver.StringTable.Get(9538));
        byte[] byteArray = value.ModPow(this.PrivateExponentD, this.Modulus).ToByteArray();
        return ProtectedLicenseProvider.XmlRsaProvider.PadToLength(byteArray, this.KeySizeBytes);
      }

      /// <summary>
      /// Expects the block 00 01, then FF bytes, then a 00 separator, then 34 bytes: the 18-byte
      /// prefix followed by 16 hash bytes. With a 256-byte key the separator must sit at index 221,
      /// leaving 219 FF bytes. A wrong signature length returns false, but a value at or above
      /// Modulus makes PublicTransform throw.
      /// </summary>
      public bool VerifySignature(byte[] hash, byte[] signature)
      {
        if (signature.Length != this.KeySizeBytes)
          return false;
        byte[] numArray = this.PublicTransform(signature);
        if (numArray[0] != (byte) 0 || numArray[1] != (byte) 1)
          return false;
        int length = numArray.Length;
        int index = 2;
        while (index < length - 1)
        {
          byte num = numArray[index];
          // The separator is found. Exactly 34 bytes must follow it, or the block is rejected.
          if (num == (byte) 0)
          {
            ++index;
            if (length - index != 34)
              return false;
            // The prefix byte at offset 13 must be 5. It is set to 0 in the local copy before
            // comparing, so the stored prefix is matched with 0 in that position.
            if (numArray[index + 13] != (byte) 5)
              return false;
            numArray[index + 13] = (byte) 0;
            return ProtectedLicenseProvider.XmlRsaProvider.CompareBytes(numArray, index, ProtectedLicenseProvider.XmlRsaProvider.Sha1DigestInfo, 0, 18) && ProtectedLicenseProvider.XmlRsaProvider.CompareBytes(numArray, index + 18, hash, 0, 16);
          }
          // Any padding byte other than FF ends the scan with false, as does reaching the last
          // byte without finding a separator.
          if (num != byte.MaxValue)
            break;
          ++index;
        }
        return false;
      }
    }
  }
}
