/*
 * Static activation helpers: a UI language code taken from the current thread's UI culture and
 * mapped through a fixed table, and a task ID built from a UUID and a registration type. The root
 * URL held here is the prefix that BaseActivationTask appends a type suffix to when it sends an
 * activation.
 */
using System;
using System.Collections;
using System.Threading;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.Logger;

namespace MelsaVex.Provider.ActivationHelper
{
    public class ActivationUtility
    {
        // Root URL for HAC
        public static readonly string m_strRootURL = "http://www.activation.example/support/go/vpro/hv17activation.htm?";

        /// <summary>
        /// Built lazily on the first call and then shared by every caller.
        /// </summary>
        private static Hashtable m_htLanguagesMappingTable = null;

        public static string GetCurrentUILanguage()
        {
            // ENU is what the method returns whenever the culture name is not in the table or an
            // exception occurs.
            string strLanguage = "ENU";

            try
            {
                // 1. Init mapping table
                if (m_htLanguagesMappingTable == null)
                {
                    // Filled before it is published, so another thread never sees a part of it.
                    Hashtable htTable = new Hashtable();

                    // Keys are Windows three-letter language names. Several Chinese variants
                    // collapse onto two codes: ZHI gives CHS, while ZHH and ZHM both give CHT.
                    htTable.Add("CHS", "CHS");
                    htTable.Add("ZHI", "CHS");
                    htTable.Add("CHT", "CHT");
                    htTable.Add("ZHH", "CHT");
                    htTable.Add("ZHM", "CHT");
                    htTable.Add("DEU", "DEU");
                    htTable.Add("ENU", "ENU");
                    htTable.Add("PTB", "PTB");
                    htTable.Add("JPN", "JPN");
                    htTable.Add("KOR", "KOR");
                    htTable.Add("ESN", "ESN");
                    htTable.Add("FRA", "FRA");
                    htTable.Add("RUS", "RUS");
                    m_htLanguagesMappingTable = htTable;
                }

                // 2. Get UI language
                string strCultureInfo = Thread.CurrentThread.CurrentUICulture.ThreeLetterWindowsLanguageName;

                // 3. Get language string from table
                if (!string.IsNullOrEmpty(strCultureInfo) && m_htLanguagesMappingTable.Contains(strCultureInfo))
                {
                    strLanguage = (string)m_htLanguagesMappingTable[strCultureInfo];
                }
            }
            catch (Exception)
            {

            }
            // The logged value is the final result, including the ENU fallback.
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "Activation.Constant.GetCurrentUILanguage()", "ThreeLetterWindowsLanguageName: {0}", strLanguage);
            return strLanguage;
        }

        /// <summary>
        /// Makes the task ID from the UUID and the specified RegType.
        /// </summary>
        /// <param name="strUUID"></param>
        /// <param name="eRegType"></param>
        /// <returns></returns>
        /// 
        public static string GenerateTaskID(string strUUID, REGTYPE eRegType)
        {
            // An empty UUID yields an empty ID rather than something like "-APP".
            if (string.IsNullOrEmpty(strUUID))
            {
                return string.Empty;
            }

            // The enum's member name is appended, so UUID "abc" with UPG1117 gives "abc-UPG1117".
            return strUUID + "-" + eRegType.ToString();
        }
    }
}
