using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

internal static class DalveviaSetup
{
    private const string Title = "دیمان ویندوز";

    [STAThread]
    private static int Main(string[] args)
    {
        try
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvevia", "Desktop");
            Directory.CreateDirectory(root);

            var files = new[]
            {
                "Dalsaza.exe",
                "Microsoft.Web.WebView2.Core.dll",
                "Microsoft.Web.WebView2.WinForms.dll",
                "WebView2Loader.dll",
                "WebView2-LICENSE.txt"
            };
            foreach (var name in files)
            {
                var destination = Path.Combine(root, name);
                // Each file is written beside its target first, so a failed copy leaves any
                // existing installed file untouched.
                var temp = destination + ".new";
                // The resource names must match the embedded names exactly.
                using (var input = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
                using (var output = File.Create(temp))
                    input.CopyTo(output);

                // Replace throws if the destination is locked, for example while Dalsaza.exe runs;
                // the outer catch then tells the user to close it.
                if (File.Exists(destination))
                    File.Replace(temp, destination, null);
                else
                    File.Move(temp, destination);
            }

            var app = Path.Combine(root, "Dalsaza.exe");
            TryShortcut(Environment.GetFolderPath(Environment.SpecialFolder.Programs), app);
            TryShortcut(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), app);

            // Only "/kiosk" is passed on, matched without regard to case.
            var startup = Array.Exists(args, a => a.Equals("/kiosk", StringComparison.OrdinalIgnoreCase)) ? "/kiosk" : "";
            Process.Start(new ProcessStartInfo(app, startup) { WorkingDirectory = root, UseShellExecute = false });
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show("نصب دیمان انجام نشد. اگر برنامه باز است، آن را ببندید و دوباره تلاش کنید.\n" + ex.Message,
                Title, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1,
                MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            // Exit code 1 means any failure, and 0 means the app was started.
            return 1;
        }
    }

    /// <summary>
    /// Shortcut failures are swallowed and the install carries on. Other exception types reach
    /// Main's catch.
    /// </summary>
    private static bool TryShortcut(string folder, string target)
    {
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) return false;
        try
        {
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type == null) return false;
            dynamic shell = Activator.CreateInstance(type);
            dynamic link = shell.CreateShortcut(Path.Combine(folder, "Dalsaza.lnk"));
            link.TargetPath = target;
            link.WorkingDirectory = Path.GetDirectoryName(target);
            // The ",0" suffix selects the first icon inside the executable.
            link.IconLocation = target + ",0";
            link.Description = Title;
            link.Save();
            return true;
        }
        catch (System.Runtime.InteropServices.COMException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (IOException) { return false; }
    }
}
