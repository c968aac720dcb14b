// Stand-in for the remote support client that the launcher unpacks and starts. The real client
// cannot be had, so this one only shows where it was started and exits with the code that
// FENLEREX_STUB_EXIT_CODE gives (0 when unset), which drives both exit paths of the launcher.
using System;

internal static class Program
{
    private static int Main()
    {
        Console.WriteLine("fenlerex_employee stand-in running in " + Environment.CurrentDirectory);
        string code = Environment.GetEnvironmentVariable("FENLEREX_STUB_EXIT_CODE");
        return string.IsNullOrEmpty(code) ? 0 : int.Parse(code);
    }
}
