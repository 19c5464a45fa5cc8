namespace TachoCardBridge.Cards;

/// <summary>
/// The command APDUs sent to a tachograph card (Regulation (EU) 2016/799, Annex IC).
/// </summary>
public static class CardCommands
{
    /// <summary>SELECT EF_ICC (FID 0002) under the MF.</summary>
    public static readonly byte[] SelectIccFile = [0x00, 0xA4, 0x02, 0x0C, 0x02, 0x00, 0x02];

    /// <summary>READ BINARY of EF_ICC's 25 bytes.</summary>
    public static readonly byte[] ReadIccFile = [0x00, 0xB0, 0x00, 0x00, 0x19];

    /// <summary>SELECT DF Tachograph_G2 by its AID FF 53 4D 52 44 54.</summary>
    public static readonly byte[] SelectTachographG2 = [0x00, 0xA4, 0x04, 0x0C, 0x06, 0xFF, 0x53, 0x4D, 0x52, 0x44, 0x54];

    /// <summary>SELECT EF_Identification (FID 0520).</summary>
    public static readonly byte[] SelectEfIdentification = [0x00, 0xA4, 0x02, 0x0C, 0x02, 0x05, 0x20];

    /// <summary>READ BINARY of EF_Identification's 65 bytes; byte [4] is the Le.</summary>
    public static readonly byte[] ReadIdentification = [0x00, 0xB0, 0x00, 0x00, 0x41];
}
