/*
 * This console tool drives a Jofemar controller through JofemarV3Tools. It opens a serial
 * connection, prints the fault codes, and can run one action picked by the first letter of the
 * third argument: vend, check channel, reset or redeliver. It then prints the faults again. VMS
 * error events are echoed to the console through DumpEvent.
 */
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net;
using log4net.Ext.GARVIDEX;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TestVend
{
  class Program
  {
    /// <summary>
    /// The logger is keyed to the Program type, found through reflection.
    /// </summary>
    private static readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    static void Main(string[] args)
    {
      // Accepts two to four arguments: the port and machine ID, then an optional action and an
      // optional coil or channel.
      if (args.Length < 2 || args.Length > 4)
      {
        Usage();
        return;
      }

      log4net.Config.XmlConfigurator.Configure();

      JofemarV3Tools vmc = new JofemarV3Tools(args[0], null);

      // The handler is attached before OpenConnection, so events raised from that point on reach
      // DumpEvent.
      vmc.VmsErrorEvents += new VmsEventDelegate(DumpEvent);

      int deviceId;
      try
      {
        // Text that is not numeric or is too large throws, and the catch then prints the usage.
        deviceId = Convert.ToInt32(args[1]);
      }
      catch (Exception x)
      {
        Console.WriteLine(x.Message);
        Console.WriteLine("Failed to convert machine ID {0} to an integer (should be 1-4)", args[1]);
        Usage();
        return;
      }

      // For example, machine ID 1 gives address 0x81 and ID 4 gives 0x84.
      byte deviceAddress = (byte)(0x80 + deviceId);
      vmc.OpenConnection(deviceAddress, null);

      // Faults are listed before any action, so the two listings can be compared.
      ShowFaults(vmc, deviceAddress);

      // With only port and ID, the tool stops after the first fault listing and skips the final
      // one.
      if (args.Count() <= 2)
      {
        return;
      }

      // Only the first letter counts, case-insensitive, so "Vend" and "v" both vend. Any other
      // letter runs no action.
      switch (args[2].ToLower().Substring(0, 1))
      {
      case "v":
        Console.WriteLine("VendProduct({0}, {1})", args[2], args[3]);
        try
        {
          vmc.VendItem(deviceAddress, Convert.ToInt32(args[3]), false);
          // Waits at most 3 × 60 × 1000 = 180,000 ms for the machine to become idle.
          vmc.YieldTillIdleOrTimeout(deviceAddress, 3 * 60 * 1000);
        }
        catch (Exception x)
        {
          Console.WriteLine("Error on VendProduct: " + x.Message);
          Log.Error("VendProduct failed", x);
        }
        break;

      case "c":
        try
        {
          // The channel must fit in a byte (0–255). The usage example 115 stands for tray 1,
          // channel 5. A larger value throws, and the catch below handles it.
          JofemarV3Tools.CHANNEL_STATUS channelstatus = vmc.DetectChannel(deviceAddress, Convert.ToByte(args[3]));
          Console.WriteLine("Channel Status {0} = {1}", args[3], channelstatus);
        }
        catch (Exception x)
        {
          Console.WriteLine("Error on DetectChannel: " + x.Message);
          Log.Error("DetectChannel failed", x);
        }
        break;

      case "r":
        try
        {
          Console.WriteLine("Attempting reset...");
          vmc.Reset(deviceAddress);
          Console.WriteLine("Reset complete. Checking faults.");
        }
        catch (Exception x)
        {
          Console.WriteLine("Error on DetectChannel: " + x.Message);
          Log.Error("DetectChannel failed", x);
        }
        break;

      case "d":
        try
        {
          Console.WriteLine("Attempting to force delivery...");
          // After redelivery the tool first waits up to 10 s for idle, then up to 3 min for the
          // blocked state to clear, passing no callback.
          vmc.Redeliver(deviceAddress);
          vmc.YieldTillIdleOrTimeout(deviceAddress, 10 * 1000);
          vmc.YieldTillUnblockedOrTimeout(deviceAddress, 3 * 60 * 1000, null);
          Console.WriteLine("Redeliver complete. Checking faults.");
        }
        catch (Exception x)
        {
          Console.WriteLine("Error on DetectChannel: " + x.Message);
          Log.Error("DetectChannel failed", x);
        }
        break;

      }
      // Runs even when the action's exception was caught, showing the faults left afterwards.
      ShowFaults(vmc, deviceAddress);
    }

    private static void ShowFaults(JofemarV3Tools vmc, byte deviceAddress)
    {
      List<char> StatusList = new List<char>(vmc.ReadFaultCodes(deviceAddress));
      if (!StatusList.Any())
      {
        Console.WriteLine("NO FAULTS.");
      }
      foreach (char StatusValue in StatusList)
      {
        // A code of 0x41 prints as Fault 'A' $41 followed by the STATUS name for 0x41, or by 65 if
        // STATUS defines no member for that value.
        Console.WriteLine("Fault '{0}' ${1:X2} {2}", StatusValue, (byte)StatusValue, (JofemarV3Tools.STATUS)(byte)StatusValue);
      }
    }

    /// <summary>
    /// Called for each VmsErrorEvents event raised by the controller tool.
    /// </summary>
    private static void DumpEvent(object source, VmsEventArgs e)
    {
      Console.WriteLine("Exception Event: " + e.EventType +  " Reason: " + e.ExceptionMessage);
    }
    private static void Usage()
    {
      // Usage text goes to standard error rather than standard output.
      Console.Error.WriteLine("Usage: .\\testvend <comPort> <machine ID 1..4> <action> <coil or channel>");
      Console.Error.WriteLine(" Actions:");
      Console.Error.WriteLine("   v (v)end coil");
      Console.Error.WriteLine("   c (c)heck tray-channel");
      Console.Error.WriteLine("   r (r)eset faults");
      Console.Error.WriteLine("   d re(d)eliver [ES-PLUS ONLY]");
      Console.Error.WriteLine("     no action : just display faults");
      Console.Error.WriteLine("   Examples:");
      Console.Error.WriteLine("     Vend coil 15");
      Console.Error.WriteLine("     .\\testvend COM1 1 v 15");
      Console.Error.WriteLine("     Vend Jofemar Tray 1 channel 5");
      Console.Error.WriteLine("     .\\testvend COM1 1 c 115");
      Console.Error.WriteLine("     Reset/Clear faults");
      Console.Error.WriteLine("     .\\testvend COM1 2 r");
    }
  }
}
