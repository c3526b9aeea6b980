/*
 * Shows the public key and host-specific instructions for adding it at a Git host, then runs a
 * connection test through the workflow. The host string given at construction drives the
 * instructions, the provider link and the example SSH address. The test result sets TestSucceeded,
 * which in turn changes the Next button's label.
 */
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>
/// Shows the public SSH key for PellaDex and tests access to the Git host.
/// </summary>
public sealed class SshKeyPageViewModel : PageViewModel
{
    private readonly ISetupWorkflow _workflow;
    private readonly IUiServices _ui;
    private readonly string _host;
    private bool _testing;
    private bool _ok;
    private string _result = "";
    private string _output = "";
    private string _copyStatus = "";

    public SshKeyPageViewModel(ISetupWorkflow workflow, IUiServices ui, string host, string publicKey)
    {
        _workflow = workflow;
        _ui = ui;
        _host = host;
        PublicKey = publicKey;

        CopyKeyCommand = new RelayCommand(CopyKey);
        TestCommand = new AsyncCommand(TestAsync);
        OpenProviderCommand = new RelayCommand(() => _ui.OpenUrl(ProviderUrl));
    }

    public override string Title => "Give PellaDex access to your private repositories";
    public override string Subtitle => "Add this public key to your account on " + _host + ". Then we test the connection.";
    /// <summary>
    /// The label changes to Continue only after a successful test; the TestSucceeded setter raises
    /// the change.
    /// </summary>
    public override string NextText => _ok ? "Continue" : "Skip for now";
    public override bool ShowBack => false;

    public string PublicKey { get; }

    /// <summary>
    /// Matching is on the exact host string, so any other value, including one that differs only in
    /// case, gets the generic service-account text.
    /// </summary>
    public string Instructions => _host switch
    {
        "github.com" => "GitHub: Settings, SSH and GPG keys, New SSH key. Select Authentication Key (not Signing Key). "
                      + "If your organization uses SAML single sign-on, also choose Configure SSO, then Authorize, next to the key. "
                      + "For one repository only, add the key under that repository's Settings, Deploy keys.",
        "gitlab.com" => "GitLab: Preferences, SSH Keys.",
        "bitbucket.org" => "Bitbucket: Personal settings, SSH keys.",
        _ => "Add the key to a user that has read access to your repositories. A dedicated service account is a good choice."
    };

    /// <summary>
    /// Unknown hosts fall back to the host's own root page over https.
    /// </summary>
    public string ProviderUrl => _host switch
    {
        "github.com" => "https://github.com/settings/keys",
        "gitlab.com" => "https://gitlab.com/-/user_settings/ssh_keys",
        "bitbucket.org" => "https://bitbucket.org/account/settings/ssh-keys/",
        _ => "https://" + _host
    };

    public string UrlHint => "In PellaDex, use SSH addresses for your projects, for example git@" + _host + ":ORG/REPO.git, not https:// addresses.";

    public RelayCommand CopyKeyCommand { get; }

    public string CopyStatus
    {
        get => _copyStatus;
        // HasCopyStatus is raised together with it, so the status area appears once a message is
        // set.
        private set { if (Set(ref _copyStatus, value)) OnPropertyChanged(nameof(HasCopyStatus)); }
    }

    public bool HasCopyStatus => !string.IsNullOrEmpty(CopyStatus);
    public RelayCommand OpenProviderCommand { get; }
    public AsyncCommand TestCommand { get; }

    public bool IsTesting
    {
        get => _testing;
        private set => Set(ref _testing, value);
    }

    public bool TestSucceeded
    {
        get => _ok;
        private set { if (Set(ref _ok, value)) OnPropertyChanged(nameof(NextText)); }
    }

    public string TestResult { get => _result; private set => Set(ref _result, value); }
    public string TestOutput { get => _output; private set => Set(ref _output, value); }

    private void CopyKey()
    {
        // The UI service reports whether the copy worked. When it did not, the status text tells
        // the user to copy the key by hand.
        CopyStatus = _ui.CopyToClipboard(PublicKey)
            ? "Public key copied to the clipboard. Paste it into your Git provider's SSH key form."
            : "Could not copy the key. Select the public key above and copy it manually.";
    }

    private async System.Threading.Tasks.Task TestAsync()
    {
        // IsTesting is cleared in finally, so the busy state ends even when the test throws.
        IsTesting = true;
        try
        {
            // No cancellation token is passed, so a test that has started runs until the workflow
            // returns.
            var result = await _workflow.TestSshAsync(_host, System.Threading.CancellationToken.None).ConfigureAwait(true);
            TestSucceeded = result.Success;
            TestResult = result.Message;
            TestOutput = result.Output;
        }
        catch (SetupException ex)
        {
            TestSucceeded = false;
            TestResult = ex.Message;
        }
        finally
        {
            IsTesting = false;
        }
    }
}
