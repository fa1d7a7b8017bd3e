/*
 * Coordinates meeting features on both ends of a connection. As host, it offers the presenter role
 * to a participant, relays that participant's screen to the broadcaster, forwards microphone audio
 * and camera frames between sessions, and applies mute-for-all requests. As viewer, it answers
 * presentation offers, shares its own screen back over the existing session, and tracks the roster
 * and presenter name. Session events arrive off the UI thread. Handlers that touch windows or
 * shared fields post to Dispatcher.UIThread, while mic and camera relay run directly on the event
 * thread. Presenter state lives in _handover and is checked against NowMs, and the speaker rows in
 * _speakers are read by the overlay, the viewer window and the meeting grid.
 */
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
    /// Kullanıcının <b>bu bilgisayarda</b> bir katılımcıyı sessize alması/açması.
    /// Ses akışına dokunmaz; hiçbir şey karşı tarafa gönderilmez.
    /// </summary>
    private Speaker AddSpeaker(RemoteSession session, string? deviceIdText, string name)
    {
        // The row is registered first so the handlers below can refer to it; callers such as
        // WireViewerMeeting attach name and camera updates to the returned speaker.
        var speaker = _speakers.Add(session, deviceIdText, name);

        // Katılımcı ayrıldığında panelde satırı kalmasın.
        session.Closed += () => _speakers.Remove(session);

        // wasMuted is captured by the closure, so each speaker remembers its own last logged mute
        // state; starting at false means an unmute event on a fresh row logs nothing.
        var wasMuted = false;
        // Runs on every audio change, including volume moves: the player is always updated, but a
        // log line is written only when Muted actually flips.
        speaker.AudioChanged += () =>
        {
            // A session may have no mic player yet, or a null entry; then the settings stay only
            // on the speaker object.
            if (_micPlayers.TryGetValue(session, out var player) && player is not null)
            {
                // Silenced and Volume are copied onto this machine's player, so local muting
                // changes playback here without any message to the peer.
                player.Silenced = speaker.Silenced;
                player.Volume = speaker.Volume;
            }

            // Example: moving the volume slider while unmuted gives Muted false equal to wasMuted
            // false, so the handler returns after updating the player and logs nothing.
            if (speaker.Muted == wasMuted) { return; }
            wasMuted = speaker.Muted;
            AddLog(wasMuted
                ? $"[Ses] {speaker.Name} sessize alındı (yalnızca bu bilgisayarda; karşı tarafa bildirilmez)"
                : $"[Ses] {speaker.Name} sesi açıldı");
        };
        return speaker;
    }

    /// <summary>Bir katılımcının uygulama içi adı; yoksa cihaz numarası.</summary>
    private string ParticipantName(string peerId) =>
        _hostSessions.TryGetValue(peerId, out var s) && _speakers.Find(s) is { } sp
            ? sp.Name
            : FormatDeviceId(peerId);

    // ---- Ekran üzeri paneli ---------------------------------------------------

    /// <summary>Konuşan panelini ana pencereden ayrı bir pencere olarak açar.</summary>
    private void EnsureSpeakerOverlay()
    {
        // Gösterge kapalıysa ya da panel zaten açıksa bir şey yapma.
        if (SpeakersOff || _speakerOverlay is not null) { return; }
        // The window gets the shared _speakers instance and the current corner; SetCorner can
        // later move it without recreating the window.
        _speakerOverlay = new SpeakerOverlayWindow(_speakers, SpeakersRight);
        _speakerOverlay.Show();
    }

    /// <summary>Konuşan panelini kapatır.</summary>
    private void CloseSpeakerOverlay()
    {
        // Clearing the field after Close lets EnsureSpeakerOverlay create a new window next time.
        _speakerOverlay?.Close();
        _speakerOverlay = null;
    }

    private void InitSpeakerIndicatorCombo()
    {
        // The flag makes SpeakerIndicatorCombo_Changed return early while the index is set from
        // settings, so loading does not save back or write a log line.
        _populatingSpeakerCombo = true;
        // Any stored value other than "right" or "off", including null or unknown text, shows as
        // index 0, the left corner.
        SpeakerIndicatorCombo.SelectedIndex = _settings.SpeakerIndicator switch
        {
            "right" => 1,
            "off"   => 2,
            _        => 0,
        };
        _populatingSpeakerCombo = false;
    }

    /// <summary>
    /// Applies the new mode in order: settings, then the overlay, then the viewer window, then the
    /// log.
    /// </summary>
    private void SpeakerIndicatorCombo_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (_populatingSpeakerCombo) { return; }

        // Same mapping as InitSpeakerIndicatorCombo in reverse; an index of -1 (no selection) also
        // maps to "left".
        var mode = SpeakerIndicatorCombo.SelectedIndex switch
        {
            1 => "right",
            2 => "off",
            _ => "left",
        };
        // Reselecting the current mode does nothing, so no redundant save or log happens.
        if (mode == _settings.SpeakerIndicator) { return; }

        _settings.SpeakerIndicator = mode;
        _settings.Save();

        // Off closes the overlay; otherwise an open overlay is moved; otherwise one is opened only
        // when host sessions exist, so picking a corner with nobody connected opens no empty
        // panel.
        if (SpeakersOff) { CloseSpeakerOverlay(); }
        else if (_speakerOverlay is not null) { _speakerOverlay.SetCorner(SpeakersRight); }
        else if (!_hostSessions.IsEmpty) { EnsureSpeakerOverlay(); }

        // Etkin görüşme penceresi de aynı göstergeyi paylaşıyor.
        var viewerWin = _viewerWindow;
        // The field is read once into viewerWin so the null check and the call act on the same
        // window.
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
            // The device name is sanitized before it leaves this machine; WaitAsync stops waiting
            // after five seconds but does not cancel the send itself.
            await session.SendPeerProfileAsync(DisplayNameSanitizer.Sanitize(_settings.DeviceName))
                .WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
            or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            // Gönderilemese de panelde cihaz numarası kalır; bu ölümcül bir hata değil.
        }
    }

    /// <summary>
    /// The listed connection failures turn into false so callers can roll back their own state; any
    /// other exception type still propagates.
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
            // Bağlantı kopmuşsa karşı taraf zaten sunum moduna geçemedi.
            return false;
        }
    }

    // ---- Sunum devri: ev sahibi ------------------------------------------------

    private void WireHostPresenter(RemoteSession session, string peerId)
    {
        // Messages are handled on the UI thread with this session and peerId captured, so
        // OnHostPresenterMessage can ignore ones from a session since replaced under the same
        // peer.
        session.PresenterReceived += msg => Dispatcher.UIThread.Post(() => OnHostPresenterMessage(session, peerId, msg));

        // Sunanın ekranı yayına aktarılır; yerel gösterim için en fazla bir çizim sırada bekler.
        var presentQueued = 0;
        // Runs for every incoming frame, but frames are used only while this session is the
        // reverse-screen source set by StartRelayAsync.
        session.ScreenUpdated += screen =>
        {
            if (!session.ReverseScreen) { return; }
            // Each frame is relayed at once, regardless of whether the local window keeps up.
            _broadcaster?.RelayFrame(screen);
            // Exchange sets the flag and returns its old value; if a draw is already posted, this
            // frame is skipped locally. Example: three frames before the UI thread runs give one
            // draw, of the first frame.
            if (Interlocked.Exchange(ref presentQueued, 1) == 1) { return; }
            Dispatcher.UIThread.Post(() =>
            {
                // The flag is cleared before drawing, so a frame arriving during Present can queue
                // the next draw.
                Volatile.Write(ref presentQueued, 0);
                _presentationView?.Present(screen);
            });
        };
    }

    /// <summary>
    /// Katılımcı toplantıya girdiğinde başkası şu an sunuyorsa kimin sunduğunu öğrenir.
    /// </summary>
    private void JoinMeetingInProgress(RemoteSession session)
    {
        // Refreshes the host controls and sends a roster that already includes the newcomer.
        UpdatePresenterUi();
        BroadcastRoster();
        if (_handover.Presenter is { } presenterId)
        {
            // While someone presents, nobody controls this machine, so the newcomer's input is
            // suspended before it is told who presents.
            session.InputSuspended = true;
            _ = SendPresenterQuietlyAsync(session, new PresenterMessage
            {
                Action = PresenterAction.Changed,
                PresenterDeviceId = presenterId,
                PresenterName = ParticipantName(presenterId),
            });
        }
    }

    /// <summary>
    /// async void with no caller awaiting it; its effects are the _handover, UI and log changes
    /// below.
    /// </summary>
    private async void OfferPresentation(string peerId)
    {
        if (_testModeActive)
        {
            AddLog("[Sunum] Test modunda sunum devredilemez");
            return;
        }
        // The offer is registered in _handover before the message is sent, so an Accept that comes
        // back quickly already finds it.
        if (!_hostSessions.TryGetValue(peerId, out var session) || !_handover.TryOffer(peerId, NowMs)) { return; }

        UpdatePresenterUi();
        // The timer makes an unanswered offer expire and refreshes the UI even if the peer never
        // replies.
        EnsureOfferTimer();
        AddLog($"[Sunum] {ParticipantName(peerId)} kişisine sunum teklif edildi; onayı bekleniyor");

        // If the offer could not be delivered it is withdrawn at once instead of waiting for the
        // timeout.
        if (!await SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Offer }))
        {
            _handover.Decline(peerId);
            UpdatePresenterUi();
        }
    }

    private void EnsureOfferTimer()
    {
        // A single timer serves all pending offers; later offers reuse it.
        if (_offerTimer is not null) { return; }
        _offerTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _offerTimer.Tick += (_, _) =>
        {
            // Each peer returned by ExpireOffers for the current time is logged once here.
            foreach (var expired in _handover.ExpireOffers(NowMs))
            {
                AddLog($"[Sunum] {ParticipantName(expired)} sunum teklifine yanıt vermedi");
            }
            UpdatePresenterUi();

            // Bekleyen teklif kalmadıysa sayacı çalışır tutmaya gerek yok.
            if (_handover.Offered(NowMs).Count == 0)
            {
                // Nulling the field lets the next EnsureOfferTimer start a new timer.
                _offerTimer?.Stop();
                _offerTimer = null;
            }
        };
        _offerTimer.Start();
    }

    private void UpdatePresenterUi()
    {
        // The session control window, if open, gets the current presenter and the offers still
        // valid at NowMs.
        _sessionControlWindow?.SetPresenterState(_handover.Presenter, _handover.Offered(NowMs));
    }

    private void OnHostPresenterMessage(RemoteSession session, string peerId, PresenterMessage msg)
    {
        // Drops messages from a session no longer registered under peerId, such as a posted
        // message from a connection that was replaced.
        if (!_hostSessions.TryGetValue(peerId, out var current) || !ReferenceEquals(current, session)) { return; }

        var name = ParticipantName(peerId);
        switch (msg.Action)
        {
            // A valid Accept moves _handover to presenting and starts the relay without awaiting
            // it.
            case PresenterAction.Accept when _handover.TryAccept(peerId, NowMs):
                _ = StartRelayAsync(session, peerId, name);
                break;
            // An Accept with no live offer is answered with Stop, which clears the participant's
            // pending consent so it does not start sharing.
            case PresenterAction.Accept:
                AddLog($"[Sunum] {name} kişisinden istenmemiş ya da süresi geçmiş bir sunum onayı geldi; yok sayıldı");
                _ = SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Stop });
                break;
            case PresenterAction.Decline:
                // Logged only when an offer was pending, so a stray Decline is silent; the offer
                // is withdrawn either way.
                if (_handover.HasOffer(peerId, NowMs)) { AddLog($"[Sunum] {name} sunumu kabul etmedi"); }
                _handover.Decline(peerId);
                break;
            // Stop from the current presenter ends the relay; the presenter is not notified
            // because it sent the Stop.
            case PresenterAction.Stop when _handover.Presenter == peerId:
                _ = EndRelayAsync($"{name} sunumu bitirdi", notifyPresenter: false);
                break;
            // Stop from anyone else only withdraws an offer made to them.
            case PresenterAction.Stop:
                _handover.Decline(peerId);
                break;
        }
        // Runs after every case, including the ignored ones.
        UpdatePresenterUi();
    }

    /// <summary>Sunan kişinin ekranını herkese ileten modu başlatır.</summary>
    private async Task StartRelayAsync(RemoteSession presenter, string peerId, string name)
    {
        var broadcaster = _broadcaster;
        // Without a broadcaster nobody can receive the relayed screen, so the handover is ended
        // instead of leaving a presenter with no audience.
        if (broadcaster is null)
        {
            _handover.End();
            return;
        }

        // Sunanın ekranı bu oturumdan ters yönde alınır.
        presenter.ReverseScreen = true;
        // Sunan dahil kimsenin gerçek uçbirimi artık kontrol edilmiyor.
        foreach (var session in _hostSessions.Values) { session.InputSuspended = true; }
        // Remote cursors are hidden since no participant is controlling this machine now.
        _remoteCursors.HideAll();

        // Sunan kendi ekranını geri almasın diye yayından çıkarılır; yayın sunanın ekranını aktarır.
        broadcaster.RemoveClient(peerId);
        // Awaited so the relay has begun before the presentation window opens and Changed is sent.
        await broadcaster.BeginRelayAsync();

        // Frames reach this window through the ScreenUpdated handler in WireHostPresenter, which
        // reads _presentationView.
        _presentationView = new PresentationViewWindow(name, _speakers, SpeakersRight);
        // Revoking notifies the presenter, because the decision comes from the host, not from
        // them.
        _presentationView.RevokeRequested += () => { _ = EndRelayAsync("Sunum geri alındı", notifyPresenter: true); };
        _presentationView.Show();

        var message = new PresenterMessage { Action = PresenterAction.Changed, PresenterDeviceId = peerId, PresenterName = name };
        // The same message goes to every session, the presenter included; the presenter's client
        // matches its own device id and starts sharing, and the others show the name.
        foreach (var session in _hostSessions.Values) { _ = SendPresenterQuietlyAsync(session, message); }
        AddLog($"[Sunum] {name} sunuyor; herkes onun ekranını görüyor (yalnızca izleme, kimse kontrol edemez)");
        UpdatePresenterUi();
    }

    /// <summary>Sunan kişinin bağlantısı koptuysa ekran kimseye ulaşmaz; devir kendiliğinden biter.</summary>
    private void OnMeetingPeerLeft(string peerId)
    {
        // When the presenter leaves, the relay ends; notifyPresenter is false because that
        // connection is gone.
        if (_handover.Presenter == peerId)
        {
            _ = EndRelayAsync($"Sunan katılımcı ({FormatDeviceId(peerId)}) ayrıldı", notifyPresenter: false);
        }
        else
        {
            // Any other departure is handed to _handover.PeerLeft.
            _handover.PeerLeft(peerId);
        }
        // Bu bilgisayarda verilen "herkes için sessize alma" artık o katılımcıyı ilgilendirmiyor.
        _mutedForAll.TryRemove(peerId, out _);
        UpdatePresenterUi();
        BroadcastRoster();
    }

    /// <summary>İzleyicinin karşı tarafa gösterdiği ad: etiket adı, yoksa cihaz numarası.</summary>
    private string ViewerHostName()
    {
        // Without a target id a fixed label is used.
        if (_viewerTargetId is not { } id) { return "Karşı taraf"; }
        // An alias counts only when it has at least one character; otherwise the formatted device
        // id is shown.
        return _deviceManager.FindDevice(id) is { Alias: { Length: > 0 } alias } ? alias : FormatDeviceId(id);
    }

    // ---- İzleyici: toplantı ------------------------------------------------------

    private void WireViewerMeeting(RemoteSession session, string hostName)
    {
        // The host row starts with the formatted target id, or empty text, and the known name;
        // PeerProfileReceived replaces the name later.
        var speaker = AddSpeaker(session, _viewerTargetId is { } id ? FormatDeviceId(id) : "", hostName);
        session.PeerProfileReceived += name => Dispatcher.UIThread.Post(() =>
        {
            speaker.Name = name;
            // The camera label changes only if this session is still the active viewer session.
            if (ReferenceEquals(_viewerSession, session)) { _viewerWindow?.SetRemoteCameraLabel(name); }
        });
        session.PresenterReceived += msg => Dispatcher.UIThread.Post(() => OnViewerPresenterMessage(session, msg));
        // Relayed mic frames are played from the event thread, without posting to the UI thread.
        session.RelayedMicReceived += (source, frame) => PlayRelayedMic(session, source, frame);
        session.RosterReceived += entries => Dispatcher.UIThread.Post(() => ApplyRoster(session, entries));
        session.CameraFrameReceived += jpeg => SubmitMeetingCamera(speaker, jpeg);
        session.CameraStateReceived += on => Dispatcher.UIThread.Post(() => speaker.CameraOn = on);
        session.RelayedCameraReceived += (source, jpeg) =>
        {
            // Relayed camera frames are shown only for sources that already have a relayed row for
            // this session; frames from other sources are dropped.
            if (_speakers.FindRelayed(session, source) is { } peer) { SubmitMeetingCamera(peer, jpeg); }
        };
        // Ev sahibi ekranı yeniden isterse sunulan yayın tazelenir.
        session.ScreenRefreshRequested += () => _presentBroadcaster?.RequestRefresh(PresenterBroadcastKey);
        // Everything tied to this host is reset, so a later session starts without stale
        // presenter, roster or mute state. A newer session that is already active keeps its own.
        session.Closed += () => Dispatcher.UIThread.Post(() =>
        {
            // A close from an older session after a newer one became active is ignored; with no
            // active session the reset still runs.
            if (_viewerSession is { } current && !ReferenceEquals(current, session)) { return; }
            // Bağlantı kapanınca bekleyen sunum isteği ve süren sunum bırakılır.
            _presentOfferDialog?.Close(null);
            // Passing null as the reason resets presenting state without a log line.
            StopPresentingLocal(session, null);
            _viewerPresenterName = null;
            // Relay players for every known roster id are stopped before the set is replaced.
            foreach (var rosterId in _rosterIds) { StopRelayPlayer(rosterId); }
            _rosterIds = new HashSet<string>();
            _selfMutedForAll = false;
        });
    }

    private void OnViewerPresenterMessage(RemoteSession session, PresenterMessage msg)
    {
        // Messages from a session that is no longer the active viewer session are ignored.
        if (!ReferenceEquals(_viewerSession, session)) { return; }

        switch (msg.Action)
        {
            case PresenterAction.Offer:
                // Not awaited, so the dialog does not block handling of later messages.
                _ = AskToPresentAsync(session);
                break;
            case PresenterAction.Stop:
                _presentOfferDialog?.Close(null);
                // Consent is zeroed so a late Changed naming this device is refused by
                // StartPresentingLocal.
                _presentConsentUntil = 0;
                if (_presentBroadcaster is not null) { StopPresentingLocal(session, "Ev sahibi sunumu geri aldı"); }
                break;
            case PresenterAction.Changed:
                // The local id is the signaling id when known, otherwise _localDeviceId.
                var mine = msg.PresenterDeviceId == (_signaling.DeviceId ?? _localDeviceId);
                if (mine) { StartPresentingLocal(session); break; }
                // Someone else presenting, or the host again, ends any sharing from this device
                // first.
                if (_presentBroadcaster is not null) { StopPresentingLocal(session, null); }
                // A null device id means the host presents again; an empty name falls back to the
                // formatted id.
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
        // Aynı anda tek istek: açık bir soru ya da süren bir sunum varken yenisi reddedilir.
        if (_presentOfferDialog is not null || _presentBroadcaster is not null)
        {
            // A concurrent offer is answered with Decline at once, without showing a dialog.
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
        // If OfferTimeout were 30 seconds, the dialog would close itself after 28.
        var timeout = new DispatcherTimer
        {
            // Ev sahibinin onay süresinden biraz önce kapanır; geç kalan cevabı ev sahibi zaten yok sayar.
            Interval = PresenterHandover.OfferTimeout - TimeSpan.FromSeconds(2),
        };
        // Closing with null counts as a refusal below.
        timeout.Tick += (_, _) => { timeout.Stop(); dialog.Close(null); };
        timeout.Start();
        // The dialog is owned by the viewer window when visible, so it appears over it; otherwise
        // by the main window.
        var owner = _viewerWindow is { IsVisible: true } viewer ? (Window)viewer : this;
        var choice = await dialog.ShowDialog<string?>(owner);
        timeout.Stop();
        _presentOfferDialog = null;

        // A "yes" counts only if the session is still active after the dialog closed.
        var accepted = choice == "yes" && ReferenceEquals(_viewerSession, session);
        // Consent lasts one OfferTimeout from now; the matching Changed must arrive before then.
        if (accepted) { _presentConsentUntil = NowMs + (long)PresenterHandover.OfferTimeout.TotalMilliseconds; }
        AddLog(accepted ? "[Sunum] Sunumu kabul ettin; ekranın paylaşılmak üzere" : "[Sunum] Sunum isteği kabul edilmedi");
        await SendPresenterQuietlyAsync(session,
            new PresenterMessage { Action = accepted ? PresenterAction.Accept : PresenterAction.Decline });
    }

    private void StartPresentingLocal(RemoteSession session)
    {
        // Already sharing, so a repeated Changed is ignored.
        if (_presentBroadcaster is not null) { return; }
        // Example: consent given at t=1000 with a 30-second timeout runs to 31000; a Changed at
        // 32000 is refused and answered with Stop.
        if (NowMs > _presentConsentUntil)
        {
            AddLog("[Sunum] Onay verilmemiş bir sunum başlatma isteği yok sayıldı");
            _ = SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Stop });
            return;
        }
        // Consent is used once, so a later Changed needs a new offer.
        _presentConsentUntil = 0;

        var broadcaster = new ScreenBroadcaster(ShareMonitorIndexOrDefault());
        broadcaster.Diagnostic += m => Dispatcher.UIThread.Post(() => AddLog("[Sunum] " + m));
        // A disconnect of the presenter key's connection ends sharing here.
        broadcaster.ClientDisconnected += _ => Dispatcher.UIThread.Post(() => StopPresentingLocal(session, "Sunum bağlantısı koptu"));

        // Ekran, ev sahibiyle zaten açık olan bağlantı üzerinden ters yönde gönderilir; ayrı bir
        // paylaşım bağlantısı açılmaz.
        session.ReverseScreen = true;
        try
        {
            // The fixed key is the same one ScreenRefreshRequested uses to ask for a fresh frame.
            broadcaster.AddClient(PresenterBroadcastKey, session.Connection);
        }
        catch (InvalidOperationException ex)
        {
            // The reverse flag and broadcaster are rolled back, and the host is told Stop, so
            // neither side is left in presenting state.
            session.ReverseScreen = false;
            _ = broadcaster.DisposeAsync();
            AddLog($"[Sunum] Ekranın paylaşılamadı: {ex.Message}");
            _ = SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Stop });
            return;
        }

        _presentBroadcaster = broadcaster;
        _viewerPresenterName = null;
        // The bar's stop button ends sharing and tells the host.
        _presentingBar = new PresentingBarWindow("toplantıda");
        _presentingBar.StopRequested += () => _ = StopPresentingAsync(session);
        _presentingBar.Show();
        _viewerWindow?.SetPresenter(null, isMine: true);
        AddLog("[Sunum] Ekranın toplantıda paylaşılıyor; bitirmek için üstteki \"Sunumu bitir\"");
    }

    private async Task StopPresentingAsync(RemoteSession session)
    {
        // Returns when not presenting, so repeated stop clicks send no second Stop.
        if (_presentBroadcaster is null) { return; }
        StopPresentingLocal(session, "Sunumu bitirdin");
        await SendPresenterQuietlyAsync(session, new PresenterMessage { Action = PresenterAction.Stop });
    }

    private void StopPresentingLocal(RemoteSession session, string? reason)
    {
        // Consent is cleared even when nothing is being shared.
        _presentConsentUntil = 0;
        var broadcaster = _presentBroadcaster;
        if (broadcaster is null) { return; }
        // The field is cleared before disposal, so a reentrant call sees nothing to stop.
        _presentBroadcaster = null;
        session.ReverseScreen = false;
        _ = broadcaster.DisposeAsync();
        _presentingBar?.Close();
        _presentingBar = null;
        // The viewer window returns to the other presenter's name only if this session is still
        // active.
        if (ReferenceEquals(_viewerSession, session)) { _viewerWindow?.SetPresenter(_viewerPresenterName, isMine: false); }
        if (reason is not null) { AddLog($"[Sunum] {reason}"); }
    }

    // ---- Görüşme penceresi --------------------------------------------------------

    /// <summary>Etkin izleyici penceresine görüşme panelini bağlar.</summary>
    private void AttachViewerMeeting(RemoteViewerWindow window, RemoteSession session)
    {
        // The speaker panel is attached only when the indicator is on.
        if (!SpeakersOff) { window.AttachSpeakers(_speakers, SpeakersRight); }
        if (_speakers.Find(session) is { } ownSpeaker)
        {
            // "Ev sahibi" yerine ev sahibinin gerçek adı.
            window.SetRemoteCameraLabel(ownSpeaker.Name);
            window.SetHostSpeaker(ownSpeaker);
        }
        window.StopPresentingRequested += () => StopPresentingAsync(session);
        window.SetPresenter(_viewerPresenterName, isMine: _presentBroadcaster is not null);
        window.SetMutedForAll(_selfMutedForAll);
        // Delegates are passed, so the window reads the participants at the time it asks instead
        // of a fixed list.
        window.SetParticipantsProvider(() => ViewerParticipants(session));
        window.SetMeetingSource(() => ViewerMeetingParticipants(session), MeetingMicOff);
        // The meeting view's open state is sent to the host; failures are ignored.
        window.MeetingViewChanged += open => SendMeetingViewQuietlyAsync(session, open);
    }

    /// <summary>İzleyicinin toplantı ızgarası: kendisi, ev sahibi ve listedeki diğer katılımcılar.</summary>
    private IReadOnlyList<Speaker> ViewerMeetingParticipants(RemoteSession session)
    {
        // Order is self, host, then roster order; roster ids without a relayed row are skipped.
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
        // Waits at most five seconds; the listed connection failures are swallowed.
        try { await session.SendMeetingViewAsync(open).WaitAsync(TimeSpan.FromSeconds(5)); }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException
            or InvalidOperationException or TimeoutException or OperationCanceledException) { }
    }

    /// <summary>
    /// Katılımcının mikrofonunu, kamerasını ve sessize alma isteklerini ev sahibinde bağlar.
    /// </summary>
    private void WireHostMeetingAudio(RemoteSession session, string peerId)
    {
        // Mic frames are relayed on the receive thread, without a UI post.
        session.MicAudioReceived += frame => RelayMic(peerId, frame);
        session.ModerationReceived += (target, muted) =>
        {
            // The sender is taken from this session's peerId, not from the message.
            Dispatcher.UIThread.Post(() => OnModerationRequest(peerId, target, muted));
        };

        // Katılımcının kamerası diğer katılımcılara iletilir ve ev sahibinde de gösterilir.
        session.CameraFrameReceived += jpeg =>
        {
            // Relayed to others before being shown locally.
            RelayCamera(peerId, jpeg);
            if (_speakers.Find(session) is { } speaker) { SubmitMeetingCamera(speaker, jpeg); }
        };
        // Kamera açılıp kapanınca katılımcı listesi de güncellenir.
        session.CameraStateReceived += on => Dispatcher.UIThread.Post(() =>
        {
            if (_speakers.Find(session) is { } speaker) { speaker.CameraOn = on; }
            // The roster is resent so every participant sees the new camera state.
            BroadcastRoster();
        });
    }

    /// <summary>Bir katılımcının kamerasını diğer katılımcılara iletir. Test modunda yok.</summary>
    private void RelayCamera(string fromPeerId, byte[] jpeg)
    {
        // Test mode has no meeting, so nothing is relayed.
        if (_testModeActive) { return; }
        foreach (var (id, peer) in _hostSessions)
        {
            // Every session except the sender's receives the frame.
            if (id != fromPeerId) { peer.TrySendRelayedCamera(fromPeerId, jpeg); }
        }
    }

    /// <summary>Kamera karesini açık toplantı görünümlerine verir.</summary>
    private void SubmitMeetingCamera(Speaker speaker, byte[] jpeg)
    {
        // Each open view gets the frame; closed ones are skipped.
        _viewerWindow?.MeetingView.SubmitCamera(speaker, jpeg);
        _meetingWindow?.Grid.SubmitCamera(speaker, jpeg);
    }

    /// <summary>Kendi kutucuğu, mikrofon yakalanmıyorsa kapalı görünür.</summary>
    private bool MeetingMicOff(Speaker speaker) => ReferenceEquals(speaker, _selfSpeaker) && _mic is null;

    private IReadOnlyList<Speaker> HostMeetingParticipants()
    {
        // Self first, then each host session that has a speaker row.
        var list = new List<Speaker> { _selfSpeaker };
        foreach (var session in _hostSessions.Values)
        {
            if (_speakers.Find(session) is { } speaker) { list.Add(speaker); }
        }
        return list;
    }

    /// <summary>Ev sahibinin görüntülü toplantı ızgara penceresini açar.</summary>
    private void OpenMeetingWindow()
    {
        // Only one meeting window exists; a second request brings it forward.
        if (_meetingWindow is not null) { _meetingWindow.Activate(); return; }
        // The method group lets the grid read current participants whenever it refreshes.
        _meetingWindow = new MeetingWindow(HostMeetingParticipants, MeetingMicOff);
        // Clearing on close lets the next call create a new window.
        _meetingWindow.Closed += (_, _) => _meetingWindow = null;
        _meetingWindow.Show();
    }

    private void RelayMic(string fromPeerId, AudioDataMessage frame)
    {
        // Test modunda toplantı yoktur; herkes için sessize alınanın sesi iletilmez.
        if (_testModeActive || _mutedForAll.ContainsKey(fromPeerId)) { return; }
        // Each other session queues the frame; the sender is excluded.
        foreach (var (id, session) in _hostSessions)
        {
            if (id != fromPeerId) { session.QueueRelayedMic(fromPeerId, frame); }
        }
    }

    /// <summary>
    /// Bir katılımcıyı herkes için sessize alır ya da açar: sesi diğer katılımcılara iletilmez
    /// ve durum katılımcı listesiyle herkese bildirilir.
    /// </summary>
    private void SetMutedForAll(string peerId, bool muted, string? by = null)
    {
        // Only currently connected peers can be muted or unmuted.
        if (!_hostSessions.TryGetValue(peerId, out var session)) { return; }
        // The dictionary acts as a set; changed is true only when membership actually changed.
        var changed = muted ? _mutedForAll.TryAdd(peerId, 0) : _mutedForAll.TryRemove(peerId, out _);
        var speaker = _speakers.Find(session);
        // The row flag is set even when nothing changed, keeping it in step with the set.
        if (speaker is not null) { speaker.MutedForAll = muted; }
        if (!changed) { return; } // Durum değişmediyse günlüğe yazma ve herkese bildirme.

        var name = ParticipantName(peerId);
        var who = by is null ? "" : $" ({by} tarafından)";
        AddLog(muted
            ? $"[Ses] {name} herkes için sessize alındı{who}; sesi kimseye iletilmiyor"
            : $"[Ses] {name} için herkes için sessize alma kaldırıldı{who}");
        BroadcastRoster();
    }

    /// <summary>
    /// Katılımcıdan gelen sessize alma isteği, yetkisi <see cref="PresenterHandover.MayMuteForAll"/>
    /// ile doğrulanınca uygulanır. Reddedilen istek yalnızca kaydedilir.
    /// </summary>
    private void OnModerationRequest(string senderId, string targetId, bool muted)
    {
        // Refused when _handover denies the sender or the target is not connected.
        if (!_handover.MayMuteForAll(senderId, targetId) || !_hostSessions.ContainsKey(targetId))
        {
            AddLog($"[Ses] {ParticipantName(senderId)} kişisinden yetkisiz bir sessize alma isteği yok sayıldı");
            return;
        }
        // The sender's name is recorded as who made the change.
        SetMutedForAll(targetId, muted, ParticipantName(senderId));
    }
}
