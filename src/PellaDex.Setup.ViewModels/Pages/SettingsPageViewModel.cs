using System.Linq;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.ViewModels.Pages;

/// <summary>
/// Page that shows or edits part of the setup.
/// </summary>
public abstract class SettingsPageViewModel : PageViewModel
{
    protected SettingsPageViewModel(WizardState state) => State = state;

    /// <summary>
    /// The config keys this page edits. Each needs a matching "&lt;key&gt;Error" property for the
    /// notification in Validate.
    /// </summary>
    protected abstract string[] Keys { get; }
    protected WizardState State { get; }

    private System.Collections.Generic.IReadOnlyDictionary<string, string> _errors =
        new System.Collections.Generic.Dictionary<string, string>();

    protected virtual System.Collections.Generic.IEnumerable<ConfigProblem> ExtraProblems()
        => System.Array.Empty<ConfigProblem>();

    /// <summary>The setup as it would be with the current input, before it is validated.</summary>
    protected abstract SetupConfig BuildDraft();

    public string ErrorFor(string key) => _errors.TryGetValue(key, out var e) ? e : "";
    public bool HasErrors => _errors.Count > 0;
    public override bool CanGoNext => !HasErrors;

    protected void Validate()
    {
        var draft = BuildDraft();

        // Only keep the errors of the fields this page actually edits.
        _errors = ConfigValidator.Validate(draft)
            .Concat(ExtraProblems())
            .Where(p => Keys.Contains(p.Key))
            .GroupBy(p => p.Key)
            .ToDictionary(g => g.Key, g => g.First().Message);

        foreach (var key in Keys)
            OnPropertyChanged(key + "Error");

        OnPropertyChanged(nameof(HasErrors));
        RaiseCanGoNext();
    }

    /// <summary>
    /// Surrounding spaces are ignored. Null or non-numeric text gives false and 0.
    /// </summary>
    protected static bool TryInt(string? text, out int value) =>
        int.TryParse(text?.Trim(), out value);
}
