/*
 * Defines two interfaces for relay boards with the same set of operations: enable, disable,
 * connection check, coil rotation, relay switching, waiting on the drop sensor and the door lock.
 * IAduRam4000 addresses a single 8-pin unit, while IAduRam5000 addresses a 4-pin and an 8-pin
 * pair. Only IAduRam4000 raises events.
 */
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.HardwareComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
  /// <summary>
  /// Both delegates take only the event arguments, with no sender parameter.
  /// </summary>
  public delegate void InRetailStatusChangeDelegate(InRetailEventArgs e);
  public delegate void DoorStatusChangeDelegate(DoorStatusChangeEventArgs e);

  public interface IAduRam4000
  {
    event InRetailStatusChangeDelegate OnInRetailChange;
    event DoorStatusChangeDelegate OnDoorStatusChange;

    /// <summary>
    /// Monitor the in-retail proximity switch
    /// </summary>
    bool MonitorInRetail { get; set; }

    void Disable();

    /// <summary>
    /// Both overloads address the unit, either by serial number or by product ID.
    /// </summary>
    void Enable(string adu8PinSerialNumber);
    void Enable(int iProductId);

    bool IsConnected(string adu8PinSerialNumber);
    bool IsConnected(int iProductId);
    void RotateCoil(string coilNumber);

    void SetAduRelay(int relayNum, bool close);
    bool WaitForDropSensor(int timeout);

    void SetDoorLock(bool lockDoor);
  }

  public interface IAduRam5000
  {
    void Disable();

    void Enable(string adu4PinSerialNumber, string adu8PinSerialNumber);
    void Enable(int adu4ProductId, int adu8ProductId);

    bool IsConnected(string adu4PinSerialNumber, string adu8PinSerialNumber);
    bool IsConnected(int iAdu4ProductId, int iAdu8ProductId);
    void RotateCoil(string coilNumber);

    /// <summary>
    /// aduId selects which of the two units owns relayNum.
    /// </summary>
    void SetAduRelay(int aduId, int relayNum, bool close);
    bool WaitForDropSensor(int timeout);

    void SetDoorLock(bool lockDoor);
  }


}
