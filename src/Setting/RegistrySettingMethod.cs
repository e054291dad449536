/*
 * Reads one registry value below the product's root key under HKEY_LOCAL_MACHINE, or below a
 * subkey of it.
 */
using Microsoft.Win32;
using MelsaVex.Helper.Constant;

namespace MelsaVex.Helper.Setting
{
    public class RegistrySettingMethod
    {
        public static readonly string m_strSettingRootKey = @"SOFTWARE\MelsaVex\ProdRegCS";

        /// <summary>
        /// Reads HKEY_LOCAL_MACHINE\&lt;catalog key&gt;[\strSubkey] value strValueName; null where the
        /// key or the value is missing.
        /// </summary>
        public static object GetValue(RegistrySettingCatalog eCatalog, string strSubkey, string strValueName)
        {
            string strKey = m_strSettingRootKey;
            // With strSubkey "Foo" the key is SOFTWARE\MelsaVex\ProdRegCS\Foo; a null or empty
            // strSubkey reads the root key itself.
            if (!string.IsNullOrEmpty(strSubkey))
            {
                strKey += "\\" + strSubkey;
            }

            // OpenSubKey opens the key read-only, and the using block closes it after the single
            // read.
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(strKey))
            {
                return (regKey == null) ? null : regKey.GetValue(strValueName);
            }
        }
    }
}
