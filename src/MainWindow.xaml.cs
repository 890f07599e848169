using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using LightVoice.Models;
using LightVoice.Services;

namespace LightVoice;

/// <summary>
/// The program's one window: the sign-in view and the main view in turn. It creates the API,
/// realtime and update clients and is the only place they are used from.
/// </summary>
public partial class MainWindow : Window
{
    private readonly ApiClient _api = new();
    private readonly RealtimeClient _realtime;
    private readonly UpdateService _updates;
    private readonly System.Windows.Forms.NotifyIcon _tray;
    private readonly ObservableCollection<Message> _messages = new();
    private Member _me = new();
    private Channel? _channel;
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        MessageList.ItemsSource = _messages;
        _realtime = new RealtimeClient(_api, a => Dispatcher.BeginInvoke(a));
        _realtime.MessagesReceived += list => AddMessages(list, scroll: true);
        _realtime.ConnectionChanged += OnConnectionChanged;
        _updates = new UpdateService(_api);

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "LightVoice",
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
            Visible = true,
        };
        _tray.ContextMenuStrip.Items.Add("Ava", null, (_, _) => RestoreFromTray());
        _tray.ContextMenuStrip.Items.Add("Välju", null, (_, _) => { _exiting = true; Close(); });
        _tray.DoubleClick += (_, _) => RestoreFromTray();

        Start();
    }

    /// <summary>Starts the program without showing the window; the tray icon brings it back.</summary>
    public void StartHidden() => Hide();

    /// <summary>Shows the window again, restored from minimized and in front.</summary>
    public void RestoreFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    private async void Start()
    {
        UpdateService.ClearStaged();
        if (Settings.Current.AutoUpdate) _ = CheckForUpdateAsync();
        ShowLogin();
        if (string.IsNullOrEmpty(Settings.Current.Token)) return;
        try
        {
            await ShowMainAsync((await _api.MeAsync()).User);
        }
        catch (ApiException ex)
        {
            LoginError.Text = ex.Message;
        }
    }

    /// <summary>Runs what the user started; a server error is shown to them and ends nothing.</summary>
    private async Task<bool> Try(Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException)
        {
            MessageBox.Show(this, ex.Message, "LightVoice", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private static void OpenInShell(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

    // ---- sign-in ----------------------------------------------------------

    private void ShowLogin()
    {
        var s = Settings.Current;
        ServerBox.Text = s.ServerUrl;
        EmailBox.Text = s.Email ?? "";
        RememberBox.IsChecked = s.Remember;
        MainView.Visibility = Visibility.Collapsed;
        LoginView.Visibility = Visibility.Visible;
    }

    private async void Login_Click(object sender, RoutedEventArgs e) =>
        await SignInAsync(() => _api.LoginAsync(EmailBox.Text, PasswordInput.Password));

    private async void Register_Click(object sender, RoutedEventArgs e) =>
        await SignInAsync(() => _api.RegisterAsync(EmailBox.Text, PasswordInput.Password, NameBox.Text, InviteBox.Text));

    private async Task SignInAsync(Func<Task<AuthResult>> call)
    {
        LoginError.Text = "";
        _api.SetServer(ServerBox.Text);
        try
        {
            var auth = await call();
            var s = Settings.Current;
            s.ServerUrl = _api.BaseUrl;
            s.UserId = auth.User.Id;
            s.DisplayName = auth.User.DisplayName;
            s.Email = auth.User.Email;
            s.Remember = RememberBox.IsChecked == true;
            s.Token = s.Remember ? auth.Token : null;
            s.SaveNow();
            PasswordInput.Clear();
            await ShowMainAsync(auth.User);
        }
        catch (ApiException ex)
        {
            LoginError.Text = ex.Message;
        }
    }

    private async Task ShowMainAsync(Member me)
    {
        _me = me;
        MeName.Text = me.DisplayName;
        LoginView.Visibility = Visibility.Collapsed;
        MainView.Visibility = Visibility.Visible;
        CloseChannel();
        await Try(async () =>
        {
            await LoadChannelsAsync();
            if (ChannelRow(Settings.Current.LastChannel) != null) await OpenChannelAsync(Settings.Current.LastChannel);
        });
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        _realtime.Stop();
        await _api.LogoutAsync();
        Settings.Current.ClearSession();
        _channel = null;
        _messages.Clear();
        ChannelList.Items.Clear();
        ShowLogin();
    }

    // ---- channels ---------------------------------------------------------

    private ListBoxItem? ChannelRow(int id) =>
        ChannelList.Items.OfType<ListBoxItem>().FirstOrDefault(i => (int)i.Tag == id);

    private async Task LoadChannelsAsync()
    {
        var channels = (await _api.ListChannelsAsync()).Channels;
        ChannelList.Items.Clear();
        foreach (var c in channels)
        {
            var label = new TextBlock();
            label.Inlines.Add(new Bold(new Run(Lang.ChannelInitials(c.Name))));
            label.Inlines.Add(new Run("  " + c.Name));
            ChannelList.Items.Add(new ListBoxItem { Content = label, Tag = c.Id });
        }
        if (_channel != null) ChannelList.SelectedItem = ChannelRow(_channel.Id);
    }

    private async void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ChannelList.SelectedItem is ListBoxItem { Tag: int id } && id != _channel?.Id)
            await Try(() => OpenChannelAsync(id));
    }

    private async Task OpenChannelAsync(int id)
    {
        var opened = await _api.GetChannelAsync(id);
        var page = await _api.ListMessagesAsync(id);
        _channel = opened.Channel;
        ChannelTitle.Text = _channel.Name;
        ChannelTopic.Text = _channel.Topic;
        ChannelView.Visibility = Visibility.Visible;
        _messages.Clear();
        AddMessages(page.Messages, scroll: true);
        _realtime.Start(id, _messages.LastOrDefault()?.Id ?? 0);
        Settings.Current.LastChannel = id;
        Settings.Current.Save();
        ChannelList.SelectedItem = ChannelRow(id);
    }

    /// <summary>No channel open: the realtime client runs its idle loop.</summary>
    private void CloseChannel()
    {
        _channel = null;
        _messages.Clear();
        ChannelView.Visibility = Visibility.Collapsed;
        ChannelList.SelectedItem = null;
        _realtime.Start(0);
    }

    // ---- messages ---------------------------------------------------------

    /// <summary>Adds the open channel's messages that are not shown yet, in id order.</summary>
    private void AddMessages(IEnumerable<Message> list, bool scroll = false)
    {
        foreach (var m in list)
        {
            if (m.ChannelId != _channel?.Id || _messages.Any(x => x.Id == m.Id)) continue;
            var i = _messages.Count;
            while (i > 0 && _messages[i - 1].Id > m.Id) i--;
            _messages.Insert(i, m);
        }
        if (scroll && _messages.Count > 0) MessageList.ScrollIntoView(_messages[^1]);
    }

    private async void LoadOlder_Click(object sender, RoutedEventArgs e)
    {
        if (_channel is not { } channel) return;
        await Try(async () =>
            AddMessages((await _api.ListMessagesAsync(channel.Id, _messages.FirstOrDefault()?.Id ?? 0)).Messages));
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private async void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            await SendAsync();
        }
    }

    private async Task SendAsync()
    {
        var text = InputBox.Text;
        if (_channel is not { } channel || string.IsNullOrWhiteSpace(text)) return;
        await Try(async () =>
        {
            var sent = await _api.SendMessageAsync(channel.Id, text);
            InputBox.Clear();
            AddMessages([sent.Item], scroll: true);
            _realtime.Nudge();
        });
    }

    private void OnConnectionChanged(bool online, string? reason)
    {
        OfflineText.Text = "Ühendus serveriga puudub: " + reason;
        OfflineBanner.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- updates ----------------------------------------------------------

    private async Task CheckForUpdateAsync()
    {
        try
        {
            if (await _updates.CheckAsync() is not { } manifest) return;
            UpdateText.Text = $"Uus versioon {manifest.Version} on saadaval.";
            UpdateBanner.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            Log.Warn("Update check failed: " + ex.Message);
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        if (_updates.Available is not { } manifest) return;
        if (!UpdateService.CanSelfUpdate())
        {
            OpenInShell(manifest.Url);
            return;
        }
        UpdateButton.IsEnabled = false;
        var progress = new Progress<double>(p => UpdateText.Text = $"Laadin uuendust... {p:P0}");
        if (await _updates.DownloadAsync(manifest, progress) && _updates.ApplyAndRestart())
        {
            _exiting = true;
            Application.Current.Shutdown();
            return;
        }
        UpdateText.Text = "Uuendust ei õnnestunud paigaldada, vaata logi.";
        UpdateButton.IsEnabled = true;
    }

    // ---- tray -------------------------------------------------------------

    protected override void OnStateChanged(EventArgs e)
    {
        if (WindowState == WindowState.Minimized && Settings.Current.MinimizeToTray) Hide();
        base.OnStateChanged(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        if (!_exiting && Settings.Current.CloseToTray)
        {
            e.Cancel = true;
            Hide();
        }
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        _realtime.Stop();
        _tray.Dispose();
        base.OnClosed(e);
    }
}
