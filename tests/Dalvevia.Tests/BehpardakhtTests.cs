using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

/// <summary>The terminal stand-in on its private address, started by the script the README names.</summary>
public sealed class Terminal : IDisposable
{
    public readonly string Host;
    public readonly int Port = 9100;
    readonly BlockingCollection<string> output = new();
    readonly Process process;

    public Terminal()
    {
        ProcessStartInfo start = new(Path.Combine(App.Root, "stubs/BehpardakhtTerminal/terminal.sh"), [Port.ToString(), "100000"]) { RedirectStandardOutput = true };
        process = Process.Start(start)!;
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) output.Add(e.Data); };
        process.BeginOutputReadLine();
        // "terminal listening on HOST:PORT, balance N"
        Assert.True(output.TryTake(out string? listening, 30000));
        Host = listening.Split(' ')[3].Split(':')[0];
    }

    /// <summary>What the terminal printed since it started listening.</summary>
    public string[] Requests => output.ToArray();

    /// <summary>
    /// Kill(true) ends the whole process tree, so nothing the script started keeps the port.
    /// </summary>
    public void Dispose() => process.Kill(true);
}

public class BehpardakhtTests(Terminal terminal) : IClassFixture<Terminal>
{
    const string Guid = "0b6d4c2e-1f3a-4b5c-8d7e-9f0a1b2c3d4e";

    string Ask(string message)
    {
        using App app = new();
        app.Send(message);
        // Splitting into only three parts keeps colons in the answer, so "paid:12:34" comes back
        // whole.
        return app.Expect("behpardakht-").Split(':', 3)[2];
    }

    [Fact]
    public void TestsTheTerminalInBothForms()
    {
        Assert.Equal("connected", Ask($"behpardakht-test:{Guid}:{terminal.Host}:{terminal.Port}"));
        Assert.Equal("ready", Ask($"behpardakht-test:{Guid}:{terminal.Host}:{terminal.Port}:ready"));
    }

    [Fact]
    public void PaysInEachForm()
    {
        Assert.Equal("paid", Ask($"behpardakht:{Guid}:{terminal.Host}:{terminal.Port}:15000"));
        Assert.Matches("^paid:\\d+:\\d+$", Ask($"behpardakht:{Guid}:{terminal.Host}:{terminal.Port}:1001:full"));
        Assert.Matches("^paid:\\d+:\\d+$", Ask($"behpardakht:{Guid}:{terminal.Host}:{terminal.Port}:1002:body"));
        Assert.Contains(terminal.Requests, line => line.StartsWith("request (full): CMD=SALE;AMOUNT=1001;"));
        Assert.Contains(terminal.Requests, line => line.StartsWith("request (body): CMD=SALE;AMOUNT=1002;"));
    }

    [Fact]
    public void DeclinesASaleOverTheBalance()
    {
        Assert.Equal("declined", Ask($"behpardakht:{Guid}:{terminal.Host}:{terminal.Port}:214748364"));
    }

    [Fact]
    public void CallsNoTerminalOffThePrivateNetwork()
    {
        // The loopback address is off the private network, so the app refuses without calling.
        Assert.Equal("invalid", Ask($"behpardakht:{Guid}:127.0.0.1:{terminal.Port}:15000"));
    }

    [Fact]
    public void ReportsAClosedPortUnreachable()
    {
        // Nothing listens one port above the terminal.
        Assert.Equal("unreachable", Ask($"behpardakht:{Guid}:{terminal.Host}:{terminal.Port + 1}:15000"));
    }

    [Fact]
    public void AnswersBusyWhileATerminalRequestRuns()
    {
        using App app = new();
        app.Send($"behpardakht:{Guid}:{terminal.Host}:{terminal.Port}:500");
        // The test is sent while the sale is still running, so its busy answer arrives before the
        // sale's result.
        app.Send($"behpardakht-test:{Guid}:{terminal.Host}:{terminal.Port}");
        Assert.Equal($"behpardakht-test-result:{Guid}:busy", app.Expect("behpardakht-"));
        Assert.Equal($"behpardakht-result:{Guid}:paid", app.Expect("behpardakht-"));
    }
}
