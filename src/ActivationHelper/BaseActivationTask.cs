/*
 * Abstract base for a single activation task, holding a task ID, a registration type and an
 * optional parameter, all written as XML text fields through BaseDataObject's serialize hooks. The
 * constructor can refine an upgrade type from a registry value before it builds the ID from the
 * UUID and the type. SendActivation turns the type into a URL under the shared root, hands it to
 * ISBURegistrator, and maps the bool result to Successful or Failed. The scheduling hooks default
 * to always active, always ready, no pending count and no change from ActiveTask. Subclasses
 * override these and must supply OnSuccess and OnFailed.
 */
using System;
using System.Xml;

using MelsaVex.Helper.Constant;
using MelsaVex.Helper.Setting;
using MelsaVex.Helper.DataObject;
using MelsaVex.Provider.ConfigProvider;
using MelsaVex.Helper.Logger;

namespace MelsaVex.Provider.ActivationHelper
{
    /// <summary>
    /// OOB registration application layer task
    /// </summary>
    public abstract class BaseActivationTask : BaseDataObject
    {
        // Represent the task
        protected string m_strTaskID;
        // Activation type
        protected REGTYPE m_eRegType;
        // Activation parameter (For extension)
        protected string m_strParam;

        // Send activation successfully
        public abstract bool OnSuccess(BaseActivationManager baseActivationManager);
        // Failed to send activation
        public abstract bool OnFailed();

        public string TaskIDProperty
        {
            get { return m_strTaskID; }
        }

        /// <summary>
        /// Indicate the activation task is active.
        /// </summary>
        public virtual bool IsActiveProperty
        {
            // Every base task reports itself active; DailyActivationTask overrides this with a
            // stored flag.
            get { return true; }
        }

        public BaseActivationTask(string strUUID,
            REGTYPE eRegType, string strParam)
            : base(0)
        {

            // Check the registery for previous ISBU version
            if (REGTYPE.UPG1017 == eRegType)
            {
                // Check the registery for previous ISBU version
                object regobj = RegistrySettingMethod.GetValue(RegistrySettingCatalog.SettingRoot, string.Empty, VersionSubkey.UpgradeFromVersion);

                if (null != regobj)
                {
                    // Get the last succuessfully executed version
                    string strUpgradeFromVersion = (string)regobj;
                    if (!string.IsNullOrEmpty(strUpgradeFromVersion))
                    {
                        // Check the registery for previous version 1.0.x.xxxx
                        if (strUpgradeFromVersion.StartsWith("1.0"))
                        {
                            eRegType = REGTYPE.UPG1017;
                        }
                        else if (strUpgradeFromVersion.StartsWith("1.1"))
                        {
                            eRegType = REGTYPE.UPG1117;
                        }
                        else if (strUpgradeFromVersion.StartsWith("1.5"))
                        {
                            eRegType = REGTYPE.UPG1517;
                        }
                        else if (strUpgradeFromVersion.StartsWith("1.6"))
                        {
                            eRegType = REGTYPE.UPG1617;
                        }
                    }
                }
            }

            m_eRegType = eRegType;
            // The ID is built from the refined type, so a stored upgrade version starting with
            // "1.1" gives an ID ending in "-UPG1117".
            m_strTaskID = ActivationUtility.GenerateTaskID(strUUID, eRegType);
            m_strParam = strParam;
        }

        protected override void SerializeMembers(XmlDocument doc, XmlNode root)
        {
            AddTextField(doc, root, "TaskID", m_strTaskID);
            AddTextField(doc, root, "RegType", m_eRegType.ToString());
            // Param is written only when it is non-empty.
            if (!(string.IsNullOrEmpty(m_strParam)))
            {
                AddTextField(doc, root, "Param", m_strParam);
            }
        }

        protected override bool DeserializeMembers(XmlDocument doc, XmlNode root)
        {
            // The stored TaskID is taken as written and is not rebuilt from the type.
            GetTextField(doc, root, "TaskID", ref m_strTaskID);

            string strRegType = "";
            GetTextField(doc, root, "RegType", ref strRegType);
            // A RegType string that matches none of these names leaves m_eRegType at its previous
            // value, such as the APP set by DailyActivationTask's parameterless constructor.
            if (strRegType == REGTYPE.APP.ToString())
            {
                m_eRegType = REGTYPE.APP;
            }
            else if (strRegType == REGTYPE.USB.ToString())
            {
                m_eRegType = REGTYPE.USB;
            }
            else if (strRegType == REGTYPE.POWER.ToString())
            {
                m_eRegType = REGTYPE.POWER;
            }
            else if (strRegType == REGTYPE.SWTRACKER.ToString())
            {
                m_eRegType = REGTYPE.SWTRACKER;
            }
            else if (strRegType == REGTYPE.UPG1017.ToString())
            {
                m_eRegType = REGTYPE.UPG1017;
            }
            else if (strRegType == REGTYPE.UPG1117.ToString())
            {
                m_eRegType = REGTYPE.UPG1117;
            }
            else if (strRegType == REGTYPE.UPG1517.ToString())
            {
                m_eRegType = REGTYPE.UPG1517;
            }
            else if (strRegType == REGTYPE.UPG1617.ToString())
            {
                m_eRegType = REGTYPE.UPG1617;
            }
            else if (strRegType == REGTYPE.AMTPROV.ToString())
            {
                m_eRegType = REGTYPE.AMTPROV;
            }
            else if (strRegType == REGTYPE.ITDNODE.ToString())
            {
                m_eRegType = REGTYPE.ITDNODE;
            }
            else if (strRegType == REGTYPE.ITDDASH.ToString())
            {
                m_eRegType = REGTYPE.ITDDASH;
            }
            else if (strRegType == REGTYPE.ITDSETUP.ToString())
            {
                m_eRegType = REGTYPE.ITDSETUP;
            }
            else if (strRegType == REGTYPE.APPLANGUAGE.ToString())
            {
                m_eRegType = REGTYPE.APPLANGUAGE;
            }

            GetTextField(doc, root, "Param", ref m_strParam);

            // Always reports success; an unrecognised field does not make deserialization fail
            // here.
            return true;
        }

