using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

/// <summary>
/// Prints the loaded receipt on a thermal roll printer as an ESC/POS raster image, sent RAW to
/// the Windows spooler so that no driver scales or pages it.
/// </summary>
internal static class RollReceiptPrinter
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class DocInfo
    {
        public String Name = "رسید دیمان";
        public String OutputFile;
        public String DataType = "RAW";
    }

    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Boolean OpenPrinter(String name, out IntPtr printer, IntPtr defaults);
    [DllImport("winspool.drv", EntryPoint = "StartDocPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern Int32 StartDocPrinter(IntPtr printer, Int32 level, DocInfo document);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern Boolean StartPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern Boolean WritePrinter(IntPtr printer, Byte[] bytes, Int32 count, out Int32 written);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern Boolean EndPagePrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern Boolean EndDocPrinter(IntPtr printer);
    [DllImport("winspool.drv", SetLastError = true)]
    private static extern Boolean ClosePrinter(IntPtr printer);

    public static async Task<Byte[]> Render(CoreWebView2 core, Double widthMm)
    {
        // A 203 dpi head has 8 dots a millimetre: 48 mm are printable on 58 mm paper, 72 mm on 80 mm.
        Int32 dots = widthMm == 58 ? 384 : 576;
        await core.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride", "{\"width\":" + dots + ",\"height\":600,\"deviceScaleFactor\":1,\"mobile\":false}");
        String metrics = await core.CallDevToolsProtocolMethodAsync("Page.getLayoutMetrics", "{}");
        Int32 height = (Int32)Math.Ceiling(Double.Parse(Regex.Match(metrics, "\"cssContentSize\":\\{[^}]*\"height\":([0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture));
        String shot = await core.CallDevToolsProtocolMethodAsync("Page.captureScreenshot", "{\"format\":\"png\",\"captureBeyondViewport\":true,\"clip\":{\"x\":0,\"y\":0,\"width\":" + dots + ",\"height\":" + height + ",\"scale\":1}}");
        Byte[] png = Convert.FromBase64String(Regex.Match(shot, "\"data\":\"([^\"]*)\"").Groups[1].Value);
        Int32 rowBytes = dots / 8;
        Byte[] raster;
        Int32 rows = 0;
        using (Bitmap image = new Bitmap(new MemoryStream(png)))
        {
            Int32 width = Math.Min(image.Width, dots);
            BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            Int32[] pixels = new Int32[image.Width * image.Height];
            Marshal.Copy(data.Scan0, pixels, 0, pixels.Length);
            image.UnlockBits(data);
            raster = new Byte[rowBytes * image.Height];
            for (Int32 y = 0; y < image.Height; y++)
                for (Int32 x = 0; x < width; x++)
                {
                    Color pixel = Color.FromArgb(pixels[y * image.Width + x]);
                    // A dot is black where the pixel is dark and not transparent.
                    if (pixel.A >= 128 && pixel.R * 299 + pixel.G * 587 + pixel.B * 114 < 128000)
                    {
                        raster[y * rowBytes + x / 8] |= (Byte)(0x80 >> x % 8);
                        rows = y + 1;
                    }
                }
        }
        if (rows == 0)
            return null;
        MemoryStream job = new MemoryStream();
        job.Write(new Byte[] { 0x1B, 0x40 }, 0, 2);
        // Printers take at most a few thousand rows in one GS v 0 image, so a long receipt goes
        // in bands; the blank rows at the bottom are left out.
        for (Int32 top = 0; top < rows; top += 1024)
        {
            Int32 band = Math.Min(1024, rows - top);
            job.Write(new Byte[] { 0x1D, 0x76, 0x30, 0x00, (Byte)rowBytes, (Byte)(rowBytes >> 8), (Byte)band, (Byte)(band >> 8) }, 0, 8);
            job.Write(raster, top * rowBytes, band * rowBytes);
        }
        // ESC d 4 feeds the end past the cutter, then GS V 0 cuts.
        job.Write(new Byte[] { 0x1B, 0x64, 0x04, 0x1D, 0x56, 0x00 }, 0, 6);
        return job.ToArray();
    }

    public static String Send(String printer, Byte[] job)
    {
        IntPtr handle;
        if (!OpenPrinter(printer, out handle, IntPtr.Zero))
            return "unavailable";
        try
        {
            if (StartDocPrinter(handle, 1, new DocInfo()) == 0)
                return "error";
            Int32 written = 0;
            try
            {
                if (StartPagePrinter(handle))
                {
                    WritePrinter(handle, job, job.Length, out written);
                    EndPagePrinter(handle);
                }
            }
            finally { EndDocPrinter(handle); }
            return written == job.Length ? "ok" : "error";
        }
        finally { ClosePrinter(handle); }
    }
}
