/*
 * Finds the data directory of the local accounting server. It first gathers candidate install
 * directories: the running process's folder, then fixed locations. It reads the Data= entry of
 * tally.ini in each and returns the first resolved path that exists. If no ini yields an existing
 * directory, it checks a list of fixed data directories. Any exception during the search, or
 * finding nothing, gives null, and the caller treats that as not detected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace FenbeBex.Config;

/// <summary>
/// Finds TallyPrime's data directory, first through the "Data=" entry of tally.ini in the install
/// directory, then through common locations.
/// </summary>
public static class TallyDataLocator
{
    /// <summary>Running TallyPrime process first, then common paths.</summary>
    public static string? Detect()
    {
        try
        {
            // Order decides the result: the running process's folder comes first, so its ini wins
            // over the fixed guesses.
            var installDirs = new List<string>();

            var running = RunningTallyExe();
            if (running != null)
            {
                var dir = Path.GetDirectoryName(running);
                if (!string.IsNullOrEmpty(dir)) installDirs.Add(dir!);
            }
            installDirs.AddRange(CommonInstallDirs());

            // Distinct keeps the first occurrence and its order. It drops a fixed directory that
            // matches the running process's folder in any letter case, so the same ini is not read
            // twice.
            foreach (var installDir in installDirs.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var data = DataFromIni(installDir);
                // A Data= path that does not exist on disk is skipped, and the search moves on to
                // the next install directory.
                if (data != null && Directory.Exists(data)) return data;
            }

            foreach (var data in CommonDataDirs())
            {
                if (Directory.Exists(data)) return data;
            }
        }
        catch
        {
            // detection is best-effort
        }
        return null;
    }

    private static string? RunningTallyExe()
    {
        // GetProcessesByName takes names without the .exe extension. "tallyprime" is tried before
        // "tally".
        foreach (var name in new[] { "tallyprime", "tally" })
        {
            Process[] procs;
            try
            {
                procs = Process.GetProcessesByName(name);
            }
            catch
            {
                continue;
            }
            try
            {
                foreach (var proc in procs)
                {
                    try
                    {
                        var path = proc.MainModule?.FileName;
                        // The first process whose module path can be read wins. Later processes
                        // are not inspected.
                        if (!string.IsNullOrEmpty(path)) return path;
                    }
                    catch
                    {
                        // access denied for elevated/other-user processes — skip
                    }
                }
            }
            finally
            {
                // Releases every process handle, including those after the one returned.
                foreach (var proc in procs) proc.Dispose();
            }
        }
        return null;
    }

    private static IEnumerable<string> CommonInstallDirs()
    {
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var pf86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        // GetFolderPath returns an empty string when the folder cannot be resolved, so that
        // candidate is skipped.
        if (!string.IsNullOrEmpty(pf)) yield return Path.Combine(pf, "TallyPrime");
        if (!string.IsNullOrEmpty(pf86)) yield return Path.Combine(pf86, "TallyPrime");
        yield return @"C:\TallyPrime";
        yield return @"C:\Tally";
    }

    /// <summary>Parses tally.ini for "Data=". The value may be relative (e.g. ".\") or an absolute path.</summary>
    private static string? DataFromIni(string installDir)
    {
        try
        {
            var iniPath = Path.Combine(installDir, "tally.ini");
            if (!File.Exists(iniPath)) return null;
            foreach (var raw in File.ReadLines(iniPath))
            {
                var line = raw.Trim();
                // Blank lines and lines starting with ';' are skipped as comments.
                if (line.Length == 0 || line[0] == ';') continue;
                // The check eq > 0 rejects lines with no '=' (-1) and lines that start with '='.
                // The key is trimmed and compared without regard to case, so "data = X" matches.
                if (line.IndexOf('=') is var eq && eq > 0 && line[..eq].Trim().Equals("Data", StringComparison.OrdinalIgnoreCase))
                {
                    // Surrounding quotes are removed, and an empty value keeps the scan going to
                    // the next line. Path.Combine returns an absolute value as it is, so only
                    // relative values are joined to installDir.
                    var value = line[(eq + 1)..].Trim().Trim('"');
                    if (value.Length > 0) return Path.GetFullPath(Path.Combine(installDir, value)); // relative paths resolve against installDir
                }
            }
        }
        catch
        {
            // unreadable/locked ini — caller falls back to common dirs
        }
        return null;
    }

    private static IEnumerable<string> CommonDataDirs()
    {
        yield return @"C:\Users\Public\TallyPrime\Data";
        var pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        if (!string.IsNullOrEmpty(pf)) yield return Path.Combine(pf, "TallyPrime", "Data");
        yield return @"C:\TallyPrime\Data";
        yield return @"C:\Tally\Data";
    }
}
