namespace TachoCardBridge.Protocol;

/// <summary>
/// One reader as the last scan saw it, with what has been read from the card in it.
/// </summary>
public sealed class CardSlot
{
    public string ReaderName { get; set; } = "";
    public string CardUid { get; set; } = "";
    public CardStatus State { get; set; } = CardStatus.Connecting;
    public bool IsEmpty { get; set; } = true;
    public int InsertionCount { get; set; }
    public byte[]? Atr { get; set; }
    public byte[]? ReaderAtr { get; set; }
    public string? CardNumber { get; set; }
    public string? CompanyName { get; set; }
    public DateTime? ValidFrom { get; set; }
    public DateTime? ValidTo { get; set; }
    public DateTime? EventExecutionTime { get; set; }
    public DateTime? LastServerCall { get; set; }
    public bool Registered { get; set; }
    public bool IsAuthenticating { get; set; }
    public bool InServerSession { get; set; }
}
