/*
 * Routes application startup and runs crash-report delivery for the signed-in account. OnStartup
 * checks arguments in a fixed order: some preview modes return before the update check and the
 * single-instance mutex, others after the mutex, and only when nothing matches does it build the
 * main window. Only that main path initializes diagnostics, whose queue, timer and model are
 * shared fields; FlushDiagnosticsAsync reads them on each timer tick or account change, and OnExit
 * tears them down. Two offline helpers follow: a loopback HTTP server that serves one PNG and
 * counts requests, and a check that a signed-out client cannot reach the workspace.
 */
using System.IO;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using PelleNor.Services;
using PelleNor.ViewModels;
using PelleNor.Views;
using Mutex = System.Threading.Mutex;

namespace PelleNor
{
    public partial class App
    {
        /// <summary>
        /// Created only on the main-window path, so it stays null for every preview and inspection
        /// mode, and FlushDiagnosticsAsync then returns at once.
        /// </summary>
        private DiagnosticQueue? _diagnostics;
        private System.Windows.Threading.DispatcherTimer? _diagnosticTimer;
        private MainViewModel? _diagnosticModel;
        /// <summary>
        /// Held for the life of the process, so a second launch using the same mutex name gets
        /// createdNew false.
        /// </summary>
        private Mutex? _instanceMutex;
        /// <summary>
        /// Cancelled by StopDiagnostics to abort an upload that is still in flight when the app
        /// exits.
        /// </summary>
        private readonly CancellationTokenSource _diagnosticStop = new();

