namespace PellaDex.Setup.Models;

/// <summary>A setting that is not valid, keyed by the <see cref="SetupConfig"/> property name.</summary>
public sealed record ConfigProblem(string Key, string Message);
