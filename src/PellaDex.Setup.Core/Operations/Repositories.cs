/*
 * Finds Git repositories on disk and copies the chosen ones into the container named pelladex by
 * running docker commands. GitRepoFinder walks folders to a limited depth and can estimate a
 * folder's size. RepoNames turns a folder name into a container-safe one.
 * RepositoryService.CopyAsync runs in two passes. It first copies each path under
 * /pelladex/local_clones, after handling name clashes and existing copies. It then checks that Git
 * can read every fresh copy as the pelladex user. A failed repository is reported in its result
 * entry rather than stopping the run.
 */
using System.Text.RegularExpressions;
using PellaDex.Setup.Docker;
using PellaDex.Setup.Infrastructure;
using PellaDex.Setup.Models;

namespace PellaDex.Setup.Operations;

/// <summary>Finds Git repositories under a folder so the user can pick some up front.</summary>
public static class GitRepoFinder
{
    /// <param name="depth">How many levels below <paramref name="root"/> to look.</param>
    public static IReadOnlyList<string> Find(string root, int depth = 2, int max = 300)
    {
        var found = new List<string>();
        Walk(root, depth, max, found);
        return found;
    }

    private static void Walk(string dir, int depth, int max, List<string> found)
    {
        // Each call adds at most one folder after this check, so the list never grows past max.
        if (found.Count >= max) return;
        try
        {
            // A folder holding .git is recorded and its subfolders are not searched.
            if (Directory.Exists(Path.Combine(dir, ".git")))
            {
                found.Add(dir);
                return; // don't descend into repositories
            }
            // With the default depth 2, the root, its children and grandchildren are checked for
            // .git, but grandchildren are not listed further.
            if (depth <= 0) return;
            // Sorting case-insensitively makes the order of results, and which ones survive the
            // max cap, repeatable.
            foreach (var child in Directory.EnumerateDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                var name = Path.GetFileName(child);
                if (string.Equals(name, "node_modules", StringComparison.OrdinalIgnoreCase)) continue;
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) continue; // symlinks/junctions
                // Any error in this try, including one reading a child's attributes, ends the walk
                // of this folder but keeps what was already found.
                Walk(child, depth - 1, max, found);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            // Skip folders we can't read (e.g. C:\Program Files\WindowsApps).
        }
    }

