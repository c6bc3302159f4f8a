/*
 * The state of the watch view that its other pieces share but none of them declares: the session
 * and cloud account it works for, the generation counters and cancellation sources that let a
 * newer request drop an older one's result, the detail, hybrid, home-preview and installation
 * state, the player's playback, picture-in-picture, overlay and drop state, and the lowered
 * request records that the guard helpers of WatchView.Guards.cs take.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelleNor.Models;
using PelleNor.Playback;
using PelleNor.Services;
using PelleNor.ViewModels;

namespace PelleNor.Views;

public sealed partial class WatchView
{
    // Connection and cloud account.
    private EmbySession? _session;
    /// <summary>
    /// The signed-in portal model the view works for, taken from the DataContext it inherits from
    /// the main window.
    /// </summary>
    private MainViewModel? _cloudModel => DataContext as MainViewModel;
    private EmbyCloudConfig? _cloudConfig;
    private long _autoCloudUid, _autoCloudDoneUid, _cloudSuppressedUid;
    private DateTime _cloudRetryAfter = DateTime.MinValue;
    private CancellationTokenSource? _autoCloudRequest, _manualConnection;
    private Task? _restoreTask;
    private bool _loaded;
    private MainViewModel? _layoutModel;
    private LibraryOrderSync? _layoutSync;
    private CancellationTokenSource? _layoutLifetime;
    private long _layoutUid;
    private DateTime _layoutDue = DateTime.MinValue;

    // External servers.
    private EmbyServerFeed? _mainEmbyFeed;
    private CancellationTokenSource? _multiRefresh;
    private DateTimeOffset _multiDue;
    private long _multiOwner;
    private EmbyShelf? _multiLibrary;
    private int _multiPage;
    private bool _multiHasMore;
    private EmbySession? _builtInSession;
    private string? _returnEmbyServer, _detailEmbyServer;

    // Hybrid, shared and directory catalogs.
    private EmbyHybridCatalog? _hybrid;
    private CancellationTokenSource? _hybridLifetime, _hybridPersonalRequest;
    private bool _hybridInspection, _hybridPresentation;
    private int _hybridSeasonGeneration;
    private EmbyCatalog? _publicDirectoryDetail;
    private EmbySharedCatalog? _sharedCatalog;
    private EmbySession? _directorySession;
    private IReadOnlyList<EmbyItem>? _preparedSource;
    /// <summary>
    /// The virtual shelf of works recognised from episode files; also the id LibraryOrderSync keeps
    /// for it on this machine.
    /// </summary>
    private const string ClassifiedLibraryId = LibraryOrderSync.ClassifiedLocal;

    // Browse and detail generations and requests.
    private int _browseGeneration, _searchGeneration, _filterGeneration, _directoryGeneration, _homeGeneration;
    private int _detailGeneration, _detailArtworkGeneration, _detailSeason, _episodeSegment;
    private double _episodeHorizontalOffset;
    private CancellationTokenSource? _searchRequest, _homeRequest, _detailRequest, _detailArtworkRequest, _watchRefresh;
    private EmbyItem? _detailItem;
    private bool _showingEpisodes, _showMultiResumeGrid, _refreshingHome, _manualRefreshPending;
    private bool _browserEdge, _libraryChromeHidden, _libraryChromeQueued;
    private Point _posterDragStart;
    private Window? _refreshWindow;
    private DateTimeOffset _watchQuietUntil;

    // Home hero and preview.
    private int _heroCount;
    private EmbySession? _heroSession, _homePreviewSession;
    private BitmapSource? _currentHeroImage;
    private WatchArtworkCache? _artworkCache;
    private CancellationTokenSource? _homePreviewRequest;
    private DateTimeOffset _homePreviewDue;
    private IReadOnlyList<EmbyItem>? _homePreviewRecent;

    // Directory installation window and indicator.
    private Window? _installationWindow;
    private DirectoryInstallationProgress? _installationStatus;
    private TextBlock? _installationPhase, _installationCount;
    private ProgressBar? _installationProgress;
    private Button? _installationRetry, _installationClose, _installationIndicator;
    private EmbyHybridCatalog? _installationOwner;
    private EmbyDirectoryCoordinator? _installationDirectory;
    private bool _installationPresented;

    // Playback.
    private EmbyPlayback? _playback;
    private EmbyItem? _playingEmbyItem;
    private bool _isLocalPlayback, _isIso, _preparingPlayback, _reportStarted, _reportInProgress;
    private bool _seeking, _polling, _suppressTrackSelection, _playerFullscreen, _playerMenuOpen, _settingsCardOpen;
    private DateTime? _sleepDeadline;
    private ContextMenu? _activePlayerMenu;
    private Popup? _volumePopup;
    private Window? _playerOverlay, _overlayOwner;
    private MediaRelay? _mediaRelay;
    private RemoteBluray? _remoteDisc;
    private CancellationTokenSource? _recovery;
    private bool _backgroundPaused;
    private double _backgroundPosition;
    private long _playGeneration;
    private long _feedbackExpires;
    private bool _diagnosticNoReports;
    private object? _diagnosticVariant;
    private readonly ScaleTransform _throughputScale = new();

    // Picture in picture.
    private Window? _pipWindow;
    private Grid? _pipSurface;
    private StackPanel? _pipControls;
    private Button? _pipNext;
    private Controls.AppIcon? _pipPlayIcon;
    private TextBlock? _pipTime;
    private Slider? _pipTimeline;
    private bool _pipSeeking, _closingPip;

    // Watch drops.
    private Button? _dropButton;
    private bool _dropClaiming;
    private long _dropExpires, _lastRewardDiagnostic;
    private int _dropIndex;
    private WatchSilverDropClock? _watchClock;
    private double _lastWatchPosition;

    // Resume tracking.
    private EmbySession? _resumePlaybackSession, _resumeReadSession;
    private long _resumePlaybackOwner, _resumePlayedAt, _lastQueuedPosition, _lastQueuedAt, _resumeReadOwner;
    private MpvSnapshot? _lastResumeFrame;
    private Task<IReadOnlyList<EmbyItem>>? _resumeRead;

    private record struct DetailRequest(CancellationToken token, int generation, int detail, EmbySession? session);
    private record struct HomeMenuState(ContextMenu menu);
    private record struct PlayerOperation(long generation, CancellationTokenSource cancel);
    private record struct CloudRequest(EmbySession? session, long uid, CancellationToken token);
}
