using System.Text;
using Xunit;

public class RollPrinterTests
{
    const string Guid = "3c1e5f7a-2b4d-4e6f-8a1c-3e5f7a9b1d2f";

    /// <summary>
    /// Queue names travel as base64 of UTF-8.
    /// </summary>
    static string Printer(string name) => Convert.ToBase64String(Encoding.UTF8.GetBytes(name));

    [Fact]
    public void PrintsTheReceiptAsAnEscPosRasterSentRaw()
    {
        using App app = new();
        app.Send($"print-roll:{Guid}:{Printer("Receipt80")}:80:100:<p>Kebab: 15000</p><p>Total: 15000</p>");
        Assert.Equal($"print-result:{Guid}:ok", app.Expect("print-result:"));
        // The raw job lands in a file named after the queue.
        byte[] job = File.ReadAllBytes(Path.Combine(app.Home, "Receipt80.prn"));
        // ESC @, then GS v 0 with 72 bytes (576 dots) a row; a feed and a cut close it.
        Assert.Equal(new byte[] { 0x1B, 0x40, 0x1D, 0x76, 0x30, 0x00, 72, 0 }, job[..8]);
        Assert.Equal(new byte[] { 0x1D, 0x56, 0x00 }, job[^3..]);
    }

    [Fact]
    public void AnswersBlankWithoutTextAndUnavailableWithoutAListedPrinter()
    {
        using App app = new();
        app.Send($"print-roll:{Guid}:{Printer("Receipt80")}:58:100:<p> </p>");
        Assert.Equal($"print-result:{Guid}:blank", app.Expect("print-result:"));
        app.Send($"print-roll:{Guid}:{Printer("NoSuchQueue")}:58:100:<p>Total</p>");
        Assert.Equal($"print-result:{Guid}:unavailable", app.Expect("print-result:"));
        // Neither refused request wrote a job.
        Assert.False(File.Exists(Path.Combine(app.Home, "Receipt80.prn")));
    }

    [Fact]
    public void ClosesTheTouchKeyboard()
    {
        using App app = new();
        string keyboard = Path.Combine(app.Home, "touch-keyboard.open");
        File.Create(keyboard).Dispose();
        app.Send("hide-os-keyboard");
        // The printers round trip makes sure hide-os-keyboard was handled before the check.
        app.Send("printers");
        app.Expect("printers-list:");
        Assert.False(File.Exists(keyboard));
        Assert.Contains("touch keyboard closed", app.Errors);
    }
}
