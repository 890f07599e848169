// Part of stubs/Server, the stand-in for the LightVoice chat back end (see Program.cs): its state,
// kept in memory, and the actions ApiClient calls, with the rules the client relies on.
using System.Security.Cryptography;
using System.Text.Json;

namespace LightVoice.Stub;

public sealed class User
{
    public int Id;
    public string Email = "", Name = "";
    public byte[] Salt = [], Hash = [];
    public byte[]? Avatar;
}

public sealed class Channel
{
    public int Id;
    public string Name = "", Topic = "";
    /// <summary>Members by user id: owner, admin or member.</summary>
    public Dictionary<int, string> Roles = new();
}

public sealed class Msg
{
    public long Id, AttachmentId;
    public int ChannelId, UserId, Width, Height;
    public string Body = "";
    public string? FileName;
    public byte[]? File;
}

public sealed class Invite
{
    public int Id, ChannelId, Uses;
    public string Code = "", Email = "";
    public DateTimeOffset ExpiresAt;
    public bool Usable => Uses > 0 && ExpiresAt > DateTimeOffset.UtcNow;
}

public sealed record Signal(long Id, int ChannelId, int From, int To, string Kind, JsonElement? Payload);

public sealed record Voice(bool Muted, bool Deafened, bool Speaking);

public sealed class ChatStore
{
    private static readonly TimeSpan OnlineFor = TimeSpan.FromSeconds(60);
    private static readonly TimeSpan LongestWait = TimeSpan.FromSeconds(25);

    private readonly object _gate = new();
    private readonly List<User> _users = new();
    private readonly Dictionary<string, User> _tokens = new();
    private readonly List<Channel> _channels = new();
    private readonly List<Msg> _messages = new();
    private readonly List<Invite> _invites = new();
    private readonly List<Signal> _signals = new();
    private readonly Dictionary<int, DateTime> _lastPoll = new();
    /// <summary>Who is in voice in which channel, as their polls report it.</summary>
    private readonly Dictionary<(int Channel, int User), Voice> _voice = new();
    /// <summary>The roster each caller was last sent for a channel, to tell when it changed.</summary>
    private readonly Dictionary<(int Channel, int User), string> _rosterSent = new();
    private long _lastId;
    private TaskCompletionSource _changed = NewSignal();

    private static TaskCompletionSource NewSignal() => new(TaskCreationOptions.RunContinuationsAsynchronously);

    private long NextId() => ++_lastId;

    /// <summary>Wakes every waiting poll to look again.</summary>
    private void Changed()
    {
        _changed.SetResult();
        _changed = NewSignal();
    }

    private static ApiError Fail(string code, string message) => new(code, message);

    private static ApiError Forbidden() => new("forbidden", "Sul pole selleks õigust.", 403);

    public User? ByToken(string token)
    {
        lock (_gate) return _tokens.GetValueOrDefault(token);
    }

    public async Task<IResult> HandleAsync(Call c, string action, CancellationToken aborted)
    {
        // Every action but these two needs a signed-in caller.
        if (action is not ("auth.php?a=register" or "auth.php?a=login")) _ = c.User;
        if (action == "poll.php?a=poll") return await PollAsync(c, aborted);
        lock (_gate)
        {
            return action switch
            {
                "auth.php?a=register" => Register(c),
                "auth.php?a=login" => Login(c),
                "auth.php?a=me" => Results.Json(new { ok = true, user = UserJson(c.User) }),
                "auth.php?a=logout" => Logout(c),
                "auth.php?a=profile" => Profile(c),
                "auth.php?a=password" => Password(c),
                "channels.php?a=list" => Results.Json(new { ok = true, channels = _channels.Where(ch => ch.Roles.ContainsKey(c.User.Id)).Select(ChannelJson) }),
                "channels.php?a=create" => Create(c),
                "channels.php?a=get" => ChannelReply(Access(c, c.Int("channel_id")).Channel),
                "channels.php?a=rename" => Rename(c),
                "channels.php?a=delete" => Delete(c),
                "channels.php?a=leave" => Leave(c),
                "channels.php?a=kick" => Kick(c),
                "channels.php?a=set_role" => SetRole(c),
                "channels.php?a=invite_create" => CreateInvite(c),
                "channels.php?a=invite_list" => ListInvites(c),
                "channels.php?a=invite_revoke" => RevokeInvite(c),
                "channels.php?a=join" => Join(c),
                "messages.php?a=list" => ListMessages(c),
                "messages.php?a=send" => Send(c, c.Str("body"), null),
                "messages.php?a=delete" => DeleteMessage(c),
                "upload.php?a=send" => Send(c, c.Str("body"), c.File ?? throw Fail("no_file", "Fail puudub.")),
                "file.php?a=get" => GetFile(c),
                "avatar.php?a=upload" => SetAvatar(c.User, c.File ?? throw Fail("no_file", "Pilt puudub.")),
                "avatar.php?a=remove" => SetAvatar(c.User, null),
                "avatar.php?a=get" => GetAvatar(c),
                "signal.php?a=send" => SendSignals(c, [c.Body]),
                "signal.php?a=batch" => SendSignals(c, c.Json("signals") is { ValueKind: JsonValueKind.Array } list ? list.EnumerateArray().ToList() : []),
                "signal.php?a=bye" => Done(_voice.Remove((Access(c, c.Int("channel_id")).Channel.Id, c.User.Id))),
                _ => throw new ApiError("unknown_action", "Tundmatu päring.", 404),
            };
        }
    }

