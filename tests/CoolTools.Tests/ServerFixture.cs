using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using CoolTools.Properties;
using CoolTools.Services;
using Xunit;

namespace CoolTools.Tests;

/// <summary>
/// Starts the stand-in server on a free loopback port with stubs/seed, points the settings at it
/// and signs in; the settings it changes are put back afterwards.
/// </summary>
public sealed class ServerFixture : IAsyncLifetime
{
    private Process? _server;
    private readonly string _savedServerUrl = Settings.Default.ServerUrl;
    private readonly string _savedAuthToken = Settings.Default.AuthToken;

    public string BaseUrl { get; private set; } = "";

    public static string RepoRoot { get; } = FindRepoRoot();

    public async Task InitializeAsync()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";

        var configuration = typeof(ServerFixture).Assembly.GetCustomAttribute<AssemblyConfigurationAttribute>()!.Configuration;
        var serverDll = Path.Combine(RepoRoot, "stubs", "Server", "bin", configuration, "net10.0", "Server.dll");
        _server = Process.Start(new ProcessStartInfo("dotnet")
        {
            ArgumentList = { serverDll, "--urls", BaseUrl, "--seed", Path.Combine(RepoRoot, "stubs", "seed") },
            RedirectStandardOutput = true,
        })!;
        using var startTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        while (await _server.StandardOutput.ReadLineAsync(startTimeout.Token) is { } line && !line.Contains("Application started")) { }
        if (_server.HasExited) throw new InvalidOperationException("The stand-in server stopped at start");
        // Its request log is drained so that a full pipe never stalls it.
        _ = _server.StandardOutput.ReadToEndAsync();

        // The trailing slash is there on purpose: the program must not send it on.
        Settings.Default.ServerUrl = BaseUrl + "/";
        await AuthService.Instance.HandleCallbackAsync(await IssueTokenAsync());
    }

    /// <summary>
    /// What the browser does on the sign-in page: the server answers with the dalmelix:// callback.
    /// </summary>
    public async Task<string> IssueTokenAsync()
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync(BaseUrl + "/auth/desktop");
        var callback = response.Headers.Location!;
        Assert.Equal("dalmelix://auth/callback", callback.GetLeftPart(UriPartial.Path));
        return System.Web.HttpUtility.ParseQueryString(callback.Query)["token"]!;
    }

    public Task DisposeAsync()
    {
        Settings.Default.ServerUrl = _savedServerUrl;
        Settings.Default.AuthToken = _savedAuthToken;
        Settings.Default.Save();
        _server?.Kill(entireProcessTree: true);
        _server?.Dispose();
        return Task.CompletedTask;
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(dir.FullName, "stubs", "seed")))
            dir = dir.Parent ?? throw new DirectoryNotFoundException("stubs/seed not found above the tests");
        return dir.FullName;
    }
}

[CollectionDefinition("Server")]
public class ServerCollection : ICollectionFixture<ServerFixture>;
