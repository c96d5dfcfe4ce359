/*
 * Holds one coil's number and tray ID along with the Jofemar device address, tray and channel
 * bytes for it.
 */
namespace GARVIDEX.TSV.HardwareInterfaces
{
  public class JofemarCoil
  {
    public string CoilNumber { get; set; }
    public string TrayID { get; set; }
    public byte DeviceAddress { get; set; }
    public byte JofemarTray { get; set; }
    public byte JofemarChannel { get; set; }
  }
}
