using System.Collections.Generic;
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
  /// <summary>
  /// Distinct from the same-named delegate in HardwareComponents. Fully qualify it where both
  /// namespaces are imported.
  /// </summary>
  public delegate void JofemarMessageReceived(object sender, JofemarMessageReceivedArgs e);

  /// <summary>
  /// Members run roughly in mapping order from Begin to End. Implicit values change if members are
  /// reordered.
  /// </summary>
  public enum MapStatus
  {
    Begin,
    Checking,
    InvalidTray, ValidTrayChannel, InvalidChannel,
    Vend, Spinning,
    ErrorWillRetry, ErrorFailed, ErrorAbort,
    Map, WriteMap, WriteMapError,
    End
  }

  /// <summary>
  /// The interface also declares an event named MapStatus. Inside it, the name refers to the event,
  /// so the enum must be qualified there.
  /// </summary>
  public delegate void MapStatusDelegate(object source, MapStatusArgs e);
  public delegate void VmsEventDelegate(object source, VmsEventArgs e);

  public interface IVendingMachineInterface
  {
    /// <summary>
    /// Pair with EndMultiVend.
    /// </summary>
    void StartMultiVend();
    /// <summary>
    /// Vend properties are string name/value pairs held per machine. Reset clears those of one
    /// machine.
    /// </summary>
    void ResetVendProperties(int machineId);
    void SetVendProperty(int machineId, string name, string value);

    void VendProduct(int machineId, string location);
    void Deliver(int machineId);
    bool HasInventorySensor(int machineId, string location);
    bool CanVendProduct(int machineId, string location);
    bool CanCook(int machineId);
    bool CheckDropSensor(int machineId, int timeout);
    bool UnmanagedInventory(int machineId);
    string DeviceName(int machineId);

    bool DeliveryBinFull(int machineId);
    IEnumerable<Fault> GetFaults(int machineId);
    bool ClearMachineFaults(int machineId);
    void SetAbandonToStandby(int machineId, int minutes);
    void SetTakenToStandby(int machineId, int seconds);
    void SetDeviceName(string deviceName);
    void SetDropSensorInfo(int machineId, DropSensorInfo dropSensorInfo);
    bool Clean(int machineId);
    void Activate();

    /// <summary>
    /// The timeout is unsigned, so negative values cannot be passed. onBlocked is a callback for
    /// when the sensor is blocked.
    /// </summary>
    bool WaitForUnblockedDropSensor(int machineId, uint timeout, System.Action onBlocked);

    void EndMultiVend();
    void SetLights(int machineId, bool lightOn);
    double CheckTemperature(int machineId);
    /// <summary>
    /// Takes a raw device address byte rather than a machine id like the other members.
    /// </summary>
    void WriteToDisplay(byte deviceAddress, string line1, string line2);

    event JofemarMessageReceived KeyPress;
    void DeviceEnableEventSink(object that, DeviceEnableEventArgs e);

    event VmsEventDelegate VmsEvent;
    event MapStatusDelegate MapStatus;

    void TurnOffPayline();

    // Leave this in, inasmuch as it works for Oven and DeliveryBin currently
    IDeliveryBin GetDeliveryControl(int machineId);

    /// <summary>
    /// Lists the ids that the machineId parameters of this interface expect.
    /// </summary>
    int[] MachineIds();
    IAduRam4000 GetAduRam4000();
    IAduRam5000 GetAduRam5000();

    /// <summary>
    /// Maps a coil name to its numeric coil number.
    /// </summary>
    int CoilToCoilNumber(string coil);

    /// <summary>
    /// Do an elevator mapping procedure
    /// </summary>
    /// <param name="onlyLogicalTray">Only do this logical tray</param>
    void AutoMap(int machineId, int? onlyLogicalTray = null);
    /// <summary>
    /// Return a simple list of the valid logical tray numbers
    /// </summary>
    /// <param name="machineId"></param>
    /// <returns></returns>
    IEnumerable<string> FetchValidTrays(int machineId);


    /// <summary>
    /// Return a collection of all logical locations and channel
    /// numbers.
    /// </summary>
    /// <param name="machineId"></param>
    /// <returns></returns>
    IEnumerable<JofemarCoil> FetchValidCoils(int machineId);
  }
}
