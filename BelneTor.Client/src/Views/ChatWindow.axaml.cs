using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using BelneTor.Client.Services;
using BelneTor.Core;
using BelneTor.Core.Protocol;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;

namespace BelneTor.Client.Views;

/// <summary>
/// Bağlı oturum üzerinden iki yönlü metin sohbeti.
/// </summary>
public partial class ChatWindow : Window
{
    private const double BubbleMaxWidth = 290;
    private const int LengthWarningFrom = 3500; // 4000 sınırından önce uyar

    /// <summary>
    /// Tıklanabilir bağlantılarda el imleci.
    /// </summary>
    private static readonly Cursor HandCursor = new(StandardCursorType.Hand);

    /// <summary>
    /// Metin üzerinde varsayılan I-ışını imleci.
    /// </summary>
    private static readonly Cursor TextCursor = new(StandardCursorType.Ibeam);

    private readonly string _localDeviceId;
    private readonly string _peerDeviceId;

    /// <summary>
    /// Kullanıcı bir mesaj gönderdiğinde tetiklenen olay
    /// </summary>
    public event Func<string, Task>? SendMessageRequested;

    /// <summary>
    /// Sohbet penceresinin başlatılması.
    /// </summary>
    public ChatWindow(string localDeviceId, string peerDeviceId)
    {
        InitializeComponent();
        _localDeviceId = localDeviceId;
        _peerDeviceId = peerDeviceId;
        PeerIdHeader.Text = FormatId(peerDeviceId);
        MessageInput.MaxLength = ChatMessageData.MaxTextLength;
        // Tunnel routing lets this handler see Enter before the TextBox, which accepts returns,
        // inserts a new line.
        MessageInput.AddHandler(KeyDownEvent, MessageInput_KeyDown, RoutingStrategies.Tunnel);
        PositionBottomRight();
    }

    /// <summary>
    /// Pencereyi birincil ekranın çalışma alanında sağ alta yerleştirir.
    /// </summary>
    private void PositionBottomRight()
    {
        var screen = Screens.Primary;
        if (screen is null)
        {
            // With no primary screen the window keeps its default position.
            return;
        }

        var area = screen.WorkingArea;
        var scaling = screen.Scaling;
        // The offsets are in device pixels: at scaling 1.5 the left edge sits ceil((380 + 312) *
        // 1.5) = 1038 px left of the working area's right edge, and the top sits ceil((540 + 16) *
        // 1.5) = 834 px above its bottom.
        Position = new PixelPoint(
            area.Right - (int)Math.Ceiling((Width + 312) * scaling),
            area.Bottom - (int)Math.Ceiling((Height + 16) * scaling));
    }

    /// <summary>
    /// Gelen sohbet mesajını balon olarak kaydırma görünümüne ekler
    /// </summary>
    public void ReceiveMessage(ChatMessageData msg)
    {
        // A message carrying the local device ID is drawn as our own bubble on the right.
        var isMine = msg.SenderDeviceId == _localDeviceId;
        // TimestampUtc is in Unix milliseconds and is shown in local time.
        AddBubble(msg.Text, isMine,
            DateTimeOffset.FromUnixTimeMilliseconds(msg.TimestampUtc).LocalDateTime);
    }

    /// <summary>
    /// Bir mesaj balonunu kaydırma görünümüne ekler ve aşağı kaydırır.
    /// Saat damgası baloncuğun altında sağa hizalanır.
    /// </summary>
    private void AddBubble(string text, bool isMine, DateTime time)
    {
        var bubble = new Border
        {
            Background = new SolidColorBrush(isMine
                ? Color.Parse("#FF4A6CF7")
                : Color.Parse("#FF2D2D2D")),
            CornerRadius = isMine
                ? new CornerRadius(12, 12, 4, 12)
                : new CornerRadius(12, 12, 12, 4),
            Padding = new Thickness(12, 8, 12, 8),
            Margin = new Thickness(isMine ? 48 : 0, 2, isMine ? 0 : 48, 2),
            HorizontalAlignment = isMine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            MaxWidth = BubbleMaxWidth
        };

        var content = new StackPanel();
        content.Children.Add(CreateMessageText(text, isMine));
        content.Children.Add(new TextBlock
        {
            Text = time.ToString("HH:mm", CultureInfo.InvariantCulture),
            FontSize = 9,
            Foreground = new SolidColorBrush(isMine
                ? Color.Parse("#AAE8E8F0")
                : Color.Parse("#FF666666")),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 2, 0, 0)
        });

