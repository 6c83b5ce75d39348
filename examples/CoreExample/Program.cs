// The README's example of the Core: it does the App's part, as AppSession and SignInWindow do,
// against PosternStandIn (stubs/) playing the Hub and the engine. It signs in at the Hub with
// PKCE (following the /app-login redirect itself instead of a browser), starts the engine through
// EngineSupervisor, loads MailState from the bootstrap, lists the inbox, archives the newest
// inbox thread through CommandRunner, sees the change through LiveConnection and /sync/changes,
// and stops the engine. Usage: CoreExample MESSAGES.json
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Threading.Channels;
using Postern.Core.Api;
using Postern.Core.Auth;
using Postern.Core.Commands;
using Postern.Core.Engine;
using Postern.Core.Json;
using Postern.Core.Live;
using Postern.Core.Models;
using Postern.Core.State;

// Exit code 2 marks a usage error, apart from 1 for a failed run and 0 for success. The one
// argument must name an existing file, which is later copied into the engine's data folder.
if (args.Length != 1 || !File.Exists(args[0]))
{
    Console.Error.WriteLine("usage: CoreExample MESSAGES.json   (README.md, \"Message file\")");
    return 2;
}

var standIn = Path.GetFullPath(Path.Combine(
    typeof(Program).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "StandInDirectory").Value!,
    OperatingSystem.IsWindows() ? "PosternStandIn.exe" : "PosternStandIn"));
// Each run gets a fresh folder named with the first 8 hex digits of a new GUID ("N" format has no
// hyphens), so two runs never share one. It is created only once sign-in succeeds and is deleted
// in finally if it exists.
var dataDir = Path.Combine(Path.GetTempPath(), "postern-example-" + Guid.NewGuid().ToString("N")[..8]);
// Redirects are the caller's to read, as in the App: HubClient checks them, and /app-login's is ours.
var http = new HttpClient(new SocketsHttpHandler { UseProxy = false, AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) };
// These three are declared outside try so that finally can stop whatever was started; each stays
// null until its start succeeds, and finally skips the null ones.
Process? hubProcess = null;
EngineSupervisor? engine = null;
LiveConnection? live = null;

