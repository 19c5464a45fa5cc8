/*
 * Declares the two status enums and the Card result type. PcscCardService assigns CardStatus
 * values to scanned slots and returns Card objects from ReadIdentification.
 */
namespace TachoCardBridge.Protocol;

public enum AtrStatus
{
    Available = 0,
    InUse = 1,
    NotAvailable = 2
}

public enum CardStatus
{
    ConnectionIssue = 0,

    InitializationFailed = 1,

    NotRegistered = 2,

    Expired = 3,

    Authenticating = 4,

    Processing = 5,

    Connecting = 6,

    Connected = 7
}

/// <summary>
/// What ReadIdentification read from a card's EF_Identification.
/// </summary>
public sealed class Card
{
    public string CardUid { get; set; } = "";
    public string? CardNumber { get; set; }
    public DateTime? CardValidFrom { get; set; }
    public DateTime? CardValidTo { get; set; }
    /// <summary>
    /// ReadIdentification sets InUse on both its success and failure paths.
    /// </summary>
    public AtrStatus AtrStatus { get; set; }
}
