/*
 * Opens a file, folder or URL through the operating system shell, passing null arguments as an
 * empty string, without waiting for or tracking the started process.
 */
using System.Diagnostics;

namespace PellaDex.Setup.Operations;

/// <summary>Real implementation of <see cref="IShell"/>.</summary>
public sealed class ShellLauncher : IShell
{
    public void Start(string fileName, string? arguments = null)
    {
        Process.Start(new ProcessStartInfo(fileName)
        {
            Arguments = arguments ?? "",
            UseShellExecute = true,
        });
    }
}
