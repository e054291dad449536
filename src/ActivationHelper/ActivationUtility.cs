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

        private static Hashtable m_htLanguagesMappingTable = null;

        /// <summary>
        /// Maps the UI culture's three-letter Windows code onto a supported language code, falling
        /// back to ENU.
        /// </summary>
        public static string GetCurrentUILanguage()
        {
            string strLanguage = "ENU";

            try
            {
                // 1. Init mapping table
                if (m_htLanguagesMappingTable == null)
                {
                    m_htLanguagesMappingTable = new Hashtable();

                    m_htLanguagesMappingTable.Add("CHS", "CHS");
                    // Several regional variants fold into the same code: ZHI to CHS, ZHH and ZHM
                    // to CHT.
                    m_htLanguagesMappingTable.Add("ZHI", "CHS");
                    m_htLanguagesMappingTable.Add("CHT", "CHT");
                    m_htLanguagesMappingTable.Add("ZHH", "CHT");
                    m_htLanguagesMappingTable.Add("ZHM", "CHT");
                    m_htLanguagesMappingTable.Add("DEU", "DEU");
                    m_htLanguagesMappingTable.Add("ENU", "ENU");
                    m_htLanguagesMappingTable.Add("PTB", "PTB");
                    m_htLanguagesMappingTable.Add("JPN", "JPN");
                    m_htLanguagesMappingTable.Add("KOR", "KOR");
                    m_htLanguagesMappingTable.Add("ESN", "ESN");
                    m_htLanguagesMappingTable.Add("FRA", "FRA");
                    m_htLanguagesMappingTable.Add("RUS", "RUS");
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
            ISBNHULogger.GetLogger().Log(ISBNHULogLevel.Information, "Activation.Constant.GetCurrentUILanguage()", "ThreeLetterWindowsLanguageName: {0}", strLanguage);
            return strLanguage;
        }

        /// <summary>
        /// Calculate UUID from Platform ID with the specified RegType..
        /// </summary>
        /// <param name="strUUID"></param>
        /// <param name="eRegType"></param>
        /// <returns></returns>
        /// 
        public static string GenerateTaskID(string strUUID, REGTYPE eRegType)
        {
            // An empty UUID yields an empty ID, and such a task can never be found by
            // GetWaitingTaskByID.
            if (string.IsNullOrEmpty(strUUID))
            {
                return string.Empty;
            }

            // For example, "ABC" and APP give "ABC-APP".
            return strUUID + "-" + eRegType.ToString();
        }
    }
}
