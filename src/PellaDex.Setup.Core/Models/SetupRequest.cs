using System.Collections.Generic;

namespace PellaDex.Setup.Models;

/// <summary>Everything the setup engine needs to perform an install.</summary>
public sealed class SetupRequest
{
  /// <summary>
  /// Required, so an object initializer that leaves it out does not compile.
  /// </summary>
  public required SetupConfig Config { get; init; }

  /// <summary>First-time install vs. reconfiguring an existing one.</summary>
  public InstallKind Kind { get; init; }

  /// <summary>Setup type: "express" (default) or "custom".</summary>
  public string SetupType { get; set; } = "express";

  /// <summary>True for a silent, unattended run.</summary>
  public bool IsSilent { get; set; }

  /// <summary>True when the run supplied its own external configuration.</summary>
  public bool HasExternalConfig { get; set; }
}

/// <summary>Result of an install.</summary>
public sealed class SetupResult
{
  /// <summary>
  /// Empty rather than null by default, so callers can use it without a null check.
  /// </summary>
  public string OpenUrl { get; init; } = "";
  /// <summary>
  /// Null when no SSH key was set up.
  /// </summary>
  public string? SshPublicKey { get; init; }
  /// <summary>
  /// Starts empty, never null, unless a caller sets it to null.
  /// </summary>
  public List<string> CopiedRepositories { get; init; } = new();
  /// <summary>
  /// Null when nothing was cloned to the host.
  /// </summary>
  public string? LocalClonesHostPath { get; init; }
  /// <summary>Non-fatal problems for the caller to log; empty on a clean run.</summary>
  public List<string> Warnings { get; init; } = new();
}

/// <summary>Thin projection of the configuration the engine takes in InstallAsync and reads back for its SetupResult.</summary>
public sealed class SetupConfig
{
  /// <inheritdoc cref="PageOptions.Port"/>
  public int Port { get; set; } = 3003;

  /// <summary>Web URL at the context root, e.g. http://localhost:3003.</summary>
  public string BaseUrl => $"http://localhost:{Port}";

  /// <summary>The page the browser should open.</summary>
  public string OpenUrl => BaseUrl + PathPrefix;

  /// <inheritdoc cref="PageOptions.ImageTag"/>
  public string ImageTag { get; set; } = "latest";

  /// <inheritdoc cref="PageOptions.AutoStart"/>
  public bool AutoStart { get; set; }

  /// <inheritdoc cref="PageOptions.Timezone"/>
  public string Timezone { get; set; } = "";

  /// <inheritdoc cref="PageOptions.EnableTelemetry"/>
  public bool EnableTelemetry { get; set; } = true;

  /// <inheritdoc cref="PageOptions.UseHostedGit"/>
  public bool UseHostedGit { get; set; }

  /// <inheritdoc cref="PageOptions.SshHost"/>
  public string SshHost { get; set; } = "github.com";

  /// <inheritdoc cref="PageOptions.LocalReposToCopy"/>
  public List<string> LocalReposToCopy { get; set; } = new();

  /// <inheritdoc cref="PageOptions.SetupSshKey"/>
  public bool SetupSshKey { get; set; }

  /// <inheritdoc cref="PageOptions.TrustStorePath"/>
  public string TrustStorePath { get; set; } = "";

  /// <inheritdoc cref="PageOptions.TrustStorePassword"/>
  [System.Text.Json.Serialization.JsonIgnore] // never serialized
  public string TrustStorePassword { get; set; } = "";

  /// <inheritdoc cref="PageOptions.MemoryPercent"/>
  public int MemoryPercent { get; set; } = 60;

  /// <inheritdoc cref="PageOptions.ServerThreads"/>
  public int ServerThreads { get; set; }

  /// <inheritdoc cref="PageOptions.LargeCodebase"/>
  public bool LargeCodebase { get; set; }

  /// <inheritdoc cref="PageOptions.DbEngine"/>
  public string DbEngine { get; set; } = "h2";
  /// <inheritdoc cref="PageOptions.DbHost"/>
  public string DbHost { get; set; } = "";
  /// <inheritdoc cref="PageOptions.DbPort"/>
  public int DbPort { get; set; } = 3306;
  /// <inheritdoc cref="PageOptions.DbName"/>
  public string DbName { get; set; } = "pelladex";
  /// <inheritdoc cref="PageOptions.DbUser"/>
  public string DbUser { get; set; } = "sa";
  /// <inheritdoc cref="PageOptions.DbPassword"/>
  [System.Text.Json.Serialization.JsonIgnore] // never serialized
  public string DbPassword { get; set; } = "";
  /// <inheritdoc cref="PageOptions.DbSslMode"/>
  public string DbSslMode { get; set; } = "";

  /// <inheritdoc cref="PageOptions.PathPrefix"/>
  public string PathPrefix { get; set; } = "";
  /// <inheritdoc cref="PageOptions.ExtraEnv"/>
  public List<string> ExtraEnv { get; set; } = new();

  /// <summary>Deep-enough copy: the list fields each get a fresh shallow
  /// copy so the editor's draft and the engine's snapshot can never alias one another.
  /// Scalar fields copy through the default member clone.</summary>
  public SetupConfig Clone()
  {
    // The shallow copy covers every scalar and string, passwords included. Strings are immutable,
    // so sharing them is harmless.
    SetupConfig copy = (SetupConfig)MemberwiseClone();
    // A fresh list, so that after Clone, copy.LocalReposToCopy.Add("x") leaves the original list
    // unchanged.
    copy.LocalReposToCopy = new List<string>(LocalReposToCopy);
    // Same reason for ExtraEnv, which an editor can change line by line.
    copy.ExtraEnv = new List<string>(ExtraEnv);
    return copy;
  }
}
