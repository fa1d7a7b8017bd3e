using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using BelneTor.Client.Services;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;
using BelneTor.Core.Services;
using BelneTor.Input;

namespace BelneTor.Client.Views;

public partial class MainWindow
{
    /// <summary>
    /// Lets the user mute or unmute a participant <b>on this computer</b>.
    /// The audio stream is not touched; nothing is sent to the other side.
    /// </summary>
    private Speaker AddSpeaker(RemoteSession session, string? deviceIdText, string name)
    {
        var speaker = _speakers.Add(session, deviceIdText, name);

        // When the participant leaves, its row does not stay in the panel.
        session.Closed += () => _speakers.Remove(session);

        // Last logged mute state. Volume or silence changes raise AudioChanged too, and they must
        // not add log lines.
        var wasMuted = false;
        speaker.AudioChanged += () =>
        {
            // The player may not exist yet. Changes made before it appears are not applied here.
            if (_micPlayers.TryGetValue(session, out var player) && player is not null)
            {
                player.Silenced = speaker.Silenced;
                player.Volume = speaker.Volume;
            }

            if (speaker.Muted == wasMuted) { return; }
            wasMuted = speaker.Muted;
            AddLog(wasMuted
                ? $"[Ses] {speaker.Name} sessize alındı (yalnızca bu bilgisayarda; karşı tarafa bildirilmez)"
                : $"[Ses] {speaker.Name} sesi açıldı");
        };
        return speaker;
    }

    /// <summary>A participant's in-app name, or else its device number.</summary>
    private string ParticipantName(string peerId) =>
        _hostSessions.TryGetValue(peerId, out var s) && _speakers.Find(s) is { } sp
            ? sp.Name
            : FormatDeviceId(peerId);

    // ---- On-screen panel ------------------------------------------------------

    /// <summary>Opens the speaker panel as a window separate from the main window.</summary>
    private void EnsureSpeakerOverlay()
    {
        // Do nothing when the indicator is off or the panel is already open.
        if (SpeakersOff || _speakerOverlay is not null) { return; }
        _speakerOverlay = new SpeakerOverlayWindow(_speakers, SpeakersRight);
        _speakerOverlay.Show();
    }

    /// <summary>Closes the speaker panel.</summary>
    private void CloseSpeakerOverlay()
    {
        // Safe to call when no overlay is open. The field is cleared either way.
        _speakerOverlay?.Close();
        _speakerOverlay = null;
    }

    private void InitSpeakerIndicatorCombo()
    {
        // Setting SelectedIndex raises SelectionChanged. The flag stops the handler from saving
        // the value it just loaded.
        _populatingSpeakerCombo = true;
        // Unknown or missing settings fall back to the left corner.
        SpeakerIndicatorCombo.SelectedIndex = _settings.SpeakerIndicator switch
        {
            "right" => 1,
            "off"   => 2,
            _        => 0,
        };
        _populatingSpeakerCombo = false;
    }

