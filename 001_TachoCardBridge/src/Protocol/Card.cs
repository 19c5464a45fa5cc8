namespace TachoCardBridge.Protocol;

public enum AtrStatus
{
    Available = 0,
    InUse = 1,
    NotAvailable = 2
}

/// <summary>
/// Values are explicit, so reordering members keeps their numbers.
/// </summary>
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
