using System.Text.Json;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>The saved settings (config.json in the data folder). Passwords are never written there.</summary>
public sealed class ConfigStore
{
    // A null for a non-nullable setting fails the read instead of leaving a null behind.
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNameCaseInsensitive = true,
        RespectNullableAnnotations = true,
    };

    /// <summary>
    /// Only builds the path; the folder is not created until Save.
    /// </summary>
    public ConfigStore(string dataDirectory) => FilePath = Path.Combine(dataDirectory, "config.json");

    public string FilePath { get; }

    /// <summary>The saved settings, or the defaults when there are none or they cannot be read.</summary>
    public SetupConfig LoadOrDefault()
    {
        try
        {
            // A file holding just "null" deserializes to null and gives the defaults too.
            return JsonSerializer.Deserialize<SetupConfig>(File.ReadAllText(FilePath), Json) ?? new SetupConfig();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Missing, unreadable or malformed files give the defaults. Any other exception
            // propagates.
            return new SetupConfig();
        }
    }

    public void Save(SetupConfig config)
    {
        // Creates the data folder on first save. The ! holds because Path.Combine always leaves a
        // directory part.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Overwrites the whole file. The JsonIgnore attributes keep both passwords out of it.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(config, Json));
    }

    /// <summary>
    /// Reads the settings of an unattended run (--config FILE). Unlike config.json, this file may hold the
    /// passwords. Every setting it does not know gives a warning. Throws IOException or JsonException.
    /// </summary>
    public static SetupConfig LoadExternal(string path, out IReadOnlyList<string> warnings)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var root = doc.RootElement;
        if (root.ValueKind != JsonValueKind.Object)
            throw new JsonException($"The settings file {path} must hold a JSON object, like {{ \"Port\": 3003 }}.");

        // Never null, because the root is an object. The passwords are JsonIgnore, so the loop
        // below reads them by hand.
        var config = root.Deserialize<SetupConfig>(Json)!;
        // Case-insensitive, to match PropertyNameCaseInsensitive. Read-only members like BaseUrl
        // count as known, so they are ignored without a warning.
        var known = typeof(SetupConfig).GetProperties().Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var unknown = new List<string>();
        foreach (var p in root.EnumerateObject())
        {
            // If a name appears twice, the last occurrence wins.
            if (p.Name.Equals(nameof(SetupConfig.DbPassword), StringComparison.OrdinalIgnoreCase))
                config.DbPassword = Text(p);
            else if (p.Name.Equals(nameof(SetupConfig.TrustStorePassword), StringComparison.OrdinalIgnoreCase))
                config.TrustStorePassword = Text(p);
            else if (!known.Contains(p.Name))
                unknown.Add($"Unknown setting '{p.Name}' in {Path.GetFileName(path)} was ignored.");
        }

        warnings = unknown;
        return config;
    }

    /// <summary>
    /// JSON null becomes empty text; a number or boolean fails the whole read.
    /// </summary>
    private static string Text(JsonProperty p) => p.Value.ValueKind switch
    {
        JsonValueKind.String => p.Value.GetString()!,
        JsonValueKind.Null => "",
        _ => throw new JsonException($"The setting '{p.Name}' must be text in quotes."),
    };
}
