/*
 * Edits the database engine and, for external engines, the connection details. The built-in engine
 * and the two external engines are exposed as three bool properties over one _engine string, so
 * radio buttons can bind to them, and SetEngine notifies all of them at once. OnEnterAsync loads
 * from State.Config, BuildDraft gives validation a cloned config with the connection fields
 * copied, and OnLeave writes back, with extra handling for the built-in engine and local hosts.
 */
namespace PellaDex.Setup.ViewModels.Pages;

public sealed class DatabasePageViewModel : SettingsPageViewModel
{
    private string _engine = "h2";
    private string _host = "";
    private string _port = "3306";
    private string _name = "pelladex";
    private string _user = "sa";
    private string _password = "";
    private string _ssl = "";
    private string _note = "";

    public DatabasePageViewModel(WizardState state) : base(state) { }

    public override string Title => "Database";
    public override string Subtitle => "The built-in database is recommended and needs no setup. If you use MySQL or MariaDB, the database and the user must already exist.";
    protected override string[] Keys => new[] { "DbEngine", "DbHost", "DbPort", "DbName", "DbUser", "DbSslMode", "DbPassword" };

    /// <summary>
    /// Setting false does nothing, so only the newly checked option changes the engine; the one
    /// being unchecked cannot clear it.
    /// </summary>
    public bool IsBuiltIn { get => _engine == "h2"; set { if (value) SetEngine("h2"); } }
    public bool IsMySql { get => _engine == "mysql"; set { if (value) SetEngine("mysql"); } }
    public bool IsMariaDb { get => _engine == "mariadb"; set { if (value) SetEngine("mariadb"); } }
    public bool IsExternal => _engine != "h2";
    public string Note { get => _note; private set => Set(ref _note, value); }

    private void SetEngine(string engine)
    {
        // Returns early when the engine is unchanged, avoiding repeated notifications and
        // validation.
        if (!Set(ref _engine, engine, nameof(DbEngine))) return;
        OnPropertyChanged(nameof(IsBuiltIn)); OnPropertyChanged(nameof(IsMySql));
        OnPropertyChanged(nameof(IsMariaDb)); OnPropertyChanged(nameof(IsExternal));
        Validate();
    }

    public string DbEngine => _engine;
    public string DbHost { get => _host; set { if (Set(ref _host, value)) Validate(); } }
    public string DbPort { get => _port; set { if (Set(ref _port, value)) Validate(); } }
    public string DbName { get => _name; set { if (Set(ref _name, value)) Validate(); } }
    public string DbUser { get => _user; set { if (Set(ref _user, value)) Validate(); } }
    public string DbPassword { get => _password; set { if (Set(ref _password, value)) Validate(); } }
    public string DbSslMode { get => _ssl; set { if (Set(ref _ssl, value)) Validate(); } }

    public string DbHostError => ErrorFor(nameof(DbHost));
    public string DbPortError => ErrorFor(nameof(DbPort));
    public string DbNameError => ErrorFor(nameof(DbName));
    public string DbUserError => ErrorFor(nameof(DbUser));
    public string DbSslModeError => ErrorFor(nameof(DbSslMode));
    public string DbPasswordError => ErrorFor(nameof(DbPassword));
    public string DbEngineError => ErrorFor(nameof(DbEngine));

    protected override Models.SetupConfig BuildDraft()
    {
        var c = State.Config.Clone();
        c.DbEngine = _engine;
        // The draft keeps a local host as typed; the rewrite to host.docker.internal happens only
        // in OnLeave.
        c.DbHost = _host.Trim();
        // Unparsable port text becomes 0 in the draft.
        c.DbPort = TryInt(_port, out var p) ? p : 0;
        c.DbName = _name.Trim();
        c.DbUser = _user.Trim();
        c.DbPassword = _password;
        c.DbSslMode = _ssl.Trim();
        return c;
    }

    public override Task OnEnterAsync()
    {
        var c = State.Config;
        // Fields are set directly, not through the setters, so no per-field validation runs until
        // the single Validate call below.
        _engine = c.DbEngine;
        _host = c.DbHost;
        _port = c.DbPort.ToString();
        _name = c.DbName;
        _user = c.DbUser;
        _password = c.DbPassword;
        _ssl = c.DbSslMode;
        foreach (var n in new[] { nameof(IsBuiltIn), nameof(IsMySql), nameof(IsMariaDb), nameof(IsExternal), nameof(DbHost), nameof(DbPort), nameof(DbName), nameof(DbUser), nameof(DbPassword), nameof(DbSslMode) })
            OnPropertyChanged(n);
        Validate();
        return Task.CompletedTask;
    }

    public override void OnLeave()
    {
        var c = State.Config;
        c.DbEngine = _engine;
        // With the built-in engine only the password is cleared; host, port, name, user and SSL
        // mode keep their stored values.
        if (_engine == "h2") { c.DbPassword = ""; return; }

        var host = _host.Trim();
        if (host is "localhost" or "127.0.0.1")
        {
            host = "host.docker.internal";
            Note = "Inside Docker, localhost is the container itself. We use host.docker.internal to reach the database on this computer.";
        }
        c.DbHost = host;
        c.DbPort = int.Parse(_port.Trim());
        c.DbName = _name.Trim();
        c.DbUser = _user.Trim();
        c.DbPassword = _password;
        c.DbSslMode = _ssl.Trim();
    }
}
