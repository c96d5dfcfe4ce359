using System;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.HID.LockInterfaceDevice;

namespace GARVIDEX.TSV.HardwareInterfaces
{
  public enum BinDoorState
  {
    /// <summary>
    /// Indeterminate is 0, so an unset state reads as unknown rather than open or closed.
    /// </summary>
    Indeterminate,
    Open,
    Closed
  }

  public interface IDeliveryBin
  {
    bool IsBlocked();
    /// <summary>
    /// Node is optional. Null is allowed.
    /// </summary>
    void OpenDoor(Node node = null);
    void CloseDoor();

    void AddProduct();
    BinDoorState GetDoorState();
    void Deliver();

    void SetFaultMode();
    void ClearFaultMode();
    bool IsFaulted();
    bool IsBinFull();
  }

  /// <summary>
  /// CookVend is the blocking path. StartCook, WaitCook and CancelCook let a caller drive a cook
  /// step by step.
  /// </summary>
  public interface IOven
  {
    /// <summary>
    /// ProductDropDetected reports a latched sensor, so clear the latch before waiting for a new
    /// product.
    /// </summary>
    void ClearDropSensorLatch();
    bool ProductDropDetected { get; }
    DoorState UpperDoorState { get; }
    DoorState LowerDoorState { get; }
    /// <summary>
    /// Door and wait calls default to a 20-second limit when no value is passed.
    /// </summary>
    bool WaitForProduct(int maxWaitTime = 20);
    void OpenBottomDoor(int timeoutSeconds = 20);
    void CloseBottomDoor(int timeoutSeconds = 20);
    void OpenTopDoor(int timeoutSeconds = 20);
    void CloseTopDoor(int timeoutSeconds = 20);

    void StartCook(int cookTime);
    void CancelCook();
    /// <summary>
    /// Blocking call to cook items and end in the appropriate state.
    /// The lower door will end in the open position if the dropSensor
    /// is clear.  Otherwise the lower door will eventually timeout and
    /// an exception will be thrown.
    /// </summary>
    /// <param name="cookTime"></param>
    /// <param name="coolDownTime"></param>
    /// <exception cref="TimeoutException"></exception>
    /// <exception cref="Exception"></exception>
    void CookVend(int cookTime, int coolDownTime, int machineId, string location,
      System.Action<int /* machineId */, string /* location */> dropProduct,
      Action<int /* machineId */> cancel);
    /// <summary>
    /// Returns whether the cook finished within the given seconds.
    /// </summary>
    bool WaitCook(int seconds);
  }

}
