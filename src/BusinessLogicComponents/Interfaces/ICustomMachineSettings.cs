using System;
using System.Collections.Generic;

namespace GARVIDEX.TSV.BusinessLogicComponents
{
  /// <summary>
  /// Keys and values are plain strings, so callers parse values themselves. FetchSettingByKey
  /// returns dflt, which is null unless given, when the key is absent.
  /// </summary>
  public interface ICustomMachineSettings
  {
    /// <summary>
    /// Fetch a value by key from the custom machine settings
    /// </summary>
    /// <param name="key">Database Key</param>
    /// <param name="dflt">Default value to return if record does not exist</param>
    /// <returns>value as string</returns>
    string FetchSettingByKey(string key, string dflt = null);

    /// <summary>
    /// Update current machine value for key.
    /// </summary>
    /// <param name="key">Database Key</param>
    /// <param name="value">Value</param>
    /// <returns>Number of records added or updated</returns>
    int UpdateCustomMachineSettingByKey(string key, string value);

    /// <summary>
    /// Fetch all settings
    /// </summary>
    /// <returns>collection of tuple (key, value)</returns>
    IEnumerable<Tuple<string, string>> GetAll();
  }
}
