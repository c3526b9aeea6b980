using System.Security.Cryptography;
using System.Text.RegularExpressions;
using PellaDex.Setup.Models;
using PellaDex.Setup.Telemetry;

namespace PellaDex.Setup.Operations;

/// <summary>
/// Parses `docker pull` output lines into a share of finished layers,
/// so the UI shows a percentage instead of raw lines.
/// </summary>
public sealed class PullProgressTracker
{
    // Tracked layer ids, so the fraction counts layers rather than status lines.
    private readonly HashSet<string> _layers = new();

    /// <summary>
    /// Sets make repeated status lines for one layer count once; Fraction can fall as new layers
    /// appear.
    /// </summary>
    private readonly HashSet<string> _done = new();

    private static readonly Regex Line = new(@"^(?<id>[0-9a-f]{12}): (?<status>.+)$",
        RegexOptions.Compiled);

    public string LastMessage { get; private set; } = "";

    /// <summary>Share of layers finished (downloaded or already present); null before any are seen.</summary>
    public double? Fraction => _layers.Count == 0 ? null : (double)_done.Count / _layers.Count;

    public void Add(string line)
    {
        line = line.Trim();
        if (line.Length == 0) return;
        // Set before matching, so lines without a layer id still update the shown message.
        LastMessage = line;
        var match = Line.Match(line);
        if (!match.Success) return;
        var id = match.Groups["id"].Value;
        var status = match.Groups["status"].Value;
        if (status.StartsWith("Pulling fs layer", StringComparison.Ordinal)
            || status.StartsWith("Waiting", StringComparison.Ordinal))
            _layers.Add(id);
        if (status.StartsWith("Pull complete", StringComparison.Ordinal)
            || status.StartsWith("Already exists", StringComparison.Ordinal))
        {
            // Adding here too keeps _done a subset of _layers, so Fraction never exceeds 1 for
            // layers first seen as complete.
            _layers.Add(id);
            _done.Add(id);
        }
    }
}
