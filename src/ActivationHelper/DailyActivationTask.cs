/*
 * A task that may be sent at most once a day while it is active, keeping a count of sends still
 * owed. CalcPendingActivationCount adds one to the count when at least a day has passed since the
 * last attempt and stamps the attempt time. ReadyToSendActivation is true while the count is
 * positive, and OnSuccess takes one off and records the send time. The flag, the count and both
 * times round-trip through XML, with fallback values when a field cannot be parsed.
 */
using System;
using System.Xml;
using MelsaVex.Helper.Logger;

namespace MelsaVex.Provider.ActivationHelper
{
    public class DailyActivationTask : BaseActivationTask
    {
        private bool m_bIsActive;
        private int m_nPendingActivationCount;
        private DateTime m_dtLastSentActivation;
        private DateTime m_dtLastTryToSendActivation;

        public override bool IsActiveProperty
        {
            get { return m_bIsActive; }
        }

        /// <summary>
        /// This constructor leaves the flag false, the count 0 and both times at DateTime.MinValue;
        /// DeserializeMembers is what fills them in.
        /// </summary>
        public DailyActivationTask()
            : base("", REGTYPE.APP, null)
        {

        }

        public DailyActivationTask(
            string strUUID,
            REGTYPE eRegType,
            string strParam
            )
            : base(strUUID, eRegType, strParam)
        {
            m_bIsActive = true;
            m_nPendingActivationCount = 0;
            // Both times start a day back, so the first CalcPendingActivationCount call already
            // passes the one-day check and raises the count to 1.
            m_dtLastSentActivation = DateTime.Now.AddDays(-1);
            m_dtLastTryToSendActivation = DateTime.Now.AddDays(-1);
        }

        protected override void SerializeMembers(XmlDocument doc, XmlNode root)
        {
            base.SerializeMembers(doc, root);
            AddTextField(doc, root, "IsActive", m_bIsActive.ToString());
            AddTextField(doc, root, "PendingActivationCount", m_nPendingActivationCount.ToString());
            // Times are written in the current culture's format, which Convert.ToDateTime also
            // uses when reading them back.
            AddTextField(doc, root, "LastSentActivationDateTime", m_dtLastSentActivation.ToString());
            AddTextField(doc, root, "LastTryToSendActivation", m_dtLastTryToSendActivation.ToString());
        }

        protected override bool DeserializeMembers(XmlDocument doc, XmlNode root)
        {
            base.DeserializeMembers(doc, root);

            string strIsActive = "";
            GetTextField(doc, root, "IsActive", ref strIsActive);
            try
            {
                // Text that cannot be parsed as a boolean falls back to active.
                m_bIsActive = Convert.ToBoolean(strIsActive);
            }
            catch
            {
                m_bIsActive = true;
            }

            string strPendingActivationCount = "";
            GetTextField(doc, root, "PendingActivationCount", ref strPendingActivationCount);
            try
            {
                m_nPendingActivationCount = Convert.ToInt32(strPendingActivationCount);
            }
            catch
            {
                m_nPendingActivationCount = 0;
            }

            string strLastSentActivationDateTime = "";
            GetTextField(doc, root, "LastSentActivationDateTime", ref strLastSentActivationDateTime);
            try
            {
                // An unreadable time falls back to now, which pushes the next daily slot a full
                // day away.
                m_dtLastSentActivation = Convert.ToDateTime(strLastSentActivationDateTime);
            }
            catch
            {
                m_dtLastSentActivation = DateTime.Now;
            }

            string strLastTryToSendActivation = "";
            GetTextField(doc, root, "LastTryToSendActivation", ref strLastTryToSendActivation);
            try
            {
                m_dtLastTryToSendActivation = Convert.ToDateTime(strLastTryToSendActivation);
            }
            catch
            {
                m_dtLastTryToSendActivation = DateTime.Now;
            }

            return true;
        }

        /// <summary>
        /// Active the current activation task
        /// </summary>
        /// <param name="bActive"></param>
        /// <returns></returns>
        public override bool ActiveTask(bool bActive)
        {
            bool bActiveDeactive = false;
            // Returns true only when the flag actually changes; asking for the current state does
            // nothing and returns false, so the caller skips saving.
            if (m_bIsActive != bActive)
            {
                m_bIsActive = bActive;
                bActiveDeactive = true;
            }
            return bActiveDeactive;
        }

        /// <summary>
        /// Calculate the number that the task will to be send to server
        /// </summary>
        /// <returns>Type: true -- match the request; false -- no change</returns>
        /// 
        public override bool CalcPendingActivationCount()
        {
            bool result = false;

            // An inactive task never adds to its count.
            if (m_bIsActive)
            {
                DateTime dtCurrTime = DateTime.Now;
                // Example: last attempt Monday at 09:00. A check on Tuesday at 08:59 does nothing,
                // while Tuesday at 09:00 adds one and moves the attempt time to Tuesday at 09:00.
                // After three idle days, one call still adds only one.
                if (dtCurrTime.AddDays(-1) >= m_dtLastTryToSendActivation)
                {
                    m_nPendingActivationCount++;
                    m_dtLastTryToSendActivation = dtCurrTime;

                    result = true;
                }
            }

            return result;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns>Type: true -- ready to send activation register; false -- not ready to send activation register</returns>
        /// 
        public override bool ReadyToSendActivation()
        {
            bool bRet = false;
            if (base.ReadyToSendActivation())
            {
                bRet = (m_nPendingActivationCount > 0);
            }
            return bRet;
        }

        /// <summary>
        /// Send activation successfully
        /// </summary>
        /// <returns>Type: true -- need to re-setup the available activations; false -- not need to re-setup</returns>
        /// 
        public override bool OnSuccess(BaseActivationManager baseActivationManager)
        {
            // Only the send time is updated; the attempt time that gates
            // CalcPendingActivationCount is left unchanged.
            m_nPendingActivationCount--;
            m_dtLastSentActivation = DateTime.Now;
            return true;
        }

        public override bool OnFailed()
        {
            // The count is left unchanged, so the task stays ready and will be tried again.
            return false;
        }
    }
}
