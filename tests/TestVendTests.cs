using Xunit;

namespace GARVIDEX.TSV.Tests
{
  public class TestVendTests
  {
    [Fact]
    public void ConnectsAndShowsTheFaults()
    {
      using (var machine = new StandInMachine())
      {
        Assert.Equal("NO FAULTS.", StandInMachine.RunTestVend(machine.Port, "1").Output.Trim());
        Assert.True(machine.WaitFor("$81 status: READY", "$81 light on", "$81 program version: V3.21", "$81 fault codes: 0"));
      }
    }

    [Fact]
    public void VendsACoilAndWaitsTillTheVendIsOver()
    {
      using (var machine = new StandInMachine())
      {
        string output = StandInMachine.RunTestVend(machine.Port, "1", "v", "15").Output;
        Assert.DoesNotContain("Exception Event", output);
        Assert.EndsWith("NO FAULTS.", output.Trim());
        Assert.True(machine.WaitFor("$81 vend tray 1 channel 5: stock 1 left", "elevator working, no answer", "status: IN_PROCESS", "status: READY", "fault codes: 0"));
      }
    }

    [Fact]
    public void ReportsAFaultDuringTheVend()
    {
      using (var machine = new StandInMachine())
      {
        string output = StandInMachine.RunTestVend(machine.Port, "1", "v", "13").Output;
        // Coil 13 is tray 1, channel 3, which has no stock, so the machine reports fault '4'
        // ($34).
        Assert.Contains("Exception Event: TLS_EMPTY_CHANNEL Reason: $81 13/1:3", output);
        Assert.EndsWith("Fault '4' $34 EMPTY_CHANNEL", output.Trim());
      }
    }

    [Fact]
    public void ChecksATrayChannel()
    {
      using (var machine = new StandInMachine())
      {
        // The code splits as tray = 115 / 10 - 10 = 1 and channel = 115 % 10 = 5. Channel 9 of
        // tray 1 is not in the layout, so 119 reads UNKNOWN.
        Assert.Contains("Channel Status 115 = CONNECTED", StandInMachine.RunTestVend(machine.Port, "1", "c", "115").Output);
        Assert.Contains("Channel Status 113 = EMPTY", StandInMachine.RunTestVend(machine.Port, "1", "c", "113").Output);
        Assert.Contains("Channel Status 119 = UNKNOWN", StandInMachine.RunTestVend(machine.Port, "1", "c", "119").Output);
      }
    }

    [Fact]
    public void ResetsTheFaults()
    {
      using (var machine = new StandInMachine())
      {
        // Tray 3 does not exist, so this vend leaves fault '2'. It stays until the reset, which
        // lists it first.
        StandInMachine.RunTestVend(machine.Port, "1", "v", "35");
        string output = StandInMachine.RunTestVend(machine.Port, "1", "r").Output;
        Assert.StartsWith("Fault '2' $32 INVALID_TRAY_REQUESTED", output);
        Assert.EndsWith("Reset complete. Checking faults.\nNO FAULTS.", output.Trim());
      }
    }

    [Fact]
    public void RedeliversAndWaitsForTheProductToBeTaken()
    {
      using (var machine = new StandInMachine())
      {
        Assert.Contains("Redeliver complete.", StandInMachine.RunTestVend(machine.Port, "1", "d").Output);
        Assert.True(machine.WaitFor("$81 redeliver", "status: IN_PROCESS", "WAITING_FOR_PRODUCT_REMOVAL", "product taken", "fault codes: 0"));
      }
    }

    [Fact]
    public void RefusesWrongArgumentsAndReportsAMachineThatDoesNotAnswer()
    {
      // Without a machine ID, testvend prints its usage to standard error.
      Assert.StartsWith("Usage:", StandInMachine.RunTestVend("port-only").Error);
      using (var machine = new StandInMachine())
      {
        Assert.Contains("Failed to convert machine ID x to an integer", StandInMachine.RunTestVend(machine.Port, "x").Output);
        Assert.Contains("Exception Event: CM_UNRESPONSIVE Reason: No comms", StandInMachine.RunTestVend(machine.Port, "4").Output);
      }
    }
  }
}
