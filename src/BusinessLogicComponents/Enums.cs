using System;


namespace GARVIDEX.TSV.BusinessLogicComponents
{
  /// <summary>
  /// Backed by byte, so a value casts to a single byte without narrowing.
  /// </summary>
  public enum Board : byte
  {
    Annunciator = 10,
  }

  /// <summary>
  /// Values are explicit, so reordering or inserting members does not change the numbers of
  /// existing ones.
  /// </summary>
  public enum CleanPeriod
  {
    Never = 0,
    Periodic = 1,
    Daily = 2,
  }

  public enum DoorState
  {
    Open = 0,
    Shut = 1,
    PartiallyOpen = 2,
  }

  /// <summary>
  /// Values run 0..2 with no gaps, in the same order as the DeviceType members.
  /// </summary>
  public enum IndicatorSelectorNdx
  {
    Printer = 0,
    Credit = 1,
    Cash = 2,
  }

  public enum InventoryLevelAdjustmentReason
  {
    Unspecified = 0,
    OldAdminGuiIncrement = 1,
    OldAdminGuiZero = 2,
    NewAdminGuiAddStock = 3,
    NewAdminGuiRemoveStock = 4,
    AutoDetected = 5,
  }

  /// <summary>
  /// OtherEvent is 0, so an unset field of this type reads as OtherEvent.
  /// </summary>
  public enum JofemarAsyncEvent
  {
    OtherEvent = 0,
    DoorOpened = 1,
    DoorClosed = 2,
    DoorError = 3,
    Keypress = 4,
  }

  /// <summary>
  /// None is 0, so an unset field of this type reads as None.
  /// </summary>
  public enum MachineVendOrder
  {
    None = 0,
    Ascending = 1,
    Descending = 2,
  }

  public enum ManagementType
  {
    Automatic = 0,
    Unmanaged = 1,
  }

  /// <summary>
  /// Jofemar Node Statuses.  Note that these are BitFields.
  /// </summary>
  [Flags]
  public enum NodeStatus : byte
  {
    /// <summary>
    /// Members of a Flags enum must stay single bits so statuses can be combined and tested with
    /// &amp;.
    /// </summary>
    EMPTY             = 1,
  }

  /// <summary>
  /// Every command value shown lies in 0x80..0x93 and fits one byte.
  /// </summary>
  public enum Command : byte
  {
    /// <summary>
    /// Address assignment command
    /// </summary>
    MANAGE_ADDRESS = 0x80,
    /// <summary>
    /// Status and Control board commands
    /// </summary>
    GET_CTRL_BOARD_STATUS = 0x81,

    /// <summary>
    /// Discover/read basic status of cabinets
    /// </summary>
    POLL_STATUS           = 0x84,

    /// <summary>
    /// Command a lower board to become the
    /// focus of polling and processing.
    /// </summary>
    SELECT_NODE           = 0x85,

    /// <summary>
    /// Clear tray/channel-level status codes
    /// </summary>
    RESET_ACTIVE_NODE     = 0x88,

    /// <summary>
    /// Used to determine logical contents of 
    /// latched sensor storage
    /// </summary>
    GET_LATCHED_STATUS    = 0x8C,

    /// <summary>
    /// Get the input state of all external switches
    /// tied to the XY matrix comm board
    /// </summary>
    GET_XY_MATRIX_INPUTS  = 0x8D,

    /// <summary>
    /// Vend an item!
    /// </summary>
    VEND                  = 0x90,

    ANNUNCIATOR_LEDS      = 0x92,

    CLEAR_COIN_JAM        = 0x93,
  }

  public enum Subcommand : byte
  {
    // change this node to unlocked state
    GLOBAL_UNLOCK = 1,

    // assumes one modulus one node on this interface's string
    // but you can also send one modulus but two consequtive nodes
    // for two modulus one node string
    SET_NEW_ADDRESS = 2,

    // reset this node
    RESET = 3,

    // release any held trays due to faults
    RELEASE = 4,

    // obtain this node's ID string
    GET_ID = 5,

    // change this symphonic subnode to locked state
    GLOBAL_LOCK = 6,

    SET_CTRL_BOARDS = 7,
  }

  /// <summary>
  /// Each mask is one bit, so several conditions can be tested in one status byte with &amp;.
  /// </summary>
  public enum AnnunciatorMasks : byte
  {
    Lock1 = 1,
    Lock2 = 2,
    TamperSwitch = 8,
    Tilt = 16
  }
}
