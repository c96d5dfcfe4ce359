namespace GARVIDEX.TSV.BusinessLogicComponents
{
  /// <summary>
  /// Implicit values are 0, 1, 2 in declaration order, so reordering members changes their numbers.
  /// </summary>
  public enum DeviceType
  {
    Printer,
    Credit,
    Cash
  }

  /// <summary>
  /// Implicit values follow declaration order, from start to completion.
  /// </summary>
  public enum PayoutEvent
  {
    PAYOUT_START,
    PAYOUT_PAID,
    PAYOUT_COMPLETE_SUCCESS,
    PAYOUT_COMPLETE_FAIL
  }
  /// <summary>
  /// Enabled is 0 and is the default of an unset field.
  /// </summary>
  public enum DeviceEnableState
  {
    Enabled,
    Disabled
  }

  /// <summary>
  /// This enum is used by the VMS GUI to determine the state of the
  /// merchandiser
  /// </summary>
  public enum GuiMode
  {
    /// <summary>
    /// Generic idle mode; waiting for user to make a selection
    /// </summary>
    Idle = 0,

    /// <summary>
    /// Machine is out of service.
    /// </summary>
    OutOfService,

    /// <summary>
    /// An 'Other' state is a operation that is not currently
    /// managed by the GUI module.  An example of this would be
    /// dispensing a free item to a customer (e.g. a prize) or
    /// a theft recovery.
    /// </summary>
    Other
  }
}
