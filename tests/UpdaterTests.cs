using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// Each test runs the built Updater.exe under mono with its own local application data.
public sealed class UpdaterTests : IDisposable
{
    private static readonly string Repo = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));
    private readonly string data = Directory.CreateTempSubdirectory().FullName;
    private readonly List<Process> started = new List<Process>();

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
        Process fromRuntime = Start(runtime);
        Process fromOther = Start(other);

        Assert.Equal(0, Update(staging, runtime));

        Assert.Equal("new", File.ReadAllText(Path.Combine(runtime, ".mdb_pkg_stamp")));
        Assert.Equal("old", File.ReadAllText(Path.Combine(previous, ".mdb_pkg_stamp")));
        Assert.False(Directory.Exists(staging));
        Assert.True(fromRuntime.HasExited);
        Assert.False(fromOther.HasExited);
        Assert.Single(Instances(runtime));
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
        int failures = 0;
        void Refused(params string[] args)
        {
            Assert.Equal(1, Update(args));
            Assert.Equal(++failures, Regex.Matches(File.ReadAllText(Path.Combine(Root, "update.log")), "update failed").Count);
            Assert.Equal("old", File.ReadAllText(Path.Combine(runtime, ".mdb_pkg_stamp")));
        }

        Refused(target);
        Refused(target, runtime);
        Directory.CreateSymbolicLink(staging, target);
        Refused(staging, runtime);
        Directory.Delete(staging);
        Directory.Move(target, staging);
        File.Delete(Path.Combine(staging, ".mdb_pkg_stamp"));
        Refused(staging, runtime);
    }

    public void Dispose()
    {
        foreach (Process process in started)
        {
            // Wait until it is reaped, so the search below cannot find it while it dies.
            process.Kill();
            process.WaitForExit();
            process.Dispose();
        }
        foreach (int id in Instances(data))
        {
            Process.GetProcessById(id).Kill();
        }
        Directory.Delete(data, true);
    }

    // Builds the stand-in with its stamp into folder, as a package is staged.
    private void Package(string folder, string stamp)
    {
        Directory.CreateDirectory(folder);
        Assert.Equal(0, Run("cc", "-o", Path.Combine(folder, "mdb.exe"), Path.Combine(Repo, "stubs", "mdb.c")));
        File.WriteAllText(Path.Combine(folder, ".mdb_pkg_stamp"), stamp);
    }

    private Process Start(string folder)
    {
        Process process = Process.Start(Path.Combine(folder, "mdb.exe"));
        started.Add(process);
        return process;
    }

    private int Update(params string[] args)
    {
        List<string> line = new List<string> { Path.Combine(Repo, "src", "bin", "Debug", "net48", "Updater.exe") };
        line.AddRange(args);
        return Run("mono", line.ToArray());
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

    // Running stand-ins whose executable lies under folder, found by name and path as the updater finds them.
    private static List<int> Instances(string folder)
    {
        List<int> found = new List<int>();
        foreach (Process process in Process.GetProcessesByName("mdb.exe"))
        {
            using (process)
            {
                // An exited stand-in that is not yet reaped has no main module.
                if (process.MainModule?.FileName.StartsWith(folder + "/") == true)
                {
                    found.Add(process.Id);
                }
            }
        }
        return found;
    }
}
