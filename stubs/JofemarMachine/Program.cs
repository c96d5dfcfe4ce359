// Stand-in for Jofemar vending machines, a device this workplace lacks. It makes a virtual serial
// pair with socat, plays the machines of a layout file on one end with the TOOLS protocol, prints
// each request it handles, and takes typed commands that the machines send on their own.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;

namespace GARVIDEX.TSV.JofemarMachine
{
  static class Program
  {
    public const byte STX = 0x02;
    public const byte ETX = 0x03;
    public const byte ACK = 0x06;
    public const byte NAK = 0x15;

    static readonly Dictionary<byte, Machine> Machines = new Dictionary<byte, Machine>();
    static SerialPort _port;

    static void Main(string[] args)
    {
      if (args.Length < 1)
      {
        Console.Error.WriteLine("Usage: JofemarMachine <port for testvend> [layout file]");
        return;
      }
      Load(args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "layout.txt"));

      string machineEnd = args[0] + ".machine";
      Process.Start("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", args[0], machineEnd));
      while (!File.Exists(args[0]) || !File.Exists(machineEnd))
        Thread.Sleep(50);

      _port = new SerialPort(machineEnd, 9600);
      _port.Open();
      new Thread(ReadConsole) { IsBackground = true }.Start();
      Console.WriteLine("Ready: give testvend the port {0}", args[0]);
      while (true)
        Handle(ReadRequest());
    }

    static void Load(string layout)
    {
      Machine machine = null;
      foreach (string[] words in File.ReadAllLines(layout).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries)))
      {
        if (words.Length > 0 && words[0] == "machine")
        {
          machine = new Machine((byte)(0x80 + int.Parse(words[1])), words[2], words[3]);
          Machines[machine.Address] = machine;
        }
        else if (words.Length > 0 && words[0] == "tray")
        {
          machine.AddTray(int.Parse(words[1]), words.Skip(2).Select(stock => stock.Split(':')).ToDictionary(pair => int.Parse(pair[0]), pair => int.Parse(pair[1])));
        }
      }
    }

    static byte[] ReadRequest()
    {
      while (_port.ReadByte() != STX)
      {
      }
      var frame = new List<byte> { STX };
      while (frame.Count < (frame.Count > 4 && frame[4] == (byte)'D' ? 41 : 10))
        frame.Add((byte)_port.ReadByte());
      return frame.ToArray();
    }

    static void Handle(byte[] frame)
    {
      byte sum = Sum(frame.Take(frame.Length - 3));
      if (frame[frame.Length - 3] != (byte)(sum | 0xF0) || frame[frame.Length - 2] != (byte)(sum | 0x0F) || frame[frame.Length - 1] != ETX)
      {
        Console.WriteLine("Wrong checksum or end: NAK");
        Send(new[] { NAK });
        return;
      }
      Machine machine;
      if (!Machines.TryGetValue(frame[3], out machine))
      {
        Console.WriteLine("${0:X2} is not played here: no answer", frame[3]);
        return;
      }
      byte[] answer;
      lock (machine)
      {
        answer = machine.Answer((char)frame[4], frame[5], frame[6], Encoding.Latin1.GetString(frame, 6, frame.Length - 9));
      }
      if (answer != null)
        Send(answer);
    }

    static byte Sum(IEnumerable<byte> bytes)
    {
      return bytes.Aggregate((byte)0, (sum, next) => (byte)(sum + next));
    }

    public static byte[] Packet(byte address, string body)
    {
      var packet = new List<byte> { STX, address };
      packet.AddRange(Encoding.Latin1.GetBytes(body));
      byte sum = Sum(packet);
      packet.AddRange(new[] { (byte)(sum | 0xF0), (byte)(sum | 0x0F), ETX });
      return packet.ToArray();
    }

    static void Send(byte[] bytes)
    {
      lock (_port)
      {
        _port.Write(bytes, 0, bytes.Length);
      }
    }

    static void ReadConsole()
    {
      string line;
      while ((line = Console.ReadLine()) != null)
      {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int id;
        Machine machine = null;
        if (words.Length > 1 && int.TryParse(words[1], out id))
          Machines.TryGetValue((byte)(0x80 + id), out machine);
        switch (machine == null ? "" : words[0])
        {
          case "open":
            Send(Packet(machine.Address, "PO"));
            machine.Print("sent: door opened");
            break;
          case "close":
            Send(Packet(machine.Address, "PC"));
            machine.Print("sent: door closed");
            break;
          case "key" when words.Length > 2:
            Send(Packet(machine.Address, "T" + words[2][0]));
            machine.Print("sent: key " + words[2][0]);
            break;
          case "take":
            lock (machine)
            {
              machine.Take();
            }
            break;
          default:
            Console.WriteLine("Commands: open <machine>, close <machine>, key <machine> <key>, take <machine>");
            break;
        }
      }
    }
  }
}
