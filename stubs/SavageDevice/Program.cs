// Stand-in for the multiroom amplifier (no device here): listens on 127.0.0.1, keeps its state and
// answers each frame as the controller reads it, printing every frame in and out.
// Arguments: [port 5030] [zones 4] [inputs 6].
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using EvvoNia.Savage.Core;

int port = args.Length > 0 ? int.Parse(args[0]) : SavageProtocol.DefaultPort;
int zones = args.Length > 1 ? int.Parse(args[1]) : 4;
int inputs = args.Length > 2 ? int.Parse(args[2]) : 6;

bool power = true;
// Per zone, as the zone frame carries them: volume, mute, treble, mid, bass, input 0..5, status.
var state = Enumerable.Range(0, SavageProtocol.MaxZones + 1).Select(_ => new byte[] { 30, 1, 0, 0, 0, 0, 0 }).ToArray();
var gate = new object();

var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"Multiroom stand-in on 127.0.0.1:{port}, {zones} zones, {inputs} inputs");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    Console.WriteLine("client connected");
    _ = Task.Run(() => Serve(client));
}

void Serve(TcpClient client)
{
    using var stream = client.GetStream();
    var parser = new SavageFrameParser();
    var buffer = new byte[512];
    int read;
    while ((read = Read(stream, buffer)) > 0)
    {
        foreach (var frame in parser.Push(buffer, 0, read))
        {
            Console.WriteLine("<- " + SavageProtocol.Hex(frame));
            lock (gate)
            {
                foreach (var reply in Answer(frame))
                {
                    Console.WriteLine("-> " + SavageProtocol.Hex(reply));
                    stream.Write(reply, 0, reply.Length);
                }
            }
        }
    }

    Console.WriteLine("client gone");
}

static int Read(NetworkStream stream, byte[] buffer)
{
    try
    {
        return stream.Read(buffer, 0, buffer.Length);
    }
    catch (Exception)
    {
        return 0;
    }
}

byte[][] Answer(byte[] f)
{
    int zone = f.Length > 3 ? f[3] : 0;
    bool known = zone >= 1 && zone <= zones;
    switch (f[2])
    {
        case 0x00:
            return new[] { General(SavageProtocol.RespReadGeneral) };
        case 0x01 when f.Length > 3:
            power = f[3] == 1;
            return new[] { General(SavageProtocol.StatusGeneral) };
        case 0x18:
            return new[] { new byte[] { SavageProtocol.Stx, 0x05, SavageProtocol.RespZoneInfo, (byte)inputs, (byte)zones } };
        case 0x05 when known:
            return new[] { Zone(SavageProtocol.RespReadZone, zone) };
        case 0x12 when known && f.Length > 4:
            int volume = f[4] == 130 ? state[zone][0] + 1 : f[4] == 129 ? state[zone][0] - 1 : f[4];
            state[zone][0] = (byte)SavageProtocol.Clamp(volume, SavageProtocol.MinVolume, SavageProtocol.MaxVolume);
            return new[] { Zone(SavageProtocol.RespWriteVolume, zone), Zone(SavageProtocol.StatusZone, zone) };
        case >= 0x13 and <= 0x17 when known && f.Length > 4:
            // 13 bass, 14 mid, 15 treble, 16 input, 17 mute.
            int index = new[] { 4, 3, 2, 5, 1 }[f[2] - 0x13];
            state[zone][index] = f[4];
            return new[] { Zone(SavageProtocol.RespWriteZone, zone) };
        default:
            return Array.Empty<byte[]>();
    }
}

byte[] General(byte cmd) => new byte[] { SavageProtocol.Stx, 0x07, cmd, 1, 2, 3, (byte)(power ? 1 : 0) };

byte[] Zone(byte cmd, int zone)
{
    var z = state[zone];
    return new byte[] { SavageProtocol.Stx, 0x0D, cmd, (byte)zone, z[0], 0, z[1], 0, z[2], z[3], z[4], z[5], z[6] };
}
