using TachoCardBridge.Protocol;

namespace TachoCardBridge.App.ViewModels;

/// <summary>One reader's row in the window.</summary>
public sealed class CardRow(CardSlot slot, int slotNumber)
{
    public string Reader => slot.ReaderName;
    public int Slot => slotNumber;
    public string CardId => slot.CardUid;
    public string CardIdShort => CardId.Length > 8 ? CardId[..8] + "…" : CardId;
    public string? CardNumber => slot.CardNumber;
    public string? Company => slot.CompanyName;
    public string ValidFrom => slot.ValidFrom?.ToString("yyyy-MM-dd") ?? "";
    public string ValidUntil => slot.ValidTo?.ToString("yyyy-MM-dd") ?? "";
    public bool IsAuthenticated => !slot.IsEmpty && slot.State == CardStatus.Connected;

    public string StatusText => slot.State switch
    {
        CardStatus.ConnectionIssue => "Connection issue",
        _ when slot.IsEmpty => "No card",
        CardStatus.InitializationFailed => "Initialization failed",
        CardStatus.NotRegistered => "Not registered",
        _ => slot.State.ToString()
    };
}
