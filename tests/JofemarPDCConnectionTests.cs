/*
 * Checks that a fresh connection at 0x90 splits each coil number into its tray and channel digits,
 * and that one changed entry carries over to later connections on its own.
 */
using System.IO;
using GARVIDEX.TSV.HardwareComponents;
using Xunit;

namespace GARVIDEX.TSV.Tests
{
  public class JofemarPDCConnectionTests
  {
    [Fact]
    public void MapsCoilsToTrayAndChannelUntilASavedMapLoads()
    {
      File.Delete("JofemarMap_90.txt");
      var connection = new JofemarPDCConnection(0x90, null);
      Assert.Equal(new byte[] { 1, 5 }, connection.Map[15]);
      Assert.Equal(new byte[] { 9, 9 }, connection.Map[99]);

      // Only coil 15 is changed here, so coil 16 keeps its default pair 1, 6 in the next
      // connection.
      connection.UpdateControlMap(15, 2, 0);
      Assert.Equal(new byte[] { 2, 0 }, new JofemarPDCConnection(0x90, null).Map[15]);
      Assert.Equal(new byte[] { 1, 6 }, new JofemarPDCConnection(0x90, null).Map[16]);
      File.Delete("JofemarMap_90.txt");
    }
  }
}
