/*
 * Declares Node, an empty class that holds no state or behavior.
 */
namespace GARVIDEX.HID.LockInterfaceDevice
{
  public class Node
  {
  }
}
