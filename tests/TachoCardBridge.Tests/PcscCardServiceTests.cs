using TachoCardBridge.Cards;
using TachoCardBridge.Protocol;
using VirtualTachoCard;
using static TachoCardBridge.Tests.VirtualReaders;

namespace TachoCardBridge.Tests;

public class PcscCardServiceTests
{
    readonly List<string> _log = [];
    readonly PcscCardService _service;

    /// <summary>
    /// Service log lines are collected so tests can check what was logged.
    /// </summary>
    public PcscCardServiceTests() => _service = new PcscCardService(_log.Add);

    [Fact]
    public void Scan_reads_each_reader_and_reuses_an_unchanged_card()
    {
        // No card is inserted yet, so the first reader is reported empty.
        var first = _service.Scan();
        Assert.Contains(first, s => s.ReaderName == First && s.IsEmpty);

        using (Insert())
        {
            var slots = _service.Scan(first);
            // One slot per reader, in ListReaders order.
            Assert.Equal(_service.ListReaders(), slots.Select(s => s.ReaderName));
            var card = slots.Single(s => s.ReaderName == First);
            Assert.Equal(SerialId, card.CardUid);
            Assert.Equal(CardStatus.Connected, card.State);
            Assert.False(card.IsEmpty);
            var empty = slots.Single(s => s.ReaderName == Second);
            Assert.True(empty.IsEmpty);
            Assert.Equal("", empty.CardUid);

            // Reader and card unchanged: Scan hands back the previous slot object instead of
            // reading the card again.
            Assert.Same(card, _service.Scan(slots).Single(s => s.ReaderName == First));
            first = slots;
        }

        // Another card in the same reader is read again.
        using (Insert(serial: new string('A', 48)))
        {
            var card = _service.Scan(first).Single(s => s.ReaderName == First);
            // The UID is the serial split into hyphen-joined groups; 48 'A's give a first group of
            // 16 'A's.
            Assert.StartsWith("AAAAAAAAAAAAAAAA-", card.CardUid);
        }
    }

    [Fact]
    public void ReadIdentification_reads_number_and_validity()
    {
        using var card = Insert();
        var slot = _service.Scan().Single(s => s.ReaderName == First);

        var read = _service.ReadIdentification(slot, restoreRoot: true);

        Assert.Equal(SerialId, read.CardUid);
        Assert.Equal("D000000012345601", read.CardNumber);
        Assert.Equal(new DateTime(2024, 3, 1), read.CardValidFrom);
        // The validity end is reported one millisecond before the stored end date: 2029-03-01
        // becomes 2029-02-28 23:59:59.999, which the window shows as 2029-02-28.
        Assert.Equal(new DateTime(2029, 3, 1).AddMilliseconds(-1), read.CardValidTo);
    }

    [Fact]
    public void ReadIdentification_of_a_card_without_Tachograph_G2_gives_only_the_UID()
    {
        using var card = Insert(number: null);
        var slot = _service.Scan().Single(s => s.ReaderName == First);

        var read = _service.ReadIdentification(slot, restoreRoot: true);

        Assert.Equal(SerialId, read.CardUid);
        Assert.Null(read.CardNumber);
        Assert.Null(read.CardValidTo);
        // The failed DF selection is logged with its status word 6A82.
        Assert.Contains(_log, l => l.Contains("6A82"));
    }

    [Fact]
    public void Transmit_keeps_the_selection_and_Scan_resets_a_card_left_in_another_DF()
    {
        using var card = Insert();

        // 90 00 is the success status word; the card stays in the selected DF between Transmit
        // calls.
        Assert.Equal([0x90, 0x00], _service.Transmit(First, CardCommands.SelectTachographG2));
        Assert.Equal([0x90, 0x00], _service.Transmit(First, CardCommands.SelectEfIdentification));
        var identification = _service.Transmit(First, CardCommands.ReadIdentification);
        // Bytes 1 to 16 hold the 16-character card number.
        Assert.Equal(67, identification.Length);
        Assert.Equal("D000000012345601"u8.ToArray(), identification[1..17]);

        // EF_ICC is not under DF Tachograph_G2: Scan resets the card and reads it again.
        Assert.Equal(SerialId, _service.Scan().Single(s => s.ReaderName == First).CardUid);
        Assert.Contains(_log, l => l.Contains("resetting the card"));
    }

    [Fact]
    public void ResetAndGetAtr_returns_the_ATR_and_takes_the_card_back_to_the_MF()
    {
        // With no card present, ResetAndGetAtr returns an empty array.
        WaitForCard(First, present: false);
        Assert.Empty(_service.ResetAndGetAtr(First));

        using var card = Insert();
        _service.Transmit(First, CardCommands.SelectTachographG2);

        Assert.Equal(VirtualCard.Atr, _service.ResetAndGetAtr(First));
        // EF identification can only be selected under DF Tachograph_G2, so 6A 82 shows the reset
        // left the card at the MF.
        Assert.Equal([0x6A, 0x82], _service.Transmit(First, CardCommands.SelectEfIdentification));
    }
}
