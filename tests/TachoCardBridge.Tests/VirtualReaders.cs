/*
 * Drives virtual smart-card readers for tests. Insert waits for the first reader to be empty,
 * inserts a company card through VirtualCard on that reader's port, then waits until pcscd reports
 * it present. WaitForCard opens a fresh system-scope PC/SC context on each poll, every 100 ms, for
 * up to 15 seconds. Test parallelization is disabled for the whole assembly, so tests using the
 * readers never overlap.
 */
using PCSC;
using VirtualTachoCard;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TachoCardBridge.Tests;

/// <summary>The vpcd readers that stubs/pcscd-up brings up, and a wait for pcscd to see a card.</summary>
static class VirtualReaders
{
    public const string First = "Virtual PCD 00 00";
    public const string Second = "Virtual PCD 00 01";
    public const int FirstPort = 35963;
    public const int SecondPort = 35964;

    /// <summary>
    /// The serial is five hex fields concatenated, and SerialId holds the same fields joined by
    /// hyphens.
    /// </summary>
    public const string Serial = "0102030405060708" + "3132333435363738" + "09" + "0A0B0C0D0E" + "0F10";
    public const string SerialId = "0102030405060708-3132333435363738-09-0A0B0C0D0E-0F10";

    /// <summary>Puts a company card valid from 2024-03-01 until 2029-03-01 into the first reader.</summary>
    public static VirtualCard Insert(string serial = Serial, string? number = "D000000012345601")
    {
        WaitForCard(First, present: false);
        var card = VirtualCard.Insert(FirstPort, serial, number,
            new DateTime(2024, 3, 1, 0, 0, 0, DateTimeKind.Utc), new DateTime(2029, 3, 1, 0, 0, 0, DateTimeKind.Utc));
        WaitForCard(First, present: true);
        return card;
    }

    public static void WaitForCard(string reader, bool present)
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            using (var ctx = ContextFactory.Instance.Establish(SCardScope.System))
            {
                var state = ctx.GetReaderStatus(reader);
                // When waiting for a card, the reader must also report a non-empty ATR. When
                // waiting for removal, only the Present flag counts.
                if (state.EventState.HasFlag(SCRState.Present) == present && (!present || state.Atr.Length > 0))
                    return;
            }
            if (DateTime.UtcNow > deadline) throw new TimeoutException($"{reader}: card present != {present}");
            Thread.Sleep(100);
        }
    }
}
