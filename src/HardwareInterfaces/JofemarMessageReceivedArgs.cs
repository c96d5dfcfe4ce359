/*
 * Event data that carries a Jofemar asynchronous event type and its message text, both fixed at
 * construction. Only the three-argument constructor sets Key, so with the other constructor Key
 * stays zero.
 */
using System;
using GARVIDEX.TSV.BusinessLogicComponents;

namespace GARVIDEX.TSV.HardwareInterfaces
{
  public class JofemarMessageReceivedArgs : EventArgs
  {
    public JofemarMessageReceivedArgs(JofemarAsyncEvent asyncEvent, string message)
    {
      AsyncEvent = asyncEvent;
      Message = message;
    }

    public JofemarMessageReceivedArgs(JofemarAsyncEvent asyncEvent, byte key, string message) : this(asyncEvent, message)
    {
      Key = key;
    }

    public JofemarAsyncEvent AsyncEvent { get; }
    public byte Key { get; }
    public string Message { get; }
  }
}
