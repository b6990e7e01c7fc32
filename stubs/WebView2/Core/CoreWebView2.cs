// Stand-in for the WebView2 runtime (Microsoft.Web.WebView2.Core), which does not exist off
// Windows. It renders nothing: the page's side is played on the program's standard input and
// output. Each line read is a web message that the current page posts; "#go URL" navigates it,
// "#open URL" is window.open and "#close" is window.close. Posted messages, "#script" requests
// (answered by the next input line) and "#print" jobs are written to standard output.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(String message) : base(message) { }
    }

    public enum CoreWebView2PrintOrientation { Portrait, Landscape }
    public enum CoreWebView2PrintMediaSize { Default, Custom }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }

    public class CoreWebView2Environment
    {
        private static SynchronizationContext ui;

        public static Task<CoreWebView2Environment> CreateAsync(String browserExecutableFolder = null, String userDataFolder = null)
        {
            // As the real loader does when no runtime is installed in the folder it is pointed at.
            String runtime = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!String.IsNullOrEmpty(runtime) && !Directory.Exists(runtime))
                throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews.");
            if (userDataFolder != null)
                Directory.CreateDirectory(userDataFolder);
            if (ui == null)
            {
                ui = SynchronizationContext.Current;
                new Thread(ReadPage) { IsBackground = true }.Start();
            }
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }

        internal static void Post(Action action) { ui.Post(state => action(), null); }

        private static void ReadPage()
        {
            String line;
            while ((line = Console.In.ReadLine()) != null)
            {
                String text = line;
                Post(() => CoreWebView2.Receive(text));
            }
        }
    }

    public class CoreWebView2Settings
    {
        public Boolean IsPasswordAutosaveEnabled { get; set; }
        public Boolean IsGeneralAutofillEnabled { get; set; }
        public Boolean IsScriptEnabled { get; set; } = true;
    }

    public class CoreWebView2PrintSettings
    {
        public CoreWebView2PrintOrientation Orientation { get; set; }
        public CoreWebView2PrintMediaSize MediaSize { get; set; }
        public Double PageWidth { get; set; }
        public Double PageHeight { get; set; }
        public Double MarginTop { get; set; }
        public Double MarginBottom { get; set; }
        public Double MarginLeft { get; set; }
        public Double MarginRight { get; set; }
        public Double ScaleFactor { get; set; }
        public Boolean ShouldPrintBackgrounds { get; set; }
        public Boolean ShouldPrintHeaderAndFooter { get; set; }
        public String PrinterName { get; set; } = "";
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly String message;
        internal CoreWebView2WebMessageReceivedEventArgs(String source, String message) { Source = source; this.message = message; }
        public String Source { get; }
        public String TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2SourceChangedEventArgs : EventArgs { }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public Boolean IsSuccess { get; internal set; }
    }

    public class CoreWebView2Deferral
    {
        internal readonly TaskCompletionSource<Boolean> Done = new TaskCompletionSource<Boolean>();
        public void Complete() { Done.TrySetResult(true); }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2Deferral Deferral;
        public CoreWebView2 NewWindow { get; set; }
        public Boolean Handled { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
    }

    public class CoreWebView2
    {
        // The open pages, the current one last; a page leaves when its control is disposed.
        private static readonly List<CoreWebView2> pages = new List<CoreWebView2>();
        private static TaskCompletionSource<String> script;
        private String html = "";
        private Int32 viewportWidth;

        internal CoreWebView2() { }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public String Source { get; private set; } = "about:blank";
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2SourceChangedEventArgs> SourceChanged;
        public event EventHandler<Object> WindowCloseRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        internal static void Receive(String line)
        {
            if (script != null)
            {
                TaskCompletionSource<String> answered = script;
                script = null;
                answered.SetResult(line);
                return;
            }
            if (pages.Count == 0)
                return;
            CoreWebView2 page = pages[pages.Count - 1];
            if (line.StartsWith("#go ", StringComparison.Ordinal))
                page.Navigate(line.Substring(4));
            else if (line.StartsWith("#open ", StringComparison.Ordinal))
                page.Open(line.Substring(6));
            else if (line == "#close")
                page.WindowCloseRequested?.Invoke(page, null);
            else
                page.WebMessageReceived?.Invoke(page, new CoreWebView2WebMessageReceivedEventArgs(page.Source, line));
        }

        internal void Close() { pages.Remove(this); }

        private async void Open(String url)
        {
            CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs();
            NewWindowRequested?.Invoke(this, args);
            if (args.Deferral != null)
                await args.Deferral.Done.Task;
            args.NewWindow?.Navigate(url);
        }

        public void Navigate(String url)
        {
            Source = url;
            if (!pages.Contains(this))
                pages.Add(this);
            SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
        }

        public void NavigateToString(String htmlContent)
        {
            html = htmlContent;
            CoreWebView2Environment.Post(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = true }));
        }

        /// <summary>
        /// Stop does nothing in this stub, unlike WebView2, where it halts the current navigation.
        /// </summary>
        public void Stop() { }

        /// <summary>
        /// The script is ignored here and only a fresh id is returned; WebView2 injects it into
        /// every new document.
        /// </summary>
        public Task<String> AddScriptToExecuteOnDocumentCreatedAsync(String javaScript) { return Task.FromResult(Guid.NewGuid().ToString()); }

        public void PostWebMessageAsString(String webMessageAsString) { Write(webMessageAsString.Replace("\n", "\\n")); }

        /// <summary>
        /// Nothing is evaluated here: the next input line becomes the result as it stands, unlike
        /// WebView2, which runs the script in the page and returns its result as JSON.
        /// </summary>
        public Task<String> ExecuteScriptAsync(String javaScript)
        {
            script = new TaskCompletionSource<String>();
            Task<String> result = script.Task;
            Write("#script " + javaScript);
            return result;
        }

        /// <summary>
        /// Only the printer name and page size are used and no page is printed; WebView2 prints
        /// with all the settings.
        /// </summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings)
        {
            String printer = printSettings.PrinterName.Length > 0 ? printSettings.PrinterName : new PrinterSettings().PrinterName;
            Boolean listed = false;
            foreach (String installed in PrinterSettings.InstalledPrinters)
                listed |= installed == printer;
            if (!listed)
                return Task.FromResult(CoreWebView2PrintStatus.PrinterUnavailable);
            Write(String.Format(CultureInfo.InvariantCulture, "#print {0} {1:0.##}x{2:0.##}", printer, printSettings.PageWidth, printSettings.PageHeight));
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }

        /// <summary>
        /// Any other method answers "{}" here, where WebView2 would fail it.
        /// </summary>
        public Task<String> CallDevToolsProtocolMethodAsync(String methodName, String parametersAsJson)
        {
            String result = "{}";
            if (methodName == "Emulation.setDeviceMetricsOverride")
                viewportWidth = Int32.Parse(Regex.Match(parametersAsJson, "\"width\":(\\d+)").Groups[1].Value);
            else if (methodName == "Emulation.clearDeviceMetricsOverride")
                viewportWidth = 0;
            else if (methodName == "Page.getLayoutMetrics" || methodName == "Page.captureScreenshot")
            {
                // The page's text, without tags, drawn black on white at the viewport's width.
                String text = WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<(br|/p|/div|/tr|/h\\d)[^>]*>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "")).Trim();
                Int32 width = viewportWidth > 0 ? viewportWidth : 400;
                using (Font font = new Font(FontFamily.GenericSansSerif, 20, GraphicsUnit.Pixel))
                using (Bitmap measure = new Bitmap(1, 1))
                using (Graphics measuring = Graphics.FromImage(measure))
                {
                    Int32 height = text.Length == 0 ? 1 : (Int32)Math.Ceiling(measuring.MeasureString(text, font, width).Height);
                    if (methodName == "Page.getLayoutMetrics")
                        return Task.FromResult("{\"cssContentSize\":{\"x\":0,\"y\":0,\"width\":" + width + ",\"height\":" + height + "}}");
                    using (Bitmap page = new Bitmap(width, height))
                    using (Graphics graphics = Graphics.FromImage(page))
                    using (MemoryStream png = new MemoryStream())
                    {
                        graphics.Clear(Color.White);
                        graphics.DrawString(text, font, Brushes.Black, new RectangleF(0, 0, width, height));
                        page.Save(png, System.Drawing.Imaging.ImageFormat.Png);
                        result = "{\"data\":\"" + Convert.ToBase64String(png.ToArray()) + "\"}";
                    }
                }
            }
            return Task.FromResult(result);
        }

        private static void Write(String line)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}
