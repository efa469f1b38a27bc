// Stand-in for the members server, which can't be had here. It serves the two calls that the
// setup program makes under /api/members/sound-buildup/: send-code "mails" a random six-digit code
// by printing the address and the code on standard output, and install/<product> streams
// <payload folder>/<product>.zip for the code sent to that address for that product.
// Usage: mono MembersServer.exe <listening prefix> <payload folder> <member e-mail>...
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal static class MembersServer
{
    const string Api = "/api/members/sound-buildup/";
    const string Install = Api + "install/";

    static void Main(string[] args)
    {
        string payloads = args[1];
        var members = new HashSet<string>(args.Skip(2), StringComparer.OrdinalIgnoreCase);
        var codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("Members server stand-in listening on " + args[0]);
        while (true)
        {
            var context = listener.GetContext();
            var response = context.Response;
            try
            {
                string path = context.Request.Url.AbsolutePath;
                Dictionary<string, string> body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                    body = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());
                string email, product, code;
                body.TryGetValue("email", out email);
                if (context.Request.HttpMethod != "POST" || email == null) Answer(response, 400, "{\"error\":\"request\"}");
                else if (path == Api + "send-code" && body.TryGetValue("product", out product))
                {
                    if (!members.Contains(email)) Answer(response, 403, "{\"error\":\"registration_required\"}");
                    else
                    {
                        code = SixDigits();
                        codes[email + "\n" + product] = code;
                        Console.WriteLine(email + " " + code);
                        Answer(response, 200, "{}");
                    }
                }
                else if (path.StartsWith(Install, StringComparison.Ordinal))
                {
                    product = path.Substring(Install.Length);
                    string sent;
                    if (!codes.TryGetValue(email + "\n" + product, out sent) || !body.TryGetValue("code", out code) || code != sent)
                        Answer(response, 401, "{\"error\":\"code\"}");
                    else
                        using (var payload = File.OpenRead(Path.Combine(payloads, product + ".zip")))
                        {
                            response.ContentType = "application/zip";
                            response.ContentLength64 = payload.Length;
                            payload.CopyTo(response.OutputStream);
                        }
                }
                else Answer(response, 404, "{\"error\":\"not_found\"}");
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                try { Answer(response, 500, "{\"error\":\"server\"}"); } catch (Exception) { }
            }
            finally { try { response.Close(); } catch (Exception) { } }
        }
    }

    static string SixDigits()
    {
        var bytes = new byte[4];
        using (var random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return (BitConverter.ToUInt32(bytes, 0) % 1000000).ToString("D6");
    }

    static void Answer(HttpListenerResponse response, int status, string json)
    {
        byte[] body = Encoding.UTF8.GetBytes(json);
        response.StatusCode = status;
        response.ContentType = "application/json";
        response.ContentLength64 = body.Length;
        response.OutputStream.Write(body, 0, body.Length);
    }
}
