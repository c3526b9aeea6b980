/*
 * Backs the optional wizard page where the user says they will add repositories from a Git hosting
 * service. OnEnterAsync turns the shared WizardState config into the single WantHostedGit
 * checkbox. OnLeave writes the choice back to that config, clearing the SSH key choice when the
 * user opts out and filling in a default SSH host when they opt in.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.ViewModels.Pages;

public sealed class HostedRepositoriesPageViewModel : PageViewModel
{
    private readonly WizardState _state;
    private bool _wantHostedGit;

    public IReadOnlyList<string> HostingProviders { get; } =
        ["GitHub", "GitLab", "Bitbucket", "Azure DevOps", "Any Git server"];

    public HostedRepositoriesPageViewModel(WizardState state)
    {
        _state = state;
    }

    public override string Title => "Code in a Git hosting service";
    public override string Subtitle => "You can add more repositories later in PellaDex.";
    public string OptInLabel => "I will add repositories from a Git hosting service";
    public string HostingHelp =>
        "After setup, add repositories in PellaDex by pasting their clone URL. " +
        "We can create an SSH key for private repositories. Pull request reviews can be enabled later.";
    public string HostingCommon => "Most common";

    public bool WantHostedGit
    {
        get => _wantHostedGit;
        set => Set(ref _wantHostedGit, value);
    }

    public override bool CanGoNext => true; // optional step

    public override Task OnEnterAsync()
    {
        SetupConfig config = _state.Config;
        // The box starts ticked if either flag is set, so a config that asks for an SSH key shows
        // as opted in even when UseHostedGit is false.
        WantHostedGit = config.UseHostedGit || config.SetupSshKey;
        return Task.CompletedTask;
    }

    public override void OnLeave()
    {
        SetupConfig config = _state.Config;
        config.UseHostedGit = WantHostedGit;
        // Opting out also clears SetupSshKey; otherwise the next OnEnterAsync would tick the box
        // again because of the leftover SSH choice.
        if (!WantHostedGit)
        {
            config.SetupSshKey = false;
            return;
        }
        // Only a null, empty or whitespace host is replaced, so a host the user already set
        // survives leaving this page.
        if (string.IsNullOrWhiteSpace(config.SshHost))
            config.SshHost = "github.com";
    }
}
