using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Core.Connection;

namespace Zalnolin.Terminal.App.ViewModels;

/// <summary>The fields a handoff from the sign-in page carries, so it can pre-select the server and access point.</summary>
public sealed record SignInStart(string? Server, string? AccessPoint, string? Login);

/// <summary>
/// The sign-in screen. Three ways in: the built-in sample, a listed
/// server (the directory plus its access servers), or an address you were given by hand.
/// </summary>
public sealed partial class LoginViewModel : ObservableObject
{
    private static readonly ServerChoice Sample = new("Tidegate-Sample", "Built in · simulated prices", ServerKind.Sample);
    private static readonly ServerChoice Manual = new("Another server", "Enter the address you were given", ServerKind.Manual);

    public LoginViewModel() : this([], null) { }

    /// <summary>The sample is chosen unless <paramref name="start"/> names a listed server (and an access point).</summary>
    public LoginViewModel(IReadOnlyList<TradeServer> listed, SignInStart? start)
    {
        Servers = [];
        AccessChoices = [];
        _selectedServer = null!;
        UseServerList(listed);
        if (start?.Login is { } login) Login = login;
        SelectedServer = Servers.FirstOrDefault(s => s.Kind == ServerKind.Listed && s.Name == start?.Server) ?? Sample;
        if (AccessChoices.FirstOrDefault(a => a.Point is not null && a.Point.Name == start?.AccessPoint) is { } access)
            SelectedAccess = access;
    }

    /// <summary>Replaces the listed servers (the always-present sample and manual entries stay first and last), keeping the pick if it still exists.</summary>
    public void UseServerList(IReadOnlyList<TradeServer> listed)
    {
        var keep = SelectedServer;
        Servers.Clear();
        Servers.Add(Sample);
        foreach (var t in listed)
        {
            Servers.Add(new ServerChoice(t.Name,
                t.Detail.Length > 0 ? t.Detail : $"{t.AccessPoints.Count} access servers",
                ServerKind.Listed, t));
        }
        Servers.Add(Manual);
        if (keep is not null)
            SelectedServer = Servers.FirstOrDefault(s => s.Name == keep.Name && s.Kind == keep.Kind) ?? Servers[0];
    }

    public ObservableCollection<ServerChoice> Servers { get; }

    public ObservableCollection<AccessChoice> AccessChoices { get; }

    /// <summary>Pings a server's access points and returns the one to connect to.</summary>
    public Func<TradeServer, Task<AccessPoint>>? PickFastest { get; set; }

    [ObservableProperty] private AccessChoice? _selectedAccess;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsSample), nameof(IsRemote), nameof(IsManual), nameof(IsListed))]
    private ServerChoice _selectedServer;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _login = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private string _password = "";

    [ObservableProperty] private string _serverAddress = "";

    [ObservableProperty] private string? _error;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(SignInCommand))]
    private bool _busy;

    public bool IsSample => SelectedServer.IsSample;
    public bool IsRemote => !SelectedServer.IsSample;
    public bool IsManual => SelectedServer.Kind == ServerKind.Manual;
    public bool IsListed => SelectedServer.Kind == ServerKind.Listed;

    partial void OnSelectedServerChanged(ServerChoice value)
    {
        AccessChoices.Clear();
        if (value?.Server is { } t)
        {
            // The first row is the "Fastest" entry with no point, and it is the default selection
            // for every listed server.
            AccessChoices.Add(new AccessChoice(Loc.T("Fastest (checked at sign-in)"), null));
            foreach (var a in t.AccessPoints)
                AccessChoices.Add(new AccessChoice(a.Name, a));
            SelectedAccess = AccessChoices[0];
        }
        else
        {
            SelectedAccess = null;
        }

        // Null only arises before the constructor sets a choice; the access list is already
        // cleared, so skip the credential handling.
        if (value is null)
            return;

        // The sample takes a demo account, but only when the boxes
        // are empty, so a handoff that pre-filled them is never overwritten.
        if (value.IsSample && Login.Length == 0)
        {
            Login = "800017";
            Password = "sample";
        }
        else if (!value.IsSample && Login == "800017" && Password == "sample")
        {
            Login = "";
            Password = "";
        }
    }

    /// <summary>Connects, logs in and starts the price stream; raises <see cref="SignedIn"/> with a live session on success.</summary>
    public event Action<SessionHandle>? SignedIn;

    /// <summary>
    /// Trimmed login of at least three characters and any non-empty password; Busy blocks a second
    /// sign-in while one is running.
    /// </summary>
    private bool CanSignIn() => !Busy && Login.Trim().Length >= 3 && Password.Length > 0;

    [RelayCommand(CanExecute = nameof(CanSignIn))]
    private async Task SignInAsync()
    {
        Busy = true;
        Error = null;
        TerminalSession? session = null;
        Zalnolin.Terminal.FakeServer.FakeTradingServer? fake = null;
        try
        {
            TradeServer? listed = null;
            AccessPoint? point = null;
            string name;

            if (IsSample)
            {
                (session, fake) = SessionFactory.Sample();
                name = "Tidegate-Sample";
            }
            else if (SelectedServer.Server is { } server)
            {
                listed = server;
                // A null Point means the "Fastest" row was picked, so the access points are pinged
                // now, at sign-in time; PickFastest must be set before a listed server can sign
                // in.
                point = SelectedAccess?.Point ?? await PickFastest!.Invoke(server);
                session = SessionFactory.Remote(point.Address);
                name = server.Name;
            }
            else if (Uri.TryCreate(ServerAddress.Trim(), UriKind.Absolute, out var uri)
                     && uri.Scheme is "https" or "http")
            {
                session = SessionFactory.Remote(uri);
                name = uri.Host;
            }
            else
            {
                Error = "Enter a server address such as https://trade.example.com";
                return;
            }

            // Order matters: opening prices need a logged-in session, and the stream starts last
            // so it begins with the opens already loaded.
            await session.LoginAsync(Login.Trim(), Password);
            await session.LoadDailyOpensAsync();
            session.StartStream();

            var handle = new SessionHandle(session, IsSample, name, fake) { Server = listed, AccessPoint = point };
            // Clearing the locals is the ownership transfer: the finally block disposes only what
            // is still non-null, so on success the session and sample server live on inside the
            // handle.
            session = null;  // handed over; don't dispose below
            fake = null;
            SignedIn?.Invoke(handle);
        }
        catch (ApiException e)
        {
            Error = e.Code is ApiErrorCode.BadCredentials or ApiErrorCode.Unauthorized
                ? "Wrong login or password."
                : e.Code == ApiErrorCode.RateLimited
                    ? "Too many attempts. Wait a minute and try again."
                    : "The server refused the sign-in: " + e.CodeText;
        }
        catch (TransportException ex)
        {
            Error = "The server cannot be reached. " + (ex.IsTimeout
                ? "It did not answer in time."
                : "Check the address and your connection.");
        }
        finally
        {
            // Runs on every failure path, including exceptions not caught above, so a half-built
            // session or sample server is never left open.
            if (session is not null) await session.DisposeAsync();
            if (fake is not null) await fake.DisposeAsync();
            // Reset last, after disposal, so the sign-in command re-enables only once cleanup has
            // finished.
            Busy = false;
        }
    }
}
