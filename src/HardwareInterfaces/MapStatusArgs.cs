/*
 * MapInfo is a settable set of mapping details: machine version and number, an event type and
 * name, one coil with its tray and channel, and totals of trays and channels mapped. MapStatusArgs
 * pairs a MapStatus with a MapInfo in read-only properties.
 */
using System;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
  public class MapInfo
  {
    public string MachineVersion { get; set; }
    public int MachineNumber { get; set; }
    public VMSEventType EventID { get; set; }
    public string EventName { get; set; }
    public string Coil { get; set; }
    public byte Tray { get; set; }
    public byte Channel { get; set; }
    public int TotalTraysMapped { get; set; }
    public int TotalChannelsMapped { get; set; }
  }

  public class MapStatusArgs : EventArgs
  {
    public MapStatusArgs(MapStatus status, MapInfo info)
    {
      Status = status;
      Info = info;
    }

    public MapStatus Status { get; }
    public MapInfo Info { get; }
  }
}
