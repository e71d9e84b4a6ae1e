// A plain stand-in for a radio on a serial line, for development and tests only. It makes a
// pseudo-terminal pair with openpty, links the terminal end to a path the program opens as its
// CAT port, keeps a little radio state and answers in one of three dialects: "yaesu" (the FT-710's
// ASCII CAT, nine-digit FA), "kenwood" (TS-890 ASCII CAT, eleven-digit FA) or "icom" (IC-7300
// CI-V at address 94h, echoing every frame it hears as a CI-V bus with echo on does). Anything it
// does not understand gets the radio's error reply: "?;" or a CI-V FA frame.
using System.Runtime.InteropServices;
using System.Text;

namespace RadioSimulator;

public sealed class SimulatedRadio : IDisposable
{
    private const byte IcomAddress = 0x94;
    private const byte ControllerAddress = 0xE0;
    private readonly object _lock = new();
    private readonly List<byte> _pending = new();
    private readonly string[] _keyerMemory = new string[6];
    private readonly string _family;
    private readonly int _master;
    private readonly int _slave;
    private readonly string? _link;
    private readonly Thread _reader;
    private volatile bool _disposed;

    /// <summary>The path the program opens as its CAT port: the link when one was made.</summary>
    public string PortPath { get; }
    public long FrequencyHz { get; private set; } = 14_074_000;
    /// <summary>The dialect's own mode code: "2" for USB on Yaesu and Kenwood, 0x01 on Icom.</summary>
    public string Mode { get; private set; }
    public bool DataMode { get; private set; }
    public bool Ptt { get; private set; }
    public int KeyerSpeed { get; private set; } = 20;
    public bool TunerActive { get; private set; }
    public int VoiceSlot { get; private set; }
    public string CwText { get; private set; } = string.Empty;
    /// <summary>
    /// The CAT rate the radio is set to (38400 for yaesu, 115200 otherwise). Bytes arriving while the
    /// program has the line at another rate are treated as noise, as a real radio would.
    /// </summary>
    public int Baud { get; }
    /// <summary>While true the radio hears commands but answers nothing, like a radio switched off.</summary>
    public bool Silent { get; set; }
    public event Action<string>? CommandReceived;

