/*
 * Keeps a local XML file, next to the executable, of dispositions that the gateway accepted. Each
 * call reads the file again and writes it back in full, so nothing is cached between calls. Add
 * nests a server response under the root, Remove drops one message by id, and GetDispositionIds
 * lists the stored disposition ids. The single shared instance is created lazily by Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace program
{
    class SMSCollection
    {
        private const string EMPTY_DISPOSITION_XML = "<dispositions></dispositions>";
        private const string DATA_FILE_NAME = "dispositions.xml";
        private static SMSCollection _instance;

        private void SaveDataFile(string xml)
        {
            File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DATA_FILE_NAME), xml);
        }

        private string ReadDataFile()
        {
            try
            {
                // A missing file yields null, which callers treat as "no dispositions yet".
                return File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DATA_FILE_NAME));
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        public static SMSCollection Instance
        {
            get
            {
                if (_instance == null) _instance = new SMSCollection();

                return _instance;
            }
        }

        /// <summary>
        /// The response's root element is discarded and its children are copied into a new
        /// disposition element. The id and messages that GetDispositionIds and Remove read later
        /// must therefore be direct children of the response root.
        /// </summary>
        public void Add(string disposition)
        {
            string oldfileContent = ReadDataFile();
            XmlDocument oldDoc = new XmlDocument();
            if (!string.IsNullOrEmpty(oldfileContent))
                oldDoc.LoadXml(oldfileContent);
            else
                oldDoc.LoadXml(EMPTY_DISPOSITION_XML);
            XmlDocument newDoc = new XmlDocument();
            newDoc.LoadXml(disposition);
            
            XmlElement newElement = oldDoc.CreateElement("disposition");
            newElement.InnerXml = newDoc.DocumentElement.InnerXml;
            oldDoc.DocumentElement.AppendChild(newElement);

            SaveDataFile(oldDoc.OuterXml);
        }

        public void Remove(int messageId)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(ReadDataFile());

            // The XPath compares each message's id child with messageId as a number and takes the
            // first match, so only one message is removed per call.
            XmlNode nodeToRemove = doc.DocumentElement.SelectSingleNode(string.Format("disposition/messages/message[id={0}]", messageId));

            if (nodeToRemove != null)
            {
                XmlNode parentNode = nodeToRemove.ParentNode;
                parentNode.RemoveChild(nodeToRemove);
                // parentNode is the messages element. When its last message is gone, the whole
                // disposition, its grandparent, is removed from the root, so emptied dispositions
                // no longer appear in GetDispositionIds.
                if (parentNode.ChildNodes.Count == 0) parentNode.ParentNode.ParentNode.RemoveChild(parentNode.ParentNode);
                
                SaveDataFile(doc.OuterXml);
            }
        }

        public List<int> GetDispositionIds()
        {
            XmlDocument doc = new XmlDocument();
            string fileContent = ReadDataFile();
            if (!string.IsNullOrEmpty(fileContent))
                doc.LoadXml(ReadDataFile());
            else
                return new List<int>();

            XmlNodeList dispositionNodes = doc.DocumentElement.SelectNodes("disposition");
            List<int> result = new List<int>();
            // Every disposition needs a numeric id child. Otherwise int.Parse or the null element
            // lookup throws.
            foreach (XmlNode dispositionNode in dispositionNodes) result.Add(int.Parse(dispositionNode["id"].InnerText));
        
            return result;
        }
    }
}