    private void SpeakerIndicatorCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_populatingSpeakerCombo) { return; }

        var mode = SpeakerIndicatorCombo.SelectedIndex switch
        {
            1 => "right",
            2 => "off",
            _ => "left",
        };
        // Reselecting the current mode neither saves nor logs.
        if (mode == _settings.SpeakerIndicator) { return; }

        _settings.SpeakerIndicator = mode;
        _settings.Save();

        // Turning the indicator off wins. Otherwise an open overlay only moves, and a closed one
        // opens only while participants are connected.
        if (SpeakersOff) { CloseSpeakerOverlay(); }
        else if (_speakerOverlay is not null) { _speakerOverlay.SetCorner(SpeakersRight); }
        else if (!_hostSessions.IsEmpty) { EnsureSpeakerOverlay(); }

        // The active call window shares the same indicator.
        var viewerWin = _viewerWindow;
        if (viewerWin is not null)
        {
            if (SpeakersOff) { viewerWin.DetachSpeakers(); }
            else { viewerWin.AttachSpeakers(_speakers, SpeakersRight); }
        }

        AddLog(mode switch
        {
            "off"   => "Konuşan göstergesi kapatıldı",
            "right" => "Konuşan göstergesi sağ alt köşede",
            _        => "Konuşan göstergesi sol alt köşede",
        });
    }

    private async Task SendPeerProfileQuietlyAsync(RemoteSession session)
    {
        try
        {
            // The name is sanitized before sending. The 5 s limit keeps a stalled connection from
            // hanging the caller.
            await session.SendPeerProfileAsync(DisplayNameSanitizer.Sanitize(_settings.DeviceName))
                .WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
            or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            // If it cannot be sent, the panel keeps the device number; this is not a fatal error.
        }
    }

    /// <summary>
    /// Returns false when sending failed or timed out, so callers can roll back local state.
    /// </summary>
    private static async Task<bool> SendPresenterQuietlyAsync(RemoteSession session, PresenterMessage message)
    {
        try
        {
            await session.SendPresenterAsync(message).WaitAsync(TimeSpan.FromSeconds(5));
            return true;
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
            or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            // If the connection dropped, the other side could not have started presenting anyway.
            return false;
        }
    }

    // ---- Presenter handover: host ----------------------------------------------

    private void WireHostPresenter(RemoteSession session, string peerId)
    {
        session.PresenterReceived += msg => Dispatcher.UIThread.Post(() => OnHostPresenterMessage(session, peerId, msg));

        // The presenter's screen goes out on the broadcast; at most one local draw waits in the queue.
        var presentQueued = 0;
        session.ScreenUpdated += screen =>
        {
            // Frames reach the broadcaster only while this session is the accepted presenter.
            // Otherwise ordinary screen updates would leak into the meeting.
            if (!session.ReverseScreen) { return; }
            _broadcaster?.RelayFrame(screen);
            // Several frames can arrive before the UI thread runs. Each one is still relayed to
            // everyone above, but only one local draw is queued at a time. Frames that arrive
            // while a draw is pending are skipped for the local view only, and the queued draw
            // shows the frame it captured.
            if (Interlocked.Exchange(ref presentQueued, 1) == 1) { return; }
            Dispatcher.UIThread.Post(() =>
            {
                // Reset before drawing, not after, so a frame that arrives during Present can
                // queue the next draw instead of being lost.
                Volatile.Write(ref presentQueued, 0);
                _presentationView?.Present(screen);
            });
        };
    }

    /// <summary>
    /// A participant joining while someone else is presenting learns who presents.
    /// </summary>
    private void JoinMeetingInProgress(RemoteSession session)
    {
        UpdatePresenterUi();
        BroadcastRoster();
        if (_handover.Presenter is { } presenterId)
        {
            // Someone joining mid-presentation is held view-only, like everyone else in
            // StartRelayAsync.
            session.InputSuspended = true;
            _ = SendPresenterQuietlyAsync(session, new PresenterMessage
            {
                Action = PresenterAction.Changed,
                PresenterDeviceId = presenterId,
                PresenterName = ParticipantName(presenterId),
            });
        }
    }

    private async void OfferPresentation(string peerId)
    {
        if (_testModeActive)
        {
            AddLog("[Sunum] Test modunda sunum devredilemez");
            return;
        }
        // Nothing is sent when the peer is not connected or the handover refuses the offer.
        if (!_hostSessions.TryGetValue(peerId, out var session) || !_handover.TryOffer(peerId, NowMs)) { return; }

        UpdatePresenterUi();
        EnsureOfferTimer();
        AddLog($"[Sunum] {ParticipantName(peerId)} kişisine sunum teklif edildi; onayı bekleniyor");

        // If the offer never reached the participant, withdraw it at once rather than showing it
        // as pending until it expires.
        if (!await SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Offer }))
        {
            _handover.Decline(peerId);
            UpdatePresenterUi();
        }
    }

    private void EnsureOfferTimer()
    {
        // Only one timer exists. It stops itself once no offers are pending and is recreated by
        // the next offer.
        if (_offerTimer is not null) { return; }
        _offerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _offerTimer.Tick += (_, _) =>
        {
            // Expired offers are logged once, when they are removed.
            foreach (var expired in _handover.ExpireOffers(NowMs))
            {
                AddLog($"[Sunum] {ParticipantName(expired)} sunum teklifine yanıt vermedi");
            }
            UpdatePresenterUi();

            // With no offers pending there is no need to keep the timer running.
            if (_handover.Offered(NowMs).Count == 0)
            {
                _offerTimer?.Stop();
                _offerTimer = null;
            }
        };
        _offerTimer.Start();
    }

    private void UpdatePresenterUi()
    {
        _sessionControlWindow?.SetPresenterState(_handover.Presenter, _handover.Offered(NowMs));
    }

    private void OnHostPresenterMessage(RemoteSession session, string peerId, PresenterMessage msg)
    {
        // A peer that reconnects gets a new session under the same id. Messages still arriving
        // from the replaced session are dropped so they cannot change the handover.
        if (!_hostSessions.TryGetValue(peerId, out var current) || !ReferenceEquals(current, session)) { return; }

        var name = ParticipantName(peerId);
        switch (msg.Action)
        {
            // An Accept counts only if the handover still has a live offer for this peer. A late
            // or unrequested Accept falls through to the next case.
            case PresenterAction.Accept when _handover.TryAccept(peerId, NowMs):
                _ = StartRelayAsync(session, peerId, name);
                break;
            case PresenterAction.Accept:
                AddLog($"[Sunum] {name} kişisinden istenmemiş ya da süresi geçmiş bir sunum onayı geldi; yok sayıldı");
                // Stop is sent so a participant who accepted too late does not keep waiting to
                // present. Its consent is cleared when the Stop arrives.
                _ = SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Stop });
                break;
            case PresenterAction.Decline:
                // Logged only if an offer was still live, so late declines stay quiet.
                if (_handover.HasOffer(peerId, NowMs)) { AddLog($"[Sunum] {name} sunumu kabul etmedi"); }
                _handover.Decline(peerId);
                break;
            case PresenterAction.Stop when _handover.Presenter == peerId:
                // The presenter stopped on its own, so it is not sent a Stop back.
                _ = EndRelayAsync($"{name} sunumu bitirdi", notifyPresenter: false);
                break;
            // A Stop from someone who is not presenting withdraws any pending offer to them.
            case PresenterAction.Stop:
                _handover.Decline(peerId);
                break;
        }
        UpdatePresenterUi();
    }

    /// <summary>Starts the mode that relays the presenter's screen to everyone.</summary>
    private async Task StartRelayAsync(RemoteSession presenter, string peerId, string name)
    {
        var broadcaster = _broadcaster;
        if (broadcaster is null)
        {
            // Without a broadcaster nothing can be relayed, so the accepted handover is ended
            // instead of left in place.
            _handover.End();
            return;
        }

        // The presenter's screen is received from this session in the reverse direction.
        presenter.ReverseScreen = true;
        // No one's own machine, the presenter's included, is controlled any more.
        foreach (var session in _hostSessions.Values) { session.InputSuspended = true; }
        _remoteCursors.HideAll();

        // The presenter is taken off the broadcast so it does not get its own screen back; the
        // broadcast relays the presenter's screen.
        broadcaster.RemoveClient(peerId);
        // The relay must be running before the view opens and everyone is told who presents.
        await broadcaster.BeginRelayAsync();

        _presentationView = new PresentationViewWindow(name, _speakers, SpeakersRight);
        // A host revoke tells the presenter. A presenter's own Stop does not need to.
        _presentationView.RevokeRequested += () => { _ = EndRelayAsync("Sunum geri alındı", notifyPresenter: true); };
        _presentationView.Show();

        var message = new PresenterMessage { Action = PresenterAction.Changed, PresenterDeviceId = peerId, PresenterName = name };
        // The presenter also receives Changed. On its side that message, checked against its
        // consent, is what starts the share.
        foreach (var session in _hostSessions.Values) { _ = SendPresenterQuietlyAsync(session, message); }
        AddLog($"[Sunum] {name} sunuyor; herkes onun ekranını görüyor (yalnızca izleme, kimse kontrol edemez)");
        UpdatePresenterUi();
    }

    /// <summary>If the presenter's link drops, the screen reaches no one, so the handover ends by itself.</summary>
    private void OnMeetingPeerLeft(string peerId)
    {
        // If the presenter leaves, the relay ends. For anyone else, only their pending offer is
        // dropped.
        if (_handover.Presenter == peerId)
        {
            _ = EndRelayAsync($"Sunan katılımcı ({FormatDeviceId(peerId)}) ayrıldı", notifyPresenter: false);
        }
        else
        {
            _handover.PeerLeft(peerId);
        }
        // A "mute for everyone" set on this computer no longer concerns that participant.
        _mutedForAll.TryRemove(peerId, out _);
        UpdatePresenterUi();
        BroadcastRoster();
    }

    /// <summary>The name the viewer shows for the other side: its alias, or else its device number.</summary>
    private string ViewerHostName()
    {
        // With no target device there is no alias or id to show.
        if (_viewerTargetId is not { } id) { return "Karşı taraf"; }
        return _deviceManager.FindDevice(id) is { Alias: { Length: > 0 } alias } ? alias : FormatDeviceId(id);
    }

    // ---- Viewer: meeting ---------------------------------------------------------

    private void WireViewerMeeting(RemoteSession session, string hostName)
    {
        // An empty device text is used when no target id is set.
        var speaker = AddSpeaker(session, _viewerTargetId is { } id ? FormatDeviceId(id) : "", hostName);
        session.PeerProfileReceived += name => Dispatcher.UIThread.Post(() =>
        {
            speaker.Name = name;
            if (ReferenceEquals(_viewerSession, session)) { _viewerWindow?.SetRemoteCameraLabel(name); }
        });
        session.PresenterReceived += msg => Dispatcher.UIThread.Post(() => OnViewerPresenterMessage(session, msg));
        session.RelayedMicReceived += (source, frame) => PlayRelayedMic(session, source, frame);
        session.RosterReceived += entries => Dispatcher.UIThread.Post(() => ApplyRoster(session, entries));
        session.CameraFrameReceived += jpeg => SubmitMeetingCamera(speaker, jpeg);
        session.CameraStateReceived += on => Dispatcher.UIThread.Post(() => speaker.CameraOn = on);
        session.RelayedCameraReceived += (source, jpeg) =>
        {
            if (_speakers.FindRelayed(session, source) is { } peer) { SubmitMeetingCamera(peer, jpeg); }
        };
        // When the host asks for the screen again, the presented broadcast is refreshed.
        session.ScreenRefreshRequested += () => _presentBroadcaster?.RequestRefresh(PresenterBroadcastKey);
        // Everything tied to this host is reset, so a later session starts without stale
        // presenter, roster or mute state. A newer session that is already active keeps its own.
        session.Closed += () => Dispatcher.UIThread.Post(() =>
        {
            if (_viewerSession is { } current && !ReferenceEquals(current, session)) { return; }
            // When the link closes, a pending presenter request and a running presentation are dropped.
            _presentOfferDialog?.Close(null);
            StopPresentingLocal(session, null);
            _viewerPresenterName = null;
            foreach (var rosterId in _rosterIds) { StopRelayPlayer(rosterId); }
            _rosterIds = new HashSet<string>();
            _selfMutedForAll = false;
        });
    }

    private void OnViewerPresenterMessage(RemoteSession session, PresenterMessage msg)
    {
        if (!ReferenceEquals(_viewerSession, session)) { return; }

        switch (msg.Action)
        {
            case PresenterAction.Offer:
                _ = AskToPresentAsync(session);
                break;
            case PresenterAction.Stop:
                _presentOfferDialog?.Close(null);
                // Clearing consent means a Changed that arrives after the host's Stop cannot start
                // sharing.
                _presentConsentUntil = 0;
                if (_presentBroadcaster is not null) { StopPresentingLocal(session, "Ev sahibi sunumu geri aldı"); }
                break;
            case PresenterAction.Changed:
                // Compares against the signaling id when there is one, otherwise the local device
                // id.
                var mine = msg.PresenterDeviceId == (_signaling.DeviceId ?? _localDeviceId);
                if (mine) { StartPresentingLocal(session); break; }
                if (_presentBroadcaster is not null) { StopPresentingLocal(session, null); }
                // A null presenter id means the host is presenting again.
                _viewerPresenterName = msg.PresenterDeviceId is null
                    ? null
                    : string.IsNullOrEmpty(msg.PresenterName) ? FormatDeviceId(msg.PresenterDeviceId) : msg.PresenterName;
                _viewerWindow?.SetPresenter(_viewerPresenterName, isMine: false);
                AddLog(_viewerPresenterName is null
                    ? "[Sunum] Ev sahibi yeniden sunuyor"
                    : $"[Sunum] {_viewerPresenterName} sunuyor (yalnızca izleme)");
                break;
        }
    }

    private async Task AskToPresentAsync(RemoteSession session)
    {
        // One request at a time: a new one is refused while a question is open or a share runs.
        if (_presentOfferDialog is not null || _presentBroadcaster is not null)
        {
            // Another request is refused outright rather than queued.
            await SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Decline });
            return;
        }
        var hostName = _speakers.Find(session)?.Name ?? "Ev sahibi";
        var dialog = new ConfirmDialog(
            "Sunum isteği",
            $"{hostName} sunumu sana devretmek istiyor.\n\n" +
            $"Kabul edersen ekranın (monitör {ShareMonitorIndexOrDefault() + 1}) toplantıdaki herkese gösterilir. " +
            "Kimse bilgisayarını kontrol edemez; istediğin an \"Sunumu bitir\" ile durdurabilirsin.",
            new[] { new ConfirmChoice("no", "Hayır"), new ConfirmChoice("yes", "Ekranımı paylaş", IsPrimary: true) });

        _presentOfferDialog = dialog;
        var timeout = new DispatcherTimer
        {
            // Closes a little before the host's offer expires; the host ignores a late answer anyway.
            Interval = PresenterHandover.OfferTimeout - TimeSpan.FromSeconds(2),
        };
        timeout.Tick += (_, _) => { timeout.Stop(); dialog.Close(null); };
        timeout.Start();
        // The dialog is owned by the viewer window when it is visible, so it appears above it.
        var owner = _viewerWindow is { IsVisible: true } viewer ? (Window)viewer : this;
        var choice = await dialog.ShowDialog<string?>(owner);
        timeout.Stop();
        _presentOfferDialog = null;

        // An answer counts only if the session that asked is still the active viewer session when
        // the dialog closes.
        var accepted = choice == "yes" && ReferenceEquals(_viewerSession, session);
        // Opens the consent window checked by StartPresentingLocal. For example, an OfferTimeout
        // of 30 s at NowMs 1000 allows a start until 31000.
        if (accepted) { _presentConsentUntil = NowMs + (long)PresenterHandover.OfferTimeout.TotalMilliseconds; }
        AddLog(accepted ? "[Sunum] Sunumu kabul ettin; ekranın paylaşılmak üzere" : "[Sunum] Sunum isteği kabul edilmedi");
        await SendPresenterQuietlyAsync(session,
            new PresenterMessage { Action = accepted ? PresenterAction.Accept : PresenterAction.Decline });
    }

    private void StartPresentingLocal(RemoteSession session)
    {
        if (_presentBroadcaster is not null) { return; }
        // A Changed that names this device starts sharing only inside the consent window set when
        // the user accepted. Any other Changed is refused, and the host is told Stop.
        if (NowMs > _presentConsentUntil)
        {
            AddLog("[Sunum] Onay verilmemiş bir sunum başlatma isteği yok sayıldı");
            _ = SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Stop });
            return;
        }
        // Consent is used up here, so a second Changed cannot start another share from the same
        // answer.
        _presentConsentUntil = 0;

        var broadcaster = new ScreenBroadcaster(ShareMonitorIndexOrDefault());
        broadcaster.Diagnostic += m => Dispatcher.UIThread.Post(() => AddLog("[Sunum] " + m));
        // If the host connection drops, sharing stops locally.
        broadcaster.ClientDisconnected += _ => Dispatcher.UIThread.Post(() => StopPresentingLocal(session, "Sunum bağlantısı koptu"));

        // The screen is sent in reverse over the connection already open to the host; no separate
        // sharing connection is opened.
        session.ReverseScreen = true;
        try
        {
            broadcaster.AddClient(PresenterBroadcastKey, session.Connection);
        }
        catch (InvalidOperationException ex)
        {
            // Undo the reverse direction and tell the host Stop, so the host ends the relay it may
            // already have started for this participant.
            session.ReverseScreen = false;
            _ = broadcaster.DisposeAsync();
            AddLog($"[Sunum] Ekranın paylaşılamadı: {ex.Message}");
            _ = SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Stop });
            return;
        }

        _presentBroadcaster = broadcaster;
        _viewerPresenterName = null;
        _presentingBar = new PresentingBarWindow("toplantıda");
        _presentingBar.StopRequested += () => _ = StopPresentingAsync(session);
        _presentingBar.Show();
        _viewerWindow?.SetPresenter(null, isMine: true);
        AddLog("[Sunum] Ekranın toplantıda paylaşılıyor; bitirmek için üstteki \"Sunumu bitir\"");
    }

    private async Task StopPresentingAsync(RemoteSession session)
    {
        // Only stop when actually sharing. Local state is torn down before the host is notified.
        if (_presentBroadcaster is null) { return; }
        StopPresentingLocal(session, "Sunumu bitirdin");
        await SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Stop });
    }

    private void StopPresentingLocal(RemoteSession session, string? reason)
    {
        // Consent is cleared even when nothing is being shared, so an accepted but unused offer
        // dies with the session or the Stop.
        _presentConsentUntil = 0;
        var broadcaster = _presentBroadcaster;
        if (broadcaster is null) { return; }
        // Cleared before disposing, so a ClientDisconnected callback posted during disposal finds
        // nothing to stop and does not log twice.
        _presentBroadcaster = null;
        session.ReverseScreen = false;
        _ = broadcaster.DisposeAsync();
        _presentingBar?.Close();
        _presentingBar = null;
        // Restore whoever else was presenting, but only in the window of the active session.
        if (ReferenceEquals(_viewerSession, session)) { _viewerWindow?.SetPresenter(_viewerPresenterName, isMine: false); }
        if (reason is not null) { AddLog($"[Sunum] {reason}"); }
    }

    // ---- Call window -------------------------------------------------------------

    /// <summary>Attaches the call panel to the active viewer window.</summary>
    private void AttachViewerMeeting(RemoteViewerWindow window, RemoteSession session)
    {
        if (!SpeakersOff) { window.AttachSpeakers(_speakers, SpeakersRight); }
        if (_speakers.Find(session) is { } ownSpeaker)
        {
            // The host's real name instead of "Ev sahibi".
            window.SetRemoteCameraLabel(ownSpeaker.Name);
            window.SetHostSpeaker(ownSpeaker);
        }
        window.StopPresentingRequested += () => StopPresentingAsync(session);
        window.SetPresenter(_viewerPresenterName, isMine: _presentBroadcaster is not null);
        window.SetMutedForAll(_selfMutedForAll);
        window.SetParticipantsProvider(() => ViewerParticipants(session));
        window.SetMeetingSource(() => ViewerMeetingParticipants(session), MeetingMicOff);
        window.MeetingViewChanged += open => SendMeetingViewQuietlyAsync(session, open);
    }

    /// <summary>The viewer's meeting grid: itself, the host and the other participants on the roster.</summary>
    private IReadOnlyList<Speaker> ViewerMeetingParticipants(RemoteSession session)
    {
        var list = new List<Speaker> { _selfSpeaker };
        if (_speakers.Find(session) is { } host) { list.Add(host); }
        foreach (var id in _rosterIds)
        {
            if (_speakers.FindRelayed(session, id) is { } peer) { list.Add(peer); }
        }
        return list;
    }

    private static async Task SendMeetingViewQuietlyAsync(RemoteSession session, bool open)
    {
        try { await session.SendMeetingViewAsync(open).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
            or InvalidOperationException or TimeoutException or OperationCanceledException) { }
    }

    /// <summary>
    /// Wires a participant's microphone, camera and mute requests on the host.
    /// </summary>
    private void WireHostMeetingAudio(RemoteSession session, string peerId)
    {
        session.MicAudioReceived += frame => RelayMic(peerId, frame);
        session.ModerationReceived += (target, muted) =>
        {
            Dispatcher.UIThread.Post(() => OnModerationRequest(peerId, target, muted));
        };

        // The participant's camera is relayed to the other participants and also shown on the host.
        session.CameraFrameReceived += jpeg =>
        {
            RelayCamera(peerId, jpeg);
            // The speaker may not be registered yet. The frame is still relayed above.
            if (_speakers.Find(session) is { } speaker) { SubmitMeetingCamera(speaker, jpeg); }
        };
        // When the camera turns on or off, the participant list is updated too.
        session.CameraStateReceived += on => Dispatcher.UIThread.Post(() =>
        {
            if (_speakers.Find(session) is { } speaker) { speaker.CameraOn = on; }
            BroadcastRoster();
        });
    }

    /// <summary>Relays a participant's camera to the other participants. Not in test mode.</summary>
    private void RelayCamera(string fromPeerId, byte[] jpeg)
    {
        if (_testModeActive) { return; }
        foreach (var (id, peer) in _hostSessions)
        {
            if (id != fromPeerId) { peer.TrySendRelayedCamera(fromPeerId, jpeg); }
        }
    }

    /// <summary>Hands a camera frame to the open meeting views.</summary>
    private void SubmitMeetingCamera(Speaker speaker, byte[] jpeg)
    {
        _viewerWindow?.MeetingView.SubmitCamera(speaker, jpeg);
        _meetingWindow?.Grid.SubmitCamera(speaker, jpeg);
    }

    /// <summary>The own tile shows the mic as off while no microphone is being captured.</summary>
    private bool MeetingMicOff(Speaker speaker) => ReferenceEquals(speaker, _selfSpeaker) && _mic is null;

    private IReadOnlyList<Speaker> HostMeetingParticipants()
    {
        var list = new List<Speaker> { _selfSpeaker };
        foreach (var session in _hostSessions.Values)
        {
            if (_speakers.Find(session) is { } speaker) { list.Add(speaker); }
        }
        return list;
    }

    /// <summary>Opens the host's video meeting grid window.</summary>
    private void OpenMeetingWindow()
    {
        // Only one grid window exists. A second request brings the open one to the front.
        if (_meetingWindow is not null) { _meetingWindow.Activate(); return; }
        _meetingWindow = new MeetingWindow(HostMeetingParticipants, MeetingMicOff);
        // Clearing the field on close lets the next request create a new window.
        _meetingWindow.Closed += (_, _) => _meetingWindow = null;
        _meetingWindow.Show();
    }

    private void RelayMic(string fromPeerId, AudioDataMessage frame)
    {
        // There is no meeting in test mode; audio from someone muted for everyone is not relayed.
        if (_testModeActive || _mutedForAll.ContainsKey(fromPeerId)) { return; }
        foreach (var (id, session) in _hostSessions)
        {
            if (id != fromPeerId) { session.QueueRelayedMic(fromPeerId, frame); }
        }
    }

    /// <summary>
    /// Mutes or unmutes a participant for everyone: their audio is not relayed to the others,
    /// and the state is announced to everyone with the participant list.
    /// </summary>
    private void SetMutedForAll(string peerId, bool muted, string? by = null)
    {
        // Peers that are no longer connected are ignored.
        if (!_hostSessions.TryGetValue(peerId, out var session)) { return; }
        // The value 0 is unused. Only the key records the mute. The result shows whether the set
        // really changed.
        var changed = muted ? _mutedForAll.TryAdd(peerId, 0) : _mutedForAll.TryRemove(peerId, out _);
        var speaker = _speakers.Find(session);
        // The speaker flag is written even when unchanged, keeping it in step with the set.
        if (speaker is not null) { speaker.MutedForAll = muted; }
        if (!changed) { return; } // An unchanged state is neither logged nor announced.

        var name = ParticipantName(peerId);
        var who = by is null ? "" : $" ({by} tarafından)";
        AddLog(muted
            ? $"[Ses] {name} herkes için sessize alındı{who}; sesi kimseye iletilmiyor"
            : $"[Ses] {name} için herkes için sessize alma kaldırıldı{who}");
        BroadcastRoster();
    }

    /// <summary>
    /// A mute request from a participant is applied once <see cref="PresenterHandover.MayMuteForAll"/>
    /// confirms the sender may make it. A refused request is only logged.
    /// </summary>
    private void OnModerationRequest(string senderId, string targetId, bool muted)
    {
        // Besides the permission check, the target must still be connected. Otherwise a mute could
        // be stored for an absent peer.
        if (!_handover.MayMuteForAll(senderId, targetId) || !_hostSessions.ContainsKey(targetId))
        {
            AddLog($"[Ses] {ParticipantName(senderId)} kişisinden yetkisiz bir sessize alma isteği yok sayıldı");
            return;
        }
        SetMutedForAll(targetId, muted, ParticipantName(senderId));
    }
}
