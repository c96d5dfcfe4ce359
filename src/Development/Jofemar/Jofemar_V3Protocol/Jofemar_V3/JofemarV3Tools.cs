/*
 * Drives a vending controller over a serial line using framed request and reply messages, and
 * turns its replies and unsolicited frames into events. Each public command builds a frame and
 * passes it to SendMessage. SendMessage holds the port lock, fills in the checksum, writes the
 * frame and blocks until the serial receive handler, steered by _reqState, copies the reply into
 * _response and signals _waitResponse. Unsolicited frames are queued and raised as Received on a
 * background dispatcher thread. Vend progress is a second state machine, _dispenseState, which is
 * advanced by status polls in the Yield methods. Map and vend calls read the device's entry in
 * _connections, so OpenConnection must run for that address first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using GARVIDEX.TSV.BusinessLogicComponents;
using GARVIDEX.TSV.DatabaseComponents;
using GARVIDEX.TSV.HardwareInterfaces;
using log4net;
using log4net.Config;
using log4net.Ext.GARVIDEX;

namespace GARVIDEX.TSV.HardwareComponents
{
    /// <summary>
    /// Class that wraps around the simple Jofemar "TOOLS" protocol.
    /// </summary>
    public class JofemarV3Tools
    {
        /// <summary>
        /// Frame delimiters and single-byte replies: requests and packet replies start with STX and
        /// end with ETX, while a plain acknowledgement is one ACK or NAK byte. The receive handler
        /// restarts its buffer on every STX.
        /// </summary>
        const char STX = (char)0x02;
        const char ETX = (char)0x03;
        const char ACK = (char)0x06;
        const char NAK = (char)0x15;

        /// <summary>
        /// Reply wait in milliseconds for most commands. RequestStatus callers pass their own value
        /// instead, such as 2000 in OpenConnection and 250 in ProcessStatus.
        /// </summary>
        const int DefaultRequestTimeout = 1500;
        /// <summary>
        /// Milliseconds used in several roles: the spacing SendMessage checks against the previous
        /// write, the status timeout in WaitTillReady, the pause after SetLight and the sleep
        /// between polls in the Yield loops.
        /// </summary>
        const int MESSAGE_SEND_DELAY = 500;
        /// <summary>
        /// Starting retry budget that AutoMap passes by reference into the per-channel check.
        /// </summary>
        const int MAP_CHANNEL_MAX_RETRIES = 3;

        /// <summary>
        /// Serial link to the controller. SendMessage also locks on this object, so only one
        /// request and reply exchange is on the wire at a time.
        /// </summary>
        readonly EnhancedSerialPort _controlPort;

        MapStatusDelegate _mapStatusEvent;

        /// <summary>
        /// Translates a device status into the event type used for reports. Statuses with no entry
        /// in _mapStatusCode, such as READY or IN_PROCESS, come back as TLS_OTHER_STATUS.
        /// </summary>
        public VMSEventType MapStatusCode(STATUS statusCode)
        {
            return _mapStatusCode.ContainsKey(statusCode) ? _mapStatusCode[statusCode] : VMSEventType.TLS_OTHER_STATUS;
        }

        public string DeviceName { get; set; } = null;

        readonly string _comport;

        /// <summary>
        /// Next write position in _messageBuffer. The receive handler advances it and resets it to
        /// zero on STX, on completion of a reply and after each unsolicited frame.
        /// </summary>
        int _messageIndex;

        /// <summary>
        /// Tick count of the last write. It is set in the constructor and after every send, so even
        /// the first request after construction is paced against it.
        /// </summary>
        long _lastMessageSent;

        readonly IOven _oven;
        /// <summary>
        /// When true, READY during Vending leads to Dropped rather than Idle. The session is then
        /// closed through Deliver, which marks DroppedLast so that the following READY sends
        /// EndMultiDispense.
        /// </summary>
        bool _multiDispense;

        int _cookTime;
        /// <summary>
        /// VendItem vends directly when this is zero or there is no oven. Otherwise it divides this
        /// value by 1000 with integer division before handing it to the oven, so 2500 reaches the
        /// oven as 2.
        /// </summary>
        public int CookTime
        {
            get
            {
                Log.DebugFormat("Getting CookTime {0}", _cookTime);
                return _cookTime;
            }
            set
            {
                Log.DebugFormat("Changing cookTime from {0} to {1}", _cookTime, value);
                _cookTime = value;
            }
        }

        /// <summary>
        /// Passed to the oven by VendItem after the same integer division by 1000 as CookTime. It
        /// is not used when there is no oven or CookTime is zero.
        /// </summary>
        public int CoolDownTime { get; set; }

        /// <summary>
        /// Byte count of the last completed reply in _response, counting the leading STX or the
        /// ACK/NAK byte.
        /// </summary>
        int _responseLength;

        /// <summary>
        /// What the receive handler expects next: nothing (IDLE), a single ACK or NAK, the status
        /// byte that follows the ACK to a status request, or a full STX…ETX packet. SendMessage
        /// arms WAIT_ACK or WAIT_PACKET before writing, and CompleteRequest returns to IDLE.
        /// </summary>
        enum REQ_STATE
        {
            IDLE,
            WAIT_ACK,
            WAIT_STATUS,
            WAIT_PACKET
        }

        REQ_STATE _reqState;
        /// <summary>
        /// Copy of the outgoing frame without the two checksum bytes and ETX. The receive side
        /// reads its Type byte to decide on WAIT_STATUS and to match packet replies to the request.
        /// </summary>
        byte[] _request;

        /// <summary>
        /// Vend progress driven by polled statuses. VendItem and Redeliver enter Vending and Reset
        /// enters Resetting; HandleReady, HandleRemove, HandleVendingFault and Deliver move between
        /// the other states. IsVendComplete, IsDropSensorBlocked and IsDeviceError read it.
        /// </summary>
        enum DispenseState
        {
            Idle,
            Vending,
            Dropped,
            DroppedLast,
            Resetting,
            WaitRemove,
            Error
        }

        DispenseState _dispenseState;
        /// <summary>
        /// Device address of the current vend, set by VendItem together with the tray and channel.
        /// HandleReady and the status reports use these fields, so they always describe the most
        /// recent VendItem call.
        /// </summary>
        byte _vendingDevice;

        /// <summary>
        /// Background thread that raises Received; it is started by StartAsyncMessageDispatcher.
        /// </summary>
        Thread _asyncMessageProcessor;
        public event JofemarMessageReceived Received;

        /// <summary>
        /// Called on the serial receive thread. It only queues the event and wakes the dispatcher,
        /// so Received handlers run on the dispatcher thread rather than on the receive thread.
        /// </summary>
        protected virtual void OnReceived(JofemarMessageReceivedArgs e)
        {
            lock (_eventQueue)
            {
                _eventQueue.Enqueue(e);
            }

            _eventQueued.Set();
        }

        /// <summary>
        /// Request type letters placed at RequestIndex.Type. Packet replies repeat the type at
        /// ResponseIndex.Type, and the Check commands verify it before reading any data.
        /// </summary>
        enum REQUEST : byte
        {
            VEND = (byte)'V',
            STATUS = (byte)'S',
            RESET = (byte)'R',
            LIGHT = (byte)'L',
            PROGRAM = (byte)'P',
            CHECK = (byte)'C',
            DISPLAY = (byte)'D',
            PROGRAM_VOLTAGE = (byte)'G',
            PROGRAM_PRODUCTS_TO_PUSH_OVER = (byte)'O',
            PROGRAM_EXTRACTION_ADJUSTMENT_TIME = (byte)'E',
            MULTIPLE_DISPENSE = (byte)'M',
            REDELIVER = (byte)'N',
        }

        /// <summary>
        /// Settings accepted by Program, sent as the Param1 byte. Each setting has its own value
        /// encoding inside Program.
        /// </summary>
        public enum ProgramSetting : byte
        {
            AbandonToStandby = (byte)'H',
            TakenToStandby = (byte)'F',
        }

        /// <summary>
        /// Byte offsets in an outgoing frame: STX, two '0' filler bytes, address, type and two
        /// parameters. Every frame ends with two checksum slots and ETX that SendMessage fills, so
        /// the first message.Length - 3 bytes are summed.
        /// </summary>
        enum RequestIndex
        {
            Stx = 0,
            Filler1,
            Filler2,
            Addr,
            Type,
            Param1,
            Param2,
        }

        /// <summary>
        /// How SendMessage waits. ACK_NAK_ONLY expects a bare ACK or NAK, plus one status byte for
        /// a status request. PACKET expects a full framed reply.
        /// </summary>
        enum RESPONSE_TYPE
        {
            ACK_NAK_ONLY,
            PACKET
        }

        /// <summary>
        /// Byte offsets in a framed reply. Replies have no filler bytes, so the address sits at
        /// offset 1 and data starts at offset 4, right after Param1.
        /// </summary>
        enum ResponseIndex
        {
            Stx = 0,
            Addr,
            Type,
            Param1,
            Param2,
        }

        /// <summary>
        /// Result of DetectChannel, decoded from the Param2 letter of the reply: 'D' gives UNKNOWN,
        /// 'C' gives CONNECTED and 'A' gives EMPTY.
        /// </summary>
        public enum CHANNEL_STATUS
        {
            UNKNOWN,
            CONNECTED,
            EMPTY
        }

        /// <summary>
        /// Status bytes the device returns after the ACK to a status request, as ASCII digits and
        /// letters. The 0x01 member lies outside that range and is raised locally by
        /// ReportMachineCommsDown when a device does not answer.
        /// </summary>
        public enum STATUS : byte
        {
            READY = (byte)'0',
            IN_PROCESS = (byte)'1',
            INVALID_TRAY_REQUESTED = (byte)'2',
            INVALID_CHANNEL_REQUESTED = (byte)'3',
            EMPTY_CHANNEL = (byte)'4',
            FAULT_IN_ELEVATOR_MOTOR = (byte)'5',
            FAULT_IN_ELEVATOR_BELT = (byte)'6',
            FAULT_IN_PHOTOTRANSISTORS = (byte)'7',
            NO_CHANNEL_DETECTED = (byte)'8',
            FAULT_IN_PRODUCT_DETECTOR = (byte)'9',
            FAULT_IN_485_BUS = (byte)'A',
            PRODUCT_UNDER_ELEVATOR_ALARM = (byte)'B',
            ERROR_ELEVATOR_APPROACHING_POSITION = (byte)'C',
            FAULT_IN_KEYBOARD = (byte)'D',
            EEPROM_WRITING_ERROR = (byte)'E',
            TEMP_CONTROL_COMM_FAULT = (byte)'F',
            THERMOMETER_DISCONNECTED = (byte)'G',
            THERMOMETER_PROGRAMMING_LOST = (byte)'H',
            THERMOMETER_FAULTY = (byte)'I',
            CHANNEL_POWER_CONSUMPTION_DETECTOR_FAULTY = (byte)'J',
            ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY = (byte)'K',
            ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION = (byte)'L',
            ELEVATOR_INTERIOR_BLOCKED = (byte)'M',
            ERROR_IN_TESTER_OF_PRODUCT_DETECTOR = (byte)'N',
            WAITING_FOR_PRODUCT_REMOVAL = (byte)'O',
            PRODUCT_EXPIRED_DUE_TO_TEMPERATURE = (byte)'P',
            AUTOMATIC_DOOR_FAULTY = (byte)'Q',

            GARVIDEX_COMMUNICATION_DOWN = (byte)0x01
        };

        /// <summary>
        /// Status-to-event table shared by MapStatusCode and OnVmsEvent. Statuses without an entry
        /// are reported as TLS_OTHER_STATUS.
        /// </summary>
        readonly Dictionary<STATUS, VMSEventType> _mapStatusCode = new Dictionary<STATUS, VMSEventType>
            {
                { STATUS.INVALID_TRAY_REQUESTED, VMSEventType.TLS_INVALID_TRAY_REQUESTED },
                { STATUS.INVALID_CHANNEL_REQUESTED, VMSEventType.TLS_INVALID_CHANNEL_REQUESTED },
                { STATUS.EMPTY_CHANNEL, VMSEventType.TLS_EMPTY_CHANNEL },
                { STATUS.FAULT_IN_ELEVATOR_MOTOR, VMSEventType.TLS_FAULT_IN_ELEVATOR_MOTOR },
                { STATUS.FAULT_IN_ELEVATOR_BELT, VMSEventType.TLS_FAULT_IN_ELEVATOR_BELT },
                { STATUS.FAULT_IN_PHOTOTRANSISTORS, VMSEventType.TLS_FAULT_IN_PHOTOTRANSISTORS },
                { STATUS.NO_CHANNEL_DETECTED, VMSEventType.TLS_NO_CHANNEL_DETECTED },
                { STATUS.FAULT_IN_PRODUCT_DETECTOR, VMSEventType.TLS_FAULT_IN_PRODUCT_DETECTOR },
                { STATUS.PRODUCT_UNDER_ELEVATOR_ALARM, VMSEventType.TLS_PRODUCT_UNDER_ELEVATOR_ALARM },
                { STATUS.ERROR_ELEVATOR_APPROACHING_POSITION, VMSEventType.TLS_ERROR_ELEVATOR_APPROACHING_POSITION },
                { STATUS.ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY, VMSEventType.TLS_ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY },
                { STATUS.ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION, VMSEventType.TLS_ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION },
                { STATUS.ELEVATOR_INTERIOR_BLOCKED, VMSEventType.TLS_ELEVATOR_INTERIOR_BLOCKED },
                { STATUS.ERROR_IN_TESTER_OF_PRODUCT_DETECTOR, VMSEventType.TLS_ERROR_IN_TESTER_OF_PRODUCT_DETECTOR },
                { STATUS.AUTOMATIC_DOOR_FAULTY, VMSEventType.TLS_AUTOMATIC_DOOR_FAULTY },
                {STATUS.GARVIDEX_COMMUNICATION_DOWN,VMSEventType.CM_UNRESPONSIVE}
            };


        protected readonly IAVTLog Log = GARVIDEXLogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        readonly object _protectMapStatusEvent = new object();

        /// <summary>
        /// Per-device connection holding the coil map, keyed by bus address and filled by
        /// OpenConnection. Map and vend methods called on an address that was never opened fail at
        /// the dictionary lookup.
        /// </summary>
        readonly Dictionary<byte, JofemarPDCConnection> _connections = new Dictionary<byte, JofemarPDCConnection>();
        /// <summary>
        /// Receive buffer filled byte by byte on the serial thread, which also locks on it. Its
        /// contents move to _response when a reply completes.
        /// </summary>
        readonly byte[] _messageBuffer = new byte[128];

        readonly byte[] _pendingConnections = new byte[] { 0xff, 0xff };
        /// <summary>
        /// Signalled by CompleteRequest and waited on by SendMessage. Because it resets
        /// automatically, one reply releases one waiting send.
        /// </summary>
        readonly AutoResetEvent _waitResponse = new AutoResetEvent(false);
        /// <summary>
        /// Last completed reply, valid for _responseLength bytes and overwritten by the next
        /// exchange.
        /// </summary>
        readonly byte[] _response = new byte[128];
        /// <summary>
        /// Unsolicited events waiting for the dispatcher thread, guarded by locking the queue
        /// itself.
        /// </summary>
        readonly Queue<JofemarMessageReceivedArgs> _eventQueue = new Queue<JofemarMessageReceivedArgs>();
        /// <summary>
        /// Set once per queued event. Several Set calls before a wake-up merge into one, but the
        /// dispatcher drains the whole queue on each wake, so no event is lost.
        /// </summary>
        readonly AutoResetEvent _eventQueued = new AutoResetEvent(false);
        readonly object _protectVmsEvent = new object();

        /// <summary>
        /// Backing delegate for VmsErrorEvents, changed only while _protectVmsEvent is held.
        /// </summary>
        VmsEventDelegate _vmsErrorEvents;
        /// <summary>
        /// Full coil number passed to VendItem, before the modulo 100, used to build coil numbers
        /// in status reports.
        /// </summary>
        int _vendingCoil;
        byte _vendingTray;
        byte _vendingChannel;
        /// <summary>
        /// Firmware version per device address, or "UNDETERMINED" when OpenConnection could not
        /// read it.
        /// </summary>
        readonly Dictionary<int, string> _programVersion = new Dictionary<int, string>();

        /// <summary>
        /// Opens the port at 9600 baud with 8 data bits, one stop bit and no parity, opens both
        /// oven doors when an oven is given and starts the dispatcher. Any exception is logged and
        /// swallowed. The object can therefore exist with a closed port, and with no dispatcher
        /// thread if the failure came earlier.
        /// </summary>
        public JofemarV3Tools(string comPort, IOven oven = null)
        {
            _oven = oven;
            _comport = comPort;
            // Loads log4net settings from the application configuration before anything is logged.
            XmlConfigurator.Configure();
            try
            {
                _controlPort = new EnhancedSerialPort
                {
                    PortName = _comport,
                    BaudRate = 9600,
                    DataBits = 8,
                    StopBits = StopBits.One,
                    Parity = Parity.None,
                    Encoding = Encoding.Latin1
                };
                // Subscribed before Open, so the handler is in place as soon as data can arrive.
                _controlPort.DataReceived += ControlPort_DataReceived;
                if (!_controlPort.IsOpen)
                    _controlPort.Open();
                _lastMessageSent = DateTime.Now.Ticks;
                if (_oven != null)
                {
                    _oven.OpenTopDoor(20);
                    _oven.OpenBottomDoor(20);
                }
                StartAsyncMessageDispatcher();
            }
            catch (Exception ex)
            {
                Log.Error("Caught Exception in ::JofemarV3Tools():", ex);
            }
        }

        void StartAsyncMessageDispatcher()
        {
            // The loop waits for a signal, then drains the whole queue under its lock, delivering
            // events in the order they were queued. Handlers run while the lock is held, so
            // OnReceived on the receive thread waits until the current batch of handlers returns.
            var dispatcher = new ThreadStart(() =>
            {
                while (true)
                {
                    _eventQueued.WaitOne();
                    lock (_eventQueue)
                    {
                        while (_eventQueue.Any())
                        {
                            JofemarMessageReceivedArgs args = _eventQueue.Dequeue();
                            Received?.Invoke(this, args);
                        }
                    }
                }
            });
            // Marked as a background thread so it does not keep the process alive. The loop has no
            // exit, so the thread lasts as long as the process.
            _asyncMessageProcessor = new Thread(dispatcher) { IsBackground = true };
            _asyncMessageProcessor.TrySetApartmentState(ApartmentState.STA);
            _asyncMessageProcessor.Start();
        }

        /// <summary>
        /// Probes the device with up to three status requests of 2000 ms each, and the first answer
        /// turns the light on. Only timeouts are retried, so a protocol error escapes. If no
        /// attempt answers, a comms-down event is raised, but the connection entry and version are
        /// still recorded so later calls find the address.
        /// </summary>
        public void OpenConnection(byte deviceAddress, string platformName = null)
        {
            // With a closed port nothing is registered for the address, and later lookups for it
            // fail.
            if (!_controlPort.IsOpen)
                return;

            Log.Debug("Com port " + _controlPort.PortName + " opened. Initiating connection to [" + deviceAddress + "]");
            bool connected = false;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    RequestStatus(deviceAddress, 2000);
                    connected = true;
                    // SetLight waits for readiness itself and swallows its own failures, so a
                    // failure to switch the light cannot make the connection fail.
                    Thread.Sleep(200);
                    SetLight(deviceAddress, true);
                    break;
                }
                catch (TimeoutException)
                {
                    Log.InfoFormat("No device ${0:X2} appears to be connected, checking again...", deviceAddress);
                }
            }

            if (!connected)
            {
                Log.ErrorFormat("Communication with Jofemar TOOLS device 0x{0:x} is DOWN.", deviceAddress);
                ReportMachineCommsDown(deviceAddress);
            }

            // Replaces any earlier connection object for this address.
            _connections[deviceAddress] = new JofemarPDCConnection(deviceAddress, platformName);
            string version = "UNDETERMINED";
            try
            {
                // A failed version read is logged and leaves "UNDETERMINED" stored for the
                // address.
                version = ReadVersion(deviceAddress);
            }
            catch (Exception ex)
            {
                Log.ErrorFormat(string.Format("Failed to read Jofemar version Device 0x{0:x}", deviceAddress), ex);
            }
            _programVersion[deviceAddress] = version;
        }

        /// <summary>
        /// Raises the comms-down status as a VMS event with the port name and address in the
        /// message, for example "No comms COM3 $81".
        /// </summary>
        void ReportMachineCommsDown(byte deviceAddress)
        {
            OnVmsEvent(deviceAddress, STATUS.GARVIDEX_COMMUNICATION_DOWN, string.Format("No comms {0} ${1:X2}", _controlPort.PortName, deviceAddress));
        }

        /// <summary>
        /// Unhooks the receive handler before closing and ignores any exception, so closing a port
        /// that is already closed does not throw. The dispatcher thread keeps running.
        /// </summary>
        public void CloseConnection()
        {
            try
            {
                _controlPort.DataReceived -= ControlPort_DataReceived;
                _controlPort.Close();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Throws KeyNotFoundException for an address that OpenConnection never handled.
        /// </summary>
        public string GetProgramVersion(int deviceAddress)
        {
            return _programVersion[deviceAddress];
        }

        /// <summary>
        /// Handlers are added and removed under _protectVmsEvent. OnVmsEvent calls them
        /// synchronously on the thread that polled the status and swallows their exceptions.
        /// </summary>
        public event VmsEventDelegate VmsErrorEvents
        {
            add
            {
                lock (_protectVmsEvent)
                {
                    _vmsErrorEvents += value;
                }
            }
            remove
            {
                lock (_protectVmsEvent)
                {
                    _vmsErrorEvents -= value;
                }
            }
        }

        /// <summary>
        /// Turns a coil into a machine-wide number: the coil's last two digits plus 100 for each
        /// address step above 0x81. For address 0x82 and coil 237, 237 % 100 = 37 and (0x82 - 0x81)
        /// * 100 + 37 gives "137".
        /// </summary>
        string LocalCoil2CoilNumber(byte deviceAddress, int coilNumber)
        {
            coilNumber %= 100;
            return ((deviceAddress - 0x81) * 100 + coilNumber).ToString();
        }

        /// <summary>
        /// Reads the delegate once into a local, so the null check and the call see the same
        /// delegate. Channel and coil come from the last VendItem, not from the status, and the
        /// message defaults to the status name.
        /// </summary>
        void OnVmsEvent(byte deviceAddress, STATUS errorStatus, string message = null)
        {
            VmsEventDelegate handler = _vmsErrorEvents;
            if (handler == null)
                return;

            try
            {
                var args = new VmsEventArgs(
                    _mapStatusCode.ContainsKey(errorStatus) ? _mapStatusCode[errorStatus] : VMSEventType.TLS_OTHER_STATUS,
                    message ?? errorStatus.ToString())
                {
                    Channel = _vendingChannel,
                    CoilNumber = LocalCoil2CoilNumber(deviceAddress, _vendingCoil),
                    DeviceAddress = deviceAddress
                };
                handler(this, args);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the [tray, channel] pair stored for a local coil index. An index at or past the
        /// map length gives a new array of two zeros instead of throwing.
        /// </summary>
        public byte[] ReadMap(byte deviceAddress, int coil)
        {
            if (coil >= _connections[deviceAddress].Map.GetLength(0))
                return new byte[2];
            return _connections[deviceAddress].Map[coil];
        }

        /// <summary>
        /// Builds a display frame: six header bytes, then two 16-byte lines pre-filled with spaces
        /// at offsets 6 and 22, then the checksum slots and ETX. Text shorter than 16 characters
        /// leaves the remaining spaces in place.
        /// </summary>
        public void WriteToDisplay(byte deviceAddress, string line1, string line2)
        {
            byte[] message =
            {
                (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.DISPLAY, 0,
                0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
                0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
                0, 0, (byte)ETX
            };
            message[(int)RequestIndex.Addr] = deviceAddress;
            message[(int)RequestIndex.Param1] = 0xff;

            byte[] line1Bytes = StrToByteArray(line1);
            for (int i = 0; i < line1Bytes.GetLength(0); i++)
                message[i + 6] = line1Bytes[i];

            byte[] line2Bytes = StrToByteArray(line2);
            for (int i = 0; i < line2Bytes.GetLength(0); i++)
                message[i + 22] = line2Bytes[i];

            Log.Info("Sending WriteToDisplay message");
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        /// <summary>
        /// ASCII encoding turns each character outside 0-127 into '?'.
        /// </summary>
        byte[] StrToByteArray(string str)
        {
            return Encoding.ASCII.GetBytes(str);
        }

        /// <summary>
        /// Sends a status request as an ACK/NAK exchange. The receive handler keeps the byte after
        /// the ACK, so _response[1] is the status letter, for example '0' for READY. Throws
        /// TimeoutException when nothing arrives within msecTimeout.
        /// </summary>
        public byte RequestStatus(byte deviceAddress, int msecTimeout)
        {
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.STATUS, 0xff, 0xff, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            Log.DebugFormat("Sending RequestStatus message (deviceAddress: {0}, msecTimeout: {1}", deviceAddress, msecTimeout);
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, msecTimeout);
            return _response[1];
        }

        /// <summary>
        /// Delegates to the connection's map, so the address must have been opened first.
        /// </summary>
        public void UpdateControlMap(byte deviceAddress, int index, byte tray, byte channel)
        {
            _connections[deviceAddress].UpdateControlMap(index, tray, channel);
        }

        /// <summary>
        /// Channel and voltage go unchanged into Param1 and Param2, with no range check.
        /// </summary>
        public void SetMotorVoltage(byte deviceAddress, byte channelNo, byte voltage)
        {
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.PROGRAM_VOLTAGE, 0, 0, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            message[(int)RequestIndex.Param1] = channelNo;
            message[(int)RequestIndex.Param2] = voltage;
            Log.Info("Sending SetMotorVoltage message");
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        bool IsReady(STATUS status)
        {
            switch (status)
            {
                case STATUS.READY:
                case STATUS.FAULT_IN_485_BUS:
                case STATUS.PRODUCT_EXPIRED_DUE_TO_TEMPERATURE:
                case STATUS.FAULT_IN_PRODUCT_DETECTOR:
                case STATUS.THERMOMETER_DISCONNECTED:
                case STATUS.WAITING_FOR_PRODUCT_REMOVAL:
                case STATUS.INVALID_CHANNEL_REQUESTED:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Polls the status with a 500 ms timeout until the device reports anything other than
        /// IN_PROCESS, so fault statuses also count as ready here. Timeouts just poll again until
        /// the deadline. Protocol violations are tolerated three times: retries counts down 3, 2,
        /// 1, 0, and the fourth violation rethrows.
        /// </summary>
        void WaitTillReady(byte deviceAddress, int timeout)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
            int retries = 3;
            while (DateTime.Now < deadline)
            {
                try
                {
                    byte status = RequestStatus(deviceAddress, MESSAGE_SEND_DELAY);
                    if (status == (byte)STATUS.IN_PROCESS)
                    {
                        Log.Debug("IN_PROCESS, continuing to WaitTillReady");
                        // Pause between polls while the device reports IN_PROCESS; SendMessage
                        // adds its own pacing on top.
                        Thread.Sleep(100);
                        continue;
                    }
                    Log.Info("Ready for command");
                    return;
                }
                catch (ProtocolViolationException ex)
                {
                    Log.Error("Error, protocol violation", ex);
                    if (retries-- <= 0)
                        throw;
                    Log.Error("Retry status request...");
                }
                catch (TimeoutException)
                {
                    Log.Debug("Timeout waiting for status... may be busy");
                }
            }
            // With a silent device and a 5000 ms deadline, each attempt waits about 500 ms for a
            // reply, so roughly ten status requests go out before this is thrown.
            throw new TimeoutException("Timed out waiting for machine to become responsive");
        }

        /// <summary>
        /// Waits up to a minute for the device, sends the reset, then polls status until
        /// HandleReady moves Resetting to Idle or another minute passes. It returns in both cases
        /// without saying which happened.
        /// </summary>
        public void Reset(byte deviceAddress)
        {
            WaitTillReady(deviceAddress, 60000);
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.RESET, 0xff, 0xff, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            Log.InfoFormat("Sending Reset message to device {0:X2}", deviceAddress);
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
            DispenseTransition(DispenseState.Resetting);
            YieldTillIdleOrTimeout(deviceAddress, 60000);
        }

        /// <summary>
        /// Turns multi-dispense on and sets Vending before sending, so any status poll after the
        /// send treats the next READY as a drop. It does not wait for completion; callers poll with
        /// the Yield methods.
        /// </summary>
        public void Redeliver(byte deviceAddress)
        {
            WaitTillReady(deviceAddress, 60000);
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.REDELIVER, 0xff, 0xff, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            Log.InfoFormat("Sending Redeliver message to device {0:X2}", deviceAddress);
            _multiDispense = true;
            DispenseTransition(DispenseState.Vending);
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        /// <summary>
        /// Encodes the value for each setting. AbandonToStandby takes minutes as value - 1 + 0x81,
        /// so 5 gives 0x85. TakenToStandby takes seconds as value - 15 + 0x8F, so 15 gives 0x8F and
        /// 30 gives 0x9E. The byte cast wraps values outside the range without raising an error.
        /// </summary>
        public void Program(byte deviceAddress, ProgramSetting setting, int value)
        {
            WaitTillReady(deviceAddress, 60000);
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.PROGRAM, (byte)setting, 0x80, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            byte programValue;
            switch (setting)
            {
                case ProgramSetting.AbandonToStandby:
                    programValue = (byte)(value - 1 + 0x81);
                    message[(int)RequestIndex.Param2] = programValue;
                    Log.InfoFormat("Programming setting '{0}' to ${1:X2} [{2} minutes]", setting, programValue, value);
                    break;
                case ProgramSetting.TakenToStandby:
                    programValue = (byte)(value - 15 + 0x8F);
                    message[(int)RequestIndex.Param2] = programValue;
                    Log.InfoFormat("Programming setting '{0}' to ${1:X2} [{2} seconds]", setting, programValue, value);
                    break;
                default:
                    // Reached only for a value outside the declared settings, and only after the
                    // wait for readiness has already run.
                    throw new ArgumentOutOfRangeException("setting");
            }
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        /// <summary>
        /// Sends the PROGRAM type with setting letter 'T' and 0x80 as fixed parameters, without
        /// first waiting for the device to be ready.
        /// </summary>
        public void CutChiller(byte deviceAddress)
        {
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.PROGRAM, (byte)'T', 0x80, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            Log.Info("Sending CutChiller message");
            SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
        }

        /// <summary>
        /// Requests a Check packet with letter 't' and parses the five ASCII characters after
        /// Param1 as a number in the current culture. A reply with the wrong type or letter raises
        /// ProtocolViolationException.
        /// </summary>
        public double ReadTemp(byte deviceAddress)
        {
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.CHECK, (byte)'t', 0xff, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            Log.Info("Sending ReadTemp message");
            SendMessage(message, RESPONSE_TYPE.PACKET, DefaultRequestTimeout);
            if (_responseLength < 4 || _response[(int)ResponseIndex.Type] != (byte)REQUEST.CHECK || _response[(int)ResponseIndex.Param1] != (byte)'t')
            {
                string error = "Unexpected response to Check Temp" + BitConverter.ToString(_response, 0, _responseLength);
                throw new ProtocolViolationException(error);
            }
            // For data bytes "-05.3" this returns -5.3 under a culture that uses '.' as its
            // decimal separator. Text the parser rejects throws FormatException.
            return double.Parse(Encoding.ASCII.GetString(_response, 4, 5));
        }

        /// <summary>
        /// Same Check exchange with letter 'P'. The eight characters after Param1 are the version,
        /// with trailing padding trimmed.
        /// </summary>
        public string ReadVersion(byte deviceAddress)
        {
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.CHECK, (byte)'P', 0xff, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            Log.Info("Sending Check Program Version");
            SendMessage(message, RESPONSE_TYPE.PACKET, DefaultRequestTimeout);
            if (_responseLength < 4 || _response[(int)ResponseIndex.Type] != (byte)REQUEST.CHECK || _response[(int)ResponseIndex.Param1] != (byte)'P')
            {
                string error = "Unexpected response to Check Program Version" + BitConverter.ToString(_response, 0, _responseLength);
                throw new ProtocolViolationException(error);
            }
            return Encoding.ASCII.GetString(_response, 4, 8).TrimEnd();
        }

        /// <summary>
        /// Channel presence check with Param1 'C' and the channel code in Param2. The Param2 letter
        /// of the reply decides the result, and any other letter throws ProtocolViolationException.
        /// </summary>
        public CHANNEL_STATUS DetectChannel(byte deviceAddress, byte channel)
        {
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.CHECK, (byte)'C', 0, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            message[(int)RequestIndex.Param2] = channel;
            Log.InfoFormat("Sending detect channel device = ${0:X2} channel = {1}", deviceAddress, channel);
            SendMessage(message, RESPONSE_TYPE.PACKET, DefaultRequestTimeout);
            if (_responseLength < 4 || _response[(int)ResponseIndex.Type] != (byte)REQUEST.CHECK || _response[(int)ResponseIndex.Param1] != (byte)'C')
            {
                string error = "Unexpected response to Check Channel Presence" + BitConverter.ToString(_response, 0, _responseLength);
                throw new ProtocolViolationException(error);
            }

            byte channelStatus = _response[(int)ResponseIndex.Param2];
            switch (channelStatus)
            {
                case (byte)'D':
                    return CHANNEL_STATUS.UNKNOWN;
                case (byte)'C':
                    return CHANNEL_STATUS.CONNECTED;
                case (byte)'A':
                    return CHANNEL_STATUS.EMPTY;
                default:
                    throw new ProtocolViolationException("Unknown channel status = " + (char)channelStatus);
            }
        }

        /// <summary>
        /// This is an iterator, so the request goes out only when enumeration starts and again on
        /// every new enumeration. It yields reply characters from offset 4 up to the last three
        /// bytes and stops at the first '0'; a 10-byte reply gives offsets 4 to 6. Another exchange
        /// between MoveNext calls changes what it reads.
        /// </summary>
        public IEnumerable<char> ReadFaultCodes(byte deviceAddress)
        {
            byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.CHECK, (byte)'S', 0xff, 0, 0, (byte)ETX };
            message[(int)RequestIndex.Addr] = deviceAddress;
            Log.InfoFormat("Sending Check: ReadFaultCodes device=${0:X2}", deviceAddress);
            SendMessage(message, RESPONSE_TYPE.PACKET, DefaultRequestTimeout);
            if (_responseLength < 4 || _response[(int)ResponseIndex.Type] != (byte)REQUEST.CHECK || _response[(int)ResponseIndex.Param1] != (byte)'S')
            {
                string error = "Unexpected response to Check fault codes" + BitConverter.ToString(_response, 0, _responseLength);
                throw new ProtocolViolationException(error);
            }

            for (int i = 4; i < _responseLength - 3; i++)
            {
                if (_response[i] == (byte)'0')
                    yield break;
                yield return (char)_response[i];
            }
        }

        /// <summary>
        /// Skips the command when the device does not become ready within 15 s, and logs rather
        /// than throws when the send fails. Param1 0x81 switches the light on and 0x80 switches it
        /// off. The pause at the end delays the caller's next message.
        /// </summary>
        public void SetLight(byte deviceAddress, bool lightOn)
        {
            try
            {
                WaitTillReady(deviceAddress, 15000);
            }
            catch (Exception ex)
            {
                Log.Info("Failed waiting for machine to become responsive. Can't turn on light", ex);
                return;
            }

            try
            {
                byte[] message = { (byte)STX, (byte)'0', (byte)'0', 0, (byte)REQUEST.LIGHT, 0, 0xff, 0, 0, (byte)ETX };
                message[(int)RequestIndex.Addr] = deviceAddress;
                message[(int)RequestIndex.Param1] = lightOn ? (byte)0x81 : (byte)0x80;
                Log.Info("Sending SetLight message");
                SendMessage(message, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
            }
            catch (Exception ex)
            {
                Log.Error("Failed to set the light", ex);
            }
            Thread.Sleep(MESSAGE_SEND_DELAY);
        }

        /// <summary>
        /// Subscriptions change while _protectMapStatusEvent is held. AutoMap raises the event
        /// synchronously on the calling thread through OnMapEvent.
        /// </summary>
        public event MapStatusDelegate MapStatus
        {
            add
            {
                lock (_protectMapStatusEvent)
                {
                    _mapStatusEvent += value;
                }
            }
            remove
            {
                lock (_protectMapStatusEvent)
                {
                    _mapStatusEvent -= value;
                }
            }
        }

        /// <summary>
        /// Handler exceptions are logged and swallowed, so a failing subscriber cannot abort a map
        /// run.
        /// </summary>
        void OnMapEvent(HardwareInterfaces.MapStatus mapStatus, MapInfo mapInfo)
        {
            if (_mapStatusEvent == null)
                return;

            var args = new MapStatusArgs(mapStatus, mapInfo);
            try
            {
                _mapStatusEvent(this, args);
            }
            catch (Exception ex)
            {
                Log.Error("Ignoring exception thrown in mapeventstatus handler", ex);
            }
        }

        /// <summary>
        /// Finds the physical tray behind a logical tray through the map entry of that tray's first
        /// coil, tray*10+1; logical tray 3 reads Map[31][0]. A null tray gives null.
        /// </summary>
        public byte? PhysicalTray(byte deviceAddress, byte? logicalTray)
        {
            if (!logicalTray.HasValue)
                return null;
            return _connections[deviceAddress].Map[logicalTray.Value * 10 + 1][0];
        }

        /// <summary>
        /// AutoMap stores 20 as both tray and channel for coils it could not assign, so this test
        /// filters those entries out.
        /// </summary>
        bool ValidJofemarTray(int jofemarTrayNumber)
        {
            return jofemarTrayNumber < 20;
        }

        /// <summary>
        /// Lists mapped coils by local coil number with their channel. The loop starts at 1 because
        /// AutoMap never fills index 0.
        /// </summary>
        public IDictionary<string, string> FetchValidCoils(byte deviceAddress)
        {
            Log.InfoFormat("::FetchValidCoils(deviceAddress = 0x{0:x}", deviceAddress);
            var coils = new Dictionary<string, string>();
            byte[][] map = _connections[deviceAddress].Map;
            int length = map.GetLength(0);
            Log.Debug("tray length:(" + length + ")");
            for (int coil = 1; coil < length; coil++)
            {
                // The logical tray is the tens digit of the coil: coil 37 gives "3". Here it only
                // appears in the log.
                string trayId = (coil / 10).ToString();
                byte jofemarTray = map[coil][0];
                byte jofemarChannel = map[coil][1];
                if (!ValidJofemarTray(jofemarTray))
                    continue;
                Log.Debug("Current Tray:" + trayId + "->Add coil " + coil + " and channel " + jofemarChannel + " to dictionary");
                coils.Add(coil.ToString(), jofemarChannel.ToString());
            }
            return coils;
        }

        /// <summary>
        /// Deferred version of FetchValidCoils: the map is read as the caller enumerates. Coil
        /// numbers get the device offset from LocalCoil2CoilNumber, so coil 37 on address 0x82
        /// becomes "137".
        /// </summary>
        public IEnumerable<JofemarCoil> FetchCoils(byte deviceAddress)
        {
            Log.InfoFormat("::FetchCoils(deviceAddress = 0x{0:x}", deviceAddress);
            byte[][] map = _connections[deviceAddress].Map;
            int length = map.GetLength(0);
            Log.Debug("tray length:(" + length + ")");
            for (int coil = 1; coil < length; coil++)
            {
                string trayId = (coil / 10).ToString();
                byte jofemarTray = map[coil][0];
                byte jofemarChannel = map[coil][1];
                if (!ValidJofemarTray(jofemarTray))
                    continue;
                Log.Debug("Current Tray:" + trayId + "->Add coil " + coil + " and channel " + jofemarChannel + " to dictionary");
                yield return new JofemarCoil
                {
                    CoilNumber = LocalCoil2CoilNumber(deviceAddress, coil),
                    TrayID = trayId,
                    DeviceAddress = deviceAddress,
                    JofemarChannel = jofemarChannel,
                    JofemarTray = jofemarTray
                };
            }
        }

        /// <summary>
        /// Distinct logical trays holding at least one mapped coil. Coils are scanned upward, so
        /// the trays come out in ascending order.
        /// </summary>
        public IEnumerable<string> FetchValidTrays(byte deviceAddress)
        {
            Log.InfoFormat("::FetchValidTrays(deviceAddress = 0x{0:x}", deviceAddress);
            var trays = new List<string>();
            byte[][] map = _connections[deviceAddress].Map;
            int length = map.GetLength(0);
            Log.Debug("Coils in map:(" + length + ")");
            for (int coil = 1; coil < length; coil++)
            {
                string trayId = (coil / 10).ToString();
                byte jofemarTray = map[coil][0];
                if (!ValidJofemarTray(jofemarTray) || trays.Contains(trayId))
                    continue;
                Log.Debug("idx:" + coil + " jofemartray:" + map[coil][0] + " motor:" + map[coil][1] + ")");
                Log.Debug("Add Tray:floor(" + coil + "/10)=(" + trayId + ") to list");
                trays.Add(trayId);
            }
            return trays;
        }

        /// <summary>
        /// Rebuilds the coil map by probing channels. A null or -1 tray scans physical trays 1 to
        /// 12 and rewrites the whole map. Any other value scans only the physical tray currently
        /// mapped to that logical tray and rewrites its ten coils. Subscribers see Begin,
        /// per-channel Checking and result events, a Map event per assigned coil, then WriteMap or
        /// WriteMapError, then End.
        /// </summary>
        public void AutoMap(byte deviceAddress, int? logicalTray = null)
        {
            byte? tray = logicalTray.HasValue && logicalTray.Value != -1 ? (byte?)logicalTray.Value : null;

            Log.InfoFormat("::Automap(deviceAddress = 0x{0:X2})", deviceAddress);
            var detectedTrays = new List<List<BusinessLogicComponents.Tuple<byte, byte>>>();
            // MachineNumber is the address minus 0x81, so address 0x81 is machine 0.
            var info = new MapInfo { MachineVersion = _programVersion[deviceAddress], MachineNumber = deviceAddress - 0x81 };
            OnMapEvent(HardwareInterfaces.MapStatus.Begin, info);

            int traysMapped = 0;
            int channelsMapped = 0;
            byte? physicalTray = PhysicalTray(deviceAddress, tray);
            // When a physical tray was resolved, both bounds equal that tray; otherwise trays 1 to
            // 12 are probed.
            for (byte jofemarTray = physicalTray ?? 1; jofemarTray <= (physicalTray ?? 12); jofemarTray++)
            {
                var detectedChannels = new List<BusinessLogicComponents.Tuple<byte, byte>>();
                bool skipTray = false;
                // CheckChannel returns true or throws, so the do-while below runs once per
                // channel, skipTray stays false and the retry counter is passed through unchanged.
                int retryCount = MAP_CHANNEL_MAX_RETRIES;
                for (byte channel = 0; !skipTray && channel < 10; channel++)
                {
                    bool channelChecked;
                    do
                    {
                        info.EventID = default(VMSEventType);
                        info.EventName = "";
                        info.Coil = "";
                        info.Tray = jofemarTray;
                        info.Channel = channel;
                        Log.InfoFormat("Automap checking TRAY={0} CHANNEL={1}", jofemarTray, channel);
                        OnMapEvent(HardwareInterfaces.MapStatus.Checking, info);
                        channelChecked = CheckChannel(deviceAddress, jofemarTray, channel, detectedChannels, ref skipTray, ref retryCount);
                    } while (!channelChecked);
                }

                if (detectedChannels.Count == 0)
                    continue;

                // Each tray goes in at the front, so detectedTrays ends up in descending physical
                // order: detecting trays 2, 5 and 9 gives [9, 5, 2].
                detectedTrays.Insert(0, detectedChannels);
                traysMapped++;
                channelsMapped += detectedChannels.Count;
            }

            // Single-tray mode edits the existing map in place; full mode starts from an empty
            // 100-entry map.
            byte[][] map = tray.HasValue ? _connections[deviceAddress].Map : new byte[100][];
            info = new MapInfo { MachineVersion = _programVersion[deviceAddress], MachineNumber = deviceAddress - 0x81 };
            // The coil's tens digit is the logical tray and its units digit the position. In full
            // mode logical tray k takes detectedTrays[k-1], so with [9, 5, 2] coils 11-19 use tray
            // 9, 21-29 use tray 5 and 31-39 use tray 2. Position p takes the p-th detected
            // channel.
            for (int coil = 1; coil < 100; coil++)
            {
                int coilTray = coil / 10;
                int coilChannel = coil % 10;
                List<BusinessLogicComponents.Tuple<byte, byte>> channels = null;
                if (tray.HasValue)
                {
                    if (tray.Value != coilTray)
                        continue;
                    // Only one tray was scanned, so its channel list is the first and only entry.
                    // If nothing was found it is null, and every coil of that tray is blanked.
                    channels = detectedTrays.FirstOrDefault();
                }
                else if (coilTray > 0 && coilTray <= detectedTrays.Count)
                {
                    channels = detectedTrays[coilTray - 1];
                }

                // Positions run from 1 to 9, so when all ten channels 0-9 are detected the last
                // one gets no coil. Position 0, tray 0 and positions past the detected count all
                // fall to the else branch.
                if (channels != null && coilChannel != 0 && coilChannel <= channels.Count)
                {
                    BusinessLogicComponents.Tuple<byte, byte> location = channels[coilChannel - 1];
                    map[coil] = new[] { location.Item1, location.Item2 };
                    info.Tray = map[coil][0];
                    info.Channel = map[coil][1];
                    info.Coil = coil.ToString();
                    OnMapEvent(HardwareInterfaces.MapStatus.Map, info);
                }
                else
                {
                    map[coil] = new byte[] { 20, 20 };
                }
            }

            // The new map is stored before the write attempt, so this object uses it even when
            // WriteControlMap fails.
            _connections[deviceAddress].Map = map;
            bool written = false;
            try
            {
                _connections[deviceAddress].WriteControlMap();
                written = true;
            }
            catch (Exception ex)
            {
                Log.Error("Failed to write map", ex);
            }

            info = new MapInfo
            {
                MachineVersion = _programVersion[deviceAddress],
                MachineNumber = deviceAddress - 0x81,
                TotalTraysMapped = traysMapped,
                TotalChannelsMapped = channelsMapped
            };
            OnMapEvent(written ? HardwareInterfaces.MapStatus.WriteMap : HardwareInterfaces.MapStatus.WriteMapError, info);
            OnMapEvent(HardwareInterfaces.MapStatus.End, info);
        }

        /// <summary>
        /// Probes one channel with the code (tray + 10) * 10 + channel, so tray 3 channel 4 sends
        /// 134. CONNECTED and EMPTY both count as present and are recorded; UNKNOWN reports
        /// InvalidChannel. A timeout or protocol error from DetectChannel propagates and ends the
        /// whole AutoMap run before its End event.
        /// </summary>
        bool CheckChannel(byte deviceAddress, byte tray, byte channel, List<BusinessLogicComponents.Tuple<byte, byte>> detectedChannels, ref bool skipTray, ref int retryCount)
        {
            CHANNEL_STATUS channelStatus = DetectChannel(deviceAddress, (byte)((tray + 10) * 10 + channel));
            skipTray = false;
            var info = new MapInfo
            {
                MachineVersion = _programVersion[deviceAddress],
                MachineNumber = deviceAddress - 0x81,
                EventID = default(VMSEventType),
                EventName = "",
                Coil = "",
                Tray = tray,
                Channel = channel
            };

            switch (channelStatus)
            {
                case CHANNEL_STATUS.UNKNOWN:
                    OnMapEvent(HardwareInterfaces.MapStatus.InvalidChannel, info);
                    return true;
                case CHANNEL_STATUS.CONNECTED:
                case CHANNEL_STATUS.EMPTY:
                    detectedChannels.Add(new BusinessLogicComponents.Tuple<byte, byte>(tray, channel));
                    OnMapEvent(HardwareInterfaces.MapStatus.ValidTrayChannel, info);
                    return true;
                default:
                    throw new ArgumentOutOfRangeException("Unknown channel status " + channelStatus);
            }
        }

        bool CheckChannelByVend(byte deviceAddress, byte tray, byte channel, List<BusinessLogicComponents.Tuple<byte, byte>> detectedChannels, ref bool skipTray, ref int retryCount)
        {
            var info = new MapInfo
            {
                MachineVersion = _programVersion[deviceAddress],
                MachineNumber = deviceAddress - 0x81,
                EventID = default(VMSEventType),
                EventName = "",
                Coil = "",
                Tray = tray,
                Channel = channel
            };
            VendXy(deviceAddress, tray, channel, false);

            STATUS? status = null;
            int attemptsLeft = 50;
            while (!status.HasValue)
            {
                try
                {
                    status = (STATUS)RequestStatus(deviceAddress, 1000);
                }
                catch (TimeoutException)
                {
                    attemptsLeft--;
                    if (attemptsLeft <= 0)
                    {
                        OnMapEvent(HardwareInterfaces.MapStatus.ErrorAbort, info);
                        throw new Exception("Jofemar communication down");
                    }
                    OnMapEvent(HardwareInterfaces.MapStatus.Spinning, info);
                    Log.Info("Tools busy... poll status again");
                }
            }

            Log.Info("VendXy Status: " + status);
            if (_mapStatusCode.ContainsKey(status.Value))
            {
                info.EventID = _mapStatusCode[status.Value];
                info.EventName = status.ToString();
            }
            else
            {
                info.EventID = (VMSEventType)status.Value;
                info.EventName = status.ToString();
            }

            switch (status.Value)
            {
                case STATUS.READY:
                case STATUS.EMPTY_CHANNEL:
                case STATUS.FAULT_IN_485_BUS:
                case STATUS.PRODUCT_EXPIRED_DUE_TO_TEMPERATURE:
                    Log.InfoFormat("Adding valid chanTRAY={0} CHANNEL={1}", tray, channel);
                    detectedChannels.Add(new BusinessLogicComponents.Tuple<byte, byte>(tray, channel));
                    OnMapEvent(HardwareInterfaces.MapStatus.ValidTrayChannel, info);
                    return true;
                case STATUS.INVALID_TRAY_REQUESTED:
                    if (detectedChannels != null)
                        Log.ErrorFormat("Discarding already detected channels on missing tray!");
                    Log.InfoFormat("Invalid tray #{0}, skipping", tray);
                    skipTray = true;
                    OnMapEvent(HardwareInterfaces.MapStatus.InvalidTray, info);
                    return true;
                case STATUS.INVALID_CHANNEL_REQUESTED:
                case STATUS.NO_CHANNEL_DETECTED:
                    Log.Info("No channel " + channel + " on tray " + tray);
                    OnMapEvent(HardwareInterfaces.MapStatus.InvalidChannel, info);
                    return true;
            }

            if (retryCount <= 0)
            {
                Log.Info("Exceeded retries; No channel " + channel + " on tray " + tray);
                Log.Info("Skipping ");
                OnMapEvent(HardwareInterfaces.MapStatus.ErrorFailed, info);
                retryCount = MAP_CHANNEL_MAX_RETRIES;
                return true;
            }

            Log.Error("Ignoring status " + status + " detected during automap process. Retrying.");
            Thread.Sleep(3000);
            OnMapEvent(HardwareInterfaces.MapStatus.ErrorWillRetry, info);
            Thread.Sleep(3000);
            retryCount--;
            return false;
        }

        /// <summary>
        /// Records the vend target, resolves tray and channel from the coil map, waits up to 5 s
        /// for the device, then starts the vend directly or through the oven. It returns once the
        /// command is handed off, and completion is tracked by polling YieldTillIdleOrTimeout. A
        /// failed wait for readiness raises comms-down and rethrows.
        /// </summary>
        public void VendItem(byte deviceAddress, int coil, bool multiDispense)
        {
            _vendingCoil = coil;
            _multiDispense = multiDispense;
            // Reduces the coil to the local two-digit map index, undoing the per-device offset of
            // LocalCoil2CoilNumber: 137 becomes 37.
            coil %= 100;
            Log.Debug("Retrieving map config for MachineID: " + deviceAddress + " And coil " + coil);
            byte[] mapEntry = _connections[deviceAddress].Map[coil];
            _vendingDevice = deviceAddress;
            _vendingTray = mapEntry[0];
            _vendingChannel = mapEntry[1];
            Log.Debug(string.Format("VendXY deviceAddress: ${0:X2} coil: {1} tray: {2} channel: {3}", _vendingDevice, coil, _vendingTray, _vendingChannel));

            try
            {
                WaitTillReady(deviceAddress, 5000);
            }
            catch (Exception)
            {
                ReportMachineCommsDown(deviceAddress);
                throw;
            }

            // The state moves to Vending only after the readiness check, so a failed wait leaves
            // the previous state in place.
            DispenseTransition(DispenseState.Vending);
            try
            {
                // With no oven, or with CookTime zero, the vend command goes out at once.
                // Otherwise the oven receives a callback that sends it, and the oven decides when
                // to call it.
                if (_oven == null || CookTime == 0)
                {
                    VendXy(_vendingDevice, _vendingTray, _vendingChannel, multiDispense);
                    return;
                }

                // The vend callback ignores its arguments and uses the stored target fields.
                _oven.CookVend(
                    CookTime / 1000,
                    CoolDownTime / 1000,
                    _vendingDevice,
                    coil.ToString(CultureInfo.InvariantCulture),
                    (address, location) => VendXy(_vendingDevice, _vendingTray, _vendingChannel, multiDispense),
                    address => { });
            }
            catch (ProtocolViolationException ex)
            {
                // Only protocol violations set the Error state. A TimeoutException from the send
                // propagates and leaves the state at Vending.
                Log.Error("Protocol exception during VendXY " + ex.Message, ex);
                DispenseTransition(DispenseState.Error);
            }
        }

        /// <summary>
        /// Param1 is 0x8A + tray and Param2 is 0x80 + channel, so tray 3 channel 4 sends 0x8D and
        /// 0x84. Convert.ToByte throws OverflowException if a sum exceeds 255. The return value is
        /// a fixed constant, not taken from the reply.
        /// </summary>
        public int VendXy(byte deviceAddress, byte tray, byte channel, bool multiDispense)
        {
            char[] message = { STX, '0', '0', '\0', multiDispense ? (char)REQUEST.MULTIPLE_DISPENSE : (char)REQUEST.VEND, '\0', '\0', '\0', '\0', ETX };
            // Latin-1 maps each char from 0 to 255 to the byte of the same value, so the char
            // template converts unchanged.
            byte[] bytes = Encoding.Latin1.GetBytes(message);
            bytes[(int)RequestIndex.Addr] = deviceAddress;
            bytes[(int)RequestIndex.Param1] = Convert.ToByte(0x8A + tray);
            bytes[(int)RequestIndex.Param2] = Convert.ToByte(0x80 + channel);
            Log.Info("Sending VendXY message");
            SendMessage(bytes, RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
            return -999;
        }

        /// <summary>
        /// Closes a multi-dispense session with the MULTIPLE_DISPENSE type and 0x80 in both
        /// parameters. The address is embedded as a char, which Latin-1 keeps as its byte value.
        /// </summary>
        public int EndMultiDispense(byte deviceAddress)
        {
            char[] message = { STX, '0', '0', (char)deviceAddress, (char)REQUEST.MULTIPLE_DISPENSE, '\u0080', '\u0080', '\0', '\0', ETX };
            Log.Info("Sending Multiple-Dispense-End message");
            SendMessage(Encoding.Latin1.GetBytes(message), RESPONSE_TYPE.ACK_NAK_ONLY, DefaultRequestTimeout);
            return -999;
        }

        /// <summary>
        /// Runs one request and reply exchange under the port lock. It clears stale input, fills
        /// the checksum pair, paces against the last write, reopens a closed port, arms the receive
        /// state machine, writes, and waits for CompleteRequest. Only a NAK leads to another
        /// attempt, up to maxRetries. A missed reply throws TimeoutException at once.
        /// </summary>
        void SendMessage(byte[] message, RESPONSE_TYPE responseType, int msecTimeout, int maxRetries = 3)
        {
            lock (_controlPort)
            {
                // Drops unread bytes so an earlier reply cannot satisfy this request. The receive
                // buffer itself is reset by the next STX or by CompleteRequest.
                _controlPort.DiscardInBuffer();
                for (int attempt = 0; attempt < maxRetries; attempt++)
                {
                    _request = new byte[message.Length - 3];
                    Array.Copy(message, _request, _request.Length);
                    // The checksum is the byte sum of everything before the checksum slots. It is
                    // sent as two bytes, each with one nibble forced to F: sum 0x34 goes out as
                    // 0xF4 then 0x3F.
                    byte checksum = CalculateCheckSum(_request);
                    byte checksumHigh = (byte)(checksum | 0xF0);
                    byte checksumLow = (byte)(checksum | 0x0F);
                    message[message.Length - 3] = checksumHigh;
                    message[message.Length - 2] = checksumLow;

                    // Milliseconds since the previous write. When the gap is under
                    // MESSAGE_SEND_DELAY, the send pauses for that same elapsed amount.
                    int elapsed = (int)((DateTime.Now.Ticks - _lastMessageSent) / TimeSpan.TicksPerMillisecond);
                    if (elapsed > 0 && elapsed < MESSAGE_SEND_DELAY)
                    {
                        Log.Info(string.Format("Pausing Send for [{0}]ms", elapsed));
                        Thread.Sleep(elapsed);
                    }

                    if (!_controlPort.IsOpen)
                    {
                        Log.Error("COM Port Closed. Attempting to Reopen");
                        try
                        {
                            _controlPort.Open();
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Caught Exception in SendMessage attempting to reopen COM Port:", ex);
                        }
                    }

                    // The state is armed before the write. A reply handled in the IDLE state would
                    // only be stored and would never complete the request.
                    switch (responseType)
                    {
                        case RESPONSE_TYPE.ACK_NAK_ONLY:
                            RequestTransition(REQ_STATE.WAIT_ACK);
                            break;
                        case RESPONSE_TYPE.PACKET:
                            RequestTransition(REQ_STATE.WAIT_PACKET);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException("Unknown responseType" + responseType);
                    }

                    Log.DebugFormat("TX[{0}] {1} {2}", (REQUEST)_request[(int)RequestIndex.Type], Encoding.ASCII.GetString(message), BitConverter.ToString(message));
                    _controlPort.Write(message, 0, message.Length);
                    _lastMessageSent = DateTime.Now.Ticks;

                    // A timeout leaves _reqState armed; the next SendMessage discards input and
                    // arms it again.
                    if (!_waitResponse.WaitOne(msecTimeout))
                        throw new TimeoutException("No response to request");

                    // Rejects a bare-reply request that was completed by something other than ACK
                    // or NAK, such as an unrecognized framed message that ProcessAsyncEvent
                    // completed the request with.
                    if (responseType == RESPONSE_TYPE.ACK_NAK_ONLY && _response[0] != ACK && _response[0] != NAK)
                        throw new ProtocolViolationException("Vend failure... garbage response from Jofemar, RX:" + BitConverter.ToString(_response, 0, _responseLength));

                    string received = responseType == RESPONSE_TYPE.ACK_NAK_ONLY
                        ? (_response[0] == ACK ? "ACK" : "NAK")
                        : ((REQUEST)_response[(int)ResponseIndex.Type]).ToString();
                    Log.DebugFormat("RX[{0}] {1} {2}", received, Encoding.ASCII.GetString(_response, 0, _responseLength), BitConverter.ToString(_response, 0, _responseLength));

                    // ACK, a status reply or a packet all end the exchange. Only a NAK as the
                    // first byte loops to resend the same frame.
                    if (_response[0] != NAK)
                        return;

                    Log.Error("Retrying message " + BitConverter.ToString(_request, 0, _request.Length));
                }
                throw new ProtocolViolationException("All retransmissions failed with NAK");
            }
        }

        /// <summary>
        /// Sums bytes modulo 256. For a status request to 0x81, the bytes 02 30 30 81 53 FF FF add
        /// up to 820, and 820 - 3 * 256 = 52, which is 0x34.
        /// </summary>
        static byte CalculateCheckSum(IEnumerable<byte> message)
        {
            return message.Aggregate((byte)0, (current, next) => (byte)(current + next));
        }

        /// <summary>
        /// Runs on the receive thread with _messageBuffer locked. It publishes the collected bytes
        /// as the reply, resets the buffer, returns the request state to IDLE and releases
        /// SendMessage. The copy comes before the Set because SendMessage reads _response as soon
        /// as it wakes.
        /// </summary>
        void CompleteRequest()
        {
            _responseLength = _messageIndex;
            Array.Copy(_messageBuffer, _response, _responseLength);
            Array.Clear(_messageBuffer, 0, _messageBuffer.Length);
            _messageIndex = 0;
            RequestTransition(REQ_STATE.IDLE);
            _waitResponse.Set();
        }

        /// <summary>
        /// Drops the byte just stored by stepping the index back and zeroing that slot, so stray
        /// bytes received while waiting for ACK or NAK do not pile up.
        /// </summary>
        void DiscardGarbage(string waitingFor)
        {
            Log.Error("Discarding unexpected data " + BitConverter.ToString(_messageBuffer, _messageIndex) + " waiting for " + waitingFor);
            _messageBuffer[--_messageIndex] = 0;
        }

        /// <summary>
        /// Logs only real changes; setting the current state again does nothing.
        /// </summary>
        void RequestTransition(REQ_STATE nextState)
        {
            if (_reqState == nextState)
                return;
            Log.DebugFormat("Request old state: {0} New state: {1}", _reqState, nextState);
            _reqState = nextState;
        }

        /// <summary>
        /// Same rule as RequestTransition: setting the current dispense state again does nothing
        /// and logs nothing.
        /// </summary>
        void DispenseTransition(DispenseState nextState)
        {
            if (_dispenseState == nextState)
                return;
            Log.DebugFormat("Dispense state old: {0} new: {1}", _dispenseState, nextState);
            _dispenseState = nextState;
        }

        /// <summary>
        /// Runs on the serial port's event thread and reads every available byte. STX restarts the
        /// buffer. An ETX goes to ProcessAsyncEvent unless a packet reply is awaited and the
        /// frame's type matches the request's type. Every other byte goes to the request state
        /// machine. So a frame that ends while idle or while waiting for ACK is handled as
        /// unsolicited.
        /// </summary>
        void ControlPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            lock (_messageBuffer)
            {
                while (_controlPort.BytesToRead > 0)
                {
                    int value = _controlPort.ReadByte();
                    // ReadByte returns -1 at the end of the stream; the rest of the loop is then
                    // abandoned.
                    if (value < 0)
                    {
                        Log.Info("Read past end of data");
                        return;
                    }

                    byte nextByte = (byte)value;
                    if (nextByte == STX)
                    {
                        _messageIndex = 0;
                        _messageBuffer[_messageIndex++] = nextByte;
                        Log.Debug("Processing STX to reset message buffer");
                    }
                    else
                    {
                        _messageBuffer[_messageIndex++] = nextByte;
                        // During ReadTemp, for example, an incoming 'C' packet matches the request
                        // and completes it, while a 'T' keypress frame arriving in the meantime is
                        // routed as an event.
                        if (nextByte == ETX && (_reqState != REQ_STATE.WAIT_PACKET || _messageBuffer[(int)ResponseIndex.Type] != _request[(int)RequestIndex.Type]))
                        {
                            ProcessAsyncEvent();
                            continue;
                        }
                        ProcessNextByte(nextByte);
                    }
                }
            }
        }

        /// <summary>
        /// Advances the request state machine by one received byte. WAIT_ACK accepts ACK or NAK: a
        /// status request moves on to WAIT_STATUS so the next byte is kept as the status, and any
        /// other request completes. WAIT_STATUS completes on any byte and logs unknown codes.
        /// WAIT_PACKET completes on ETX or on a leading NAK. IDLE only stores the byte.
        /// </summary>
        void ProcessNextByte(byte nextByte)
        {
            switch (_reqState)
            {
                case REQ_STATE.IDLE:
                    if (_messageIndex < 1)
                        Log.ErrorFormat("Unexpected header byte ${0:X2}", nextByte);
                    break;
                case REQ_STATE.WAIT_ACK:
                    if (nextByte != ACK && nextByte != NAK)
                        DiscardGarbage("ACK or NAK");
                    else if (_request[(int)RequestIndex.Type] == (byte)REQUEST.STATUS)
                        RequestTransition(REQ_STATE.WAIT_STATUS);
                    else
                        CompleteRequest();
                    break;
                case REQ_STATE.WAIT_STATUS:
                    if (!Enum.IsDefined(typeof(STATUS), nextByte))
                        Log.ErrorFormat("Unknown status code ${0:X2}", nextByte);
                    CompleteRequest();
                    break;
                case REQ_STATE.WAIT_PACKET:
                    // _messageIndex is 1 right after the first byte is stored, so this catches a
                    // bare NAK sent instead of a packet.
                    if (nextByte == ETX || (_messageIndex == 1 && nextByte == NAK))
                        CompleteRequest();
                    break;
                default:
                    throw new ArgumentOutOfRangeException(string.Format("Unknown state {0}", _reqState));
            }
        }

        /// <summary>
        /// Decodes an unsolicited frame by its Type byte. 'P' is a door report whose Param1 is 'O'
        /// for open, 'C' for closed and anything else for an error. 'T' is a keypress carrying the
        /// key byte. Any other type is reported as OtherEvent and also completes the pending
        /// request with this frame. The index is cleared afterwards in every case.
        /// </summary>
        void ProcessAsyncEvent()
        {
            try
            {
                switch ((char)_messageBuffer[(int)ResponseIndex.Type])
                {
                    case 'P':
                    {
                        string doorState;
                        JofemarAsyncEvent asyncEvent;
                        switch ((char)_messageBuffer[(int)ResponseIndex.Param1])
                        {
                            case 'O':
                                doorState = "Open";
                                asyncEvent = JofemarAsyncEvent.DoorOpened;
                                break;
                            case 'C':
                                doorState = "Closed";
                                asyncEvent = JofemarAsyncEvent.DoorClosed;
                                break;
                            default:
                                doorState = "Error";
                                asyncEvent = JofemarAsyncEvent.DoorError;
                                break;
                        }
                        OnReceived(new JofemarMessageReceivedArgs(asyncEvent, "Door State[" + doorState + "]"));
                        break;
                    }
                    case 'T':
                    {
                        byte key = _messageBuffer[(int)ResponseIndex.Param1];
                        OnReceived(new JofemarMessageReceivedArgs(JofemarAsyncEvent.Keypress, key, string.Format("[{0}] Key Hit", key)));
                        break;
                    }
                    default:
                        OnReceived(new JofemarMessageReceivedArgs(JofemarAsyncEvent.OtherEvent, string.Format("Unknown Message[{0}]", _messageBuffer)));
                        CompleteRequest();
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error processing async notification", ex);
            }
            finally
            {
                _messageIndex = 0;
            }
        }

        /// <summary>
        /// A READY or bus-fault status during Vending ends a single vend at Idle, or a
        /// multi-dispense drop at Dropped. From DroppedLast it sends EndMultiDispense and goes back
        /// to Dropped, so the next READY reaches Idle. Error and Idle stay as they are.
        /// </summary>
        void HandleReady(STATUS status)
        {
            Log.DebugFormat("HandleReady in state: '{0}' status: '{1}'", _dispenseState, status);
            switch (_dispenseState)
            {
                case DispenseState.Idle:
                    break;
                case DispenseState.Vending:
                    DispenseTransition(_multiDispense ? DispenseState.Dropped : DispenseState.Idle);
                    break;
                case DispenseState.Dropped:
                    DispenseTransition(DispenseState.Idle);
                    break;
                case DispenseState.DroppedLast:
                    EndMultiDispense(_vendingDevice);
                    DispenseTransition(DispenseState.Dropped);
                    break;
                case DispenseState.Resetting:
                    DispenseTransition(DispenseState.Idle);
                    break;
                case DispenseState.WaitRemove:
                    DispenseTransition(DispenseState.Idle);
                    break;
                case DispenseState.Error:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// A waiting-for-removal status during Vending, Dropped or DroppedLast moves to WaitRemove.
        /// In any other state it changes nothing.
        /// </summary>
        void HandleRemove(STATUS status)
        {
            Log.DebugFormat("HandleRemove in state: '{0}', status: '{1}'", _dispenseState, status);
            switch (_dispenseState)
            {
                case DispenseState.Idle:
                    break;
                case DispenseState.Vending:
                case DispenseState.Dropped:
                    DispenseTransition(DispenseState.WaitRemove);
                    break;
                case DispenseState.DroppedLast:
                    DispenseTransition(DispenseState.WaitRemove);
                    break;
                case DispenseState.WaitRemove:
                    break;
                case DispenseState.Resetting:
                    break;
                case DispenseState.Error:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Only logs; IN_PROCESS and the non-vending faults leave the dispense state unchanged.
        /// </summary>
        void HandleNonVendingStatus(STATUS status)
        {
            Log.DebugFormat("HandleNonVendingStatus in state: '{0}', status: '{1}' ignored", _dispenseState, status);
        }

        /// <summary>
        /// Moves an active vend to Error, sending EndMultiDispense first when in DroppedLast;
        /// WaitRemove also goes to Error. Idle and Resetting ignore faults, so a fault during Reset
        /// does not end its YieldTillIdleOrTimeout wait early.
        /// </summary>
        void HandleVendingFault(STATUS status)
        {
            Log.DebugFormat("HandleVendingFault in state: '{0}', status: '{1}'", _dispenseState, status);
            switch (_dispenseState)
            {
                case DispenseState.Idle:
                    break;
                case DispenseState.Vending:
                case DispenseState.Dropped:
                    DispenseTransition(DispenseState.Error);
                    break;
                case DispenseState.DroppedLast:
                    EndMultiDispense(_vendingDevice);
                    DispenseTransition(DispenseState.Error);
                    break;
                case DispenseState.Resetting:
                    break;
                case DispenseState.WaitRemove:
                    DispenseTransition(DispenseState.Error);
                    break;
                case DispenseState.Error:
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Each cycle sends one status request with a 250 ms limit and then sleeps 500 ms. It stops
        /// when IsVendComplete or IsDeviceError holds or the deadline passes, and returns silently
        /// in every case, so callers check those predicates afterwards. A protocol violation from
        /// ProcessStatus escapes.
        /// </summary>
        public void YieldTillIdleOrTimeout(byte deviceAddress, int timeout)
        {
            Log.InfoFormat("YieldTillIdleOrTimeout(deviceAddress: ${0:X2}, timeout: {1})", deviceAddress, timeout);
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < deadline && !IsVendComplete() && !IsDeviceError())
            {
                ProcessStatus(deviceAddress);
                Thread.Sleep(MESSAGE_SEND_DELAY);
            }
            Log.Info("Vend YieldTillIdleOrTimeout() complete");
        }

        /// <summary>
        /// While the dispense state counts as blocked, calls onBlocked once on the first pass,
        /// ignoring its exceptions; a null action is absorbed the same way. It then polls until
        /// unblocked or the deadline. Returns true when the state no longer counts as blocked,
        /// including when it was never blocked and onBlocked was not called.
        /// </summary>
        public bool YieldTillUnblockedOrTimeout(byte deviceAddress, int timeout, Action onBlocked)
        {
            bool firstBlocked = true;
            Log.InfoFormat("YieldTillUnblockedOrTimeout(deviceAddress: ${0:X2}, timeout: {1})", deviceAddress, timeout);
            DateTime deadline = DateTime.Now.AddMilliseconds(timeout);
            while (DateTime.Now < deadline && IsDropSensorBlocked())
            {
                if (firstBlocked)
                {
                    try
                    {
                        onBlocked();
                    }
                    catch
                    {
                    }
                    firstBlocked = false;
                }
                ProcessStatus(deviceAddress);
                Thread.Sleep(MESSAGE_SEND_DELAY);
            }
            Log.Info("Vend YieldTillUnblockedOrTimeout() complete");
            return !IsDropSensorBlocked();
        }

        /// <summary>
        /// One status poll passed to the dispense handlers. READY and the 485 bus fault count as
        /// ready, and waiting-for-removal goes to HandleRemove. IN_PROCESS leaves the state alone,
        /// and non-vending faults are reported without changing it. Channel, tray and mechanical
        /// faults are reported and mark the vend failed. Timeouts are swallowed so the Yield loops
        /// keep polling.
        /// </summary>
        void ProcessStatus(byte deviceAddress)
        {
            try
            {
                STATUS status = (STATUS)RequestStatus(deviceAddress, 250);
                switch (status)
                {
                    case STATUS.READY:
                    case STATUS.FAULT_IN_485_BUS:
                        HandleReady(status);
                        break;
                    case STATUS.WAITING_FOR_PRODUCT_REMOVAL:
                        HandleRemove(status);
                        break;
                    case STATUS.IN_PROCESS:
                        HandleNonVendingStatus(status);
                        break;
                    case STATUS.FAULT_IN_KEYBOARD:
                    case STATUS.EEPROM_WRITING_ERROR:
                    case STATUS.TEMP_CONTROL_COMM_FAULT:
                    case STATUS.THERMOMETER_DISCONNECTED:
                    case STATUS.THERMOMETER_PROGRAMMING_LOST:
                    case STATUS.THERMOMETER_FAULTY:
                    case STATUS.CHANNEL_POWER_CONSUMPTION_DETECTOR_FAULTY:
                    case STATUS.PRODUCT_EXPIRED_DUE_TO_TEMPERATURE:
                        OnVmsEvent(deviceAddress, status, "Non-vending issue");
                        HandleNonVendingStatus(status);
                        break;
                    case STATUS.INVALID_TRAY_REQUESTED:
                    case STATUS.INVALID_CHANNEL_REQUESTED:
                    case STATUS.EMPTY_CHANNEL:
                    case STATUS.NO_CHANNEL_DETECTED:
                    case STATUS.ELEVATOR_CANNOT_FIND_CHANNEL_OR_TRAY:
                        // The message shows the last vend target, for example "$82 137/3:4" for
                        // device 0x82, coil 237, tray 3 and channel 4.
                        OnVmsEvent(deviceAddress, status, string.Format("${0:X2} {1}/{2}:{3}", _vendingDevice, LocalCoil2CoilNumber(_vendingDevice, _vendingCoil), _vendingTray, _vendingChannel));
                        HandleVendingFault(status);
                        break;
                    case STATUS.FAULT_IN_ELEVATOR_MOTOR:
                    case STATUS.FAULT_IN_ELEVATOR_BELT:
                    case STATUS.FAULT_IN_PHOTOTRANSISTORS:
                    case STATUS.FAULT_IN_PRODUCT_DETECTOR:
                    case STATUS.PRODUCT_UNDER_ELEVATOR_ALARM:
                    case STATUS.ERROR_ELEVATOR_APPROACHING_POSITION:
                    case STATUS.ELEVATOR_CANNOT_FIND_PRODUCT_DELIVERY_POSITION:
                    case STATUS.ELEVATOR_INTERIOR_BLOCKED:
                    case STATUS.ERROR_IN_TESTER_OF_PRODUCT_DETECTOR:
                    case STATUS.AUTOMATIC_DOOR_FAULTY:
                        OnVmsEvent(deviceAddress, status, null);
                        HandleVendingFault(status);
                        break;
                    default:
                        // Any value not listed, including bytes that match no enum member, is only
                        // logged.
                        Log.ErrorFormat("Unknown status code {0:X2}", (byte)status);
                        break;
                }
            }
            catch (TimeoutException)
            {
                Log.Debug("Timed out waiting for status response");
            }
        }

        /// <summary>
        /// A vend counts as complete once the product has dropped or is waiting for removal, not
        /// only at Idle. Error is excluded here and checked by IsDeviceError.
        /// </summary>
        public bool IsVendComplete()
        {
            return _dispenseState == DispenseState.Idle
                || _dispenseState == DispenseState.Dropped
                || _dispenseState == DispenseState.DroppedLast
                || _dispenseState == DispenseState.WaitRemove;
        }

        /// <summary>
        /// Derived from the dispense state alone, with no sensor read: WaitRemove, Dropped and
        /// DroppedLast count as blocked.
        /// </summary>
        public bool IsDropSensorBlocked()
        {
            Log.DebugFormat("IsDropSensorBlocked state = {0}", _dispenseState);
            return _dispenseState == DispenseState.WaitRemove
                || _dispenseState == DispenseState.Dropped
                || _dispenseState == DispenseState.DroppedLast;
        }

        public bool IsDeviceError()
        {
            return _dispenseState == DispenseState.Error;
        }

        /// <summary>
        /// Ends a multi-dispense session. From Dropped it marks DroppedLast, so the next READY in a
        /// status poll sends EndMultiDispense. From Error it sends EndMultiDispense at once and
        /// keeps the Error state. A call during Vending is logged and ignored.
        /// </summary>
        public void Deliver(byte deviceAddress)
        {
            Log.DebugFormat("Deliver state: '{0}'", _dispenseState);
            switch (_dispenseState)
            {
                case DispenseState.Idle:
                    break;
                case DispenseState.Vending:
                    Log.Error("Attempt to force delivery when vend is not complete. Ignoring.");
                    break;
                case DispenseState.Dropped:
                    DispenseTransition(DispenseState.DroppedLast);
                    break;
                case DispenseState.DroppedLast:
                    break;
                case DispenseState.Resetting:
                    break;
                case DispenseState.WaitRemove:
                    break;
                case DispenseState.Error:
                    EndMultiDispense(deviceAddress);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }
    }
}
