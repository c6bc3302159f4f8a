/*
 * The secretary's activities for one account on one portal: the life story members vote on and
 * the timed drop whose shares they claim. It holds the latest snapshot the portal gave (merged by
 * Accept), a clock set to the server's time, the archive of the current life, and at most one
 * operation whose outcome is not known yet. That operation is written to a file named by host and
 * uid before it is sent, so after a lost reply, even across a restart, ConfirmAsync sends it again
 * under the same request key and the portal applies it once. Changed tells the overlay and the
 * detail windows to read the state again; WalletChanged follows a settled operation.
 */
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelleNor.Models;

namespace PelleNor.Services;

public sealed class SecretaryActivitySession
{
    readonly ISecretaryService _service;
    readonly string _file;
    readonly TimeProvider _time;
    long? _revision;
    long _offset;
    bool _refreshing;
    string _refreshError = "";

    public JsonElement Life { get; private set; }
    public JsonElement Drop { get; private set; }
    /// <summary>
    /// The drop that the running one replaced, so a window opened on a round can follow it after
    /// it ends.
    /// </summary>
    public JsonElement LastDrop { get; private set; }
    public JsonElement Archive { get; private set; }
    public SecretaryOperation? Pending { get; private set; }
    public bool Busy { get; private set; }
    public string Message { get; private set; } = "";
    public event Action? Changed;
    public event Action? WalletChanged;

