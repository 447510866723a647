/*
 * Reads the stored settings and prints their secure part, open part and hash. When given exactly
 * one argument that parses as a whole number, it first stores that number as the secure timeout,
 * writes the settings and reads them back.
 */
using System;
using SettingsInterface;

namespace Example
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      int timeout = 0;
      // Only a single argument is parsed; with none or several, timeout stays 0 and is never
      // stored.
      if (args.Length == 1 && !int.TryParse(args[0], out timeout))
      {
        Console.WriteLine("The argument must be a whole number of minutes: " + args[0]);
        return 1;
      }

      SdkSettings settings = Reader.ReadSettings();
      if (args.Length == 1)
      {
        settings.SecureSettings.TimeoutInMinutes = timeout;
        Writer.WriteSettings(settings);
        // Reading again prints what was stored, including the hash that was written.
        settings = Reader.ReadSettings();
      }

      Console.WriteLine("SecureSettings: " + settings.SecureSettings);
      Console.WriteLine("OpenSettings: " + settings.OpenSettings);
      Console.WriteLine("SecureHash: " + settings.SecureHash);
      return 0;
    }
  }
}
