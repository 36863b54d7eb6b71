/*
 * Replaces a portable application's runtime folder with a staged copy and relaunches it. Main
 * checks that the two arguments are exactly the runtime_staging and runtime folders under the
 * per-user MDB data folder, then waits. It closes any running mdb process whose executable lives
 * in that runtime folder, swaps the folders and starts the new executable. The outcome is appended
 * to update.log, and the exit code is 0 on success and 1 on any failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

internal static class Program
{
    private static int Main(string[] args)
    {
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MDB");
        string logPath = Path.Combine(root, "update.log");
        try
        {
            if (args.Length != 2)
            {
                throw new ArgumentException("Expected staging and runtime");
            }
            ValidatePaths(root, args[0], args[1]);
            Thread.Sleep(2000);
            foreach (Process process in Process.GetProcessesByName("mdb"))
            {
                using (process)
                {
                    // Reading MainModule can throw for processes this user cannot inspect, so the
                    // empty catch just skips such processes.
                    try
                    {
                        if (string.Equals(process.MainModule.FileName, Path.Combine(args[1], "mdb.exe"), StringComparison.OrdinalIgnoreCase))
                        {
                            // A close request gets five seconds before the process is killed.
                            process.CloseMainWindow();
                            if (!process.WaitForExit(5000))
                            {
                                process.Kill();
                                process.WaitForExit(5000);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            SwapRuntime(root, args[0], args[1]);
            var info = new ProcessStartInfo(Path.Combine(args[1], "mdb.exe"));
            info.WorkingDirectory = args[1];
            info.UseShellExecute = true;
            Process.Start(info);
            File.AppendAllText(logPath, DateTime.Now.ToString("o") + " portable update OK\n");
            return 0;
        }
        catch (Exception exception)
        {
            // This inner try keeps a failure to write the log from replacing the exit code 1.
            try
            {
                File.AppendAllText(logPath, DateTime.Now.ToString("o") + " update failed: " + exception + "\n");
            }
            catch
            {
            }
            return 1;
        }
    }

    private static void ValidatePaths(string root, string staging, string runtime)
    {
        // Both arguments must resolve, ignoring case, to fixed children of root
        // (root\runtime_staging and root\runtime), so the swap cannot be pointed at other folders.
        if (!string.Equals(
                Path.GetFullPath(staging),
                Path.Combine(Path.GetFullPath(root), "runtime_staging"),
                StringComparison.OrdinalIgnoreCase)
            || !string.Equals(
                Path.GetFullPath(runtime),
                Path.Combine(Path.GetFullPath(root), "runtime"),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new IOException("Unexpected update paths");
        }
        string[] paths = { root, staging, runtime, Path.Combine(root, "runtime_previous") };
        foreach (string path in paths)
        {
            // Existing folders that are reparse points, such as junctions, are refused, so the
            // recursive delete and the moves act only on real folders.
            if (Directory.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException("Update directory must not be a junction");
            }
        }
    }

    private static void SwapRuntime(string root, string staging, string runtime)
    {
        // Validates again just before anything is changed, since processes were closed after the
        // first check.
        ValidatePaths(root, staging, runtime);
        // Without mdb.exe and the stamp file, the staged package counts as incomplete and no
        // folder is touched.
        if (!File.Exists(Path.Combine(staging, "mdb.exe")) || !File.Exists(Path.Combine(staging, ".mdb_pkg_stamp")))
        {
            throw new IOException("Staged package is incomplete");
        }
        string previous = Path.Combine(root, "runtime_previous");
        if (Directory.Exists(previous))
        {
            // Only one backup is kept, so the older runtime_previous is discarded.
            Directory.Delete(previous, true);
        }
        bool movedRuntimeAside = false;
        try
        {
            if (Directory.Exists(runtime))
            {
                Directory.Move(runtime, previous);
                movedRuntimeAside = true;
            }
            Directory.Move(staging, runtime);
        }
        catch
        {
            // If the old runtime was moved aside but staging never took its place, it is moved
            // back before rethrowing, leaving the old runtime usable.
            if (movedRuntimeAside && !Directory.Exists(runtime))
            {
                Directory.Move(previous, runtime);
            }
            throw;
        }
    }
}
