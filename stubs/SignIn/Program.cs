// Stand-in for Google's sign-in service (accounts.google.com and oauth2.googleapis.com), which
// can't be reached here. It listens on 127.0.0.1 as an HTTPS proxy for exactly those two hosts,
// with a certificate from its own CA, and answers the consent page with a redirect that carries a
// fresh code, /token with tokens for the codes and refresh tokens it issued, and /revoke.
//
// Usage: SignIn PORT CA_PEM_PATH CLIENT_SECRET_JSON   (PORT may also come from SIGNIN_PORT)
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

class Program
{
    static readonly string[] Hosts = { "accounts.google.com", "oauth2.googleapis.com" };
    static readonly ConcurrentDictionary<string, bool> codes = new ConcurrentDictionary<string, bool>();
    static readonly ConcurrentDictionary<string, bool> refreshTokens = new ConcurrentDictionary<string, bool>();
    static readonly ConcurrentDictionary<string, bool> accessTokens = new ConcurrentDictionary<string, bool>();
    static string clientId, clientSecret;
    static X509Certificate2 serverCertificate;

    static int Main(string[] args)
    {
        string portText = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("SIGNIN_PORT");
        if (args.Length < 3 || string.IsNullOrEmpty(portText))
        {
            Console.Error.WriteLine("usage: SignIn PORT CA_PEM_PATH CLIENT_SECRET_JSON");
            return 2;
        }
        using (JsonDocument secret = JsonDocument.Parse(File.ReadAllText(args[2])))
        {
            clientId = secret.RootElement.GetProperty("installed").GetProperty("client_id").GetString();
            clientSecret = secret.RootElement.GetProperty("installed").GetProperty("client_secret").GetString();
        }
        X509Certificate2 ca = MakeCertificates();
        TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(portText));
        listener.Start();
        File.WriteAllText(args[1], ca.ExportCertificatePem() + "\n");
        Console.WriteLine("sign-in stand-in listening on 127.0.0.1:" + portText);
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            Task.Run(() => Serve(client));
        }
    }

    /// <summary>Makes the CA, and the certificate for the two hosts that it signs.</summary>
    static X509Certificate2 MakeCertificates()
    {
        DateTimeOffset from = DateTimeOffset.UtcNow.AddDays(-1), to = DateTimeOffset.UtcNow.AddDays(30);
        RSA caKey = RSA.Create(2048);
        CertificateRequest caRequest = new CertificateRequest("CN=DaldaLio sign-in stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        caRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        caRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        caRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(caRequest.PublicKey, false));
        X509Certificate2 ca = caRequest.CreateSelfSigned(from, to);

        RSA key = RSA.Create(2048);
        CertificateRequest request = new CertificateRequest("CN=" + Hosts[0], key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        SubjectAlternativeNameBuilder names = new SubjectAlternativeNameBuilder();
        foreach (string host in Hosts)
            names.AddDnsName(host);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
        request.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(ca, true, false));
        byte[] serial = RandomNumberGenerator.GetBytes(16);
        serial[0] &= 0x7f;
        using (X509Certificate2 signed = request.Create(ca, from, to, serial))
        using (X509Certificate2 withKey = signed.CopyWithPrivateKey(key))
            serverCertificate = X509CertificateLoader.LoadPkcs12(withKey.Export(X509ContentType.Pkcs12), null);
        return ca;
    }

    /// <summary>One client connection: a CONNECT to one of the two hosts, then one request over TLS.</summary>
    static async Task Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                Stream stream = client.GetStream();
                Request connect = await Request.Read(stream);
                string host = connect == null ? "" : connect.Target.Split(':')[0].ToLower();
                if (connect == null || connect.Method != "CONNECT" || !Hosts.Contains(host))
                {
                    await Reply(stream, 403, "text/plain", "The sign-in stand-in serves only " + string.Join(" and ", Hosts) + ".", null);
                    return;
                }
                await Write(stream, "HTTP/1.1 200 Connection established\r\n\r\n");
                using (SslStream tls = new SslStream(stream))
                {
                    await tls.AuthenticateAsServerAsync(serverCertificate);
                    Request request = await Request.Read(tls);
                    if (request != null)
                        await Answer(tls, host, request);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("sign-in stand-in: " + e.Message);
            }
        }
    }

    static async Task Answer(Stream stream, string host, Request request)
    {
        string path = request.Target.Split('?')[0];
        Dictionary<string, string> query = Form(request.Target.Contains('?') ? request.Target.Substring(request.Target.IndexOf('?') + 1) : "");
        Dictionary<string, string> form = Form(request.Body);
        Console.WriteLine(request.Method + " https://" + host + path);
        // Unlike Google's consent page, this one shows no page and asks no one to sign in or
        // consent. Any GET under /o/oauth2/ that names the known client_id and a loopback
        // redirect_uri is answered at once with a redirect carrying a new code.
        if (host == "accounts.google.com" && request.Method == "GET" && path.StartsWith("/o/oauth2/"))
        {
            string redirect = query.GetValueOrDefault("redirect_uri", "");
            Uri redirectUri;
            if (query.GetValueOrDefault("client_id") != clientId || !Uri.TryCreate(redirect, UriKind.Absolute, out redirectUri) || !redirectUri.IsLoopback)
            {
                await Reply(stream, 400, "text/plain", "invalid_request: unknown client or redirect_uri", null);
                return;
            }
            string code = "4/" + Token();
            // A code here never expires and stays good until it is exchanged once. No PKCE value,
            // such as a code_challenge, is recorded.
            codes[code] = true;
            string location = redirect + (redirect.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code) +
                "&scope=" + Uri.EscapeDataString(query.GetValueOrDefault("scope", ""));
            if (query.ContainsKey("state"))
                location += "&state=" + Uri.EscapeDataString(query["state"]);
            await Reply(stream, 302, "text/plain", "", location);
        }
        else if (host == "oauth2.googleapis.com" && request.Method == "POST" && path == "/token")
        {
            if (form.GetValueOrDefault("client_id") != clientId || form.GetValueOrDefault("client_secret") != clientSecret)
            {
                await Reply(stream, 401, "application/json", "{\"error\":\"invalid_client\"}", null);
                return;
            }
            string grant = form.GetValueOrDefault("grant_type");
            bool unused;
            string refresh = null;
            // The exchange compares neither the redirect_uri nor any PKCE code_verifier, both of
            // which Google's token endpoint checks.
            if (grant == "authorization_code" && codes.TryRemove(form.GetValueOrDefault("code", ""), out unused))
                refresh = "1//" + Token();
            else if (grant != "refresh_token" || !refreshTokens.ContainsKey(form.GetValueOrDefault("refresh_token", "")))
            {
                await Reply(stream, 400, "application/json", "{\"error\":\"invalid_grant\",\"error_description\":\"Bad Request\"}", null);
                return;
            }
            string access = "ya29." + Token();
            accessTokens[access] = true;
            // The scope in the answer is always this fixed set, whatever scopes the consent
            // request named. expires_in is only reported: no access token here ever expires, and
            // access tokens are kept only so that /revoke can find them.
            Dictionary<string, object> tokens = new Dictionary<string, object>()
            {
                { "access_token", access }, { "expires_in", 3599 }, { "token_type", "Bearer" },
                { "scope", "https://mail.google.com/ https://www.googleapis.com/auth/calendar https://www.googleapis.com/auth/contacts https://www.googleapis.com/auth/tasks" }
            };
            if (refresh != null)
            {
                refreshTokens[refresh] = true;
                tokens["refresh_token"] = refresh;
            }
            await Reply(stream, 200, "application/json", JsonSerializer.Serialize(tokens), null);
        }
        else if (host == "oauth2.googleapis.com" && path == "/revoke")
        {
            string token = query.GetValueOrDefault("token") ?? form.GetValueOrDefault("token", "");
            bool unused;
            if (accessTokens.TryRemove(token, out unused) || refreshTokens.TryRemove(token, out unused))
                await Reply(stream, 200, "application/json", "{}", null);
            else
                await Reply(stream, 400, "application/json", "{\"error\":\"invalid_token\",\"error_description\":\"Token expired or revoked\"}", null);
        }
        else
        {
            await Reply(stream, 404, "text/plain", "Not Found", null);
        }
    }

    static string Token()
    {
        return Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
    }

    static Dictionary<string, string> Form(string text)
    {
        Dictionary<string, string> values = new Dictionary<string, string>();
        foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = pair.Split('=', 2);
            values[WebUtility.UrlDecode(parts[0])] = parts.Length > 1 ? WebUtility.UrlDecode(parts[1]) : "";
        }
        return values;
    }

    static async Task Reply(Stream stream, int status, string type, string body, string location)
    {
        byte[] content = Encoding.UTF8.GetBytes(body);
        string head = "HTTP/1.1 " + status + " " + ((HttpStatusCode)status) + "\r\nContent-Type: " + type + "\r\nContent-Length: " + content.Length + "\r\n" +
            (location == null ? "" : "Location: " + location + "\r\n") + "Connection: close\r\n\r\n";
        await Write(stream, head);
        await stream.WriteAsync(content);
        await stream.FlushAsync();
    }

    static async Task Write(Stream stream, string text)
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes(text));
        await stream.FlushAsync();
    }

    /// <summary>An HTTP/1.1 request: the request line, the headers and a Content-Length body.</summary>
    class Request
    {
        public string Method, Target, Body = "";

        public static async Task<Request> Read(Stream stream)
        {
            List<byte> head = new List<byte>();
            byte[] one = new byte[1];
            while (head.Count < 2 || head[head.Count - 1] != '\n' || head[head.Count - 2] != '\n')
            {
                if (head.Count > 65536 || await stream.ReadAsync(one) == 0)
                    return null;
                if (one[0] != '\r')
                    head.Add(one[0]);
            }
            string[] lines = Encoding.ASCII.GetString(head.ToArray()).Split('\n');
            string[] first = lines[0].Split(' ');
            if (first.Length < 3)
                return null;
            Request request = new Request() { Method = first[0], Target = first[1] };
            string length = lines.Skip(1).Where(l => l.ToLower().StartsWith("content-length:")).Select(l => l.Substring(15).Trim()).FirstOrDefault();
            if (length != null)
            {
                byte[] body = new byte[int.Parse(length)];
                int read = 0;
                while (read < body.Length)
                {
                    int n = await stream.ReadAsync(body, read, body.Length - read);
                    if (n == 0)
                        break;
                    read += n;
                }
                request.Body = Encoding.UTF8.GetString(body, 0, read);
            }
            return request;
        }
    }
}