        /// <summary>
        /// Puts the queue under LocalApplicationData\PelleNor\diagnostics and routes three
        /// unhandled-exception sources into ClientDiagnostics.Capture. When reporting is disabled,
        /// the queue is cleared at start so no earlier reports stay pending.
        /// </summary>
        private void InitializeDiagnostics()
        {
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "diagnostics");
            _diagnostics = new DiagnosticQueue(Path.Combine(directory, "pending.json"));
            ClientDiagnostics.Initialize(_diagnostics);
            if (!ClientDiagnostics.Enabled) _diagnostics.Clear();
            // Each handler tags the report with its source: the whole process, the UI thread, or
            // an unobserved task. None of them marks the exception as handled or observed, so
            // default crash behaviour is unchanged.
            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception error) ClientDiagnostics.Capture("unhandled", error);
            };
            DispatcherUnhandledException += (_, e) => ClientDiagnostics.Capture("dispatcher", e.Exception);
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => ClientDiagnostics.Capture("task", e.Exception);
        }

        /// <summary>
        /// Must run after InitializeDiagnostics, because both the account handler and the timer
        /// feed FlushDiagnosticsAsync, which needs _diagnostics.
        /// </summary>
        private void AttachDiagnostics(MainViewModel model)
        {
            _diagnosticModel = model;
            model.PropertyChanged += DiagnosticAccountChanged;
            // This DispatcherTimer constructor starts the timer at once. A flush is then attempted
            // every minute at background priority on the UI dispatcher, on top of the flush made
            // at sign-in.
            _diagnosticTimer = new(TimeSpan.FromMinutes(1), System.Windows.Threading.DispatcherPriority.Background, async (_, _) => await FlushDiagnosticsAsync(), Dispatcher);
        }

        /// <summary>
        /// Reacts only to Profile or IsAuthenticated changes. A Profile change that leaves no
        /// positive uid does not reset the account; only an IsAuthenticated change does.
        /// </summary>
        private void DiagnosticAccountChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var model = _diagnosticModel;
            if (model is null || e.PropertyName is not ("Profile" or "IsAuthenticated")) return;
            // For example, signing in as uid 42 sets the account to 42 and starts a flush that is
            // not awaited. Signing out raises IsAuthenticated with false, which sets the account
            // back to 0.
            if (model.IsAuthenticated && model.Profile is { Uid: > 0 } profile)
            {
                ClientDiagnostics.SetAccount(profile.Uid);
                _ = FlushDiagnosticsAsync();
            }
            else if (e.PropertyName == "IsAuthenticated") ClientDiagnostics.SetAccount(0);
        }

        /// <summary>
        /// Uploads only when a queue exists, the user is signed in with a profile, reporting is
        /// enabled, and offline chat inspection is off. Reports are selected by OwnerKey(uid), so
        /// each account flushes only its own.
        /// </summary>
        private async Task FlushDiagnosticsAsync()
        {
            // Every failure is swallowed, including the cancellation thrown below, because the
            // callers are a timer tick and a discarded task.
            try
            {
                var queue = _diagnostics;
                var model = _diagnosticModel;
                if (queue is null || model?.IsAuthenticated != true ||
                    model.Profile is not { } profile ||
                    !ClientDiagnostics.Enabled || IsOfflineChatInspection) return;
                // Captured before the flush so the callback can tell whether the session changed
                // while the flush was pending.
                var identity = model.Portal.SessionIdentity;
                await queue.FlushAsync(ClientDiagnostics.OwnerKey(profile.Uid),
                    async reports =>
                    {
                        // If reporting was disabled, the user signed out, switched account (uid 42
                        // becoming 57, for example) or began a new session, the upload is refused
                        // by throwing OperationCanceledException. This stops reports being sent
                        // under the wrong owner.
                        if (!ClientDiagnostics.Enabled || model.IsAuthenticated != true ||
                            model.Profile?.Uid != profile.Uid || identity != model.Portal.SessionIdentity)
                            throw new OperationCanceledException();
                        return await model.Portal.UploadDiagnosticsAsync(reports, _diagnosticStop.Token);
                    });
            }
            catch { }
        }

        /// <summary>
        /// Stops the minute timer, cancels any upload in flight and detaches the account handler.
        /// Safe to call when diagnostics were never attached, because each step checks for null.
        /// </summary>
        private void StopDiagnostics()
        {
            _diagnosticTimer?.Stop();
            _diagnosticStop.Cancel();
            if (_diagnosticModel is not null) _diagnosticModel.PropertyChanged -= DiagnosticAccountChanged;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // This group of previews returns before the pending-update check and the mutex, so
            // these modes never block on, or are blocked by, a running copy or an update. The
            // route is everything after the first '=': --resume-main-preview=a=b yields a=b.
            if (e.Args.FirstOrDefault(a => a.StartsWith("--resume-main-preview=")) is { } mainRoute) { ResumeMainPreview.Show(mainRoute.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--resume-live-preview=")) is { } liveRoute) { ResumeLivePreview.Show(liveRoute.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--player-polish-preview=")) is { } playerPolish) { PlayerPolishPreview.Show(playerPolish.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(arg => arg.StartsWith("--community-smoke-preview=", StringComparison.Ordinal)) is { } communitySmoke) { CommunitySmokePreview.Show(communitySmoke.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--desktop-layout-preview=")) is { } layoutRemain) { DesktopLayoutPreview.Show(layoutRemain.Split('=', 2)[1]); return; }
            // Unlike its neighbours, this flag may appear bare; without '=', the preview receives
            // null.
            if (e.Args.FirstOrDefault(a => a.StartsWith("--watch-installation-preview")) is { } installTarget) { WatchInstallationPreview.Show(installTarget.Contains('=') ? installTarget.Split('=', 2)[1] : null); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--watch-directory-preview=")) is { } directoryTarget) { WatchDirectoryPreview.Show(directoryTarget.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--watch-hybrid-preview=")) is { } hybridTarget) { WatchHybridPreview.Show(hybridTarget.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--watch-precision-preview=")) is { } precisionTarget) { WatchPrecisionPreview.Show(precisionTarget.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--mac255-preview=")) is { } macStart) { Mac255UiPreview.Show(macStart.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--watch249-preview=")) is { } watchStart) { Watch249Preview.Show(watchStart.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--chat-compact-preview=")) is { } compactStart) { ChatCompactPreview.Show(compactStart.Split('=', 2)[1]); return; }
            // A launch carrying --update-health= is exempt so the updated build can start. Any
            // other launch made while an update is being applied exits immediately.
            if (!e.Args.Any(value => value.StartsWith("--update-health=", StringComparison.Ordinal)) &&
                HotUpdateLauncher.IsApplyingUpdate())
            {
                Shutdown();
                return;
            }
            // Frozen so the single bitmap becomes immutable and every window can share it.
            var icon = BitmapFrame.Create(new Uri("pack://application:,,,/PelleNor;component/Assets/ObviRel.ico"));
            icon.Freeze();
            // The class handler runs on every Window's Loaded event and assigns the icon only when
            // the window has none, so windows with their own icon keep it.
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
                new RoutedEventHandler((sender, _) => { if (sender is Window w) w.Icon ??= icon; }));
            // These five previews share a separate session-local name, so one can run beside the
            // main window but not beside another of them. Every later mode competes for the main
            // desktop name, including the picture-in-picture, secretary, game-layout and
            // inspection modes.
            _instanceMutex = new Mutex(true, e.Args.Any(x => x.StartsWith("--watch-startup-preview=") ||
                x.StartsWith("--color-emoji-preview=") || x.StartsWith("--chat-sidebar-preview=") ||
                x.StartsWith("--lottery-ui-preview=") || x.StartsWith("--mac210-ui-preview=")) ?
                    "Local\\PelleNorChatPreview" : "Local\\PelleNorDesktop",
                out var createdNew);
            // A second copy asks the running one to restore itself through SystemTray, then exits
            // without showing anything.
            if (!createdNew) { SystemTray.RequestRestore(); Shutdown(); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--watch-startup-preview=")) is { } startupTarget) { WatchStartupPreview.Show(startupTarget.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(a => a.StartsWith("--color-emoji-preview=")) is { } emojiTarget) { ColorEmojiPreview.Show(emojiTarget.Split('=', 2)[1]); return; }
            // [20..] drops exactly the 20 characters of the prefix.
            if (e.Args.FirstOrDefault(value => value.StartsWith("--mac210-ui-preview=")) is { } macTarget) { Mac210UiPreview.Show(macTarget[20..]); return; }
            if (e.Args.FirstOrDefault(value => value.StartsWith("--lottery-ui-preview=", StringComparison.Ordinal)) is { } drawTarget) { LotteryUiPreview.Show(drawTarget.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(value => value.StartsWith("--chat-sidebar-preview=", StringComparison.Ordinal)) is { } sidebarTarget) { ChatSidebarPreview.Show(sidebarTarget.Split('=', 2)[1]); return; }
            // Shows a WatchView over a text block in a plain window, with no session or
            // diagnostics.
            if (e.Args.Contains("--pip-validation-preview"))
            {
                var pipWindow = new Window
                {
                    Title = "OBVIREL 画中画 · 独立离线验证", Width = 1100, Height = 760,
                    Background = (System.Windows.Media.Brush)FindResource("AppBackground")
                };
                var prototypeHost = new System.Windows.Controls.Grid();
                prototypeHost.Children.Add(new System.Windows.Controls.TextBlock
                    { Text = "独立离线验证：主页面已切换，小窗口持续播放。", FontSize = 24,
                      Foreground = System.Windows.Media.Brushes.White });
                var watch = new Views.WatchView();
                prototypeHost.Children.Add(watch);
                pipWindow.Content = prototypeHost;
                MainWindow = pipWindow;
                // Loaded runs the picture-in-picture inspection. On Closing, if the view is still
                // loaded, it is made visible again before being asked to prepare for shutdown.
                pipWindow.Loaded += async (_, _) => await watch.InspectPictureInPictureAsync();
                pipWindow.Closing += async (_, args) =>
                {
                    if (watch.IsLoaded)
                    {
                        watch.Visibility = Visibility.Visible;
                        await watch.PrepareForShutdownAsync();
                    }
                };
                pipWindow.Show();
                return;
            }
            if (e.Args.FirstOrDefault(value => value.StartsWith("--secretary-preview=", StringComparison.Ordinal))
                is { } secretaryTarget) { SecretaryPreview.Show(secretaryTarget.Split('=', 2)[1]); return; }
            if (e.Args.FirstOrDefault(value => value.StartsWith("--game-layout-preview=", StringComparison.Ordinal))
                is { } gameLayoutTarget) { GameLayoutPreview.Show(gameLayoutTarget.Split('=', 2)[1]); return; }
            // Runs the sign-in check in AuthenticationInspection, without diagnostics or session
            // restore.
            if (e.Args.Contains("--inspect-authentication")) { AuthenticationInspection.Show(); return; }
            if (e.Args.Contains("--home-layout-preview")) { HomeLayoutPreview.Show(); return; }
            if (e.Args.FirstOrDefault(value => value.StartsWith("--downloader-layout-preview=", StringComparison.Ordinal)) is { } downloaderLayoutTarget)
            { DownloaderLayoutPreview.Show(downloaderLayoutTarget.Split('=')[1]); return; }
            // Fire-and-forget; each helper shuts the app down when its run ends.
            if (e.Args.Contains("--inspect-game-contract")) { _ = InspectGamesAsync(); return; }
            if (e.Args.Contains("--inspect-downloader-contract")) { _ = InspectDownloadersAsync(); return; }
            // Reached only when no preview or inspection flag matched. Diagnostics, the
            // credential-backed portal client and the view model are created here, and diagnostics
            // are attached before the window is built.
            InitializeDiagnostics();
            var client = new PortalClient(new WindowsCredentialStore("PelleNor/PortalSession"));
            var viewModel = new MainViewModel(client);
            AttachDiagnostics(viewModel);
            var window = new MainWindow(viewModel);
            MainWindow = window;
            var healthArgument = e.Args.FirstOrDefault(value =>
                value.StartsWith("--update-health=", StringComparison.Ordinal));
            if (healthArgument is not null)
            {
                // The health token, the text after the 16-character prefix, is acknowledged only
                // after the window has rendered. A failed acknowledgement is ignored so it cannot
                // crash the run.
                window.ContentRendered += (_, _) =>
                {
                    try { HotUpdateLauncher.Acknowledge(healthArgument[16..]); }
                    catch (Exception) { }
                };
            }
            var pageArgument = e.Args.FirstOrDefault(value =>
                value.StartsWith("--inspect-page=", StringComparison.Ordinal));
            var embyArgument = e.Args.FirstOrDefault(value =>
                value.StartsWith("--emby-id=", StringComparison.Ordinal) ||
                value.StartsWith("--detail-id=", StringComparison.Ordinal));
            var gameArgument = e.Args.FirstOrDefault(value =>
                value.StartsWith("--games=", StringComparison.Ordinal));
            var fixtureArgument = e.Args.FirstOrDefault(value =>
                value.StartsWith("--games-preview=", StringComparison.Ordinal));
            // Only one route applies, in this order: inspection page, games fixture, games route,
            // media item, then plain arguments treated as media file paths. The fixture and games
            // routes restore the session first; the others do not call it here. A health-check
            // launch with no other flag falls to the last branch and only restores the session.
            if (pageArgument is not null)
                window.Loaded += async (_, _) =>
                    await window.OpenInspectionPageAsync(pageArgument[15..]);
            else if (fixtureArgument is not null) window.Loaded += async (_, _) =>
            {
                await viewModel.RestoreSessionAsync();
                await window.GamesPage.OpenFixtureAsync(fixtureArgument[16..]);
            };
            else if (gameArgument is not null) window.Loaded += async (_, _) =>
            {
                await viewModel.RestoreSessionAsync();
                await window.GamesPage.OpenReadOnlyRouteAsync(gameArgument[8..]);
            };
            else if (embyArgument is not null)
                window.Loaded += async (_, _) => await window.OpenEmbyItemAsync(
                    embyArgument[(embyArgument.IndexOf('=') + 1)..],
                    embyArgument.StartsWith("--emby-id="));
            else if (e.Args.Length > 0 && healthArgument is null)
                window.Loaded += async (_, _) => await window.OpenMediaFilesAsync(e.Args);
            else _ = viewModel.RestoreSessionAsync();
            window.Show();
        }

        /// <summary>
        /// The finally block makes the process exit even when the inspection throws.
        /// </summary>
        private async Task InspectGamesAsync()
        {
            try { await GameReadOnlyInspection.RunAsync(); }
            finally { Shutdown(); }
        }

        private async Task InspectDownloadersAsync()
        {
            try { await DownloaderReadOnlyInspection.RunAsync(); }
            finally { Shutdown(); }
        }

        /// <summary>
        /// StopDiagnostics runs first so the timer and account handler are detached and uploads
        /// cancelled before the view model is disposed. The mutex handle is closed last.
        /// </summary>
        protected override void OnExit(ExitEventArgs e)
        {
            StopDiagnostics();
            (MainWindow?.DataContext as MainViewModel)?.Dispose();
            _instanceMutex?.Dispose();
            base.OnExit(e);
        }
    }
}

