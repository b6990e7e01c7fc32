using System.Reflection;
using Xunit;

public class SetupTests
{
    const string Setup = "DalveviaSetup/bin/Debug/net48/DalveviaSetup.exe";
    static readonly string[] Files = ["Dalsaza.exe", "Microsoft.Web.WebView2.Core.dll", "Microsoft.Web.WebView2.WinForms.dll", "WebView2Loader.dll", "WebView2-LICENSE.txt"];

    static void AssertInstalled(App setup, string home)
    {
        Assert.True(setup.Process.WaitForExit(30000));
        Assert.Equal(0, setup.Process.ExitCode);
        // The expected bytes come from the setup's own embedded resources.
        Assembly embedded = Assembly.LoadFile(Path.Combine(App.Root, Setup));
        foreach (string name in Files)
        {
            using MemoryStream expected = new();
            embedded.GetManifestResourceStream(name)!.CopyTo(expected);
            Assert.Equal(expected.ToArray(), File.ReadAllBytes(Path.Combine(home, ".local/share/Dalvevia/Desktop", name)));
        }
    }

    [Fact]
    public void InstallsAndStartsDalsazaPassingKioskOn()
    {
        using App setup = new(Setup, "/kiosk");
        AssertInstalled(setup, setup.Home);
        // The started Dalsaza.exe reads the standard input the setup passed on.
        setup.Send("printers");
        setup.Expect("printers-list:");
        Assert.Contains("Dalsaza.exe /kiosk", App.Run("pgrep", "-af", setup.Home));
    }

    [Fact]
    public void ReplacesOlderInstalledFiles()
    {
        using App first = new(Setup);
        AssertInstalled(first, first.Home);
        // Stops the Dalsaza the first setup started, which runs from the install folder.
        App.Run("pkill", "-f", first.Home);
        File.WriteAllText(Path.Combine(first.AppData, "Desktop", "Dalsaza.exe"), "older");
        using App second = new(Setup, [], new() { ["HOME"] = first.Home });
        AssertInstalled(second, first.Home);
    }
}
