/*
 * The fixture model the desktop preview modes share. CreateFixtureModel gives a MainViewModel over
 * the real PortalClient whose session store holds a preview token and whose HttpMessageHandler
 * answers inside the process, so RestoreSessionAsync signs in without the network. The handler
 * serves a preview profile, a few lobby chat messages and two prize draws; any other read answers
 * an empty object, and every write is refused, so nothing a preview clicks leaves the machine.
 * RunOffline is the frame the offline previews share around it. Show (DesktopLayoutPreview.Watch.cs)
 * runs the desktop layout check over this model.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

internal static partial class DesktopLayoutPreview
{
    internal static MainViewModel CreateFixtureModel() => new(new PortalClient(new FixtureSession(), null, new FixturePortal()));

    /// <summary>
    /// Offline, opens the window open builds over a fixture model; once it has loaded, restores
    /// the fixture session and runs check, whose result is written as report.json into folder
    /// (passed false with the error instead). The application then ends.
    /// </summary>
    internal static void RunOffline<TWindow>(string folder, Func<MainViewModel, TWindow> open, Func<MainViewModel, TWindow, Task<object>> check) where TWindow : Window
    {
        App.IsOfflineChatInspection = true;
        Directory.CreateDirectory(folder);
        var model = CreateFixtureModel();
        var window = open(model);
        Application.Current.MainWindow = window;
        window.Loaded += async (_, _) =>
        {
            var report = Path.Combine(folder, "report.json");
            try
            {
                await model.RestoreSessionAsync();
                File.WriteAllText(report, JsonSerializer.Serialize(await check(model, window)));
            }
            catch (Exception error)
            {
                File.WriteAllText(report, JsonSerializer.Serialize(new { passed = false, errorType = error.GetType().Name, error = error.Message }));
            }
            finally { if (window is MainWindow main) main.ExitApplication(); else Application.Current.Shutdown(); }
        };
        window.Show();
    }

    /// <summary>
    /// Starts with a token so the restore goes ahead; saves and clears stay in memory.
    /// </summary>
    private sealed class FixtureSession : ISessionStore
    {
        private string _token = "offline-preview";
        public string Read() => _token;
        public void Save(string value) => _token = value;
        public void Clear() => _token = "";
    }

    private sealed class FixturePortal : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            var path = request.RequestUri!.AbsolutePath["/api/portal/".Length..];
            var reply = request.Method == HttpMethod.Get
                ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(Read(path)), Encoding.UTF8, "application/json") }
                : new HttpResponseMessage(HttpStatusCode.Forbidden) { Content = new StringContent("{\"error\":\"离线预览，不执行真实操作\"}", Encoding.UTF8, "application/json") };
            return Task.FromResult(reply);
        }

        /// <summary>
        /// Message times count back from now, so the chat shows them as just sent.
        /// </summary>
        private static object Read(string path)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var draws = new[]
            {
                new { id = 1L, title = "离线示例抽奖", status = "published", participantCount = 12, description = "界面预览示例，不会发起真实报名。", prizes = new[] { new { name = "银元 1,000", count = 3 } } },
                new { id = 2L, title = "已开奖示例", status = "settled", participantCount = 30, description = "界面预览示例，结果不产生收益。", prizes = new[] { new { name = "观影券", count = 1 } } }
            };
            return path switch
            {
                "session/profile" => new { profile = new { account = new { obvirelUid = 10001, obvirelNickname = "界面预览" }, wallet = new { balance = 394433 }, dailyCheckin = new { checkedIn = true } } },
                "chat" => new
                {
                    selfNickname = "界面预览",
                    serverTimeMs = now,
                    messages = new object[]
                    {
                        new { id = 1, nickname = "星河", text = "晚上好，今天的抽奖开始报名了 🎉", createdAtMs = now - 300_000 },
                        new { id = 2, nickname = "界面预览", text = "收到 👍", createdAtMs = now - 240_000, isSelf = true, reply = new { id = 1, nickname = "星河", text = "晚上好，今天的抽奖开始报名了 🎉" } },
                        new { id = 3, nickname = "小秘", text = "离线示例：一条较长的消息，用来检查换行、气泡宽度和彩色表情 😀❤️🔥 的排版。", createdAtMs = now - 120_000, isAssistant = true }
                    }
                },
                "lottery/list" => new { items = draws },
                _ when path.StartsWith("lottery/") && long.TryParse(path[8..], out var id) => new { lottery = draws.FirstOrDefault(draw => draw.id == id) },
                _ => new { }
            };
        }
    }
}