namespace PelleNor.Views
{
    /// <summary>
    /// A loopback HTTP/1.1 server that answers each connection with one PNG response. It counts
    /// requests per path and records the peak number handled at once.
    /// </summary>
    internal sealed class ArtworkFixtureServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose a free loopback port; BaseUrl reads back the port actually
        /// bound.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly CancellationTokenSource _stop = new();
        private readonly byte[] _png;
        /// <summary>
        /// Counts are keyed by path with the query string removed.
        /// </summary>
        internal ConcurrentDictionary<string, int> Counts { get; } = new();
        internal string BaseUrl { get; }
        /// <summary>
        /// A field rather than a property, so Interlocked can update it by reference.
        /// </summary>
        internal int MaxActive;
        private int _active;

        internal ArtworkFixtureServer(byte[] png)
        {
            _png = png;
            _listener.Start();
            BaseUrl = "http://127.0.0.1:" + ((IPEndPoint)_listener.LocalEndpoint).Port;
            // Accepting starts in the constructor, so the server is live as soon as BaseUrl can be
            // read.
            _ = AcceptAsync();
        }

        /// <summary>
        /// Each connection is handled without being awaited, so slow requests overlap. Dispose ends
        /// the loop through cancellation or the listener's SocketException.
        /// </summary>
        private async Task AcceptAsync()
        {
            try
            {
                while (!_stop.IsCancellationRequested)
                    _ = HandleAsync(await _listener.AcceptTcpClientAsync(_stop.Token));
            }
            catch (OperationCanceledException) { }
            catch (SocketException) { }
        }

