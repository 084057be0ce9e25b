using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Host;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Plugins.Tests;

/// <summary>
/// The start program's host with every plug-in loaded, pointed at the stand-in calendar servers,
/// with its own rule, jump-list and data folders.
/// </summary>
public sealed class HostFixture : IDisposable
{
    private readonly StringWriter _output = new();
    private readonly HttpListener _server;

    public HostFixture()
    {
        // A fresh temporary folder for each fixture; Dispose deletes it.
        Root = Directory.CreateTempSubdirectory("plugins-tests").FullName;
        var port = FreePort().ToString();
        Environment.SetEnvironmentVariable("EXCHANGE_GRAPH_URL", $"http://localhost:{port}/graph/v1.0/");
        Environment.SetEnvironmentVariable("EXCHANGE_EWS_URL", $"http://localhost:{port}/ews/Exchange.asmx");
        Environment.SetEnvironmentVariable("GOOGLE_CALENDAR_URL", $"http://localhost:{port}/google/calendar/v3/");
        Environment.SetEnvironmentVariable("OUTLOOK_DATA_FILE", Path.Combine(AppContext.BaseDirectory, "outlook-data.json"));
        // LocalRulesFile is built from Root/data, so the local rule file lands inside this data
        // folder.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("CUSTOMTITLE_JUMPLIST", "on");
        Environment.SetEnvironmentVariable("CUSTOMTITLE_JUMPLIST_FOLDER", Path.Combine(Root, "jumplists"));
        _server = Servers.Program.Start(JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "calendar-data.json"))), port);

        // The file name follows the Google library's file data store form, the type's full name, a
        // dash, then the key. Here the key is "key1", the TimelineKey the Google tests use, while
        // "no-token" has no file. IssuedUtc set to now with 3600 seconds keeps the token valid for
        // an hour.
        var tokens = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "GoogleCalendarTokens")).FullName;
        File.WriteAllText(Path.Combine(tokens, "Google.Apis.Auth.OAuth2.Responses.TokenResponse-key1"),
            new JObject { ["access_token"] = "token", ["token_type"] = "Bearer", ["expires_in"] = 3600, ["IssuedUtc"] = DateTime.UtcNow }.ToString());

        // Standard error is redirected into Errors for the whole process. Run returns it as the
        // logged text, whichever thread wrote it.
        Console.SetError(Errors);
        // Day view loads wait at most 30 seconds here, instead of the default 60.
        Host = new PluginHost(_output) { LoadTimeout = TimeSpan.FromSeconds(30) };
        Host.LoadPlugins(AppContext.BaseDirectory);
    }

    public string Root { get; }
    public PluginHost Host { get; }
    public StringWriter Errors { get; } = new();

    public string LocalRulesFile => Path.Combine(Root, "data", "Plugins.CustomTitle", "Rules", "CustomTitleRules.local.txt");
    public string CommonRulesFile => Path.Combine(AppContext.BaseDirectory, "CustomTitleRules.txt");

    /// <summary>Runs one command; its output, then what it logged.</summary>
    public (string Output, string Errors) Run(string command)
    {
        // Both writers are cleared first, so a result holds only this command's text.
        _output.GetStringBuilder().Clear();
        Errors.GetStringBuilder().Clear();
        // Execute returns false only for "quit", which no test sends.
        Assert.True(Host.Execute(command));
        return (_output.ToString(), Errors.ToString());
    }

    public void Dispose()
    {
        _server.Stop();
        Directory.Delete(Root, true);
    }

    private static int FreePort()
    {
        // Port 0 makes the system pick a free port. It is read and then released for the servers
        // to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

/// <summary>
/// Binds the name "host" to HostFixture. xUnit builds the fixture once for every class in the
/// collection and disposes of it after them.
/// </summary>
[CollectionDefinition("host")]
public class HostCollection : ICollectionFixture<HostFixture>
{
}
