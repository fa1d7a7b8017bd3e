/*
 * Holds the state that the other parts of the MainWindow partial class share. The `readonly`
 * fields are service objects and collections that must be assigned during construction and are
 * never reassigned afterwards. The other fields carry state that changes over time, grouped
 * roughly by area: hosting, viewing, recording and preview, camera, microphone, meetings and
 * presenting, and updates. Maps that can be touched from more than one thread use
 * `ConcurrentDictionary`, and single cross-thread flags are marked `volatile`.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MessagePack;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using BelneTor.Client.Services;
using BelneTor.Client.Services.Nat;
using BelneTor.Client.Services.Studio;
using BelneTor.Core;
using BelneTor.Core.Abstractions;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;
using BelneTor.Core.Services;
using BelneTor.Core.Updates;
using BelneTor.Network;

namespace BelneTor.Client.Views;

public partial class MainWindow : Window
{
    private readonly SignalingClient _signaling;
    private readonly PeerListener _listener;
    private readonly EmbeddedServer _embeddedServer;
    private readonly AppSettings _settings;
    private string _localDeviceId;
    private readonly ObservableCollection<string> _logItems;
    /// <summary>
    /// Keyed by a string. As a `ConcurrentDictionary`, entries can be added or removed from any
    /// thread without an outer lock, and enumerating it does not throw if it changes meanwhile.
    /// </summary>
    private readonly ConcurrentDictionary<string, RemoteSession> _hostSessions;
    private readonly RemoteCursorPresenter _remoteCursors;
    /// <summary>
    /// Marked `volatile` so a read on another thread sees the latest assigned value. A read
    /// followed by a write is still not atomic.
    /// </summary>
    private volatile ConnectionPermissions _hostPermissions;
    private readonly FileTransferService _fileTransfer;
    private readonly ConcurrentDictionary<string, FileTransferWindow> _transferWindows;
    private readonly ClipboardService _clipboardService;
    private readonly SessionHistoryService _sessionHistory;
    private readonly ConnectionRateLimiter _rateLimiter;
    private readonly AuditLogger _auditLogger;
    private readonly PendingSessionApprovals _pendingApprovals;
    private readonly PeerAdmissionGate _peerGate;
    private readonly DeviceSecretStore _deviceSecrets;
    /// <summary>
    /// Unlike the `readonly` store on the line above, this byte array can be replaced after
    /// construction.
    /// </summary>
    private byte[] _deviceSecret;
    private readonly PeerConnector _peerConnector;
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _hostRelayWaits;
    private UpnpPortMapper _upnp;
    private CancellationTokenSource _networkChangeDebounce;
    private int _reconnectLoopActive;
    /// <summary>
    /// A volatile flag, so background loops and callbacks see the change as soon as it is set on
    /// another thread.
    /// </summary>
    private volatile bool _shuttingDown;
    private readonly DeviceManagerService _deviceManager;
    private readonly FeatureGate _featureGate;
    private readonly LicenseClient _licenseClient;
    private ScreenBroadcaster _broadcaster;
    private AudioBroadcaster _audioBroadcaster;
    private AudioPlayer _audioPlayer;
    private bool _audioEnabled;
    private RemoteSession _viewerSession;
    private IReadOnlyList<MonitorInfo> _monitors;
    private SessionControlWindow _sessionControlWindow;
    private DispatcherTimer _sessionTimeoutTimer;
    private DispatcherTimer _statsTimer;
    private readonly ConnectionStatsService _connectionStats;
    private SessionRecorder _recorder;
    private DateTime _lastActivityUtc;
    private PageType _currentPage;
    private string _settingsTab;
    private bool _saving;
    private bool _outputSettingsLoading;
    private ScreenRecordingSession _recSession;
    private RecordingAudioCapture _recAudio;
    private readonly CursorCompositor _cursorCompositor;
    private volatile bool _cursorInRecording;
    private Task _recStopTask;
    private string _recIntermediatePath;
    private string _recFinalPath;
    private bool _recUsesFfmpeg;
    private bool _recBusy;
    private bool _closingAfterRecording;
    private CancellationTokenSource _previewCts;
    private Task _previewTask;
    private int _previewPending;
    private DispatcherTimer _recUiTimer;
    private RecordingOverlayWindow _recOverlay;
    private WriteableBitmap _recPreviewBitmap;
    private bool _isRecording;
    private List<WindowEnumerator.WindowInfo> _windowList;
    private string _overlayLogoPath;
    private bool _recControlsWired;
    private const int MaxOverlayTextLength = 200;
    /// <summary>
    /// 20971520 bytes is 20 × 1024 × 1024, which is 20 MiB.
    /// </summary>
    private const long MaxLogoBytes = 20971520L;
    private bool _videoOptionsLoading;
    private Bitmap _previewLogoBitmap;
    private string _previewLogoLoadedPath;
    /// <summary>
    /// This field is `readonly`, so it keeps the same object for the window's whole lifetime. Every
    /// `lock` taken on it therefore guards the same monitor.
    /// </summary>
    private readonly object _audioPlayerLock;
    /// <summary>
    /// Both flags are volatile, so a value set on an audio or capture thread is visible to the UI
    /// thread without a lock.
    /// </summary>
    private volatile bool _audioPlaybackFailed;
    private volatile bool _loopbackAudioWarned;
    private long _playStatsWindowStart;
    private int _playStatsPackets;
    private int _playStatsWindows;
    private bool _revertingMonitorSelection;
    private string _connectedServerUrl;
    private bool _testModeActive;
    private CancellationTokenSource _copyFeedbackCts;
    private CameraCapture _camera;
    private CameraFrameDecoder _selfCameraDecoder;
    private Bitmap _selfCameraBitmap;
    private RemoteViewerWindow _viewerWindow;
    private IReadOnlyList<CameraDevice> _cameraDevices;
    private bool _cameraDevicesLoaded;
    private bool _cameraDevicesLoading;
    private bool _cameraBusy;
    private bool _populatingCameraCombo;
    private readonly ConcurrentDictionary<string, CameraFrameDecoder> _hostCameraDecoders;
    /// <summary>
    /// This field and the next one are a plain `Dictionary` and `HashSet`, unlike the concurrent
    /// maps around them. Any access to them from more than one thread needs outside
    /// synchronization.
    /// </summary>
    private readonly Dictionary<string, CameraPeerWindow> _cameraPeerWindows;
    private readonly HashSet<string> _cameraPeerWindowsClosedByUser;
    private MicrophoneCapture _mic;
    private bool _micBusy;
    private bool _micDevicesLoaded;
    private bool _populatingMicCombo;
    private List<(int DeviceNumber, string Name)> _micDevices;
    /// <summary>
    /// Keyed by the session object itself rather than by an id string, unlike most of the other
    /// per-peer maps.
    /// </summary>
    private readonly ConcurrentDictionary<RemoteSession, string> _remoteMicsOn;
    // Son UI güncellemesinden beri gelen en yüksek mikrofon seviyesi
    private float _micLevelPeak;
    private int _micLevelPostPending;
    /// <summary>
    /// Holds one player per remote session. Entries are added and removed through the concurrent
    /// API, so lookups never see a half-updated map.
    /// </summary>
    private readonly ConcurrentDictionary<RemoteSession, AudioPlayer> _micPlayers;
    private StudioController _studio;
    private bool _closingAfterStudio;
    private AccountLinkWindow _accountLinkWindow;
    private bool _accountRequiredShown;
    private const string PresenterBroadcastKey = "host";
    /// <summary>New sessions and meetings start fully open; the host narrows them later.</summary>
    private const ConnectionPermissions FullPermissions = ConnectionPermissions.All;
    private readonly SpeakerRegistry _speakers;
    private SpeakerOverlayWindow _speakerOverlay;
    private readonly Speaker _selfSpeaker;
    private MeetingWindow _meetingWindow;
    private bool _populatingSpeakerCombo;
    private readonly PresenterHandover _handover;
    private PresentationViewWindow _presentationView;
    private DispatcherTimer _offerTimer;
    private string _viewerTargetId;
    private ScreenBroadcaster _presentBroadcaster;
    private PresentingBarWindow _presentingBar;
    private ConfirmDialog _presentOfferDialog;
    private long _presentConsentUntil;
    private string _viewerPresenterName;
    /// <summary>
    /// A `ConcurrentDictionary` with a one-byte value. The base library has no concurrent hash set,
    /// and the keys are what this map holds.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _mutedForAll;
    /// <summary>
    /// Not `readonly`, so the whole set can be swapped for a new instance rather than edited in
    /// place.
    /// </summary>
    private HashSet<string> _rosterIds;
    private bool _selfMutedForAll;
    /// <summary>
    /// Keyed by string, in contrast to the session-keyed microphone players at `_micPlayers`.
    /// </summary>
    private readonly ConcurrentDictionary<string, AudioPlayer> _relayPlayers;
    private UpdateClient _updateClient;
    private CancellationTokenSource _updateCts;
    private UpdateOffer _updateOffer;
    private string _updateDeferredVersion;
    /// <summary>
    /// A volatile flag, so a value set when an update offer arrives on a background task is seen by
    /// the UI thread.
    /// </summary>
    private volatile bool _updateMandatory;
    private bool _updateBusy;
}
