/*
 * Edits four advanced settings as text fields and maps them onto the shared setup config.
 * OnEnterAsync loads the fields from State.Config and raises change notifications, each setter
 * revalidates when its value changes, BuildDraft gives validation a cloned config, and OnLeave
 * writes the same values back. Extra environment entries are edited as one multi-line string and
 * stored as a list of lines.
 */
namespace PellaDex.Setup.ViewModels.Pages;

public sealed class AdvancedPageViewModel : SettingsPageViewModel
{
    private string _tag = "latest";
    private string _prefix = "";
    private string _threads = "0";
    private string _extra = "";

    public AdvancedPageViewModel(WizardState state) : base(state) { }

    public override string Title => "Advanced settings";
    public override string Subtitle => "Only change these if you know you need to.";
    protected override string[] Keys => new[] { "ImageTag", "PathPrefix", "ServerThreads", "ExtraEnv" };

    public string ImageTag { get => _tag; set { if (Set(ref _tag, value)) Validate(); } }
    public string PathPrefix { get => _prefix; set { if (Set(ref _prefix, value)) Validate(); } }
    public string ServerThreads { get => _threads; set { if (Set(ref _threads, value)) Validate(); } }
    public string ExtraEnv { get => _extra; set { if (Set(ref _extra, value)) Validate(); } }

    public string ImageTagError => ErrorFor(nameof(ImageTag));
    public string PathPrefixError => ErrorFor(nameof(PathPrefix));
    public string ServerThreadsError => ErrorFor(nameof(ServerThreads));
    public string ExtraEnvError => ErrorFor(nameof(ExtraEnv));

    /// <summary>
    /// Splits on '\n' and trims each entry, so Windows line ends lose their '\r' and blank lines
    /// vanish: "A=1\r\n\r\n B=2 " becomes ["A=1", "B=2"].
    /// </summary>
    private List<string> Lines() => _extra.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    protected override Models.SetupConfig BuildDraft()
    {
        var c = State.Config.Clone();
        c.ImageTag = _tag.Trim();
        c.PathPrefix = _prefix.Trim();
        // A draft needs an int, so thread text such as "abc" is stored as -1 here.
        c.ServerThreads = TryInt(_threads, out var t) ? t : -1;
        c.ExtraEnv = Lines();
        return c;
    }

    public override Task OnEnterAsync()
    {
        var c = State.Config;
        _tag = c.ImageTag;
        _prefix = c.PathPrefix;
        _threads = c.ServerThreads.ToString();
        // Joined with the platform newline; Lines splits it back into the same list.
        _extra = string.Join(Environment.NewLine, c.ExtraEnv);
        foreach (var n in new[] { nameof(ImageTag), nameof(PathPrefix), nameof(ServerThreads), nameof(ExtraEnv) })
            OnPropertyChanged(n);
        Validate();
        return Task.CompletedTask;
    }

    public override void OnLeave()
    {
        var c = State.Config;
        c.ImageTag = _tag.Trim();
        c.PathPrefix = _prefix.Trim();
        c.ServerThreads = int.Parse(_threads.Trim());
        c.ExtraEnv = Lines();
    }
}
