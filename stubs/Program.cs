// Stand-in for the backend server and the kitchen printers, for runs and tests on this machine.
// dotnet run --project stubs -- --urls http://127.0.0.1:5080 --seed stubs/seed.json --printed <folder>
// Tests start it in-process through StubHost.StartAsync.
using StubServer;

string url = "http://127.0.0.1:5080", seed = Path.Combine(AppContext.BaseDirectory, "seed.json"), printed = "printed";
for (int i = 0; i + 1 < args.Length; i += 2)
    switch (args[i])
    {
        case "--urls": url = args[i + 1]; break;
        case "--seed": seed = args[i + 1]; break;
        case "--printed": printed = args[i + 1]; break;
        default: Console.Error.WriteLine($"unknown option {args[i]}"); return 2;
    }

await using var stub = await StubHost.StartAsync(url, seed, printed);
Console.WriteLine($"Stand-in server on {stub.BaseUrl} (seed {seed}); printer bytes go to {stub.PrintedDir}. Ctrl+C stops it.");
await stub.WaitForShutdownAsync();
return 0;

namespace StubServer
{
    public static class StubHost
    {
        // url must name 127.0.0.1; port 0 picks a free port (BaseUrl tells which).
        public static async Task<StubHandle> StartAsync(string url, string seedPath, string printedDir)
        {
            if (new Uri(url).Host != "127.0.0.1") throw new ArgumentException("The stand-in binds 127.0.0.1 only.", nameof(url));
            var st = StubState.Load(seedPath);
            var farm = new PrinterFarm(Path.GetFullPath(printedDir));
            st.Farm = farm;
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls(url);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.Configure<HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(2));
            var app = builder.Build();
            app.UseWebSockets();
            Api.Map(app, st);
            await app.StartAsync();
            st.BaseUrl = app.Urls.First().TrimEnd('/');
            lock (st.Gate)
                foreach (var p in st.Printers) farm.Start(p.address);
            return new StubHandle(app, st, farm);
        }
    }

    public sealed class StubHandle : IAsyncDisposable
    {
        readonly WebApplication _app;
        readonly PrinterFarm _farm;
        int _stopped;

        internal StubHandle(WebApplication app, StubState state, PrinterFarm farm) { _app = app; State = state; _farm = farm; }

        public StubState State { get; }
        public string BaseUrl => State.BaseUrl;
        public string PrintedDir => _farm.Folder;

        // A printer stand-in at "127.0.0.x[:port]"; false when the address is not loopback or taken.
        public bool StartPrinter(string address) => _farm.Start(address);
        public Task StopPrinterAsync(string address) => _farm.StopAsync(address);
        public Task WaitForShutdownAsync() => _app.WaitForShutdownAsync();

        public async Task StopAsync()
        {
            if (Interlocked.Exchange(ref _stopped, 1) == 1) return;
            State.Hub.CloseAll(1001, "Server stopping");
            await _app.StopAsync();
            await _farm.DisposeAsync();
        }

        public async ValueTask DisposeAsync()
        {
            await StopAsync();
            await _app.DisposeAsync();
        }
    }
}
