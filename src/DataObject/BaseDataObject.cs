using System;
using System.Xml;

namespace MelsaVex.Helper.DataObject
{
    /// <summary>
    /// An object that writes its fields as child elements of one element named after its class.
    /// </summary>
    public abstract class BaseDataObject
    {
        protected int m_nDataVersion;

        protected BaseDataObject(int nDataVersion)
        {
            m_nDataVersion = nDataVersion;
        }

        protected abstract void SerializeMembers(XmlDocument doc, XmlNode root);

        protected abstract bool DeserializeMembers(XmlDocument doc, XmlNode root);

        protected void AddTextField(XmlDocument doc, XmlNode root, string strName, string strValue)
        {
            XmlElement eleField = doc.CreateElement(strName);
            eleField.InnerText = strValue;
            root.AppendChild(eleField);
        }

        /// <summary>
        /// Leaves strValue as it is when root has no such child.
        /// </summary>
        protected void GetTextField(XmlDocument doc, XmlNode root, string strName, ref string strValue)
        {
            XmlElement eleField = root[strName];
            if (eleField != null)
            {
                strValue = eleField.InnerText;
            }
        }

        public static string Serialize(BaseDataObject dataObj)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement eleRoot = doc.CreateElement(dataObj.GetType().Name);
            doc.AppendChild(eleRoot);
            dataObj.SerializeMembers(doc, eleRoot);
            return eleRoot.OuterXml;
        }

        /// <summary>
        /// Makes the type through its parameterless constructor; null when that or reading fails.
        /// </summary>
        public static BaseDataObject Deserialize(Type type, string strXml)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.LoadXml(strXml);

                BaseDataObject dataObj = (BaseDataObject)Activator.CreateInstance(type);
                if (dataObj.DeserializeMembers(doc, doc.DocumentElement))
                {
                    return dataObj;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }
    }
}
