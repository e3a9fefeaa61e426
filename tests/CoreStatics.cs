using ManagerDesktop.Services;
using Xunit;

namespace ManagerDesktop.Tests;

/// <summary>
/// The core's state is process-wide (env vars, ApiService, CurrencyUtil, AppPaths), so every test
/// that touches it runs in this one collection, one at a time. The fixture points the data
/// folder (XDG_DATA_HOME) and the autostart folder (XDG_CONFIG_HOME) at a fresh temp folder.
/// </summary>
[CollectionDefinition(Name)]
public sealed class CoreStatics : ICollectionFixture<CoreStatics.Home>
{
    public const string Name = "core statics";

    public sealed class Home : IDisposable
    {
        public string Root { get; } = Directory.CreateTempSubdirectory("core-tests-").FullName;

        public Home()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        }

        public void Dispose()
        {
            LocalDbService.CloseConnections();
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