    /// <summary>An ok reply; a change others may be waiting on wakes their polls.</summary>
    private IResult Done(bool changed = false)
    {
        if (changed) Changed();
        return Results.Json(new { ok = true });
    }

    // ---- accounts ---------------------------------------------------------

    private static bool SameEmail(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static byte[] HashOf(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);

    private static void SetPassword(User user, string password)
    {
        if (password.Length == 0) throw Fail("no_password", "Sisesta parool.");
        user.Salt = RandomNumberGenerator.GetBytes(16);
        user.Hash = HashOf(password, user.Salt);
    }

    private static bool PasswordIs(User user, string password) =>
        CryptographicOperations.FixedTimeEquals(HashOf(password, user.Salt), user.Hash);

    private static string NameOf(Call c)
    {
        var name = c.Str("display_name").Trim();
        return name.Length > 0 ? name : throw Fail("no_name", "Sisesta nimi.");
    }

    private static object UserJson(User u) => new { id = u.Id, display_name = u.Name, email = u.Email };

    private IResult Register(Call c)
    {
        var email = c.Str("email").Trim();
        if (!email.Contains('@')) throw Fail("bad_email", "Sisesta korrektne e-posti aadress.");
        var user = new User { Email = email, Name = NameOf(c) };
        SetPassword(user, c.Str("password"));
        if (_users.Any(u => SameEmail(u.Email, email))) throw Fail("email_taken", "Selle e-postiga konto on juba olemas.");
        var code = c.Str("invite_code").Trim();
        var invite = code.Length > 0 ? UsableInvite(code, email) : null;
        user.Id = (int)NextId();
        _users.Add(user);
        if (invite != null) UseInvite(invite, user);
        return SignedIn(user);
    }

    private IResult Login(Call c)
    {
        var user = _users.FirstOrDefault(u => SameEmail(u.Email, c.Str("email").Trim()));
        if (user == null || !PasswordIs(user, c.Str("password"))) throw Fail("bad_login", "Vale e-post või parool.");
        return SignedIn(user);
    }

    private IResult SignedIn(User user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        _tokens[token] = user;
        return Results.Json(new { ok = true, token, user = UserJson(user) });
    }

    private IResult Logout(Call c)
    {
        _tokens.Remove(c.Token);
        return Done();
    }

    private IResult Profile(Call c)
    {
        c.User.Name = NameOf(c);
        Changed();
        return Results.Json(new { ok = true, user = UserJson(c.User) });
    }

    private IResult Password(Call c)
    {
        if (!PasswordIs(c.User, c.Str("current_password"))) throw Fail("bad_password", "Praegune parool on vale.");
        SetPassword(c.User, c.Str("new_password"));
        return Done();
    }

    private IResult SetAvatar(User user, byte[]? picture)
    {
        user.Avatar = picture;
        return Results.Json(new { ok = true, avatar = picture == null ? null : $"{user.Id}.jpg" });
    }

    /// <summary>A picture is seen by its owner and by those who share a channel with them.</summary>
    private IResult GetAvatar(Call c)
    {
        var me = c.User.Id;
        var user = _users.FirstOrDefault(u => u.Id == c.Int("u"));
        if (user?.Avatar == null) throw new ApiError("not_found", "Pilti pole.", 404);
        if (user.Id != me && !_channels.Any(ch => ch.Roles.ContainsKey(me) && ch.Roles.ContainsKey(user.Id))) throw Forbidden();
        return Results.File(user.Avatar, "image/jpeg");
    }

    // ---- channels ---------------------------------------------------------

    /// <summary>The channel, when the caller is its member with one of the roles (any role when none are named).</summary>
    private (Channel Channel, string Role) Access(Call c, int channelId, params string[] roles)
    {
        var channel = _channels.FirstOrDefault(ch => ch.Id == channelId);
        if (channel == null || !channel.Roles.TryGetValue(c.User.Id, out var role) ||
            (roles.Length > 0 && !roles.Contains(role))) throw Forbidden();
        return (channel, role);
    }

    private static object ChannelJson(Channel ch) => new { id = ch.Id, name = ch.Name, topic = ch.Topic };

    private IResult ChannelReply(Channel ch) =>
        Results.Json(new { ok = true, channel = ChannelJson(ch), members = Roster(ch) });

    private static string ChannelName(Call c)
    {
        var name = c.Str("name").Trim();
        return name.Length > 0 ? name : throw Fail("no_name", "Sisesta kanali nimi.");
    }

    private IResult Create(Call c)
    {
        var channel = new Channel { Id = (int)NextId(), Name = ChannelName(c), Topic = c.Str("topic").Trim() };
        channel.Roles[c.User.Id] = "owner";
        _channels.Add(channel);
        return ChannelReply(channel);
    }

    private IResult Rename(Call c)
    {
        var channel = Access(c, c.Int("channel_id"), "owner", "admin").Channel;
        channel.Name = ChannelName(c);
        channel.Topic = c.Str("topic").Trim();
        return ChannelReply(channel);
    }

    private IResult Delete(Call c)
    {
        var id = Access(c, c.Int("channel_id"), "owner").Channel.Id;
        _channels.RemoveAll(ch => ch.Id == id);
        _messages.RemoveAll(m => m.ChannelId == id);
        _invites.RemoveAll(i => i.ChannelId == id);
        _signals.RemoveAll(s => s.ChannelId == id);
        return Done(true);
    }

    private IResult Leave(Call c)
    {
        var (channel, role) = Access(c, c.Int("channel_id"));
        if (role == "owner") throw Fail("owner_cannot_leave", "Omanik ei saa kanalist lahkuda, küll aga selle kustutada.");
        return RemoveMember(channel, c.User.Id);
    }

    private IResult RemoveMember(Channel channel, int userId)
    {
        channel.Roles.Remove(userId);
        _voice.Remove((channel.Id, userId));
        return Done(true);
    }

    /// <summary>A member of the channel other than its owner, whom owner and admins may manage.</summary>
    private (Channel Channel, int UserId) Managed(Call c)
    {
        var channel = Access(c, c.Int("channel_id"), "owner", "admin").Channel;
        var userId = c.Int("user_id");
        if (!channel.Roles.TryGetValue(userId, out var role)) throw Fail("not_member", "See kasutaja pole kanali liige.");
        if (role == "owner") throw Forbidden();
        return (channel, userId);
    }

    private IResult Kick(Call c)
    {
        var (channel, userId) = Managed(c);
        return RemoveMember(channel, userId);
    }

    private IResult SetRole(Call c)
    {
        var role = c.Str("role");
        if (role is not ("admin" or "member")) throw Fail("bad_role", "Tundmatu roll.");
        var (channel, userId) = Managed(c);
        channel.Roles[userId] = role;
        Changed();
        return ChannelReply(channel);
    }

    // ---- invites ----------------------------------------------------------

    private static object InviteJson(Invite i) =>
        new { id = i.Id, code = i.Code, email = i.Email, uses = i.Uses, expires_at = i.ExpiresAt };

    private IResult CreateInvite(Call c)
    {
        var channel = Access(c, c.Int("channel_id"), "owner", "admin").Channel;
        int uses = c.Int("uses"), hours = c.Int("expires_hours");
        if (uses < 1 || hours < 1) throw Fail("bad_invite", "Kasutuskordi ja tunde peab olema vähemalt üks.");
        var invite = new Invite
        {
            Id = (int)NextId(),
            ChannelId = channel.Id,
            Code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8),
            Email = c.Str("email").Trim(),
            Uses = uses,
            ExpiresAt = DateTimeOffset.UtcNow.AddHours(hours),
        };
        _invites.Add(invite);
        return Results.Json(new { ok = true, invite = InviteJson(invite) });
    }

