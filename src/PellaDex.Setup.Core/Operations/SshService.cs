using System.Text.RegularExpressions;
using PellaDex.Setup.Diagnostics;
using PellaDex.Setup.Docker;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>PellaDex's SSH key for private Git repositories, kept in the container's ~/.ssh of user pelladex.</summary>
public sealed class SshService
{
    // The host arrives as "$1", so no user text is ever part of the script itself.
    private const string EnsureScript =
        "set -e; mkdir -p ~/.ssh; chmod 700 ~/.ssh; "
        + "[ -f ~/.ssh/id_ed25519 ] || ssh-keygen -q -t ed25519 -N \"\" -f ~/.ssh/id_ed25519 -C pelladex; "
        + "touch ~/.ssh/known_hosts ~/.ssh/config; "
        + "ssh-keygen -F \"$1\" -f ~/.ssh/known_hosts >/dev/null || ssh-keyscan -- \"$1\" >> ~/.ssh/known_hosts";

    // The answers of GitHub, GitLab, Bitbucket and Azure DevOps when they accept the key.
    private static readonly Regex Accepted = new(
        "successfully authenticated|Welcome to GitLab|authenticated via ssh key|Shell access is not supported",
        RegexOptions.IgnoreCase);

    private readonly DockerClient _docker;

    public SshService(DockerClient docker)
    {
        _docker = docker;
    }

    /// <summary>Creates the key when there is none, trusts <paramref name="host"/>'s host keys and returns the public key.</summary>
    public async Task<string> EnsureKeyAsync(string host, CancellationToken ct)
    {
        // The second "sh" becomes $0, which puts the host in $1 as the script expects.
        var ensure = await ExecAsync(ct, "sh", "-c", EnsureScript, "sh", host).ConfigureAwait(false);
        // Because of set -e, the script stops at the first failing step. A failed keyscan at the
        // end fails the run as well.
        if (!ensure.Success)
            throw new SetupException($"Could not set up PellaDex's SSH key for {host}:{Environment.NewLine}{ensure.Output}");

        var read = await ExecAsync(ct, "sh", "-c", "cat ~/.ssh/id_ed25519.pub").ConfigureAwait(false);
        // An empty key file counts as a failure, the same as a failed read.
        if (!read.Success || read.Trimmed.Length == 0)
            throw new SetupException($"Could not read PellaDex's public SSH key:{Environment.NewLine}{read.Output}");
        return read.Trimmed;
    }

    /// <summary>Signs in to <paramref name="host"/> with the key. <c>ssh -T</c> exits 1 even on success, so the answer decides.</summary>
    public async Task<SshTestResult> TestAsync(string host, CancellationToken ct)
    {
        // BatchMode=yes makes ssh fail instead of waiting for a password or a host-key prompt that
        // no one can answer.
        var r = await ExecAsync(ct, "ssh", "-T", "-o", "BatchMode=yes", "git@" + host).ConfigureAwait(false);
        if (Accepted.IsMatch(r.Output))
            return new SshTestResult(true, $"{host} accepted PellaDex's SSH key.", r.Output);

        var message = $"{host} did not accept PellaDex's SSH key.";
        var hints = KnownIssueHints.Analyze(r.Output);
        if (hints.Count > 0) message += " " + string.Join(" ", hints);
        return new SshTestResult(false, message, r.Output);
    }

    /// <summary>
    /// The command runs as user pelladex, so ~ in the scripts resolves to that user's home.
    /// </summary>
    private Task<ProcessResult> ExecAsync(CancellationToken ct, params string[] command) =>
        _docker.RunAsync(ct, ["exec", "-u", "pelladex", DockerClient.ContainerName, .. command]);
}
