/*
 * Accepts or refuses incoming connection requests, builds outgoing viewer sessions from peer
 * routes, admits host-side relay links, and wires the resulting sessions to the UI, file transfer
 * and clipboard. An incoming request passes a fixed chain of gates: update, account, meeting size,
 * rate limit, then an unattended password or a user prompt. Only an accepted request gets a
 * session key and certificate pin from IssueSessionApproval. Relay waits are kept in
 * _hostRelayWaits by session id, so OnSessionEnded can cancel one that is still waiting. The host
 * panel's events change the shared _hostPermissions and _hostSessions, and they dispose the screen
 * and audio broadcasters once the last host session is gone.
 */
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;
using BelneTor.Client.Services;
using BelneTor.Capture;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Core.Security;
using BelneTor.Network;
using BelneTor.Server;

namespace BelneTor.Client.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Gates run in this order, and the first one that fails returns a refusal whose Reason text is
    /// shown to the requester. Both accept paths add an incoming history entry without completing
    /// it. Every refusal path except the update, account and capacity gates both adds and completes
    /// its entry.
    /// </summary>
    private async Task<ConnectResponseMessage> OnConnectionRequested(ConnectRequestMessage request)
    {
        // A request with no device id is keyed as "unknown". All such requests therefore share one
        // rate-limiter record and one history key.
        var sourceId = request.SourceDeviceId ?? "unknown";

        if (UpdateBlocksSessions)
        {
            Dispatcher.UIThread.Post(() => AddLog($"{FormatDeviceId(sourceId)} bağlanmak istedi, ama zorunlu güncelleme bekliyor"));
            return new ConnectResponseMessage { Accepted = false, Reason = "Karşı taraftaki BelneTor'in zorunlu bir güncellemesi bekliyor." };
        }

        if (_featureGate.AccountRequired)
        {
            Dispatcher.UIThread.Post(() => AddLog($"{FormatDeviceId(sourceId)} bağlanmak istedi, ama deneme süresi doldu ve hesap bağlı değil"));
            return new ConnectResponseMessage { Accepted = false, Reason = "Karşı taraftaki BelneTor'in deneme süresi doldu; hesabını bağlaması gerekiyor." };
        }

        // Capacity is decided by _featureGate from the number of sessions currently held in
        // _hostSessions. The max value is read only to build the log line and the reason text.
        if (!_featureGate.CanAcceptParticipant(_hostSessions.Count))
        {
            var max = _featureGate.MaxMeetingParticipants;
            Dispatcher.UIThread.Post(() => AddLog($"{FormatDeviceId(sourceId)} reddedildi: toplantı dolu (bu planda en fazla {max} kişi)"));
            return new ConnectResponseMessage { Accepted = false, Reason = $"Toplantı dolu: bu planda en fazla {max} kişi katılabilir." };
        }

        // A blocked device still gets a history entry, added and completed as Rejected right away,
        // so refused attempts appear in the recent list.
        if (_rateLimiter.IsBlocked(sourceId))
        {
            _auditLogger.LogRateLimitBlock(sourceId);
            var blockTimeRemaining = _rateLimiter.GetBlockTimeRemaining(sourceId);
            Dispatcher.UIThread.Post(() => AddLog($"[GÜVENLİK] {sourceId} engellendi — çok fazla başarısız deneme" + (blockTimeRemaining.HasValue ? $" ({blockTimeRemaining.Value.Minutes}dk kaldı)" : "")));
            _sessionHistory.AddEntry(sourceId, SessionDirection.Incoming, null);
            _sessionHistory.CompleteEntry(sourceId, SessionResult.Rejected);
            return new ConnectResponseMessage { Accepted = false, Reason = "Çok fazla başarısız deneme. Lütfen daha sonra tekrar deneyin." };
        }

        // Katılımsız erişimli uzaktan bağlantı — uygulamanın açık olması gerekiyor.
        if (_settings.UnattendedAccessEnabled &&
            !string.IsNullOrEmpty(_settings.UnattendedPasswordHash) &&
            !string.IsNullOrEmpty(request.Password))
        {
            // This branch runs only when unattended access is on, a hash is stored and the request
            // carries a password. A request without a password goes to the prompt below even when
            // unattended access is enabled.
            if (await PasswordHasher.VerifyAsync(request.Password, _settings.UnattendedPasswordHash))
            {
                var approval = IssueSessionApproval(request, sourceId);
                // If no approval can be issued, the request is refused before the rate-limit reset
                // and the history entry, so nothing is recorded as a success.
                if (approval == null) return SessionKeyUnavailable();
                _rateLimiter.ResetDevice(sourceId);
                _auditLogger.LogConnectionAttempt(sourceId, true, "unattended");
                _sessionHistory.AddEntry(sourceId, SessionDirection.Incoming, null);
                Dispatcher.UIThread.Post(() => { AddLog($"{sourceId} katılımsız erişim ile bağlandı"); RefreshRecentPage(); });
                return approval;
            }

            // A wrong unattended password counts toward the rate limiter and ends the request. It
            // does not fall through to the interactive prompt.
            _rateLimiter.RecordFailedAttempt(sourceId);
            _auditLogger.LogAuthFailure(sourceId, "unattended_password");
            _sessionHistory.AddEntry(sourceId, SessionDirection.Incoming, null);
            _sessionHistory.CompleteEntry(sourceId, SessionResult.Failed);
            Dispatcher.UIThread.Post(() => { AddLog($"[GÜVENLİK] {sourceId} katılımsız erişim şifresi hatalı"); RefreshRecentPage(); });
            return new ConnectResponseMessage { Accepted = false, Reason = "Şifre hatalı" };
        }

        // The dialog must be created and shown on the UI thread. InvokeAsync with an async lambda
        // lets this method await the user's decision and return the response from that thread.
        return await Dispatcher.UIThread.InvokeAsync(async () =>
        {
            var dialog = new ConnectionRequestWindow(sourceId, 30);
            var result = await dialog.ShowDialog<bool?>(this);

            // Acceptance needs both a true dialog result and dialog.Accepted. Closing the dialog
            // any other way, including a null result, takes the refusal branch.
            if (result == true && dialog.Accepted)
            {
                var approval = IssueSessionApproval(request, sourceId);
                if (approval == null) return SessionKeyUnavailable();
                _rateLimiter.ResetDevice(sourceId);
                _auditLogger.LogConnectionAttempt(sourceId, true, "user_accepted");
                _sessionHistory.AddEntry(sourceId, SessionDirection.Incoming, null);
                AddLog($"{sourceId} bağlantısı kabul edildi");
                RefreshRecentPage();
                return approval;
            }
            else
            {
                // A user refusal is audited and recorded as Rejected, but it is not counted as a
                // failed attempt by the rate limiter.
                _auditLogger.LogConnectionAttempt(sourceId, false, "user_rejected");
                _sessionHistory.AddEntry(sourceId, SessionDirection.Incoming, null);
                _sessionHistory.CompleteEntry(sourceId, SessionResult.Rejected);
                AddLog($"{sourceId} bağlantısı reddedildi");
                RefreshRecentPage();
                return new ConnectResponseMessage { Accepted = false, Reason = "Kullanıcı tarafından reddedildi" };
            }
        });
    }

    /// <summary>
    /// Accept path shared by the prompt and unattended acceptance: checks that
    /// the peer-link certificate pin is available and issues the pinned response
    /// with a fresh session key. Null → caller must convert it into a rejection.
    /// </summary>
    private ConnectResponseMessage? IssueSessionApproval(ConnectRequestMessage request, string sourceId)
    {
        // The pin must be exactly 32 bytes, the SHA-256 hash size. A null or wrongly sized pin
        // means the listener's certificate is not ready, so no approval can be pinned.
        var certificatePin = _listener.CertificateSha256;
        if (certificatePin == null || certificatePin.Length != SHA256.HashSizeInBytes)
        {
            _auditLogger.LogConnectionAttempt(sourceId, false, "certificate_pin_unavailable");
            Dispatcher.UIThread.Post(() => AddLog($"[GÜVENLİK] P2P sertifikası hazır değil — {sourceId} bağlantısı reddedildi"));
            return null;
        }

        // The key is issued from _pendingApprovals under the request's SessionId. A missing
        // SessionId or a refused TryIssue yields null, and both accept paths then turn null into
        // SessionKeyUnavailable.
        if (string.IsNullOrEmpty(request.SessionId) ||
            !_pendingApprovals.TryIssue(request.SessionId, sourceId, FullPermissions, out var sessionKey))
        {
            _auditLogger.LogConnectionAttempt(sourceId, false, "session_key_unavailable");
            Dispatcher.UIThread.Post(() => AddLog($"[GÜVENLİK] {sourceId} için oturum anahtarı oluşturulamadı — bağlantı reddedildi"));
            return null;
        }

        // The approval always grants FullPermissions. The host can narrow these later through the
        // session panel's PermissionsChanged handler.
        return new ConnectResponseMessage
        {
            Accepted = true,
            GrantedPermissions = FullPermissions,
            SessionKey = sessionKey,
            CertificateSha256 = certificatePin
        };
    }

    /// <summary>
    /// The refusal both accept paths return when IssueSessionApproval yields null.
    /// </summary>
    private static ConnectResponseMessage SessionKeyUnavailable() => new()
    {
        Accepted = false,
        Reason = "Oturum anahtarı oluşturulamadı. Lütfen tekrar deneyin."
    };

    /// <summary>
    /// Runs as async void, so exceptions from the connect and handshake steps are handled by the
    /// catch blocks below. The stopwatch starts on entry and is passed to the connector, so the
    /// elapsed time that is logged covers the whole route attempt.
    /// </summary>
    private async void OnPeerRouteReceived(PeerRouteMessage route)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();

        // A key of any length other than KeySize, or no key at all, ends the attempt before any
        // connection is made.
        if (route.SessionKey is not { Length: PendingSessionApprovals.KeySize })
        {
            Dispatcher.UIThread.Post(() => AddLog("[GÜVENLİK] Oturum rotası oturum anahtarı içermiyor — kimlik doğrulanamadı, bağlantı reddedildi"));
            return;
        }

        // From here on the key is valid, so this exit and every later exit clear it with
        // ZeroMemory.
        if (route.CertificateSha256 is not { Length: SHA256.HashSizeInBytes })
        {
            CryptographicOperations.ZeroMemory(route.SessionKey);
            Dispatcher.UIThread.Post(() => AddLog("[GÜVENLİK] Oturum rotası sertifika parmak izi içermiyor — kaynak doğrulanamadı, bağlantı reddedildi"));
            return;
        }

        // The candidate count and relay flag are read here, and the log line names
        // _viewerTargetId, because the route itself carries no device id.
        int candidateCount = route.Candidates.Count;
        bool relayReady = route.Relay is not null;
        Dispatcher.UIThread.Post(() => AddLog(
            $"Oturum rotası alındı: {_viewerTargetId} (adaylar: {candidateCount}, aktarıcı: {(relayReady ? "hazır" : "yok")})"));

        StreamConnection? conn = null;
        try
        {
            // The connector tries the route's candidates and relay. reached.Route describes which
            // way succeeded, and it is used only in the log line.
            var reached = await _peerConnector.ConnectAsync(route, sw);

            conn = reached.Connection;
            // Attaching the shared _connectionStats makes this link's traffic count in the same
            // statistics that the latency handler and stats timer use.
            conn.Stats = _connectionStats;
            var elapsedMs = sw.ElapsedMilliseconds;
            Dispatcher.UIThread.Post(() => AddLog($"P2P bağlantı {elapsedMs}ms içinde kuruldu ({reached.Route})"));

            // Send SessionJoin handshake on the packet channel
            var hostDeviceId = _signaling.DeviceId ?? _localDeviceId;
            var joinMsg = new SessionJoinMessage
            {
                DeviceId = hostDeviceId,
                SessionId = route.SessionId,
                DisplayName = DisplayNameSanitizer.Sanitize(_settings.DeviceName),
                SessionKey = route.SessionKey
            };
            // Serialization must come before the ZeroMemory below. joinMsg holds the same array
            // reference as route.SessionKey, so zeroing first would send a zeroed key.
            var payload = MessagePack.MessagePackSerializer.Serialize(joinMsg, MsgPackOptions);
            await conn.SendAsync(MessageType.SessionJoin, payload);
            CryptographicOperations.ZeroMemory(route.SessionKey);

            // The route names no device; the id this viewer asked for is the host's.
            var session = new RemoteSession(conn, route.SessionId, _viewerTargetId ?? "remote-host", FullPermissions, isHost: false);
            // The session is published before its events are wired. This lets
            // NoticeClipboardFromPeer and ViewerFileTargets recognise it as the viewer session as
            // soon as events start flowing.
            _viewerSession = session;

            // All handlers, including Closed, are attached before session.Start below, so no event
            // raised right after start is lost.
            WireViewerWindow(session);
            session.LatencyMeasured += OnViewerLatency;
            session.AudioReceived += msg => PlayRemoteAudio(msg, loopbackTest: false);
            WireFileTransferEvents(session);
            CameraFrameDecoder? cameraDecoder = WireViewerCamera(session);
            // Latency is always recorded in the stats. It is shown only while a viewer window
            // exists, and the text is formatted with no decimals, so 42.7 ms displays as 43 ms.
            void OnViewerLatency(double ms)
            {
                _connectionStats.RecordLatency(ms);
                if (_viewerWindow is not { } vw)
                {
                    return;
                }

                string text = $"Gecikme: {ms:F0} ms";
                Dispatcher.UIThread.Post(() => vw.SetLatency(text));
            }

            var peerHost = ViewerHostName();
            WireRemoteMic(session, peerHost);
            WireViewerMeeting(session, peerHost);

            // Undoes the viewer-side wiring when the session closes: it clears _viewerSession,
            // completes the history entry, disposes the camera decoder and stops remote audio.
            // Window and status updates are posted to the UI thread.
            void OnViewerClosed()
            {
                _viewerSession = null;
                // The outgoing entry written on accept ends here, as the host's entry does when its viewer leaves.
                _sessionHistory.CompleteEntry(session.PeerId, SessionResult.Completed);
                cameraDecoder?.Dispose();
                StopRemoteAudio();
                Dispatcher.UIThread.Post(() =>
                {
                    TryCloseViewerWindow(session);
                    ReadyText.Text = "Çevrimiçi";
                    UpdateRemotePage();
                });
            }

            session.Closed += OnViewerClosed;
            session.Start();

            Dispatcher.UIThread.Post(() =>
            {
                UpdateRemotePage();
                // The network-loss status is left in place, so a connect does not hide that the
                // network is down.
                if (ReadyText.Text != "Ağ yok")
                    ReadyText.Text = "Bağlandı";
                // The clipboard service and the timeout and stats timers start only after a
                // session exists.
                _clipboardService.Start(this);
                StartSessionTimeoutTimer();
                StartStatsTimer();
            });
        }
        catch (PeerCertificateMismatchException)
        {
            CryptographicOperations.ZeroMemory(route.SessionKey);
            _auditLogger.LogUnauthorizedPeer("relay", null, "CertificatePinMismatch");
            Dispatcher.UIThread.Post(() =>
            {
                AddLog($"[GÜVENLİK] P2P sertifika parmak izi uyuşmazlığı (aktarıcı devri): beklenen {Convert.ToHexString(route.CertificateSha256)}");
                // The status returns to online only if no viewer session is active, so a failed
                // extra route does not overwrite a live session's status.
                if (_viewerSession is null)
                    ReadyText.Text = "Çevrimiçi";
            });
        }
        catch (PeerUnreachableException ex)
        {
            CryptographicOperations.ZeroMemory(route.SessionKey);
            Dispatcher.UIThread.Post(() =>
            {
                AddLog(ex.Message);
                if (_viewerSession is null)
                    ReadyText.Text = "Çevrimiçi";
            });
        }
        catch (Exception ex)
        {
            // Unlike the two specific catches, this one may run after the link was reached, for
            // example when the SessionJoin send fails.
            CryptographicOperations.ZeroMemory(route.SessionKey);
            // A link that was already reached is closed.
            if (conn != null) await conn.DisposeAsync();
            Dispatcher.UIThread.Post(() =>
            {
                AddLog($"P2P bağlantı hatası: {ex.Message}");
                if (_viewerSession is null)
                    ReadyText.Text = "Çevrimiçi";
            });
        }
    }

    /// <summary>
    /// Only tickets for the Host role with a non-empty SessionId no longer than MaxSessionIdLength
    /// are handled. All others are dropped without logging.
    /// </summary>
    private async void OnRelayTicketReceived(RelayTicketMessage ticket)
    {
        if (ticket.Role != RelayRole.Host || string.IsNullOrEmpty(ticket.SessionId) ||
            ticket.SessionId.Length > PendingSessionApprovals.MaxSessionIdLength)
        {
            return;
        }

        // Only one wait is kept per session id. A second ticket for an id that is already waiting
        // is dropped, and its token source is disposed at once.
        var wait = new CancellationTokenSource();
        if (!_hostRelayWaits.TryAdd(ticket.SessionId, wait))
        {
            wait.Dispose();
            return;
        }

        try
        {
            // The ticket's lifetime is clamped to 1..600 seconds before the pairing grace is
            // added. For example, 0 becomes 1 s plus the grace, and 900 becomes 600 s plus the
            // grace.
            var ttl = TimeSpan.FromSeconds(Math.Clamp(ticket.ExpiresInSeconds, 1, 600))
                      + RelayClient.PairingGrace;
            var stream = await RelayClient.ConnectAsync(ticket, ttl, wait.Token);

            // Hand over only if the wait survived: eviction/wake/cancel may have
            // removed it while the handshake was in flight (TOCTOU) — the stream
            // is then theirs to clean up, not ours.
            if (!_hostRelayWaits.TryRemove(ticket.SessionId, out _))
            {
                await stream.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, null);
                await stream.DisposeAsync();
                return;
            }

            // The gate decides whether the relayed stream is admitted for this session. A null
            // result ends the handling with nothing further done.
            var admitted = await _peerGate.AdmitRelayedAsync(stream, ticket.SessionId);
            if (admitted is not null)
            {
                await HandleIncomingPeerAsync(admitted);
            }
        }
        catch (OperationCanceledException) when (wait.IsCancellationRequested)
        {
            // Waiting expired or another route won — nothing to report.
        }
        catch (RelayException ex)
        {
            // Relay errors that arrive after the wait was cancelled are not reported, since the
            // wait was already given up.
            if (!wait.IsCancellationRequested)
            {
                Dispatcher.UIThread.Post(() => AddLog($"Aktarıcı: {ex.Message}"));
            }
        }
        catch (Exception ex)
        {
            Dispatcher.UIThread.Post(() => AddLog($"Aktarıcı hatası: {ex.Message}"));
        }
        finally
        {
            // Removing by key-value pair removes the entry only if it is still this exact token
            // source. A newer wait registered under the same id stays in place.
            _hostRelayWaits.TryRemove(new KeyValuePair<string, CancellationTokenSource>(ticket.SessionId, wait));
            wait.Dispose();
        }
    }

    /// <summary>
    /// Removes the wait first, so the ticket handler's hand-over check fails and that handler
    /// closes its own stream. ObjectDisposedException is ignored because the handler's finally may
    /// dispose the token source concurrently.
    /// </summary>
    private void CancelHostRelayWait(string sessionId)
    {
        if (_hostRelayWaits.TryRemove(sessionId, out var wait))
        {
            try { wait.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    private void OnSessionEnded(string sessionId)
    {
        // The relay wait is cancelled off the UI thread, before the posted cleanup runs.
        CancelHostRelayWait(sessionId);

        Dispatcher.UIThread.Post(() =>
        {
            AddLog($"Oturum sonlandırıldı: {sessionId}");

            // Host side: remove every client still attached to the dropped meeting.
            foreach (var removedPeerId in _hostSessions.Values
                         .Where(s => s.SessionId == sessionId)
                         .Select(s => s.PeerId)
                         .ToList())
            {
                OnHostPeerDisconnected(removedPeerId);
            }

            // The viewer state is reset only when the ended session is the one this window is
            // viewing.
            if (_viewerSession?.SessionId == sessionId)
            {
                _viewerSession = null;
                ReadyText.Text = "Çevrimiçi";
                UpdateRemotePage();
            }
        });
    }

    // ── Host session UI ───────────────────────────────────────────

    private void EnsureSessionPanel()
    {
        // A visible panel is reused. A closed or hidden one is replaced by a new window that
        // starts from the current _hostPermissions.
        if (_sessionControlWindow != null && _sessionControlWindow.IsVisible) return;

        var localDeviceId = _signaling.DeviceId ?? _localDeviceId;
        var win = new SessionControlWindow(localDeviceId);
        win.ApplyPermissions(_hostPermissions);
        win.PresenterOfferRequested += peerId => OfferPresentation(peerId);
        win.MeetingViewRequested += OpenMeetingWindow;
        win.PresenterRevokeRequested += () => EndRelayAsync("Sunum geri alındı", true);
        // A change applies to every host session at once. The broadcasters are paused rather than
        // stopped, and a log line appears only when a flag actually flips. For example, going from
        // ViewScreen|Audio to Audio alone pauses the screen and logs only the screen line.
        win.PermissionsChanged += perms =>
        {
            var oldPerms = _hostPermissions;
            _hostPermissions = perms;

            foreach (var session in _hostSessions.Values)
                session.UpdatePermissions(perms);

            if (!perms.HasFlag(ConnectionPermissions.MouseControl))
                _remoteCursors.HideAll();

            bool screenOn = perms.HasFlag(ConnectionPermissions.ViewScreen);
            bool audioOn = perms.HasFlag(ConnectionPermissions.Audio);
            if (_broadcaster != null) _broadcaster.Paused = !screenOn;
            if (_audioBroadcaster != null) _audioBroadcaster.Paused = !audioOn;

            if (screenOn != oldPerms.HasFlag(ConnectionPermissions.ViewScreen))
                AddLog(screenOn ? "Ekran paylaşımı sürdürüldü" : "Ekran paylaşımı durduruldu");
            if (audioOn != oldPerms.HasFlag(ConnectionPermissions.Audio))
                AddLog(audioOn ? "Sistem sesi paylaşımı açıldı" : "Sistem sesi paylaşımı kapatıldı");

            AddLog("İzinler güncellendi (tüm cihazlar)");
        };

        win.DisconnectPeerRequested += async peerId =>
        {
            // Ending, disposing and completing history happen only if the peer was still in
            // _hostSessions. The broadcaster, cursor and panel removal below run in either case.
            if (_hostSessions.TryRemove(peerId, out var session))
            {
                await session.EndAsync();
                await session.DisposeAsync();
                _sessionHistory.CompleteEntry(peerId, SessionResult.Completed);
            }
            _broadcaster?.RemoveClient(peerId);
            _audioBroadcaster?.RemoveClient(peerId);
            _remoteCursors.Remove(peerId);
            win.RemovePeer(peerId);
            UpdateHostStatus();
            UpdateRemotePage();
            AddLog($"{FormatDeviceId(peerId)} bağlantısı kesildi");

            // The screen and audio broadcasters are disposed when the last peer leaves.
            if (_hostSessions.IsEmpty)
            {
                HideSessionPanel();
                if (_broadcaster != null)
                {
                    await _broadcaster.DisposeAsync();
                    _broadcaster = null;
                }
                _audioBroadcaster?.Dispose();
                _audioBroadcaster = null;
            }
        };

        win.DisconnectAllRequested += async () =>
        {
            // The keys are copied before the loop, so sessions can be removed while iterating.
            // TryRemove skips any peer that another path has already removed.
            foreach (var peerId in _hostSessions.Keys.ToList())
            {
                if (_hostSessions.TryRemove(peerId, out var session))
                {
                    await session.EndAsync();
                    await session.DisposeAsync();
                    _sessionHistory.CompleteEntry(peerId, SessionResult.Completed);
                }
                _broadcaster?.RemoveClient(peerId);
                _audioBroadcaster?.RemoveClient(peerId);
                _remoteCursors.Remove(peerId);
            }
            // New meetings start fully open — don't keep this session's toggles
            // as the starting point for the next one.
            _hostPermissions = FullPermissions;
            HideSessionPanel();
            if (_broadcaster != null)
            {
                await _broadcaster.DisposeAsync();
                _broadcaster = null;
            }
            if (_audioBroadcaster != null)
            {
                _audioBroadcaster.Dispose();
                _audioBroadcaster = null;
            }
            UpdateHostStatus();
            UpdateRemotePage();
            AddLog("Tüm bağlantılar kesildi");
        };

        win.ChatMessageSendRequested += async (text, target) =>
        {
            var localDeviceId = _signaling.DeviceId ?? _localDeviceId;

            // "all" sends to a snapshot of the host sessions concurrently. An unknown target sends
            // nothing, and "Mesaj gönderildi" is logged in every case.
            if (target == "all")
            {
                await Task.WhenAll(_hostSessions.Values.ToList()
                    .Select(s => s.SendChatAsync(text, localDeviceId)));
            }
            else if (_hostSessions.TryGetValue(target, out var session))
            {
                await session.SendChatAsync(text, localDeviceId);
            }

            AddLog("Mesaj gönderildi");
        };

        // A file picked in the panel goes to every open host session.
        win.FileTransferRequested += () => PickAndSendFileAsync(HostFileTargets());

        _sessionControlWindow = win;
        win.Show();
    }

    private void HideSessionPanel()
    {
        _sessionControlWindow?.StopAndClose();
        _sessionControlWindow = null;
    }

    /// <summary>
    /// Copies the signaling id, or the local id when signaling has none, to the clipboard. Nothing
    /// happens if the window has no top level or clipboard.
    /// </summary>
    private async void CopyIdButton_Click(object? sender, RoutedEventArgs e)
    {
        var id = _signaling.DeviceId ?? _localDeviceId;
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null)
        {
            await clipboard.SetTextAsync(id);
            AddLog("Cihaz kimliği panoya kopyalandı");
            // Cancelling the previous token stops an older click from resetting the icon and label
            // while a newer click's feedback is still showing.
            _copyFeedbackCts?.Cancel();
            var feedbackCts = _copyFeedbackCts = new CancellationTokenSource();
            CopyIdIcon.Text = "\uE73E";
            CopyIdIcon.Foreground = FindBrush("SuccessBrush");
            CopyIdLabel.Text = "Kopyalandı";
            try
            {
                // The copied state lasts 1500 ms before the icon, brush and label are set back.
                await Task.Delay(1500, feedbackCts.Token);
            }
            catch (OperationCanceledException)
            {
                return; // a newer click superseded this reset — it owns the display now
            }
            CopyIdIcon.Text = "\uE8C8";
            CopyIdIcon.Foreground = FindBrush("TextSecondaryBrush");
            CopyIdLabel.Text = "Kopyala";
        }
    }

    private void WireFileTransferEvents(RemoteSession session)
    {
        // The connection is captured once, so every file-transfer handler and the Closed cleanup
        // address the same connection in _fileTransfer.
        var connection = session.Connection;
        // The request handler's task is discarded. Errors outside the types caught in
        // PromptIncomingFileAsync are not observed by this handler.
        session.FileTransferRequested += request => _ = HandleIncomingFileRequestAsync(session, request);
        session.FileTransferResponseReceived += response => _fileTransfer.HandleResponse(connection, response);
        session.FileTransferDataReceived += data => _fileTransfer.HandleData(connection, data);
        session.FileTransferCompleteReceived += complete => _fileTransfer.HandleComplete(connection, complete);
        session.Closed += () => _fileTransfer.ConnectionClosed(connection);

        // Received text is written to the local clipboard on the UI thread, and only its length is
        // logged.
        session.ClipboardReceived += msg => Dispatcher.UIThread.Post(async () =>
        {
            await _clipboardService.SetTextAsync(msg.Text);
            AddLog($"Pano senkronize edildi ({msg.Text.Length} karakter)");
            NoticeClipboardFromPeer(session, "Karşıdan kopyalanan yazı panona geldi: kendi bilgisayarında yapıştırabilirsin");
        });

        session.ClipboardImageReceived += msg => Dispatcher.UIThread.Post(() =>
        {
            // If the image cannot be placed on the clipboard, the failure is logged with its size
            // and no notice is shown.
            if (!_clipboardService.SetImage(msg))
            {
                AddLog($"Karşıdan gelen resim panoya konamadı ({msg.Width}×{msg.Height})");
                return;
            }

            AddLog($"Pano senkronize edildi (resim {msg.Width}×{msg.Height})");
            NoticeClipboardFromPeer(session, "Karşıdan kopyalanan resim panona geldi: kendi bilgisayarında yapıştırabilirsin");
        });
    }

    /// <summary>
    /// Shows a clipboard notice in the viewer window when the data arrived over
    /// the viewer's own session.
    /// </summary>
    private void NoticeClipboardFromPeer(RemoteSession session, string notice)
    {
        if (ReferenceEquals(session, _viewerSession))
        {
            _viewerWindow?.ShowNotice(notice);
        }
    }

    /// <summary>Turns a peer's file request into an offer and asks the user about it on the UI thread.</summary>
    private Task HandleIncomingFileRequestAsync(RemoteSession session, FileTransferRequestMessage request)
    {
        // The offer is built from the request's id, name, size and chunk count, and it is tied to
        // this session's connection.
        var offer = new IncomingFileOffer(session.Connection, request.TransferId, request.FileName,
            request.FileSize, request.TotalChunks);
        return Dispatcher.UIThread.InvokeAsync(() => PromptIncomingFileAsync(session, offer));
    }

    private async Task PromptIncomingFileAsync(RemoteSession session, IncomingFileOffer offer)
    {
        AddLog($"Dosya transfer isteği: {offer.FileName} ({FileReceiveDialog.FormatFileSize(offer.FileSize)})");

        try
        {
            var dialog = new FileReceiveDialog(session.PeerId, offer.FileName, offer.FileSize);
            var result = await dialog.ShowDialog<bool?>(this);

            // As with connection requests, only a true result together with dialog.Accepted
            // accepts the offer.
            if (result == true && dialog.Accepted)
            {
                // Received files go to the Downloads folder under the user profile.
                var downloadsPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    "Downloads");

                // The key returned by AcceptAsync links the progress window to this transfer.
                // Cancel requests from the window are sent back under the same key.
                var key = await _fileTransfer.AcceptAsync(offer, downloadsPath);
                ShowTransferWindow(key, offer.FileName, offer.FileSize, isSending: false);
                AddLog($"Dosya kabul edildi: {offer.FileName}");
            }
            else
            {
                await _fileTransfer.RejectAsync(offer);
                AddLog($"Dosya reddedildi: {offer.FileName}");
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.ObjectDisposedException or InvalidOperationException)
        {
            AddLog($"Dosya alınamadı: {ex.Message}");
        }
    }

    private void ShowTransferWindow(string key, string fileName, long fileSize, bool isSending)
    {
        // The window is stored in _transferWindows under its key and removed when it closes.
        // Assigning by key replaces any earlier window stored under the same key.
        var transferWindow = new FileTransferWindow(key, fileName, fileSize, isSending);
        transferWindow.CancelRequested += k => _fileTransfer.Cancel(k);
        transferWindow.Closed += (_, _) => _transferWindows.TryRemove(key, out _);
        _transferWindows[key] = transferWindow;
        transferWindow.Show();
    }

    /// <summary>
    /// Where a file picked in the panel goes: every session the host has open.
    /// </summary>
    private IReadOnlyList<RemoteSession> HostFileTargets() => _hostSessions.Values.ToList();

    /// <summary>
    /// Where a file picked in the viewer goes: the viewer's own session, if any.
    /// </summary>
    private IReadOnlyList<RemoteSession> ViewerFileTargets()
    {
        // With no viewer session an empty list is returned, so a file picked in the viewer is sent
        // nowhere.
        if (_viewerSession == null)
        {
            return Array.Empty<RemoteSession>();
        }

        return new[] { _viewerSession };
    }
}
