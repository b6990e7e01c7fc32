using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

/// <summary>
/// Talks TCP to a Behpardakht card terminal on the LAN. A request body is ASCII fields KEY=VALUE
/// joined by ';': "CMD=STATUS", answered "STATUS=READY" (or another state), and
/// "CMD=SALE;AMOUNT=15000;REQ=123", answered "RESULT=APPROVED;REQ=123;RRN=...;TRACE=..." or
/// RESULT=DECLINED / CANCELLED with the same REQ. The full message puts the body's length, four
/// decimal digits, before it, and the terminal answers in kind. The body alone is ended by
/// half-closing the connection, and the terminal's answer ends when it closes.
/// </summary>
internal static class BehpardakhtPos
{
    public static Task<String> TestConnection(String ip, Int32 port)
    {
        return Exchange(ip, port, "CMD=STATUS", false, 5000, reply => Field(reply, "STATUS") == "READY" ? "ready" : "not-ready");
    }

    public static Task<String> Pay(String ip, Int32 port, Int64 amount, Int32 requestId, Boolean bodyOnly)
    {
        String request = "REQ=" + requestId.ToString(CultureInfo.InvariantCulture);
        // Two minutes and a half leave the cardholder time to insert the card and enter the PIN.
        return Exchange(ip, port, "CMD=SALE;AMOUNT=" + amount.ToString(CultureInfo.InvariantCulture) + ";" + request, bodyOnly, 150000, reply =>
        {
            // A reply to another request number is not this sale's answer.
            if ("REQ=" + Field(reply, "REQ") != request)
                return "error";
            switch (Field(reply, "RESULT"))
            {
                case "APPROVED": return "paid:" + Field(reply, "RRN") + ":" + Field(reply, "TRACE");
                case "DECLINED": return "declined";
                case "CANCELLED": return "cancelled";
                default: return "error";
            }
        });
    }

    private static async Task<String> Exchange(String ip, Int32 port, String body, Boolean bodyOnly, Int32 waitMilliseconds, Func<String, String> answer)
    {
        using (TcpClient client = new TcpClient())
        {
            Task connect = client.ConnectAsync(ip, port);
            if (await Task.WhenAny(connect, Task.Delay(5000)) != connect)
                return "unreachable";
            try { await connect; }
            catch (SocketException) { return "unreachable"; }
            try
            {
                NetworkStream stream = client.GetStream();
                Byte[] request = Encoding.ASCII.GetBytes(bodyOnly ? body : body.Length.ToString("D4", CultureInfo.InvariantCulture) + body);
                await stream.WriteAsync(request, 0, request.Length);
                if (bodyOnly)
                    client.Client.Shutdown(SocketShutdown.Send);
                Task<String> reply = ReadReply(stream, bodyOnly);
                if (await Task.WhenAny(reply, Task.Delay(waitMilliseconds)) != reply)
                    return "timeout";
                return answer(await reply);
            }
            catch (IOException) { return "error"; }
            catch (SocketException) { return "error"; }
        }
    }

    private static async Task<String> ReadReply(NetworkStream stream, Boolean bodyOnly)
    {
        MemoryStream reply = new MemoryStream();
        Byte[] buffer = new Byte[1024];
        Int32 count;
        while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
        {
            reply.Write(buffer, 0, count);
            String text = Encoding.ASCII.GetString(reply.ToArray());
            Int32 length = !bodyOnly && text.Length >= 4 ? Int32.Parse(text.Substring(0, 4), CultureInfo.InvariantCulture) : -1;
            if (length >= 0 && text.Length >= 4 + length)
                return text.Substring(4, length);
        }
        if (!bodyOnly)
            throw new IOException("The terminal closed the connection before its whole reply.");
        return Encoding.ASCII.GetString(reply.ToArray());
    }

    private static String Field(String reply, String key)
    {
        return Regex.Match(reply, "(?:^|;)" + key + "=([^;]*)").Groups[1].Value;
    }
}
