/*
 * Stores the Discord refresh token in a "discord.session" file in the launcher settings directory,
 * encrypted with Windows DPAPI for the current user. All three methods swallow exceptions: Save
 * fails silently, Clear ignores errors, and Load returns null when the file is missing, unreadable
 * or cannot be decrypted.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GalnoRo.Launcher.Services;

public static class DiscordSessionStore
{
    private static string FilePath =>
        Path.Combine(LauncherSettingsStore.SettingsDirectory, "discord.session");

    public static void Save(string refreshToken)
    {
        try
        {
            Directory.CreateDirectory(LauncherSettingsStore.SettingsDirectory);
            var plain = Encoding.UTF8.GetBytes(refreshToken);
            // CurrentUser scope means another Windows account cannot decrypt the file, and Load
            // then returns null.
            var protectedBytes = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, protectedBytes);
        }
        catch { }
    }

    public static string? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var protectedBytes = File.ReadAllBytes(FilePath);
            var plain = ProtectedData.Unprotect(protectedBytes, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            return null;
        }
    }

    public static void Clear()
    {
        try { File.Delete(FilePath); } catch { }
    }
}
