/*
 * Stand-in for the language model's messages endpoint, since no model runs here: an HttpListener
 * on a loopback port that answers POST /v1/messages in the messages API's shape. Its reply is made
 * from the request: the persona's name from the system prompt and the latest chat line from the
 * user message, in quote marks.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

public static class ModelEndpoint
{
    public static HttpListener Start(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task.Run(async () =>
        {
            while (listener.IsListening) Answer(await listener.GetContextAsync());
        });
        Game.Print($"[model] listening on http://127.0.0.1:{port}/v1/messages");
        return listener;
    }

    static void Answer(HttpListenerContext ctx)
    {
        var res = ctx.Response;
        try
        {
            if (ctx.Request.HttpMethod != "POST" || ctx.Request.Url.AbsolutePath != "/v1/messages") res.StatusCode = 404;
            else
            {
                using var doc = JsonDocument.Parse(new StreamReader(ctx.Request.InputStream).ReadToEnd());
                // "You are NAME, a player ..." and the context's last line
                string system = doc.RootElement.GetProperty("system").GetString();
                string name = system.Substring(8, system.IndexOf(',') - 8);
                string latest = doc.RootElement.GetProperty("messages")[0].GetProperty("content").GetString()
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Last();
                var body = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
                {
                    content = new[] { new { type = "text", text = $"\"{name} read: {latest}\"" } }
                }));
                res.ContentType = "application/json";
                res.OutputStream.Write(body);
            }
        }
        catch (Exception) { res.StatusCode = 400; }
        res.Close();
    }
}
