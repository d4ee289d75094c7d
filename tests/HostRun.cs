/*
 * Starts Host.dll under dotnet, feeds it the script one command per line, and returns everything
 * it printed.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace OctoPackLantern.Tests;

/// <summary>Runs the host as a process on a command script, each run with a fresh config folder unless one is given.</summary>
static class HostRun
{
    internal static string NewConfig() => Directory.CreateTempSubdirectory("lantern-config-").FullName;

    internal static string Run(string script, string config = null, params string[] options)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        start.ArgumentList.Add("--config");
        start.ArgumentList.Add(config ?? NewConfig());
        foreach (var option in options) start.ArgumentList.Add(option);
        using var process = Process.Start(start);
        // Each "; " becomes a line break and a final quit is added. Closing the input tells the
        // host no more commands follow.
        process.StandardInput.Write(script.Replace("; ", "\n") + "\nquit\n");
        process.StandardInput.Close();
        // Standard error is read in the background while standard output is read to its end, so
        // neither pipe can fill and stall the host.
        var errors = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        if (!process.WaitForExit(120000)) process.Kill();
        return output + errors.Result;
    }
}
