/*
 * Event data whose event type and message are fixed by the constructor. The message is exposed as
 * ExceptionMessage. Channel, CoilNumber and DeviceAddress stay at their defaults unless they are
 * assigned afterward.
 */
using System;
using GARVIDEX.TSV.DatabaseComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
  public class VmsEventArgs : EventArgs
  {
    public VmsEventArgs(VMSEventType eventType, string message)
    {
      EventType = eventType;
      ExceptionMessage = message;
    }

    public VMSEventType EventType { get; }
    public string ExceptionMessage { get; }
    public byte Channel { get; set; }
    public string CoilNumber { get; set; }
    public byte DeviceAddress { get; set; }
  }
}
