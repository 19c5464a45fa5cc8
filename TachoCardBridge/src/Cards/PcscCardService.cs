/*
 * Talks to smart card readers through PC/SC and opens a new system-scope context for every public
 * call. Scan visits each reader and reuses a known slot when the card looks unchanged. Otherwise
 * it reads the card's ICC block to build an identifier. ReadIdentification selects the tachograph
 * application and parses its identification file into a Card. Replies read inside the service go
 * through ThrowIfNotOk, which turns a non-success status word into an exception that the callers
 * catch and log.
 */
using TachoCardBridge.Protocol;
using Ctx = PCSC.IContextFactory;

namespace TachoCardBridge.Cards;

public sealed class PcscCardService
{
    readonly Action<string> _log;
    readonly Ctx _contexts = PCSC.ContextFactory.Instance;

    public PcscCardService(Action<string> log) => _log = log;

    public string[] ListReaders()
    {
        using var ctx = _contexts.Establish(PCSC.SCardScope.System);
        return ctx.GetReaders() ?? [];
    }

    public List<CardSlot> Scan(IReadOnlyList<CardSlot>? known = null)
    {
        var slots = new List<CardSlot>();

        using var ctx = _contexts.Establish(PCSC.SCardScope.System);
        var readers = ctx.GetReaders() ?? [];

        for (int i = 0; i < readers.Length; i++)
        {
            var name = readers[i];
            var slot = new CardSlot { ReaderName = name };
            try
            {
                var status = ctx.GetReaderStatus(name);
                var atr = status.Atr;

                // A card is only assumed when the reader reports Present and a non-empty ATR;
                // otherwise the reader falls through to the InUse check.
                if (atr is { Length: > 0 } && status.EventState.HasFlag(PCSC.SCRState.Present))
                {
                    var previous = known?.FirstOrDefault(s => s.ReaderName == name);
                    // An unchanged card keeps its existing slot object with all its state, and
                    // continue skips adding the new slot below.
                    if (previous != null && IsSameCard(previous, status))
                    {
                        slots.Add(previous);
                        continue;
                    }
                    if (previous is { IsEmpty: false, CardUid.Length: > 0 })
                        _log($"[pcsc] '{name}': card changed (insertions {previous.InsertionCount} -> "
                            + $"{status.CardChangeEventCnt}), reading it again");

                    // If no identifier comes back, the slot is still added with only ReaderName
                    // set here. An exception from the retry lands in the catch below as
                    // ConnectionIssue.
                    var (cardUid, icc) = ReadCardIdentity(ctx, name);
                    if (cardUid.Length > 0)
                    {
                        slot.CardUid = cardUid;
                        slot.Atr = icc;
                        slot.IsEmpty = false;
                        slot.State = CardStatus.Connected;
                        slot.InsertionCount = status.CardChangeEventCnt;
                        slot.ReaderAtr = atr;
                    }
                }
                else if (status.EventState.HasFlag(PCSC.SCRState.InUse))
                {
                    slot.State = CardStatus.InitializationFailed;
                    slot.IsEmpty = false;
                }
            }
            catch (Exception ex)
            {
                _log($"[pcsc] scan '{name}': {ex.Message}");
                slot.State = CardStatus.ConnectionIssue;
            }
            slots.Add(slot);
        }
        return slots;
    }

    /// <summary>
    /// The old slot must have held a card with an identifier. An active server session then wins
    /// outright; otherwise the insertion counter and the full ATR bytes must both match, so a
    /// differing CardChangeEventCnt forces a fresh read even when the ATR is identical.
    /// </summary>
    static bool IsSameCard(CardSlot previous, PCSC.SCardReaderState status) =>
        !previous.IsEmpty
        && previous.CardUid.Length > 0
        && (previous.InServerSession
            || (previous.InsertionCount == status.CardChangeEventCnt
                && previous.ReaderAtr is not null
                && previous.ReaderAtr.AsSpan().SequenceEqual(status.Atr)));

