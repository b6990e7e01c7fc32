using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

// The programs' windows and the CUPS queues are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs a built program under Mono as a user does, with a fresh HOME (so LocalApplicationData is
/// new) as its working folder, playing the kiosk page on its standard input and output.
/// </summary>
sealed class App : IDisposable
{
    public static readonly string Root = FindRoot();
    public const string Dalsaza = "Dalsaza/bin/Debug/net48/Dalsaza.exe";
    public readonly string Home = Directory.CreateTempSubdirectory("dalvevia-").FullName;
    public readonly ConcurrentQueue<string> Errors = new();
    public readonly Process Process;
    readonly BlockingCollection<string> lines = new();

    public App(string program = Dalsaza, params string[] args) : this(program, args, null) { }

    public App(string program, string[] args, Dictionary<string, string>? environment)
    {
        ProcessStartInfo start = new("mono") { WorkingDirectory = Home, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(Root, program));
        foreach (string arg in args)
            start.ArgumentList.Add(arg);
        start.Environment["HOME"] = Home;
        start.Environment.Remove("XDG_DATA_HOME");
        start.Environment["LD_LIBRARY_PATH"] = Path.Combine(Root, "stubs/native");
        foreach (var pair in environment ?? new())
            start.Environment[pair.Key] = pair.Value;
        Process = Process.Start(start)!;
        Process.OutputDataReceived += (sender, e) => { if (e.Data != null) lines.Add(e.Data); };
        Process.ErrorDataReceived += (sender, e) => { if (e.Data != null) Errors.Enqueue(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
    }

    public string AppData => Path.Combine(Home, ".local/share/Dalvevia");

    public void Send(string line)
    {
        Process.StandardInput.WriteLine(line);
        Process.StandardInput.Flush();
    }

    /// <summary>The next line that starts with prefix, skipping others; null when none comes in time.</summary>
    public string? Next(string prefix, int seconds = 20)
    {
        DateTime end = DateTime.Now.AddSeconds(seconds);
        while (lines.TryTake(out string? line, end - DateTime.Now > TimeSpan.Zero ? end - DateTime.Now : TimeSpan.Zero))
            if (line.StartsWith(prefix))
                return line;
        return null;
    }

    public string Expect(string prefix, int seconds = 20) => Next(prefix, seconds) ?? throw new Xunit.Sdk.XunitException($"no line starting {prefix}; stderr: {string.Join("\n", Errors)}");

    /// <summary>Chooses the backup folder as if the user had, without the dialog.</summary>
    public string ChooseBackupFolder()
    {
        string folder = Directory.CreateDirectory(Path.Combine(Home, "backups")).FullName;
        Directory.CreateDirectory(AppData);
        File.WriteAllText(Path.Combine(AppData, "backup-folder.txt"), folder);
        return folder;
    }

    /// <summary>The X window with this exact name, waited for.</summary>
    public static string Window(string name, int seconds = 20)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(200))
        {
            // xdotool's own name search misses Persian titles, so each name is compared here.
            foreach (string id in Run("xdotool", "search", "--name", ".").Split('\n'))
                if (id.Length > 0 && Run("xdotool", "getwindowname", id) == name)
                    return id;
        }
        throw new Xunit.Sdk.XunitException("no window " + name);
    }

    public static void Click(string button) => Run("xdotool", "mousemove", "--window", Window(button), "5", "5", "click", "1");

    public static string Run(string program, params string[] args)
    {
        ProcessStartInfo start = new(program, args) { RedirectStandardOutput = true };
        using Process process = Process.Start(start)!;
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output.Trim();
    }

    public void Dispose()
    {
        // Also ends what the program started from its home, such as an installed Dalsaza.exe.
        if (!Process.HasExited)
            Process.Kill(true);
        Run("pkill", "-f", Home);
        Process.WaitForExit(5000);
        Directory.Delete(Home, true);
    }

    static string FindRoot()
    {
        string folder = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(folder, "Dalvevia.slnx")))
            folder = Path.GetDirectoryName(folder)!;
        return folder;
    }
}