    /// <summary>
    /// directory holds the unsettled operation (null: the user's local application data); time
    /// replaces the system clock.
    /// </summary>
    public SecretaryActivitySession(ISecretaryService service, string host, long uid, string? directory, TimeProvider? time = null)
    {
        _service = service;
        _time = time ?? TimeProvider.System;
        _file = Path.Combine(directory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "secretary"),
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(host + ":" + uid)))[..32] + ".json");
        try { Pending = File.Exists(_file) ? JsonSerializer.Deserialize<SecretaryOperation>(File.ReadAllText(_file)) : null; }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) { }
    }

    /// <summary>
    /// Unix milliseconds on the server's clock: the local clock moved by the offset the last
    /// snapshot's serverTimeMs showed.
    /// </summary>
    public long Now => _time.GetUtcNow().ToUnixTimeMilliseconds() + _offset;

    /// <summary>
    /// Takes in {serverTimeMs, revision, cici, life}. A reply to a known revision may carry only
    /// what changed, so a part it leaves out stays; a drop replaced by another round (or by null)
    /// moves to LastDrop, and another life drops the archive of the old one.
    /// </summary>
    public void Accept(JsonElement snapshot)
    {
        if (snapshot.ValueKind != JsonValueKind.Object) return;
        if (snapshot.Number("serverTimeMs") is > 0 and var server) _offset = server - _time.GetUtcNow().ToUnixTimeMilliseconds();
        if (snapshot.Number("revision") is > 0 and var revision) _revision = revision;
        if (snapshot.TryGetProperty("cici", out var drop))
        {
            if (SecretaryActivity.Exists(Drop) && Drop.Text("roundId") != drop.Text("roundId")) LastDrop = Drop;
            Drop = drop.Clone();
        }
        if (snapshot.TryGetProperty("life", out var life))
        {
            if (life.Text("lifeId") != Life.Text("lifeId")) Archive = default;
            Life = life.Clone();
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Asks for what changed since the known revision. A failure becomes the message until a
    /// later refresh succeeds; cancelling the token ends the call with OperationCanceledException.
    /// </summary>
    public async Task RefreshAsync(CancellationToken token = default)
    {
        if (_refreshing) return;
        _refreshing = true;
        try
        {
            var snapshot = await _service.SecretarySnapshotAsync(_revision, token);
            if (Message == _refreshError) Message = "";
            Accept(snapshot);
        }
        catch (Exception error) when (!token.IsCancellationRequested)
        {
            Message = _refreshError = "小秘状态刷新失败：" + error.Message;
            Changed?.Invoke();
        }
        finally { _refreshing = false; }
    }

    /// <summary>
    /// Refreshes until the token is cancelled: every 3 seconds while a drop runs, else every 15.
    /// </summary>
    public async Task RunAsync(CancellationToken token)
    {
        while (true)
        {
            await RefreshAsync(token);
            await Task.Delay(TimeSpan.FromSeconds(SecretaryActivity.ActiveDrop(Drop, Now) ? 3 : 15), _time, token);
        }
    }

    /// <summary>
    /// The drop a window shows must still be the running round at the server clock and open to
    /// this user, the share unclaimed, and no operation running or unsettled.
    /// </summary>
    public bool CanClaim(JsonElement drop, JsonElement choice) =>
        !Busy && Pending is null && SecretaryActivity.ActiveDrop(Drop, Now) && drop.Text("roundId") == Drop.Text("roundId")
        && Drop.Flag("canClaim") && !choice.Flag("claimed");

    public bool CanVote(JsonElement life) => !Busy && Pending is null && SecretaryActivity.CanVote(life, Life, Now);

    public Task ClaimAsync(JsonElement drop, JsonElement choice) => CanClaim(drop, choice)
        ? SubmitAsync(new("claim", drop.Text("roundId"), "", choice.Text("id"), Guid.NewGuid().ToString("N"))) : Task.CompletedTask;

    public Task VoteAsync(JsonElement life, JsonElement choice) => CanVote(life)
        ? SubmitAsync(new("vote", life.Text("lifeId"), life.Text("sessionId"), choice.Text("id"), Guid.NewGuid().ToString("N"))) : Task.CompletedTask;

    /// <summary>
    /// Sends the unsettled operation again under its own request key.
    /// </summary>
    public Task ConfirmAsync() => Pending is { } pending && !Busy ? SubmitAsync(pending) : Task.CompletedTask;

    /// <summary>
    /// Reads the archive of a life; a reply that arrives after another life took over is dropped.
    /// </summary>
    public async Task LoadArchiveAsync(JsonElement life)
    {
        var id = life.Text("lifeId");
        if (id.Length == 0) return;
        try
        {
            var archive = await _service.SecretaryArchiveAsync(id, CancellationToken.None);
            if (Life.Text("lifeId") != id) return;
            Archive = archive;
        }
        catch (Exception error) { Message = "人生档案读取失败：" + error.Message; }
        Changed?.Invoke();
    }

    /// <summary>
    /// The operation is stored before it is sent and stays until the portal settles it: a reply
    /// whose code is not "processing", or a refusal (4xx other than 408 and 429), which means the
    /// key was not used. Any other failure leaves it for ConfirmAsync.
    /// </summary>
    async Task SubmitAsync(SecretaryOperation operation)
    {
        Busy = true;
        Message = "";
        try
        {
            if (!ReferenceEquals(operation, Pending))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
                File.WriteAllText(_file, JsonSerializer.Serialize(operation));
                Pending = operation;
            }
            Changed?.Invoke();
            var reply = await _service.SecretarySubmitAsync(operation, CancellationToken.None);
            if (reply.Text("code") == "processing")
            {
                Message = reply.Text("message", "操作处理中，请稍后查询结果。");
                return;
            }
            Settle();
            Message = reply.Text("message", operation.Kind == "claim" ? "领取成功" : "投票成功");
            Accept(reply);
            WalletChanged?.Invoke();
        }
        catch (HttpRequestException error) when (error.StatusCode is { } status && (int)status is >= 400 and < 500
            && status is not (HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests))
        {
            Settle();
            Message = error.Message;
        }
        catch (Exception error) { Message = ReferenceEquals(Pending, operation) ? "结果未确认，请查询：" + error.Message : error.Message; }
        finally
        {
            Busy = false;
            Changed?.Invoke();
        }
    }

    void Settle()
    {
        File.Delete(_file);
        Pending = null;
    }
}
