/*
 * Checks the player's rules that run without libmpv: the passthrough codec list and audio status
 * line, the JSON IPC framing of MpvIpc against an in-test named-pipe peer (reply
 * matching, errors, a closed pipe, track lists, a failed load's masked log), and PlayerPreferences
 * loading and clamping as it hands values to the host.
 */
using System.IO;
using System.IO.Pipes;
using System.Text.Json;
using PelleNor.Models;
using PelleNor.Playback;
using Xunit;

namespace PelleNor.Playback
{
    /// <summary>Stands in for the WPF host: records what PlayerPreferences.ApplyAsync hands it.</summary>
    public sealed class MpvVideoHost
    {
        /// <summary>
        /// This records what ApplyAsync applied, in call order: "audio" for the audio setup and
        /// name=value for each property.
        /// </summary>
        public List<string> Calls { get; } = [];
        /// <summary>
        /// Setting a property listed here throws, which lets a test make the host refuse particular
        /// properties.
        /// </summary>
        public HashSet<string> Rejected { get; } = [];
        public Task ConfigureAudioAsync(PlayerPreferences preferences) { Calls.Add("audio"); return Task.CompletedTask; }
        public Task SetPropertyAsync(string name, object value)
        {
            if (Rejected.Contains(name)) throw new InvalidOperationException(name);
            // Invariant formatting writes doubles with a dot, so 0.5 appears as "sub-scale=0.5"
            // under any culture.
            Calls.Add(FormattableString.Invariant($"{name}={value}"));
            return Task.CompletedTask;
        }
    }
}

namespace ObviRel.Win.Tests
{
    public sealed class PlaybackTests
    {
        /// <summary>The mpv end of the pipe: reads request lines and writes replies and events.</summary>
        sealed class Peer : IAsyncDisposable
        {
            readonly NamedPipeServerStream _server;
            readonly StreamReader _reader;
            readonly StreamWriter _writer;
            public MpvIpc Ipc { get; }

            Peer(NamedPipeServerStream server, MpvIpc ipc)
            {
                _server = server; Ipc = ipc;
                // AutoFlush pushes each written line into the pipe at once; otherwise replies
                // would sit in the writer's buffer while MpvIpc waits for them.
                _reader = new StreamReader(server); _writer = new StreamWriter(server) { AutoFlush = true };
            }

            public static async Task<Peer> StartAsync()
            {
                // A fresh pipe name per test keeps parallel tests from connecting to each other's
                // server.
                var name = "mpv-test-" + Guid.NewGuid().ToString("N");
                var server = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                // Waiting starts before the client connects, and awaiting comes after
                // ConnectAsync. Awaiting the connection first would block, because no client would
                // exist yet.
                var accepted = server.WaitForConnectionAsync();
                var ipc = new MpvIpc(name);
                await ipc.ConnectAsync();
                await accepted;
                return new Peer(server, ipc);
            }

            /// <summary>
            /// ReadLineAsync returns null once the client closes the pipe; the `!` assumes a line
            /// arrives first.
            /// </summary>
            public async Task<string> ReadAsync() => (await _reader.ReadLineAsync())!;
            public Task SendAsync(string line) => _writer.WriteLineAsync(line);
            public void Close() => _server.Dispose();

            /// <summary>Answers every request with success, then writes the events given for its command.</summary>
            public async Task ServeAsync(Func<string, string[]> events)
            {
                // The loop ends when the client closes the pipe. Tests start it without awaiting,
                // and it runs until the peer is disposed.
                while (await _reader.ReadLineAsync() is { } line)
                {
                    using var request = JsonDocument.Parse(line);
                    var command = request.RootElement.GetProperty("command");
                    // The reply echoes the request's id as raw JSON and is written before the
                    // command's events, so mpv's events always follow the success reply.
                    await SendAsync($"{{\"request_id\":{request.RootElement.GetProperty("request_id")},\"error\":\"success\"}}");
                    foreach (var e in events(command[0].GetString()!)) await SendAsync(e);
                    // This keeps the raw JSON command array of the most recent loadfile.
                    if (command[0].GetString() == "loadfile") LoadFile = command.GetRawText();
                }
            }

            public string LoadFile { get; private set; } = "";
            /// <summary>
            /// Disposal closes the client first, then the server pipe.
            /// </summary>
            public async ValueTask DisposeAsync() { await Ipc.DisposeAsync(); _server.Dispose(); }
        }

        /// <summary>
        /// From the rows: "dts,foo,ac3,dts" becomes "dts,ac3", dropping foo and the repeated dts. A
        /// speed of 1.5 or a non-automatic mode gives an empty list.
        /// </summary>
        [Theory]
        [InlineData(true, 1.0, "dts,foo,ac3,dts", "dts,ac3")]
        [InlineData(true, 1.5, "ac3", "")]
        [InlineData(false, 1.0, "ac3", "")]
        public void PassthroughCodecsOnlyInAutomaticModeAtNormalSpeed(bool automatic, double speed, string enabled, string expected)
            => Assert.Equal(expected, AudioOutputPolicy.Codecs(automatic, speed, enabled));

