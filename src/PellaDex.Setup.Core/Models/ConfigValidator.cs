/*
 * Collects every problem in a SetupConfig rather than stopping at the first, each keyed by the
 * name of the property at fault; ThrowIfInvalid joins their messages into one InvalidSettings
 * failure. Database fields are checked only for mysql and mariadb, trust store fields only when a
 * path is given, and the SSH host only when a key is requested.
 */
using System.Text.RegularExpressions;

namespace PellaDex.Setup.Models;

/// <summary>Checks a <see cref="SetupConfig"/> before it is installed; problems are keyed by the property name.</summary>
public static class ConfigValidator
{
    /// <summary>
    /// Shared regex fragments: EnvName matches a variable name such as JAVA_OPTS, and HostLabel
    /// matches one DNS label that neither starts nor ends with '-'.
    /// </summary>
    private const string EnvName = "[A-Za-z_][A-Za-z0-9_]*";
    private const string HostLabel = "[A-Za-z0-9]([A-Za-z0-9-]*[A-Za-z0-9])?";
    private static readonly string[] SslModes = { "disabled", "preferred", "required", "verify-ca", "verify-identity" };

    /// <summary>Every problem of the settings; empty when they can be installed.</summary>
    public static IReadOnlyList<ConfigProblem> Validate(SetupConfig c)
    {
        var problems = new List<ConfigProblem>();
        void Add(string key, string message) => problems.Add(new ConfigProblem(key, message));

        if (c.Port is < 1 or > 65535)
            Add(nameof(c.Port), "The port must be a number from 1 to 65535.");
        // An empty time zone is allowed; any other value must be an ID that this computer's time
        // zone database resolves.
        if (c.Timezone.Length > 0 && !TimeZoneInfo.TryFindSystemTimeZoneById(c.Timezone, out _))
            Add(nameof(c.Timezone), $"This computer does not know the time zone '{c.Timezone}'. Choose one from the list, or leave it empty for UTC.");
        if (c.MemoryPercent is < 10 or > 90)
            Add(nameof(c.MemoryPercent), "The memory share must be a number from 10 to 90 (percent).");
        // \A and \z anchor the whole string, and the first class plus {0,127} give 1 to 128
        // characters, so 'v1.2' passes while '.v1' and an empty tag fail.
        if (!Regex.IsMatch(c.ImageTag, @"\A[A-Za-z0-9_][A-Za-z0-9_.-]{0,127}\z"))
            Add(nameof(c.ImageTag), "The version must be a Docker tag: 1 to 128 letters, digits, '_', '.' or '-', not starting with '.' or '-'.");
        // Each segment is '/' plus one or more allowed characters, so '/a/b' passes while '/',
        // '/a/' and 'a' fail.
        if (c.PathPrefix.Length > 0 && !Regex.IsMatch(c.PathPrefix, @"\A(/[A-Za-z0-9._~-]+)+\z"))
            Add(nameof(c.PathPrefix), "The path prefix must be empty or look like /pelladex: it starts with '/', does not end with '/', and uses only letters, digits, '-', '_', '.' and '~'.");
        if (c.ServerThreads < 0)
            Add(nameof(c.ServerThreads), "The number of server threads must be 0 (automatic) or more.");
        foreach (var line in c.ExtraEnv.Where(l => !string.IsNullOrWhiteSpace(l)))
        {
            // [^\r\n]* keeps the value on one line, since each entry becomes one env file line;
            // 'A=1' passes, while '1A=x' and 'A' fail.
            if (!Regex.IsMatch(line, $@"\A{EnvName}=[^\r\n]*\z"))
                Add(nameof(c.ExtraEnv), $"The line '{line}' must look like NAME=value, where NAME starts with a letter or '_' and has only letters, digits and '_'.");
        }
        // 253 is the longest DNS host name; labels are joined by dots, so 'github.com' passes
        // while '-x.com' and an empty host fail.
        if (c.SetupSshKey && (c.SshHost.Length > 253 || !Regex.IsMatch(c.SshHost, $@"\A{HostLabel}(\.{HostLabel})*\z")))
            Add(nameof(c.SshHost), "Enter the Git server's host name, for example github.com.");
        if (c.TrustStorePath.Length > 0)
        {
            if (!File.Exists(c.TrustStorePath))
                Add(nameof(c.TrustStorePath), $"The trust store file '{c.TrustStorePath}' does not exist.");
            if (c.TrustStorePassword.Length == 0)
                Add(nameof(c.TrustStorePassword), "Enter the password of the trust store.");
        }

        if (c.DbEngine is not ("h2" or "mysql" or "mariadb"))
            Add(nameof(c.DbEngine), "The database must be h2 (built-in), mysql or mariadb.");
        if (c.DbEngine is "mysql" or "mariadb")
        {
            if (string.IsNullOrWhiteSpace(c.DbHost))
                Add(nameof(c.DbHost), "Enter the host name of the database server.");
            if (c.DbPort is < 1 or > 65535)
                Add(nameof(c.DbPort), "The database port must be a number from 1 to 65535.");
            if (string.IsNullOrWhiteSpace(c.DbName))
                Add(nameof(c.DbName), "Enter the name of the database.");
            if (string.IsNullOrWhiteSpace(c.DbUser))
                Add(nameof(c.DbUser), "Enter the database user.");
            if (c.DbPassword.Length == 0)
                Add(nameof(c.DbPassword), "Enter the password of the database user.");
            if (c.DbSslMode.Length > 0 && !SslModes.Contains(c.DbSslMode))
                Add(nameof(c.DbSslMode), "The SSL mode must be empty or one of: " + string.Join(", ", SslModes) + ".");
        }

        return problems;
    }

    /// <summary>Throws an <see cref="SetupErrorKind.InvalidSettings"/> failure listing every problem, if there is any.</summary>
    public static void ThrowIfInvalid(SetupConfig c)
    {
        var problems = Validate(c);
        if (problems.Count > 0)
            throw new SetupException(SetupErrorKind.InvalidSettings,
                string.Join(Environment.NewLine, problems.Select(p => p.Message)), null);
    }
}
