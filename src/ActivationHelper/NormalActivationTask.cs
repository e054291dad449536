using System.Xml;

namespace MelsaVex.Provider.ActivationHelper
{
    public class NormalActivationTask : BaseActivationTask
    {
        public NormalActivationTask()
        : base("", REGTYPE.APP, null)
        {
        }
        public NormalActivationTask(string strTaskID, REGTYPE eRegType, string strParam)
        : base (strTaskID, eRegType, strParam)
        {
        }

        /// <summary>
        /// Adds no fields of its own, so the XML matches the base class layout.
        /// </summary>
        protected override void SerializeMembers(XmlDocument doc, XmlNode root)
        {
            base.SerializeMembers (doc, root);
        }

        protected override bool DeserializeMembers(XmlDocument doc, XmlNode root)
        {
            return base.DeserializeMembers (doc, root);
        }

        override public bool OnSuccess(BaseActivationManager baseActivationManager)
        {
            bool bResult = false;

            // A null manager leaves both lists untouched and reports failure.
            if (baseActivationManager != null)
            {
                string  strStaticGuid;

                strStaticGuid = baseActivationManager.RemoveFromWaitingList(m_strTaskID);
                // add to finished with Static GUID
                if (!string.IsNullOrEmpty(strStaticGuid))
                {
                    baseActivationManager.AddToFinishedList(this, strStaticGuid);
                }

                // Reports true whenever a manager is given, even when no GUID came back and the
                // task was only dropped from the waiting list.
                bResult = true;
            }

            return bResult;
        }

        override public bool OnFailed()
        {
            // activation failed, bad
            return false;
        }
    }
}
