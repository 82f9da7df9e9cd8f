using Microsoft.Win32;

namespace AlvoNex.Util
{
    /// <summary>
    /// Registry helpers of the maker's util library.
    /// </summary>
    public static class Util
    {
        /// <summary>
        /// Reads valueName under the full key path keyName (hive name first). A missing key or
        /// value, or a value of another type, gives defaultValue.
        /// </summary>
        public static T GetRegistryValue<T>(string keyName, string valueName, T defaultValue)
        {
            return Registry.GetValue(keyName, valueName, null) is T value ? value : defaultValue;
        }
    }
}
