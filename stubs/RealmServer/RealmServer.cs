// Stand-in for the realm's account/status API and its download server, which can't be had here.
// It answers only what the launcher calls, on one loopback address that both of the launcher's
// address settings (DORVENOR_API, DORVENOR_DOWNLOAD) point at:
//   GET /                        {"realmStatus": S}
//   POST /api/account/register   creates an account with an invite code given at start, each used once
//   any other GET                the file at that path under the content folder, else 404
// Start: mono RealmServer.exe URL CONTENT STATUS [INVITE...]
using System.Net;
using System.Text;
using System.Text.Json;

namespace DorveNor.Stubs;

public sealed class RealmServer : IDisposable
{
    private sealed class Registration
    {
        public string Username { get; set; } = "";
        public string Password { get; set; } = "";
        public string Email { get; set; } = "";
        public string InviteCode { get; set; } = "";
    }

    private readonly HttpListener listener = new HttpListener();
    private readonly string content;
    private readonly HashSet<string> invites;
    private readonly Dictionary<string, string> accounts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>READY, STARTING or OFFLINE.</summary>
    public string Status { get; set; }

    public RealmServer(string url, string content, string status, IEnumerable<string> invites)
    {
        this.content = content;
        Status = status;
        this.invites = new HashSet<string>(invites, StringComparer.OrdinalIgnoreCase);
        listener.Prefixes.Add(url.TrimEnd('/') + "/");
        listener.Start();
        Task.Run(ServeAsync);
    }

    public static void Main(string[] args)
    {
        if (args.Length < 3)
        {
            Console.Error.WriteLine("usage: RealmServer.exe URL CONTENT STATUS [INVITE...]");
            Environment.Exit(2);
        }
        using var server = new RealmServer(args[0], args[1], args[2], args.Skip(3));
        Console.WriteLine($"Realm stand-in on {args[0]}, serving {args[1]}, status {args[2]}");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Whether an account with this name exists, and with this password.</summary>
    public bool HasAccount(string username, string password)
    {
        lock (accounts) return accounts.TryGetValue(username, out string? stored) && stored == password;
    }

    private async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception) { return; }
            _ = Task.Run(() => Handle(context));
        }
    }

    private void Handle(HttpListenerContext context)
    {
        HttpListenerRequest request = context.Request;
        HttpListenerResponse response = context.Response;
        try
        {
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string served = Path.Combine(content, path.TrimStart('/'));
            if (request.HttpMethod == "GET" && path == "/")
                Reply(response, 200, new { realmStatus = Status });
            else if (request.HttpMethod == "POST" && path == "/api/account/register")
                Register(request, response);
            else if (request.HttpMethod == "GET" && File.Exists(served))
            {
                using FileStream file = File.OpenRead(served);
                response.ContentLength64 = file.Length;
                file.CopyTo(response.OutputStream);
            }
            else
                Reply(response, 404, new { message = "Not found." });
        }
        catch (Exception e)
        {
            try { Reply(response, 500, new { message = e.Message }); } catch { }
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    private void Register(HttpListenerRequest request, HttpListenerResponse response)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        Registration? form = JsonSerializer.Deserialize<Registration>(reader.ReadToEnd(), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (form == null || form.Username.Length == 0 || form.Password.Length == 0)
        {
            Reply(response, 400, new { message = "Username and password are required." });
            return;
        }
        lock (accounts)
        {
            if (accounts.ContainsKey(form.Username))
                Reply(response, 409, new { message = "That username is already taken." });
            else if (!invites.Remove(form.InviteCode))
                Reply(response, 400, new { message = "That invite code is invalid or has already been used." });
            else
            {
                accounts.Add(form.Username, form.Password);
                Reply(response, 200, new { message = "Account created." });
            }
        }
    }

    private static void Reply(HttpListenerResponse response, int status, object body)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body));
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }

    public void Dispose() => listener.Close();
}
