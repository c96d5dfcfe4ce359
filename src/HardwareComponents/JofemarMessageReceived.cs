/*
 * Declares the handler type for Jofemar messages: a sender plus JofemarMessageReceivedArgs.
 */
using GARVIDEX.TSV.HardwareInterfaces;

namespace GARVIDEX.TSV.HardwareComponents
{
  public delegate void JofemarMessageReceived(object sender, JofemarMessageReceivedArgs e);
}
