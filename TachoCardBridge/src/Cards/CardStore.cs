/*
 * Keeps the current list of reader slots behind one lock and raises Changed when the list is
 * altered. Replace installs a freshly scanned list and carries over gathered data for any card
 * still in the same reader. It fires Changed only when the list's shape differs. Mutate edits the
 * list in place and always fires.
 */
using TachoCardBridge.Protocol;

namespace TachoCardBridge.Cards;

public sealed class CardStore
{
    readonly object _gate = new();
    List<CardSlot> _slots = new();

    public event Action? Changed;

    public IReadOnlyList<CardSlot> Snapshot()
    {
        // Returns a copy of the list, so callers can enumerate it while Replace swaps in a new
        // one; the slot objects inside are shared.
        lock (_gate) return _slots.ToList();
    }

    public CardSlot? ByUid(string cardUid)
    {
        if (string.IsNullOrEmpty(cardUid)) return null;
        lock (_gate) return _slots.FirstOrDefault(s => s.CardUid == cardUid);
    }

    public bool Replace(List<CardSlot> fresh)
    {
        bool changed;
        lock (_gate)
        {
            foreach (var slot in fresh)
            {
                var old = _slots.FirstOrDefault(s => s.ReaderName == slot.ReaderName);
                // A card counts as the same when the reader name and the identifier both match, so
                // the details fetched for it survive each rescan.
                if (old != null && old.CardUid == slot.CardUid)
                {
                    slot.CardNumber = old.CardNumber;
                    slot.ValidFrom = old.ValidFrom;
                    slot.ValidTo = old.ValidTo;
                    slot.CompanyName = old.CompanyName;
                    slot.Registered = old.Registered;
                    slot.EventExecutionTime = old.EventExecutionTime;
                    slot.IsAuthenticating = old.IsAuthenticating;
                    slot.LastServerCall = old.LastServerCall;
                }
            }
            changed = !SameShape(_slots, fresh);
            _slots = fresh;
        }
        if (changed) Changed?.Invoke();
        return changed;
    }

    public void Mutate(Action<List<CardSlot>> change)
    {
        lock (_gate) change(_slots);
        Changed?.Invoke();
    }

    /// <summary>
    /// Order matters here: the same slots in a different order count as a change, and a change to
    /// any field other than these three never does.
    /// </summary>
    static bool SameShape(List<CardSlot> a, List<CardSlot> b)
    {
        if (a.Count != b.Count) return false;
        for (int i = 0; i < a.Count; i++)
            if (a[i].ReaderName != b[i].ReaderName
                || a[i].CardUid != b[i].CardUid
                || a[i].State != b[i].State)
                return false;
        return true;
    }
}