    private IResult ListInvites(Call c)
    {
        var id = Access(c, c.Int("channel_id"), "owner", "admin").Channel.Id;
        return Results.Json(new { ok = true, invites = _invites.Where(i => i.ChannelId == id && i.Usable).Select(InviteJson).ToList() });
    }

    private IResult RevokeInvite(Call c)
    {
        var invite = _invites.FirstOrDefault(i => i.Id == c.Int("invite_id")) ?? throw Fail("not_found", "Kutset ei leitud.");
        Access(c, invite.ChannelId, "owner", "admin");
        _invites.Remove(invite);
        return Done();
    }

    /// <summary>An invite with uses left, not expired, and for this e-mail when it names one.</summary>
    private Invite UsableInvite(string code, string email) =>
        _invites.FirstOrDefault(i => string.Equals(i.Code, code.Trim(), StringComparison.OrdinalIgnoreCase) && i.Usable &&
                                     (i.Email.Length == 0 || SameEmail(i.Email, email)))
        ?? throw Fail("bad_invite", "Kutsekood ei kehti.");

    private Channel UseInvite(Invite invite, User user)
    {
        var channel = _channels.First(ch => ch.Id == invite.ChannelId);
        if (channel.Roles.TryAdd(user.Id, "member"))
        {
            invite.Uses--;
            Changed();
        }
        return channel;
    }

