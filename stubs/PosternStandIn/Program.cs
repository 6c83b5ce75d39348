// PosternStandIn: a stand-in for the two outside programs Postern talks to and this machine can't
// have. It plays either one, on the SDK's own web server (Kestrel), bound to 127.0.0.1 only:
//
//   the Hub     PosternStandIn hub --listen 127.0.0.1:PORT [--name NAME] [--user "Name <email>"]
//               the sign-in server: /api/v1/info, the /app-login browser step and the PKCE token
//               exchange at /api/v1/auth/app-token (Hub.cs);
//   the engine  PosternStandIn engine --hub ORIGIN --data-dir DIR --listen 127.0.0.1:PORT
//               the local mail engine (engine/postern-hub.exe) as EngineSupervisor starts it, with
//               the Hub token in POSTERN_HUB_TOKEN: the local API and the /api/v1/ws socket over
//               mail held in memory, read from DIR/messages.json (Engine.cs, Mail.cs).
//
// PORT 0 picks a free port. Each prints one ready line on stdout, {"event":"ready","url":...}
// (the engine's carries its API token too), and stops when its stdin closes. It is written from
// the Core's calls only (HubClient, AppLogin, EngineSupervisor, PosternApiClient, LiveConnection,
// MailState) and answers in the Core's own records; it is no part of Postern itself.
using System.Net;
using System.Text.Json.Serialization.Metadata;
using Postern.Core.Json;
using Postern.Core.Models;
using Postern.StandIn;

var options = new Dictionary<string, string>();
for (var i = 1; i + 1 < args.Length; i += 2)
{
    options[args[i].TrimStart('-')] = args[i + 1];
}

try
{
    return args.FirstOrDefault() switch
    {
        "hub" => await Hub.RunAsync(options),
        "engine" => await Engine.RunAsync(options),
        _ => Serve.Usage(),
    };
}
catch (Exception e) when (e is ArgumentException or FormatException)
{
    Console.Error.WriteLine(e.Message);
    return Serve.Usage();
}

namespace Postern.StandIn
{
    /// <summary>What both roles share: the loopback web server, the ready line, the stop on stdin.</summary>
    internal static class Serve
    {
        public static int Usage()
        {
            Console.Error.WriteLine("usage: PosternStandIn hub --listen 127.0.0.1:PORT [--name NAME] [--user \"Name <email>\"]");
            Console.Error.WriteLine("       PosternStandIn engine --hub ORIGIN --data-dir DIR --listen 127.0.0.1:PORT  (token in POSTERN_HUB_TOKEN)");
            return 2;
        }

        /// <summary>A web app listening on 127.0.0.1 at the port of "127.0.0.1:PORT"; logs go to stderr.</summary>
        public static WebApplication Build(string? listen)
        {
            var parts = (listen ?? "127.0.0.1:0").Split(':');
            if (parts.Length != 2 || parts[0] != "127.0.0.1" || !int.TryParse(parts[1], out var port))
            {
                throw new ArgumentException($"--listen takes 127.0.0.1:PORT, not \"{listen}\"");
            }

            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.Logging.AddConsole(o => o.LogToStandardErrorThreshold = LogLevel.Trace);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
            return builder.Build();
        }

        /// <summary>Starts, prints the ready line for the bound URL, and runs until stdin closes.</summary>
        public static async Task<int> RunAsync(WebApplication app, Func<string, EngineReadyLine> ready)
        {
            try
            {
                await app.StartAsync();
            }
            catch (Exception e) when (e is IOException or InvalidOperationException)
            {
                // "address already in use" is what EngineSupervisor looks for to try another port.
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            var url = app.Urls.First();
            Console.WriteLine(System.Text.Json.JsonSerializer.Serialize(ready(url), PosternJsonContext.Default.EngineReadyLine));
            // Closing stdin is the polite stop (EngineSupervisor.StopAsync).
            _ = Task.Run(() =>
            {
                while (Console.In.ReadLine() is not null)
                {
                }
                app.Lifetime.StopApplication();
            });
            await app.WaitForShutdownAsync();
            return 0;
        }

        public static IResult Json<T>(T value, JsonTypeInfo<T> type, int? status = null) =>
            TypedResults.Json(value, type, statusCode: status);

        /// <summary>The one error shape the Core reads: {"error":{"code","message"}}.</summary>
        public static IResult Error(int status, string code, string message) =>
            Json(new ApiErrorBody { Error = new ApiError { Code = code, Message = message } },
                PosternJsonContext.Default.ApiErrorBody, status);
    }
}