    /// <summary>Rough total size on disk in bytes, best effort.</summary>
    public static long EstimateBytes(string path, CancellationToken ct = default)
    {
        // Returns the partial total when cancelled or when enumeration fails, and 0 if the path
        // cannot be read at all.
        long total = 0;
        try
        {
            // Reparse points are skipped so linked folders are neither followed nor counted twice.
            var opts = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
            foreach (var f in new DirectoryInfo(path).EnumerateFiles("*", opts))
            {
                if (ct.IsCancellationRequested) break;
                total += f.Length;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
        return total;
    }
}

public static class RepoNames
{
    /// <summary>Folder name used inside the container (a-z A-Z 0-9 _ - .).</summary>
    public static string Safe(string name)
    {
        // Each disallowed character becomes one underscore, then leading and trailing dots are
        // trimmed: "My Repo!" gives "My_Repo_", ".config" gives "config", and "..." becomes empty,
        // which falls back to "repo".
        var clean = Regex.Replace(name, "[^A-Za-z0-9._-]", "_").Trim('.');
        return clean.Length > 0 ? clean : "repo";
    }
}

/// <summary>
/// ContainerPath is empty only for paths skipped for having no .git folder; Ok with a warning means
/// the repository is in the container but needs attention.
/// </summary>
public sealed record CopiedRepo(string Name, string ContainerPath, bool Ok, string? Warning);

public sealed class RepositoryService
{
    private readonly DockerClient _docker;
    private readonly ILog _log;

    public RepositoryService(DockerClient docker, ILog log)
    {
        _docker = docker;
        _log = log;
    }

    /// <summary>
    /// Copies each repository into the container and verifies Git sees it (wrong owner = "dubious
    /// ownership" later). On name clash <paramref name="confirmReplace"/> decides; return false to
    /// keep the existing copy.
    /// </summary>
    public async Task<IReadOnlyList<CopiedRepo>> CopyAsync(IReadOnlyList<string> paths,
        Func<string, Task<bool>>? confirmReplace, IProgress<SetupProgress>? progress, CancellationToken ct)
    {
        var results = new List<CopiedRepo>();
        // An empty list returns before any docker command runs.
        if (paths.Count == 0) return results;
        progress?.Report(new SetupProgress(SetupStep.CopyRepositories, StepState.Running, "Preparing repository storage"));
        await _docker.RunAsync(ct, "exec", "-u", "root", "pelladex", "mkdir", "-p", "/pelladex/local_clones").ConfigureAwait(false);

        // Names are compared ignoring case, so "Api" and "api" do not share a folder.
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var index = 0;
        foreach (var path in paths)
        {
            index++;
            if (!Directory.Exists(Path.Combine(path, ".git")))
            {
                results.Add(new CopiedRepo(Path.GetFileName(path), "", false, $"Skipped {path}: no .git folder found."));
                progress?.Report(new SetupProgress(SetupStep.CopyRepositories, StepState.Running,
                    $"Skipped invalid repository ({index} of {paths.Count})", (double)index / paths.Count));
                continue;
            }

            // Trailing separators are trimmed first, so a path ending in a separator still yields
            // its last folder name rather than an empty one.
            var name = RepoNames.Safe(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)));
            var uniqueName = name;
            // Adds the first free suffix: a second "api" becomes "api-2" and a third "api-3".
            for (var n = 2; !used.Add(uniqueName); n++) uniqueName = $"{name}-{n}";
            var dest = "/pelladex/local_clones/" + uniqueName;

            progress?.Report(new SetupProgress(SetupStep.CopyRepositories, StepState.Running,
                $"Copying {uniqueName} ({index} of {paths.Count})"));

            var exists = await _docker.RunAsync(ct, "exec", "pelladex", "test", "-e", dest).ConfigureAwait(false);
            if (exists.Success)
            {
                // With no callback, an existing copy is always replaced.
                var replace = confirmReplace is null || await confirmReplace(uniqueName).ConfigureAwait(false);
                if (!replace)
                {
                    // A kept copy gets a warning, so the second pass does not verify it.
                    results.Add(new CopiedRepo(uniqueName, dest, true, "Kept the existing copy."));
                    progress?.Report(new SetupProgress(SetupStep.CopyRepositories, StepState.Running,
                        $"Kept existing copy of {uniqueName} ({index} of {paths.Count})", (double)index / paths.Count));
                    continue;
                }
                // The old folder is removed first so docker cp creates dest fresh instead of
                // copying into the existing folder.
                await _docker.RunAsync(ct, "exec", "-u", "root", "pelladex", "rm", "-rf", dest).ConfigureAwait(false);
            }

            var copy = await _docker.RunAsync(ct, "cp", path, "pelladex:" + dest).ConfigureAwait(false);
            if (!copy.Success)
            {
                results.Add(new CopiedRepo(uniqueName, dest, false, $"Could not copy {path}: {copy.Trimmed}"));
                progress?.Report(new SetupProgress(SetupStep.CopyRepositories, StepState.Running,
                    $"Could not copy {uniqueName} ({index} of {paths.Count})", (double)index / paths.Count));
                continue;
            }

            results.Add(new CopiedRepo(uniqueName, dest, true, null));
            progress?.Report(new SetupProgress(SetupStep.CopyRepositories, StepState.Running,
                $"Copied {uniqueName} ({index} of {paths.Count})", (double)index / paths.Count));
            progress?.Report(new SetupProgress(SetupStep.CopyRepositories, StepState.Running,
                $"Setting permissions for {uniqueName} ({index} of {paths.Count})", (double)index / paths.Count));
            // Ownership goes to the pelladex user, which the Git check below runs as; the result
            // of chown is not checked.
            await _docker.RunAsync(ct, "exec", "-u", "root", "pelladex",
                "chown", "-R", "pelladex", dest).ConfigureAwait(false);
        }

        // Counts only copies made in this run, so the "n of m" shown while verifying matches the
        // loop below.
        var copiedOk = results.Count(r => r.Ok && r.ContainerPath.Length > 0 && r.Warning is null);
        var verified = 0;
        for (var i = 0; i < results.Count; i++)
        {
            var r = results[i];
            if (!r.Ok || r.ContainerPath.Length == 0 || r.Warning is not null) continue;
            verified++;
            progress?.Report(new SetupProgress(SetupStep.CopyRepositories, StepState.Running,
                $"Verifying {r.Name} ({verified} of {copiedOk})"));
            var git = await _docker.RunAsync(ct, "exec", "-u", "pelladex", "pelladex", "git", "-C", r.ContainerPath, "rev-parse", "--is-inside-work-tree").ConfigureAwait(false);
            if (!git.Success)
            {
                _log.Warn("Git check failed for " + r.ContainerPath + ": " + git.Trimmed);
                // Don't fail the whole run: name the affected repo so the user knows exactly where to look.
                results[i] = r with { Warning = "Copied, but Git could not read it: " + git.Trimmed };
            }
        }

        // The done count includes kept copies and copies with Git warnings, because both are Ok.
        progress?.Report(new SetupProgress(SetupStep.CopyRepositories, StepState.Done,
            $"Copied {results.Count(r => r.Ok)} of {paths.Count} repositories", 1));
        return results;
    }
}
