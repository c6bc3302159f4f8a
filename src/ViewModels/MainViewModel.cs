/*
 * Drives the signed-in window. It holds sign-in state, the profile and wallet, a cached avatar and
 * a lobby chat with an optimistic outbox, and exposes them to WPF bindings through property-change
 * events and relay commands. Both sign-in paths (site code or Telegram bot polling) end in
 * SetAuthenticated. That method resets per-account state when the uid changes, loads the wallet
 * and starts one-second chat polling, which runs only while the chat is visible and in the
 * foreground. Each fetched chat snapshot goes through MergeChat, which reconciles locally queued
 * sends, raises reply notifications and keeps at most 80 server messages in id order. Async work
 * captures the uid or session identity before awaiting and drops its result if that changed, and
 * busy flags limit each area to one operation while re-evaluating command availability.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelleNor.Models;
using PelleNor.Services;

namespace PelleNor.ViewModels;

public sealed partial class MainViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Guards RefreshAccountInfoAsync so overlapping callers return at once instead of stacking
    /// session requests.
    /// </summary>
    private bool _accountInfoRefreshing;
    /// <summary>
    /// Together with _magicRetryAfter this throttles RetryMissingMagicAsync to one attempt per
    /// owner per minute.
    /// </summary>
    private long _magicRetryOwner;
    private DateTimeOffset _magicRetryAfter;

    /// <summary>
    /// Fetches the profile again with showMagic set when the current profile has no Magic value,
    /// and copies only that value into it. The one-minute window is recorded before the request, so
    /// a failing or empty response still blocks another try for the same owner until it passes. A
    /// different owner is tried at once. Every failure is swallowed.
    /// </summary>
    private async Task RetryMissingMagicAsync(long owner, CancellationToken token = default)
    {
        if (!IsAuthenticated || Profile?.Uid != owner || Profile.Magic.HasValue || _magicRetryOwner == owner && DateTimeOffset.UtcNow < _magicRetryAfter)
            return;
        _magicRetryOwner = owner;
        _magicRetryAfter = DateTimeOffset.UtcNow.AddMinutes(1);
        try
        {
            var profile = await _portal.RestoreSessionAsync(token, showMagic: true);
            // The profile may have been replaced or signed out during the await, so every
            // condition is checked again. Only Magic is copied, which keeps any newer fields
            // already in Profile.
            if (!token.IsCancellationRequested && IsAuthenticated && Profile is { } current && !current.Magic.HasValue && current.Uid == owner && profile.Uid == owner && profile.Magic is { } magic)
                Profile = current with { Magic = magic };
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Refreshes the profile for the current owner without Magic, then tries to fill Magic. It is
    /// skipped when signed out or already running. The result is dropped if the uid differs from
    /// the one captured before the await, for example after an account switch.
    /// </summary>
    public async Task RefreshAccountInfoAsync(CancellationToken token)
    {
        if (!IsAuthenticated || Profile is null || _accountInfoRefreshing) return;
        var owner = Profile.Uid;
        _accountInfoRefreshing = true;
        try
        {
            var profile = await _portal.RestoreSessionAsync(token, showMagic: false);
            if (!token.IsCancellationRequested && IsAuthenticated && Profile?.Uid == owner && profile.Uid == owner)
            {
                // The Profile setter keeps a known Magic for the same uid, so a response without
                // it does not blank the shown value.
                Profile = profile;
                await RetryMissingMagicAsync(owner, token);
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _accountInfoRefreshing = false;
        }
    }

    /// <summary>
    /// Revision of the image in UserAvatar, compared with the server's revision to skip downloads.
    /// -1 means no known revision.
    /// </summary>
    private long _avatarImageRevision = -1;
    public PortalAvatar? CloudAvatar { get; private set; }
    public string AvatarStatus { get; private set; } = "";
    public ImageSource? UserAvatar
    {
        get => _userAvatar;
        private set => Set(ref _userAvatar, value);
    }
    private ImageSource? _userAvatar;
    private long _avatarOwner;
    /// <summary>
    /// Bumped on every owner change; an avatar fetch that started under an older generation
    /// discards its result.
    /// </summary>
    private int _avatarGeneration;
    private bool _avatarBusy;
    /// <summary>
    /// Polls the avatar state every 30 seconds once UpdateAvatarOwner has first run;
    /// DispatcherTimer ticks arrive on the UI thread.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _avatarTimer = new() { Interval = TimeSpan.FromSeconds(30) };
    private bool _avatarTimerReady;
    /// <summary>
    /// One cache file per account under local app data, separated by Portal.AvatarEnvironment so
    /// environments don't share files. A sibling ".revision" file holds the revision and ".tmp" is
    /// the staging file for writes.
    /// </summary>
    private string AvatarPath(long account) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelleNor", "Avatars", Portal.AvatarEnvironment, account + ".png");
    /// <summary>
    /// Runs from the Profile setter. The timer is hooked and started only on the first call. When
    /// the account id changes, the shown avatar is cleared and the cached file for the new account
    /// is loaded. A refresh then starts for any positive account, changed or not.
    /// </summary>
    private void UpdateAvatarOwner()
    {
        if (!_avatarTimerReady)
        {
            _avatarTimerReady = true;
            _avatarTimer.Tick += async (_, _) => await RefreshUnifiedAvatarAsync();
            _avatarTimer.Start();
        }
        // A null profile maps to account 0, which clears the avatar and skips loading and
        // refreshing.
        var account = Profile?.AccountId ?? 0;
        if (_avatarOwner != account)
        {
            _avatarOwner = account;
            _avatarGeneration++;
            UserAvatar = null;
            CloudAvatar = null;
            _avatarImageRevision = -1;
            AvatarStatus = "";
            OnPropertyChanged(nameof(AvatarStatus));
            if (account > 0)
            {
                try
                {
                    var file = AvatarPath(account);
                    if (File.Exists(file))
                    {
                        // The image is shown before the revision is parsed. If the revision file
                        // is missing or unreadable, the catch keeps the image but resets the
                        // revision to -1, so the next refresh downloads again.
                        UserAvatar = DecodeAvatar(File.ReadAllBytes(file));
                        _avatarImageRevision = long.Parse(File.ReadAllText(file + ".revision"));
                    }
                }
                catch
                {
                    _avatarImageRevision = -1;
                }
            }
        }
        if (account > 0) _ = RefreshUnifiedAvatarAsync();
    }
    /// <summary>
    /// Queries the server's avatar state and downloads the image only when its revision differs
    /// from the cached one or nothing is shown. A call made while another runs returns at once,
    /// unless force is true, which waits in 50 ms steps for the running call to finish. Results are
    /// dropped if the generation, session identity or account changed during either await. All
    /// errors are swallowed.
    /// </summary>
    public async Task RefreshUnifiedAvatarAsync(bool force = false)
    {
        if (force)
        {
            while (_avatarBusy)
                await Task.Delay(50);
        }
        if (_avatarBusy || Profile is null) return;
        _avatarBusy = true;
        // Captured before awaiting so the later checks can tell whether the account or session
        // moved on.
        var generation = _avatarGeneration;
        var identity = Portal.SessionIdentity;
        try
        {
            var state = await Portal.GetAvatarStateAsync();
            if (generation != _avatarGeneration || identity != Portal.SessionIdentity || state is null || Profile?.AccountId != state.AccountId) return;
            CloudAvatar = state;
            // With the same revision and an image already present, only CloudAvatar is updated and
            // nothing is downloaded.
            if (_avatarImageRevision == state.Revision && UserAvatar is not null) return;
            var data = await Portal.DownloadAvatarAsync();
            if (data is null || generation != _avatarGeneration || identity != Portal.SessionIdentity || Profile?.AccountId != state.AccountId) return;
            // Decoded before anything is written, so bytes that fail to decode throw and are never
            // cached.
            var image = DecodeAvatar(data);
            var file = AvatarPath(state.AccountId);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // The image goes to a temp file that is then moved over the target. The revision file
            // is written afterwards, so a stop between the two leaves the new image with the old
            // revision, which only costs one extra download.
            File.WriteAllBytes(file + ".tmp", data);
            File.Move(file + ".tmp", file, true);
            File.WriteAllText(file + ".revision", state.Revision.ToString(System.Globalization.CultureInfo.InvariantCulture));
            _avatarImageRevision = state.Revision;
            UserAvatar = image;
        }
        catch
        {
        }
        finally
        {
            _avatarBusy = false;
        }
    }
    /// <summary>
    /// Decodes to 512 pixels wide. OnLoad reads the whole stream during EndInit so the MemoryStream
    /// can be disposed on return, and Freeze lets the image cross threads.
    /// </summary>
    private static BitmapImage DecodeAvatar(byte[] bytes)
    {
        using var memory = new MemoryStream(bytes);
        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.DecodePixelWidth = 512;
        image.StreamSource = memory;
        image.EndInit();
        image.Freeze();
        return image;
    }
    private readonly PortalClient _portal;
    private CancellationTokenSource? _telegramCancellation;
    private CancellationTokenSource? _chatPollingCancellation;
    private string _exchangeDirection = "yin";
    private string _exchangeAmount = "1000";
    private string _transferRecipientUid = "";
    private string _transferAmount = "1000";
    private bool _isAuthenticated;
    private bool _isBusy;
    private bool _isCodeRequested;
    private bool _isTelegramPending;
    private string _uid = "";
    private string _verificationCode = "";
    private string _message = "";
    private string _currentSection = "Home";
    private PortalProfile? _profile;
    private string _chatDraft = "";
    private bool _isWalletBusy;
    private bool _isChatBusy;
    /// <summary>
    /// Decremented for each queued message, so local unconfirmed messages get ids -1, -2 and so on,
    /// never colliding with positive server ids.
    /// </summary>
    private long _localChatId;
    /// <summary>
    /// Pending sends keyed by local id. Each entry holds a generated request key, the route, the
    /// replied-to id, the uid that sent it and the highest server id shown at queue time;
    /// ReconcileChatOutbox uses these to match the server's echo.
    /// </summary>
    private readonly Dictionary<long, (string Key, GameChatRoute Route, long Reply, long Owner, long AfterId)> _chatOutbox = [];
    private readonly HashSet<string> _chatDropKeys = [];
    /// <summary>
    /// Server ids already matched to a local send, so one server message confirms only one pending
    /// entry.
    /// </summary>
    private readonly HashSet<long> _chatReceipts = [];
    private CommunityChatMessage? _chatReply;
    private PortalTransferPreview? _pendingTransfer;
    private string _walletStatus = "账户数据尚未同步。";
    private const string ChatOpeningLine = "进入聊天室后自动同步最新消息。";
    private string _chatStatus = ChatOpeningLine;
    /// <summary>
    /// The status line the chat sync last wrote (at first the opening text), which a quiet refresh
    /// may replace.
    /// </summary>
    private string _chatSyncLine = ChatOpeningLine;
    /// <summary>
    /// Polling needs both _chatVisible and _chatForeground, and _chatForeground starts true.
    /// _chatSyncBusy stops a poll tick and a manual refresh from overlapping.
    /// </summary>
    private bool _chatVisible, _chatForeground = true, _chatSyncBusy;
    /// <summary>
    /// Time of the last full fetch from id 0; incremental fetches fall back to a full one every 30
    /// seconds.
    /// </summary>
    private DateTime _lastChatIdentitySnapshot;
    private const string GamePushPreference = "chat.showGamePush";
    /// <summary>
    /// Read from local preferences at construction; game notices are shown by default.
    /// </summary>
    private bool _showGamePush = LocalPreferences.Read(GamePushPreference, true);
    private ICollectionView? _visibleChatMessages;

    /// <summary>
    /// Highest message id received for _publicChatUid; reset to 0 when the signed-in uid changes.
    /// </summary>
    private long _publicChatCursor;
    private long? _publicChatUid;

    public ObservableCollection<WalletLedgerItem> WalletEntries { get; } = [];
    public ObservableCollection<CommunityChatMessage> ChatMessages { get; } = [];

    /// <summary>
    /// Each command pairs an execute method with a CanExecute predicate built from the busy and
    /// auth flags. The setters of those flags call RefreshCommands or RefreshDataCommands so the UI
    /// re-queries the predicates.
    /// </summary>
    public MainViewModel(PortalClient portal)
    {
        _portal = portal;
        // CommunityPreview is derived from ChatMessages, so every collection change re-announces
        // it.
        ChatMessages.CollectionChanged += (_, _) => OnPropertyChanged(nameof(CommunityPreview));
        RequestCodeCommand = new AsyncRelayCommand(RequestCodeAsync, () => !IsBusy && !IsAuthenticated && HasValidUid);
        VerifyCodeCommand = new AsyncRelayCommand(VerifyCodeAsync, () => !IsBusy && !IsAuthenticated && IsCodeRequested && !string.IsNullOrWhiteSpace(VerificationCode));
        StartTelegramCommand = new AsyncRelayCommand(StartTelegramAsync, () => !IsBusy && !IsAuthenticated && !IsTelegramPending);
        CancelTelegramCommand = new RelayCommand(_ => _telegramCancellation?.Cancel(), _ => IsTelegramPending);
        LogoutCommand = new AsyncRelayCommand(LogoutAsync, () => !IsBusy && !IsWalletBusy && !IsChatBusy && IsAuthenticated);
        NavigateCommand = new RelayCommand(value => Navigate(value as string), _ => IsAuthenticated);
        RefreshWalletCommand = new AsyncRelayCommand(RefreshWalletDataAsync, () => IsAuthenticated && !IsWalletBusy);
        DailyCheckInCommand = new AsyncRelayCommand(DailyCheckInAsync, () => IsAuthenticated && !IsWalletBusy && Profile?.CheckedInToday != true);
        RefreshChatCommand = new AsyncRelayCommand(() => RefreshChatAsync(), () => IsAuthenticated && !IsChatBusy);
        SendChatCommand = new AsyncRelayCommand(SendChatAsync, () => IsAuthenticated && !IsChatBusy && !string.IsNullOrWhiteSpace(ChatDraft));
        ExchangeCommand = new AsyncRelayCommand(ExchangeAsync, () => IsAuthenticated && !IsWalletBusy);
        PreviewTransferCommand = new AsyncRelayCommand(PreviewTransferAsync, () => IsAuthenticated && !IsWalletBusy);
        ConfirmTransferCommand = new AsyncRelayCommand(ConfirmTransferAsync, () => IsAuthenticated && !IsWalletBusy && PendingTransfer is not null);
        CancelTransferCommand = new RelayCommand(_ => PendingTransfer = null, _ => PendingTransfer is not null);
    }

    internal PortalClient Portal => _portal;

    internal Task RefreshAfterGameAsync() => RefreshWalletDataAsync();

    /// <summary>
    /// Fetches messages after the cursor, or the whole snapshot when the list is empty or 30
    /// seconds have passed since the last full fetch, then merges them. Quiet mode, used by
    /// polling and after a send, writes no status on start or failure, and its success line
    /// replaces only the last such line, so a notice set meanwhile (a send's answer, a drop, a
    /// reply) stays. Results are discarded if the user signed out
    /// or switched uid meanwhile. Example: cursor 120 and 10 seconds since the last full fetch
    /// gives after = 120; after 31 seconds it gives after = 0.
    /// </summary>
    private async Task RefreshChatAsync(bool quiet = false, CancellationToken cancellationToken = default)
    {
        if (!IsAuthenticated || IsChatBusy || _chatSyncBusy) return;
        var owner = Profile?.Uid;
        if (_publicChatUid != owner)
        {
            _publicChatUid = owner;
            _publicChatCursor = 0;
        }
        _chatSyncBusy = true; if (!quiet) ChatStatus = "正在同步聊天室…";
        try
        {
            var requestAll = DateTime.UtcNow - _lastChatIdentitySnapshot >= TimeSpan.FromSeconds(30);
            var after = ChatMessages.Count == 0 || requestAll ? 0 : _publicChatCursor;
            var snapshot = await _portal.GetChatAsync(after, cancellationToken, quiet && after > 0);
            if (!IsAuthenticated || Profile?.Uid != owner) return;
            // Math.Max keeps the cursor from moving backwards if a snapshot reports a lower last
            // id.
            _publicChatCursor = Math.Max(_publicChatCursor, snapshot.LastMessageId);
            if (after == 0) _lastChatIdentitySnapshot = DateTime.UtcNow;
            // The sync line comes before the merge, so a reply notice that MergeChat raises stays.
            if (!IsChatBusy && (!quiet || ChatStatus == _chatSyncLine)) ChatStatus = _chatSyncLine = snapshot.SelfNickname + " · 消息实时同步";
            MergeChat(snapshot);
            // The portal repeats a drop while it lasts; each event is announced once per sign-in.
            if (snapshot.RandomDrop is { } drop && _chatDropKeys.Add(drop.EventKey)) ChatDropReceived?.Invoke(drop);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) { if (!quiet) ChatStatus = _chatSyncLine = "聊天室同步失败：" + ex.Message; }
        finally { _chatSyncBusy = false; }
    }

    /// <summary>
    /// Polling runs only while the chat is visible, the window is in the foreground and a session
    /// exists; any other combination stops it.
    /// </summary>
    public void SetChatVisible(bool visible)
    {
        _chatVisible = visible;
        if (visible && _chatForeground && IsAuthenticated) StartChatPolling(); else StopChatPolling();
    }

    public void SetChatForeground(bool value)
    {
        _chatForeground = value;
        // _chatVisible isn't tested here, but StartChatPolling checks it, so a hidden chat still
        // doesn't poll.
        if (value && IsAuthenticated) StartChatPolling(); else StopChatPolling();
    }

    /// <summary>
    /// A running loop (non-null source) is left alone, so repeated calls from navigation or sign-in
    /// never start a second loop.
    /// </summary>
    private void StartChatPolling()
    {
        if (!_chatForeground || !_chatVisible || _chatPollingCancellation is not null) return;
        _chatPollingCancellation = new();
        _ = PollChatAsync(_chatPollingCancellation.Token);
    }

    private void StopChatPolling()
    {
        _chatPollingCancellation?.Cancel();
        _chatPollingCancellation?.Dispose();
        _chatPollingCancellation = null;
    }

    /// <summary>
    /// Ticks once per second and awaits each refresh before waiting again. If a refresh outlasts
    /// several ticks, PeriodicTimer completes the next wait at once, but only once. Cancellation
    /// ends the loop silently.
    /// </summary>
    private async Task PollChatAsync(CancellationToken cancellationToken)
    {
        try
        {
            using var interval = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await interval.WaitForNextTickAsync(cancellationToken))
                await RefreshChatAsync(true, cancellationToken);
        }
        catch (OperationCanceledException)
        {
        }
    }

    public void ReportChatError(string message)
    {
        ChatStatus = message;
    }

    /// <summary>
    /// Only local messages (negative id) whose status is no longer the in-progress text can be
    /// removed. Removing the outbox entry too means a later retry finds nothing to resend.
    /// </summary>
    public void DeleteFailedChatMessage(CommunityChatMessage message)
    {
        var failed = ChatMessages.FirstOrDefault(m => m.Id == message.Id);
        if (failed is null || failed.Id >= 0 || failed.DeliveryStatus == "发送中…") return;
        _chatOutbox.Remove(failed.Id);
        ChatMessages.Remove(failed);
    }

    /// <summary>
    /// Ignores text that ChatMedia.Parse rejects. Otherwise it consumes the pending reply target
    /// and queues the marker like normal text, with an empty fallback route.
    /// </summary>
    public void SendChatMedia(string marker)
    {
        if (ChatMedia.Parse(marker) is null || !IsAuthenticated) return;
        var reply = ChatReply;
        ChatReply = null;
        QueueChatMessage(marker, reply, new("", 0, false));
    }

    public event Action? ChatScrollRequested;
    public event Action<ChatRandomDrop>? ChatDropReceived;

    /// <summary>
    /// Adds an optimistic local message with the next negative id and an in-progress status,
    /// records its outbox entry and starts delivery without awaiting it. Blank text, a missing
    /// profile or more than 240 characters as counted by ChatMedia are dropped silently. With a
    /// reply target the route comes from GameChatRoute.ForReply; without one the fallback is used.
    /// </summary>
    public void QueueChatMessage(string text, CommunityChatMessage? target, GameChatRoute fallback)
    {
        if (Profile is null || string.IsNullOrWhiteSpace(text) || ChatMedia.CharacterCount(text) > 240) return;
        var route = target is null ? fallback : GameChatRoute.ForReply(fallback.Kind, fallback.Round, target);
        var replyText = target is null ? "" : target.Nickname + "：" + target.Text;
        var message = new CommunityChatMessage(
            --_localChatId, IdentityName, text, DateTimeOffset.Now, true, null, replyText,
            route.IsGame ? "game" : "lobby", route.Kind, route.Round,
            "", false, "发送中…", "text", null, target?.Text ?? "", Math.Max(0, target?.Id ?? 0), 0, false,
            null, null, "", "", true, true, null, "", null);
        // AfterId is the highest positive id shown now, and the server echo must be larger, so an
        // older identical message is never taken as this send. Example: newest shown 540 means
        // only ids above 540 can confirm it.
        _chatOutbox[message.Id] = ("windows_" + Guid.NewGuid().ToString("N"), route, Math.Max(0, target?.Id ?? 0), Profile.Uid, ChatMessages.Where(m => m.Id > 0).Select(m => m.Id).DefaultIfEmpty(0).Max());
        ChatMessages.Add(message);
        ChatScrollRequested?.Invoke();
        _ = DeliverChatAsync(message);
    }

    public bool RetryChatMessage(CommunityChatMessage message)
    {
        // Allowed only for local messages whose status starts with the unconfirmed prefix and that
        // still have an outbox entry; delivery reuses that entry.
        if (message.Id >= 0 || !message.DeliveryStatus.StartsWith("未确认") || !_chatOutbox.ContainsKey(message.Id)) return false;
        _ = DeliverChatAsync(message);
        return true;
    }

    /// <summary>
    /// Sends a queued message under its outbox entry's request key, so a retry can't post twice. A
    /// red-packet command goes to RedPacketRequests and leaves the chat once the portal answers;
    /// other text goes to the portal's chat, whose reply is merged so the server copy replaces the
    /// local one. Until then, or after a failure, the message reads "未确认" and can be retried.
    /// </summary>
    private async Task DeliverChatAsync(CommunityChatMessage message)
    {
        if (!_chatOutbox.TryGetValue(message.Id, out var send)) return;
        var identity = _portal.SessionIdentity;
        ReplaceDelivery(message.Id, "发送中…");
        try
        {
            if (RedPacketCommand.IsCommand(message.Text))
            {
                var response = await new RedPacketRequests(_portal, send.Owner).CreateAsync(message.Text, send.Key);
                if (_portal.SessionIdentity != identity) return;
                ChatStatus = response.Message;
                if (response.Code == "processing") { ReplaceDelivery(message.Id, "未确认：红包处理中，可重试查询"); return; }
                _chatOutbox.Remove(message.Id);
                if (ChatMessages.FirstOrDefault(m => m.Id == message.Id) is { } sent) ChatMessages.Remove(sent);
                await RefreshChatAsync(true);
                return;
            }
            var snapshot = await _portal.SendChatAsync(message.Text, send.Route, send.Reply, send.Key);
            if (_portal.SessionIdentity != identity || Profile?.Uid != send.Owner) return;
            MergeChat(snapshot);
            if (_chatOutbox.ContainsKey(message.Id)) ReplaceDelivery(message.Id, "未确认：等待服务器回执");
        }
        catch (Exception error)
        {
            if (_portal.SessionIdentity == identity && _chatOutbox.ContainsKey(message.Id)) ReplaceDelivery(message.Id, "未确认：" + error.Message);
        }
    }

    /// <summary>
    /// For each pending send, it looks for the lowest unreceipted self message above its AfterId
    /// with the same text, reply id, room, game kind and round. A match removes the local copy,
    /// because the server copy is added by MergeChat. Sends owned by another uid are skipped.
    /// Receipts are trimmed to the 256 highest ids once they exceed 512.
    /// </summary>
    private void ReconcileChatOutbox(CommunityChatSnapshot snapshot)
    {
        // Descending local ids run -1, -2 and so on, which is queue order, so two identical sends
        // are matched to server ids in the order they were queued. ToArray lets entries be removed
        // inside the loop.
        foreach (var (id, send) in _chatOutbox.OrderByDescending(x => x.Key).ToArray())
        {
            if (ChatMessages.FirstOrDefault(m => m.Id == id) is not { } local) continue;
            if (Profile?.Uid != send.Owner) continue;
            var confirmed = snapshot.Messages.OrderBy(m => m.Id).FirstOrDefault(m =>
                m.Id > send.AfterId && m.IsSelf && m.Text == local.Text && m.ReplyId == send.Reply
                && m.RoomType == local.RoomType && m.GameKind == local.GameKind && m.RoundId == local.RoundId
                && !_chatReceipts.Contains(m.Id));
            if (confirmed is null) continue;
            _chatReceipts.Add(confirmed.Id);
            _chatOutbox.Remove(id);
            ChatMessages.Remove(local);
        }
        if (_chatReceipts.Count > 512)
        {
            var retained = _chatReceipts.OrderDescending().Take(256).ToArray();
            _chatReceipts.Clear();
            foreach (var id in retained) _chatReceipts.Add(id);
        }
    }

    private void ReplaceDelivery(long id, string status)
    {
        // The message is replaced with a with-copy rather than edited, so the collection raises a
        // replace change that bindings pick up.
        for (var i = 0; i < ChatMessages.Count; i++)
            if (ChatMessages[i].Id == id) { ChatMessages[i] = ChatMessages[i] with { DeliveryStatus = status }; return; }
    }

    public CommunityChatMessage? ChatReply
    {
        get => _chatReply;
        set
        {
            if (Set(ref _chatReply, value))
                OnPropertyChanged(nameof(ChatReplyPreview));
        }
    }

    /// <summary>
    /// A media marker is shown as a short image label instead of the raw marker text.
    /// </summary>
    public string ChatReplyPreview => ChatReply is null ? "" : "回复 " + ChatReply.Nickname + "：" + (ChatMedia.Parse(ChatReply.Text) is null ? ChatReply.Text : "图片");

    public Task RefreshChatInspectionAsync() => RefreshChatAsync();

    public AsyncRelayCommand ExchangeCommand { get; private set; } = null!;
    public AsyncRelayCommand PreviewTransferCommand { get; private set; } = null!;
    public AsyncRelayCommand ConfirmTransferCommand { get; private set; } = null!;
    public RelayCommand CancelTransferCommand { get; private set; } = null!;
    /// <summary>
    /// Set by a successful preview. Any edit to the recipient or amount clears it, so a
    /// confirmation can't be submitted for values other than the previewed ones.
    /// </summary>
    public PortalTransferPreview? PendingTransfer
    {
        get => _pendingTransfer;
        private set
        {
            if (Set(ref _pendingTransfer, value))
                RefreshDataCommands();
        }
    }
    public string ExchangeDirection { get => _exchangeDirection; set => Set(ref _exchangeDirection, value); }
    public string ExchangeAmount { get => _exchangeAmount; set => Set(ref _exchangeAmount, value); }
    public string TransferRecipientUid
    {
        get => _transferRecipientUid;
        set
        {
            if (Set(ref _transferRecipientUid, value))
                PendingTransfer = null;
        }
    }
    public string TransferAmount
    {
        get => _transferAmount;
        set
        {
            if (Set(ref _transferAmount, value))
                PendingTransfer = null;
        }
    }

    /// <summary>
    /// Reloads the profile and ledger for the uid captured at the start and drops the result if the
    /// session now belongs to someone else. Magic is filled in the background without awaiting.
    /// </summary>
    private async Task RefreshWalletDataAsync()
    {
        if (!IsAuthenticated || IsWalletBusy || Profile is not { } initialProfile) return;
        var owner = initialProfile.Uid;
        IsWalletBusy = true;
        WalletStatus = "正在同步账户与银元流水…";
        try
        {
            var profile = await _portal.RestoreSessionAsync(showMagic: false);
            if (!IsAuthenticated || Profile?.Uid != owner || profile.Uid != owner)
                return;
            Profile = profile;
            _ = RetryMissingMagicAsync(owner);
            await ReloadWalletLedgerAsync();
            WalletStatus = $"最近 {WalletEntries.Count} 条流水 · 数据已同步";
        }
        catch (Exception ex)
        {
            WalletStatus = "账户数据同步失败：" + ex.Message;
        }
        finally { IsWalletBusy = false; }
    }

    /// <summary>
    /// Returns when already checked in today or when another wallet action runs; the profile
    /// returned by the server replaces the current one.
    /// </summary>
    private async Task DailyCheckInAsync()
    {
        if (Profile?.CheckedInToday == true || IsWalletBusy) return;
        IsWalletBusy = true;
        WalletStatus = "正在提交每日签到…";
        try
        {
            var result = await _portal.DailyCheckInAsync();
            if (!IsAuthenticated) return;
            Profile = result.Profile;
            await ReloadWalletLedgerAsync();
            WalletStatus = result.Message;
        }
        catch (Exception ex) { WalletStatus = "签到失败：" + ex.Message; }
        finally { IsWalletBusy = false; }
    }

    /// <summary>
    /// Rejects non-numeric or non-positive amounts and asks for confirmation. The busy flag is
    /// checked again after the modal dialog, because another wallet action may have started while
    /// it was open. Direction "yin" selects one label and any other value the reverse.
    /// </summary>
    private async Task ExchangeAsync()
    {
        if (!long.TryParse(ExchangeAmount, out var amount) || amount <= 0)
        {
            WalletStatus = "请输入大于 0 的兑换数量。";
            return;
        }
        var label = ExchangeDirection == "yin" ? "魔力兑换银元" : "银元兑换魔力";
        if (MessageBox.Show($"确认提交“{label}”？\n数量：{amount:N0}\n兑换会立即影响账户余额。",
            "确认兑换", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes || IsWalletBusy) return;
        IsWalletBusy = true;
        WalletStatus = "正在提交兑换…";
        try
        {
            var result = await _portal.ExchangeAsync(ExchangeDirection, amount);
            if (!IsAuthenticated) return;
            Profile = result.Profile;
            await ReloadWalletLedgerAsync();
            WalletStatus = result.Message;
        }
        catch (Exception ex) { WalletStatus = "兑换失败：" + ex.Message; }
        finally { IsWalletBusy = false; }
    }

    /// <summary>
    /// Checks locally that the amount is positive and the recipient is a positive uid other than
    /// the signed-in one, then asks the server for a preview. A preview without a confirmation
    /// token is treated as an error, so the confirm command never enables without one.
    /// </summary>
    private async Task PreviewTransferAsync()
    {
        if (!long.TryParse(TransferAmount, out var amount) || amount <= 0)
        {
            WalletStatus = "请输入大于 0 的转赠数量。";
            return;
        }
        if (!long.TryParse(TransferRecipientUid, out var recipientUid) || recipientUid <= 0 || recipientUid == Profile?.Uid)
        {
            WalletStatus = "请输入有效的收件人 UID，不能转给自己。";
            return;
        }
        IsWalletBusy = true;
        PendingTransfer = null;
        WalletStatus = "正在核对收件人和转赠金额…";
        try
        {
            var preview = await _portal.PreviewTransferAsync(recipientUid.ToString(), amount);
            if (preview.ConfirmationToken.Length == 0) throw new InvalidDataException("服务器没有返回转赠确认凭证。");
            PendingTransfer = preview;
            WalletStatus = "请核对收件人和转赠金额，再确认提交。";
        }
        catch (Exception ex)
        {
            WalletStatus = "无法预览转赠：" + ex.Message;
        }
        finally
        {
            IsWalletBusy = false;
        }
    }

    /// <summary>
    /// Shows the recipient, amount and resulting balance from the server's preview, then submits
    /// that same preview. PendingTransfer is cleared only on success, so a failed transfer can be
    /// confirmed again.
    /// </summary>
    private async Task ConfirmTransferAsync()
    {
        if (PendingTransfer is not { } preview || IsWalletBusy) return;
        var answer = MessageBox.Show(
            $"即将向 {preview.RecipientName}（UID {preview.RecipientUid}）转赠 {preview.Amount:N0} 银元。\n转赠后余额约为 {preview.BalanceAfter:N0}。",
            "确认转赠", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;
        IsWalletBusy = true;
        WalletStatus = "正在提交转赠…";
        try
        {
            var result = await _portal.ConfirmTransferAsync(preview);
            if (!IsAuthenticated) return;
            Profile = result.Profile;
            PendingTransfer = null;
            await ReloadWalletLedgerAsync();
            WalletStatus = result.Message;
        }
        catch (Exception ex)
        {
            WalletStatus = "转赠失败：" + ex.Message;
        }
        finally
        {
            IsWalletBusy = false;
        }
    }

    /// <summary>
    /// Clears and refills in place so bindings to WalletEntries keep working. If the fetch throws,
    /// the old entries stay.
    /// </summary>
    private async Task ReloadWalletLedgerAsync()
    {
        var items = await _portal.GetWalletLedgerAsync();
        WalletEntries.Clear();
        foreach (var item in items) WalletEntries.Add(item);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public AsyncRelayCommand RequestCodeCommand { get; }
    public AsyncRelayCommand VerifyCodeCommand { get; }
    public AsyncRelayCommand StartTelegramCommand { get; }
    public RelayCommand CancelTelegramCommand { get; }
    public AsyncRelayCommand LogoutCommand { get; }
    public RelayCommand NavigateCommand { get; }

    /// <summary>
    /// Handles the lottery command locally and validates red-packet commands before queuing, never
    /// attaching a reply target to them. It returns a completed task to fit AsyncRelayCommand while
    /// delivery continues in the background.
    /// </summary>
    private Task SendChatAsync()
    {
        var text = ChatDraft.Trim();
        if (text.Length == 0 || !IsAuthenticated) return Task.CompletedTask;
        if (text.Equals("/lottery", StringComparison.OrdinalIgnoreCase))
        {
            ChatDraft = "";
            OpenLottery();
            return Task.CompletedTask;
        }
        if (RedPacketCommand.IsCommand(text))
        {
            try
            {
                // Parse with "validate" is called only for its exception. The message goes to the
                // chat status and the draft is kept so it can be corrected.
                RedPacketCommand.Parse(text, "validate");
            }
            catch (InvalidOperationException ex)
            {
                ChatStatus = ex.Message;
                return Task.CompletedTask;
            }
        }
        var reply = RedPacketCommand.IsCommand(text) ? null : ChatReply;
        ChatDraft = "";
        ChatReply = null;
        QueueChatMessage(text, reply, new("", 0, false));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Records the server clock, drops game-room messages from the telegram source, raises reply
    /// notifications and reconciles the outbox. It then updates or inserts by id, and trims and
    /// regroups the list. A new message is inserted before the first larger positive id, and the
    /// scan stops at the first local message, so pending local messages stay after all server ones.
    /// </summary>
    public void MergeChat(CommunityChatSnapshot snapshot)
    {
        ObserveGameSignupClock(snapshot.RefreshedAtMs);
        snapshot = snapshot with
        {
            Messages = snapshot.Messages.Where(m => m.RoomType != "game" || !m.Source.Equals("telegram", StringComparison.OrdinalIgnoreCase)).ToArray()
        };
        ObserveReplyNotifications(snapshot);
        ReconcileChatOutbox(snapshot);
        var knownIds = ChatMessages.Select(item => item.Id).ToHashSet();
        foreach (var item in snapshot.Messages.OrderBy(message => message.Id))
        {
            // Already present: the message is replaced only when the record differs, so unchanged
            // messages raise no change events.
            if (!knownIds.Add(item.Id))
            {
                var existing = ChatMessages.First(m => m.Id == item.Id);
                if (item != existing) ChatMessages[ChatMessages.IndexOf(existing)] = item;
                continue;
            }
            var insert = 0;
            while (insert < ChatMessages.Count && ChatMessages[insert].Id > 0 && ChatMessages[insert].Id < item.Id) insert++;
            ChatMessages.Insert(insert, item);
        }
        while (ChatMessages.Count(m => m.Id > 0) > 80) ChatMessages.Remove(ChatMessages.First(m => m.Id > 0));
        var grouped = ChatGrouping.Apply(ChatMessages.ToArray());
        // Only positions whose grouped value differs are replaced, limiting change notifications
        // to messages whose grouping changed.
        for (var i = 0; i < grouped.Length; i++) if (grouped[i] != ChatMessages[i]) ChatMessages[i] = grouped[i];
    }

    public bool HasWorkspace => IsAuthenticated;
    public string IdentityName => Profile?.DisplayName ?? "未登录";

    public AsyncRelayCommand RefreshWalletCommand { get; }
    public AsyncRelayCommand DailyCheckInCommand { get; }
    public AsyncRelayCommand RefreshChatCommand { get; }
    public AsyncRelayCommand SendChatCommand { get; }

    /// <summary>
    /// Re-queries every data command; called when the auth, wallet or chat busy flags, the profile
    /// or the pending transfer change.
    /// </summary>
    private void RefreshDataCommands()
    {
        RefreshWalletCommand.RaiseCanExecuteChanged();
        DailyCheckInCommand.RaiseCanExecuteChanged();
        RefreshChatCommand.RaiseCanExecuteChanged();
        SendChatCommand.RaiseCanExecuteChanged();
        ExchangeCommand.RaiseCanExecuteChanged();
        PreviewTransferCommand.RaiseCanExecuteChanged();
        ConfirmTransferCommand.RaiseCanExecuteChanged();
        CancelTransferCommand.RaiseCanExecuteChanged();
        LogoutCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// A change re-announces the derived connection, workspace and identity properties and
    /// re-queries both command groups.
    /// </summary>
    public bool IsAuthenticated
    {
        get => _isAuthenticated;
        private set
        {
            if (!Set(ref _isAuthenticated, value)) return;
            OnPropertyChanged(nameof(HasWorkspace));
            OnPropertyChanged(nameof(CommunityConnectionText));
            OnPropertyChanged(nameof(IdentityName));
            RefreshCommands();
            RefreshDataCommands();
        }
    }
    public bool IsBusy { get => _isBusy; private set { if (Set(ref _isBusy, value)) RefreshCommands(); } }
    public bool IsCodeRequested { get => _isCodeRequested; private set { if (Set(ref _isCodeRequested, value)) RefreshCommands(); } }
    public bool IsTelegramPending { get => _isTelegramPending; private set { if (Set(ref _isTelegramPending, value)) RefreshCommands(); } }
    public bool IsWalletBusy { get => _isWalletBusy; private set { if (Set(ref _isWalletBusy, value)) RefreshDataCommands(); } }
    public bool IsChatBusy { get => _isChatBusy; private set { if (Set(ref _isChatBusy, value)) RefreshDataCommands(); } }
    /// <summary>
    /// The trimmed uid must parse as a positive long.
    /// </summary>
    private bool HasValidUid => long.TryParse(Uid.Trim(), out var parsed) && parsed > 0;

    /// <summary>
    /// Editing the uid drops any requested code and clears the entered one, so verification needs a
    /// new request.
    /// </summary>
    public string Uid { get => _uid; set { if (Set(ref _uid, value)) { IsCodeRequested = false; VerificationCode = ""; RefreshCommands(); } } }
    public string VerificationCode { get => _verificationCode; set { if (Set(ref _verificationCode, value)) RefreshCommands(); } }
    public string Message { get => _message; private set => Set(ref _message, value); }
    public string WalletStatus { get => _walletStatus; private set => Set(ref _walletStatus, value); }
    public string ChatStatus { get => _chatStatus; private set => Set(ref _chatStatus, value); }
    /// <summary>
    /// Cuts the stored text at 240 UTF-16 units. ChatDraftLength uses ChatMedia's count, which
    /// QueueChatMessage also checks against 240.
    /// </summary>
    public string ChatDraft { get => _chatDraft; set { if (Set(ref _chatDraft, value.Length > 240 ? value[..240] : value)) { OnPropertyChanged(nameof(ChatDraftLength)); SendChatCommand.RaiseCanExecuteChanged(); } } }
    /// <summary>
    /// When the new profile lacks Magic and the previous one with the same uid had it, the old
    /// value is kept before display names are applied for the environment. A real change updates
    /// avatar ownership and the balance, today and identity bindings. Example: uid 7 with Magic 300
    /// replaced by uid 7 without Magic keeps 300, while uid 8 without Magic stays without.
    /// </summary>
    public PortalProfile? Profile { get => _profile; private set { if (value is not null) { var magic = value.Magic ?? (_profile is { Magic: { } known } && _profile.Uid == value.Uid ? known : value.Magic); value = AccountDisplayNames.Apply(value with { Magic = magic }, Portal.AvatarEnvironment); } if (Set(ref _profile, value)) { UpdateAvatarOwner(); OnPropertyChanged(nameof(BalanceText)); OnPropertyChanged(nameof(TodayInfo)); OnPropertyChanged(nameof(IdentityName)); RefreshDataCommands(); } } }
    public string CurrentSection { get => _currentSection; private set { if (Set(ref _currentSection, value)) { OnPropertyChanged(nameof(SectionTitle)); OnPropertyChanged(nameof(SectionDescription)); } } }
    public string BalanceText => Profile?.Balance.ToString("N0") ?? "—";
    public string SectionTitle => CurrentSection switch
    {
        "Games" => "游戏大厅",
        "Watch" => "观影",
        "Resources" => "站内资源",
        "Chat" => "聊天室",
        "Wallet" => "钱包",
        "Profile" => "我的",
        _ => "首页"
    };
    public string SectionDescription => CurrentSection switch
    {
        "Games" => "牌桌、轮盘、养马与论坛玩法。牌桌、轮盘和养马状态与现有社区服务同步。",
        "Watch" => "Emby 媒体库、本地文件、播放控制、HDR 色彩、音轨字幕和续播同步。",
        "Resources" => "站内搜索、种子详情和下载器。支持 Cookie 云端恢复及 qBittorrent / Transmission。",
        "Chat" => "与 ObviRel 社区成员实时交流。消息会自动同步。",
        "Wallet" => "账户余额、每日签到和银元流水。",
        "Profile" => "社区账号、客户端会话和隐私设置。",
        _ => "社区动态、账户资产和常用入口。"
    };

    /// <summary>
    /// Restores a saved session at startup. An HTTP error is reported as not signed in or expired,
    /// a timeout as no response, and anything else with its message.
    /// </summary>
    public async Task RestoreSessionAsync()
    {
        try
        {
            var profile = await _portal.RestoreSessionAsync(showMagic: false);
            SetAuthenticated(profile);
        }
        catch (HttpRequestException)
        {
            Message = "尚未登录社区，或保存的会话已过期。";
        }
        catch (TaskCanceledException)
        {
            Message = "社区登录服务暂时无响应，请检查 Windows 网络后点击重试。";
        }
        catch (Exception ex)
        {
            Message = "恢复登录状态失败：" + ex.Message;
        }
    }

    /// <summary>
    /// Stores the parsed uid, which removes spaces and leading zeros, and shows the expiry from the
    /// server.
    /// </summary>
    private async Task RequestCodeAsync()
    {
        if (!long.TryParse(Uid.Trim(), out var parsedUid) || parsedUid <= 0)
        {
            Message = "请输入有效的 ObviRel UID。";
            return;
        }

        IsBusy = true;
        Message = "正在发送站内信验证码…";
        try
        {
            var result = await _portal.RequestCodeAsync(parsedUid.ToString());
            // Must come before IsCodeRequested = true, because a changed value in the Uid setter
            // resets that flag and the code.
            Uid = parsedUid.ToString();
            IsCodeRequested = true;
            Message = $"验证码已发送到 {result.DisplayName} 的站内信，请在 {result.ExpiresIn} 秒内完成登录。";
        }
        catch (Exception ex)
        {
            Message = ex is TaskCanceledException ? "发送验证码超时，请检查 Windows 网络后重试。" : ex.Message;
        }
        finally { IsBusy = false; }
    }

    private async Task VerifyCodeAsync()
    {
        var identity = Uid.Trim();
        var code = VerificationCode.Trim();
        if (code.Length == 0) { Message = "请输入站内信验证码。"; return; }
        IsBusy = true;
        try
        {
            var profile = await _portal.VerifyCodeAsync(identity, code);
            SetAuthenticated(profile);
            VerificationCode = "";
            Message = "登录成功。";
        }
        catch (Exception ex) { Message = ex.Message; }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Opens the bot link through the shell when one is given, then polls until confirmed, expired
    /// or cancelled. The cancellation source times out after the server's ExpiresIn clamped to
    /// 15–600 seconds (5 becomes 15, 900 becomes 600), and the cancel command can trigger it
    /// earlier. The finally always clears the pending and busy flags.
    /// </summary>
    private async Task StartTelegramAsync()
    {
        IsBusy = true;
        Message = "正在创建 Telegram 登录验证…";
        try
        {
            var challenge = await _portal.StartTelegramAsync();
            if (challenge.DeepLink is not null) Process.Start(new ProcessStartInfo(challenge.DeepLink.AbsoluteUri) { UseShellExecute = true });
            IsTelegramPending = true;
            _telegramCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(Math.Clamp(challenge.ExpiresIn, 15, 600)));
            Message = "请在 Telegram 机器人中确认登录；确认成功后本窗口会自动进入社区。";
            await PollTelegramAsync(challenge.Challenge, _telegramCancellation.Token);
        }
        catch (OperationCanceledException) { Message = "Telegram 登录已取消或已过期。"; }
        catch (Exception ex) { Message = "Telegram 登录失败：" + ex.Message; }
        finally
        {
            _telegramCancellation?.Dispose();
            _telegramCancellation = null;
            IsTelegramPending = false;
            IsBusy = false;
        }
    }

    /// <summary>
    /// Checks the status every 2 seconds. A network error is shown and polling continues, while
    /// cancellation during the delay or request throws to the caller. A confirmed status with a
    /// profile signs in; expired or cancelled ends with the server's error text or a default.
    /// </summary>
    private async Task PollTelegramAsync(string challenge, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(2), cancellationToken);
            TelegramStatus status;
            try { status = await _portal.TelegramStatusAsync(challenge, cancellationToken); }
            catch (HttpRequestException ex) { Message = "Telegram 确认仍在等待；网络暂时不可用：" + ex.Message; continue; }
            if (status.Status == "confirmed" && status.Profile is not null)
            {
                SetAuthenticated(status.Profile);
                Message = "Telegram 登录成功。";
                return;
            }
            if (status.Status is "expired" or "cancelled")
            {
                Message = status.Error.Length > 0 ? status.Error : "Telegram 登录验证已过期。";
                return;
            }
        }
        // Reached only when the loop saw cancellation, so the caller reports it as cancelled
        // instead of a normal finish.
        cancellationToken.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Clears local state after the server logout. If logout throws, the account is still marked
    /// signed out locally, and the finally clears account state on both paths.
    /// </summary>
    private async Task LogoutAsync()
    {
        IsBusy = true;
        try
        {
            await _portal.LogoutAsync();
            ClearCommunityPresentation();
            StopChatPolling();
            IsAuthenticated = false;
            Profile = null;
            WalletEntries.Clear();
            ChatMessages.Clear();
            IsCodeRequested = false;
            VerificationCode = "";
            Message = "已安全退出社区账号。";
        }
        catch (Exception ex)
        {
            ClearCommunityPresentation();
            Message = "退出时清理本机会话失败：" + ex.Message;
            IsAuthenticated = false;
            Profile = null;
        }
        finally { ClearCommunityPresentation(); IsBusy = false; }
    }

    private void SetAuthenticated(PortalProfile profile)
    {
        // Per-account chat, wallet and lottery state is cleared only when the uid changes, so
        // signing in again as the same account keeps it.
        if (Profile?.Uid != profile.Uid) ClearCommunityPresentation();
        Profile = profile;
        IsAuthenticated = true;
        CurrentSection = "Home";
        RefreshCommands();
        _ = RefreshWalletDataAsync();
        // Starts only if the chat is also visible and in the foreground.
        StartChatPolling();
    }

    public event Action? SettingsRequested;

    /// <summary>
    /// Profile never becomes the current section: it refreshes the connection summary and raises
    /// SettingsRequested instead. Unknown section names are ignored.
    /// </summary>
    private void Navigate(string? section)
    {
        if (!IsAuthenticated) return;
        if (section == "Profile")
        {
            RefreshConnectionDisplay();
            SettingsRequested?.Invoke();
            return;
        }
        if (section is "Home" or "Chat" or "Games" or "Watch" or "Resources" or "Wallet" or "Profile")
        {
            CurrentSection = section;
            if (IsAuthenticated)
                StartChatPolling();
            if (section == "Wallet") _ = RefreshWalletDataAsync();
            if (section == "Profile") RefreshConnectionDisplay();
        }
    }

    private void RefreshCommands()
    {
        RequestCodeCommand.RaiseCanExecuteChanged();
        VerifyCodeCommand.RaiseCanExecuteChanged();
        StartTelegramCommand.RaiseCanExecuteChanged();
        CancelTelegramCommand.RaiseCanExecuteChanged();
        LogoutCommand.RaiseCanExecuteChanged();
        NavigateCommand.RaiseCanExecuteChanged();
    }

    /// <summary>
    /// Returns false and raises nothing when the value is equal by default equality; callers use
    /// the return value to skip follow-up updates.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string? property = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(property);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? property = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }

    public PortalTodayInfo TodayInfo => Profile?.TodayInfo ?? new();
    public string CommunityConnectionText => IsAuthenticated ? "● 已连接" : "请登录";
    public string CommunityPreview
    {
        get
        {
            var latest = ChatMessages.LastOrDefault(IsChatMessageVisible);
            return latest is null ? (IsAuthenticated ? "正在同步社区动态…" : "登录社区后查看最新消息") : latest.Nickname + "：" + latest.Text;
        }
    }
    public bool ShowGamePush
    {
        get => _showGamePush;
        set
        {
            if (_showGamePush == value) return;
            if (!App.IsOfflineChatInspection) LocalPreferences.Save(GamePushPreference, value);
            Set(ref _showGamePush, value);
            _visibleChatMessages?.Refresh();
            OnPropertyChanged(nameof(CommunityPreview));
        }
    }
    /// <summary>
    /// Created lazily over ChatMessages. ShowGamePush calls Refresh because the filter reads it.
    /// </summary>
    public ICollectionView VisibleChatMessages => _visibleChatMessages ??= new ListCollectionView(ChatMessages) { Filter = item => item is CommunityChatMessage message && IsChatMessageVisible(message) };
    private bool IsChatMessageVisible(CommunityChatMessage message) => ShowGamePush || !IsGamePush(message);
    /// <summary>
    /// A message counts as a game notice when it has the signup kind or signup data. An assistant
    /// lobby message also counts when its text matches the signup announcement pattern with a #
    /// round number.
    /// </summary>
    private static bool IsGamePush(CommunityChatMessage message)
    {
        if (message.Kind == "game_signup_notice" || message.GameSignup is not null) return true;
        return message.IsAssistant && message.RoomType == "lobby"
            && System.Text.RegularExpressions.Regex.IsMatch(message.Text, "^(炸金花|梭哈|十点半|德州扑克|玩家养马赛) #[0-9]+ 开放报名(?:[，。！!]|$)");
    }

    /// <summary>
    /// Estimates server time as the last server timestamp plus monotonic milliseconds elapsed since
    /// it arrived, or the local clock before any timestamp. Example: server 1 000 000 received at
    /// TickCount64 50 000, read at 53 000, gives 1 003 000.
    /// </summary>
    public long GameSignupNow => _signupServerTime <= 0 ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : _signupServerTime + Math.Max(0, Environment.TickCount64 - _signupClock);
    private long _signupServerTime, _signupClock;
    private void ObserveGameSignupClock(long serverTime)
    {
        if (serverTime > 0)
        {
            _signupServerTime = serverTime;
            _signupClock = Environment.TickCount64;
        }
    }
    internal event Func<GameSignupNotice, Task>? GameSignupRequested;
    internal Task OpenGameSignupAsync(GameSignupNotice notice)
        => IsAuthenticated && !notice.Expired(GameSignupNow) && GameSignupRequested is { } callback ? callback(notice) : Task.CompletedTask;

    public event Action<long>? LotteryRequested;
    public void OpenLottery(long id = 0) => LotteryRequested?.Invoke(id);
    private LotterySession? _lottery;
    private long _lotteryUid;
    private string _lotteryCookie = "";
    /// <summary>
    /// Recreated, after resetting the old one, whenever the uid or session identity changes. The
    /// validity callback captures both at creation, so an old session reports itself invalid after
    /// a switch.
    /// </summary>
    public LotterySession Lottery
    {
        get
        {
            var uid = Profile?.Uid ?? 0;
            var cookie = Portal.SessionIdentity;
            if (_lottery is null || uid != _lotteryUid || cookie != _lotteryCookie)
            {
                _lottery?.Reset();
                _lotteryUid = uid;
                _lotteryCookie = cookie;
                _lottery = new(Portal, uid, () => IsAuthenticated && Profile?.Uid == uid && Portal.SessionIdentity == cookie, null);
            }
            return _lottery;
        }
    }

    /// <summary>
    /// Uses the informational version without the build metadata after "+", or a fixed label when
    /// the attribute is absent.
    /// </summary>
    public string ClientVersion => "ObviRel 社区 " + (typeof(MainViewModel).Assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "Windows");
    public int ChatDraftLength => ChatMedia.CharacterCount(ChatDraft);
    private string _chatRequestKey = "", _chatRequestText = "";
    private long _chatRequestReply = -1;
    private string _savedEmbyStatus = "未连接";
    private string _siteConnectionStatus = "未配置", _downloaderConnectionStatus = "未配置";
    public string SavedEmbyStatus => _savedEmbyStatus;
    public string SiteConnectionStatus => _siteConnectionStatus;
    public string DownloaderConnectionStatus => _downloaderConnectionStatus;
    /// <summary>
    /// Builds summaries from stored credentials and downloader settings; only the saved media
    /// server's host is shown. Any failure sets all three to one error text, and notifications are
    /// raised on both paths.
    /// </summary>
    private void RefreshConnectionDisplay()
    {
        try
        {
            var embyJson = new WindowsCredentialStore("PelleNor/EmbySession").Read();
            var emby = string.IsNullOrEmpty(embyJson) ? null : System.Text.Json.JsonSerializer.Deserialize<EmbySession>(embyJson);
            _savedEmbyStatus = emby is null ? "未连接" : $"已保存 · {new Uri(emby.ServerUrl).Host}";
            _siteConnectionStatus = string.IsNullOrEmpty(new WindowsCredentialStore("PelleNor/SiteCookie").Read()) ? "未配置" : "Cookie 已配置";
            _downloaderConnectionStatus = new DownloaderStore().Load().Count + " 个下载器";
        }
        catch (Exception) { _savedEmbyStatus = _siteConnectionStatus = _downloaderConnectionStatus = "配置读取失败，请进入对应页面检查"; }
        OnPropertyChanged(nameof(SavedEmbyStatus));
        OnPropertyChanged(nameof(SiteConnectionStatus));
        OnPropertyChanged(nameof(DownloaderConnectionStatus));
    }
    /// <summary>
    /// Resets everything tied to the signed-in account, including reply tracking, so a new account
    /// starts with no carried-over chat, outbox, drafts or pending transfer.
    /// </summary>
    private void ClearCommunityPresentation()
    {
        _replyUid = 0; _replyCursor = 0; _replyInitialized = false; _knownSelfMessages.Clear();
        _lottery?.Reset();
        _lottery = null;
        StopChatPolling();
        _chatOutbox.Clear();
        _chatReceipts.Clear();
        _chatDropKeys.Clear();
        // A notice or sync line of the previous account gives way to the opening text.
        ChatStatus = _chatSyncLine = ChatOpeningLine;
        WalletEntries.Clear();
        ChatMessages.Clear();
        ChatReply = null;
        ChatDraft = "";
        PendingTransfer = null;
        _chatRequestKey = "";
    }
    /// <summary>
    /// Returns the same key while text and reply target stay the same. It makes a fresh one when
    /// either changes or after the key is cleared.
    /// </summary>
    private string ChatRequestKey(string text, long reply)
    {
        if (_chatRequestKey.Length == 0 || text != _chatRequestText || reply != _chatRequestReply)
        {
            _chatRequestText = text;
            _chatRequestReply = reply;
            _chatRequestKey = "windows_" + Guid.NewGuid().ToString("N");
        }
        return _chatRequestKey;
    }

    private long _replyUid, _replyCursor;
    private bool _replyInitialized;
    private readonly HashSet<long> _knownSelfMessages = [];
    public event Action<CommunityChatMessage>? ReplyNotification;
    /// <summary>
    /// Records own message ids and raises ReplyNotification for other users' messages beyond the
    /// cursor that reply to the user. The server's flag is used when present, otherwise the
    /// replied-to id is looked up among known own ids. The first snapshot after an account change
    /// only advances the cursor, so earlier replies don't notify. The cursor is saved per uid.
    /// </summary>
    private void ObserveReplyNotifications(CommunityChatSnapshot snapshot)
    {
        var uid = Profile?.Uid ?? 0;
        if (uid <= 0) return;
        if (uid != _replyUid)
        {
            _replyUid = uid;
            _knownSelfMessages.Clear();
            _replyInitialized = false;
            _replyCursor = LocalPreferences.Read("chat.reply.cursor." + uid, 0L);
        }
        foreach (var message in snapshot.Messages.Concat(ChatMessages).Where(m => m.IsSelf && m.Id > 0)) _knownSelfMessages.Add(message.Id);
        // The cursor moves to the larger of the snapshot's last id and its highest message id.
        var newestVisible = Math.Max(snapshot.LastMessageId, snapshot.Messages.Select(m => m.Id).DefaultIfEmpty(0).Max());
        if (_replyInitialized)
            foreach (var message in snapshot.Messages.Where(m => m.Id > _replyCursor && !m.IsSelf))
                if (message.ReplyIsSelf ?? (message.ReplyId > 0 && _knownSelfMessages.Contains(message.ReplyId)))
                    ReplyNotification?.Invoke(message);
        _replyCursor = Math.Max(_replyCursor, newestVisible);
        _replyInitialized = true;
        LocalPreferences.Save("chat.reply.cursor." + uid, _replyCursor);
    }
    /// <summary>
    /// Cancels Telegram and chat polling, stops the avatar timer and disposes the portal client
    /// passed to the constructor.
    /// </summary>
    public void Dispose()
    {
        _telegramCancellation?.Cancel();
        StopChatPolling();
        _avatarTimer.Stop();
        _portal.Dispose();
    }
}