    private IResult Join(Call c) => ChannelReply(UseInvite(UsableInvite(c.Str("code"), c.User.Email), c.User));

    // ---- messages and files -----------------------------------------------

    private object MessageJson(Msg m) => new
    {
        id = m.Id,
        channel_id = m.ChannelId,
        display_name = _users.FirstOrDefault(u => u.Id == m.UserId)?.Name ?? "",
        body = m.Body,
        attachment_id = m.AttachmentId,
        file_name = m.FileName,
        width = m.Width,
        height = m.Height,
    };

    /// <summary>The newest <c>limit</c> before <c>before_id</c> (0: the newest), oldest first.</summary>
    private IResult ListMessages(Call c)
    {
        var id = Access(c, c.Int("channel_id")).Channel.Id;
        var before = c.Long("before_id");
        var page = _messages.Where(m => m.ChannelId == id && (before <= 0 || m.Id < before))
            .TakeLast(Math.Clamp(c.Int("limit"), 1, 100));
        return Results.Json(new { ok = true, messages = page.Select(MessageJson).ToList() });
    }

    private IResult Send(Call c, string body, byte[]? file)
    {
        var channel = Access(c, c.Int("channel_id")).Channel;
        if (file == null && string.IsNullOrWhiteSpace(body)) throw Fail("empty", "Sõnum on tühi.");
        var message = new Msg { Id = NextId(), ChannelId = channel.Id, UserId = c.User.Id, Body = body };
        if (file != null)
        {
            (message.AttachmentId, message.File, message.FileName) = (NextId(), file, c.FileName);
            (message.Width, message.Height) = (c.Int("width"), c.Int("height"));
        }
        _messages.Add(message);
        Changed();
        return Results.Json(new { ok = true, item = MessageJson(message) });
    }

    /// <summary>A member deletes their own messages; owner and admins any.</summary>
    private IResult DeleteMessage(Call c)
    {
        var message = _messages.FirstOrDefault(m => m.Id == c.Long("message_id")) ?? throw Fail("not_found", "Sõnumit ei leitud.");
        if (message.UserId != c.User.Id) Access(c, message.ChannelId, "owner", "admin");
        else Access(c, message.ChannelId);
        _messages.Remove(message);
        return Done();
    }

    private IResult GetFile(Call c)
    {
        var message = _messages.FirstOrDefault(m => m.AttachmentId == c.Long("id") && m.File != null)
            ?? throw new ApiError("not_found", "Faili ei leitud.", 404);
        Access(c, message.ChannelId);
        return Results.File(message.File!, "application/octet-stream", message.FileName);
    }

    // ---- signals and the poll ---------------------------------------------

