/*
 * Reads the process command line once, lazily, on first access to CmdLine or StarFile. Positional
 * words and switches containing '=' are joined into CmdLine, and the last .bwd argument becomes
 * StarFile as a full path. Active is true only when at least one positional word that is not a
 * .bwd file appears. ResultFile and ReadStar depend on those results. ResetStatics clears the
 * parsed flag at subsystem registration, so the next access parses again.
 */
using System;
using System.Collections.Generic;

public static class SimCommandLine
{
    private static readonly HashSet<string> s_unityValueSwitches = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "-screen-width",
        "-screen-height",
        "-screen-fullscreen",
        "-screen-quality",
        "-monitor",
        "-logFile",
        "-window-mode",
        "-force-device-index",
        "-adapter"
    };

    private static bool s_parsed;

    private static string s_cmdLine;

    private static string s_starFile;

    public static string CmdLine
    {
        get
        {
            Parse();
            return s_cmdLine;
        }
    }

    public static bool Active => CmdLine != null;

    public static string StarFile
    {
        get
        {
            Parse();
            return s_starFile;
        }
    }

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        s_parsed = false;
    }

    private static void Parse()
    {
        if (s_parsed)
            return;
        s_parsed = true;
        string[] cmdLine = Environment.GetCommandLineArgs();
        var search = new List<string>();
        bool active = false;
        // Index 0 is the executable path, which GetCommandLineArgs always returns first.
        for (int i = 1; i < cmdLine.Length; i++)
        {
            string arg = cmdLine[i];
            if (arg.Length == 0)
                continue;
            // The increment also skips the value that follows a known Unity switch, e.g. the 1280
            // after -screen-width.
            if (s_unityValueSwitches.Contains(arg))
                i++;
            else if (arg[0] == '-' || arg[0] == '/')
            {
                // Switches without '=' are dropped, and kept ones do not set active: "-seed=3"
                // alone yields a null CmdLine.
                if (arg.IndexOf('=') >= 0)
                    search.Add(arg);
            }
            else if (arg.EndsWith(".bwd", StringComparison.OrdinalIgnoreCase))
                s_starFile = System.IO.Path.GetFullPath(arg);
            else
            {
                search.Add(arg);
                active = true;
            }
        }
        // For "-seed=3 arena foo.bwd" this gives "-seed=3 arena".
        s_cmdLine = active ? string.Join(" ", search) : null;
    }

    /// <summary>Path for an engine output file.  Command-line runs write to the working directory.</summary>
    public static string ResultFile(string p_name)
    {
        return Active
            ? System.IO.Path.Combine(Environment.CurrentDirectory, p_name)
            : GameFiles.SimFile(p_name);
    }

    /// <summary>The star file given on the command line, read in place of userstar.bwd.</summary>
    internal static byte[] ReadStar(string p_file)
    {
        // Any other file name returns null.
        if (StarFile == null || !string.Equals(p_file, "userstar.bwd", StringComparison.OrdinalIgnoreCase))
            return null;
        try
        {
            return System.IO.File.Exists(StarFile) ? System.IO.File.ReadAllBytes(StarFile) : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // An I/O or access error also gives null instead of throwing.
            return null;
        }
    }
}
