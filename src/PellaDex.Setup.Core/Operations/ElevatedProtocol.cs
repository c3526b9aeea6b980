/*
 * Defines the line-based JSON messages passed from the elevated helper to the app, together with
 * the pieces around that channel. These are a logger that forwards log calls as messages, a check
 * that the helper's files are present, and factories for the two pipe ends. Each Encode method
 * serializes the same Wire record with its unused fields left null, and Decode turns a line back
 * into a Message or null. The server end only reads and the client end only writes, so messages
 * flow one way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text.Json;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

// The elevated helper and the unelevated app talk over a named pipe, one JSON
// message per line: progress, log lines, and a final result or error.
public static class ElevatedProtocol
{
	/// <summary>
	/// Enums travel as their names, which Decode parses back with Enum.TryParse. Fraction may be
	/// null.
	/// </summary>
	public static string Encode(SetupProgress p) => JsonSerializer.Serialize(new Wire(
		"progress", p.Step.ToString(), p.State.ToString(), p.Message, p.Fraction, null));

	public static string EncodeResult(DockerInstallOutcome outcome) => JsonSerializer.Serialize(
		new Wire("result", null, null, null, null, outcome.ToString()));

	public static string EncodeUninstallResult() => JsonSerializer.Serialize(new Wire("uninstall-result", null, null, null, null, null));

	public static string EncodeError(string message) => JsonSerializer.Serialize(new Wire("error", null, null, message, null, null));

	/// <summary>
	/// The log level is carried in the State field, because Wire has no level field. Decode reads
	/// it back from there.
	/// </summary>
	public static string EncodeLog(string level, string message) =>
		JsonSerializer.Serialize(new Wire("log", null, level, message, null, null));

	/// <summary>
	/// Returns null for malformed JSON, a JSON null, an unknown Type, or enum names that do not
	/// parse. It also returns null for a log message whose level is not INFO, WARN or ERROR, or
	/// whose text is missing. For example, a "result" message whose Outcome is "Bogus" fails the
	/// TryParse guard, falls out of the switch and yields null.
	/// </summary>
	public static Message? Decode(string line)
	{
		try
		{
			var w = JsonSerializer.Deserialize<Wire>(line);
			if (w is null) return null;
			switch (w.Type)
			{
				case "progress" when System.Enum.TryParse<SetupStep>(w.Step, out var step)
				                     && System.Enum.TryParse<StepState>(w.State, out var state):
					return new Message("progress", new SetupProgress(step, state, w.Message ?? "", w.Fraction), null, null);
				case "result" when System.Enum.TryParse<DockerInstallOutcome>(w.Outcome, out var outcome):
					return new Message("result", null, outcome, null);
				case "uninstall-result":
					return new Message("uninstall-result", null, null, null);
				case "error":
					// An error without text gets a generic installation-failure message, so the
					// app always has something to show.
					return new Message("error", null, null, w.Message ?? "Docker Desktop installation failed.");
				case "log" when w.State is "INFO" or "WARN" or "ERROR" && w.Message is not null:
					return new Message("log", null, null, null, w.State, w.Message);
			}
		}
		catch (JsonException) { }
		return null;
	}

	/// <summary>
	/// Fields that a message type does not use are serialized as JSON nulls.
	/// </summary>
	private sealed record Wire(string Type, string? Step, string? State, string? Message, double? Fraction, string? Outcome);

	public sealed record Message(string Type, SetupProgress? Progress, DockerInstallOutcome? Outcome,
		string? Error, string? LogLevel = null, string? LogText = null);
}

// Forwards the elevated helper's log lines over the pipe. A failed write means
// the app is already gone, so there is nothing more to report.
public sealed class PipeLog : ILog
{
	private readonly Action<string> _send;
	public PipeLog(Action<string> send) => _send = send;
	public void Info(string message) => Send("INFO", message);
	public void Warn(string message) => Send("WARN", message);
	public void Error(string message) => Send("ERROR", message);
	private void Send(string level, string message)
	{
		// Only IOException and ObjectDisposedException are swallowed, so logging to a broken pipe
		// does not fail the helper's work. Other exceptions from the send delegate still
		// propagate.
		try { _send(ElevatedProtocol.EncodeLog(level, message)); }
		catch (IOException) { }
		catch (ObjectDisposedException) { }
	}
}

// The files the elevated helper needs next to its exe.
public static class ElevatedHelperBundle
{
	public const string ExeFileName = "PellaDex.Setup.Elevated.exe";

	private static readonly string[] RequiredSiblingFiles =
	{
		"PellaDex.Setup.Elevated.dll",
		"PellaDex.Setup.Elevated.deps.json",
		"PellaDex.Setup.Elevated.runtimeconfig.json",
	};

	/// <summary>
	/// When the exe itself is absent, the list holds only its full path and the sibling files are
	/// not checked. Otherwise it holds the bare names of any absent sibling files, and an empty
	/// list means the bundle is complete.
	/// </summary>
	public static IReadOnlyList<string> MissingFiles(string helperExePath)
	{
		var missing = new List<string>();
		if (!File.Exists(helperExePath))
		{
			missing.Add(helperExePath);
			return missing;
		}

		var dir = Path.GetDirectoryName(helperExePath)!;
		foreach (var name in RequiredSiblingFiles)
		{
			if (!File.Exists(Path.Combine(dir, name))) missing.Add(name);
		}
		return missing;
	}

	public static void EnsureComplete(string helperExePath)
	{
		var missing = MissingFiles(helperExePath);
		if (missing.Count == 0) return;

		// The first entry ends with the exe name only in the exe-missing case, and that is how the
		// two messages are told apart.
		if (missing[0].EndsWith(ExeFileName, StringComparison.OrdinalIgnoreCase))
			throw new SetupException($"The installation helper is missing ({helperExePath}). Please reinstall PellaDex setup.");

		throw new SetupException($"The installation helper is incomplete (missing {string.Join(", ", missing)}). " +
									$"Reinstall PellaDex setup from the MSI so every file is present next to PellaDex.Setup.exe.");
	}
}

// Creates both ends of the pipe. On Windows the server grants read-write to
// the current user only.
public static class ElevatedPipe
{
	public static NamedPipeServerStream CreateServer(string name)
	{
		if (OperatingSystem.IsWindows())
		{
			// When no user SID is available, or when not on Windows, the plain constructor below
			// is used with default pipe security.
			var user = WindowsIdentity.GetCurrent().User;
			if (user is not null)
			{
				var security = new PipeSecurity();
				security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));
				// One server instance, inbound only. Buffer sizes of 0 leave buffering to the
				// system.
				return NamedPipeServerStreamAcl.Create(
					name,
					PipeDirection.In,
					maxNumberOfServerInstances: 1,
					transmissionMode: PipeTransmissionMode.Byte,
					options: PipeOptions.Asynchronous,
					inBufferSize: 0,
					outBufferSize: 0,
					security);
			}
		}
		return new NamedPipeServerStream(name, PipeDirection.In, maxNumberOfServerInstances: 1, transmissionMode: PipeTransmissionMode.Byte, options: PipeOptions.Asynchronous);
	}

	/// <summary>
	/// "." names the local machine. The client only writes, matching the server's inbound
	/// direction.
	/// </summary>
	public static NamedPipeClientStream CreateClient(string pipeName) =>
		new(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
}
