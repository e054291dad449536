using System.Xml;

namespace MelsaVex.Provider.ActivationHelper
{
    public class NormalActivationTask : BaseActivationTask
    {
        public NormalActivationTask()
        : base("", REGTYPE.APP, null)
        {
        }
        public NormalActivationTask(string strUUID, REGTYPE eRegType, string strParam)
        : base (strUUID, eRegType, strParam)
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
                string  strGroupName;

                strGroupName = baseActivationManager.RemoveFromWaitingList(m_strTaskID);
                // add to the finished list of the same group
                if (!string.IsNullOrEmpty(strGroupName))
                {
                    baseActivationManager.AddToFinishedList(this, strGroupName);
                }

                // Reports true whenever a manager is given, even when no group name came back and
                // the task was only dropped from the waiting list.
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