try
{
    // ---- The Hub and the sign-in (OnboardingPage, SignInWindow) ----
    hubProcess = Process.Start(new ProcessStartInfo(standIn, ["hub", "--listen", "127.0.0.1:0"])
    {
        RedirectStandardInput = true,
        RedirectStandardOutput = true,
    })!;
    // The Hub listens on port 0, so the OS picks the port and the address is only known from this
    // first stdout line. ReadLineAsync gives null if the process closes stdout first.
    var hubLine = await hubProcess.StandardOutput.ReadLineAsync()
                  ?? throw new InvalidOperationException("the Hub stand-in stopped before it was ready");
    var hub = HubAddress.Normalize(JsonSerializer.Deserialize(hubLine, PosternJsonContext.Default.EngineReadyLine)?.Url)
              ?? throw new InvalidOperationException("the Hub stand-in printed no address: " + hubLine);
    var info = await new HubClient(http).GetInfoAsync(hub);
    Console.WriteLine($"Hub: {info.Name} at {HubAddress.Origin(hub)} (API v{info.ApiVersion}, password sign-in: {info.Auth.Password})");

    var pkce = Pkce.Create();
    var login = AppLogin.LoginUrl(hub, pkce, AppLogin.DeviceName(Environment.MachineName));
    // With AllowAutoRedirect off, this response is the redirect itself. Its Location header
    // carries the app's redirect with the code and state, read here instead of a browser following
    // it. A missing header becomes "" rather than null.
    using var page = await http.GetAsync(login);
    var redirect = page.Headers.Location?.OriginalString ?? "";
    Console.WriteLine($"/app-login answered {(int)page.StatusCode}, to the app's redirect: {AppLogin.IsAuthRedirect(redirect)}");
    // Only an AuthRedirect.Success result continues; any other result, null included, fails the
    // pattern and throws with the redirect text. The state from Pkce.Create is passed in for
    // comparison.
    if (AppLogin.ParseRedirect(redirect, pkce.State) is not AuthRedirect.Success code)
    {
        throw new InvalidOperationException("the sign-in did not come back with a code: " + redirect);
    }
    // The verifier is the secret half of the PKCE pair whose challenge went out in the login URL.
    // The edge headers from the redirect are passed on with it.
    var auth = await new HubClient(http).ExchangeAppTokenAsync(hub, code.Code, pkce.Verifier, code.EdgeHeaders);
    Console.WriteLine($"Signed in as {auth.User.Email}, this computer is \"{auth.Device.Name}\" ({auth.Device.Id})");

    // ---- The engine (AppSession.StartAsync) ----
    Directory.CreateDirectory(dataDir);
    File.Copy(args[0], Path.Combine(dataDir, "messages.json"));
    engine = new EngineSupervisor(new EngineOptions
    {
        EnginePath = standIn,
        HubOrigin = HubAddress.Origin(hub),
        DataDir = dataDir,
        HubToken = auth.Token!,
        EdgeHeaders = auth.EdgeHeaders,
    }, onLine: line => Console.WriteLine("  engine: " + line));
    // The endpoint's URL and token are what the API client and the live socket use from here on.
    var endpoint = await engine.StartAsync();
    Console.WriteLine($"Engine ready at {endpoint.Url}");

    var api = new PosternApiClient(http, endpoint.Url, endpoint.Token);
    var state = new MailState();
    // The bootstrap sets the state's cursor, which is where the later /sync/changes reads start.
    state.ApplyBootstrap(await api.GetBootstrapAsync());
    Console.WriteLine($"Bootstrap: {state.User?.Email} on {state.Hub?.Name}, cursor {state.Cursor}");
    PrintFolders(state);

    // ---- The live socket (AppSession.ConnectAsync) ----
    var hello = new TaskCompletionSource<WsHello>(TaskCreationOptions.RunContinuationsAsynchronously);
    // The channel is unbounded, so the ChangesAvailable handler never waits and no cursor is lost.
    // Announcements that arrive before the archive are kept until the wait loop reads them.
    var announced = Channel.CreateUnbounded<long>();
    live = new LiveConnection(api.WebSocketUrl, endpoint.Token, onLog: line => Console.WriteLine("  live: " + line));
    // RunContinuationsAsynchronously keeps the awaiting code off the thread that raises Hello.
    // TrySetResult ignores any hello after the first. Both handlers are attached before Start so
    // nothing is missed.
    live.Hello += h => hello.TrySetResult(h);
    live.ChangesAvailable += cursor => announced.Writer.TryWrite(cursor);
    live.Start();
    // After 10 s WaitAsync throws TimeoutException, which the catch below handles.
    var greeting = await hello.Task.WaitAsync(TimeSpan.FromSeconds(10));
    Console.WriteLine($"Live: hello at cursor {greeting.Cursor} for device {greeting.DeviceId}");

    // ---- The inbox ----
    var inbox = await PrintInboxAsync(api);
    // Returning from inside try still runs finally, so the socket, engine and Hub are stopped and
    // the folder is deleted.
    if (inbox.Count == 0)
    {
        Console.WriteLine("The inbox is empty: nothing to archive.");
        return 0;
    }
    var detail = await api.GetThreadAsync(inbox[0].Id);
    Console.WriteLine($"Thread \"{detail.Thread.Subject}\": " + string.Join(", ",
        detail.Messages.Select(m => $"{m.From.Display} ({state.Folder(m.FolderIds[0])?.Name})")));

    // ---- Archive through CommandRunner (MailPage) ----
    var context = new ListContext(inbox, state);
    var runner = new CommandRunner(new ApiCommandSender(() => api), () => context);
    // For each applied command, CommandLogic.Apply is run again on its first thread against the
    // context, and InInbox is printed. A null result prints nothing there.
    runner.Applied += commands => Console.WriteLine("Applied here first: " + string.Join(", ", commands.Select(c =>
        $"{c.Type} -> in inbox: {CommandLogic.Apply(c, context.Thread(c.ThreadIds[0])!, context)?.InInbox}")));
    runner.Failed += (commands, message) => Console.WriteLine($"Refused: {commands.Count} command(s): {message}");
    runner.Accepted += result => Console.WriteLine("Engine answered: " + string.Join(", ",
        result.Results.Select(r => $"{r.Id[..8]} ok={r.Ok}")) + $", events cursor {result.Cursor}");
    // When RunAsync gives no undo, the coalesce to an empty list prints an empty list of command
    // types.
    var (undo, batch) = await runner.RunAsync("Archive", [MailCommand.Archive([inbox[0].Id])]);
    Console.WriteLine($"Undo \"{undo?.Label}\" would send: " + string.Join(", ", undo?.Inverse.Select(c => c.Type) ?? []));

    // ---- The change, announced on the socket and read from /sync/changes (PullChangesAsync) ----
    var target = batch?.Cursor ?? state.Cursor;
    // After 10 s ReadAsync throws OperationCanceledException, which the catch below handles.
    using (var wait = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
    {
        long seen;
        do
        {
            seen = await announced.Reader.ReadAsync(wait.Token);
        }
        while (seen < target);
        Console.WriteLine($"Live: changes announced at cursor {seen}");
    }
    // At most 50 pages are read. Each request starts at state.Cursor as it stands after the
    // previous Apply, and the loop stops early once HasMore is false.
    for (var pages = 0; pages < 50; pages++)
    {
        var changes = await api.GetChangesAsync(state.Cursor);
        var summary = state.Apply(changes);
        foreach (var change in changes.Changes)
        {
            Console.WriteLine($"  change: {change.Entity} {change.Op} {change.Id}");
        }
        Console.WriteLine($"MailState now at cursor {state.Cursor}: threads {string.Join(", ", summary.ThreadIds)} changed, " +
                          $"navigation changed: {summary.Navigation}");
        if (!changes.HasMore)
        {
            break;
        }
    }
    PrintFolders(state);
    await PrintInboxAsync(api);
    return 0;
}
catch (Exception e) when (e is PosternApiException or EngineStartException or EngineSignedOutException
                              or InvalidOperationException or TimeoutException or OperationCanceledException)
{
    Console.Error.WriteLine("The example failed: " + e.Message);
    return 1;
}
finally
{
    if (live is not null)
    {
        await live.DisposeAsync();
    }
    if (engine is not null)
    {
        await engine.StopAsync();
        Console.WriteLine($"Engine stopped (running: {engine.IsRunning})");
    }
    if (hubProcess is not null)
    {
        hubProcess.StandardInput.Close();
        await hubProcess.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
    }
    if (Directory.Exists(dataDir))
    {
        Directory.Delete(dataDir, recursive: true);
    }
}

// Only folders with at least one message are listed, grouped under each mailbox.
static void PrintFolders(MailState state)
{
    foreach (var mailbox in state.Mailboxes)
    {
        Console.WriteLine($"  {mailbox.Email}: " + string.Join(", ", state.FoldersOf(mailbox.Id)
            .Where(f => f.TotalCount > 0).Select(f => $"{f.Name} {f.TotalCount} ({f.UnreadCount} unread)")));
    }
}

// The counts and the first page of at most 50 inbox threads come from two separate requests. The
// returned page becomes the command context, so only these threads can be found by id there.
static async Task<List<ThreadSummary>> PrintInboxAsync(PosternApiClient api)
{
    var counts = await api.GetCountsAsync();
    var page = await api.GetThreadsAsync(new ThreadListQuery { View = "inbox", Limit = 50 });
    Console.WriteLine($"Inbox: {counts.Views["inbox"].Total} threads, {counts.Views["inbox"].Unread} unread");
    foreach (var t in page.Threads)
    {
        // "*" marks a thread with unread messages, and the sender is padded to 12 characters.
        Console.WriteLine($"  {(t.UnreadCount > 0 ? "*" : " ")} {t.LastMessageAt:yyyy-MM-dd HH:mm}  {t.LastFrom.Display,-12}  " +
                          $"{t.Subject} ({t.MessageCount} message{(t.MessageCount == 1 ? "" : "s")}, {t.UnreadCount} unread){(t.HasAttachments ? " [attachment]" : "")}");
    }
    return page.Threads;
}

/// <summary>What the commands are worked out against, as MailPage gives it: the listed threads and the folders.</summary>
internal sealed class ListContext(IEnumerable<ThreadSummary> threads, MailState state) : ICommandContext
{
    /// <summary>
    /// ToDictionary throws ArgumentException if the page lists one thread id twice.
    /// </summary>
    private readonly Dictionary<string, ThreadSummary> _threads = threads.ToDictionary(t => t.Id);

    /// <summary>
    /// Threads not on the listed page give null.
    /// </summary>
    public ThreadSummary? Thread(string id) => _threads.GetValueOrDefault(id);

    /// <summary>
    /// This context never gives a message, so commands are worked out from thread summaries and
    /// folders alone.
    /// </summary>
    public Message? Message(string id) => null;

    public Folder? Folder(string id) => state.Folder(id);

    public IEnumerable<Folder> Folders => state.AllFolders;
}
