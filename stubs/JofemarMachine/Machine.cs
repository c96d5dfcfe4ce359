// One stand-in Jofemar machine: its trays, stock, faults, status and settings.
using System;
using System.Collections.Generic;

namespace GARVIDEX.TSV.JofemarMachine
{
  class Machine
  {
    const char Ready = '0';
    const char InProcess = '1';
    const char WaitingForProductRemoval = 'O';
    const int PollsUntilTaken = 3;
    static readonly TimeSpan ElevatorTime = TimeSpan.FromSeconds(1);
    static readonly TimeSpan InProcessTime = TimeSpan.FromSeconds(1);

    static readonly Dictionary<char, string> StatusNames = new Dictionary<char, string>
    {
      { Ready, "READY" },
      { InProcess, "IN_PROCESS" },
      { '2', "INVALID_TRAY_REQUESTED" },
      { '4', "EMPTY_CHANNEL" },
      { '8', "NO_CHANNEL_DETECTED" },
      { WaitingForProductRemoval, "WAITING_FOR_PRODUCT_REMOVAL" }
    };

    readonly Dictionary<int, Dictionary<int, int>> _trays = new Dictionary<int, Dictionary<int, int>>();
    readonly List<char> _faults = new List<char>();
    readonly Dictionary<byte, byte> _motorVoltages = new Dictionary<byte, byte>();
    readonly string _version;
    readonly string _temperature;
    char _status = Ready;
    DateTime _busyUntil;
    int _held;
    int _pollsLeft;
    bool _light;
    string _display;
    int _abandonToStandbyMinutes;
    int _takenToStandbySeconds;
    bool _chillerCut;

    public Machine(byte address, string version, string temperature)
    {
      Address = address;
      _version = version;
      _temperature = temperature;
    }

    public byte Address { get; }

    public void AddTray(int tray, Dictionary<int, int> stock)
    {
      _trays[tray] = stock;
    }

    public void Print(string text)
    {
      Console.WriteLine("${0:X2} {1}", Address, text);
    }

    public byte[] Answer(char type, byte p1, byte p2, string text)
    {
      switch (type)
      {
        case 'S':
          if (DateTime.Now < _busyUntil)
          {
            Print("status: elevator working, no answer");
            return null;
          }
          char status = DateTime.Now < _busyUntil + InProcessTime ? InProcess : _status;
          Print("status: " + StatusNames[status]);
          if (status == WaitingForProductRemoval && --_pollsLeft == 0)
            Take();
          return new[] { Program.ACK, (byte)status };
        case 'C':
          string data = Check((char)p1, p2);
          return data == null ? new[] { Program.NAK } : Program.Packet(Address, "C" + (char)p1 + data);
        case 'V':
          Dispense(p1 - 0x8A, p2 - 0x80, false);
          break;
        case 'M':
          if (p1 == 0x80 && p2 == 0x80)
            Deliver(string.Format("end of multi-dispense: delivering {0} held", _held));
          else
            Dispense(p1 - 0x8A, p2 - 0x80, true);
          break;
        case 'N':
          Deliver("redeliver");
          break;
        case 'R':
          _faults.Clear();
          _status = Ready;
          Print("reset: faults cleared, READY");
          break;
        case 'L':
          _light = p1 == 0x81;
          Print("light " + (_light ? "on" : "off"));
          break;
        case 'D':
          _display = text.Substring(0, 16) + "|" + text.Substring(16, 16);
          Print("display |" + _display + "|");
          break;
        case 'G':
          _motorVoltages[p1] = p2;
          Print(string.Format("motor voltage of channel {0}: {1}", p1, p2));
          break;
        case 'P' when p1 == 'H':
          _abandonToStandbyMinutes = p2 - 0x80;
          Print(string.Format("abandon-to-standby: {0} minutes", _abandonToStandbyMinutes));
          break;
        case 'P' when p1 == 'F':
          _takenToStandbySeconds = p2 - 0x80;
          Print(string.Format("taken-to-standby: {0} seconds", _takenToStandbySeconds));
          break;
        case 'P' when p1 == 'T':
          _chillerCut = true;
          Print("chiller cut: " + _chillerCut);
          break;
        default:
          Print("unknown request " + type + ": NAK");
          return new[] { Program.NAK };
      }
      return new[] { Program.ACK };
    }

    public void Take()
    {
      if (_status != WaitingForProductRemoval)
        return;
      _status = Ready;
      Print("product taken, READY");
    }

    string Check(char subType, byte channelCode)
    {
      string data;
      switch (subType)
      {
        case 'S':
          data = new string(_faults.ToArray()) + Ready;
          Print("fault codes: " + data);
          return data;
        case 'P':
          data = _version.PadRight(8).Substring(0, 8);
          Print("program version: " + data);
          return data;
        case 't':
          Print("temperature: " + _temperature);
          return _temperature;
        case 'C':
          int? stock = Stock(channelCode / 10 - 10, channelCode % 10);
          data = stock == null ? "D" : stock > 0 ? "C" : "A";
          Print(string.Format("channel {0}: {1}", channelCode, stock == null ? "none" : stock > 0 ? "connected" : "empty"));
          return data;
        default:
          Print("unknown check " + subType + ": NAK");
          return null;
      }
    }

    int? Stock(int tray, int channel)
    {
      Dictionary<int, int> channels;
      int stock;
      if (_trays.TryGetValue(tray, out channels) && channels.TryGetValue(channel, out stock))
        return stock;
      return null;
    }

    void Dispense(int tray, int channel, bool hold)
    {
      string what = string.Format("{0} tray {1} channel {2}: ", hold ? "multi-dispense" : "vend", tray, channel);
      int? stock = Stock(tray, channel);
      char? fault = !_trays.ContainsKey(tray) ? '2' : stock == null ? '8' : stock == 0 ? '4' : (char?)null;
      if (fault.HasValue)
      {
        _status = fault.Value;
        if (!_faults.Contains(fault.Value))
          _faults.Add(fault.Value);
        Print(what + StatusNames[fault.Value]);
        return;
      }
      _trays[tray][channel]--;
      if (hold)
        _held++;
      _status = Ready;
      _busyUntil = DateTime.Now + ElevatorTime;
      Print(what + string.Format("stock {0} left{1}", stock - 1, hold ? string.Format(", {0} held", _held) : ""));
    }

    void Deliver(string what)
    {
      _held = 0;
      _status = WaitingForProductRemoval;
      _pollsLeft = PollsUntilTaken;
      _busyUntil = DateTime.Now + ElevatorTime;
      Print(what);
    }
  }
}
