using TachoCardBridge.Cards;
using TachoCardBridge.Protocol;

namespace TachoCardBridge.Tests;

public class CardStoreTests
{
    /// <summary>
    /// An empty UID marks the slot empty, matching how Scan reports a reader without a card.
    /// </summary>
    static CardSlot Slot(string reader, string uid, CardStatus state = CardStatus.Connected) =>
        new() { ReaderName = reader, CardUid = uid, State = state, IsEmpty = uid.Length == 0 };

    [Fact]
    public void Replace_keeps_read_data_only_for_the_same_reader_and_card()
    {
        var store = new CardStore();
        store.Replace([Slot("A", "1"), Slot("B", "2")]);
        // Gives each slot read data, so the next Replace shows which slots keep it.
        store.Mutate(slots => slots.ForEach(s => s.CardNumber = "N" + s.CardUid));

        // Reader A keeps card 1, so its number survives; reader B now holds card 3, so its number
        // is dropped.
        store.Replace([Slot("A", "1"), Slot("B", "3")]);

        var slots = store.Snapshot();
        Assert.Equal("N1", slots[0].CardNumber);
        Assert.Null(slots[1].CardNumber);
        // ByUid returns the kept slot object itself, not a fresh one.
        Assert.Same(slots[0], store.ByUid("1"));
    }

    [Fact]
    public void Replace_raises_Changed_only_when_reader_card_or_state_change()
    {
        var store = new CardStore();
        int raised = 0;
        store.Changed += () => raised++;

        Assert.True(store.Replace([Slot("A", "1")]));
        Assert.False(store.Replace([Slot("A", "1")]));
        Assert.Equal(1, raised);

        Assert.True(store.Replace([Slot("A", "1", CardStatus.Expired)]));
        Assert.True(store.Replace([Slot("A", "2", CardStatus.Expired)]));
        Assert.True(store.Replace([Slot("B", "2", CardStatus.Expired)]));
        // Adding a reader, even an empty one, counts as a change.
        Assert.True(store.Replace([Slot("B", "2", CardStatus.Expired), Slot("C", "")]));
        Assert.Equal(5, raised);
    }
}
