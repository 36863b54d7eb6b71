/*
 * Tests build a small mdb.exe into folders, each with a stamp file, then run Updater.exe under
 * mono and check exit codes, stamps, running processes and update.log. Commands started through
 * Run get XDG_DATA_HOME set to the test's temporary folder, so the updater's MDB folder is Root.
 * Dispose kills processes whose command line contains that folder, then deletes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

// Each test runs the built Updater.exe under mono with its own local application data.
public sealed class UpdaterTests : IDisposable
{
    /// <summary>
    /// Four levels up from the test output folder is the repository holding stubs and src.
    /// </summary>
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly string data = Directory.CreateTempSubdirectory().FullName;

    private string Root => Path.Combine(data, "MDB");

    [Fact]
    public void UpdateSwapsRuntimeAndRestartsMdb()
    {
        string runtime = Path.Combine(Root, "runtime");
        string previous = Path.Combine(Root, "runtime_previous");
        string staging = Path.Combine(Root, "runtime_staging");
        string other = Path.Combine(data, "other");
        Package(runtime, "old");
        Package(previous, "earlier");
        Package(other, "other");
        Package(staging, "new");
        using Process fromRuntime = Process.Start(Path.Combine(runtime, "mdb.exe"));
        using Process fromOther = Process.Start(Path.Combine(other, "mdb.exe"));

        // Arguments are the staging folder, then the runtime folder it replaces.
        Assert.Equal(0, Update(staging, runtime));

        Assert.Equal("new", File.ReadAllText(Path.Combine(runtime, ".mdb_pkg_stamp")));
        // The old runtime becomes runtime_previous, overwriting the "earlier" copy.
        Assert.Equal("old", File.ReadAllText(Path.Combine(previous, ".mdb_pkg_stamp")));
        // Only the mdb launched from the runtime folder is stopped.
        Assert.True(fromRuntime.HasExited);
        Assert.False(fromOther.HasExited);
        // pgrep returns 0 only if a process matching the new runtime path is running, so mdb was
        // restarted.
        Assert.Equal(0, Run("pgrep", "-f", Path.Combine(runtime, "mdb.exe")));
        Assert.EndsWith("portable update OK\n", File.ReadAllText(Path.Combine(Root, "update.log")));
    }

    [Fact]
    public void RefusalsAreLoggedAndLeaveRuntime()
    {
        string runtime = Path.Combine(Root, "runtime");
        string staging = Path.Combine(Root, "runtime_staging");
        string target = Path.Combine(data, "target");
        Package(runtime, "old");
        Package(target, "new");
        // Each refusal must exit with 1 and leave the runtime stamp at "old".
        void Refused(params string[] args)
        {
            Assert.Equal(1, Update(args));
            Assert.Equal("old", File.ReadAllText(Path.Combine(runtime, ".mdb_pkg_stamp")));
        }

        // The refused calls pass a single argument, a source outside Root, a staging symlink, and
        // a staging folder with no stamp.
        Refused(target);
        Refused(target, runtime);
        Directory.CreateSymbolicLink(staging, target);
        Refused(staging, runtime);
        Directory.Delete(staging);
        Directory.Move(target, staging);
        File.Delete(Path.Combine(staging, ".mdb_pkg_stamp"));
        Refused(staging, runtime);
        // Four refusals logging "update failed" once each split the log into five pieces.
        Assert.Equal(5, File.ReadAllText(Path.Combine(Root, "update.log")).Split("update failed").Length);
    }

    public void Dispose()
    {
        // Also stops the instance that the updater started.
        Run("pkill", "-f", data);
        Directory.Delete(data, true);
    }

    // Builds the stand-in with its stamp into folder, as a package is staged.
    private void Package(string folder, string stamp)
    {
        Directory.CreateDirectory(folder);
        Assert.Equal(0, Run("cc", "-o", Path.Combine(folder, "mdb.exe"), Path.Combine(Repo, "stubs", "mdb.c")));
        File.WriteAllText(Path.Combine(folder, ".mdb_pkg_stamp"), stamp);
    }

    private int Update(params string[] args)
    {
        return Run("mono", [Path.Combine(Repo, "src", "bin", "Debug", "net48", "Updater.exe"), .. args]);
    }

    private int Run(string file, params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo(file, args);
        info.Environment["XDG_DATA_HOME"] = data;
        using (Process process = Process.Start(info))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