    private SimulatedRadio(string family, string? linkPath)
    {
        _family = family;
        Mode = family == "icom" ? "01" : "2";
        Baud = family == "yaesu" ? 38400 : 115200;
        if (openpty(out _master, out _slave, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
            throw new InvalidOperationException("openpty failed: errno " + Marshal.GetLastWin32Error());
        // Raw mode, so the line neither echoes nor rewrites bytes before the program configures it.
        var termios = new byte[256];
        if (tcgetattr(_slave, termios) == 0) { cfmakeraw(termios); tcsetattr(_slave, 0, termios); }
        // The simulator keeps its own descriptor on the terminal end open, so the program closing
        // the port (as every baud attempt does) never hangs the line up for the next one.
        var device = File.ResolveLinkTarget($"/proc/self/fd/{_slave}", false)?.FullName
            ?? throw new InvalidOperationException("Cannot name the pseudo-terminal.");
        if (linkPath is not null)
        {
            // A link left by an earlier run that was killed may dangle; it is replaced.
            if (File.Exists(linkPath) || new FileInfo(linkPath).LinkTarget is not null) File.Delete(linkPath);
            File.CreateSymbolicLink(linkPath, device);
            _link = linkPath;
        }
        PortPath = linkPath ?? device;
        _reader = new Thread(ReadLoop) { IsBackground = true, Name = "RadioSimulator" };
        _reader.Start();
    }

    /// <summary>Starts a radio of the family "yaesu", "kenwood" or "icom".</summary>
    public static SimulatedRadio Start(string family, string? linkPath = null)
    {
        family = family.Trim().ToLowerInvariant();
        if (family is not ("yaesu" or "kenwood" or "icom"))
            throw new ArgumentException("Family must be yaesu, kenwood or icom.", nameof(family));
        return new SimulatedRadio(family, linkPath);
    }

    private void ReadLoop()
    {
        var buffer = new byte[512];
        var fds = new PollFd[] { new() { Fd = _master, Events = 1 } };
        while (!_disposed)
        {
            if (poll(fds, 1, 200) <= 0 || (fds[0].Revents & 1) == 0) { Thread.Sleep(fds[0].Revents != 0 ? 50 : 0); continue; }
            var n = (int)read(_master, buffer, buffer.Length);
            if (n <= 0) { Thread.Sleep(50); continue; }
            var lineBaud = LineBaud();
            if (lineBaud != Baud)
            {
                lock (_lock) Record($"(noise: line at {lineBaud} baud)");
                continue;
            }
            lock (_lock)
            {
                _pending.AddRange(buffer.Take(n));
                if (_family == "icom") DrainFrames(); else DrainAscii();
            }
        }
    }

    private void DrainAscii()
    {
        int end;
        while ((end = _pending.IndexOf((byte)';')) >= 0)
        {
            var command = Encoding.ASCII.GetString(_pending.GetRange(0, end + 1).ToArray()).Trim();
            _pending.RemoveRange(0, end + 1);
            Record(command);
            var reply = _family == "yaesu" ? Yaesu(command) : Kenwood(command);
            if (reply is not null && !Silent) Write(Encoding.ASCII.GetBytes(reply));
        }
    }

    private string? Yaesu(string c)
    {
        var arg = c.Length > 3 ? c[2..^1] : string.Empty;
        switch (c[..Math.Min(2, c.Length)])
        {
            case "FA" when c == "FA;": return $"FA{FrequencyHz:D9};";
            case "FA" when arg.Length == 9 && long.TryParse(arg, out var hz): FrequencyHz = hz; return null;
            case "MD" when c == "MD0;": return $"MD0{Mode};";
            case "MD" when arg.Length == 2 && arg[0] == '0' && "123456789ABCD".Contains(arg[1]): Mode = arg[1..]; return null;
            case "TX" when c == "TX;": return Ptt ? "TX1;" : "TX0;";
            case "TX" when arg is "0" or "1": SetPtt(arg == "1"); return null;
            case "SM" when c == "SM0;": return $"SM0{(Ptt ? 0 : 120):D3};";
            case "RM" when c == "RM5;": return $"RM5{(Ptt ? 180 : 0):D3}000;";
            case "AC" when arg is "000" or "001" or "002" or "003": TunerActive = arg != "000"; return null;
            case "KS" when arg.Length == 3 && int.TryParse(arg, out var wpm) && wpm is >= 4 and <= 60: KeyerSpeed = wpm; return null;
            case "KM" when arg.Length > 1 && arg[0] is >= '1' and <= '5': _keyerMemory[arg[0] - '0'] = arg[1..].TrimEnd('}'); return null;
            case "KY" when arg is "0": CwText = string.Empty; return null;
            case "KY" when arg.Length == 1 && arg[0] is >= '1' and <= '5': CwText += _keyerMemory[arg[0] - '0']; return null;
            case "PB" when arg.Length == 2 && arg[0] == '0' && arg[1] is >= '0' and <= '5': VoiceSlot = arg[1] - '0'; return null;
            case "EX" when arg.Length > 6 && arg.All(char.IsDigit): return null;
            default: return "?;";
        }
    }

    private string? Kenwood(string c)
    {
        var arg = c.Length > 3 ? c[2..^1] : string.Empty;
        switch (c[..Math.Min(2, c.Length)])
        {
            case "FA" when c == "FA;": return $"FA{FrequencyHz:D11};";
            case "FA" when arg.Length == 11 && long.TryParse(arg, out var hz): FrequencyHz = hz; return null;
            case "MD" when c == "MD;": return $"MD{Mode};";
            case "MD" when arg.Length == 1 && "12345679".Contains(arg): Mode = arg; return null;
            case "DA" when c == "DA;": return DataMode ? "DA1;" : "DA0;";
            case "DA" when arg is "0" or "1": DataMode = arg == "1"; return null;
            case "TX" when c == "TX;" || arg is "0" or "1": SetPtt(true); return null;
            case "RX" when c == "RX;": SetPtt(false); return null;
            case "IF" when c == "IF;": return $"IF{FrequencyHz:D11}     +000000000{(Ptt ? 1 : 0)}{Mode}0000000;";
            // In receive SM0 reads the S-meter; while transmitting it reads the RF power meter.
            case "SM" when c == "SM0;": return $"SM0{(Ptt ? 50 : 35):D4};";
            case "AC" when arg.Length == 3 && arg.All(ch => ch is '0' or '1'): TunerActive = arg[2] == '1'; return null;
            case "KS" when arg.Length == 3 && int.TryParse(arg, out var wpm) && wpm is >= 4 and <= 60: KeyerSpeed = wpm; return null;
            case "KY" when arg == "0": CwText = string.Empty; return null;
            case "KY" when arg.StartsWith(' '): CwText += arg.Trim() + " "; return null;
            default: return "?;";
        }
    }

    private void DrainFrames()
    {
        while (true)
        {
            var start = _pending.IndexOf(0xFE);
            if (start < 0) { _pending.Clear(); return; }
            if (start > 0) _pending.RemoveRange(0, start);
            var end = _pending.IndexOf(0xFD);
            if (end < 0) return;
            var frame = _pending.GetRange(0, end + 1).ToArray();
            _pending.RemoveRange(0, end + 1);
            if (frame.Length < 6 || frame[1] != 0xFE) continue;
            Record(Convert.ToHexString(frame));
            // The bus carries the controller's own frame back to it, whoever it was meant for.
            if (!Silent) Write(frame);
            if (frame[2] != IcomAddress) continue;
            var reply = Icom(frame[4..^1]);
            if (!Silent) Write([0xFE, 0xFE, ControllerAddress, IcomAddress, .. reply, 0xFD]);
        }
    }

    private byte[] Icom(byte[] d)
    {
        byte[] ok = [0xFB], ng = [0xFA];
        switch (d)
        {
            case [0x03]: return [0x03, .. ToBcd(FrequencyHz, 5)];
            case [0x05, _, _, _, _, _]: FrequencyHz = FromBcd(d[1..]); return ok;
            case [0x04]: return [0x04, Convert.ToByte(Mode, 16), 0x01];
            case [0x06, var m, ..] when m is <= 0x08 and not 0x06: Mode = m.ToString("X2"); return ok;
            case [0x1A, 0x06]: return [0x1A, 0x06, (byte)(DataMode ? 1 : 0), (byte)(DataMode ? 1 : 0)];
            case [0x1A, 0x06, var on, ..]: DataMode = on == 1; return ok;
            case [0x1C, 0x00]: return [0x1C, 0x00, (byte)(Ptt ? 1 : 0)];
            case [0x1C, 0x00, var p]: SetPtt(p == 1); return ok;
            case [0x1C, 0x01, var t]: TunerActive = t != 0; return ok;
            case [0x15, 0x02]: return [0x15, 0x02, .. ToBcd(Ptt ? 0 : 120, 2, bigEndian: true)];
            case [0x15, 0x11]: return [0x15, 0x11, .. ToBcd(Ptt ? 140 : 0, 2, bigEndian: true)];
            case [0x14, 0x0C, _, _]: KeyerSpeed = 6 + (int)Math.Round(FromBcd(d[2..], bigEndian: true) * 42 / 255.0); return ok;
            case [0x17, 0xFF]: CwText = string.Empty; return ok;
            case [0x17, ..]: CwText += Encoding.ASCII.GetString(d[1..]); return ok;
            default: return ng;
        }
    }

    /// <summary>The speed the program set on its end of the line, read back from the terminal settings.</summary>
    private int LineBaud()
    {
        var termios = new byte[256];
        if (tcgetattr(_slave, termios) != 0) return 0;
        return cfgetospeed(termios) switch
        {
            12 => 4800, 13 => 9600, 14 => 19200, 15 => 38400, 4097 => 57600, 4098 => 115200, var code => (int)code
        };
    }

    private void SetPtt(bool on)
    {
        Ptt = on;
        if (!on) TunerActive = false;
    }

    private void Record(string command)
    {
        CommandReceived?.Invoke(command);
    }

    private void Write(byte[] data) => write(_master, data, data.Length);

    private static byte[] ToBcd(long value, int bytes, bool bigEndian = false)
    {
        var result = new byte[bytes];
        for (var i = 0; i < bytes; i++, value /= 100)
            result[bigEndian ? bytes - 1 - i : i] = (byte)((value % 100 / 10) << 4 | value % 10);
        return result;
    }

    private static long FromBcd(byte[] data, bool bigEndian = false)
    {
        long value = 0;
        foreach (var b in bigEndian ? data : data.Reverse().ToArray()) value = value * 100 + (b >> 4) * 10 + (b & 0x0F);
        return value;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _reader.Join(1000);
        close(_slave);
        close(_master);
        if (_link is not null) try { File.Delete(_link); } catch (IOException) { }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PollFd { public int Fd; public short Events; public short Revents; }

    [DllImport("libc", SetLastError = true)] private static extern int openpty(out int master, out int slave, IntPtr name, IntPtr termp, IntPtr winp);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int actions, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern uint cfgetospeed(byte[] termios);
    [DllImport("libc")] private static extern int poll([In, Out] PollFd[] fds, nuint count, int timeout);
    [DllImport("libc")] private static extern nint read(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
    [DllImport("libc")] private static extern int close(int fd);
}
