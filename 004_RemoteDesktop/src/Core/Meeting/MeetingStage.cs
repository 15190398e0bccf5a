/*
 * Chooses who fills a meeting's main view from repeated Update calls that pass the clock, the
 * present slots and a loudness test. Each call first extends or restarts the speaking stretch of
 * every other slot and forgets departed ones. It then keeps a present pin, or keeps the current
 * focus while it talks or is still within its hold time, or else hands the stage to the longest
 * qualifying talker. With no one chosen, it falls back to the lowest other slot. Speaking state
 * comes only from these samples.
 */
using System.Linq;
using System.Collections.Generic;

namespace RemoteDesktop.Core.Meeting;

/// <summary>
/// Toplantıda ana sahnede kimin gösterileceğini seçer: sabitlenen biri varsa o; yoksa
/// en az <see cref="TakeAfter"/> kadar kesintisiz konuşanlardan en uzun konuşan; yoksa
/// kendim dışındaki en küçük numaralı katılımcı.
///
/// Sahnedeki kişi konuştukça ya da sahneye çıkalı <see cref="HoldAtLeast"/> dolmadıkça
/// yerini başkasına bırakmaz.
/// </summary>
public sealed class MeetingStage
{
    /// <summary>Biri bu kadar kesintisiz konuşmadan sahneyi alamaz.</summary>
    public static readonly System.TimeSpan TakeAfter = System.TimeSpan.FromSeconds(1.5);

    /// <summary>Sahneye çıkan, sussa bile en az bu kadar sahnede kalır.</summary>
    public static readonly System.TimeSpan HoldAtLeast = System.TimeSpan.FromSeconds(3);

    /// <summary>Bu kadarlık sessizlik konuşmayı kesmez; daha uzunu sayacı sıfırlar.</summary>
    public static readonly System.TimeSpan Pause = System.TimeSpan.FromMilliseconds(600);

    /// <summary>Otomatik görünümde bu kadar ve daha çok katılımcıda sahne konuşana geçer.</summary>
    public const int AutoFromMembers = 5;

    /// <summary>
    /// Read only by IsSpeakerView; Update picks a focus whatever this is set to.
    /// </summary>
    public MeetingView View { get; set; }
    public int? Featured { get; private set; }
    public int? Pinned { get; private set; }
    /// <summary>
    /// When the current focus was chosen; a fallback pick gets MinValue, so its hold time is
    /// already over on the next call.
    /// </summary>
    System.DateTime _featuredSince;
    /// <summary>
    /// For each other slot, the start of its current speaking stretch and its last loud sample.
    /// Example: loud at 0 s and 1.2 s gives (0, 1.2); a next loud sample at 2.0 s is 0.8 s past
    /// Last, beyond Pause, so the stretch restarts as (2.0, 2.0).
    /// </summary>
    readonly Dictionary<int, (System.DateTime Since, System.DateTime Last)> _talk = new();

    /// <summary>Bu toplantıda konuşan kimse sorulmadan sahneye çıkar mı?</summary>
    public bool IsSpeakerView(int memberCount) =>
        memberCount >= 2 && (View == MeetingView.Speaker || (View == MeetingView.Auto && memberCount >= AutoFromMembers));

    /// <summary>
    /// Pinning the slot that is already pinned unpins it; any other slot replaces the pin.
    /// </summary>
    public void TogglePin(int slot) => Pinned = Pinned == slot ? null : slot;

    /// <summary>Odak değiştiyse true döner.</summary>
    public bool Update(System.DateTime now, int mySlot,
        System.Collections.Generic.IReadOnlyCollection<int> present, System.Func<int, bool> loud)
    {
        foreach (var s in present)
            if (s != mySlot && loud(s))
                _talk[s] = _talk.TryGetValue(s, out var t) && now - t.Last <= Pause ? (t.Since, now) : (now, now);
        foreach (var gone in _talk.Keys.Where(s => !present.Contains(s)).ToList())
            _talk.Remove(gone);

        if (Pinned is { } pin && !present.Contains(pin)) Pinned = null;
        // Ayrılmış ya da kendim olan odak sayılmaz.
        int? old = Featured is { } f && present.Contains(f) && f != mySlot ? f : null;
        int? featured = Pinned ?? old;
        // With no pin, the focus is reconsidered only when there is none, or when it is silent and
        // has held the stage for HoldAtLeast.
        if (Pinned is null && (featured is null || !Talking(featured.Value, now) && now - _featuredSince >= HoldAtLeast))
        {
            int? next = null;
            var longest = System.TimeSpan.Zero;
            foreach (var (s, t) in _talk)
                if (s != featured && Talking(s, now))
                {
                    var talkedFor = now - t.Since;
                    // A stretch counts only from TakeAfter on, and the longest wins; on a tie the
                    // first one found stays.
                    if (talkedFor >= TakeAfter && talkedFor > longest) { next = s; longest = talkedFor; }
                }
            featured = next ?? featured;
        }
        bool keepsOld = featured is not null;
        featured ??= present.Where(s => s != mySlot).OrderBy(s => s).Select(s => (int?)s).FirstOrDefault();
        if (Featured == featured) return false;
        Featured = featured;
        _featuredSince = keepsOld ? now : System.DateTime.MinValue;
        return true;
    }

    bool Talking(int slot, System.DateTime now) => _talk.TryGetValue(slot, out var t) && now - t.Last <= Pause;
}
