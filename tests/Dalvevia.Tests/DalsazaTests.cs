using System.Security.Cryptography;
using Xunit;

public class DalsazaTests
{
    const string Guid = "6f9619ff-8b86-d011-b42d-00c04fc964ff";

    [Fact]
    public void StartsOnTheKioskPageAndListsTheCupsQueuesDefaultFirst()
    {
        using App app = new();
        app.Send("printers");
        // "lpstat -d" prints "system default destination: NAME". Newlines are escaped as "\\n"
        // because the page's messages are written one per line.
        string expected = App.Run("lpstat", "-d").Split(": ")[1] + "\\n" + App.Run("lpstat", "-e").Replace("\n", "\\n");
        Assert.Equal("printers-list:" + expected, app.Expect("printers-list:"));
        Assert.NotEmpty(App.Window("دیمان ویندوز"));
        Assert.True(Directory.Exists(Path.Combine(app.AppData, "DesktopProfile")));
    }

    [Fact]
    public void WithoutARuntimeOffersTheDownloadAndClosesWhenDeclined()
    {
        using App app = new(App.Dalsaza, [], new() { ["WEBVIEW2_BROWSER_EXECUTABLE_FOLDER"] = "/no/webview2/runtime" });
        App.Click("No");
        Assert.True(app.Process.WaitForExit(15000));
    }

    [Fact]
    public void AnswersOnlyTheKioskPage()
    {
        using App app = new();
        app.Send("#go https://other.example/kiosk");
        app.Send("printers");
        // A page off the kiosk host gets no answer, so Next gives null after 3 s.
        Assert.Null(app.Next("printers-list:", 3));
        app.Send("#go https://menu-kiosk.example/kiosk/#menu");
        app.Send("printers");
        app.Expect("printers-list:");
    }

    [Fact]
    public void PrintsThroughTheDriverOnlyOnReceiptPaper()
    {
        using App app = new();
        app.Send($"print:{Guid}::80:100:<p>Total: 15000</p>");
        // The sizes are in millimetres and the print settings in inches: 80/25.4 = 3.15 and
        // 100/25.4 = 3.94.
        Assert.Equal("#print Receipt80 3.15x3.94", app.Expect("#print"));
        Assert.Equal($"print-result:{Guid}:ok", app.Expect("print-result:"));
        app.Send($"print:{Guid}::70:100:<p>Total</p>");
        // A width of 70 mm is refused.
        Assert.Equal($"print-result:{Guid}:invalid", app.Expect("print-result:"));
    }

    [Fact]
    public void SavesAMenuImageOnlyWhenTheBytesHashToItsName()
    {
        using App app = new();
        string images = Path.Combine(app.ChooseBackupFolder(), "menu-images");
        byte[] image = [0x89, 0x50, 0x4E, 0x47, 1, 2, 3];
        string name = Convert.ToHexStringLower(SHA256.HashData(image)) + ".png";
        app.Send($"menu-image:{name}:{Convert.ToBase64String(image)}");
        Assert.Equal("menu-image-saved:" + name, app.Expect("menu-image-saved:"));
        Assert.Equal(image, File.ReadAllBytes(Path.Combine(images, name)));
        string other = Convert.ToHexStringLower(SHA256.HashData(new byte[] { 9 })) + ".png";
        app.Send($"menu-image:{other}:{Convert.ToBase64String(image)}");
        // A mismatched hash gets no reply. Expect("") takes the very next line, so the printers
        // list proves nothing was answered in between.
        app.Send("printers");
        Assert.StartsWith("printers-list:", app.Expect(""));
        Assert.False(File.Exists(Path.Combine(images, other)));
    }

    [Fact]
    public void WritesBackupJson()
    {
        using App app = new();
        string folder = app.ChooseBackupFolder();
        app.Send("{\"orders\":[1,2]}");
        app.Send("printers");
        app.Expect("printers-list:");
        Assert.Equal("{\"orders\":[1,2]}", File.ReadAllText(Path.Combine(folder, "dalvevia-desktop-latest.json")));
        Directory.Delete(folder, true);
        app.Send("{\"orders\":[3]}");
        // With the folder gone, the write fails within 5 s.
        Assert.Equal("backup-failed", app.Expect("backup-failed", 5));
    }

    [Fact]
    public void BacksUpWhatThePageReturnsOnClose()
    {
        using App app = new();
        string folder = app.ChooseBackupFolder();
        app.Send("#close");
        // Closing first asks the page for backupPayload(), and the next input line answers that
        // script.
        Assert.Contains("backupPayload()", app.Expect("#script "));
        app.Send("{\"menu\":\"kebab\"}");
        Assert.True(app.Process.WaitForExit(15000));
        Assert.Equal("{\"menu\":\"kebab\"}", File.ReadAllText(Path.Combine(folder, "dalvevia-desktop-latest.json")));
    }

    [Fact]
    public void ChoosesTheBackupFolderInADialog()
    {
        using App app = new();
        string folder = app.ChooseBackupFolder();
        app.Send("choose-backup-folder");
        App.Click("OK");
        Assert.Equal("backup-folder-selected", app.Expect("backup-folder-"));
        Assert.Equal(folder, File.ReadAllText(Path.Combine(app.AppData, "backup-folder.txt")));
        app.Send("choose-backup-folder");
        App.Click("Cancel");
        Assert.Equal("backup-folder-cancelled", app.Expect("backup-folder-"));
    }

    [Fact]
    public void OpensPopupsTitledWithTheirHost()
    {
        using App app = new();
        app.Send("#open https://pay.example.org/checkout");
        // A popup's title is the main title, then " | " and the popup's host.
        Assert.NotEmpty(App.Window("دیمان ویندوز | pay.example.org"));
    }
}
