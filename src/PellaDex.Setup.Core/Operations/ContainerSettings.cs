/*
 * Turns a SetupConfig into NAME=value lines for the container. Optional lines appear only when
 * their setting is set, and database lines only for mysql or mariadb. The ExtraEnv lines come
 * last, unchanged.
 */
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>The container's settings, as the lines of a <c>docker run --env-file</c> file.</summary>
public static class ContainerSettings
{
    public static IReadOnlyList<string> EnvLines(SetupConfig c)
    {
        var lines = new List<string>();
        if (c.Timezone.Length > 0)
            lines.Add("TZ=" + c.Timezone);
        if (c.PathPrefix.Length > 0)
            lines.Add("PELLADEX_PATH_PREFIX=" + c.PathPrefix);
        if (c.ServerThreads > 0)
            lines.Add($"PELLADEX_SERVER_THREADS={c.ServerThreads}");
        if (c.LargeCodebase)
            lines.Add($"JAVA_TOOL_OPTIONS=-XX:MaxRAMPercentage={c.MemoryPercent}");
        if (c.TrustStorePath.Length > 0)
        {
            // ContainerManager mounts the file there.
            lines.Add("PELLADEX_TRUSTSTORE=/java-truststore.ks");
            lines.Add("PELLADEX_TRUSTSTORE_PASSWORD=" + c.TrustStorePassword);
        }

        lines.Add("PELLADEX_DB_ENGINE=" + c.DbEngine);
        if (c.DbEngine is "mysql" or "mariadb")
        {
            lines.Add("PELLADEX_DB_HOST=" + c.DbHost);
            lines.Add($"PELLADEX_DB_PORT={c.DbPort}");
            lines.Add("PELLADEX_DB_NAME=" + c.DbName);
            lines.Add("PELLADEX_DB_USER=" + c.DbUser);
            lines.Add("PELLADEX_DB_PASSWORD=" + c.DbPassword);
            if (c.DbSslMode.Length > 0)
                lines.Add("PELLADEX_DB_SSL_MODE=" + c.DbSslMode);
        }

        // Blank lines are dropped, as ConfigValidator skips them too; the others pass through as
        // written.
        lines.AddRange(c.ExtraEnv.Where(l => !string.IsNullOrWhiteSpace(l)));
        return lines;
    }
}
