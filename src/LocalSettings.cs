/*
 * Keeps DeviceSettings as JSON, encrypted for the current Windows user, in one file under local
 * application data. Load decrypts and validates the file, and falls back to default rules with no
 * PIN when nothing has been saved yet. Save encrypts first, then writes a temporary file and moves
 * it over the settings file.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using IxleTro.Core;

namespace IxleTro.App;

/// <summary>Writes per-device settings through a complete encrypted temporary file and atomic replacement.</summary>
internal sealed class LocalSettings
{
    private const int MaximumSettingsBytes = 1024 * 1024;
    private readonly string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorneRia", "IxleTro");
    private string SettingsFile => Path.Combine(directory, "device-settings.bin");
    public DeviceSettings Load()
    {
        try
        {
            using FileStream input = File.OpenRead(SettingsFile);
            // The length is checked before the int cast, so the buffer is never larger than
            // 1,048,576 bytes.
            if (input.Length > MaximumSettingsBytes) throw new InvalidDataException("Settings are too large.");
            byte[] encrypted = new byte[(int)input.Length];
            input.ReadExactly(encrypted);
            byte[] decrypted = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            try
            {
                var settings = JsonSerializer.Deserialize<DeviceSettings>(decrypted);
                // Any missing or invalid section rejects the whole file. DailyMinutes must be 1 to
                // 1440, so 0 or 1441 fails, while a null Pin passes.
                if (settings?.Rules?.Bedtime is not { IsValid: true } || settings.Rules.School is not { IsValid: true } || settings.Rules.Applications is null ||
                    settings.Rules.Applications.Any(string.IsNullOrWhiteSpace) || settings.Rules.DailyMinutes is < 1 or > 1440 || settings.Pin is { IsValid: false })
                    throw new InvalidDataException("Invalid device settings.");
                return settings;
            }
            finally
            {
                // Clears the plaintext whether validation returns or throws.
                CryptographicOperations.ZeroMemory(decrypted);
            }
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            // Only a missing file or folder gives defaults; corrupt data still throws.
            return new DeviceSettings(FamilyRules.Default, null);
        }
    }

    public void Save(DeviceSettings settings)
    {
        Directory.CreateDirectory(directory);
        byte[] serialized = JsonSerializer.SerializeToUtf8Bytes(settings);
        string temporaryFile = Path.Combine(directory, Guid.NewGuid() + ".tmp");
        try
        {
            byte[] encrypted = ProtectedData.Protect(serialized, null, DataProtectionScope.CurrentUser);
            // Checking the ciphertext size means Load's limit accepts anything Save wrote.
            if (encrypted.Length > MaximumSettingsBytes) throw new InvalidDataException("Settings are too large.");
            using (var output = new FileStream(temporaryFile, FileMode.CreateNew, FileAccess.Write))
            {
                output.Write(encrypted);
                output.Flush(flushToDisk: true);
            }
            File.Move(temporaryFile, SettingsFile, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(serialized);
            // Also runs after a successful move, when the temporary file is already gone.
            File.Delete(temporaryFile);
        }
    }
}
