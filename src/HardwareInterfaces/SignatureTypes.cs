/*
 * Declares two empty classes and three empty EventArgs subclasses, so each one carries no data
 * beyond its type.
 */
using System;

namespace GARVIDEX.TSV.HardwareInterfaces
{
  public class Fault
  {
  }

  public class DropSensorInfo
  {
  }

  public class DeviceEnableEventArgs : EventArgs
  {
  }

  public class InRetailEventArgs : EventArgs
  {
  }

  public class DoorStatusChangeEventArgs : EventArgs
  {
  }
}
