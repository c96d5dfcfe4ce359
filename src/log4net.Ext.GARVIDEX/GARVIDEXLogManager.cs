/*
 * GetLogger looks up the log4net logger for a type and wraps its inner ILogger in AVTLogImpl, so
 * callers get an IAVTLog that adds nothing to ILog.
 */
using System;
using log4net.Core;

namespace log4net.Ext.GARVIDEX
{
  public interface IAVTLog : ILog
  {
  }

  public class AVTLogImpl : LogImpl, IAVTLog
  {
    public AVTLogImpl(ILogger logger) : base(logger)
    {
    }
  }

  public static class GARVIDEXLogManager
  {
    public static IAVTLog GetLogger(Type type)
    {
      return new AVTLogImpl(LogManager.GetLogger(type).Logger);
    }
  }
}
