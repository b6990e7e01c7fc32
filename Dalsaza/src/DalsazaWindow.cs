/*
 * Hosts the kiosk web page in a WebView2 window and gives that page native services through string
 * web messages. Messages from the exact kiosk address are routed by prefix to card-terminal
 * payments, receipt printing, printer listing, hiding the touch keyboard, saving menu images and
 * saving backups, and each reply is posted back as a prefixed string. Backups and menu images go
 * under a folder whose path is kept in a small preference file. Closing the main window is held
 * back until the page's backup data has been saved or the user agrees to close without it.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal sealed class DalsazaWindow : Form
{
    /// <summary>
    /// Window caption; also used as the title of every message box.
    /// </summary>
    private const string Title = "دیمان ویندوز";
    private readonly WebView2 view = new WebView2 { Dock = DockStyle.Fill };
    /// <summary>
    /// Small text file whose only content is the chosen backup folder path; backups and menu images
    /// both depend on it existing.
    /// </summary>
    private readonly String backupPreference = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvevia", "backup-folder.txt");
    /// <summary>
    /// True while the closing backup runs; web messages are ignored then, and a second close
    /// request does not start another backup.
    /// </summary>
    private Boolean closingBackup;
    /// <summary>
    /// Set once the backup has been saved or the user accepts losing it, so the repeated Close call
    /// passes straight through.
    /// </summary>
    private Boolean closeApproved;
    /// <summary>
    /// Limits the automatic folder prompt in SaveLocalBackup to once per window.
    /// </summary>
    private Boolean backupPrompted;
    private readonly Boolean isKiosk;
    /// <summary>
    /// Static, so one terminal operation at a time is allowed across the main window and every
    /// popup.
    /// </summary>
    private static Boolean terminalBusy;
    /// <summary>
    /// Kept after setup because the hidden print view and the print settings are created from the
    /// same environment.
    /// </summary>
    private CoreWebView2Environment webEnvironment;
    /// <summary>
    /// Hidden form and view for printing, created on the first print and then reused.
    /// </summary>
    private Form printHost;
    private WebView2 printView;
    private Boolean printing;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(String className, String windowName);
    [DllImport("user32.dll")]
    private static extern Boolean PostMessage(IntPtr hwnd, UInt32 msg, IntPtr wParam, IntPtr lParam);

    [STAThread]
    private static void Main(String[] args)
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Kiosk mode is switched on by a "/kiosk" argument in any letter case.
        Boolean kiosk = Array.Exists(args, a => a.Equals("/kiosk", StringComparison.OrdinalIgnoreCase));
        Application.Run(new DalsazaWindow(kiosk, false));
    }

    private DalsazaWindow(Boolean kiosk, Boolean popup)
    {
        isKiosk = kiosk;
        Text = Title;
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1100, 780);
        // Kiosk mode removes the border and title bar.
        if (kiosk)
            FormBorderStyle = FormBorderStyle.None;
        // Popups keep the 1100 by 780 size; only the main window is maximized and gets startup and
        // closing backup.
        if (!popup)
            WindowState = FormWindowState.Maximized;
        Controls.Add(view);
        if (!popup)
        {
            Shown += async (sender, args) => await StartAsync();
            FormClosing += BackupBeforeClose;
        }
    }

    private async Task StartAsync()
    {
        try
        {
            String environmentFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalvevia", "DesktopProfile");
            // The profile folder under local application data keeps cookies and storage between
            // runs.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, environmentFolder);
            await ConfigureAsync(environment);
            view.CoreWebView2.Navigate("https://menu-kiosk.example/kiosk");
        }
        catch (WebView2RuntimeNotFoundException)
        {
            // Raised when the WebView2 runtime is absent; the user may open the download page, and
            // the window closes either way.
            DialogResult install = MessageBox.Show(this, "برای اجرای دیمان، Microsoft WebView2 Runtime را نصب کنید. صفحهٔ دانلود باز شود؟", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
            if (install == DialogResult.Yes)
                Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/#download-section") { UseShellExecute = true });
            Close();
        }
        catch (Exception error)
        {
            ShowError("باز کردن دیمان انجام نشد.", error);
            Close();
        }
    }

    private async Task ConfigureAsync(CoreWebView2Environment environment)
    {
        await view.EnsureCoreWebView2Async(environment);
        CoreWebView2 core = view.CoreWebView2;
        core.Settings.IsPasswordAutosaveEnabled = false;
        core.Settings.IsGeneralAutofillEnabled = false;
        webEnvironment = environment;
        // Flags shared by all features; kiosk-window mirrors the command-line switch.
        String bridge = "window.dalsazaDesktop=true;window.dalsazaTouchKeyboard=true;window.dalsazaKioskWindow=" + (isKiosk ? "true" : "false") + ";";
        // Runs on every document, but sets the flags only on the same exact kiosk page that
        // IsKioskAddress accepts, so the page only sees native features where its messages will be
        // answered.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("if(location.origin==='https://menu-kiosk.example' && /^\\/kiosk\\/?$/.test(location.pathname) && !location.search){" + bridge + "window.dalsazaBehpardakht=true;window.dalsazaBehpardakhtFrame=true;window.dalsazaNativePrint=true;window.dalsazaPosConnectionTest=true;window.dalsazaThermalPage=true;window.dalsazaRollPrint=true}");
        core.WebMessageReceived += async (sender, args) =>
        {
            // Messages from any other page, or during the closing backup, are dropped without a
            // reply.
            if (!IsKioskAddress(args.Source) || closingBackup)
                return;
            try
            {
                String message = args.TryGetWebMessageAsString();
                if (message.StartsWith("behpardakht:", StringComparison.Ordinal) || message.StartsWith("behpardakht-test:", StringComparison.Ordinal))
                {
                    await HandleBehpardakht(core, message);
                }
                else if (message.StartsWith("print:", StringComparison.Ordinal) || message.StartsWith("print-roll:", StringComparison.Ordinal))
                {
                    await PrintReceipt(core, message);
                }
                else if (message == "printers")
                {
                    core.PostWebMessageAsString("printers-list:" + ListPrinters());
                }
                else if (message == "hide-os-keyboard")
                {
                    HideWindowsTouchKeyboard();
                }
                else if (message.StartsWith("menu-image:", StringComparison.Ordinal))
                {
                    if (SaveMenuImage(message))
                        core.PostWebMessageAsString("menu-image-saved:" + message.Split(new Char[] { ':' }, 3)[1]);
                }
                else if (message == "choose-backup-folder")
                {
                    core.PostWebMessageAsString(ChooseBackupFolder() ? "backup-folder-selected" : "backup-folder-cancelled");
                }
                else
                {
                    // Any unrecognised message is taken as backup JSON. A write that fails, say to a
                    // missing folder, is reported so the page does not take the backup as saved.
                    try { SaveLocalBackup(message); }
                    catch (Exception) { core.PostWebMessageAsString("backup-failed"); }
                }
            }
            catch (Exception) { }
        };
        core.SourceChanged += (sender, args) =>
        {
            Uri address;
            if (Uri.TryCreate(core.Source, UriKind.Absolute, out address))
                Text = address.Host.Length == 0 || address.Host == "menu-kiosk.example" ? Title : Title + " | " + address.Host;
        };
        core.WindowCloseRequested += (sender, args) => Close();
        core.NewWindowRequested += async (sender, args) =>
        {
            // The deferral makes WebView2 wait while the popup is created and set up; it is
            // completed in every path.
            CoreWebView2Deferral deferral = args.GetDeferral();
            DalsazaWindow popup = null;
            try
            {
                popup = new DalsazaWindow(false, true);
                popup.Show(this);
                await popup.ConfigureAsync(environment);
                // The popup shares this environment, so it shares the profile and session.
                args.NewWindow = popup.view.CoreWebView2;
                args.Handled = true;
            }
            catch (Exception error)
            {
                // Marked handled on failure too, so no default browser window is opened.
                args.Handled = true;
                if (popup != null)
                    popup.Dispose();
                ShowError("باز کردن پنجره انجام نشد.", error);
            }
            finally
            {
                deferral.Complete();
            }
        };
    }

    private static async Task HandleBehpardakht(CoreWebView2 core, String message)
    {
        // Expected forms are behpardakht:guid:ip:port:amount with an optional sixth field full or
        // body, and behpardakht-test:guid:ip:port with an optional fifth field ready.
        String[] values = message.Split(':');
        Boolean test = values[0] == "behpardakht-test";
        Boolean ready = test
            ? values.Length == 5 && values[4] == "ready"
            : values.Length == 6 && (values[5] == "full" || values[5] == "body");
        // Without the trailing mode field the part count must be exactly 5 for a payment or 4 for
        // a test; the request id must be a hyphenated GUID, else nothing is replied.
        if (!ready && values.Length != (test ? 4 : 5) || !Guid.TryParseExact(values[1], "D", out Guid guid))
            return;
        String result = "invalid";
        Int64 amount = 0;
        IPAddress address;
        if (IPAddress.TryParse(values[2], out address) && values[2] == address.ToString() && Int32.TryParse(values[3], out Int32 port) && port >= 1 && port <= 65535 && (test || Int64.TryParse(values[4], out amount) && amount > 0 && amount <= 214748364))
        {
            Byte[] addressBytes = address.GetAddressBytes();
            if (!(addressBytes.Length != 4 || (addressBytes[0] != 10 && (addressBytes[0] != 172 || addressBytes[1] < 16 || addressBytes[1] > 31) && (addressBytes[0] != 192 || addressBytes[1] != 168))))
            {
                result = "busy";
                if (!terminalBusy)
                {
                    terminalBusy = true;
                    try
                    {
                        // The older form without a mode field is always treated as body-only.
                        Boolean bodyOnly = !ready || !test && values[5] == "body";
                        if (test)
                            result = await BehpardakhtPos.TestConnection(address.ToString(), port);
                        else
                            result = await BehpardakhtPos.Pay(address.ToString(), port, amount, (guid.GetHashCode() & Int32.MaxValue) % 999999999 + 1, bodyOnly);
                        // Callers using the older form get plain "paid" and "connected" instead of
                        // the detailed results.
                        if (!ready && result.StartsWith("paid:", StringComparison.Ordinal))
                            result = "paid";
                        if (!ready && result == "ready")
                            result = "connected";
                    }
                    catch (Exception) { result = "unknown"; }
                    finally { terminalBusy = false; }
                }
            }
        }
        String type = test ? "behpardakht-test-result:" : "behpardakht-result:";
        // The source is checked again because the page may have navigated away during the await.
        if (IsKioskAddress(core.Source))
            core.PostWebMessageAsString(type + values[1] + ":" + result);
    }

    private static String ListPrinters()
    {
        StringBuilder names = new StringBuilder();
        try
        {
            // The first line is the default printer, followed by each installed printer; an
            // exception leaves whatever was gathered.
            names.Append(new PrinterSettings().PrinterName);
            foreach (String printer in PrinterSettings.InstalledPrinters)
                names.Append('\n').Append(printer);
        }
        catch (Exception) { }
        return names.ToString();
    }

    private async Task PrintReceipt(CoreWebView2 core, String message)
    {
        // Limit of 6 parts keeps colons inside the HTML: print:guid:base64 printer name:width
        // mm:height mm:html.
        String[] values = message.Split(new Char[] { ':' }, 6);
        if (values.Length != 6 || !Guid.TryParseExact(values[1], "D", out Guid guid))
            return;
        String result = "invalid";
        String printer = "";
        try
        {
            printer = Encoding.UTF8.GetString(Convert.FromBase64String(values[2]));
        }
        catch (FormatException)
        {
            // Clearing the HTML makes the length test below fail, so a malformed printer name
            // answers "invalid".
            values[5] = "";
        }
        // Width must be 58 or 80 mm, height 20 to 3000 mm, and the HTML non-empty and under
        // 1900000 characters.
        if (Double.TryParse(values[3], NumberStyles.Float, CultureInfo.InvariantCulture, out Double widthMm) && (widthMm == 58 || widthMm == 80) && Double.TryParse(values[4], NumberStyles.Float, CultureInfo.InvariantCulture, out Double heightMm) && heightMm >= 20 && heightMm <= 3000 && values[5].Length > 0 && values[5].Length < 1900000)
        {
            result = "busy";
            // A second print on this window while one runs answers "busy" rather than queueing.
            if (!printing)
            {
                printing = true;
                try { result = await PrintHtml(printer, widthMm, heightMm, values[5], values[0] == "print-roll"); }
                catch (Exception) { result = "error"; }
                finally { printing = false; }
            }
        }
        if (IsKioskAddress(core.Source))
            core.PostWebMessageAsString("print-result:" + values[1] + ":" + result);
    }

    // A WebView2 renders HTML only after navigation. Use a tiny hidden host form;
    // after the document is loaded, PrintAsync sends it to the selected/default
    // Windows driver without showing Chromium's system print dialog.
    private async Task<String> PrintHtml(String printer, Double widthMm, Double heightMm, String html, Boolean roll)
    {
        if (printView == null)
        {
            // Placed far off screen with zero opacity so the user never sees it, yet it is a shown
            // form that can host the view.
            printHost = new Form
            {
                ShowInTaskbar = false,
                FormBorderStyle = FormBorderStyle.None,
                StartPosition = FormStartPosition.Manual,
                Location = new Point(-32000, -32000),
                Size = new Size(400, 600),
                Opacity = 0,
            };
            printView = new WebView2 { Dock = DockStyle.Fill };
            printHost.Controls.Add(printView);
            printHost.Show(this);
            try { await printView.EnsureCoreWebView2Async(webEnvironment); }
            catch { printHost.Dispose(); printHost = null; printView = null; throw; }
            // Receipt HTML is rendered without running scripts.
            printView.CoreWebView2.Settings.IsScriptEnabled = false;
        }
        CoreWebView2 core = printView.CoreWebView2;
        if (!roll)
            await core.CallDevToolsProtocolMethodAsync("Emulation.clearDeviceMetricsOverride", "{}");
        TaskCompletionSource<Boolean> loaded = new TaskCompletionSource<Boolean>();
        EventHandler<CoreWebView2NavigationCompletedEventArgs> whenLoaded = (sender, args) => loaded.TrySetResult(args.IsSuccess);
        core.NavigationCompleted += whenLoaded;
        try
        {
            core.NavigateToString(html);
            // An 8 second load limit; on timeout the navigation is stopped and "error" returned.
            if (await Task.WhenAny(loaded.Task, Task.Delay(8000)) != loaded.Task)
            {
                core.Stop();
                return "error";
            }
            if (!loaded.Task.Result)
                return "error";
        }
        finally { core.NavigationCompleted -= whenLoaded; }
        if (roll)
        {
            // Roll printing needs a named printer; an empty name gives "unavailable".
            if (printer.Length == 0)
                return "unavailable";
            Byte[] job = await RollReceiptPrinter.Render(core, widthMm);
            // A null render result is reported as "blank"; sending runs off the UI thread.
            return job == null ? "blank" : await Task.Run(() => RollReceiptPrinter.Send(printer, job));
        }
        await Task.Delay(300);
        CoreWebView2PrintSettings settings = webEnvironment.CreatePrintSettings();
        settings.Orientation = CoreWebView2PrintOrientation.Portrait;
        settings.MediaSize = CoreWebView2PrintMediaSize.Custom;
        // Millimetres to inches: an 80 mm roll becomes 3.1496 inches wide.
        settings.PageWidth = widthMm / 25.4;
        settings.PageHeight = heightMm / 25.4;
        settings.MarginTop = settings.MarginBottom = settings.MarginLeft = settings.MarginRight = 0;
        settings.ScaleFactor = 1;
        settings.ShouldPrintBackgrounds = true;
        settings.ShouldPrintHeaderAndFooter = false;
        if (printer.Length > 0)
            settings.PrinterName = printer;
        CoreWebView2PrintStatus status = await core.PrintAsync(settings);
        return status == CoreWebView2PrintStatus.Succeeded ? "ok" : status == CoreWebView2PrintStatus.PrinterUnavailable ? "unavailable" : "error";
    }

    private static Boolean IsKioskAddress(String value)
    {
        Uri address;
        // Accepts only https on the default port, the kiosk host, path /kiosk with or without a
        // trailing slash, and no query.
        return Uri.TryCreate(value, UriKind.Absolute, out address) && address.Scheme == "https" && address.Host == "menu-kiosk.example" && address.IsDefaultPort && address.AbsolutePath.TrimEnd('/') == "/kiosk" && String.IsNullOrEmpty(address.Query);
    }

    private Boolean SaveMenuImage(String message)
    {
        // Caps the message at 14680064 characters, and refuses work until a backup folder has been
        // chosen.
        if (message.Length > 14680064 || !File.Exists(backupPreference))
            return false;
        String[] values = message.Split(new Char[] { ':' }, 3);
        // The name must be 64 lowercase hex digits plus one of the listed extensions.
        if (values.Length != 3 || !Regex.IsMatch(values[1], "\\A[a-f0-9]{64}\\.(jpg|png|webp|gif|avif)\\z"))
            return false;
        String folder = Path.Combine(File.ReadAllText(backupPreference).Trim(), "menu-images");
        Directory.CreateDirectory(folder);
        String target = Path.Combine(folder, values[1]);
        // An existing file with the same hash name is reported saved without decoding the data
        // again.
        if (File.Exists(target))
            return true;
        // Bad base64 throws here and, through the outer handler, gets no reply.
        Byte[] bytes = Convert.FromBase64String(values[2]);
        using (SHA256 sha = SHA256.Create())
        {
            // The data's SHA-256 must match the name, so the file name always identifies its
            // content.
            if (!values[1].StartsWith(BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant() + ".", StringComparison.Ordinal))
                return false;
        }
        String temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // Writing to a random temporary name and then moving means the target name never
            // points at a half-written file.
            File.WriteAllBytes(temporary, bytes);
            File.Move(temporary, target);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return true;
    }

    private void SaveLocalBackup(String json)
    {
        // ExecuteScriptAsync returns the text null when the page had nothing to back up.
        if (String.IsNullOrWhiteSpace(json) || json == "null") return;
        String folder = File.Exists(backupPreference) ? File.ReadAllText(backupPreference).Trim() : "";
        if (folder.Length == 0)
        {
            // With no folder chosen yet the user is asked once; later backups in this window are
            // silently skipped until a folder is set.
            if (backupPrompted) return;
            backupPrompted = true;
            if (!ChooseBackupFolder()) return;
            folder = File.ReadAllText(backupPreference).Trim();
        }
        String file = Path.Combine(folder, "dalvevia-desktop-latest.json");
        String temporary = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            // UTF-8 without a byte-order mark.
            File.WriteAllText(temporary, json, new UTF8Encoding(false));
            // Replace swaps the finished file over the old backup; the finally removes the
            // temporary file if either step failed.
            if (File.Exists(file)) File.Replace(temporary, file, null);
            else File.Move(temporary, file);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    private Boolean ChooseBackupFolder()
    {
        using (FolderBrowserDialog choose = new FolderBrowserDialog { Description = "پوشهٔ پشتیبان محلی دیمان را انتخاب کنید." })
        {
            // The dialog opens at the folder chosen last time.
            if (File.Exists(backupPreference)) choose.SelectedPath = File.ReadAllText(backupPreference).Trim();
            if (choose.ShowDialog(this) != DialogResult.OK) return false;
            // Creates the preference file's own folder the first time.
            Directory.CreateDirectory(Path.GetDirectoryName(backupPreference));
            File.WriteAllText(backupPreference, choose.SelectedPath, Encoding.UTF8);
            return true;
        }
    }

    private async void BackupBeforeClose(object sender, FormClosingEventArgs args)
    {
        CoreWebView2 core = view.CoreWebView2;
        // Popups, pages other than the kiosk page, approved closes and Windows shutdown close at
        // once.
        if (closeApproved || core == null || !IsKioskAddress(core.Source) || args.CloseReason == CloseReason.WindowsShutDown) return;
        // The close is cancelled first because the backup is awaited; the window is closed again
        // afterwards.
        args.Cancel = true;
        if (closingBackup) return;
        closingBackup = true;
        try
        {
            // Returns the page's backup as JSON, or null in demo mode, before setup or without
            // data.
            Task<String> script = core.ExecuteScriptAsync("typeof backupPayload === 'function' && !DEMO_MODE && setupDone() && data ? JSON.parse(backupPayload()) : null");
            // A 5 second limit; the timeout message reaches the user through the dialog below.
            if (await Task.WhenAny(script, Task.Delay(5000)) != script) throw new TimeoutException("دریافت دادهٔ پشتیبان طول کشید.");
            SaveLocalBackup(await script);
            closeApproved = true;
        }
        catch (Exception error)
        {
            closeApproved = MessageBox.Show(this, "پشتیبان هنگام خروج ذخیره نشد. برنامه بسته شود؟\n" + error.Message, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading) == DialogResult.Yes;
        }
        finally { closingBackup = false; }
        // Closing again goes through this handler once more, and closeApproved lets it pass.
        if (closeApproved) BeginInvoke((Action)Close);
    }

    private void ShowError(String message, Exception error)
    {
        MessageBox.Show(this, message + "\n" + error.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Error, MessageBoxDefaultButton.Button1, MessageBoxOptions.RightAlign | MessageBoxOptions.RtlReading);
    }

    // Ask Windows' touch-keyboard host to close.
    private static void HideWindowsTouchKeyboard()
    {
        // Posts WM_SYSCOMMAND with SC_CLOSE to the touch-keyboard window if one is found; any
        // error is ignored.
        try { IntPtr host = FindWindow("IPTip_Main_Window", null); if (host != IntPtr.Zero) PostMessage(host, 0x0112, new IntPtr(0xF060), IntPtr.Zero); }
        catch (Exception) { }
    }
}