        private async Task HandleAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    // leaveOpen is true so that disposing the reader keeps the stream open for the
                    // response.
                    using var reader = new StreamReader(stream, Encoding.ASCII, false, 4096, true);
                    var request = await reader.ReadLineAsync(_stop.Token);
                    if (request is null) return;
                    // For the request line GET /slow?size=2 HTTP/1.1, target is /slow?size=2 and
                    // path is /slow.
                    var target = request.Split(' ')[1];
                    var path = target.Split('?')[0];
                    string? line;
                    // Headers are read up to the blank line. A Cookie or Authorization header
                    // throws InvalidOperationException, which none of the catches handle, so the
                    // connection closes without a response and the handler task faults.
                    while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync(_stop.Token)))
                        if (line.StartsWith("Cookie:", StringComparison.OrdinalIgnoreCase) ||
                            line.StartsWith("Authorization:", StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException("Public artwork leaked credentials");
                    Counts.AddOrUpdate(path, 1, (_, count) => count + 1);
                    var concurrent = Interlocked.Increment(ref _active);
                    try
                    {
                        int snapshot;
                        // Raises MaxActive to the current count unless another handler already set
                        // it higher. For example, with two requests in flight, concurrent is 2 and
                        // a snapshot of 1 is swapped to 2; if the swap loses a race, it re-reads
                        // and retries.
                        do snapshot = MaxActive; while (concurrent > snapshot &&
                            Interlocked.CompareExchange(ref MaxActive, concurrent, snapshot) != snapshot);
                        // /slow holds its slot for 900 ms and other paths for 70 ms, so
                        // overlapping requests are long enough to register in MaxActive.
                        await Task.Delay(path == "/slow" ? 900 : 70, _stop.Token);
                        // /missing gets a 404 with Content-Length 0; every other path gets the
                        // same PNG with a 200. Connection: close limits each connection to one
                        // request.
                        var missing = path == "/missing";
                        var png = missing ? Array.Empty<byte>() : _png;
                        var headers = $"HTTP/1.1 {(missing ? "404 Not Found" : "200 OK")}\r\nContent-Type: image/png\r\nContent-Length: {png.Length}\r\nConnection: close\r\n\r\n";
                        await stream.WriteAsync(Encoding.ASCII.GetBytes(headers), _stop.Token);
                        await stream.WriteAsync(png, _stop.Token);
                    }
                    finally { Interlocked.Decrement(ref _active); }
                }
                catch (OperationCanceledException) { }
                catch (IOException) { }
                catch (ObjectDisposedException) { }
            }
        }

        /// <summary>
        /// Cancelling first ends the accept loop and any pending reads or delays. Handlers still
        /// running afterwards may touch the disposed token source, and the ObjectDisposedException
        /// this raises is swallowed.
        /// </summary>
        public void Dispose()
        {
            _stop.Cancel();
            _listener.Stop();
            _stop.Dispose();
        }
    }

    /// <summary>
    /// Opens the real main window with a client that has no saved session and a server that rejects
    /// everything. It fails by throwing if navigation, a media file or a media item reveals the
    /// workspace, and writes a JSON summary when every check passes.
    /// </summary>
    internal static class AuthenticationInspection
    {
        internal static void Show()
        {
            // No saved session: skipping login must remain impossible.
            var model = new MainViewModel(new PortalClient(new EmptyStore(), null, new RejectHandler()));
            var window = new MainWindow(model);
            Application.Current.MainWindow = window;
            window.Loaded += async (_, _) =>
            {
                // With no session, the model must stay on Home and show no workspace.
                model.NavigateCommand.Execute("Watch");
                if (model.HasWorkspace || model.CurrentSection != "Home")
                    throw new InvalidOperationException("Unauthenticated navigation bypassed login.");
                // Opening a media file and opening a media item are the startup routes that skip
                // session restore, so both are tried while signed out.
                await window.OpenMediaFilesAsync(new[] { @"C:\login-test.mkv" });
                await window.OpenEmbyItemAsync("login-test", true);
                // Awaiting an empty action at ApplicationIdle lets queued dispatcher work run
                // first, and UpdateLayout then applies pending visibility before Workspace is
                // read.
                await window.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                window.UpdateLayout();
                var workspace = (FrameworkElement)window.FindName("Workspace")!;
                if (model.HasWorkspace || model.IsAuthenticated || workspace.Visibility != Visibility.Collapsed)
                    throw new InvalidOperationException("External media bypassed login.");
                // Reached only when both checks pass, so passed is always true here; the other
                // fields record the state observed.
                var result = new
                {
                    passed = true,
                    signedIn = model.IsAuthenticated,
                    workspaceVisible = model.HasWorkspace,
                    navigationBlocked = !model.NavigateCommand.CanExecute("Watch"),
                    mediaAndEmbyBlocked = workspace.Visibility == Visibility.Collapsed
                };
                // Written to LocalApplicationData\PelleNor\AuthenticationInspection.json, creating
                // the folder if needed.
                var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PelleNor");
                Directory.CreateDirectory(path);
                await File.WriteAllTextAsync(Path.Combine(path, "AuthenticationInspection.json"),
                    JsonSerializer.Serialize(result));
            };
            window.Show();
        }

        /// <summary>
        /// Reports no saved session and discards saves, so every run starts signed out.
        /// </summary>
        private sealed class EmptyStore : ISessionStore
        { public string? Read() => null; public void Save(string value) { } public void Clear() { } }
        /// <summary>
        /// Answers every request with 401 and an error body without touching the network, so
        /// neither sign-in nor session restore can succeed.
        /// </summary>
        private sealed class RejectHandler : System.Net.Http.HttpMessageHandler
        { protected override Task<System.Net.Http.HttpResponseMessage> SendAsync(
            System.Net.Http.HttpRequestMessage request, CancellationToken token) => Task.FromResult(
            new System.Net.Http.HttpResponseMessage(System.Net.HttpStatusCode.Unauthorized)
            { Content = new System.Net.Http.StringContent("{\"error\":\"请登录 ObviRel UID\"}") }); }
    }
}