        /// <summary>
        /// Test this object with the specific task ID or not
        /// </summary>
        /// <param name="strTaskID">Specific task ID</param>
        /// <returns>Type: true -- with the same task ID; false -- not with the same task ID</returns>
        public virtual bool IsSameTask(string strTaskID)
        {
            // String == is an exact, case-sensitive ordinal comparison.
            return (strTaskID == m_strTaskID) ? true : false;
        }

        /// <summary>
        /// Active the current activation task
        /// </summary>
        /// <param name="bActive"></param>
        /// <returns></returns>
        public virtual bool ActiveTask(bool bActive)
        {
            // Base tasks ignore activation requests and report no change, so callers that save
            // only on change will not save.
            return false;
        }

        /// <summary>
        /// Calculate the number that the task will to be send to server
        /// </summary>
        /// <returns>Type: true -- match the request; false -- no change</returns>
        public virtual bool CalcPendingActivationCount() { return false; }

        /// <summary>
        /// 
        /// </summary>
        /// <returns>Type: true -- ready to send activation register; false -- not ready to send activation register</returns>
        public virtual bool ReadyToSendActivation()
        {
            return true;
        }

        /// <summary>
        /// Send activation 
        /// </summary>
        /// <returns>Type: enumActivationResult</returns>
        public virtual enumActivationResult SendActivation()
        {
            // Stays Failed when no URL can be built, and in that case no registrator is created.
            enumActivationResult result = enumActivationResult.Failed;
            // Actually implement the behavior
            string strUrl = GetActivationUri();
            if (!(string.IsNullOrEmpty(strUrl)))
            {
                ISBURegistrator registrator = new ISBURegistrator();               
                // A new registrator is created for each send, and this call blocks until
                // SBURegister returns.
                result = (registrator.SBURegister(strUrl))? enumActivationResult.Successful : enumActivationResult.Failed;
            }

            return result;
        }
    
        private string GetActivationUri()
        {            
            string strUrl = string.Empty;
            // A type with no case below leaves the URL empty, which makes SendActivation fail
            // without any navigation.
            switch (m_eRegType)
            {
                case REGTYPE.APP:
                    strUrl = ActivationUtility.m_strRootURL + "APP";
                    break;
                case REGTYPE.USB:
                    strUrl = ActivationUtility.m_strRootURL + "USB";
                    break;
                case REGTYPE.POWER:
                    strUrl = ActivationUtility.m_strRootURL + "POWER";
                    break;
                case REGTYPE.SWTRACKER:
                    strUrl = ActivationUtility.m_strRootURL + "SWTRACKER";
                    break;
                case REGTYPE.UPG1017:
                    strUrl = ActivationUtility.m_strRootURL + "UPG1017";
                    break;
                case REGTYPE.UPG1117:
                    strUrl = ActivationUtility.m_strRootURL + "UPG1117";
                    break;
                case REGTYPE.UPG1517:
                    strUrl = ActivationUtility.m_strRootURL + "UPG1517";
                    break;
                case REGTYPE.UPG1617:
                    strUrl = ActivationUtility.m_strRootURL + "UPG1617";
                    break;
                case REGTYPE.AMTPROV:
                    strUrl = ActivationUtility.m_strRootURL + "AMTPROV";
                    break;
                case REGTYPE.ITDDASH:
                    strUrl = ActivationUtility.m_strRootURL + "ITDDASH";
                    break;
                case REGTYPE.ITDNODE:
                    strUrl = ActivationUtility.m_strRootURL + "ITDNODE";
                    break;
                case REGTYPE.ITDSETUP:
                    strUrl = ActivationUtility.m_strRootURL + "ITDSETUP";
                    break;
                case REGTYPE.APPLANGUAGE:
                    // The parameter follows "APP" directly, so a parameter "JPN" makes the query
                    // end in "APPJPN".
                    strUrl = ActivationUtility.m_strRootURL + "APP" + m_strParam;
                    break;
            }

            return strUrl;
        }

    }
}
