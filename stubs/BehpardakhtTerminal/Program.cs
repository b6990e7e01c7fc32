// Stand-in for a Behpardakht card terminal on the LAN, speaking the wire format told in
// Dalsaza/src/BehpardakhtPos.cs: answers the status request with READY, and approves a sale
// while its amount fits the card balance, after a moment such as a cardholder takes.
// Usage: BehpardakhtTerminal ADDRESS PORT BALANCE
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

long balance = long.Parse(args[2]);
int reference = 100000;
object gate = new();
TcpListener listener = new(IPAddress.Parse(args[0]), int.Parse(args[1]));
listener.Start();
Console.WriteLine($"terminal listening on {args[0]}:{args[1]}, balance {balance}");
while (true)
    _ = Serve(await listener.AcceptTcpClientAsync());

async Task Serve(TcpClient client)
{
    using (client)
    {
        NetworkStream stream = client.GetStream();
        byte[] first = new byte[1];
        if (await stream.ReadAsync(first) == 0)
            return;
        // The full message starts with its four-digit length; the body alone ends when the
        // caller half-closes.
        bool full = char.IsDigit((char)first[0]);
        MemoryStream read = new();
        read.Write(first);
        if (full)
        {
            byte[] header = new byte[3];
            await stream.ReadExactlyAsync(header);
            read.Write(header);
            byte[] rest = new byte[int.Parse(Encoding.ASCII.GetString(read.ToArray()))];
            await stream.ReadExactlyAsync(rest);
            read = new MemoryStream(rest);
        }
        else
            await stream.CopyToAsync(read);
        string body = Encoding.ASCII.GetString(read.ToArray());
        Console.WriteLine($"request ({(full ? "full" : "body")}): {body}");
        string Field(string key) => Regex.Match(body, $"(?:^|;){key}=([^;]*)").Groups[1].Value;
        string reply = "RESULT=ERROR";
        if (Field("CMD") == "STATUS")
            reply = "STATUS=READY";
        else if (Field("CMD") == "SALE")
        {
            await Task.Delay(1500);
            long amount = long.Parse(Field("AMOUNT"));
            lock (gate)
            {
                if (amount <= balance)
                {
                    balance -= amount;
                    reference++;
                    reply = $"RESULT=APPROVED;REQ={Field("REQ")};RRN={DateTime.Now:yyMMdd}{reference};TRACE={reference}";
                }
                else
                    reply = $"RESULT=DECLINED;REQ={Field("REQ")}";
            }
        }
        byte[] answer = Encoding.ASCII.GetBytes(full ? reply.Length.ToString("D4") + reply : reply);
        await stream.WriteAsync(answer);
        Console.WriteLine($"reply: {reply}");
    }
}