    /// <summary>Stores signals for their recipients; each needs <c>to</c> and <c>kind</c>.</summary>
    private IResult SendSignals(Call c, List<JsonElement> signals)
    {
        var id = Access(c, c.Int("channel_id")).Channel.Id;
        var valid = signals.Select(s =>
            s.ValueKind == JsonValueKind.Object && s.TryGetProperty("to", out var to) && to.TryGetInt32(out var toId) &&
            s.TryGetProperty("kind", out var kind) && kind.ValueKind == JsonValueKind.String
                ? new Signal(0, id, c.User.Id, toId, kind.GetString()!, s.TryGetProperty("payload", out var p) ? p : null)
                : throw Fail("bad_signal", "Signaalil puudub saaja või liik.")).ToList();
        _signals.AddRange(valid.Select(s => s with { Id = NextId() }));
        return Done(true);
    }

    private bool Online(int userId) => _lastPoll.TryGetValue(userId, out var at) && DateTime.UtcNow - at < OnlineFor;

    /// <summary>The members with their role, whether they polled lately, and their voice state.</summary>
    private List<object> Roster(Channel ch) => ch.Roles.Select(r =>
    {
        var online = Online(r.Key);
        var voice = online ? _voice.GetValueOrDefault((ch.Id, r.Key)) : null;
        return (object)new
        {
            id = r.Key,
            display_name = _users.First(u => u.Id == r.Key).Name,
            role = r.Value,
            online,
            in_voice = voice != null,
            muted = voice?.Muted ?? false,
            deafened = voice?.Deafened ?? false,
            speaking = voice?.Speaking ?? false,
        };
    }).ToList();

    /// <summary>
    /// Records the caller as online and their voice state, then answers with what is new for them:
    /// messages after since_msg, signals to them after since_sig, and the channel's roster. With
    /// wait it holds the request until one of those changes, at most <see cref="LongestWait"/>.
    /// </summary>
    private async Task<IResult> PollAsync(Call c, CancellationToken aborted)
    {
        var deadline = DateTime.UtcNow + LongestWait;
        int channelId = c.Int("channel_id"), me = c.User.Id;
        long sinceMsg = c.Long("since_msg"), sinceSig = c.Long("since_sig");
        lock (_gate)
        {
            var changed = !Online(me);
            _lastPoll[me] = DateTime.UtcNow;
            if (channelId > 0)
            {
                Access(c, channelId);
                var voice = c.Int("in_voice") != 0 ? new Voice(c.Int("muted") != 0, c.Int("deafened") != 0, c.Int("speaking") != 0) : null;
                changed |= voice != _voice.GetValueOrDefault((channelId, me));
                if (voice == null) _voice.Remove((channelId, me));
                else _voice[(channelId, me)] = voice;
            }
            if (changed) Changed();
        }
        while (true)
        {
            Task wake;
            lock (_gate)
            {
                var channel = channelId > 0 ? Access(c, channelId).Channel : null;
                var messages = _messages.Where(m => channel != null && m.ChannelId == channelId && m.Id > sinceMsg).ToList();
                var signals = _signals.Where(s => s.ChannelId == channelId && s.To == me && s.Id > sinceSig).ToList();
                var roster = channel == null ? null : Roster(channel);
                var rosterText = JsonSerializer.Serialize(roster);
                var rosterNew = roster != null && _rosterSent.GetValueOrDefault((channelId, me)) != rosterText;
                if (messages.Count > 0 || signals.Count > 0 || rosterNew || c.Int("wait") == 0 || DateTime.UtcNow >= deadline)
                {
                    if (roster != null) _rosterSent[(channelId, me)] = rosterText;
                    return Results.Json(new
                    {
                        ok = true,
                        msg_seq = messages.Count > 0 ? messages[^1].Id : sinceMsg,
                        sig_seq = signals.Count > 0 ? signals[^1].Id : sinceSig,
                        messages = messages.Select(MessageJson).ToList(),
                        signals = signals.Select(s => new { from = s.From, kind = s.Kind, payload = s.Payload }).ToList(),
                        members = roster,
                        typing = Array.Empty<int>(),
                    });
                }
                wake = _changed.Task;
            }
            // Wakes on a change, and every few seconds to see members go offline.
            var slice = Math.Clamp((deadline - DateTime.UtcNow).TotalMilliseconds, 0, 5000);
            // WhenAny does not throw when the delay is cancelled by an aborted request.
            await Task.WhenAny(wake, Task.Delay(TimeSpan.FromMilliseconds(slice), aborted));
            if (aborted.IsCancellationRequested) return Results.Empty;
        }
    }
}
