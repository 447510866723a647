/*
 * Loads and saves the device settings as XML files in an "XDR" folder under the common application
 * data folder. ReadSettings first runs an upgrade step. If the legacy xdrclientsettings.xml is
 * present, it is deserialized, copied field by field into a new SdkSettings, written as
 * sdksettings.xml, and renamed to xdrclientsettings.bak. If neither file exists, defaults are
 * written instead. The new file is then deserialized and returned. Every write first stores a
 * Base64 SHA-1 of SdkSecureSettings.ToString() in SecureHash and then serializes the whole object.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Text;
using System.Security.Cryptography;

namespace SettingsInterface
{
  public class Reader
  {

    /// <summary>
    /// Returns the constant false and reads no state.
    /// </summary>
    public static bool IsSecure { get { return false; } }
    /// <summary>
    /// Returns null when the legacy file is absent, and the caller must handle that. Any open or
    /// deserialize failure is rethrown as FileLoadException carrying the file name and the original
    /// exception. The folder is created as a side effect even when nothing is read.
    /// </summary>
    static private RemoteClientSettings ReadLegacySettings()
    {
      RemoteClientSettings settings = null;
      string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      folder = Path.Combine(folder, "XDR");
      // CreateDirectory does nothing when the folder already exists, so repeating this step in
      // every method costs nothing.
      Directory.CreateDirectory(folder);


      string filename = Path.Combine(folder, "xdrclientsettings.xml");

      if (File.Exists(filename))
      {
        try
        {
          // FromTypes with a one-element type array returns a one-element serializer array, hence
          // the [0].
          XmlSerializer serializer = XmlSerializer.FromTypes(new[] { typeof(RemoteClientSettings) })[0];
          // FileShare.None needs exclusive access, so if another handle has the file open the open
          // throws and ends up in the catch below.
          using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None))
          {
            settings = (RemoteClientSettings)serializer.Deserialize(stream);
          }
        }
        catch (Exception e) { throw new FileLoadException("Could not load legacy settings.", filename, e); }
      }

      return settings;
    }

    /// <summary>
    /// Starts from a default SdkSettings and replaces it with the deserialized file when one
    /// exists. When no file exists, it writes those defaults to disk and returns them, so after
    /// this call sdksettings.xml exists unless the write threw.
    /// </summary>
    static private SdkSettings ReadXmlSettings()
    {
      string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      folder = Path.Combine(folder, "XDR");
      Directory.CreateDirectory(folder);

      string filename = Path.Combine(folder, "sdksettings.xml");
      SdkSettings settings = new SdkSettings();

      if (File.Exists(filename))
      {
        try
        {
          XmlSerializer serializer = XmlSerializer.FromTypes(new[] { typeof(SdkSettings) })[0];
          using (Stream stream = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.None))
          {
            // The cast result is checked for null by ReadSettings, which is why that caller has
            // its own guard.
            settings = (SdkSettings)serializer.Deserialize(stream);
          }
        }
        catch (Exception e) { throw new FileLoadException("Could not load settings.", filename, e); }
      }
      else
      {
        Writer.WriteSettings(settings);
      }

      return settings;
    }

    /// <summary>
    /// Handles three cases in order. A legacy file wins even if sdksettings.xml already exists and
    /// overwrites it. An existing new file is left alone. With neither file present, defaults are
    /// written.
    /// </summary>
    static private void UpgradeSettings()
    {
      string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      folder = Path.Combine(folder, "XDR");
      Directory.CreateDirectory(folder);


      string legacyFile = Path.Combine(folder, "xdrclientsettings.xml");
      string backupFile = Path.Combine(folder, "xdrclientsettings.bak");

      if (File.Exists(legacyFile))
      {
        //Old settings exist. Make new one, move old one to backup.
        Writer.WriteSettings(ReadLegacySettings());
        // File.Move throws if the destination exists, so any earlier backup is removed first.
        // File.Delete does not throw when the file is missing.
        File.Delete(backupFile);
        // The move runs only after the new file was written. If reading or writing throws, the
        // legacy file stays in place and the upgrade is tried again on the next ReadSettings.
        File.Move(legacyFile, backupFile);
        return;
      }

      if (File.Exists(Path.Combine(folder, "sdksettings.xml")))
      {
        //New settings exist. Leave.
        return;
      }

      //New settings don't exist, and old ones aren't upgradable. Make new ones.
      Writer.WriteSettings(new SdkSettings());
   }

    /// <summary>
    /// Public entry point. UpgradeSettings must run before ReadXmlSettings so that migrated or
    /// default values are on disk before they are read.
    /// </summary>
    static public SdkSettings ReadSettings()
    {
      UpgradeSettings();
      SdkSettings settings = ReadXmlSettings();
      // Covers a null result from deserialization. Missing files never reach here because
      // ReadXmlSettings returns defaults for them.
      if (settings == null) { throw new FileLoadException("Could not load settings."); }
      return settings;

    }



  }

  public class Writer
  {
    /// <summary>
    /// Maps a legacy object onto a new SdkSettings and saves it through the public overload. A null
    /// legacy throws NullReferenceException at the first copy. Registrar, the Impulse2 fields and
    /// CalFileMissingMessage are not copied. C4Gain, C4TriggeringLevel, UseXPD and
    /// CalFileMissingMessage keep the SdkSecureSettings defaults.
    /// </summary>
    internal static void WriteSettings(RemoteClientSettings legacy)
    {
      SdkSettings settings = new SdkSettings();

      // Replaces the instances made by the SdkSettings field initializers with fresh ones that
      // hold the same defaults.
      settings.SecureSettings = new SdkSecureSettings();
      settings.OpenSettings = new SdkOpenSettings();

      settings.SecureSettings.CaptureBrightness = legacy.CaptureBrightness;
      settings.SecureSettings.CaptureContrast = legacy.CaptureContrast;
      settings.SecureSettings.CaptureGoalBrightness = legacy.CaptureGoalBrightness;
      settings.SecureSettings.CaptureLowerCutoff = legacy.CaptureLowerCutoff;
      settings.SecureSettings.CaptureLowerSub = legacy.CaptureLowerSub;
      settings.SecureSettings.CaptureUpperCutoff = legacy.CaptureUpperCutoff;
      settings.SecureSettings.CaptureUpperSub = legacy.CaptureUpperSub;
      settings.SecureSettings.deleteOldImages = legacy.deleteOldImages;
      settings.SecureSettings.DisplayBrightness = legacy.DisplayBrightness;
      settings.SecureSettings.DisplayContrast = legacy.DisplayContrast;
      settings.SecureSettings.DisplayGoalBrightness = legacy.DisplayGoalBrightness;
      settings.SecureSettings.DisplayLowerCutoff = legacy.DisplayLowerCutoff;
      settings.SecureSettings.DisplayLowerSub = legacy.DisplayLowerSub;
      settings.SecureSettings.DisplayUpperCutoff = legacy.DisplayUpperCutoff;
      settings.SecureSettings.DisplayUpperSub = legacy.DisplayUpperSub;
      settings.SecureSettings.DoCaptureAutoBright = legacy.DoCaptureAutoBright;
      settings.SecureSettings.DoDisplayAutoBright = legacy.DoDisplayAutoBright;
      settings.SecureSettings.Filters = legacy.Filters;
      settings.SecureSettings.gainFactor = legacy.gainFactor;

      settings.SecureSettings.ImpulseBaseThreshold = legacy.ImpulseBaseThreshold;
      settings.SecureSettings.ImpulseCycles = legacy.ImpulseCycles;
      settings.SecureSettings.ImpulseNeighborCount = legacy.ImpulseNeighborCount;
      settings.SecureSettings.ImpulseNeighborsEnable = legacy.ImpulseNeighborsEnable;
      settings.SecureSettings.ImpulseTargetEnable = legacy.ImpulseTargetEnable;

      settings.SecureSettings.nBiningMode = legacy.nBiningMode;
      settings.SecureSettings.nChainOffsetSelection = legacy.nChainOffsetSelection;
      settings.SecureSettings.nIntegerMode = legacy.nIntegerMode;
      settings.SecureSettings.nIntegrationTime = legacy.nIntegrationTime;
      settings.SecureSettings.nManualChainOffset = legacy.nManualChainOffset;
      settings.SecureSettings.nTriggeringLevel = legacy.nTriggeringLevel;
      settings.SecureSettings.nTriggerMode = legacy.nTriggerMode;
      settings.SecureSettings.remoteLoggingServer = legacy.remoteLoggingServer;
      settings.SecureSettings.SharpGain = legacy.SharpGain;
      settings.SecureSettings.SharpRadius = legacy.SharpRadius;
      settings.SecureSettings.TimeoutInMinutes = legacy.TimeoutInMinutes;
      // The legacy class has no Sharp2 fields, so these take the legacy SharpGain and SharpRadius.
      // A legacy SharpGain of 4.0 gives Sharp2Gain 4.0 rather than the 6.0 default.
      settings.SecureSettings.Sharp2Gain = legacy.SharpGain;
      settings.SecureSettings.Sharp2Radius = legacy.SharpRadius;
      settings.SecureSettings.UsePixelDotCompensator = legacy.UsePixelDotCompensator;
      settings.SecureSettings.UseRowAmplifierCompensator = legacy.UseRowAmplifierCompensator;
      settings.SecureSettings.LSNCycles = legacy.LSNCycles;

      // computerId is copied as stored in the legacy file, with no upper-casing, unlike the
      // SdkOpenSettings default.
      settings.OpenSettings.CalFileLocation = legacy.CalFileLocation;
      settings.OpenSettings.xLocation = legacy.xLocation;
      settings.OpenSettings.yLocation = legacy.yLocation;
      settings.OpenSettings.computerId = legacy.computerId;

      WriteSettings(settings);

    }
  
  
    /// <summary>
    /// FileMode.Create truncates or replaces sdksettings.xml, so every call rewrites the whole
    /// file. A null settings or SecureSettings throws before the file is opened.
    /// </summary>
    public static void WriteSettings(SdkSettings settings)
    {
      string folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
      folder = Path.Combine(folder, "XDR");
      Directory.CreateDirectory(folder);

      string filename = Path.Combine(folder, "sdksettings.xml");
      // Mutates the caller's object. The hash covers only the text from
      // SdkSecureSettings.ToString, so OpenSettings and any secure members left out of that string
      // do not affect it.
      settings.SecureHash = Crypto.GetSHA1Hash(settings.SecureSettings.ToString());

      XmlSerializer serializer = XmlSerializer.FromTypes(new[] { typeof(SdkSettings) })[0];

      using (Stream stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None))
      {
        serializer.Serialize(stream, settings);
      }

    }
  
  }

  internal static class Crypto
  {
    /// <summary>
    /// Hashes the ASCII bytes of the string and returns the digest as Base64. A 20-byte SHA-1
    /// digest always gives 28 characters: 7 groups of 4, ending in one '=' pad.
    /// </summary>
    internal static string GetSHA1Hash(string s)
    {
      // ASCIIEncoding turns every non-ASCII character into '?'. For example, a Filters value of
      // "é" hashes the same as "?".
      var encoder = new ASCIIEncoding();
      var data = encoder.GetBytes(s);
      var cryptoTransformSHA1 = new SHA1CryptoServiceProvider();
      return Convert.ToBase64String(cryptoTransformSHA1.ComputeHash(data));
    }
  
  }

  /// <summary>
  /// Root object for sdksettings.xml. Its public fields are serialized as child elements.
  /// SecureHash starts null and is filled in only by Writer.WriteSettings.
  /// </summary>
  public class SdkSettings
  {
    public SdkSecureSettings SecureSettings = new SdkSecureSettings();
    public SdkOpenSettings OpenSettings = new SdkOpenSettings();
    public string SecureHash = null;
  }

  /// <summary>
  /// XmlSerializer builds the object with these initializers and then overwrites only the elements
  /// present in the file. A file missing, say, nIntegrationTime loads with 500.
  /// </summary>
  public class SdkSecureSettings
  {

    // These are for the XPD
    public double DisplayContrast { get; set; } = 7.00;//Default is 7.00 by the spec
    public double DisplayGoalBrightness { get; set; } = 128;//Default is 128 by the spec
    public double DisplayBrightness { get; set; } = .57;//Default is .57 by the spec
    public double DisplayUpperCutoff { get; set; } = 30.0001;//Default is 30 by the spec
    public double DisplayLowerCutoff { get; set; } = 10.01; //Default is 10 by the spec
    public double DisplayLowerSub { get; set; }
    public bool DoDisplayAutoBright { get; set; } = true;
    public double DisplayUpperSub { get; set; } = 1; //Default is 1.0

    // These are for the C4 and Dentist
    public double CaptureContrast { get; set; } = 7.00;
    public double CaptureGoalBrightness { get; set; } = 128;
    public double CaptureBrightness { get; set; } = .57;
    public double CaptureUpperCutoff { get; set; } = 30.0001;
    public double CaptureLowerCutoff { get; set; } = 10.01;
    public double CaptureLowerSub { get; set; }
    public bool DoCaptureAutoBright { get; set; } = true;
    public double CaptureUpperSub { get; set; } = 1;

    // SDK settings
    public string remoteLoggingServer { get; set; } = "";
    public int nIntegerMode { get; set; } = 2;
    public int nIntegrationTime { get; set; } = 500;
    public int TimeoutInMinutes { get; set; } = 11;
    public bool deleteOldImages { get; set; }
    public int nTriggeringLevel { get; set; } = 250;
    public int SharpRadius { get; set; } = 5;
    public double SharpGain { get; set; } = 4.0;
    public int Sharp2Radius { get; set; } = 5;
    public double Sharp2Gain { get; set; } = 6.0;
    public int ImpulseNeighborCount { get; set; } = 4;
    public double ImpulseBaseThreshold { get; set; } = .04;
    public int ImpulseCycles { get; set; } = 1;
    public bool ImpulseNeighborsEnable { get; set; }
    public bool ImpulseTargetEnable { get; set; }
    public string Filters { get; set; } = "";
    /// <summary>
    /// This is a public field, not a property, yet it is still serialized. It is not part of
    /// ToString, so it does not change SecureHash.
    /// </summary>
    public string CalFileMissingMessage = "Could not find or get calibration file. Please contact Support.";
    public double gainFactor { get; set; }
    public int C4Gain { get; set; }
    public int C4TriggeringLevel { get; set; } = 120;
    public bool UseRowAmplifierCompensator { get; set; } = true;
    public bool UsePixelDotCompensator { get; set; } = true;
    public int LSNCycles { get; set; } = 1;

    // SDK settings
    public int nBiningMode { get; set; }
    public int nChainOffsetSelection { get; set; }
    public int nManualChainOffset { get; set; }
    public int nTriggerMode { get; set; }

    // SDK settings
    public bool UseXPD { get; set; }

    /// <summary>
    /// Builds the hash input as pipe-separated "Name:value" pairs in a fixed order. Reordering,
    /// renaming or adding entries changes SecureHash for unchanged values. The double values use
    /// the current culture, so DisplayBrightness 0.57 becomes "0.57" under en-US but "0,57" under
    /// de-DE, which gives a different hash. Sharp2Radius, Sharp2Gain, C4Gain, C4TriggeringLevel,
    /// UseXPD and CalFileMissingMessage are not included.
    /// </summary>
    public override string ToString()
    {
      return "DisplayContrast:" + DisplayContrast.ToString() +
      "|DisplayGoalBrightness:" + DisplayGoalBrightness.ToString() +
      "|DisplayBrightness:" + DisplayBrightness.ToString() +
      "|DisplayUpperCutoff:" + DisplayUpperCutoff.ToString() +
      "|DisplayLowerCutoff:" + DisplayLowerCutoff.ToString() +
      "|DoDisplayAutoBright:" + DoDisplayAutoBright.ToString() +
      "|DisplayLowerSub:" + DisplayLowerSub.ToString() +
      "|DisplayUpperSub:" + DisplayUpperSub.ToString() +

      "|CaptureContrast:" + CaptureContrast.ToString() +
      "|CaptureGoalBrightness:" + CaptureGoalBrightness.ToString() +
      "|CaptureBrightness:" + CaptureBrightness.ToString() +
      "|CaptureUpperCutoff:" + CaptureUpperCutoff.ToString() +
      "|CaptureLowerCutoff:" + CaptureLowerCutoff.ToString() +
            "|DoCaptureAutoBright:" + DoCaptureAutoBright.ToString() +
            "|CaptureLowerSub:" + CaptureLowerSub.ToString() +
            "|CaptureUpperSub:" + CaptureUpperSub.ToString() +


            "|deleteOldImages:" + deleteOldImages.ToString() +
            "|remoteLoggingServer:" + remoteLoggingServer +
            "|gainFactor:" + gainFactor.ToString() +
            "|nBiningMode:" + nBiningMode.ToString() +
            "|nChainOffsetSelection:" + nChainOffsetSelection.ToString() +
            "|nIntegerMode:" + nIntegerMode.ToString() +
            "|nIntegrationTime:" + nIntegrationTime.ToString() +
            "|nManualChainOffset:" + nManualChainOffset.ToString() +
            "|TimeoutInMinutes:" + TimeoutInMinutes.ToString() +
            "|nTriggeringLevel:" + nTriggeringLevel.ToString() +
            "|nTriggerMode:" + nTriggerMode.ToString() +

            "|SharpRadius:" + SharpRadius.ToString() +
            "|SharpGain:" + SharpGain.ToString() +

            "|ImpulseNeighborCount:" + ImpulseNeighborCount.ToString() +
            "|ImpulseBaseThreshold:" + ImpulseBaseThreshold.ToString() +
            "|ImpulseNeighborsEnable:" + ImpulseNeighborsEnable.ToString() +
            "|ImpulseTargetEnable:" + ImpulseTargetEnable.ToString() +
            "|ImpulseCycles:" + ImpulseCycles.ToString() +

      "|Filters:" + Filters +
            "|UseRowAmplifierCompensator:" + UseRowAmplifierCompensator.ToString() +
            "|UsePixelDotCompensator:" + UsePixelDotCompensator.ToString() +
            "|LSNCycles:" + LSNCycles.ToString();
    }
  
  
  
  }

  /// <summary>
  /// Window position and machine identity. This class sits outside the hashed string.
  /// </summary>
  public class SdkOpenSettings
  {
    // These are specific to the ipc remote control
    public int xLocation { get; set; } = 553;
    public int yLocation { get; set; } = 588;

    /// <summary>
    /// Evaluated on construction, so a file without a computerId element loads with the current
    /// machine name in upper case.
    /// </summary>
    public string computerId { get; set; } = System.Environment.MachineName.ToUpper();
    public string CalFileLocation { get; set; } = "";

    /// <summary>
    /// Uses "Name: value" with a space after the colon, unlike the secure ToString.
    /// </summary>
    public override string ToString()
    {
      return "computerId: " + computerId +
              "|CalFileLocation: " + CalFileLocation;
    }
  }

  // This xml serialized object defines the legacy settings.
  public class RemoteClientSettings
  {
    /// <summary>
    /// These defaults apply only to elements missing from the legacy XML, and ReadLegacySettings is
    /// the only code shown here that creates this type.
    /// </summary>
    public double DisplayContrast = 7.00;
    public double DisplayGoalBrightness = 128;
    public double DisplayBrightness = .57;
    public double DisplayUpperCutoff = 30.0001;
    public double DisplayLowerCutoff = 10.01;
    public double DisplayLowerSub;
    public bool DoDisplayAutoBright = true;
    public double DisplayUpperSub = 1; //Default is 1.0

    // These are for the C4 and Dentist
    public double CaptureContrast = 7.00;
    public double CaptureGoalBrightness = 128;
    public double CaptureBrightness = .57;
    public double CaptureUpperCutoff = 30.0001;
    public double CaptureLowerCutoff = 10.01;
    public double CaptureLowerSub;
    public bool DoCaptureAutoBright = true;
    public double CaptureUpperSub = 1;

    public bool deleteOldImages;
    /// <summary>
    /// Defaults to 0, not 553 and 588. A legacy file without these elements therefore migrates to
    /// position 0,0.
    /// </summary>
    public int xLocation;
    public int yLocation;
    public string computerId = System.Environment.MachineName;


    public string CalFileLocation = "";
    public double gainFactor;
    public int nBiningMode;
    public int nChainOffsetSelection;
    public int nIntegerMode = 2;
    public int nIntegrationTime = 500;
    public int nManualChainOffset;
    public int TimeoutInMinutes = 11;
    public int nTriggeringLevel = 250; // Default is 250 by the spec
    public int nTriggerMode;
    /// <summary>
    /// Not carried over by the legacy-to-new mapping, so the value is lost on upgrade.
    /// </summary>
    public string Registrar = "";

    public int SharpRadius = 5;
    public double SharpGain = 4.0;
    public int ImpulseNeighborCount = 4;
    public double ImpulseBaseThreshold = .04;

    /// <summary>
    /// Read from the legacy file but never copied into SdkSecureSettings.
    /// </summary>
    public int Impulse2NeighborCount = 4;
    public double Impulse2BaseThreshold = .04;

    /// <summary>
    /// Legacy defaults are true while SdkSecureSettings defaults to false. Because migration copies
    /// these values, an upgraded legacy file that omits the elements ends up with true.
    /// </summary>
    public bool ImpulseNeighborsEnable = true;
    public bool ImpulseTargetEnable = true;

    public int ImpulseCycles = 1;
    public string Filters = "";

    public string remoteLoggingServer = "";
    public string CalFileMissingMessage = "Could not find or get calibration file. Sensors not armed.";

    public bool UseRowAmplifierCompensator = true;
    public bool UsePixelDotCompensator = true;
    public int LSNCycles = 1;
  }
}