        /// <summary>
        /// The columns are codec, output format, audio output, automatic mode and speed, followed
        /// by the expected status line.
        /// </summary>
        [Theory]
        [InlineData("ac3", "", "wasapi", true, 1.0, "等待音频输出协商")]
        [InlineData("dts", "spdif-dts", "wasapi", true, 1.0, "DTS → 源码直通 · 功放调节音量")]
        [InlineData("ac3", "spdif-ac3", "openal", true, 1.0, "AC3 → PCM（设备协商回退或格式未启用）")]
        [InlineData("aac", "floatp", "wasapi", true, 1.0, "AAC → PCM（解码输出）")]
        [InlineData("ac3", "s16", "wasapi", true, 1.5, "AC3 → PCM（倍速播放）")]
        [InlineData("ac3", "s16", "wasapi", false, 1.0, "AC3 → PCM（兼容模式）")]
        public void AudioStatusNamesTheOutputPath(string codec, string format, string ao, bool automatic, double speed, string expected)
            => Assert.Equal(expected, AudioOutputPolicy.Describe(codec, format, ao, automatic, speed));

        [Fact]
        public async Task CommandIsOneJsonLineAndRepliesMatchByRequestId()
        {
            await using var peer = await Peer.StartAsync();
            var first = peer.Ipc.CommandAsync(default, "get_property", "volume");
            // The first command gets request_id 1. The line must be the command array followed by
            // the id, with nothing else.
            Assert.Equal("{\"command\":[\"get_property\",\"volume\"],\"request_id\":1}", await peer.ReadAsync());
            var second = peer.Ipc.CommandAsync(default, "get_property", "pause");
            await peer.ReadAsync();
            // Answered out of order: each caller still gets its own data.
            await peer.SendAsync("{\"event\":\"property-change\"}");
            await peer.SendAsync("{\"data\":true,\"request_id\":2,\"error\":\"success\"}");
            // Id 2 is answered before id 1, and this reply has no "error" field at all, yet it
            // still resolves the first call with 42.5.
            await peer.SendAsync("{\"data\":42.5,\"request_id\":1}");
            Assert.Equal(42.5, (await first).GetDouble());
            Assert.True((await second).GetBoolean());
        }

        [Fact]
        public async Task ErrorReplyAndClosedPipeFailTheirCommands()
        {
            await using var peer = await Peer.StartAsync();
            var rejected = peer.Ipc.CommandAsync(default, "get_property", "chapter-list");
            await peer.ReadAsync();
            await peer.SendAsync("{\"request_id\":1,\"error\":\"property unavailable\"}");
            // Any error text other than success fails the command with InvalidOperationException
            // carrying that text.
            Assert.Contains("property unavailable", (await Assert.ThrowsAsync<InvalidOperationException>(() => rejected)).Message);
            var pending = peer.Ipc.CommandAsync(default, "stop");
            await peer.ReadAsync();
            peer.Close();
            // The stop command is id 2 and is still waiting when the pipe closes. WaitAsync bounds
            // the wait to 5 seconds; a timeout would throw TimeoutException and fail this
            // assertion.
            await Assert.ThrowsAsync<IOException>(() => pending.WaitAsync(TimeSpan.FromSeconds(5)));
        }

        [Fact]
        public async Task CommandBeforeConnectIsRefused()
        {
            // This client was never connected, and nothing listens on that name.
            await using var ipc = new MpvIpc("mpv-test-unused");
            await Assert.ThrowsAsync<InvalidOperationException>(() => ipc.CommandAsync(default, "stop"));
        }

        [Fact]
        public async Task TrackListKeepsNumberedAudioAndSubtitleTracks()
        {
            await using var peer = await Peer.StartAsync();
            var tracks = peer.Ipc.GetTracksAsync();
            await peer.ReadAsync();
            // The payload holds a video track, a sub without an id, a selected 8-channel audio
            // track and an external forced sub. Only the audio and the numbered sub are expected.
            await peer.SendAsync("""{"request_id":1,"error":"success","data":[{"id":1,"type":"video"},{"id":1,"type":"audio","lang":"jpn","codec":"truehd","selected":true,"demux-channel-count":8},{"type":"sub"},{"id":2,"type":"sub","title":"简体","external":true,"forced":true}]}""");
            var list = await tracks;
            // Language and Title are joined with no separator. The sub has no language, is not
            // selected and has no channel count, so it reads "简体:False:0".
            Assert.Equal(new[] { "audio:1:jpn:True:8", "sub:2:简体:False:0" }, list.Select(t => $"{t.Type}:{t.Id}:{t.Language}{t.Title}:{t.IsSelected}:{t.ChannelCount}"));
            Assert.True(list[1].IsExternal && list[1].IsForced);
        }

