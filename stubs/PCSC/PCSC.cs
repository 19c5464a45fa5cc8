// Stands in for the NuGet package PCSC, which is not served here. It holds only the members that
// TachoCardBridge calls and does the work through Debian's libpcsclite (pcsc-lite on Linux, where
// DWORD, SCARDCONTEXT and SCARDHANDLE are unsigned long).
using System.Runtime.InteropServices;

namespace PCSC;

public enum SCardScope { System = 2 }

public enum SCardShareMode { Shared = 2 }

public enum SCardProtocol { Any = 3 }

public enum SCardReaderDisposition { Leave = 0, Reset = 1 }

[Flags]
public enum SCRState { Present = 0x20, InUse = 0x100 }

public sealed class SCardReaderState
{
    public byte[] Atr { get; init; } = [];
    public SCRState EventState { get; init; }
    public int CardChangeEventCnt { get; init; }
}

public sealed class ReaderStatus(byte[] atr)
{
    public byte[] GetAtr() => atr;
}

public interface IContextFactory
{
    ISCardContext Establish(SCardScope scope);
}

public interface ISCardContext : IDisposable
{
    string[] GetReaders();
    SCardReaderState GetReaderStatus(string readerName);
    ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol protocol);
}

public interface ICardReader : IDisposable
{
    int Transmit(byte[] send, byte[] receive);
    ReaderStatus GetStatus();
    void Disconnect(SCardReaderDisposition disposition);
}

public sealed class ContextFactory : IContextFactory
{
    public static ContextFactory Instance { get; } = new();

    public ISCardContext Establish(SCardScope scope)
    {
        Native.Check(Native.SCardEstablishContext((nuint)scope, 0, 0, out var handle), "SCardEstablishContext");
        return new SCardContext(handle);
    }
}

sealed class SCardContext(nint handle) : ISCardContext
{
    const uint NoReadersAvailable = 0x8010002E;
    const int MaxAtrSize = 33;

    public string[] GetReaders()
    {
        nuint length = 0;
        var rc = Native.SCardListReaders(handle, null, null, ref length);
        if ((uint)rc == NoReadersAvailable) return [];
        Native.Check(rc, "SCardListReaders");
        var buffer = new byte[(int)length];
        rc = Native.SCardListReaders(handle, null, buffer, ref length);
        if ((uint)rc == NoReadersAvailable) return [];
        Native.Check(rc, "SCardListReaders");
        // A multi-string: names separated by NUL, ending in an empty name.
        return System.Text.Encoding.ASCII.GetString(buffer, 0, (int)length)
            .Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public unsafe SCardReaderState GetReaderStatus(string readerName)
    {
        var name = Marshal.StringToHGlobalAnsi(readerName);
        try
        {
            var state = new Native.ReaderState { Reader = name };
            Native.Check(Native.SCardGetStatusChange(handle, 0, ref state, 1), "SCardGetStatusChange");
            var atr = new byte[Math.Min((int)state.AtrLength, MaxAtrSize)];
            for (int i = 0; i < atr.Length; i++) atr[i] = state.Atr[i];
            return new SCardReaderState
            {
                Atr = atr,
                EventState = (SCRState)(state.EventState & 0xFFFF),
                CardChangeEventCnt = (int)((state.EventState >> 16) & 0xFFFF),
            };
        }
        finally
        {
            Marshal.FreeHGlobal(name);
        }
    }

    public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol protocol)
    {
        Native.Check(Native.SCardConnect(handle, readerName, (nuint)mode, (nuint)protocol,
            out var card, out var active), "SCardConnect");
        return new CardReader(card, active);
    }

    public void Dispose() => Native.SCardReleaseContext(handle);
}

sealed class CardReader(nint card, nuint protocol) : ICardReader
{
    bool _disconnected;

    public int Transmit(byte[] send, byte[] receive)
    {
        var pci = new Native.IoRequest { Protocol = protocol, PciLength = (nuint)Marshal.SizeOf<Native.IoRequest>() };
        nuint length = (nuint)receive.Length;
        Native.Check(Native.SCardTransmit(card, ref pci, send, (nuint)send.Length, 0, receive, ref length),
            "SCardTransmit");
        return (int)length;
    }

    public ReaderStatus GetStatus()
    {
        var atr = new byte[33];
        nuint nameLength = 0, atrLength = (nuint)atr.Length;
        Native.Check(Native.SCardStatus(card, null, ref nameLength, out _, out _, atr, ref atrLength),
            "SCardStatus");
        return new ReaderStatus(atr[..(int)atrLength]);
    }

    public void Disconnect(SCardReaderDisposition disposition)
    {
        if (_disconnected) return;
        _disconnected = true;
        Native.Check(Native.SCardDisconnect(card, (nuint)disposition), "SCardDisconnect");
    }

    public void Dispose()
    {
        if (!_disconnected)
        {
            _disconnected = true;
            Native.SCardDisconnect(card, (nuint)SCardReaderDisposition.Leave);
        }
    }
}

static class Native
{
    const string Lib = "libpcsclite.so.1";

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct ReaderState
    {
        public nint Reader;
        public nint UserData;
        public nuint CurrentState;
        public nuint EventState;
        public nuint AtrLength;
        public fixed byte Atr[33];
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct IoRequest
    {
        public nuint Protocol;
        public nuint PciLength;
    }

    public static void Check(nint rc, string call)
    {
        if ((uint)rc != 0)
            throw new InvalidOperationException($"{call} failed: 0x{(uint)rc:X8}");
    }

    [DllImport(Lib)]
    public static extern nint SCardEstablishContext(nuint scope, nint reserved1, nint reserved2, out nint context);

    [DllImport(Lib)]
    public static extern nint SCardReleaseContext(nint context);

    [DllImport(Lib)]
    public static extern nint SCardListReaders(nint context, string? groups, byte[]? readers, ref nuint length);

    [DllImport(Lib)]
    public static extern nint SCardGetStatusChange(nint context, nuint timeout, ref ReaderState states, nuint count);

    [DllImport(Lib)]
    public static extern nint SCardConnect(nint context, string reader, nuint shareMode, nuint protocols,
        out nint card, out nuint activeProtocol);

    [DllImport(Lib)]
    public static extern nint SCardStatus(nint card, byte[]? readerName, ref nuint nameLength, out nuint state,
        out nuint protocol, byte[] atr, ref nuint atrLength);

    [DllImport(Lib)]
    public static extern nint SCardTransmit(nint card, ref IoRequest sendPci, byte[] send, nuint sendLength,
        nint recvPci, byte[] receive, ref nuint receiveLength);

    [DllImport(Lib)]
    public static extern nint SCardDisconnect(nint card, nuint disposition);
}