        bubble.Child = content;
        MessagesPanel.Children.Add(bubble);

        // Yeni mesaj geldiğinde aşağı kaydır
        MessagesScroll.ScrollToEnd();
    }

    /// <summary>
    /// Balondaki metin: web adresi olabilecek kısımlar (<see cref="ChatLinks"/>)
    /// altı çizili, tıklanınca varsayılan tarayıcıda açılır. Sağ
    /// tuşla mesajın metnini kopyalamaya olanak verir.
    /// </summary>
    private SelectableTextBlock CreateMessageText(string text, bool isMine)
    {
        var textColor = isMine
            ? Colors.White
            : Color.Parse("#FFE8E8F0");
        var textBlock = new SelectableTextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(textColor),
            // Seçim vurgusu kabarcık zeminiyle uyumlu olsun
            SelectionBrush = new SolidColorBrush(Color.Parse(
                isMine ? "#66FFFFFF" : "#663B82F6")),
            // Uzun metinler balonu genişletmesin diye sarılma
            TextWrapping = TextWrapping.Wrap,
            Cursor = TextCursor
        };

        var linkBrush = new SolidColorBrush(isMine
            ? Colors.White
            : Color.Parse("#FF60A5FA"));

        // Her parça ayrı Run; bağlantı parçalarının metin aralıkları
        // tıklama testi için saklanır
        var inlines = new InlineCollection();
        var runLinks = new List<(int Start, int End, Uri Link)>();
        var position = 0;
        foreach (var segment in ChatLinks.Split(text))
        {
            var run = new Run(segment.Text);
            if (segment.Link is { } link)
            {
                run.Foreground = linkBrush;
                run.TextDecorations = TextDecorations.Underline;
                runLinks.Add((position, position + segment.Text.Length, link));
            }

            inlines.Add(run);
            position += segment.Text.Length;
        }

        textBlock.Inlines = inlines;
        // Messages without links get no pointer handlers and no hand cursor.
        if (runLinks.Count > 0)
        {
            AttachLinks(textBlock, runLinks);
        }

        AttachCopyMenu(textBlock, text);
        return textBlock;
    }

    /// <summary>
    /// Web adresleri üzerinde el imleci ve hedef adresi gösteren ipucu;
    /// tıklanınca varsayılan tarayıcıda açılır. Basma ile bırakma arasında
    /// imleç 4px'ten fazla hareket ettiyse bu bir seçim sayılır, bağlantı açılmaz.
    /// </summary>
    private void AttachLinks(SelectableTextBlock block, List<(int Start, int End, Uri Link)> links)
    {
        Uri? HitTest(Point point)
        {
            var layout = block.TextLayout;
            // The layout hit test works in layout coordinates, which start inside the block's
            // padding.
            var relative = new Point(
                point.X - block.Padding.Left,
                point.Y - block.Padding.Top);
            var hit = layout.HitTestPoint(relative);
            if (!hit.IsInside)
            {
                return null;
            }

            foreach (var (start, end, link) in links)
            {
                if (hit.TextPosition >= start && hit.TextPosition < end)
                {
                    return link;
                }
            }

            return null;
        }

        block.PointerMoved += (s, e) =>
        {
            var link = HitTest(e.GetPosition(block));
            block.Cursor = link is null ? TextCursor : HandCursor;

            // İpucu gerçek hedefi gösterir
            ToolTip.SetTip(block, link?.AbsoluteUri);
        };
        // Clears the tooltip so it does not stay on the block after the pointer leaves.
        block.PointerExited += (s, e) => ToolTip.SetTip(block, null);

        var pressedAt = (Point?)null;
        // Handled events are also seen, so the press is recorded even when text selection marks it
        // handled.
        block.AddHandler(PointerPressedEvent, (s, e) =>
        {
            // A non-left press clears the stored point, so releasing a right click never opens a
            // link.
            pressedAt = e.GetCurrentPoint(block).Properties.IsLeftButtonPressed
                ? e.GetPosition(block)
                : null;
        }, RoutingStrategies.Tunnel, handledEventsToo: true);
        block.AddHandler(PointerReleasedEvent, (s, e) =>
        {
            if (pressedAt is not { } pressed)
            {
                return;
            }

            // Cleared before the checks so one press opens at most one link.
            pressedAt = null;
            var release = e.GetPosition(block);

            // Basılan noktadan 4px'ten fazla uzaklaşıldıysa tıklama sayılmaz
            if (Math.Abs(release.X - pressed.X) > 4 || Math.Abs(release.Y - pressed.Y) > 4)
            {
                return;
            }

            var link = HitTest(release);
            if (link is not null)
            {
                OpenLink(link);
            }
        }, RoutingStrategies.Bubble, handledEventsToo: true);
    }

    /// <summary>
    /// Sağ tık menüsü: seçili metni (seçim yoksa tüm mesajı) kopyalama ve
    /// tüm mesajı kopyalama. Varsayılan ContextFlyout kaldırılır.
    /// </summary>
    private void AttachCopyMenu(SelectableTextBlock block, string text)
    {
        var copySelected = new MenuItem { Header = "Kopyala" };
        copySelected.Click += async (_, _) =>
        {
            var selected = block.SelectedText;
            // An empty selection copies the whole message.
            await CopyAsync(string.IsNullOrEmpty(selected) ? text : selected);
        };

        var copyAll = new MenuItem { Header = "Mesajın tamamını kopyala" };
        copyAll.Click += async (_, _) => await CopyAsync(text);

        block.ContextFlyout = null;
        block.ContextMenu = new ContextMenu { ItemsSource = new[] { copySelected, copyAll } };
    }

    private async Task CopyAsync(string text)
    {
        // With no clipboard available, copying silently does nothing.
        var clipboard = Clipboard;
        if (clipboard is null)
        {
            return;
        }

        await clipboard.SetTextAsync(text);
    }

    /// <summary>
    /// Bağlantıyı varsayılan tarayıcıda açar. Yalnızca http/https şemaları
    /// kabul edilir.
    /// </summary>
    private static void OpenLink(Uri link)
    {
        if (link.Scheme != Uri.UriSchemeHttp && link.Scheme != Uri.UriSchemeHttps)
        {
            return;
        }

        try
        {
            // Shell execute hands the URL to the system's default handler; the returned process,
            // which may be null, is released at once.
            Process.Start(new ProcessStartInfo(link.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException)
        {
            // Varsayılan tarayıcı yok — sessizce geç
        }
    }

    private async void SendMessage()
    {
        var text = (MessageInput.Text ?? "").Trim();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Keeps a sent message within the same 4000-character limit as the input box.
        if (text.Length > ChatMessageData.MaxTextLength)
        {
            text = text[..ChatMessageData.MaxTextLength];
        }

        MessageInput.Text = "";
        // The bubble is shown before sending and stays even if sending fails.
        AddBubble(text, true, DateTime.Now);

        if (SendMessageRequested is { } send)
        {
            try
            {
                // This method is async void, so an exception escaping here could not be caught by
                // any caller; every send failure is swallowed.
                await send(text);
            }
            catch
            {
                // Gönderim hatası pencereyi düşürmesin
            }
        }
    }

    private void SendButton_Click(object? sender, RoutedEventArgs e)
    {
        SendMessage();
    }

    /// <summary>
    /// Enter gönderir, Shift+Enter yeni satır.
    /// </summary>
    private void MessageInput_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }

        // Marking Enter handled keeps the TextBox from adding a line break to the text being sent.
        e.Handled = true;
        SendMessage();
    }

    private void MessageInput_TextChanged(object? sender, TextChangedEventArgs e)
    {
        var len = MessageInput.Text?.Length ?? 0;
        // The counter appears only from 3500 characters up, e.g. "3500 / 4000".
        LengthText.IsVisible = len >= LengthWarningFrom;
        LengthText.Text = $"{len} / {ChatMessageData.MaxTextLength}";
    }

    /// <summary>
    /// Kapatma düğmesi pencereyi gizler, tamamen kapatmıyor — böylece
    /// geçmiş korunur
    /// </summary>
    private void CloseButton_Click(object? sender, RoutedEventArgs e)
    {
        Hide();
    }

    private void TitleBar_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
        {
            BeginMoveDrag(e);
        }
    }

    private static string FormatId(string id)
    {
        var digits = id.Replace("-", "").Replace(" ", "");
        // "123-456-789" or "123 456 789" becomes "123 456 789"; IDs with any other digit count are
        // shown unchanged.
        return digits.Length == DeviceId.Length
            ? $"{digits[..3]} {digits[3..6]} {digits[6..]}"
            : id;
    }
}