    public byte[] Transmit(string readerName, byte[] apdu)
    {
        using var ctx = _contexts.Establish(PCSC.SCardScope.System);
        var status = ctx.GetReaderStatus(readerName);
        if (!status.EventState.HasFlag(PCSC.SCRState.Present))
        {
            _log($"[pcsc] transmit: no card present in '{readerName}'");
            return Array.Empty<byte>();
        }

        using var reader = ctx.ConnectReader(readerName, PCSC.SCardShareMode.Shared,
            PCSC.SCardProtocol.Any);

        // The reply, data plus status word, must fit in 512 bytes, and only the n bytes received
        // are returned.
        var buf = new byte[512];
        int n = reader.Transmit(apdu, buf);
        reader.Disconnect(PCSC.SCardReaderDisposition.Leave);
        return buf.AsSpan(0, n).ToArray();
    }

    public byte[] ResetAndGetAtr(string readerName)
    {
        using var ctx = _contexts.Establish(PCSC.SCardScope.System);
        var status = ctx.GetReaderStatus(readerName);
        if (!status.EventState.HasFlag(PCSC.SCRState.Present))
        {
            _log($"[pcsc] reset: no card present in '{readerName}'");
            return Array.Empty<byte>();
        }
        using var reader = ctx.ConnectReader(readerName, PCSC.SCardShareMode.Shared,
            PCSC.SCardProtocol.Any);
        // The ATR is read before the Reset disposition, so it reflects the card as it was before
        // the reset.
        var atr = reader.GetStatus().GetAtr();
        reader.Disconnect(PCSC.SCardReaderDisposition.Reset);
        return atr ?? Array.Empty<byte>();
    }

    public Card ReadIdentification(CardSlot slot, bool restoreRoot)
    {
        try
        {
            using var ctx = _contexts.Establish(PCSC.SCardScope.System);
            using var reader = ctx.ConnectReader(slot.ReaderName,
                PCSC.SCardShareMode.Shared, PCSC.SCardProtocol.Any);
            try
            {
                return ReadIdentificationFile(reader, slot.CardUid);
            }
            finally
            {
                // With restoreRoot the card is reset, which undoes the selections made while
                // reading; otherwise the reader is only disposed.
                if (restoreRoot)
                    reader.Disconnect(PCSC.SCardReaderDisposition.Reset);
            }
        }
        catch (Exception ex)
        {
            _log($"[pcsc] identification '{slot.ReaderName}': {ex.Message}");
            return new Card
            {
                CardUid = slot.CardUid,
                AtrStatus = AtrStatus.InUse
            };
        }
    }

    /// <summary>
    /// The selections must run in this order, application first and then the file inside it. Each
    /// SELECT gets a 2-byte buffer because only a status word is expected.
    /// </summary>
    static Card ReadIdentificationFile(PCSC.ICardReader reader, string cardUid)
    {
        EnsureOk(reader, CardCommands.SelectTachographG2, "SELECT DF_Tachograph_G2");
        EnsureOk(reader, CardCommands.SelectEfIdentification, "SELECT EF_Identification");

        // Byte 4 of the READ command sets the expected data length; two more bytes hold the status
        // word.
        var response = new byte[CardCommands.ReadIdentification[4] + 2];
        int n = reader.Transmit(CardCommands.ReadIdentification, response);
        ThrowIfNotOk(response, n, "READ EF_Identification");

        // Offsets are into the response buffer: bytes 1 to 16 hold the ASCII card number with
        // trailing spaces trimmed, and the timestamps at 57 and 61 bound validity.
        string cardNumber = System.Text.Encoding.ASCII.GetString(response, 1, 16).TrimEnd();
        var validFrom = CardDate([.. response.Skip(57).Take(4)]);
        var validTo = CardDate([.. response.Skip(61).Take(4)]);

        return new Card
        {
            CardUid = cardUid,
            CardNumber = cardNumber,
            CardValidFrom = validFrom,
            CardValidTo = validTo.AddMilliseconds(-1),
            AtrStatus = AtrStatus.InUse
        };
    }

