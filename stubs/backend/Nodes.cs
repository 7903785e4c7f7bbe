// Stand-in for Sylevik's VPN nodes: one TCP listener on 127.0.0.1 per served location, speaking
// plain VLESS over TCP. The TLS/REALITY layer of the real nodes is not emulated. A node accepts
// only the UUID of an active subscription within its traffic limit, then connects the requested
// destination only where it is on this machine (127.0.0.0/8, localhost or one of the stand-in's
// host names); anything else is refused. It counts the bytes it relays for the account.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SylevikBackendStandIn;

public sealed class Nodes
{
    private static readonly string[] LocalNames =
    {
        "localhost", "backend.example", "sylevik.example", "service.example", "helpdesk.example", "content.example",
        "subscription.example", "probe.service.example", "check.example", "pay.example", "shop.example", "sylevik.ru", "cp.cloudflare.com",
    };

    private readonly State _state;

    public Nodes(State state) { _state = state; }

    public void Start(Location location, int port)
    {
        location.Port = port;
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() =>
        {
            while (true)
            {
                Socket client = listener.AcceptSocket();
                new Thread(() => Serve(location, client)) { IsBackground = true }.Start();
            }
        }) { IsBackground = true }.Start();
    }

    private void Serve(Location location, Socket client)
    {
        using (client)
        {
            try
            {
                var s = new NetworkStream(client);
                byte[] head = ReadExact(s, 17);
                if (head[0] != 0) return;
                var uuid = new Guid(Convert.ToHexString(head, 1, 16));
                ReadExact(s, s.ReadByte()); // addons
                int command = s.ReadByte();
                byte[] p = ReadExact(s, 2);
                int port = (p[0] << 8) | p[1];
                int type = s.ReadByte();
                string host = type == 1 ? new IPAddress(ReadExact(s, 4)).ToString()
                    : type == 3 ? new IPAddress(ReadExact(s, 16)).ToString()
                    : Encoding.ASCII.GetString(ReadExact(s, s.ReadByte()));
                var account = _state.ActiveUuid(uuid);
                if (account == null)
                {
                    Console.WriteLine($"[node {location.Code}] refused: {uuid} has no active subscription or no traffic left");
                    return;
                }
                if (command != 1 || !IsLocal(host))
                {
                    Console.WriteLine($"[node {location.Code}] refused destination {host}:{port}");
                    return;
                }
                var upstream = new TcpClient(IsLocalName(host) ? "127.0.0.1" : host, port).Client;
                Console.WriteLine($"[node {location.Code}] {uuid} -> {host}:{port}");
                s.Write(new byte[] { 0, 0 }, 0, 2);
                var back = new Thread(() => Copy(upstream, client, n => _state.Count(account, n, false))) { IsBackground = true };
                back.Start();
                Copy(client, upstream, n => _state.Count(account, n, true));
                back.Join();
                upstream.Close();
            }
            catch (Exception e) when (e is IOException || e is SocketException) { }
        }
    }

    private static bool IsLocalName(string host) => LocalNames.Contains(host.ToLowerInvariant());

    private static bool IsLocal(string host)
    {
        if (IsLocalName(host)) return true;
        return IPAddress.TryParse(host, out var ip) && (IPAddress.IsLoopback(ip) || ip.GetAddressBytes()[0] == 127);
    }

    private static void Copy(Socket from, Socket to, Action<int> count)
    {
        var buffer = new byte[16384];
        try
        {
            int n;
            while ((n = from.Receive(buffer)) > 0)
            {
                to.Send(buffer, 0, n, SocketFlags.None);
                count(n);
            }
            to.Shutdown(SocketShutdown.Send);
        }
        catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException) { }
    }

    private static byte[] ReadExact(Stream s, int count)
    {
        if (count < 0) throw new IOException("closed");
        var buffer = new byte[count];
        for (int read = 0; read < count;)
        {
            int n = s.Read(buffer, read, count - read);
            if (n <= 0) throw new IOException("closed");
            read += n;
        }
        return buffer;
    }
}
