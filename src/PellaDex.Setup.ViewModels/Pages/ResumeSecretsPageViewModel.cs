/*
 * Collects the passwords a resumed setup needs again and writes them into the shared config when
 * the page is left.
 */
using PellaDex.Setup.Models;

namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>
/// A continued installation re-runs every phase from the start. Passwords we do not remember
/// are asked again, instead of putting them into the state file.
/// </summary>
public sealed class ResumeSecretsPageViewModel : PageViewModel
{
    private readonly WizardState _state;
    private string _dbPassword = "";
    private string _trustPassword = "";

    public ResumeSecretsPageViewModel(WizardState state) => _state = state;

    public override string Title => "Welcome back";
    public override string Subtitle => "Setup continues where it stopped. We do not store passwords, so please enter them again.";

    /// <summary>
    /// A database password is needed for every engine except the built-in h2. A trust store
    /// password is needed only when a trust store path is set.
    /// </summary>
    public bool NeedsDbPassword => _state.Config.DbEngine != "h2";
    public bool NeedsTrustStorePassword => _state.Config.TrustStorePath.Length > 0;
    public bool NeedsAnything => NeedsDbPassword || NeedsTrustStorePassword;

    public string DbPassword
    {
        get => _dbPassword;
        set { if (Set(ref _dbPassword, value)) RaiseCanGoNext(); }
    }

    public string TrustStorePassword
    {
        get => _trustPassword;
        set { if (Set(ref _trustPassword, value)) RaiseCanGoNext(); }
    }

    /// <summary>
    /// Next is allowed once each needed password is non-empty; a password that isn't needed may
    /// stay blank.
    /// </summary>
    public override bool CanGoNext =>
        (!NeedsDbPassword || _dbPassword.Length > 0) &&
        (!NeedsTrustStorePassword || _trustPassword.Length > 0);

    public override void OnLeave()
    {
        // Both values are written whether or not they were needed.
        _state.Config.DbPassword = _dbPassword;
        _state.Config.TrustStorePassword = _trustPassword;
    }
}
