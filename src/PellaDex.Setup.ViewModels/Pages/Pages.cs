using System;
using System.Threading.Tasks;
using System.Windows.Input;
using PellaDex.Setup.Models;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>Which job the wizard is doing. Decides the page sequence and workflow action.</summary>
public enum WizardMode
{
    Install,
    Reconfigure,
    CleanReinstall,
    Resume
}

/// <summary>State shared by the wizard pages. Pages read and write it; the wizard assembles the sequence.</summary>
public sealed class WizardState
{
    /// <summary>
    /// The defaults describe a fresh Express install.
    /// </summary>
    public SetupType Type { get; set; } = SetupType.Express;
    public SetupConfig Config { get; set; } = new();
    public ExistingInstall Existing { get; set; } = ExistingInstall.None;
    public InstallKind Kind { get; set; } = InstallKind.Fresh;
    public WizardMode Mode { get; set; } = WizardMode.Install;

    /// <summary>
    /// Port PellaDex is currently listening on.
    /// </summary>
    public int PreviousPort { get; set; }

    public SetupResult? Result { get; set; }
}

/// <summary>A page of the wizard and the commands it offers to the shell.</summary>
public abstract class PageViewModel : ObservableObject
{
    public abstract string Title { get; }
    public virtual string Subtitle => "";
    public virtual string NextText => "Next";
    public virtual bool ShowBack => true;
    public virtual bool ShowNext => true;

    /// <summary>
    /// The default always allows Next. Pages that take input override this and call RaiseCanGoNext
    /// when the answer may change.
    /// </summary>
    public virtual bool CanGoNext => true;

    /// <summary>
    /// Page-contributed button shown in the wizard footer.
    /// </summary>
    public virtual bool ShowFooterButton => false;

    public virtual string FooterButtonText => "";

    public virtual string? FooterButtonToolTip => null;

    public virtual ICommand? FooterButtonCommand => null;

    /// <summary>Called when the page becomes visible.</summary>
    public virtual Task OnEnterAsync() => Task.CompletedTask;

    /// <summary>Called when the user moves away from the page.</summary>
    public virtual void OnLeave()
    {
    }

    /// <summary>
    /// Bindings re-read CanGoNext only when this is raised.
    /// </summary>
    protected void RaiseCanGoNext() => OnPropertyChanged(nameof(CanGoNext));
}

/// <summary>Display model for one preflight check.</summary>
public sealed class CheckItem
{
    public CheckItem(CheckResult r) => Result = r;

    public CheckResult Result { get; }
    public string Message => Result.Message;
    public bool IsBlocker => Result.Severity == CheckSeverity.Blocker;
    public bool IsWarning => Result.Severity == CheckSeverity.Warning;
    /// <summary>
    /// Info counts as OK, so only Blocker and Warning are flagged.
    /// </summary>
    public bool IsOk => Result.Severity is CheckSeverity.Ok or CheckSeverity.Info;
}
