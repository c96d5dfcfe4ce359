using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.HardwareComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using Xunit;

namespace GARVIDEX.TSV.Tests
{
  public class JofemarV3ToolsTests
  {
    const byte Machine1 = 0x81;
    const byte Machine2 = 0x82;

    static void WithMachine(byte deviceAddress, Action<StandInMachine, JofemarV3Tools> test, IOven oven = null)
    {
      using (var machine = new StandInMachine())
      {
        var vmc = new JofemarV3Tools(machine.Port, oven);
        try
        {
          vmc.OpenConnection(deviceAddress);
          test(machine, vmc);
        }
        finally
        {
          vmc.CloseConnection();
        }
      }
    }

    [Fact]
    public void AutoMapsTheElevatorAndSavesTheMapForTheNextConnection()
    {
      WithMachine(Machine1, (machine, vmc) =>
      {
        var statuses = new List<MapStatus>();
        vmc.MapStatus += (source, e) => statuses.Add(e.Status);

        // Mapping tray 1 alone must raise 10 Checking events. Afterwards coil 14 points at tray 1,
        // channel 5, while coil 15 holds 20, 20, the same pair later asserted for coil 31 once
        // tray 3 is mapped.
        vmc.AutoMap(Machine1, 1);
        Assert.Equal(10, statuses.Count(status => status == MapStatus.Checking));
        Assert.Equal(new byte[] { 1, 5 }, vmc.ReadMap(Machine1, 14));
        Assert.Equal(new byte[] { 20, 20 }, vmc.ReadMap(Machine1, 15));
        Assert.Equal(new byte[] { 2, 1 }, vmc.ReadMap(Machine1, 21));

        vmc.AutoMap(Machine1, 3);
        Assert.Equal(new byte[] { 20, 20 }, vmc.ReadMap(Machine1, 31));
        // The next-to-last event of a single-tray map is WriteMap, just as it is for the full map
        // below.
        Assert.Equal(MapStatus.WriteMap, statuses[statuses.Count - 2]);

        statuses.Clear();
        // With no tray given, the whole machine is scanned: 6 valid plus 114 invalid channels make
        // the 120 Checking events, and each valid channel gives one Map event.
        vmc.AutoMap(Machine1);
        Assert.Equal(MapStatus.Begin, statuses.First());
        Assert.Equal(120, statuses.Count(status => status == MapStatus.Checking));
        Assert.Equal(6, statuses.Count(status => status == MapStatus.ValidTrayChannel));
        Assert.Equal(114, statuses.Count(status => status == MapStatus.InvalidChannel));
        Assert.Equal(6, statuses.Count(status => status == MapStatus.Map));
        Assert.Equal(new[] { MapStatus.WriteMap, MapStatus.End }, statuses.Skip(statuses.Count - 2));
        // The first connection is closed before a second one opens the same port, so what the
        // second reads comes from the map the first one saved, not from a scan of its own.
        vmc.CloseConnection();

        var reopened = new JofemarV3Tools(machine.Port);
        try
        {
          reopened.OpenConnection(Machine1);
          // AutoMap numbers the trays it finds from the last one down
          Assert.Equal(new[] { "1", "2" }, reopened.FetchValidTrays(Machine1));
          Assert.Equal(new[] { "11", "12", "21", "22", "23", "24" }, reopened.FetchValidCoils(Machine1).Keys);
          // Listed tray 1 is physical tray 2, so coil 24 in listed tray 2 lands on physical tray
          // 1, channel 5.
          Assert.Equal(new byte?(2), reopened.PhysicalTray(Machine1, 1));
          JofemarCoil coil = reopened.FetchCoils(Machine1).Last();
          Assert.Equal(("24", "2", (byte)1, (byte)5), (coil.CoilNumber, coil.TrayID, coil.JofemarTray, coil.JofemarChannel));

          // A changed entry must show in ReadMap on the same connection straight away.
          reopened.UpdateControlMap(Machine1, 24, 1, 3);
          Assert.Equal(new byte[] { 1, 3 }, reopened.ReadMap(Machine1, 24));
        }
        finally
        {
          reopened.CloseConnection();
        }
      });
    }

    [Fact]
    public void MultiDispenseDeliversTheHeldCoilsTogether()
    {
      WithMachine(Machine2, (machine, vmc) =>
      {
        foreach (int coil in new[] { 11, 12 })
        {
          // Each coil is vended with hold set; after the wait, the drop sensor must report blocked
          // for the held products.
          vmc.VendItem(Machine2, coil, true);
          vmc.YieldTillIdleOrTimeout(Machine2, 10000);
          Assert.True(vmc.IsDropSensorBlocked());
        }
        vmc.Deliver(Machine2);
        bool blocked = false;
        Assert.True(vmc.YieldTillUnblockedOrTimeout(Machine2, 20000, () => blocked = true));
        Assert.True(blocked);
        // Stock 0 left means each of these channels starts with one product, and the held count
        // goes 1, 2 before the end-of-multi-dispense request delivers both.
        Assert.True(machine.WaitFor("multi-dispense tray 1 channel 1: stock 0 left, 1 held", "multi-dispense tray 1 channel 2: stock 0 left, 2 held",
          "end of multi-dispense: delivering 2 held", "WAITING_FOR_PRODUCT_REMOVAL", "product taken"));
      });
    }

