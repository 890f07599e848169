using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using LightVoice.Models;
using LightVoice.Services;
using Microsoft.Win32;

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
    /// <summary>Avatars by user id; they live here, not on Member, so models stay free of WPF.</summary>
    private readonly Dictionary<int, Task<ImageSource?>> _avatars = new();
    private List<Member> _members = new();
    private Member _me = new();
    private Channel? _channel;
    private bool _inVoice;
    private bool _exiting;

    public MainWindow()
    {
        InitializeComponent();
        MessageList.ItemsSource = _messages;
        // BeginInvoke queues each callback on this window's dispatcher rather than running it
        // inline, so the realtime handlers below can touch controls and _messages.
        _realtime = new RealtimeClient(_api, a => Dispatcher.BeginInvoke(a));
        _realtime.MessagesReceived += list => AddMessages(list, scroll: true);
        _realtime.RosterUpdated += OnRoster;
        _realtime.ConnectionChanged += OnConnectionChanged;
        _updates = new UpdateService(_api);
        SettingsPanel.DataContext = Settings.Current;

        _tray = new System.Windows.Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "LightVoice",
            ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip(),
            Visible = true,
        };
        _tray.ContextMenuStrip.Items.Add("Ava", null, (_, _) => RestoreFromTray());
        // _exiting is set before Close so OnClosing does not turn this exit into a hide to the
        // tray.
        _tray.ContextMenuStrip.Items.Add("Välju", null, (_, _) => { _exiting = true; Close(); });
        _tray.DoubleClick += (_, _) => RestoreFromTray();

        // Start is async void and runs from the constructor; the constructor returns at its first
        // await.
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
        // The task is discarded; CheckForUpdateAsync catches and logs every exception itself.
        if (Settings.Current.AutoUpdate) _ = CheckForUpdateAsync();
        // The sign-in view comes first, so a missing token or a failed MeAsync leaves the user on
        // it.
        ShowLogin();
        if (string.IsNullOrEmpty(Settings.Current.Token)) return;
        try
        {
            await ShowMainAsync((await _api.MeAsync()).User);
        }
        catch (ApiException ex)
        {
            // Only ApiException is caught here; its server text goes to the sign-in form.
            LoginError.Text = ex.Message;
        }
    }

    /// <summary>Runs what the user started; a server error is shown to them and ends nothing.</summary>
    private async Task<bool> Try(Func<Task> action)
    {
        // The result lets callers skip follow-up steps when the server refused. Exceptions of
        // other types still propagate.
        try
        {
            await action();
            return true;
        }
        catch (Exception ex) when (ex is ApiException or HttpRequestException or IOException)
        {
            MessageBox.Show(this, ex.Message, "LightVoice", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }
    }

    private static void OpenInShell(string target) =>
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });

    /// <summary>A small dialog of text fields; their texts, or null when cancelled.</summary>
    private string[]? Prompt(string title, params (string Label, string Value)[] fields)
    {
        // Boxes are added in field order, so the returned array is indexed like fields.
        var panel = new StackPanel { Margin = new Thickness(12), MinWidth = 280 };
        var boxes = new List<TextBox>();
        foreach (var (label, value) in fields)
        {
            panel.Children.Add(new TextBlock { Text = label });
            boxes.Add(new TextBox { Text = value, Margin = new Thickness(0, 2, 0, 8) });
            panel.Children.Add(boxes[^1]);
        }
        var ok = new Button { Content = "OK", IsDefault = true, Width = 80 };
        panel.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Children = { ok, new Button { Content = "Loobu", IsCancel = true, Width = 80, Margin = new Thickness(6, 0, 0, 0) } },
        });
        var dialog = new Window
        {
            Title = title, Owner = this, Content = panel, ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight, WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        // Cancel needs no handler because IsCancel closes with a false DialogResult. Setting
        // DialogResult to true closes the dialog.
        ok.Click += (_, _) => dialog.DialogResult = true;
        // This assumes at least one field; with none, boxes[0] throws.
        dialog.Loaded += (_, _) => boxes[0].Focus();
        return dialog.ShowDialog() == true ? boxes.Select(b => b.Text).ToArray() : null;
    }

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
        // The server is set before the call so sign-in goes to the typed address; BaseUrl is
        // stored afterwards as the client holds it.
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
            // The token is stored only with Remember; without it Start finds no token and stays on
            // sign-in.
            s.Token = s.Remember ? auth.Token : null;
            s.SaveNow();
            // The password is cleared only after a successful sign-in, so a failed one can be
            // retried.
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
        // This resets to no open channel and starts the idle loop before the channel list loads.
        CloseChannel();
        await Try(async () =>
        {
            await LoadChannelsAsync();
            // The last channel is reopened only if it is still listed, so a channel left or
            // deleted since is not requested.
            if (ChannelRow(Settings.Current.LastChannel) != null) await OpenChannelAsync(Settings.Current.LastChannel);
        });
    }

    private async void Logout_Click(object sender, RoutedEventArgs e)
    {
        // Voice must end while _channel is still set; EndVoiceAsync needs it to send the bye.
        await EndVoiceAsync();
        // The realtime client stops before the token is dropped.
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

    /// <summary>
    /// Each row's Tag holds the channel id as an int; ChannelRow casts it and relies on that.
    /// </summary>
    private async Task LoadChannelsAsync()
    {
        var channels = (await _api.ListChannelsAsync()).Channels;
        // Clearing the items fires SelectionChanged with nothing selected, which the handler
        // ignores.
        ChannelList.Items.Clear();
        foreach (var c in channels)
        {
            var label = new TextBlock();
            label.Inlines.Add(new Bold(new Run(Lang.ChannelInitials(c.Name))));
            label.Inlines.Add(new Run("  " + c.Name));
            ChannelList.Items.Add(new ListBoxItem { Content = label, Tag = c.Id });
        }
        // Reselecting the open channel fires SelectionChanged with the same id, so it is not
        // reopened.
        if (_channel != null) ChannelList.SelectedItem = ChannelRow(_channel.Id);
    }

    private async void ChannelList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The id check keeps a selection set in code, such as in OpenChannelAsync or
        // LoadChannelsAsync, from opening the channel again.
        if (ChannelList.SelectedItem is ListBoxItem { Tag: int id } && id != _channel?.Id)
            await Try(() => OpenChannelAsync(id));
    }

    private async Task OpenChannelAsync(int id)
    {
        // Voice is left in the old channel while _channel still points to it.
        await EndVoiceAsync();
        _avatars.Clear();
        // Both requests finish before any view state changes, so a failure leaves the previous
        // messages and members shown.
        var opened = await _api.GetChannelAsync(id);
        var page = await _api.ListMessagesAsync(id);
        // _channel must be set before AddMessages, which drops messages of any other channel.
        _channel = opened.Channel;
        ChannelTitle.Text = _channel.Name;
        ChannelTopic.Text = _channel.Topic;
        ChannelView.Visibility = Visibility.Visible;
        _messages.Clear();
        AddMessages(page.Messages, scroll: true);
        ShowMembers(opened.Members);
        // Realtime resumes after the newest loaded message, or from 0 when the channel has none.
        _realtime.Start(id, _messages.LastOrDefault()?.Id ?? 0);
        Settings.Current.LastChannel = id;
        Settings.Current.Save();
        // Selection comes last; the SelectionChanged it raises sees the same id and does nothing.
        ChannelList.SelectedItem = ChannelRow(id);
    }

    /// <summary>No channel open: the realtime client runs its idle loop.</summary>
    private void CloseChannel()
    {
        _channel = null;
        _messages.Clear();
        ShowMembers([]);
        ChannelView.Visibility = Visibility.Collapsed;
        ChannelList.SelectedItem = null;
        _realtime.Start(0);
    }

    private async void CreateChannel_Click(object sender, RoutedEventArgs e)
    {
        if (Prompt("Uus kanal", ("Nimi", ""), ("Teema", "")) is { } f)
            await Try(() => OpenNewChannelAsync(_api.CreateChannelAsync(f[0], f[1])));
    }

    private async void JoinByCode_Click(object sender, RoutedEventArgs e)
    {
        if (Prompt("Liitu kanaliga", ("Kutsekood", "")) is { } f)
            await Try(() => OpenNewChannelAsync(_api.JoinByCodeAsync(f[0])));
    }

    private async Task OpenNewChannelAsync(Task<ChannelResult> call)
    {
        var id = (await call).Channel.Id;
        // The list is reloaded first so OpenChannelAsync can find and select the new row.
        await LoadChannelsAsync();
        await OpenChannelAsync(id);
    }

    private async void EditChannel_Click(object sender, RoutedEventArgs e)
    {
        if (_channel is not { } channel ||
            Prompt("Muuda kanalit", ("Nimi", channel.Name), ("Teema", channel.Topic)) is not { } f) return;
        await Try(async () =>
        {
            _channel = (await _api.RenameChannelAsync(channel.Id, f[0], f[1])).Channel;
            ChannelTitle.Text = _channel.Name;
            ChannelTopic.Text = _channel.Topic;
            await LoadChannelsAsync();
        });
    }

    private async void DeleteChannel_Click(object sender, RoutedEventArgs e) =>
        await DropChannelAsync("Kas kustutada kanal {0} koos sõnumitega?", id => _api.DeleteChannelAsync(id));

    private async void LeaveChannel_Click(object sender, RoutedEventArgs e) =>
        await DropChannelAsync("Kas lahkuda kanalist {0}?", id => _api.LeaveChannelAsync(id));

    /// <summary>Deletes or leaves the open channel; afterwards no channel is open.</summary>
    private async Task DropChannelAsync(string question, Func<int, Task> call)
    {
        if (_channel is not { } channel || MessageBox.Show(this, string.Format(question, channel.Name), "LightVoice",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        // Voice ends even when the delete or leave then fails.
        await EndVoiceAsync();
        await Try(async () =>
        {
            await call(channel.Id);
            // This runs only after the server accepted the call; on failure the channel stays
            // open.
            CloseChannel();
            await LoadChannelsAsync();
        });
    }

    private async void Invites_Click(object sender, RoutedEventArgs e)
    {
        if (InvitePanel.Visibility == Visibility.Visible)
        {
            InvitePanel.Visibility = Visibility.Collapsed;
            return;
        }
        InvitePanel.Visibility = Visibility.Visible;
        await Try(LoadInvitesAsync);
    }

    private async Task LoadInvitesAsync()
    {
        if (_channel is { } channel) InviteList.ItemsSource = (await _api.ListInvitesAsync(channel.Id)).Invites;
    }

    private async void CreateInvite_Click(object sender, RoutedEventArgs e)
    {
        if (_channel is not { } channel ||
            Prompt("Uus kutse", ("E-post (valikuline)", ""), ("Kasutuskordi", "1"), ("Kehtib tundi", "24")) is not { } f) return;
        // Text that does not parse gives 0, which is sent as is and left to the server to reject.
        int.TryParse(f[1], out var uses);
        int.TryParse(f[2], out var hours);
        await Try(async () =>
        {
            InviteCodeBox.Text = (await _api.CreateInviteAsync(channel.Id, f[0], uses, hours)).Invite.Code;
            await LoadInvitesAsync();
        });
    }

    private async void RevokeInvite_Click(object sender, RoutedEventArgs e)
    {
        if (InviteList.SelectedItem is not Invite invite) return;
        await Try(async () =>
        {
            await _api.RevokeInviteAsync(invite.Id);
            await LoadInvitesAsync();
        });
    }

    // ---- messages ---------------------------------------------------------

    /// <summary>Adds the open channel's messages that are not shown yet, in id order.</summary>
    private void AddMessages(IEnumerable<Message> list, bool scroll = false)
    {
        foreach (var m in list)
        {
            // Messages for another channel, such as a late poll after switching, are dropped. So
            // are ids already shown, such as a sent message that also arrives by poll.
            if (m.ChannelId != _channel?.Id || _messages.Any(x => x.Id == m.Id)) continue;
            // The scan runs back from the end. For ids 5, 7, 9 and a new 8, i goes from 3 to 2 and
            // 8 lands before 9; newer messages take no steps.
            var i = _messages.Count;
            while (i > 0 && _messages[i - 1].Id > m.Id) i--;
            _messages.Insert(i, m);
        }
        if (scroll && _messages.Count > 0) MessageList.ScrollIntoView(_messages[^1]);
    }

    private async void LoadOlder_Click(object sender, RoutedEventArgs e)
    {
        if (_channel is not { } channel) return;
        // The oldest shown id is the before-cursor; with no messages, 0 asks for the newest page.
        await Try(async () =>
            AddMessages((await _api.ListMessagesAsync(channel.Id, _messages.FirstOrDefault()?.Id ?? 0)).Messages));
    }

    private async void Send_Click(object sender, RoutedEventArgs e) => await SendAsync();

    private async void InputBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Enter with any modifier, such as Shift, is left to the text box.
        if (e.Key == Key.Enter && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            await SendAsync();
        }
        else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control &&
                 ImageOptimizer.SaveClipboardImage() is { } pasted)
        {
            e.Handled = true;
            await UploadAsync(pasted, pastedFile: true);
        }
    }

    private async Task SendAsync()
    {
        // The text is read before any await; ShowSent clears the box only after the server
        // accepted it.
        var text = InputBox.Text;
        if (_channel is not { } channel || string.IsNullOrWhiteSpace(text)) return;
        await Try(async () => ShowSent(await _api.SendMessageAsync(channel.Id, text)));
    }

    private void ShowSent(MessageResult sent)
    {
        InputBox.Clear();
        AddMessages([sent.Item], scroll: true);
        // This wakes the realtime client so others' replies come sooner.
        _realtime.Nudge();
    }

    private async void DeleteMessage_Click(object sender, RoutedEventArgs e)
    {
        // The message is removed from the view only when the server call succeeded.
        if (((FrameworkElement)sender).DataContext is Message m && await Try(() => _api.DeleteMessageAsync(m.Id)))
            _messages.Remove(m);
    }

    private async void AttachFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog();
        if (dialog.ShowDialog(this) == true) await UploadAsync(dialog.FileName, pastedFile: false);
    }

    /// <summary>Sends a file, shrunk first when it is an image, with the text box as its text.</summary>
    private async Task UploadAsync(string path, bool pastedFile)
    {
        if (_channel is not { } channel) return;
        // Preparing the file runs off the UI thread. The Progress below is created on the UI
        // thread, so its reports come back there.
        var file = await Task.Run(() => ImageOptimizer.Prepare(path));
        UploadText.Text = $"Saadan {file.FileName} ({ImageOptimizer.HumanSize(file.Size)})";
        UploadProgress.Value = 0;
        UploadPanel.Visibility = Visibility.Visible;
        try
        {
            // The text box goes along as the message body and is cleared only on success.
            await Try(async () => ShowSent(await _api.UploadAsync(channel.Id, InputBox.Text, file.Path, file.FileName,
                file.Width, file.Height, new Progress<double>(p => UploadProgress.Value = p))));
        }
        finally
        {
            UploadPanel.Visibility = Visibility.Collapsed;
            // Both deletes run whatever the outcome. A pasted file is a copy made by
            // SaveClipboardImage; a file picked in the dialog is never deleted.
            if (file.IsTempFile) ImageOptimizer.TryDelete(file.Path);
            if (pastedFile) ImageOptimizer.TryDelete(path);
        }
    }

    private async void SaveAttachment_Click(object sender, RoutedEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not Message m) return;
        var dialog = new SaveFileDialog { FileName = m.FileName ?? "" };
        if (dialog.ShowDialog(this) == true) await Try(() => _api.DownloadAttachmentAsync(m.AttachmentId, dialog.FileName));
    }

    // ---- members and voice ------------------------------------------------

    private void ShowMembers(List<Member> members)
    {
        // Each roster brings new Member objects, so the selection is carried over by id.
        var selected = (MemberList.SelectedItem as Member)?.Id;
        _members = members.OrderBy(m => m.DisplayName, Lang.NameComparer).ToList();
        // Per-peer volumes are copied from settings onto the fresh objects.
        foreach (var m in _members) m.Volume = Settings.Current.GetPeerVolume(m.Id);
        MemberList.ItemsSource = _members;
        MemberList.SelectedItem = _members.FirstOrDefault(m => m.Id == selected);

        // Your own role comes from the roster. Null when you are not in it, which hides every
        // manager control.
        var role = _members.FirstOrDefault(m => m.Id == _me.Id)?.Role;
        var manager = role is "owner" or "admin" ? Visibility.Visible : Visibility.Collapsed;
        EditChannelButton.Visibility = InvitesButton.Visibility = ManagePanel.Visibility = manager;
        // Losing owner or admin closes the invite panel that may be open.
        if (manager != Visibility.Visible) InvitePanel.Visibility = Visibility.Collapsed;
        DeleteChannelButton.Visibility = role == "owner" ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnRoster(List<Member> members, List<int> typing)
    {
        // Sounds compare against the previous _members, so this must run before ShowMembers
        // replaces it. A member not in the previous roster counts as out of voice.
        if (_inVoice)
        {
            foreach (var m in members.Where(m => m.Id != _me.Id))
            {
                if (m.InVoice != (_members.FirstOrDefault(o => o.Id == m.Id)?.InVoice ?? false))
                    Sfx.Play(m.InVoice ? Cue.PeerJoin : Cue.PeerLeave);
            }
        }
        ShowMembers(members);
    }

    private async void Avatar_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Image { DataContext: Member m } image) return;
        // The task is cached, not the image, so rows loading at once for one user share a single
        // download; failures cache as null.
        if (!_avatars.TryGetValue(m.Id, out var avatar)) _avatars[m.Id] = avatar = LoadAvatarAsync(m.Id);
        image.Source = await avatar;
    }

    /// <summary>The member's picture, or null (the initials show) when there is none or it fails.</summary>
    private async Task<ImageSource?> LoadAvatarAsync(int userId)
    {
        try
        {
            if (await _api.DownloadAvatarAsync(userId) is not { } bytes) return null;
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad reads the whole stream in EndInit. Freeze then lets one image back many Image
            // controls.
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.StreamSource = new MemoryStream(bytes);
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch (Exception ex)
        {
            Log.Warn($"Avatar of user {userId}: {ex.Message}");
            return null;
        }
    }

    private void Volume_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Only the user's own moves are kept, not the value the binding puts in.
        if (sender is Slider { IsLoaded: true, DataContext: Member m }) Settings.Current.SetPeerVolume(m.Id, e.NewValue);
    }

    private async void Kick_Click(object sender, RoutedEventArgs e)
    {
        if (_channel is not { } channel || MemberList.SelectedItem is not Member m) return;
        await Try(async () =>
        {
            await _api.KickAsync(channel.Id, m.Id);
            // The roster is fetched again after the kick rather than taken from the kick reply.
            ShowMembers((await _api.GetChannelAsync(channel.Id)).Members);
        });
    }

    private async void MakeAdmin_Click(object sender, RoutedEventArgs e) => await SetRoleAsync("admin");

    private async void MakeMember_Click(object sender, RoutedEventArgs e) => await SetRoleAsync("member");

    private async Task SetRoleAsync(string role)
    {
        if (_channel is not { } channel || MemberList.SelectedItem is not Member m) return;
        await Try(async () => ShowMembers((await _api.SetRoleAsync(channel.Id, m.Id, role)).Members));
    }

    private async void Voice_Click(object sender, RoutedEventArgs e)
    {
        if (_inVoice)
        {
            await EndVoiceAsync();
            return;
        }
        // Joining only flips the flag here; the server learns of it through SendVoiceState.
        _inVoice = true;
        Sfx.Play(Cue.JoinVoice);
        SendVoiceState();
    }

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        // A ToggleButton has already changed IsChecked when Click fires, so this is the new state.
        Sfx.Play(MuteButton.IsChecked == true ? Cue.MuteOn : Cue.MuteOff);
        SendVoiceState();
    }

    private void Deafen_Click(object sender, RoutedEventArgs e)
    {
        Sfx.Play(DeafenButton.IsChecked == true ? Cue.DeafenOn : Cue.DeafenOff);
        SendVoiceState();
    }

    /// <summary>The voice state rides up with the next poll.</summary>
    private void SendVoiceState()
    {
        VoiceButton.Content = _inVoice ? "Lahku häälest" : "Liitu häälega";
        _realtime.SetVoiceState(_inVoice, MuteButton.IsChecked == true, DeafenButton.IsChecked == true);
    }

    private async Task EndVoiceAsync()
    {
        if (!_inVoice || _channel is not { } channel) return;
        // The flag is cleared and the state sent before the bye, so a failed bye still leaves this
        // client out of voice.
        _inVoice = false;
        Sfx.Play(Cue.LeaveVoice);
        SendVoiceState();
        await Try(() => _api.ByeAsync(channel.Id));
    }

    private void OnConnectionChanged(bool online, string? reason)
    {
        // The text is set even when online; the banner is hidden then.
        OfflineText.Text = "Ühendus serveriga puudub: " + reason;
        OfflineBanner.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- profile and settings ---------------------------------------------

    private void ToggleSettings_Click(object sender, RoutedEventArgs e)
    {
        ProfileNameBox.Text = _me.DisplayName;
        SettingsPanel.Visibility = SettingsPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void SaveName_Click(object sender, RoutedEventArgs e)
    {
        await Try(async () =>
        {
            _me = (await _api.UpdateProfileAsync(ProfileNameBox.Text)).User;
            MeName.Text = _me.DisplayName;
            Settings.Current.DisplayName = _me.DisplayName;
            Settings.Current.Save();
        });
    }

    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        // The boxes are cleared and success shown only when the change went through.
        if (!await Try(() => _api.ChangePasswordAsync(CurrentPasswordBox.Password, NewPasswordBox.Password))) return;
        CurrentPasswordBox.Clear();
        NewPasswordBox.Clear();
        MessageBox.Show(this, "Parool on muudetud.", "LightVoice");
    }

    private async void PickAvatar_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = "Pildid|*.jpg;*.jpeg;*.png;*.gif;*.webp;*.bmp" };
        if (dialog.ShowDialog(this) != true) return;
        var picture = ImageOptimizer.PrepareAvatar(dialog.FileName);
        try
        {
            await Try(async () =>
            {
                await _api.UploadAvatarAsync(picture.Path);
                AvatarChanged();
            });
        }
        finally
        {
            // The prepared picture is deleted whatever the upload's outcome.
            ImageOptimizer.TryDelete(picture.Path);
        }
    }

    private async void RemoveAvatar_Click(object sender, RoutedEventArgs e)
    {
        if (await Try(() => _api.RemoveAvatarAsync())) AvatarChanged();
    }

    private void AvatarChanged()
    {
        // Dropping the cached task and regenerating the rows makes Avatar_Loaded run again and
        // download the new picture.
        _avatars.Remove(_me.Id);
        MemberList.Items.Refresh();
    }

    private void Setting_Click(object sender, RoutedEventArgs e)
    {
        var s = Settings.Current;
        s.Save();
        // The current user's Run entry starts this exe in the tray, in this profile.
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // Each profile has its own Run value. With profile "work" the name is "LightVoice.work"
        // and the value is the quoted exe path, then "--tray --profile work".
        var name = Settings.Profile.Length > 0 ? "LightVoice." + Settings.Profile : "LightVoice";
        var profile = Settings.Profile.Length > 0 ? " --profile " + Settings.Profile : "";
        if (s.StartWithWindows) run.SetValue(name, $"\"{Environment.ProcessPath}\" --tray{profile}");
        else run.DeleteValue(name, throwOnMissingValue: false);
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        // Pending lines are flushed so the opened file is current.
        Log.Flush();
        OpenInShell(Log.LogFilePath!);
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
        // Without self-update, the manifest's URL is opened in the shell instead.
        if (!UpdateService.CanSelfUpdate())
        {
            OpenInShell(manifest.Url);
            return;
        }
        UpdateButton.IsEnabled = false;
        var progress = new Progress<double>(p => UpdateText.Text = $"Laadin uuendust... {p:P0}");
        // The app shuts down only when both the download and the apply succeed; otherwise the
        // button is enabled again.
        if (await _updates.DownloadAsync(manifest, progress) && _updates.ApplyAndRestart())
        {
            // This keeps OnClosing from hiding the window instead of letting the app exit.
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
        // Minimizing hides the window only with MinimizeToTray; the tray menu or a double-click
        // brings it back.
        if (WindowState == WindowState.Minimized && Settings.Current.MinimizeToTray) Hide();
        base.OnStateChanged(e);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // The close box hides to the tray with CloseToTray, except after Exit in the tray menu or
        // an update.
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
        // Disposing removes the tray icon; otherwise it could linger in the notification area.
        _tray.Dispose();
        base.OnClosed(e);
    }
}
