// Stands in for a card reader's card: a tachograph company card that connects to the vpcd
// virtual reader driver of pcscd on 127.0.0.1 and answers its commands as the card would.
using System.Buffers.Binary;
using System.Net.Sockets;
using System.Text;

namespace VirtualTachoCard;

public sealed class VirtualCard : IDisposable
{
    /// <summary>A T=1 answer to reset without historical bytes.</summary>
    public static readonly byte[] Atr = [0x3B, 0x80, 0x80, 0x01, 0x01];

    static readonly byte[] TachographG2Aid = [0xFF, 0x53, 0x4D, 0x52, 0x44, 0x54];

    readonly TcpClient _client;
    readonly NetworkStream _stream;
    readonly Dictionary<int, byte[]> _mf;
    readonly Dictionary<int, byte[]>? _tachographG2;
    Dictionary<int, byte[]> _df;
    byte[]? _ef;

    /// <summary>Completes when the reader or Dispose has closed the connection.</summary>
    public Task Removed { get; }

    VirtualCard(TcpClient client, byte[] icc, byte[]? identification)
    {
        _client = client;
        _stream = client.GetStream();
        _mf = new() { [0x0002] = icc };
        _tachographG2 = identification is null ? null : new() { [0x0520] = identification };
        _df = _mf;
        Removed = Task.Factory.StartNew(Serve, TaskCreationOptions.LongRunning);
    }

    /// <summary>
    /// Puts the card into the reader whose vpcd port is given. <paramref name="serialHex"/> is the
    /// 24 bytes of EF_ICC after its clock-stop byte. Without a card number the card has no DF
    /// Tachograph_G2.
    /// </summary>
    public static VirtualCard Insert(int port, string serialHex, string? cardNumber = null,
        DateTime? validFrom = null, DateTime? expiry = null)
    {
        var serial = Convert.FromHexString(serialHex);
        if (serial.Length != 24) throw new ArgumentException("the serial is 24 bytes", nameof(serialHex));
        byte[] icc = [0x00, .. serial];

        byte[]? identification = null;
        if (cardNumber is not null)
        {
            identification = new byte[65];
            Encoding.ASCII.GetBytes(cardNumber.PadRight(16)[..16]).CopyTo(identification, 1);
            identification[17] = 0x01;
            Array.Fill(identification, (byte)' ', 18, 35);
            var from = Seconds(validFrom ?? DateTime.UnixEpoch);
            BinaryPrimitives.WriteUInt32BigEndian(identification.AsSpan(53), from);
            BinaryPrimitives.WriteUInt32BigEndian(identification.AsSpan(57), from);
            BinaryPrimitives.WriteUInt32BigEndian(identification.AsSpan(61), Seconds(expiry ?? DateTime.UnixEpoch));
        }

        var client = new TcpClient();
        client.Connect("127.0.0.1", port);
        return new VirtualCard(client, icc, identification);
    }

    static uint Seconds(DateTime utc) => (uint)(utc - DateTime.UnixEpoch).TotalSeconds;

    void Serve()
    {
        try
        {
            var header = new byte[2];
            while (true)
            {
                _stream.ReadExactly(header);
                var message = new byte[BinaryPrimitives.ReadUInt16BigEndian(header)];
                _stream.ReadExactly(message);
                if (message.Length == 1)
                {
                    // 0 power off, 1 power on, 2 reset, 4 get the ATR.
                    if (message[0] == 4) Send(Atr);
                    else { _df = _mf; _ef = null; }
                }
                else
                {
                    Send(Execute(message));
                }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or EndOfStreamException)
        {
            // The connection is closed: the card is out.
        }
    }

    void Send(byte[] data)
    {
        var frame = new byte[2 + data.Length];
        BinaryPrimitives.WriteUInt16BigEndian(frame, (ushort)data.Length);
        data.CopyTo(frame, 2);
        _stream.Write(frame);
    }

    byte[] Execute(byte[] apdu)
    {
        if (apdu.Length < 4) return Status(0x6700);
        if (apdu[0] != 0x00) return Status(0x6E00);
        return apdu[1] switch
        {
            0xA4 => Select(apdu),
            0xB0 => Read(apdu),
            _ => Status(0x6D00)
        };
    }

    byte[] Select(byte[] apdu)
    {
        if (apdu.Length < 5 || apdu.Length < 5 + apdu[4]) return Status(0x6700);
        var data = apdu.AsSpan(5, apdu[4]);
        if (apdu[2] == 0x04)
        {
            if (_tachographG2 is null || !data.SequenceEqual(TachographG2Aid)) return Status(0x6A82);
            _df = _tachographG2;
            _ef = null;
            return Status(0x9000);
        }
        if (apdu[2] is not (0x00 or 0x02) || data.Length != 2) return Status(0x6A86);
        int fid = BinaryPrimitives.ReadUInt16BigEndian(data);
        if (fid == 0x3F00)
        {
            _df = _mf;
            _ef = null;
            return Status(0x9000);
        }
        if (!_df.TryGetValue(fid, out var file)) return Status(0x6A82);
        _ef = file;
        return Status(0x9000);
    }

    byte[] Read(byte[] apdu)
    {
        if (_ef is null) return Status(0x6986);
        int offset = ((apdu[2] & 0x7F) << 8) | apdu[3];
        int le = apdu.Length > 4 && apdu[4] != 0 ? apdu[4] : 256;
        if (offset > _ef.Length) return Status(0x6B00);
        var data = _ef.AsSpan(offset, Math.Min(le, _ef.Length - offset));
        return [.. data, 0x90, 0x00];
    }

    static byte[] Status(int sw) => [(byte)(sw >> 8), (byte)sw];

    public void Dispose()
    {
        // Shutdown sends the close at once, even while Serve is still waiting to read.
        try { _client.Client?.Shutdown(SocketShutdown.Both); } catch (SocketException) { }
        _client.Close();
        Removed.Wait(TimeSpan.FromSeconds(5));
    }
}
