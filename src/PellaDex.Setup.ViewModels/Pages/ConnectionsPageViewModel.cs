/*
 * Edits optional SSH key creation and a Java trust store for Git access. OnEnterAsync copies
 * State.Config into the backing fields, derives whether the SSH option is offered at all and
 * raises change notifications; setters then revalidate on change. BuildDraft and OnLeave apply one
 * mapping, to a clone for validation and to the live config: the SSH key is kept only when the
 * option is offered and ticked, and the trust store path and password are blanked when the trust
 * store is off. ExtraProblems adds the rule that a ticked trust store needs a path.
 */
using System.Collections.Generic;

namespace PellaDex.Setup.ViewModels.Pages;

public sealed class ConnectionsPageViewModel : SettingsPageViewModel
{
    public static readonly string[] KnownGitHosts = { "github.com", "gitlab.com", "bitbucket.org", "ssh.dev.azure.com" };
    private readonly IUiServices _ui;
    private bool _ssh;
    private bool _trust;
    private bool _showSshKeySetup;
    private string _host = "github.com";
    private string _trustPath = "";
    private string _trustPassword = "";

    public ConnectionsPageViewModel(WizardState state, IUiServices ui) : base(state)
    {
        _ui = ui;
        BrowseTrustStoreCommand = new RelayCommand(() =>
        {
            var picked = _ui.PickFile("Choose your trust store", "Java trust store (*.jks;*.ks;*.p12)|*.jks;*.ks;*.p12|All files (*.*)|*.*");
            // A null or empty result, such as a cancelled dialog, keeps the current path;
            // assigning through the property revalidates.
            if (!string.IsNullOrEmpty(picked)) TrustStorePath = picked;
        });
    }

    public override string Title => "Git access and certificates";
    public override string Subtitle => ShowSshKeySetup
        ? "Public repositories work without any setup. Private repositories need an SSH key if you want us to create one now. Add a trust store if your Git server or proxy uses a company certificate."
        : "Add a trust store if your Git server or proxy uses a company certificate.";
    public string CreateSshKeyLabel => "Create an SSH key for private repositories";
    protected override string[] Keys => new[] { "SshHost", "TrustStorePath", "TrustStorePassword" };

    /// <summary>Frequently used Git hosts; <see cref="SshHost"/> stays free text for other hosts.</summary>
    public IReadOnlyList<string> GitHosts => KnownGitHosts;

    public RelayCommand BrowseTrustStoreCommand { get; }

    /// <summary>True when hosted Git is used or the user already chose to set up a key earlier.</summary>
    public bool ShowSshKeySetup
    {
        get => _showSshKeySetup;
        // The private setter does not notify Subtitle, which depends on this value, so
        // OnEnterAsync raises it explicitly.
        private set => Set(ref _showSshKeySetup, value);
    }

    public bool UseSsh
    {
        get => _ssh;
        // ShowSshHostFields is computed from this value, so it is notified here alongside it.
        set { if (!Set(ref _ssh, value)) return; OnPropertyChanged(nameof(ShowSshHostFields)); Validate(); }
    }
    public bool ShowSshHostFields => UseSsh;
    public string SshHost { get => _host; set { if (Set(ref _host, value)) Validate(); } }
    public bool UseTrustStore { get => _trust; set { if (Set(ref _trust, value)) Validate(); } }
    public string TrustStorePath { get => _trustPath; set { if (Set(ref _trustPath, value)) Validate(); } }
    public string TrustStorePassword { get => _trustPassword; set { if (Set(ref _trustPassword, value)) Validate(); } }

    public string SshHostError => ErrorFor(nameof(SshHost));
    public string TrustStorePathError => ErrorFor(nameof(TrustStorePath));
    public string TrustStorePasswordError => ErrorFor(nameof(TrustStorePassword));

    protected override IEnumerable<Models.ConfigProblem> ExtraProblems()
    {
        // Uses the TrustStorePath key, the same one TrustStorePathError looks up.
        if (_trust && string.IsNullOrWhiteSpace(_trustPath))
            yield return new("TrustStorePath", "Choose your trust store file, or untick this option.");
    }

    protected override Models.SetupConfig BuildDraft()
    {
        var c = State.Config.Clone();
        c.SetupSshKey = ShowSshKeySetup && _ssh;
        // The host is written only together with a key, so an earlier SshHost survives when no key
        // is set up.
        if (c.SetupSshKey) c.SshHost = _host.Trim();
        c.TrustStorePath = _trust ? _trustPath.Trim() : "";
        c.TrustStorePassword = _trust ? _trustPassword : "";
        return c;
    }

    public override Task OnEnterAsync()
    {
        var c = State.Config;
        // Example: hosted Git off and no earlier key choice hides the SSH option, and BuildDraft
        // then sets SetupSshKey to false whatever _ssh holds.
        ShowSshKeySetup = c.UseHostedGit || c.SetupSshKey;
        _ssh = c.SetupSshKey;
        _host = c.SshHost;
        // A non-empty stored path is what marks the trust store as enabled, matching the blank
        // path written when it is off.
        _trust = c.TrustStorePath.Length > 0;
        _trustPath = c.TrustStorePath;
        _trustPassword = c.TrustStorePassword;
        foreach (var n in new[] { nameof(ShowSshKeySetup), nameof(UseSsh), nameof(ShowSshHostFields), nameof(SshHost), nameof(UseTrustStore), nameof(TrustStorePath), nameof(TrustStorePassword), nameof(CreateSshKeyLabel) })
            OnPropertyChanged(n);
        OnPropertyChanged(nameof(Subtitle));
        Validate();
        return Task.CompletedTask;
    }

    public override void OnLeave()
    {
        var c = State.Config;
        c.SetupSshKey = ShowSshKeySetup && _ssh;
        if (c.SetupSshKey) c.SshHost = _host.Trim();
        c.TrustStorePath = _trust ? _trustPath.Trim() : "";
        c.TrustStorePassword = _trust ? _trustPassword : "";
    }
}
