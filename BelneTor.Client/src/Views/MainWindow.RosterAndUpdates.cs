/*
 * Keeps the meeting roster in step between host and viewers, and runs the background update check.
 * On the host, BroadcastRoster builds one entry list from _hostSessions and starts a send to each
 * session without awaiting it. On a viewer, ApplyRoster turns a received list into relayed
 * speakers and uses _rosterIds to drop the ones no longer listed, while PlayRelayedMic creates one
 * AudioPlayer per source in _relayPlayers on first use. StartUpdateChecks creates the client and a
 * jittered loop over CheckForUpdateAsync, which sets _updateOffer and _updateMandatory; the manual
 * button does nothing until that client exists.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Notifications;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using BelneTor.Capture;
using BelneTor.Client.Services;
using BelneTor.Core;
using BelneTor.Core.Updates;
using BelneTor.Core.Models;
using BelneTor.Core.Protocol;
using BelneTor.Input;
using BelneTor.Network;

namespace BelneTor.Client.Views;

public partial class MainWindow : Window
{
    private void BroadcastRoster()
    {
        // Take caps the list at MeetingRosterMessage.MaxEntries, so sessions beyond that are left
        // out. CameraOn is true only when the session is found and its speaker reports the camera
        // on, and the same list goes to every session.
        var entries = _hostSessions.Keys.Take(MeetingRosterMessage.MaxEntries)
            .Select(id => new RosterEntry
            {
                DeviceId = id,
                Name = ParticipantName(id),
                MutedForAll = _mutedForAll.ContainsKey(id),
                CameraOn = _hostSessions.TryGetValue(id, out var hostSession)
                    && _speakers.Find(hostSession) is { CameraOn: true },
            })
            .ToList();
        // The send task is discarded so that a slow session never delays the others; its failures
        // are swallowed inside SendRosterQuietlyAsync.
        foreach (var session in _hostSessions.Values)
            _ = SendRosterQuietlyAsync(session, entries);
    }

    private static async Task SendRosterQuietlyAsync(RemoteSession session, IReadOnlyList<RosterEntry> entries)
    {
        try
        {
            // WaitAsync bounds the wait at five seconds and throws TimeoutException, caught below,
            // but it does not cancel the send itself.
            await session.SendRosterAsync(entries).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException or TimeoutException or OperationCanceledException) { }
    }

    private void PlayRelayedMic(RemoteSession session, string sourceId, AudioDataMessage frame)
    {
        // Relayed audio plays only while audio is enabled and only from the current viewer
        // session; frames from any other session are dropped.
        if (!_audioEnabled || !ReferenceEquals(_viewerSession, session))
            return;
        // The speaker is created by ApplyRoster, so a frame from a source not yet in the roster
        // gets no player.
        var speaker = _speakers.FindRelayed(session, sourceId);
        if (speaker is null)
            return;
        if (!_relayPlayers.TryGetValue(sourceId, out var player))
        {
            // The new player copies the speaker's meter, silence and volume; later changes arrive
            // through the AudioChanged handler set in AddRelayedSpeaker.
            var created = new AudioPlayer
            {
                Meter = speaker.Meter,
                Silenced = speaker.Silenced,
                Volume = speaker.Volume,
            };
            // When Start fails, null is still stored under sourceId, so later frames for that
            // source find the key and skip playback without retrying until StopRelayPlayer removes
            // it.
            if (!created.Start(frame.SampleRate, frame.Channels))
            {
                created.Dispose();
                created = null;
            }
            // If another add already stored a player for this source, this one is disposed and the
            // stored one is used, leaving one player per source.
            if (!_relayPlayers.TryAdd(sourceId, created))
            {
                created?.Dispose();
                _relayPlayers.TryGetValue(sourceId, out created);
            }
            player = created;
        }
        player?.PlayFrame(frame.OpusData, frame.FrameSize, frame.Channels);
    }
    private void StopRelayPlayer(string sourceId)
    {
        // The stored value can be null after a failed Start, hence the null-conditional dispose.
        if (_relayPlayers.TryRemove(sourceId, out var player))
            player?.Dispose();
    }

    private void ApplyRoster(RemoteSession session, IReadOnlyList<RosterEntry> entries)
    {
        if (!ReferenceEquals(_viewerSession, session))
            return;
        // The local id falls back to _localDeviceId when signaling has none; the matching entry is
        // never shown as a speaker, only its MutedForAll is read.
        var local = _signaling.DeviceId ?? _localDeviceId;
        var keep = new HashSet<string>();
        // If the local device is missing from the roster, self stays false and any earlier
        // mute-for-all is lifted.
        var self = false;
        foreach (var entry in entries)
        {
            if (entry.DeviceId == local)
            {
                self = entry.MutedForAll;
                continue;
            }
            keep.Add(entry.DeviceId);
            var name = !string.IsNullOrEmpty(entry.Name) ? entry.Name : FormatDeviceId(entry.DeviceId);
            // An existing relayed speaker is reused; its name, mute and camera fields are
            // overwritten from every roster.
            var speaker = _speakers.FindRelayed(session, entry.DeviceId)
                ?? AddRelayedSpeaker(session, entry.DeviceId, name);
            speaker.Name = name;
            speaker.MutedForAll = entry.MutedForAll;
            speaker.CameraOn = entry.CameraOn;
        }
        // _rosterIds still holds the previous roster here; for example, previous {A, B} and new
        // {B, C} removes A and stops its player, then keep {B, C} becomes the stored set.
        foreach (var stale in _rosterIds.Where(id => !keep.Contains(id)))
        {
            _speakers.RemoveRelayed(session, stale);
            StopRelayPlayer(stale);
        }
        _rosterIds = keep;
        // The window update and log happen only when the mute state actually changes.
        if (self == _selfMutedForAll)
            return;
        _selfMutedForAll = self;
        _viewerWindow?.SetMutedForAll(self);
        AddLog(self ? "[Ses] Sunan seni herkes için sessize aldı; sesin kimseye iletilmiyor"
                    : "[Ses] Herkes için sessize alma kaldırıldı; sesin yine iletiliyor");
    }
    private Speaker AddRelayedSpeaker(RemoteSession session, string sourceId, string name)
    {
        var speaker = _speakers.AddRelayed(session, sourceId, FormatDeviceId(sourceId), name);
        // The player is looked up by sourceId each time the event fires, so a player created after
        // this speaker still receives its silence and volume.
        speaker.AudioChanged += () =>
        {
            if (_relayPlayers.TryGetValue(sourceId, out var player) && player is not null)
            {
                player.Silenced = speaker.Silenced;
                player.Volume = speaker.Volume;
            }
        };
        return speaker;
    }
    private IReadOnlyList<ParticipantEntry> ViewerParticipants(RemoteSession session)
    {
        var entries = new List<ParticipantEntry>();
        var local = _speakers.Find(session);
        if (local is not null)
            entries.Add(new ParticipantEntry(local, true));
        // Moderation callbacks are offered only when _presentBroadcaster is set and the session is
        // the current viewer session; otherwise each entry gets a null callback.
        var moderating = _presentBroadcaster is not null && ReferenceEquals(_viewerSession, session);
        foreach (var remote in _rosterIds)
        {
            var speaker = _speakers.FindRelayed(session, remote);
            if (speaker is null)
                continue;
            // The lambda captures this iteration's remote id, so each entry moderates its own
            // participant.
            Action<bool> moderate = moderating
                ? muted => _ = SendModerationQuietlyAsync(session, remote, muted)
                : null;
            entries.Add(new ParticipantEntry(speaker, false, moderate));
        }
        return entries;
    }
    private async Task SendModerationQuietlyAsync(RemoteSession session, string targetId, bool muted)
    {
        try
        {
            await session.SendModerationAsync(targetId, muted).WaitAsync(TimeSpan.FromSeconds(5));
        }
        catch (Exception ex)
            when (ex is IOException or ObjectDisposedException or InvalidOperationException or TimeoutException or OperationCanceledException)
        {
            // Unlike roster sends, a failed moderation request is reported in the log.
            AddLog("[Ses] Sessize alma isteği gönderilemedi; bağlantı kapanıyor");
        }
    }

    private void StartUpdateChecks()
    {
        // In a packaged install no update client is created, so the loop never starts and
        // CheckUpdate_Click returns at once.
        if (Services.PackageIdentity.IsPackaged())
        {
            AboutUpdateText.Text = "Microsoft Store günceller";
            CheckUpdateBtn.IsVisible = false;
            return;
        }
        // Under --local-server the update site is the local server as well, which offers no update.
        _updateClient = new UpdateClient(OfficialServers.UseLocalServer
            ? new UpdateClientOptions { SiteOrigin = OfficialServers.LocalDevelopment }
            : null);
        _updateClient.RemoveOldFiles(Environment.ProcessPath);
        _updateCts = new CancellationTokenSource();
        AboutUpdateText.Text = "Otomatik";
        _ = UpdateLoopAsync(_updateCts.Token);
    }

    private void StopUpdateChecks()
    {
        // Cancelling ends the loop's delay; nulling the field makes later CheckForUpdateAsync
        // calls return null.
        _updateCts?.Cancel();
        _updateClient?.Dispose();
        _updateClient = null;
    }

    private async Task UpdateLoopAsync(CancellationToken ct)
    {
        // The first check waits a random 0 to 599 seconds, spreading the first checks of many
        // clients over ten minutes.
        var wait = TimeSpan.FromSeconds(Random.Shared.Next(0, 600));
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(wait, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            // A RetryLater result supplies the next wait; every other outcome, cancellation
            // included, falls back to UpdateInterval, and a cancelled token then ends the loop.
            var retry = await CheckForUpdateAsync(manual: false, ct);
            wait = retry ?? UpdateInterval;
        }
    }

    private async Task<TimeSpan?> CheckForUpdateAsync(bool manual, CancellationToken ct)
    {
        // Reading the field into a local keeps this call on one client even if StopUpdateChecks
        // nulls the field meanwhile.
        var client = _updateClient;
        if (client is null)
            return null;
        UpdateCheckResult result;
        try
        {
            // Only cancellation is caught here; other exceptions from CheckAsync propagate to the
            // caller.
            result = await client.CheckAsync(ct);
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        switch (result.Kind)
        {
            case UpdateCheckKind.UpToDate:
                // An UpToDate result also clears an earlier mandatory offer, which lifts
                // UpdateBlocksSessions.
                _updateOffer = null;
                _updateMandatory = false;
                UpdateBanner.IsVisible = false;
                AboutUpdateText.Text = "Güncel (v" + AppInfo.Version + ")";
                if (manual)
                    AddLog("[Güncelleme] BelneTor güncel");
                break;
            case UpdateCheckKind.Available:
                ShowUpdateOffer(result.Offer, manual);
                break;
            case UpdateCheckKind.RetryLater:
                // The wait is at least MinUpdateRetry: a missing RetryAfter, or one not longer
                // than that minimum, uses the minimum.
                var retry = result.RetryAfter is { } delay && delay > MinUpdateRetry ? delay : MinUpdateRetry;
                // Minutes are rounded up, so a 90-second wait is logged as 2.
                AddLog($"[Güncelleme] Sunucu meşgul; {Math.Ceiling(retry.TotalMinutes)} dakika sonra yeniden sorulacak");
                if (manual)
                    AboutUpdateText.Text = "Sunucu meşgul, sonra denenecek";
                return retry;
            default:
                AddLog("[Güncelleme] Yanıt kullanılmadı: " + result.Reason);
                if (manual)
                    AboutUpdateText.Text = "Denetlenemedi";
                break;
        }
        return null;
    }

    private void ShowUpdateOffer(UpdateOffer offer, bool manual)
    {
        // This is true when there was no earlier offer, so the log line appears once per new
        // version across repeated checks.
        var versionChanged = _updateOffer?.Version.Text != offer.Version.Text;
        _updateOffer = offer;
        _updateMandatory = offer.Mandatory;
        AboutUpdateText.Text = $"v{offer.Version} hazır";
        if (versionChanged)
            AddLog($"[Güncelleme] Yeni sürüm: {offer.Version}{(offer.Mandatory ? " (zorunlu)" : "")}");
        // A deferred optional version keeps its banner hidden on automatic checks, though offer
        // state and the About text are still updated; manual checks and mandatory offers always
        // show it.
        if (!offer.Mandatory && !manual && _updateDeferredVersion == offer.Version.Text)
            return;
        UpdateTitle.Text = offer.Mandatory
            ? $"Zorunlu güncelleme: BelneTor {offer.Version}"
            : $"Yeni sürüm hazır: BelneTor {offer.Version}";
        UpdateDetail.Text = offer.Mandatory
            ? "Bu sürüm gerekli. Güncelleme kurulana kadar yeni bağlantı açılamaz."
            : $"{offer.Size / 1048576.0:0.#} MB · BelneTor kendini günceller ve yeniden açılır.";
        UpdateLaterBtn.IsVisible = !offer.Mandatory;
        UpdateNotesBtn.IsVisible = offer.Notes.Length > 0;
        UpdateNotesBtn.Flyout = new Flyout
        {
            Content = new ScrollViewer
            {
                MaxHeight = 320,
                MaxWidth = 460,
                Content = new SelectableTextBlock { Text = offer.Notes, TextWrapping = TextWrapping.Wrap },
            },
        };
        UpdateBanner.IsVisible = true;
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        var offer = _updateOffer;
        if (offer is null || offer.Mandatory)
            return;
        // The deferral is held only in this field, so it lasts until the window is recreated.
        _updateDeferredVersion = offer.Version.Text;
        UpdateBanner.IsVisible = false;
        AddLog($"[Güncelleme] {offer.Version} ertelendi; bir sonraki açılışta yeniden sorulacak");
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // The check's retry delay is discarded here; only the background loop schedules retries.
        if (_updateClient is null || _updateBusy)
            return;
        AboutUpdateText.Text = "Denetleniyor…";
        await CheckForUpdateAsync(manual: true, CancellationToken.None);
    }

    /// <summary>
    /// True from a mandatory offer until an UpToDate result or a non-mandatory offer clears
    /// _updateMandatory.
    /// </summary>
    private bool UpdateBlocksSessions => _updateMandatory;
}
