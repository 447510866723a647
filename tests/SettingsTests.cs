/*
 * Runs the settings Reader and Writer against the real files and checks five behaviours: reading
 * with no file, writing and rereading, upgrading a legacy file, throwing on unreadable content,
 * and throwing on an unwritable path. The constructor and Dispose share one cleanup routine. Hash
 * works out the expected SecureHash on its own, so each test can check the stored hash without
 * trusting the library's value.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;
using SettingsInterface;
using Xunit;

namespace SettingsInterface.Tests
{
  // The library keeps its files in the real XDR folder, so every test lives in this
  // one class (xunit runs them one after another) and starts and ends with none there.
  public class SettingsTests : IDisposable
  {
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "XDR");
    static readonly string SettingsFile = Path.Combine(Folder, "sdksettings.xml");
    static readonly string LegacyFile = Path.Combine(Folder, "xdrclientsettings.xml");
    static readonly string BackupFile = Path.Combine(Folder, "xdrclientsettings.bak");

    public SettingsTests()
    {
      // File.Delete throws DirectoryNotFoundException when the folder is missing, so the folder
      // must exist before the cleanup runs.
      Directory.CreateDirectory(Folder);
      Dispose();
    }

    public void Dispose()
    {
      // WriteFailureThrowsAndKeepsLegacyFile leaves a directory at the settings path. It must be
      // removed first, because File.Delete on a directory path throws.
      if (Directory.Exists(SettingsFile)) { Directory.Delete(SettingsFile); }
      File.Delete(SettingsFile);
      File.Delete(LegacyFile);
      File.Delete(BackupFile);
    }

    static string Hash(SdkSecureSettings secure)
    {
      // The secure part's ToString text is encoded as ASCII, hashed with SHA-1, then encoded as
      // Base64.
      return Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(secure.ToString())));
    }

    [Fact]
    public void ReadSettingsWithoutFileWritesAndReturnsDefaults()
    {
      SdkSettings settings = Reader.ReadSettings();

      // With no file present, reading is expected to create the settings file as well as return
      // defaults.
      Assert.True(File.Exists(SettingsFile));
      Assert.Equal(new SdkSecureSettings().ToString(), settings.SecureSettings.ToString());
      Assert.Equal(new SdkOpenSettings().ToString(), settings.OpenSettings.ToString());
      Assert.Equal(Hash(settings.SecureSettings), settings.SecureHash);
    }

    [Fact]
    public void WriteSettingsStoresEverySettingWithItsHash()
    {
      SdkSettings settings = new SdkSettings();
      settings.SecureSettings.TimeoutInMinutes = 20;
      settings.SecureSettings.Filters = "median";
      settings.OpenSettings.CalFileLocation = "/cal/a.cal";
      Writer.WriteSettings(settings);
      // The hash is kept so later writes can show that open changes leave it alone while secure
      // changes alter it.
      string firstHash = settings.SecureHash;

      SdkSettings read = Reader.ReadSettings();
      Assert.Equal(settings.SecureSettings.ToString(), read.SecureSettings.ToString());
      Assert.Equal(settings.OpenSettings.ToString(), read.OpenSettings.ToString());
      Assert.Equal(Hash(settings.SecureSettings), read.SecureHash);

      settings.OpenSettings.xLocation = 1;
      Writer.WriteSettings(settings);
      // The test expects WriteSettings to set SecureHash on the object passed in, so it is
      // compared without rereading.
      Assert.Equal(firstHash, settings.SecureHash);

      settings.SecureSettings.LSNCycles = 3;
      Writer.WriteSettings(settings);
      Assert.NotEqual(firstHash, settings.SecureHash);
      Assert.Equal(settings.SecureHash, Reader.ReadSettings().SecureHash);
    }

    [Fact]
    public void ReadSettingsUpgradesLegacyFile()
    {
      RemoteClientSettings legacy = new RemoteClientSettings();
      legacy.TimeoutInMinutes = 30;
      // These legacy fields are expected to map to differently named secure fields, for example
      // SharpGain to Sharp2Gain.
      legacy.SharpGain = 2.5;
      legacy.SharpRadius = 3;
      legacy.ImpulseNeighborsEnable = false;
      legacy.computerId = "LEGACYPC";
      legacy.xLocation = 7;
      using (Stream stream = File.Create(LegacyFile))
      {
        new XmlSerializer(typeof(RemoteClientSettings)).Serialize(stream, legacy);
      }
      // The older backup text shows that the upgrade replaces the backup with the legacy file's
      // contents.
      File.WriteAllText(BackupFile, "older backup");

      SdkSettings settings = Reader.ReadSettings();

      Assert.False(File.Exists(LegacyFile));
      Assert.Contains("LEGACYPC", File.ReadAllText(BackupFile));
      Assert.Equal(30, settings.SecureSettings.TimeoutInMinutes);
      Assert.Equal(2.5, settings.SecureSettings.Sharp2Gain);
      Assert.Equal(3, settings.SecureSettings.Sharp2Radius);
      Assert.False(settings.SecureSettings.ImpulseNeighborsEnable);
      Assert.Equal("LEGACYPC", settings.OpenSettings.computerId);
      Assert.Equal(7, settings.OpenSettings.xLocation);
      Assert.Equal(Hash(settings.SecureSettings), settings.SecureHash);
    }

    [Fact]
    public void ReadSettingsThrowsForUnreadableFiles()
    {
      File.WriteAllText(SettingsFile, "not xml");
      Assert.Throws<FileLoadException>(() => Reader.ReadSettings());

      // The file is well-formed XML that deserializes to null, and this too must be rejected.
      File.WriteAllText(SettingsFile, "<?xml version=\"1.0\"?><SdkSettings xsi:nil=\"true\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" />");
      Assert.Throws<FileLoadException>(() => Reader.ReadSettings());

      // A legacy file that cannot be read must make reading throw and must stay on disk.
      File.WriteAllText(LegacyFile, "not xml");
      Assert.Throws<FileLoadException>(() => Reader.ReadSettings());
      Assert.True(File.Exists(LegacyFile));
    }

    [Fact]
    public void WriteFailureThrowsAndKeepsLegacyFile()
    {
      // A directory at the settings path makes writing there fail with
      // UnauthorizedAccessException.
      Directory.CreateDirectory(SettingsFile);
      Assert.Throws<UnauthorizedAccessException>(() => Writer.WriteSettings(new SdkSettings()));

      using (Stream stream = File.Create(LegacyFile))
      {
        new XmlSerializer(typeof(RemoteClientSettings)).Serialize(stream, new RemoteClientSettings());
      }
      // The upgrade's write fails the same way, and the legacy file must survive that failure.
      Assert.Throws<UnauthorizedAccessException>(() => Reader.ReadSettings());
      Assert.True(File.Exists(LegacyFile));
    }
  }
}
