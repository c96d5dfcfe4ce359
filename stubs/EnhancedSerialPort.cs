// Stand-in for the outside EnhancedSerialPort: a SerialPort that raises DataReceived.
// .NET's own SerialPort already does, so this adds nothing to it.
namespace System.IO.Ports
{
  public class EnhancedSerialPort : SerialPort
  {
  }
}