        [Fact]
        public async Task LoadWaitsForTheFileAndStartsAtThePosition()
        {
            await using var peer = await Peer.StartAsync();
            // For loadfile, the peer follows the success reply with file-loaded and then
            // playback-restart.
            var serve = peer.ServeAsync(command => command == "loadfile"
                ? ["{\"event\":\"file-loaded\"}", "{\"event\":\"playback-restart\"}"] : []);
            // The test expects LoadAsync to finish only after those events, within 10 seconds.
            await peer.Ipc.LoadAsync("http://127.0.0.1:9/media", 90.5, default).WaitAsync(TimeSpan.FromSeconds(10));
            // The start position travels as the string "90.5" in the options object, after
            // "replace" and -1.
            Assert.Equal("[\"loadfile\",\"http://127.0.0.1:9/media\",\"replace\",-1,{\"start\":\"90.5\"}]", peer.LoadFile);
        }

        [Fact]
        public async Task FailedLoadReportsTheLogWithAddressesMaskedAndCredentialLinesDropped()
        {
            await using var peer = await Peer.StartAsync();
            // The log supplies a Cookie line, a stream error containing a URL with an api_key, and
            // then an error end-file.
            var serve = peer.ServeAsync(command => command == "loadfile"
                ? ["{\"event\":\"log-message\",\"prefix\":\"ffmpeg\",\"text\":\"Cookie: sid=1\"}",
                   "{\"event\":\"log-message\",\"prefix\":\"stream\",\"text\":\"HTTP error 403 at https://emby.example/v?api_key=k\\n\"}",
                   "{\"event\":\"end-file\",\"reason\":\"error\",\"file_error\":\"loading failed\"}"] : []);
            var error = await Assert.ThrowsAsync<IOException>(() => peer.Ipc.LoadAsync("https://emby.example/v", 0, default));
            // The Cookie line is absent from the expected message, the URL is replaced by
            // "[媒体地址]", and the log line's trailing newline is gone.
            Assert.Equal("媒体加载失败：loading failed ·  | stream: HTTP error 403 at [媒体地址]", error.Message);
        }

        [Theory]
        [InlineData("{\"AudioDevice\":\"directsound/x\",\"Speed\":1.5}", "auto", "ac3,eac3,dts,dts-hd,truehd", 1.5)]
        [InlineData("{\"AudioDevice\":\"wasapi/{0.0.1}\",\"PassthroughCodecs\":null}", "wasapi/{0.0.1}", "ac3,eac3,dts,dts-hd,truehd", 1.0)]
        [InlineData("{\"AudioDevice\":null,\"PassthroughCodecs\":\"dts\"}", "auto", "dts", 1.0)]
        [InlineData("null", "auto", "ac3,eac3,dts,dts-hd,truehd", 1.0)]
        [InlineData("{broken", "auto", "ac3,eac3,dts,dts-hd,truehd", 1.0)]
        public void LoadRepairsDoubtfulValues(string json, string device, string codecs, double speed)
        {
            // The rows write to the real preferences path, creating its folder first, and each row
            // overwrites the file left by the previous one.
            Directory.CreateDirectory(Path.GetDirectoryName(PlayerPreferences.FilePath)!);
            File.WriteAllText(PlayerPreferences.FilePath, json);
            var loaded = PlayerPreferences.Load();
            // From the rows: an unknown "directsound/x" device becomes "auto" while speed 1.5 is
            // kept, a null codec list gets the default list, and both "null" and broken JSON yield
            // full defaults.
            Assert.Equal((device, codecs, speed), (loaded.AudioDevice, loaded.PassthroughCodecs, loaded.Speed));
        }

        [Fact]
        public async Task ApplyClampsEveryValueAndNamesTheRejectedOnes()
        {
            var host = new MpvVideoHost { Rejected = { "sub-delay", "image-subs-hdr-peak" } };
            // Speed 10 becomes 4, a NaN audio delay becomes 0, scale 0.1 becomes 0.5, and peak
            // 5000 becomes 1000, as the expected calls show.
            var preferences = new PlayerPreferences { Speed = 10, AudioDelay = double.NaN, SubtitleScale = 0.1, TextHdrPeak = 5000 };
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => preferences.ApplyAsync(host));
            // Both refused names appear, joined by "、". ApplyAsync therefore keeps applying after
            // the first refusal and reports all refusals together at the end.
            Assert.Equal("sub-delay、image-subs-hdr-peak", error.Message);
            Assert.Equal(new[] { "audio", "speed=4", "audio-delay=0", "sub-scale=0.5", "sub-hdr-peak=1000" }, host.Calls);
        }
    }
}
