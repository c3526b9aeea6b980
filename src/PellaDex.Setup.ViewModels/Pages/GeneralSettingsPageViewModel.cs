/*
 * Edits port, time zone, auto-start and memory share for the install. OnEnterAsync loads
 * State.Config into the fields, filling an empty time zone from the workflow's detection, and
 * setters revalidate on change; BuildDraft hands validation a cloned config and OnLeave writes the
 * values back. On top of validation, the port is checked live against other programs through the
 * workflow: PortError shows that message when validation has none, and CanGoNext refuses a busy
 * port. The time zone list is built once per instance from the system's zones.
 */
using System.Collections.ObjectModel;
using PellaDex.Setup.Operations;

namespace PellaDex.Setup.ViewModels.Pages;

public sealed class GeneralSettingsPageViewModel : SettingsPageViewModel
{
    private readonly ISetupWorkflow _workflow;
    private bool _autoStart;
    private bool _large;
    private readonly ObservableCollection<string> _timezones = CreateTimezones();
    private string _port = "3003";
    private string _timezone = "";
    private string _memory = "60";

    public GeneralSettingsPageViewModel(WizardState state, ISetupWorkflow workflow) : base(state) => _workflow = workflow;

    public override string Title => "General settings";
    public override string Subtitle => "These settings are optional. The defaults work for most computers.";
    protected override string[] Keys => new[] { "Port", "Timezone", "MemoryPercent" };

    public IReadOnlyList<string> Timezones => _timezones;

    public string Port { get => _port; set { if (Set(ref _port, value)) Validate(); } }
    public string Timezone { get => _timezone; set { if (Set(ref _timezone, value)) Validate(); } }
    /// <summary>
    /// Auto-start needs no validation and is left out of BuildDraft; it is stored only by OnLeave.
    /// </summary>
    public bool AutoStart { get => _autoStart; set { Set(ref _autoStart, value); } }
    public bool LargeCodebase { get => _large; set { if (Set(ref _large, value)) OnPropertyChanged(nameof(ShowMemory)); } }
    public string MemoryPercent { get => _memory; set { if (Set(ref _memory, value)) Validate(); } }
    public bool ShowMemory => _large;

    /// <summary>
    /// Validation errors come first; the busy-port message shows only for an otherwise valid port.
    /// </summary>
    public string PortError { get { var e = ErrorFor(nameof(Port)); return !string.IsNullOrEmpty(e) ? e : PortBusyMessage(); } }
    public string TimezoneError => ErrorFor(nameof(Timezone));
    public string MemoryPercentError => ErrorFor(nameof(MemoryPercent));
    public override bool CanGoNext => base.CanGoNext && PortBusyMessage().Length == 0;

    /// <summary>Message when the chosen valid port is already taken by another program.</summary>
    private string PortBusyMessage()
    {
        // Unparsable or out-of-range text yields no message here, leaving the error to validation;
        // for example "70000" gets no busy check.
        if (!TryInt(_port, out var p) || p is < 1 or > 65535) return "";
        if (p == State.PreviousPort) return ""; // our own previous install may still be listening here
        // Asks the workflow on every call, so each read of PortError or CanGoNext probes the port
        // again.
        return _workflow.IsPortInUse(p)
            ? $"Port {p} is already used by another program. Choose another port."
            : "";
    }

    protected override Models.SetupConfig BuildDraft()
    {
        var c = State.Config.Clone();
        c.Port = TryInt(_port, out var p) ? p : 0;
        c.Timezone = _timezone.Trim();
        c.MemoryPercent = TryInt(_memory, out var m) ? m : 0;
        c.LargeCodebase = _large;
        return c;
    }

    public override Task OnEnterAsync()
    {
        var c = State.Config;
        _port = c.Port.ToString();
        _timezone = c.Timezone.Length > 0 ? c.Timezone : _workflow.DetectTimezone();
        // Keep a custom zone from an earlier run selectable even though it is not in the list.
        if (_timezone.Length > 0 && !_timezones.Contains(_timezone)) _timezones.Add(_timezone);
        _autoStart = c.AutoStart;
        _large = c.LargeCodebase;
        // The memory text is loaded even when LargeCodebase is off, and OnLeave writes it back in
        // either case.
        _memory = c.MemoryPercent.ToString();
        foreach (var n in new[] { nameof(Port), nameof(Timezone), nameof(AutoStart), nameof(LargeCodebase),
            nameof(MemoryPercent), nameof(ShowMemory) })
            OnPropertyChanged(n);
        Validate();
        return Task.CompletedTask;
    }

    /// <summary>Lists the system's time zones by IANA name; Windows-format ids are converted when possible and never emitted.</summary>
    private static ObservableCollection<string> CreateTimezones()
    {
        // The SortedSet removes duplicate names and keeps the list in ordinal order; UTC is always
        // present.
        var zones = new SortedSet<string>(StringComparer.Ordinal) { "UTC" };
        foreach (var z in TimeZoneInfo.GetSystemTimeZones())
        {
            // Ids containing '/' are taken as IANA names already; others are converted, and ones
            // with no IANA mapping are dropped.
            if (z.Id.Contains('/')) zones.Add(z.Id);
            else if (TimeZoneInfo.TryConvertWindowsIdToIanaId(z.Id, "001", out var iana) && iana is not null)
                zones.Add(iana);
        }
        return new ObservableCollection<string>(zones);
    }

    public override void OnLeave()
    {
        var c = State.Config;
        c.Port = int.Parse(_port.Trim());
        c.Timezone = _timezone.Trim();
        c.AutoStart = _autoStart;
        c.LargeCodebase = _large;
        c.MemoryPercent = int.Parse(_memory.Trim());
    }
}