    (string CardUid, byte[] Icc) ReadCardIdentity(PCSC.ISCardContext ctx, string readerName)
    {
        // If reading fails on the first connection, it logs, disconnects with Reset and falls
        // through to one unguarded retry below. If connecting or resetting fails, it returns an
        // empty identifier and a null ATR.
        try
        {
            using var first = ctx.ConnectReader(readerName, PCSC.SCardShareMode.Shared,
                PCSC.SCardProtocol.Any);
            try
            {
                var icc = ReadIccBlock(first);
                var atr = first.GetStatus().GetAtr();
                first.Disconnect(PCSC.SCardReaderDisposition.Leave);
                // This is the card's own ATR, stored as Atr. Scan keeps the reader-reported one as
                // ReaderAtr for IsSameCard.
                return (icc.Length >= 24 ? FormatCardUid(icc) : "", atr);
            }
            catch (Exception ex)
            {
                _log($"[pcsc] '{readerName}': {ex.Message} — resetting the card and retrying");
                first.Disconnect(PCSC.SCardReaderDisposition.Reset);
            }
        }
        catch (Exception ex)
        {
            _log($"[pcsc] connect '{readerName}': {ex.Message}");
            return ("", null!);
        }

        using var reader = ctx.ConnectReader(readerName, PCSC.SCardShareMode.Shared,
            PCSC.SCardProtocol.Any);
        var icc2 = ReadIccBlock(reader);
        var atr2 = reader.GetStatus().GetAtr();
        reader.Disconnect(PCSC.SCardReaderDisposition.Leave);
        return (icc2.Length >= 24 ? FormatCardUid(icc2) : "", atr2);
    }

    static byte[] ReadIccBlock(PCSC.ICardReader reader)
    {
        var selectResponse = new byte[28];
        int n = reader.Transmit(CardCommands.SelectIccFile, selectResponse);
        ThrowIfNotOk(selectResponse, n, "SELECT EF_ICC");

        var response = new byte[28];
        n = reader.Transmit(CardCommands.ReadIccFile, response);
        ThrowIfNotOk(response, n, "READ EF_ICC");

        return [.. response.Skip(1).Take(24)];
    }

    static string FormatCardUid(byte[] icc)
    {
        string Hex(byte[] b, int start, int count) => Convert.ToHexString(b, start, count);
        // The 24 bytes are grouped 8-8-1-5-2, which gives hex parts of 16, 16, 2, 10 and 4
        // characters joined by hyphens.
        return $"{Hex(icc, 0, 8)}-{Hex(icc, 8, 8)}-{Hex(icc, 16, 1)}-{Hex(icc, 17, 5)}-{Hex(icc, 22, 2)}";
    }

    static void EnsureOk(PCSC.ICardReader reader, byte[] apdu, string what)
    {
        var response = new byte[2];
        int n = reader.Transmit(apdu, response);
        ThrowIfNotOk(response, n, what);
    }

    static void ThrowIfNotOk(byte[] response, int len, string what)
    {
        // Success needs the last two received bytes to be 90 00. For example, a reply ending 6A 82
        // throws with SW=6A82, and a reply under two bytes reports SW=??.
        if (len < 2 || response[len - 2] != 0x90 || response[len - 1] != 0x00)
        {
            string sw = len >= 2 ? Convert.ToHexString(response, len - 2, 2) : "??";
            throw new InvalidOperationException($"{what} failed, SW={sw}");
        }
    }

    static DateTime CardDate(byte[] bytes)
    {
        // The four bytes are big-endian seconds since the Unix epoch; for example, 00 00 00 3C
        // gives epoch plus 60 seconds. The reversal happens in place, so callers pass a copy.
        if (BitConverter.IsLittleEndian)
            Array.Reverse(bytes);
        return DateTime.UnixEpoch.AddSeconds(BitConverter.ToUInt32(bytes, 0));
    }
}
