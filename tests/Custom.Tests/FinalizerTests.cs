using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

public class FinalizerTests
{
    // The finalizer runs as its own process, started inside the install folder as the launcher starts it.
    static string RunFinalizer(string installDir, StringBuilder arguments)
    {
        // Runs the assembly holding JsonHelper as its own program. The path is quoted so spaces in
        // it survive.
        var start = new ProcessStartInfo("dotnet", "\"" + typeof(JsonHelper).Assembly.Location + "\" " + arguments);
        start.WorkingDirectory = installDir;
        start.RedirectStandardOutput = true;
        using (var process = Process.Start(start))
        {
            // Output is read to the end before waiting, so a full pipe cannot hold up the child.
            // The wait gives up after 60 s.
            process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
        }
        string logPath = Path.Combine(installDir, "spclog.txt");
        // Null when no log was written; the UseLog=false test depends on it.
        return File.Exists(logPath) ? File.ReadAllText(logPath) : null;
    }

    static string NewInstallFolder()
    {
        // A random root keeps runs apart. outside.txt sits beside the install folder so escaping
        // paths can be checked.
        string root = Path.Combine(Path.GetTempPath(), "jalrato-test-" + Path.GetRandomFileName());
        string installDir = Path.Combine(root, "install");
        Directory.CreateDirectory(Path.Combine(installDir, "staged", "Data"));
        File.WriteAllText(Path.Combine(installDir, "staged", "Data", "level.bin"), "new level");
        File.WriteAllText(Path.Combine(installDir, "staged", "game.cfg"), "new cfg");
        Directory.CreateDirectory(Path.Combine(installDir, "Data"));
        File.WriteAllText(Path.Combine(installDir, "Data", "level.bin"), "old level");
        File.WriteAllText(Path.Combine(installDir, "old.dll"), "old");
        Directory.CreateDirectory(Path.Combine(installDir, "OldFolder"));
        File.WriteAllText(Path.Combine(installDir, "OldFolder", "a.txt"), "a");
        File.WriteAllText(Path.Combine(root, "outside.txt"), "keep");
        return installDir;
    }

    [Fact]
    public void FinalizeMovesStagedFilesRemovesListedPathsAndRestartsLauncher()
    {
        string installDir = NewInstallFolder();
        string launcher = Path.Combine(installDir, "launcher_test_app");
        // The script marks that it ran by leaving started.mark next to itself, and it needs the
        // execute bit for that.
        File.WriteAllText(launcher, "#!/bin/sh\ntouch \"$(dirname \"$0\")/started.mark\"\n");
        File.SetUnixFileMode(launcher, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The launcher side writes the removal list and the command line.
        JsonHelper.WriteToJson(installDir, "spcinfo.json", false, false, new List<string> { "/old.dll", "/OldFolder", "/../outside.txt" });
        var arguments = new StringBuilder();
        EnvironmentArguments.Write(arguments, "-patchfinalize");
        EnvironmentArguments.Write(arguments, "tmpFolder", "/staged");
        EnvironmentArguments.Write(arguments, "exeName", "launcher_test_app");
        EnvironmentArguments.Write(arguments, "convIn", @"\");
        EnvironmentArguments.Write(arguments, "convOut", "/");
        // The removal list file itself is deleted once it has been used.
        EnvironmentArguments.Write(arguments, "remove", "spcinfo.json");

        string log = RunFinalizer(installDir, arguments);

        Assert.Equal("new level", File.ReadAllText(Path.Combine(installDir, "Data", "level.bin")));
        Assert.Equal("new cfg", File.ReadAllText(Path.Combine(installDir, "game.cfg")));
        Assert.False(File.Exists(Path.Combine(installDir, "old.dll")));
        Assert.False(Directory.Exists(Path.Combine(installDir, "OldFolder")));
        Assert.True(File.Exists(Path.Combine(installDir, "..", "outside.txt")));
        Assert.False(File.Exists(Path.Combine(installDir, "spcinfo.json")));
        Assert.False(Directory.Exists(Path.Combine(installDir, "staged")));
        Assert.Contains("Remove count: 3", log);
        Assert.Contains("Skipped path outside install folder", log);
        Assert.Contains("Succesfully finalized patch!", log);
        // The launcher starts on its own, so the mark is polled for up to 50 × 100 ms = 5 s.
        for (int i = 0; i < 50 && !File.Exists(Path.Combine(installDir, "started.mark")); i++)
        {
            System.Threading.Thread.Sleep(100);
        }
        Assert.True(File.Exists(Path.Combine(installDir, "started.mark")));
        // Deletes the random root, outside.txt included.
        Directory.Delete(Path.GetDirectoryName(installDir), true);
    }

    [Fact]
    public void FinalizeWithoutExeNameChangesNothing()
    {
        string installDir = NewInstallFolder();
        // Without exeName nothing moves: the staged files stay and the old level is kept.
        var arguments = new StringBuilder("-patchfinalize tmpFolder=/staged");

        string log = RunFinalizer(installDir, arguments);

        Assert.StartsWith("Launcher exe not found!", log);
        Assert.Contains("Failed to finalize patch!", log);
        Assert.True(File.Exists(Path.Combine(installDir, "staged", "game.cfg")));
        Assert.Equal("old level", File.ReadAllText(Path.Combine(installDir, "Data", "level.bin")));
        Directory.Delete(Path.GetDirectoryName(installDir), true);
    }

    [Fact]
    public void FinalizeWithIniUseLogFalseWritesNoLog()
    {
        string installDir = NewInstallFolder();
        File.WriteAllText(Path.Combine(installDir, "jalrato.ini"), "[JALRATO]\nUseLog=false\n");
        // The named launcher does not exist, yet the staged files are still moved.
        var arguments = new StringBuilder("-patchfinalize exeName=missing_launcher tmpFolder=/staged");

        Assert.Null(RunFinalizer(installDir, arguments));

        Assert.Equal("new level", File.ReadAllText(Path.Combine(installDir, "Data", "level.bin")));
        Assert.False(Directory.Exists(Path.Combine(installDir, "staged")));
        Directory.Delete(Path.GetDirectoryName(installDir), true);
    }

    [Fact]
    public void ArgumentsMatchExactKeysAndFirstDuplicate()
    {
        var line = new StringBuilder();
        EnvironmentArguments.Write(line, "-patchfinalize");
        EnvironmentArguments.Write(line, "mode", "fast");
        Assert.Equal("-patchfinalize mode=fast", line.ToString());

        // Keys match whole names only, so "modeX" and "mod" do not count as "mode". An empty value
        // counts as missing, TryGetValue takes the first duplicate, and TryGetValues returns all
        // of them in order.
        EnvironmentArguments.SetArguments(new[] { "modeX=slow", "empty=", "mode=fast", "mode=slow", "count=7" });
        string value;
        Assert.True(EnvironmentArguments.TryGetValue("mode", out value));
        Assert.Equal("fast", value);
        Assert.False(EnvironmentArguments.TryGetValue("empty", out value));
        Assert.False(EnvironmentArguments.TryGetValue("mod", out value));
        int count;
        Assert.True(EnvironmentArguments.TryGetValue("count", out count));
        Assert.Equal(7, count);
        string[] values;
        Assert.True(EnvironmentArguments.TryGetValues("mode", out values));
        Assert.Equal(new[] { "fast", "slow" }, values);
        // The arguments are static, so they are cleared for the tests that follow.
        EnvironmentArguments.SetArguments(null);
    }
}
