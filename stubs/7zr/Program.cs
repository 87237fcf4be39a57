// Stand-in for 7-Zip's console extractor 7zr.exe, which runs only on Windows: it hands its
// arguments to Debian's 7zr (package p7zip), in the same working folder, and returns its exit code.
// It is managed so that Mono runs it even without a run bit.
using System.Diagnostics;
using System.Linq;

static class Program
{
    static int Main(string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("7zr", string.Join(" ", args.Select(arg => "\"" + arg + "\""))) { UseShellExecute = false };
        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
