using System;
using System.Diagnostics;
using System.IO;

/// <summary>The stand-in engine built beside the tests, and its registration.</summary>
internal static class TestEngine
{
    internal static string Program { get; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Engine.exe");

    /// <summary>Runs Engine.exe --register [version], as its installer would, and waits.</summary>
    internal static void Register(string version = null)
    {
        ProcessStartInfo start = new ProcessStartInfo(Program, "--register" + (version == null ? "" : " " + version));
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        using (Process process = Process.Start(start)) { process.WaitForExit(); }
    }
}
