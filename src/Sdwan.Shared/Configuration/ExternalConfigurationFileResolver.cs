/*
 * Builds an ordered, de-duplicated list of places where a named configuration file might be found.
 * The executable's directory comes first, then the content root, the current directory and the app
 * base directory. GetRuntimeCandidatePaths fills these in from the live process, while
 * GetCandidatePaths takes them as arguments. The file's existence is never checked; these are only
 * candidate paths.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sdwan.Shared.Configuration;

public static class ExternalConfigurationFileResolver
{
    /// <summary>
    /// A blank fileName throws, but a blank directory argument is skipped, so the result can be
    /// empty if all four are missing.
    /// </summary>
    public static IReadOnlyList<string> GetCandidatePaths(
        string fileName,
        string? contentRootPath = null,
        string? currentDirectory = null,
        string? processPath = null,
        string? appBaseDirectory = null)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new ArgumentException("Configuration file name is required.", nameof(fileName));
        }

        var candidates = new List<string>();

        AddProcessDirectoryCandidate(candidates, processPath, fileName);
        AddDirectoryCandidate(candidates, contentRootPath, fileName);
        AddDirectoryCandidate(candidates, currentDirectory, fileName);
        AddDirectoryCandidate(candidates, appBaseDirectory, fileName);

        // Distinct keeps the first occurrence and ignores case. For example, C:\App\app.exe with
        // content root C:\app yields only C:\App\x.json, in the process-directory position.
        return candidates
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    public static IReadOnlyList<string> GetRuntimeCandidatePaths(string fileName, string contentRootPath)
    {
        return GetCandidatePaths(
            fileName,
            contentRootPath: contentRootPath,
            currentDirectory: Directory.GetCurrentDirectory(),
            processPath: Environment.ProcessPath,
            appBaseDirectory: AppContext.BaseDirectory);
    }

    /// <summary>
    /// GetDirectoryName gives an empty string for a bare file name such as "app.exe", and
    /// AddDirectoryCandidate then skips it.
    /// </summary>
    private static void AddProcessDirectoryCandidate(List<string> candidates, string? processPath, string fileName)
    {
        if (string.IsNullOrWhiteSpace(processPath))
        {
            return;
        }

        var processDirectory = Path.GetDirectoryName(processPath);
        AddDirectoryCandidate(candidates, processDirectory, fileName);
    }

    private static void AddDirectoryCandidate(List<string> candidates, string? directory, string fileName)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return;
        }

        candidates.Add(Path.Combine(directory, fileName));
    }
}
