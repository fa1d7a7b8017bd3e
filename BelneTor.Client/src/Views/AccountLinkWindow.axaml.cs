using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using BelneTor.Core.Models;
using BelneTor.Core.Services;

namespace BelneTor.Client.Views;

/// <summary>
/// BelneTor Lisans servisine cihaz verebilmek için BelneTor hesabına bağlanma penceresi.
/// Cihaz, parolanın yazıldığı bir sayfa göstermez: ekranda kısa bir kod gösterilir,
/// tarayıcıda açılan sayfada aynı kod onaylanır — sahiplik (email, parola) web sitesinde
/// girilir, uygulama hiçbir zaman görmez.
/// </summary>
public partial class AccountLinkWindow : Window
{
    private readonly LicenseClient? _license;
    private readonly string _deviceId = "";
    private CancellationTokenSource? _cts;
    private DeviceLinkTicket? _ticket;

    /// <summary>
    /// Başarılı bağlamadan sonra dolar (aksi halde null).
    /// </summary>
    public DeviceLinkResult? Result { get; private set; }

    // XAML'den yüklenen Designer için gerekli DefaultConstructor
    public AccountLinkWindow()
    {
        InitializeComponent();
    }

    /// <param name="license">Lisans sunucusu istemcisi — null ise pencere hiçbir şey yapmaz.</param>
    /// <param name="deviceId">Bu cihazın lisans DeviceId'si.</param>
    /// <param name="trialEnded">
    /// true ise net bir "deneme bitti" metni, kapatma düğmesinde ise
    /// "bağlantılar kapalı kalır" uyarısı gösterilir.
    /// </param>
    public AccountLinkWindow(LicenseClient license, string deviceId, bool trialEnded)
        : this()
    {
        _license = license;
        _deviceId = deviceId;
        if (trialEnded)
        {
            TitleText.Text = "Deneme süren doldu";
            ReasonText.Text = "BelneTor'i kullanmaya devam etmek için bu bilgisayarı ücretsiz " +
                              "bir BelneTor hesabına bağla. Parolanı uygulamaya yazmazsın; " +
                              "giriş belnetor.tr'de yapılır.";
            CloseBtn.Content = "Şimdi değil (bağlantılar kapalı kalır)";
        }

        // The handlers are wired only here, so the designer constructor never contacts the server.
        Opened += async (_, _) => await RunAsync();
        // Closing cancels any in-flight fetch or wait so it stops without touching the closed
        // window.
        Closing += (_, _) => _cts?.Cancel();
    }

    private async Task RunAsync()
    {
        if (_license is null) return;

        // Cancelling the previous round first makes its pending await end in
        // OperationCanceledException, so a stale fetch or wait returns quietly instead of
        // overwriting this round's code or status.
        _cts?.Cancel();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;

        // The old ticket is cleared so copy and open cannot act on an outdated code while the new
        // one is being fetched.
        _ticket = null;
        CodeText.Text = "····-····";
        OpenBrowserBtn.IsEnabled = false;
        CopyCodeBtn.IsEnabled = false;
        NewCodeBtn.IsVisible = false;
        SetStatus("Kod alınıyor…", "TextMutedBrush");

        DeviceLinkTicket ticket;
        try
        {
            ticket = await _license.StartDeviceLinkAsync(_deviceId, ct);
            _ticket = ticket;
        }
        catch (InvalidOperationException ex)
        {
            SetStatus(ex.Message, "DangerBrush");
            NewCodeBtn.Content = "Tekrar dene";
            NewCodeBtn.IsVisible = true;
            return;
        }
        catch (OperationCanceledException)
        {
            // Pencere kapandı / yeni tur başladı — hangisi olduğu önemli değil
            return;
        }

        CodeText.Text = ticket.UserCode;
        OpenBrowserBtn.IsEnabled = true;
        CopyCodeBtn.IsEnabled = true;

        // The time left is rounded to whole minutes and never shown below 1. For example, 9.6
        // minutes shows as 10, and 0.2 minutes or an already passed expiry shows as 1.
        var minutesLeft = Math.Max(1, (int)Math.Round((ticket.ExpiresAt - DateTimeOffset.UtcNow).TotalMinutes));
        SetStatus($"Sitede onaylamanı bekliyorum… Kod {minutesLeft} dakika geçerli.", "WarningBrush");

        DeviceLinkResult result;
        try
        {
            result = await _license.WaitForDeviceLinkAsync(ticket, _deviceId, ct);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        // Any status other than Linked ends the round here. Result stays null, and a fresh code
        // is only requested through NewCodeBtn.
        if (result.Status != DeviceLinkStatus.Linked)
        {
            OpenBrowserBtn.IsEnabled = false;
            SetStatus(result.Message ?? "Bağlama tamamlanamadı.", "DangerBrush");
            NewCodeBtn.Content = "Yeni kod al";
            NewCodeBtn.IsVisible = true;
            return;
        }

        // Result is only set on acceptance, so callers can treat null as not linked.
        Result = result;
        OpenBrowserBtn.IsEnabled = false;
        SetStatus(result.AccountEmail is { Length: > 0 } accountEmail ? $"Bağlandı: {accountEmail}" : "Bağlandı.", "SuccessBrush");
        CloseBtn.Content = "Kapat";
        await Task.Delay(1200);   // Onay mesajının okunması için kısa pay
        Close();
    }

    private void SetStatus(string text, string brushKey)
    {
        StatusText.Text = text;
        // If the brush key is not found, the dot keeps its previous colour.
        if (this.TryFindResource(brushKey, out var res) && res is Avalonia.Media.IBrush brush)
            StatusDot.Fill = brush;
    }

    private void OpenBrowser_Click(object? sender, RoutedEventArgs e)
    {
        // Adres her zaman sunucunun verdiği bağlama biletinden gelir; yalnız https açılır.
        var uri = _ticket?.VerificationUri;
        // A missing ticket or any scheme other than https opens nothing.
        if (uri is not { Scheme: "https" }) return;
        try
        {
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // The address is shown so the user can open it by hand.
            SetStatus($"Tarayıcı açılamadı. Adres: {uri.AbsoluteUri}", "WarningBrush");
        }
    }

    private async void CopyCode_Click(object? sender, RoutedEventArgs e)
    {
        if (_ticket is null || Clipboard is null) return;
        await Clipboard.SetTextAsync(_ticket.UserCode);
        CopyCodeText.Text = "Kopyalandı";
    }

    private async void NewCode_Click(object? sender, RoutedEventArgs e)
        => await RunAsync();

    private void Close_Click(object? sender, RoutedEventArgs e)
        => Close();
}
