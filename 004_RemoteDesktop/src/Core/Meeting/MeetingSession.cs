/*
 * Runs one member's side of a meeting over a single relay connection, with one receive loop
 * feeding everything. Text commands from the relay drive admission, membership, captions and
 * licence. Binary frames are either handshake bytes for a pairwise SecureChannel or room frames
 * sealed with the group key, whose version is its epoch. The organizer builds a channel for each
 * knocker and, on Admit, sends the key, roster and rules over it. A joiner applies them in
 * ParticipantControlLoopAsync and counts as inside only once both the relay's ADMITTED and a key
 * have arrived. Membership state is guarded by _gate, key changes and decryption by _roomGate, and
 * early chat by _chatGate.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using RemoteDesktop.Core.Config;
using RemoteDesktop.Core.Protocol;
using RemoteDesktop.Core.Security;
using RemoteDesktop.Core.Transport;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// One participant's view of a meeting.
///
/// The organizer is a peer, not a server. Members reach each other through the relay, but media and
/// control are end-to-end encrypted between members: the relay can see who is connected to a meeting,
/// never what they say or show.
///
/// The organizer forms the pairwise channel when a participant knocks, and hands out the group key over it.
/// </summary>
public sealed class MeetingSession : IAsyncDisposable
{
    /// <summary>
    /// How long an encrypted room frame may wait for its epoch key. Past this it is dropped, so inbox
    /// memory is bounded by window × rate rather than by how many epochs a hostile peer invents.
    /// </summary>
    static readonly TimeSpan EarlyWindow = TimeSpan.FromSeconds(3);

    // Frame kinds and flags on the relay connection.
    const byte HandshakeFrame = 0x50;
    /// <summary>
    /// Only frames whose first byte is HandshakeFrame or RoomFrame are acted on; HandleBinary drops
    /// any other leading byte.
    /// </summary>
    const byte RoomFrame = 0x52;
    /// <summary>
    /// Flag bit on an inbound frame. A room frame carrying it is never parked when it fails to
    /// decrypt.
    /// </summary>
    const byte NoRelayFlag = 1;
    /// <summary>
    /// Slots travel as a single byte, so 255 is the address SendRoom uses by default to reach the
    /// whole room rather than one slot.
    /// </summary>
    const byte ToEveryone = 255;

    /// <summary>
    /// Carries relay text commands, handshake bytes and sealed room frames alike. Disposed in
    /// DisposeAsync, which ends the receive loop.
    /// </summary>
    readonly RoomConnection _room;
    /// <summary>
    /// Seals everything this member sends and opens room frames from others with the key of the
    /// current epoch. It is disposed last in DisposeAsync.
    /// </summary>
    readonly RoomCipher _cipher = new();
    /// <summary>
    /// Cancelled by DisposeAsync; stops the receive loop, the organizer's handshakes and any
    /// control sends still in flight.
    /// </summary>
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards the member, peer, channel, knock, permission, version and partial-frame tables, plus
    /// the epoch and room key the organizer hands out.
    /// </summary>
    readonly object _gate = new();

    // The group key is epoch-versioned: every rekey increments the epoch, and members receive each new key
    // as a ROOMKEY control message. Frames can overtake that message, so key arrival and frame dispatch
    // share a lock — frames that arrive without their epoch are parked and replayed once the key shows up.
    uint _epoch;
    /// <summary>
    /// The organizer's plain copy of the current key, kept so SendKey can copy it into ROOMKEY
    /// payloads. Rekey hands the cipher its own copy.
    /// </summary>
    byte[] _roomKey = [];
    /// <summary>
    /// Serializes decryption, parking and key installation. A key therefore cannot land between a
    /// failed decrypt and the parking of that frame.
    /// </summary>
    readonly object _roomGate = new();
    // Frames parked while their epoch key is missing carry when they arrived, so one that never gets its
    // ROOMKEY is discarded rather than held forever. Bounded both here and in the parking path.
    readonly List<(int From, byte[] Frame, DateTime At)> _early = new();
    /// <summary>
    /// Running byte total of _early. Park recomputes it after expired entries are removed, and
    /// SetRoomKey resets it when the list is drained.
    /// </summary>
    int _earlyBytes;

    /// <summary>
    /// Parking stops at 256 frames or 1 MiB (1,048,576 bytes), whichever comes first.
    /// </summary>
    const int MaxEarlyFrames = 256;
    const int MaxEarlyBytes = 1 << 20;

    /// <summary>
    /// Every known member by slot, this participant included. It is filled from the roster, JOIN
    /// notices and Admit, and emptied on LEAVE.
    /// </summary>
    readonly Dictionary<int, MeetingMember> _members = new();
    /// <summary>
    /// Pairwise transports by slot. The organizer holds one for each knocker and member; a joiner
    /// holds only slot 0, which is the organizer.
    /// </summary>
    readonly Dictionary<int, PeerTransport> _peers = new();
    /// <summary>
    /// Secure channels built over those transports and used for all control messages. The organizer
    /// fills it per slot after a handshake; a joiner fills it once, for slot 0.
    /// </summary>
    readonly Dictionary<int, SecureChannel> _channels = new();
    /// <summary>
    /// Knockers whose handshake and hello have finished but who are not admitted yet, mapped to
    /// their cleaned names. Admit and Reject take them out.
    /// </summary>
    readonly Dictionary<int, string> _knocking = new();
    const int MaxNameLength = 40;

    /// <summary>
    /// Removes control characters, trims the result and cuts it to 40 characters. An empty result
    /// falls back to the organizer's label for slot 0 and to "#" plus the slot otherwise. For
    /// example, "  Ann\n" becomes "Ann", and null at slot 3 becomes "#3".
    /// </summary>
    static string CleanName(string? name, int slot)
    {
        var cleaned = new string((name ?? string.Empty).Where(c => !char.IsControl(c)).ToArray()).Trim();
        if (cleaned.Length > MaxNameLength) cleaned = cleaned[..MaxNameLength];
        return cleaned.Length > 0 ? cleaned : slot == 0 ? "Organizator" : $"#{slot}";
    }

    /// <summary>
    /// Chat that arrived with no handler attached. Once 50 messages are held, further ones are
    /// dropped until a handler attaches.
    /// </summary>
    readonly List<(int From, string Text)> _unheardChat = [];
    const int MaxUnheardChat = 50;

    /// <summary>
    /// The real delegate behind ChatReceived. It is read and changed only under _chatGate, so
    /// DeliverChat and a new subscriber see the same state.
    /// </summary>
    Action<int, string>? _chatReceived;

    /// Fires for every chat message, and also for the ones that arrived before anyone was listening — the chat pane attaches after the meeting has started,
    /// and a message sent meanwhile must not be lost.
    public event Action<int, string>? ChatReceived
    {
        // Attaches the handler and drains the held messages in one locked step, so a message is
        // either queued before the drain or delivered directly afterwards, never lost in between.
        // Only the first subscriber receives the backlog, because the list is cleared.
        add
        {
            (int Slot, string Text)[] held;
            lock (_chatGate)
            {
                _chatReceived += value;
                held = _unheardChat.ToArray();
                _unheardChat.Clear();
            }
            // Replays happen outside the lock so a slow handler cannot block DeliverChat on the
            // receive path.
            foreach (var (from, text) in held) value?.Invoke(from, text);
        }
        remove { lock (_chatGate) _chatReceived -= value; }
    }

    readonly object _chatGate = new();
    /// <summary>
    /// Completed by CheckInside once this joiner is inside, faulted when the receive loop ends, and
    /// cancelled by the token JoinAsync registers.
    /// </summary>
    TaskCompletionSource? _admission; // joiner only
    /// <summary>
    /// Set when the relay sends ADMITTED. It is one half of the entry condition CheckInside waits
    /// for; holding a key is the other.
    /// </summary>
    bool _admittedByRelay;
    /// <summary>
    /// Gates sending audio, video, screen and captions. The organizer sets it straight away in
    /// StartAsync; a joiner gets it in CheckInside.
    /// </summary>
    volatile bool _inside;
    /// <summary>
    /// Awaited for at most three seconds in DisposeAsync, so a stuck loop cannot hold up disposal.
    /// </summary>
    Task? _receiveLoop;
    /// <summary>
    /// The first reason recorded wins, because every writer uses ??= under _gate. Sources are an
    /// END command, DisposeAsync's "LEFT", or the receive loop's own outcome.
    /// </summary>
    string? _endReason;
    /// <summary>
    /// Own camera and microphone state after permission checks. SendState repeats these values to
    /// anyone who asks.
    /// </summary>
    bool _camera;
    bool _microphone;
    /// <summary>
    /// Frame counters per stream. Each frame takes the next value, and the unsigned counters wrap
    /// past their maximum.
    /// </summary>
    uint _audioSequence;
    uint _videoSequence;
    volatile bool _screen;
    /// <summary>
    /// Unix time in milliseconds when this member's share began, or 0 while not sharing. ScreenWins
    /// compares it with other members' values.
    /// </summary>
    long _screenStarted;
    uint _screenSequence;
    /// <summary>
    /// One frame under assembly per sender. Parts from a new sequence replace whatever was pending
    /// from that sender.
    /// </summary>
    readonly Dictionary<int, PartialFrame> _partials = new();
    /// <summary>
    /// Holds the header fields taken from the first part seen, plus one slot per part. Received
    /// counts the distinct parts filled so far.
    /// </summary>
    sealed class PartialFrame
    {
        public uint Sequence;
        public bool KeyFrame;
        public int Width, Height;
        public byte[][] Parts = [];
        public int Received;
    }

    // Screen frames larger than this go out in parts. A frame is shown only once all its parts have
    // arrived — a half-redrawn screen is worse than the previous one.
    public const int ScreenPartBytes = 16 * 1024;

    /// How big the network queue is, so a presenter can stop rendering frames nobody will see and stay smooth.
    public long SendBacklog => _room.QueuedBytes;
    /// <summary>
    /// Set to 1 once by Interlocked.Exchange, so a second DisposeAsync returns at once.
    /// </summary>
    int _disposed;
    volatile bool _hand;
    /// <summary>
    /// Set by a Mute control and cleared by ConsumeMute, so one request is acted on once.
    /// </summary>
    volatile bool _muteRequested;

    public string MeetingId { get; }
    public string Password { get; }
    public bool IsOrganizer { get; }
    public string MyName { get; }
    public int MySlot { get; private set; }
    /// <summary>
    /// Starts at 6, counting the organizer. A LICENSE command can set it between 2 and 25.
    /// </summary>
    public int Capacity { get; private set; } = 6;

    /// Licence details relayed from the relay to the organizer. Non-empty only for the organizer and
    /// set after the meeting joined — hence the event.
    public string License { get; private set; } = string.Empty;

    public event Action? LicenseReported;

    /// How long the organizer has left in a capped meeting, in seconds (0: no cap).
    public int LimitSeconds { get; private set; }

    /// <summary>
    /// True only when the last CAPTIONS command was "on" and carried a token.
    /// </summary>
    public bool CaptionsOn { get; private set; }
    /// Present when the organizer asked for a live transcript and the relay accepted it.
    public string? CaptionToken { get; private set; }

    /// Why the last start was refused, so the caller can say so. Null when accepted.
    public string? CaptionsRefusal { get; private set; }

    /// Changes in either direction: the organizer hearing the refusal can undo the button.
    public event Action? CaptionsChanged;

    /// Whoever it transcribed, with the language it was heard in — several members can be transcribing at once.
    public event Action<int, string, string>? CaptionReceived;

    /// <summary>
    /// The joiner's name is cleaned with slot -1 because its slot is known only after the relay's
    /// WAIT reply.
    /// </summary>
    MeetingSession(RoomConnection room, string meetingId, string password, bool organizer, string name)
    {
        _room = room;
        MeetingId = meetingId;
        Password = password;
        IsOrganizer = organizer;
        MyName = CleanName(name, organizer ? 0 : -1);
    }

    /// <summary>
    /// Returns copies built under _gate and sorted by slot, each with its current rights and
    /// version. Callers therefore cannot change the live member objects.
    /// </summary>
    public IReadOnlyList<MeetingMember> Members
    {
        get
        {
            lock (_gate)
                return _members.Values
                    .OrderBy(m => m.Slot)
                    .Select(m => new MeetingMember
                    {
                        Slot = m.Slot,
                        Name = m.Name,
                        Camera = m.Camera,
                        Microphone = m.Microphone,
                        Screen = m.Screen,
                        ScreenStarted = m.ScreenStarted,
                        Hand = m.Hand,
                        Permissions = PermissionsOfLocked(m.Slot),
                        Version = _versions.GetValueOrDefault(m.Slot, string.Empty),
                    })
                    .ToList();
        }
    }

    /// Per-member rights, set by the organizer and sent to everyone as a `Permissions` control. The organizer himself always has all of them.
    readonly Dictionary<int, MeetingPermission> _permissions = new();
    /// <summary>
    /// Default rights for new joiners and fallback for any slot without an entry. On members it is
    /// overwritten by each Permissions control from the organizer.
    /// </summary>
    MeetingPermission _everyone = MeetingPermission.All;
    /// The epoch of the group key currently in use.
    public uint KeyEpoch => _cipher.Epoch;

    public event Action<MeetingKnock>? Knock;
    public event Action<int>? KnockWithdrawn;
    public event Action? RosterChanged;
    /// <summary>
    /// Room events are raised from the receive loop while _roomGate is held, so a slow handler
    /// delays decryption of every later frame.
    /// </summary>
    public event Action<int, byte, uint, byte[]>? AudioReceived;
    public event Action<int, MeetingVideo>? VideoReceived;
    public event Action<int, MeetingVideo>? ScreenReceived;
    public event Action<int, bool>? ScreenChanged;
    public event Action<int>? ScreenTakenOver;
    public event Action? ScreenStopRequested;
    public event Action<int, bool>? CameraChanged;
    public event Action<int, bool>? MicrophoneChanged;
    public event Action<int>? SyncRequested;
    public event Action<bool>? RecordingChanged;
    public event Action<int>? LimitWarning;
    public event Action<int>? RoomFull;
    public event Action<string>? Ended;

    /// <summary>
    /// Called once per session, after the factory has set the slot and registered the first peers,
    /// so early frames find them.
    /// </summary>
    void Start()
    {
        _receiveLoop = Task.Run(ReceiveLoopAsync);
    }

    /// The organizer lets a knocking participant in: they get the current group key, the roster and the rules.
    public void Admit(int slot)
    {
        // Only the organizer admits. A participant calling this does nothing.
        if (!IsOrganizer) return;
        SecureChannel? channel;
        lock (_gate)
        {
            // Only a knocker whose handshake and hello both finished can be admitted; an unknown
            // slot or one still in handshake is ignored.
            if (!_knocking.TryGetValue(slot, out var name) || !_channels.TryGetValue(slot, out channel)) return;
            // Count includes the organizer. With Capacity 6, five members plus the organizer fill
            // the room, and the sixth knocker gets RoomFull instead.
            if (_members.Count >= Capacity)
            {
                RoomFull?.Invoke(slot);
                return;
            }
            _knocking.Remove(slot);
            _members[slot] = new MeetingMember { Slot = slot, Name = name };
            _permissions[slot] = _everyone;
        }
        // Tells the relay first. The relay's ADMITTED is what the joiner waits for alongside the
        // key.
        _room.SendText($"ADMIT {slot}");
        // The key goes before the roster and rules, and the roster and rules reach every member,
        // the new one included, because _members already lists them.
        SendKey(channel);
        SendRoster();
        SendPermissions();
        // Applies only to this arrival; members already inside keep their microphones.
        if (MuteOnEntry) _ = SendControlAsync(channel, MeetingControl.Mute, []);
        // A new joiner learns about a running recording only here, since SetRecording reaches just
        // the members present at that moment.
        if (_recording) _ = SendControlAsync(channel, MeetingControl.Recording, [1]);
        RosterChanged?.Invoke();
    }

    volatile bool _recording;

    /// Whether the running room is being recorded — visible to everyone in it, and only the organizer can change it.
    public bool Recording => _recording;

    /// Tells every member; new joiners learn it when they are admitted.
    public void SetRecording(bool on)
    {
        // Only the organizer can change this. Repeating the current value sends nothing.
        if (!IsOrganizer || _recording == on) return;
        _recording = on;
        foreach (var member in MemberChannels())
            _ = SendControlAsync(member, MeetingControl.Recording, [on ? (byte)1 : (byte)0]);
    }

    /// <summary>
    /// This participant's own rights. ApplyPermissionEffects refreshes it from the table, and Can
    /// reads it without taking the lock.
    /// </summary>
    volatile MeetingPermission _mine = MeetingPermission.All;

    /// The rights a new joiner gets.
    public MeetingPermission Everyone { get { lock (_gate) return _everyone; } }

    /// Whether a member joins silenced. Rules the next arrivals, so the room's current microphones stay put.
    public bool MuteOnEntry { get; set; }

    public MeetingPermission PermissionsOf(int slot) { lock (_gate) return PermissionsOfLocked(slot); }
    /// <summary>
    /// Slot 0 always has every right. A slot with no entry of its own falls back to the room
    /// default.
    /// </summary>
    MeetingPermission PermissionsOfLocked(int slot) => slot == 0 ? MeetingPermission.All : _permissions.GetValueOrDefault(slot, _everyone);

    /// Whether this participant may do it right now.
    public bool Can(MeetingPermission permission) => (_mine & permission) == permission;

    /// <summary>
    /// Checks the rights this machine holds for a sender. Every bit asked for must be present.
    /// </summary>
    bool Allowed(int slot, MeetingPermission permission) => (PermissionsOf(slot) & permission) == permission;

    /// A rule for the room or for one member. Applied locally and sent to every member.
    public void SetEveryone(MeetingPermission permission, bool allowed)
    {
        if (!IsOrganizer) return;
        lock (_gate)
        {
            // Changes the room default, then flips the same bit on every member's own entry. Other
            // rights that differ per member stay as they were.
            _everyone = With(_everyone, permission, allowed);
            foreach (var slot in _members.Keys.Where(s => s != 0))
                _permissions[slot] = With(PermissionsOfLocked(slot), permission, allowed);
        }
        PermissionsUpdated();
    }

    public void SetPermission(int slot, MeetingPermission permission, bool allowed)
    {
        // The organizer's own rights cannot be changed, and only a current member can be given an
        // entry.
        if (!IsOrganizer || slot == 0) return;
        lock (_gate)
        {
            if (!_members.ContainsKey(slot)) return;
            _permissions[slot] = With(PermissionsOfLocked(slot), permission, allowed);
        }
        PermissionsUpdated();
    }

    /// <summary>
    /// Sets or clears only the bits asked for. For example, Chat|Camera with Camera denied gives
    /// Chat.
    /// </summary>
    static MeetingPermission With(MeetingPermission current, MeetingPermission permission, bool allowed)
        => allowed ? current | permission : current & ~permission;

    /// <summary>
    /// Switches off denied streams locally, sends the new table, then tells the UI, in that order.
    /// </summary>
    void PermissionsUpdated()
    {
        ApplyPermissionEffects();
        SendPermissions();
        PermissionsChanged?.Invoke();
    }

    public event Action? PermissionsChanged;

    /// The organizer silences one member. They speak again when they choose.
    public void Mute(int slot)
    {
        // The organizer cannot mute itself this way.
        if (!IsOrganizer || slot == MySlot) return;
        SecureChannel? channel;
        lock (_gate) _channels.TryGetValue(slot, out channel);
        // Reaches only that member. Their client sets the mute flag; nothing here changes the
        // roster's microphone state.
        if (channel is not null) _ = SendControlAsync(channel, MeetingControl.Mute, []);
    }

    /// Silences every member at once.
    public void MuteAll()
    {
        if (!IsOrganizer) return;
        // Goes over each member's own channel and skips the organizer's.
        foreach (var channel in MemberChannels()) _ = SendControlAsync(channel, MeetingControl.Mute, []);
    }

    /// Hands the floor over: the member is allowed to speak and their raised hand is lowered.
    public void GiveFloor(int slot)
    {
        // Ignored for participants and for the organizer's own slot.
        if (!IsOrganizer || slot == MySlot) return;
        // Handing the floor is what gives it — leaving him unable to switch himself on would make this a button that
        // has no effect, so the permission goes to him along with the request.
        if (!Allowed(slot, MeetingPermission.Microphone))
            SetPermission(slot, MeetingPermission.Microphone, true);
        SecureChannel? channel;
        lock (_gate) _channels.TryGetValue(slot, out channel);
        // The member's control loop lowers their hand, and they announce that to the room
        // themselves.
        if (channel is not null) _ = SendControlAsync(channel, MeetingControl.LowerHand, []);
    }

    /// <summary>
    /// Reads and clears the pending mute, so the caller acts once for each request.
    /// </summary>
    public bool ConsumeMute()
    {
        if (!_muteRequested) return false;
        _muteRequested = false;
        return true;
    }

    public bool HandRaised => _hand;

    /// A hand up is how a member asks for the floor without holding it.
    public void SetHand(bool raised)
    {
        // The organizer never raises a hand, and a hand from slot 0 is ignored on receipt anyway.
        if (IsOrganizer || _hand == raised) return;
        _hand = raised;
        // Updates this member's own roster entry before broadcasting, so the local view matches
        // what others will see.
        lock (_gate) if (_members.TryGetValue(MySlot, out var me)) me.Hand = raised;
        SendRoom(MeetingMessage.Hand, [raised ? (byte)1 : (byte)0]);
        HandChanged?.Invoke(MySlot, raised);
    }

    public event Action<int, bool>? HandChanged;

    /// Sends the organizer's current rules, for the room and for every member, to all members.
    void SendPermissions()
    {
        if (!IsOrganizer) return;
        // Layout: room default, member count, then slot and rights for each member, one byte each.
        // Two members at slots 1 and 3 give 2 + 2·2 = 6 bytes.
        List<byte> payload = [];
        byte[] encoded;
        lock (_gate)
        {
            payload.Add((byte)_everyone);
            // The organizer's slot is left out, since it always holds every right.
            var slots = _members.Keys.Where(s => s != 0).OrderBy(s => s).ToList();
            payload.Add((byte)slots.Count);
            foreach (var slot in slots)
            {
                payload.Add((byte)slot);
                payload.Add((byte)PermissionsOfLocked(slot));
            }
            encoded = payload.ToArray();
        }
        foreach (var member in MemberChannels())
            _ = SendControlAsync(member, MeetingControl.Permissions, encoded);
    }

    /// <summary>
    /// Runs on a participant when the organizer's table arrives and replaces the local table
    /// wholesale.
    /// </summary>
    void ApplyPermissions(byte[] payload)
    {
        // Needs at least 2 bytes, plus two per listed member. A count of 3 needs 8 bytes; shorter
        // payloads are ignored.
        if (payload.Length < 2 || payload.Length < 2 + payload[1] * 2) return;
        lock (_gate)
        {
            // Only the low four bits count as rights; any higher bits are dropped.
            _everyone = (MeetingPermission)(payload[0] & 0x0F);
            _permissions.Clear();
            for (var i = 0; i < payload[1]; i++)
                _permissions[payload[2 + i * 2]] = (MeetingPermission)(payload[3 + i * 2] & 0x0F);
        }
        ApplyPermissionEffects();
        PermissionsChanged?.Invoke();
    }

    /// Switch off what no longer applies — otherwise a member keeps sending what was just denied until they act, which is the hole the setting is meant to close.
    void ApplyPermissionEffects()
    {
        // Under the lock it recomputes this member's rights and turns off any member's microphone,
        // camera or screen whose right is now gone. The events fire after the lock is released.
        List<int> muted = [], cams = [], screens = [];
        lock (_gate)
        {
            _mine = PermissionsOfLocked(MySlot);
            foreach (var member in _members.Values)
            {
                var allowed = PermissionsOfLocked(member.Slot);
                if (member.Microphone && (allowed & MeetingPermission.Microphone) == 0) { member.Microphone = false; muted.Add(member.Slot); }
                if (member.Camera && (allowed & MeetingPermission.Camera) == 0) { member.Camera = false; cams.Add(member.Slot); }
                if (member.Screen && (allowed & MeetingPermission.Screen) == 0) { member.Screen = false; member.ScreenStarted = 0; screens.Add(member.Slot); }
            }
        }
        foreach (var slot in muted) MicrophoneChanged?.Invoke(slot, false);
        foreach (var slot in cams) CameraChanged?.Invoke(slot, false);
        foreach (var slot in screens) ScreenChanged?.Invoke(slot, false);
    }

    /// <summary>
    /// Channels of every member except this participant. Members without a channel are skipped.
    /// </summary>
    SecureChannel[] MemberChannels()
    {
        lock (_gate)
            return _members.Keys.Where(s => s != MySlot && _channels.ContainsKey(s)).Select(s => _channels[s]).ToArray();
    }

    /// The organizer refuses a knock. The room number stays alive for the others.
    public void Reject(int slot)
    {
        // Only forgets the knock and tells the relay. A knocker who already has a channel keeps it
        // until OnLeave runs for that slot.
        if (!IsOrganizer) return;
        lock (_gate) _knocking.Remove(slot);
        _room.SendText($"REMOVE {slot}");
    }

    /// The organizer removes an admitted member. Until the epoch turns over, their keys still work — that
    /// is inherent while this is a group key.
    public void Remove(int slot)
    {
        // Asks the relay to drop the member. Nothing is removed locally here; OnLeave does that,
        // and rekeys, when a LEAVE for the slot arrives.
        if (!IsOrganizer || slot == 0) return;
        _room.SendText($"REMOVE {slot}");
    }

    /// The organizer forms a direct channel with a knocking participant and then *asks* to admit them —
    /// nobody gets into the room before the organizer has decided.
    async Task OrganizerHandshakeAsync(int slot, PeerTransport peer)
    {
        SecureChannel channel;
        // The organizer initiates and the joiner responds. An authorization failure is reported to
        // the relay as AUTHFAIL; any other handshake failure as REMOVE.
        try { channel = await SecureChannel.HandshakeAsync(peer, responder: false, MeetingId, Password, _cts.Token).ConfigureAwait(false); }
        catch (UnauthorizedAccessException) { _room.SendText($"AUTHFAIL {slot}"); return; }
        catch { _room.SendText($"REMOVE {slot}"); return; }

        string name;
        string version;
        try
        {
            // The joiner has 30 seconds, bounded also by the session's own cancellation, to send
            // its Hello after the handshake.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            var hello = await channel.ReceiveAsync(timeout.Token).ConfigureAwait(false);
            // The first message must be a Hello; anything else, or a closed channel, ends the
            // knock.
            if (hello is not { } h || (MeetingControl)h.Type != MeetingControl.Hello) throw new InvalidDataException();
            var at = 0;
            // A blank or unusable name falls back to "#" plus the slot.
            name = CleanName(MeetingWire.ReadString(h.Payload, ref at), slot);
            // Optional, so an older client that joins still knocks.
            version = at < h.Payload.Length ? MeetingWire.ReadString(h.Payload, ref at) : string.Empty;
        }
        catch { await channel.DisposeAsync().ConfigureAwait(false); _room.SendText($"REMOVE {slot}"); return; }

        // Cleanup for a failed hello disposes the channel and asks the relay to remove the slot
        // before returning.
        lock (_gate)
        {
            // OnLeave has already removed the peer if the knocker left during the handshake, so
            // the channel is discarded.
            if (!_peers.ContainsKey(slot)) { _ = channel.DisposeAsync(); return; } // knocked and left meanwhile
            _channels[slot] = channel;
            _knocking[slot] = name;
            // Versions longer than 20 characters are stored as empty.
            _versions[slot] = version.Length <= 20 ? version : string.Empty;
        }
        // Raised outside the lock, once the knock is ready for Admit.
        Knock?.Invoke(new MeetingKnock(slot, name));
    }

    // A machine's version is held while it is in the room — the overview needs it for every member.
    readonly Dictionary<int, string> _versions = new();

    /// Creates a new epoch and hands it to the members over their direct channels.
    /// Done when a member leaves, so the departed member cannot decrypt what comes next.
    void Rekey()
    {
        // Starts the next epoch with a fresh key, installs it locally and sends it to every other
        // member with a channel. StartAsync calls it once, taking the epoch from 0 to 1, and
        // OnLeave calls it on each departure.
        SecureChannel[] channels;
        lock (_gate)
        {
            _epoch++;
            _roomKey = RoomCipher.NewKey();
            // The cipher gets its own copy of the key, not the array kept for SendKey.
            _cipher.SetKey(_epoch, [.. _roomKey]);
            channels = _members.Keys.Where(s => s != MySlot && _channels.ContainsKey(s))
                .Select(s => _channels[s]).ToArray();
        }
        // Sent outside the lock. Each send is fire-and-forget.
        foreach (var channel in channels) SendKey(channel);
    }

    void SendKey(SecureChannel channel)
    {
        byte[] payload;
        lock (_gate)
        {
            // The ROOMKEY payload is 36 bytes: the epoch as a 4-byte big-endian number, then the
            // 32-byte key. At epoch 2 it starts with 00 00 00 02. The receiver accepts only this
            // exact length.
            payload = new byte[4 + 32];
            BinaryPrimitives.WriteUInt32BigEndian(payload, _epoch);
            _roomKey.CopyTo(payload, 4);
        }
        _ = SendControlAsync(channel, MeetingControl.RoomKey, payload);
    }

    void SendRoster()
    {
        List<byte> payload = [];
        SecureChannel[] channels;
        lock (_gate)
        {
            // Layout: member count, then for each member in slot order a slot byte and its name,
            // written with MeetingWire. The organizer is included.
            payload.Add((byte)_members.Count);
            foreach (var m in _members.Values.OrderBy(m => m.Slot))
            {
                payload.Add((byte)m.Slot);
                MeetingWire.WriteString(payload, m.Name);
            }
            channels = _members.Keys.Where(s => s != MySlot && _channels.ContainsKey(s))
                .Select(s => _channels[s]).ToArray();
        }
        var encoded = payload.ToArray();
        foreach (var channel in channels) _ = SendControlAsync(channel, MeetingControl.Roster, encoded);
    }

    /// <summary>
    /// Fire-and-forget sending. A closed or cancelled channel is swallowed, so callers never see a
    /// failure.
    /// </summary>
    async Task SendControlAsync(SecureChannel channel, MeetingControl type, byte[] payload)
    {
        try { await channel.SendAsync((MessageType)type, payload, _cts.Token).ConfigureAwait(false); }
        catch { }
    }

    /// <summary>
    /// Runs on the joiner only, over the channel to the organizer. A closed channel ends the loop,
    /// and so does any exception, quietly.
    /// </summary>
    async Task ParticipantControlLoopAsync(SecureChannel channel)
    {
        try
        {
            while (await channel.ReceiveAsync(_cts.Token).ConfigureAwait(false) is { } control)
            {
                switch ((MeetingControl)control.Type)
                {
                    // Only a well-formed 36-byte key is taken. Installing it can complete entry.
                    case MeetingControl.RoomKey when control.Payload.Length == 36:
                        SetRoomKey(BinaryPrimitives.ReadUInt32BigEndian(control.Payload),
                            control.Payload[4..]);
                        CheckInside();
                        break;
                    case MeetingControl.Roster:
                        ApplyRoster(control.Payload);
                        break;
                    case MeetingControl.StopScreen:
                        ScreenStopRequested?.Invoke();
                        break;
                    case MeetingControl.Permissions:
                        ApplyPermissions(control.Payload);
                        break;
                    case MeetingControl.Mute:
                        // The flag is set before the event so a handler can call ConsumeMute.
                        _muteRequested = true;
                        MuteRequested?.Invoke();
                        break;
                    case MeetingControl.LowerHand:
                        // Lowers the hand as if the member did it, so the room hears about it too.
                        SetHand(false);
                        break;
                    case MeetingControl.Recording:
                        // An empty payload is ignored. Any non-zero first byte means recording.
                        if (control.Payload.Length >= 1)
                        {
                            _recording = control.Payload[0] != 0;
                            RecordingChanged?.Invoke(_recording);
                        }
                        break;
                }
            }
        }
        catch { }
    }

    /// The organizer mutes a member. Acted on once, where that member's microphone is read.
    public event Action? MuteRequested;

    /// <summary>
    /// Parses the whole roster into a new map before touching _members. A truncated payload throws
    /// while parsing, leaving the roster as it was and raising no event.
    /// </summary>
    void ApplyRoster(byte[] payload)
    {
        try
        {
            // Byte 0 is the count; entries start at byte 1.
            var at = 1;
            var roster = new Dictionary<int, string>();
            for (var i = 0; i < payload[0]; i++)
            {
                var slot = payload[at++];
                roster[slot] = CleanName(MeetingWire.ReadString(payload, ref at), slot);
            }
            lock (_gate)
            {
                // Members the organizer no longer lists are dropped. Listed ones keep their
                // camera, microphone and screen state, and only their names are updated.
                foreach (var gone in _members.Keys.Where(s => !roster.ContainsKey(s)).ToList())
                    _members.Remove(gone);
                foreach (var (slot, name) in roster)
                {
                    if (_members.TryGetValue(slot, out var member)) member.Name = name;
                    else _members[slot] = new MeetingMember { Slot = slot, Name = name };
                }
            }
        }
        catch { return; }
        RosterChanged?.Invoke();
    }

    // ---- transport

    void CheckInside()
    {
        // Entry is the organizer's result and the group key in hand together — nothing arrives before both.
        lock (_gate)
        {
            // Runs on every ADMITTED and every key, and proceeds once: when both have come and
            // entry has not happened yet.
            if (_inside || !_admittedByRelay || !_cipher.HasKey) return;
            _inside = true;
        }
        // The organizer has no admission task; for a joiner this completes JoinAsync.
        _admission?.TrySetResult();
        // Ask everyone for their state and tell them ours.
        SendRoom(MeetingMessage.SyncRequest, ReadOnlySpan<byte>.Empty);
        BroadcastState();
    }

    async Task ReceiveLoopAsync()
    {
        // Reason when the relay simply closes. Cancellation turns it into LEFT; other exceptions
        // keep CLOSED.
        var reason = "CLOSED";
        try
        {
            while (await _room.ReceiveAsync(_cts.Token).ConfigureAwait(false) is { } inbound)
            {
                // Text goes to HandleText. Binary frames with at least one byte go to
                // HandleBinary, and empty ones are skipped.
                if (inbound.IsText) HandleText(inbound.Text!);
                else if (inbound.Payload is { Length: > 0 }) HandleBinary(inbound.From, inbound.Flags, inbound.Payload);
            }
        }
        catch (OperationCanceledException) { reason = "LEFT"; }
        catch { }

        // A reason recorded earlier, from END or DisposeAsync, takes precedence over the loop's
        // own.
        lock (_gate) reason = _endReason ??= reason;

        PeerTransport[] peers;
        lock (_gate) peers = _peers.Values.ToArray();
        // Completing the transports ends any handshake still waiting on them.
        foreach (var peer in peers) peer.Complete();
        // A waiting joiner sees REMOVED as REJECTED. TrySetException does nothing for a joiner who
        // was already admitted.
        _admission?.TrySetException(Error(reason == "REMOVED" ? "REJECTED" : reason));
        // Leaving on purpose raises no Ended event.
        if (reason != "LEFT") Ended?.Invoke(reason);
    }

    void HandleText(string text)
    {
        // The second word is read as a slot and becomes 0 when it is not a number. "JOIN 4" gives
        // slot 4, while "END HOST" gives slot 0 and keeps "HOST" in parts.
        var parts = text.Split(' ', 2);
        var cmd = parts[0];
        var slot = parts.Length > 1 ? int.TryParse(parts[1], out var s) ? s : 0 : 0;
        switch (cmd)
        {
            case "END":
                // END only records the reason; the loop ends when the relay closes the connection.
                lock (_gate) _endReason ??= parts.Length > 1 ? parts[1].Trim() : "CLOSED";
                break;
            case "KNOCK" when IsOrganizer:
                // The transport is registered before the handshake starts, so handshake frames
                // from that slot already have somewhere to go.
                var peer = new PeerTransport(_room, slot);
                lock (_gate) _peers[slot] = peer;
                _ = OrganizerHandshakeAsync(slot, peer);
                break;
            case "ADMITTED":
                // Entry completes here only if the key is already in hand.
                lock (_gate) _admittedByRelay = true; // the group key arrives later, as its own message
                CheckInside();
                break;
            case "JOIN":
                // A placeholder named "#" plus the slot until a roster brings the real name. An
                // existing entry is left untouched.
                lock (_gate) { if (!_members.ContainsKey(slot)) _members[slot] = new MeetingMember { Slot = slot, Name = CleanName(null, slot) }; }
                RosterChanged?.Invoke();
                break;
            case "LEAVE":
                OnLeave(slot);
                break;
            case "LIMIT":
                LimitWarning?.Invoke(slot);
                break;
            case "CAPTIONS":
                // "`CAPTIONS <0|1> [<token>|<refusal>]`": on with a token starts transcription; off with a word says why it was refused.
                var bits = text.Split(' ');
                // "CAPTIONS 1 abc" turns captions on with token abc. "CAPTIONS 0 X" turns them off
                // with refusal X. A bare "CAPTIONS 1" leaves them off with no refusal.
                var on = bits.Length > 1 && bits[1] == "1";
                CaptionToken = on && bits.Length > 2 ? bits[2] : null;
                CaptionsOn = CaptionToken is not null;
                CaptionsRefusal = !on && bits.Length > 2 ? bits[2] : null;
                CaptionsChanged?.Invoke();
                break;
            case "LICENSE" when IsOrganizer:
                {
                    var a = text.Split(' ');
                    // The second word is the licence text; the third, when present, is the size.
                    License = a.Length > 1 ? a[1] : string.Empty;
                    // The third field is the licence's meeting size, capped at 25.
                    if (a.Length > 2 && int.TryParse(a[2], out var licenseCapacity) && licenseCapacity >= 2)
                        Capacity = Math.Min(licenseCapacity, 25);
                    // Capacity changes before the event fires. For example, a size of 40 gives 25,
                    // and a size of 1 leaves it as it was.
                    LicenseReported?.Invoke();
                    break;
                }
            case "FULL" when IsOrganizer:
                // Drops any roster entry for the slot and also rejects it, which removes the
                // knock.
                lock (_gate) _members.Remove(slot);
                RoomFull?.Invoke(slot);
                Reject(slot);
                break;
        }
    }

    /// <summary>
    /// Clears every table for the slot under one lock, then closes its transport and channel
    /// outside it.
    /// </summary>
    void OnLeave(int slot)
    {
        bool removedMember, removedKnock;
        PeerTransport? peer;
        SecureChannel? channel;
        lock (_gate)
        {
            removedMember = _members.Remove(slot);
            removedKnock = _knocking.Remove(slot);
            _permissions.Remove(slot);
            _versions.Remove(slot);
            _peers.Remove(slot, out peer);
            _channels.Remove(slot, out channel);
        }
        peer?.Complete();
        if (channel is not null) _ = channel.DisposeAsync();

        if (IsOrganizer)
        {
            // Only an admitted member causes a rekey and a new roster; a knocker who leaves just
            // withdraws the knock.
            if (removedMember)
            {
                // The leaver held the key; everyone left gets a new one so the departed member
                // cannot decrypt what comes next.
                Rekey();
                SendRoster();
            }
            else if (removedKnock)
            {
                KnockWithdrawn?.Invoke(slot);
            }
        }
        if (removedMember) RosterChanged?.Invoke();
    }

    void HandleBinary(int from, byte flags, byte[] payload)
    {
        // Handshake frames of a pairwise channel. A participant only has one, to the organizer.
        if (payload[0] == HandshakeFrame)
        {
            // A participant accepts handshake bytes only from the organizer, slot 0.
            if (!IsOrganizer && from != 0) return;
            PeerTransport? peer;
            lock (_gate) _peers.TryGetValue(from, out peer);
            // The leading tag byte is stripped before the transport sees the bytes.
            peer?.Deliver(payload[1..]);
            return;
        }
        if (payload[0] != RoomFrame) return; // neither known nor relayed

        lock (_roomGate)
        {
            // Decryption runs under _roomGate, so it cannot interleave with SetRoomKey.
            var plain = _cipher.Decrypt(from, payload);
            if (plain is null)
            {
                // A frame that fails may belong to an epoch whose key has not arrived yet. Only relayed
                // frames for a later epoch are parked.
                if ((flags & NoRelayFlag) == 0 && _cipher.IsAhead(payload)) Park(from, payload);
                return;
            }
            // Dispatched inside the lock, so room messages are handled in the order their frames
            // were opened, including frames replayed after a key.
            DispatchRoom(from, plain);
        }
    }

    void DispatchRoom(int from, byte[] plain)
    {
        // An empty plaintext has no type byte and is ignored.
        if (plain.Length == 0) return;
        try { Dispatch(from, (MeetingMessage)plain[0], plain.AsSpan(1)); }
        // A malformed inner message must not abort decryption of the rest of the batch.
        catch { }
    }

    void Park(int from, byte[] frame)
    {
        // Entries older than three seconds are discarded before the limits are checked.
        var now = DateTime.UtcNow;
        _early.RemoveAll(e => now - e.At > EarlyWindow);
        _earlyBytes = _early.Sum(e => e.Frame.Length);
        // Over the limit the new frame is dropped; nothing already parked is evicted. With
        // 1,040,000 bytes held, a 10,000-byte frame is refused.
        if (_early.Count >= MaxEarlyFrames || _earlyBytes + frame.Length > MaxEarlyBytes) return;
        _early.Add((from, frame, now));
        _earlyBytes += frame.Length;
    }

    void SetRoomKey(uint epoch, byte[] key)
    {
        lock (_roomGate)
        {
            // Installs the key, then replays everything that was waiting. Frames older than the
            // window are dropped, and those still ahead of this key go back to be parked.
            _cipher.SetKey(epoch, key);
            // Nothing parked means nothing to replay.
            if (_early.Count == 0) return;
            var now = DateTime.UtcNow;
            var pending = _early.ToArray();
            // The list is emptied before replay because Park may add frames back to it.
            _early.Clear();
            _earlyBytes = 0;
            foreach (var (from, frame, at) in pending)
            {
                if (now - at > EarlyWindow) continue;
                var plain = _cipher.Decrypt(from, frame);
                if (plain is not null) DispatchRoom(from, plain);
                else if (_cipher.IsAhead(frame)) Park(from, frame);
            }
        }
    }

    void DeliverChat(int from, string text)
    {
        Action<int, string>? handler;
        lock (_chatGate)
        {
            // The handler is read under the same lock ChatReceived's add uses, so a message is
            // either queued or delivered.
            handler = _chatReceived;
            if (handler is null)
            {
                if (_unheardChat.Count < MaxUnheardChat) _unheardChat.Add((from, text));
                return;
            }
        }
        // Called outside the lock.
        handler(from, text);
    }

    void Dispatch(int from, MeetingMessage type, ReadOnlySpan<byte> data)
    {
        switch (type)
        {
            // Layout: codec byte, 4-byte big-endian sequence, then data. Audio from a member
            // without the microphone right is dropped.
            case MeetingMessage.Audio when Allowed(from, MeetingPermission.Microphone) && data.Length >= 5:
                AudioReceived?.Invoke(from, data[0], BinaryPrimitives.ReadUInt32BigEndian(data[1..]), data[5..].ToArray());
                break;
            // Layout: 4-byte sequence, key-frame byte, 2-byte width, 2-byte height, then the
            // access unit — 9 header bytes in all.
            case MeetingMessage.Video when Allowed(from, MeetingPermission.Camera) && data.Length >= 9:
                VideoReceived?.Invoke(from, new MeetingVideo(BinaryPrimitives.ReadUInt32BigEndian(data), data[4] != 0,
                    BinaryPrimitives.ReadUInt16BigEndian(data[5..]), BinaryPrimitives.ReadUInt16BigEndian(data[7..]), data[9..].ToArray()));
                break;
            case MeetingMessage.Chat when Allowed(from, MeetingPermission.Chat):
                // The whole payload is UTF-8 text.
                DeliverChat(from, Encoding.UTF8.GetString(data));
                break;
            case MeetingMessage.Caption when Allowed(from, MeetingPermission.Microphone) && data.Length >= 8:
                {
                    // Without the microphone right a transcription helps nobody, and somebody could put any words under any voice.
                    var at = 4;
                    var language = MeetingWire.ReadString(data, ref at);
                    var words = MeetingWire.ReadString(data, ref at);
                    // A caption with no words is ignored.
                    if (words.Length > 0) CaptionReceived?.Invoke(from, language, words);
                    break;
                }
            case MeetingMessage.Screen when Allowed(from, MeetingPermission.Screen) && data.Length >= 9:
                ScreenReceived?.Invoke(from, new MeetingVideo(BinaryPrimitives.ReadUInt32BigEndian(data), data[4] != 0,
                    BinaryPrimitives.ReadUInt16BigEndian(data[5..]), BinaryPrimitives.ReadUInt16BigEndian(data[7..]), data[9..].ToArray()));
                break;
            case MeetingMessage.ScreenPart:
                // A part carries an 11-byte header: the 9 bytes of a whole frame plus its index
                // and the part count.
                if (Allowed(from, MeetingPermission.Screen) && data.Length >= 11) OnScreenPart(from, data);
                break;
            case MeetingMessage.VideoState when data.Length >= 1:
                {
                    // A camera reported on by a member without the camera right is recorded and
                    // announced as off.
                    var camera = data[0] != 0 && Allowed(from, MeetingPermission.Camera);
                    SetMemberState(from, camera: camera);
                    CameraChanged?.Invoke(from, camera);
                    break;
                }
            case MeetingMessage.ScreenState when data.Length >= 9:
                // One on byte, then the start time as an 8-byte big-endian value.
                OnScreenState(from, data[0] != 0 && Allowed(from, MeetingPermission.Screen), (long)BinaryPrimitives.ReadUInt64BigEndian(data[1..]));
                break;
            case MeetingMessage.AudioState when data.Length >= 1:
                {
                    var mic = data[0] != 0 && Allowed(from, MeetingPermission.Microphone);
                    SetMemberState(from, microphone: mic);
                    MicrophoneChanged?.Invoke(from, mic);
                    break;
                }
            // Hands from slot 0 are ignored.
            case MeetingMessage.Hand when data.Length >= 1 && from != 0:
                OnHand(from, data[0] != 0);
                break;
            case MeetingMessage.SyncRequest:
                // The answer goes to the asker only.
                SendState(from);
                SyncRequested?.Invoke(from);
                break;
        }
    }

    void OnHand(int from, bool raised)
    {
        lock (_gate)
        {
            // An unknown sender or an unchanged hand raises no event.
            if (!_members.TryGetValue(from, out var member) || member.Hand == raised) return;
            member.Hand = raised;
        }
        HandChanged?.Invoke(from, raised);
    }

    void OnScreenState(int from, bool on, long started)
    {
        bool changed;
        lock (_gate)
        {
            if (!_members.TryGetValue(from, out var member)) return;
            // A share restarted with a new start time also counts as a change.
            changed = member.Screen != on || (on && member.ScreenStarted != started);
            member.Screen = on;
            member.ScreenStarted = on ? started : 0;
        }
        if (changed) ScreenChanged?.Invoke(from, on);

        // Whoever started later takes the stage. Deciding on timestamps means every machine reaches the
        // same answer, not two machines each continuing.
        if (on && _screen && ScreenWins(started, from, _screenStarted, MySlot))
            ScreenTakenOver?.Invoke(from);
    }

    /// Who's presenting — the most recently started stream, which is the one the stage follows.
    public MeetingMember? Presenter
    {
        // Picks the sharing member with the latest start; on a tie, the higher slot. For example,
        // 1200 beats 1000, and at 1000 each, slot 2 beats slot 1.
        get
        {
            lock (_gate)
            {
                MeetingMember? best = null;
                foreach (var m in _members.Values)
                    if (m.Screen && (best is null || ScreenWins(m.ScreenStarted, m.Slot, best.ScreenStarted, best.Slot)))
                        best = m;
                return best;
            }
        }
    }

    /// Whether the first screenshare takes the stage from the second — later starter wins, ties broken by slot.
    public static bool ScreenWins(long started, int slot, long otherStarted, int otherSlot)
        => started > otherStarted || (started == otherStarted && slot > otherSlot);

    /// <summary>
    /// A null argument leaves that field as it is. An unknown slot is ignored.
    /// </summary>
    void SetMemberState(int slot, bool? camera = null, bool? microphone = null)
    {
        lock (_gate)
        {
            if (!_members.TryGetValue(slot, out var member)) return;
            if (camera is { } c) member.Camera = c;
            if (microphone is { } m) member.Microphone = m;
        }
    }

    // ---- sending

    void SendRoom(MeetingMessage type, ReadOnlySpan<byte> data, byte to = ToEveryone, bool droppable = false, bool large = false)
    {
        // Plaintext is the message type byte followed by the data, sealed under this member's
        // slot.
        var plain = new byte[1 + data.Length];
        plain[0] = (byte)type;
        data.CopyTo(plain.AsSpan(1));
        var sealedFrame = _cipher.Encrypt(MySlot, plain);
        // When Encrypt returns null nothing is sent. Droppable and large are passed on to the
        // relay connection unchanged.
        if (sealedFrame is not null) _room.Send(to, sealedFrame, droppable, large);
    }

    public void SendAudio(byte codec, ReadOnlySpan<byte> data)
    {
        // Nothing goes out before entry or without the microphone right.
        if (!_inside || !Can(MeetingPermission.Microphone)) return;
        var frame = new byte[5 + data.Length];
        frame[0] = codec;
        // The sequence increases even if encryption later yields nothing.
        BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(1), _audioSequence++);
        data.CopyTo(frame.AsSpan(5));
        SendRoom(MeetingMessage.Audio, frame);
    }

    public void SendVideo(bool keyFrame, int width, int height, ReadOnlySpan<byte> accessUnit)
    {
        if (!_inside || !Can(MeetingPermission.Camera)) return;
        var frame = new byte[9 + accessUnit.Length];
        BinaryPrimitives.WriteUInt32BigEndian(frame, _videoSequence++);
        frame[4] = keyFrame ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(5), (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(7), (ushort)height);
        accessUnit.CopyTo(frame.AsSpan(9));
        // Camera frames are marked droppable.
        SendRoom(MeetingMessage.Video, frame, droppable: true);
    }

    public void SendScreen(bool keyFrame, int width, int height, ReadOnlySpan<byte> accessUnit)
    {
        // Sending also requires SetScreen to have turned sharing on.
        if (!_inside || !_screen || !Can(MeetingPermission.Screen)) return;
        // Every part of a frame shares the same sequence, which is how receivers group them.
        var sequence = _screenSequence++;

        if (accessUnit.Length <= ScreenPartBytes)
        {
            var frame = new byte[9 + accessUnit.Length];
            BinaryPrimitives.WriteUInt32BigEndian(frame, sequence);
            frame[4] = keyFrame ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(5), (ushort)width);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(7), (ushort)height);
            accessUnit.CopyTo(frame.AsSpan(9));
            SendRoom(MeetingMessage.Screen, frame, droppable: true, large: true);
            return;
        }

        // Ceiling division. 40,000 bytes gives 3 parts of 16,384, 16,384 and 7,232 bytes, and the
        // 255-part limit caps a frame at 4,177,920 bytes.
        var total = (accessUnit.Length + ScreenPartBytes - 1) / ScreenPartBytes;
        if (total > 255) return; // the part count has to fit in a byte — dropping the frame beats sending half of it
        for (var i = 0; i < total; i++)
        {
            var part = accessUnit.Slice(i * ScreenPartBytes, Math.Min(ScreenPartBytes, accessUnit.Length - i * ScreenPartBytes));
            var frame = new byte[11 + part.Length];
            BinaryPrimitives.WriteUInt32BigEndian(frame, sequence);
            frame[4] = keyFrame ? (byte)1 : (byte)0;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(5), (ushort)width);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(7), (ushort)height);
            // Index and total each take one byte.
            frame[9] = (byte)i;
            frame[10] = (byte)total;
            part.CopyTo(frame.AsSpan(11));
            SendRoom(MeetingMessage.ScreenPart, frame, droppable: true, large: true);
        }
    }

    /// <summary>
    /// Parts from one sender are assembled in any order. The frame is released only when every
    /// index has arrived once.
    /// </summary>
    void OnScreenPart(int from, ReadOnlySpan<byte> data)
    {
        var sequence = BinaryPrimitives.ReadUInt32BigEndian(data);
        var index = data[9];
        var total = data[10];
        // A part count of 0, or an index outside it, is rejected.
        if (total == 0 || index >= total) return;

        MeetingVideo? complete = null;
        lock (_gate)
        {
            // A new sequence or a different part count from the same sender starts over,
            // discarding that sender's unfinished frame.
            if (!_partials.TryGetValue(from, out var partial) || partial.Sequence != sequence || partial.Parts.Length != total)
                _partials[from] = partial = new PartialFrame
                {
                    Sequence = sequence,
                    KeyFrame = data[4] != 0,
                    Width = BinaryPrimitives.ReadUInt16BigEndian(data[5..]),
                    Height = BinaryPrimitives.ReadUInt16BigEndian(data[7..]),
                    Parts = new byte[total][],
                };
            // A duplicate part is ignored, so Received counts each index once.
            if (partial.Parts[index] is not null) return;
            partial.Parts[index] = data[11..].ToArray();
            if (++partial.Received == total)
            {
                _partials.Remove(from);
                // Parts are joined in index order, whatever order they arrived in.
                var assembled = new byte[partial.Parts.Sum(p => p.Length)];
                var at = 0;
                foreach (var unit in partial.Parts) { unit.CopyTo(assembled, at); at += unit.Length; }
                complete = new MeetingVideo(partial.Sequence, partial.KeyFrame, partial.Width, partial.Height, assembled);
            }
        }
        // Delivered outside the lock.
        if (complete is not null) ScreenReceived?.Invoke(from, complete);
    }

    /// Whether this participant's screen is on — kept between decisions rather than read off the capturer, which appears and disappears.
    public bool ScreenSharing => _screen;

    public void SetScreen(bool on)
    {
        // Only on while the organizer allows it.
        on &= Can(MeetingPermission.Screen);
        _screen = on;
        // Unix milliseconds is the clock that ScreenWins compares across machines.
        _screenStarted = on ? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() : 0;
        lock (_gate) if (_members.TryGetValue(MySlot, out var me)) { me.Screen = on; me.ScreenStarted = _screenStarted; }
        // Broadcast even when the state has not changed.
        SendRoom(MeetingMessage.ScreenState, ScreenStatePayload());
    }

    /// Asks a participant to put their own screenshare away. Nobody else can — and this is only a request:
    /// a modified client can refuse, which is why this is not a security feature.
    public void StopScreenOf(int slot)
    {
        // Reaches only that member, over the organizer's channel to them.
        if (!IsOrganizer || slot == MySlot) return;
        SecureChannel? channel;
        lock (_gate) _channels.TryGetValue(slot, out channel);
        if (channel is not null) _ = SendControlAsync(channel, MeetingControl.StopScreen, []);
    }

    byte[] ScreenStatePayload()
    {
        // 9 bytes: on flag, then the start time as 8 big-endian bytes — 0 while off.
        var payload = new byte[9];
        payload[0] = _screen ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteUInt64BigEndian(payload.AsSpan(1), (ulong)_screenStarted);
        return payload;
    }

    public void SetCamera(bool on)
    {
        // Without the camera right this always ends up off, and off is what is announced.
        on &= Can(MeetingPermission.Camera);
        _camera = on;
        lock (_gate) if (_members.TryGetValue(MySlot, out var me)) me.Camera = on;
        SendRoom(MeetingMessage.VideoState, [on ? (byte)1 : (byte)0]);
    }

    public void SetMicrophone(bool on)
    {
        // Without the microphone right this always ends up off.
        on &= Can(MeetingPermission.Microphone);
        _microphone = on;
        lock (_gate) if (_members.TryGetValue(MySlot, out var me)) me.Microphone = on;
        SendRoom(MeetingMessage.AudioState, [on ? (byte)1 : (byte)0]);
    }

    /// Asks the relay to start or stop live captions. Only the organizer can.
    public void SetCaptions(bool on)
    {
        if (!IsOrganizer) return;
        // The answer comes back as a CAPTIONS command from the relay, which sets the token or the
        // refusal.
        _room.SendText(on ? "CAPTIONS 1" : "CAPTIONS 0");
    }

    /// One finished sentence: the language it was spoken in, and the words.
    public bool SendCaption(string language, string text)
    {
        // Returns false for blank text, before entry, or without the microphone right.
        if (!_inside || string.IsNullOrWhiteSpace(text) || !Can(MeetingPermission.Microphone)) return false;
        List<byte> payload = [];
        // The sequence comes first; receivers skip these 4 bytes.
        MeetingWire.WriteUInt32(payload, _captionSequence++);
        MeetingWire.WriteString(payload, language);
        MeetingWire.WriteString(payload, text.Trim());
        SendRoom(MeetingMessage.Caption, payload.ToArray());
        return true;
    }

    // Numbers each caption this member sends.
    uint _captionSequence;

    public bool SendChat(string text)
    {
        // Not gated on entry; without a key nothing is sent, though the method still returns true.
        if (string.IsNullOrWhiteSpace(text) || !Can(MeetingPermission.Chat)) return false;
        SendRoom(MeetingMessage.Chat, Encoding.UTF8.GetBytes(text.Trim()));
        return true;
    }

    /// <summary>
    /// Asks a single slot for its state, which is answered only to the asker.
    /// </summary>
    public void RequestSync(int slot) => SendRoom(MeetingMessage.SyncRequest, ReadOnlySpan<byte>.Empty, (byte)slot);

    void BroadcastState() => SendState(ToEveryone);

    void SendState(int to)
    {
        // Camera, microphone and screen are always sent; a hand only when raised.
        SendRoom(MeetingMessage.VideoState, [_camera ? (byte)1 : (byte)0], (byte)to);
        SendRoom(MeetingMessage.AudioState, [_microphone ? (byte)1 : (byte)0], (byte)to);
        SendRoom(MeetingMessage.ScreenState, ScreenStatePayload(), (byte)to);
        if (_hand) SendRoom(MeetingMessage.Hand, [1], (byte)to);
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        // Recording LEFT before cancelling makes the loop finish as a deliberate leave, so Ended
        // is not raised.
        lock (_gate) _endReason ??= "LEFT";
        _cts.Cancel();
        await _room.DisposeAsync().ConfigureAwait(false);
        // Waits for the loop for at most three seconds, then carries on.
        if (_receiveLoop is not null) await Task.WhenAny(_receiveLoop, Task.Delay(3000)).ConfigureAwait(false);

        SecureChannel[] channels;
        // Channels are taken out under the lock and disposed outside it; a failure on one does not
        // stop the rest.
        lock (_gate) { channels = _channels.Values.ToArray(); _channels.Clear(); }
        foreach (var channel in channels) { try { await channel.DisposeAsync().ConfigureAwait(false); } catch { } }

        // The cipher and token source go last, after everything that could still use them has
        // stopped.
        _cipher.Dispose();
        _cts.Dispose();
    }

    // ---- entering and opening

    static MeetingException Error(string code) => new(code, code switch
    {
        "NOROOM" => "Bu numarayla acik bir toplanti yok.",
        "NOTSTARTED" => "Organizator toplantiyi henuz baslatmadi.",
        "RESERVED" => "Bu numara baska bir planli toplantiya ayrilmis.",
        "OPEN" => "Bu toplanti zaten acik.",
        "FULL" => "Toplanti dolu.",
        "PASSWORD" => "Toplanti sifresi hatali.",
        "REJECTED" => "Organizator katilim istegini reddetti.",
        "THROTTLED" => "Cok fazla basarisiz deneme yapildi. Birkac dakika sonra tekrar deneyin.",
        "BUSY" => "Sunucu su anda dolu, biraz sonra tekrar deneyin.",
        "OUTDATED" => "Bu surum artik desteklenmiyor.",
        "HOST" => "Organizator toplantiyi bitirdi.",
        "LIMIT" => "Toplanti suresi doldu.",
        _ => "Toplanti baglantisi kapandi (" + code + ").",
    });

    /// <summary>
    /// "ERR PASSWORD" gives PASSWORD. Null or any other reply gives CLOSED.
    /// </summary>
    static string ErrorCode(RoomEvent? e) => e is { Text: { } t } && t.StartsWith("ERR ", StringComparison.Ordinal) ? t[4..].Trim() : "CLOSED";

    /// Opens a meeting as its organizer. A fresh number may already be in use, so up to five are tried;
    /// a planned meeting only ever has its own.
    public static async Task<MeetingSession> StartAsync(string relayUrl, string name, string licenseKey, CancellationToken ct, Plan? plan = null, LicenseDevice? device = null)
    {
        // A planned meeting gets one attempt with its own number; otherwise up to five fresh
        // numbers are tried.
        for (var tries = plan is not null ? 1 : 5; tries > 0; tries--)
        {
            var meetingId = plan?.Id ?? Credentials.NewSessionId();
            var password = plan?.Password ?? Credentials.NewPassword(8);
            var room = await RoomConnection.ConnectAsync(relayUrl, "organizer", meetingId, licenseKey, ct, key: plan?.Key, device: device).ConfigureAwait(false);
            // The relay's first reply must be "ROOM" followed by a time limit in seconds; a
            // non-numeric limit counts as 0.
            RoomEvent? first;
            try { first = await room.ReceiveAsync(ct).ConfigureAwait(false); }
            catch { await room.DisposeAsync().ConfigureAwait(false); throw; }
            if (first is { Text: { } a } && a.StartsWith("ROOM ", StringComparison.Ordinal))
            {
                var session = new MeetingSession(room, meetingId, password, organizer: true, name)
                { MySlot = 0, LimitSeconds = int.TryParse(a[5..].Trim(), out var limit) ? limit : 0 };
                // The organizer enters itself at slot 0, creates epoch 1 and is inside at once,
                // before the receive loop starts.
                session._members[0] = new MeetingMember { Slot = 0, Name = session.MyName };
                session.Rekey();
                session._inside = true;
                session.Start();
                return session;
            }

            // A failed attempt's connection is closed before the next number is tried.
            await room.DisposeAsync().ConfigureAwait(false);
            var code = ErrorCode(first);
            // A planned meeting that is in use is already open; an unplanned number merely collided,
            // so another one is tried.
            if (plan is not null && code == "INUSE") throw Error("OPEN");
            // Any other refusal ends the attempts at once.
            if (code != "INUSE") throw Error(code);
        }
        // Five collisions in a row are reported as BUSY.
        throw Error("BUSY");
    }

    /// An announced meeting, with the number, password and key it has. Kept together in a public
    /// record rather than three parameters every caller has to remember the order of.
    public sealed record Plan(string Id, string Password, string Key);

    public static async Task<MeetingSession> JoinAsync(string relayUrl, string meetingId, string password, string name,
        string licenseKey, Action? waiting, CancellationToken ct)
    {
        // The number is normalized first, so the relay and the handshake both get the same form.
        meetingId = Credentials.Normalize(meetingId);
        var room = await RoomConnection.ConnectAsync(relayUrl, "participant", meetingId, licenseKey, ct).ConfigureAwait(false);
        // The relay must answer "WAIT" followed by this member's slot; anything else closes the
        // connection and throws the relay's error.
        RoomEvent? attached;
        try { attached = await room.ReceiveAsync(ct).ConfigureAwait(false); }
        catch { await room.DisposeAsync().ConfigureAwait(false); throw; }
        if (attached is not { Text: { } text } || !text.StartsWith("WAIT ", StringComparison.Ordinal)
            || !int.TryParse(text[5..].Trim(), out var slot))
        {
            await room.DisposeAsync().ConfigureAwait(false);
            throw Error(ErrorCode(attached));
        }

        var session = new MeetingSession(room, meetingId, password, organizer: false, name)
        {
            MySlot = slot,
            _admission = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously),
        };
        // The transport to slot 0 is registered before the loop starts, so the organizer's
        // handshake frames reach it.
        var peer = new PeerTransport(room, 0);
        lock (session._gate) session._peers[0] = peer;
        session.Start();

        try
        {
            SecureChannel channel;
            // The joiner is the responder. An authorization failure is reported as a wrong
            // password.
            try { channel = await SecureChannel.HandshakeAsync(peer, responder: true, meetingId, password, ct).ConfigureAwait(false); }
            catch (UnauthorizedAccessException) { throw Error("PASSWORD"); }
            lock (session._gate) session._channels[0] = channel;

            // Hello carries the name and then the version, in the order the organizer reads them.
            List<byte> hello = [];
            MeetingWire.WriteString(hello, session.MyName);
            MeetingWire.WriteString(hello, Branding.Version);
            await channel.SendAsync((MessageType)MeetingControl.Hello, hello.ToArray(), ct).ConfigureAwait(false);
            // Started before waiting, because the key arrives over this channel.
            _ = session.ParticipantControlLoopAsync(channel);

            // Tells the caller the knock is in and the organizer's decision is pending.
            waiting?.Invoke();
            // Cancelling the caller's token cancels the wait.
            using var stop = ct.Register(() => session._admission.TrySetCanceled(ct));
            // Completes on entry; faults when the loop ends first, for example on rejection.
            await session._admission.Task.ConfigureAwait(false);
            return session;
        }
        catch
        {
            // Any failure disposes the session before the exception is rethrown, so nothing keeps
            // running.
            await session.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
}