    [Fact]
    public void MachineEventsReachTheReceivedHandler()
    {
      WithMachine(Machine1, (machine, vmc) =>
      {
        // A BlockingCollection lets the test wait up to 5 seconds for each event as it arrives,
        // without polling.
        var received = new BlockingCollection<JofemarMessageReceivedArgs>();
        vmc.Received += (sender, e) => received.Add(e);
        machine.Type("open 1");
        machine.Type("close 1");
        machine.Type("key 1 5");
        var events = new List<JofemarMessageReceivedArgs>();
        for (int i = 0; i < 3; i++)
        {
          Assert.True(received.TryTake(out JofemarMessageReceivedArgs e, 5000));
          events.Add(e);
        }
        Assert.Equal(new[] { JofemarAsyncEvent.DoorOpened, JofemarAsyncEvent.DoorClosed, JofemarAsyncEvent.Keypress }, events.Select(e => e.AsyncEvent));
        // 53 is the decimal code of the key character '5'.
        Assert.Equal(new[] { "Door State[Open]", "Door State[Closed]", "[53] Key Hit" }, events.Select(e => e.Message));
        Assert.Equal((byte)'5', events[2].Key);
      });
    }

    [Fact]
    public void TheMachineHoldsWhatWasSet()
    {
      WithMachine(Machine1, (machine, vmc) =>
      {
        vmc.Program(Machine1, JofemarV3Tools.ProgramSetting.AbandonToStandby, 5);
        vmc.Program(Machine1, JofemarV3Tools.ProgramSetting.TakenToStandby, 30);
        vmc.SetMotorVoltage(Machine1, 12, 24);
        vmc.CutChiller(Machine1);
        vmc.SetLight(Machine1, false);
        Assert.True(machine.WaitFor("abandon-to-standby: 5 minutes", "taken-to-standby: 30 seconds", "motor voltage of channel 12: 24",
          "chiller cut: True", "light off"));
      });
    }

    [Fact]
    public void ReadsTheMachineAndWritesToItsDisplay()
    {
      WithMachine(Machine1, (machine, vmc) =>
      {
        Assert.Equal(4.5, vmc.ReadTemp(Machine1));
        Assert.Equal("V3.21", vmc.ReadVersion(Machine1));
        Assert.Equal("V3.21", vmc.GetProgramVersion(Machine1));
        vmc.WriteToDisplay(Machine1, "HELLO", "PICK A PRODUCT");
        Assert.True(machine.WaitFor("display |HELLO           |PICK A PRODUCT  |"));
      });
    }

    [Fact]
    public void CookVendDropsTheProductThroughTheOven()
    {
      var oven = new Oven();
      WithMachine(Machine1, (machine, vmc) =>
      {
        // Times are set in milliseconds, and the oven is expected to get them in seconds: 30000
        // becomes cook 30 and 5000 becomes cool 5.
        vmc.CookTime = 30000;
        vmc.CoolDownTime = 5000;
        vmc.VendItem(Machine1, 15, false);
        vmc.YieldTillIdleOrTimeout(Machine1, 10000);
        Assert.Equal("open top, open bottom, cook 30 cool 5 machine 129 location 15, drop", string.Join(", ", oven.Calls));
        Assert.True(machine.WaitFor("vend tray 1 channel 5: stock 1 left", "status: READY"));
      }, oven);
    }

    /// <summary>
    /// Fake oven: its doors always read open, no drop is ever detected and every wait succeeds.
    /// Only the two door openings and CookVend are recorded, and CookVend calls dropProduct
    /// straight away.
    /// </summary>
    class Oven : IOven
    {
      public List<string> Calls { get; } = new List<string>();
      public bool ProductDropDetected => false;
      public DoorState UpperDoorState => DoorState.Open;
      public DoorState LowerDoorState => DoorState.Open;
      public void ClearDropSensorLatch() { }
      public bool WaitForProduct(int maxWaitTime = 20) => true;
      public void OpenBottomDoor(int timeoutSeconds = 20) => Calls.Add("open bottom");
      public void CloseBottomDoor(int timeoutSeconds = 20) { }
      public void OpenTopDoor(int timeoutSeconds = 20) => Calls.Add("open top");
      public void CloseTopDoor(int timeoutSeconds = 20) { }
      public void StartCook(int cookTime) { }
      public void CancelCook() { }
      public bool WaitCook(int seconds) => true;

      public void CookVend(int cookTime, int coolDownTime, int machineId, string location, Action<int, string> dropProduct, Action<int> cancel)
      {
        Calls.Add(string.Format("cook {0} cool {1} machine {2} location {3}", cookTime, coolDownTime, machineId, location));
        dropProduct(machineId, location);
        Calls.Add("drop");
      }
    }
  }
}
