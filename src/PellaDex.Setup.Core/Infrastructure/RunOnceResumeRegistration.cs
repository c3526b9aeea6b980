/*
 * Writes and deletes one value under the current user's RunOnce key; Windows runs the stored
 * command line at the next sign-in.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace PellaDex.Setup.Infrastructure;

/// <summary>Starts setup again once at the user's next sign-in (HKCU RunOnce).</summary>
[SupportedOSPlatform("windows")]
public sealed class RunOnceResumeRegistration : IResumeRegistration
{
    private const string KeyPath = @"Software\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string ValueName = "PellaDexSetupResume";

    public void Register(string executablePath, string arguments)
    {
        using var key = Registry.CurrentUser.CreateSubKey(KeyPath);
        // The path is quoted so spaces survive; TrimEnd drops the trailing space when arguments is
        // empty.
        key.SetValue(ValueName, $"\"{executablePath}\" {arguments}".TrimEnd());
    }

    public void Clear()
    {
        using var key = Registry.CurrentUser.OpenSubKey(KeyPath, writable: true);
        key?.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
