using System.Diagnostics;
using System.Text.Json;
using BelteNex.Licensing;

namespace BelteNex.UI;

/// <summary>
/// Start-up sequence and the messages/ads popup.
/// </summary>
internal sealed partial class MainForm : Form
{
    private readonly HashSet<long> _seenMessages;
    private bool _hasAdvertisement;
    private int _messageIndex;

    protected override async void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        try
        {
            // Order matters. Both signatures are synced and the equipment settings loaded before
            // the customer logo button is refreshed. Visibility is decided only after the remote
            // equipment sync finishes.
            await LoadAdvertisementsAsync();
            await _license.SyncCustomerSignatureAsync();
            await _license.SyncBrandSignatureAsync();
            _equipmentSettings = EquipmentSettingsStore.Load();
            UpdateCustomerLogoButton();
            await SyncRemoteEquipmentAsync();
            UpdateAdvertisingVisibility();
            // Created only after the awaits above, so rotation starts once the advertisement list
            // has been loaded. Disposed when the form closes.
            var rotation = new System.Windows.Forms.Timer { Interval = 20000 };
            rotation.Tick += OnAdvertisementMessageTimerTick;
            rotation.Start();
            FormClosed += (_, _) => rotation.Dispose();
        }
        catch (Exception error) { ErrorLog.Write(error); }
    }

    /// <summary>
    /// Expects _messageIndex to be a valid index into _advertisements. An empty list returns
    /// without touching the controls.
    /// </summary>
    private async Task ShowAdvertisementAsync()
    {
        if (_advertisements.Count == 0) return;
        var ad = _advertisements[_messageIndex];
        _ad.Text = ad.Title + "\n\n" + ad.Message + (string.IsNullOrWhiteSpace(ad.TargetUrl) ? "" : "\n\nClique para saber mais.");
        _ad.Tag = ad.TargetUrl;
        _ad.Visible = true;
        _adBanner.AccessibleName = "Mensagem: " + ad.Title;
        // Without an image URL only the text button is used.
        if (string.IsNullOrWhiteSpace(ad.ImageUrl))
        {
            _adBanner.Visible = false;
            UpdateAdvertisingVisibility();
            return;
        }

        try
        {
            // The download is copied into a new Bitmap because Image.FromStream needs its stream
            // for the image's lifetime. Here both are disposed at the end of this block.
            using var stream = new MemoryStream(await AdHttp.GetByteArrayAsync(ad.ImageUrl));
            using var image = Image.FromStream(stream);
            var previous = _adBanner.Image;
            _adBanner.Image = new Bitmap(image);
            _adBanner.Visible = true;
            _ad.Visible = false;
            // The old image is disposed only after the new one is assigned, so the PictureBox
            // never holds a disposed image.
            previous?.Dispose();
        }
        catch
        {
            _adBanner.Visible = false;
            _ad.Visible = true;
        }

        UpdateAdvertisingVisibility();
    }

    private async Task LoadAdvertisementsAsync()
    {
        _advertisements = (await _license.GetActiveAdsAsync()).ToList();
        _hasAdvertisement = _advertisements.Count > 0;
        if (_messageIndex >= _advertisements.Count) _messageIndex = 0;
        await ShowAdvertisementAsync();
        UpdateAdvertisingVisibility();
    }

    /// <summary>
    /// The badge counts the messages not yet read; the popup only shows while there is one.
    /// </summary>
    private void UpdateAdvertisingVisibility()
    {
        var unread = _advertisements.Count(ad => !_seenMessages.Contains(ad.Id));
        _newsBadge.Visible = _hasAdvertisement;
        _newsCount.Text = unread.ToString();
        _newsCount.Visible = unread > 0;
        _adPanel.Visible = _hasAdvertisement;
        if (!_hasAdvertisement) _adPopup.Visible = false;
        _refreshLayout?.Invoke();
    }

    private async Task OpenNewsFromBadgeAsync() => await ToggleAdvertisementPopupAsync();

    private void OpenAdvertisement()
    {
        if (_advertisements.Count == 0 || _ad.Tag is not string url || string.IsNullOrWhiteSpace(url)) return;
        _ = _license.ReportAdClickAsync(_advertisements[_messageIndex].Id);
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception error) { ErrorLog.Write(error); }
    }

    private async Task MarkMessagesReadAsync()
    {
        var ids = _advertisements.Select(ad => ad.Id).Where(id => _seenMessages.Add(id)).ToList();
        if (ids.Count == 0) return;
        try
        {
            var path = SeenMessagesPath(_license.ApiBaseUrl);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(_seenMessages));
        }
        catch (Exception error) { ErrorLog.Write(error); }
        await _license.ReportAdImpressionsAsync(ids);
    }

    /// <summary>
    /// Read messages are kept per server, so another ApiBaseUrl starts with none read.
    /// </summary>
    private static HashSet<long> LoadSeenMessages(string apiBaseUrl)
    {
        try
        {
            var path = SeenMessagesPath(apiBaseUrl);
            if (File.Exists(path)) return JsonSerializer.Deserialize<HashSet<long>>(File.ReadAllText(path)) ?? new HashSet<long>();
        }
        catch { }
        return new HashSet<long>();
    }

    private static string SeenMessagesPath(string apiBaseUrl)
    {
        var host = new string(apiBaseUrl.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteNex", "mensagens-lidas-" + host + ".json");
    }
}
