/*
 * Client for an HTTP SMS gateway. Every URL is the host name, read from an embedded configuration
 * resource, plus a path. Registration calls POST form data without credentials. GetCredits,
 * SendSms and Query authenticate with RegistrationData and need it set first. SendSms builds an
 * XML disposition whose messages are keyed "msg0", "msg1" and so on. It posts the disposition,
 * raises CreditsChanged with a fresh credit count, then maps the response back by key. An error
 * response yields the failed items. Otherwise the response is stored in SMSCollection and each
 * item's IsSent and Id are set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Xml;
using System.Reflection;

namespace program
{
    class SmsApiClient:ISMSClient
    {
        private const string NEW_INDIVIDUAL_USER = "/customers/new/individual/users.xml";
        private const string NEW_COMPANY_USER = "/customers/new/company/users.xml";
        private const string ACCOUNT_CREDITS = "/account/credits";
        private const string NEW_DISPOSITION = "/dispositions.xml";
        private const string QUERY = "/dispositions/{0}.xml";

        /// <summary>
        /// SendSms raises this after every post with the result of GetCredits, which may be -1.
        /// </summary>
        public delegate void OnCreditsChanged(int credits);

        public event OnCreditsChanged CreditsChanged;
        
        /// <summary>
        /// GetCredits, Query and SendSms dereference this, so it must be assigned before calling
        /// them. RegisterUser and RegisterCompany do not use it.
        /// </summary>
        public RegistrationData RegistrationData
        {
            set
            {
                _registrationData = value;
            }
            get
            {
                return _registrationData;
            }
        }

        private RegistrationData _registrationData;

        /// <summary>
        /// Re-reads the resource on every access, and Post and Get each read it twice. A missing
        /// resource, bad XML, or a root without a host element carrying a name attribute all throw
        /// inside the try, so the default URL is returned.
        /// </summary>
        private string HostName
        {
            get
            {
                string fileName = "serwis.configuration.xml";
                string result = "https://api.sms-gateway.example";

                Stream configfile = Assembly.GetExecutingAssembly().GetManifestResourceStream(fileName);
                try
                {
                    XmlDocument document = new XmlDocument();
                    document.Load(configfile);
                    if (document.DocumentElement != null && document.DocumentElement.ChildNodes.Count > 0)
                    {
                        result = document.DocumentElement["host"].Attributes["name"].InnerText;
                    }
                }
                catch (Exception)
                {
                }
                return result;
            }
        }

        public int GetCredits()
        {
            // -1 marks a request failure. int.TryParse sets result to 0 when the body is not a
            // number, so an unparsable reply returns 0, not -1.
            int result = -1;
            string hostName = HostName + ACCOUNT_CREDITS;
            try
            {
                string response = Get(hostName,
                                      RegistrationData.UserName,
                                      RegistrationData.Password);                
                int.TryParse(response, out result);
            }
            catch(Exception)
            {
                result = -1;
            }

            return result;
        }

        public string RegisterUser(string email)
        {
            string hostName = HostName + NEW_INDIVIDUAL_USER;
            string[] elements = new string[] { "email", "product" };
            string[] data = new string[] { email, Constants.PRODUCT };
            
            return Post(hostName, 
                        BuildEncodedQueryString(elements, data), 
                        false, 
                        ContentType.FORM_URL_ENCODED);
        }

        public string RetrieveLength(string message)
        {
            // Posts the raw text as plain UTF-8, which matches StreamWriter's default encoding,
            // and returns the server's reply as a string.
            string hostName = HostName + "/sms/count";
            return Post(hostName, 
                        message, 
                        false, 
                        "text/plain;charset=utf-8");
        }

        public string RegisterCompany(string email, string company_name, string tax_id, string street, string postal_code, string city)
        {
            string hostName = HostName + NEW_COMPANY_USER;
            // The two arrays are parallel, so the names and values must stay in the same order and
            // the same count.
            string[] elements = new string[] { "email", "product", "company_name", "tax_id", "street", "postal_code", "city" };
            string[] data = new string[] { email, Constants.PRODUCT, company_name, tax_id, street, postal_code, city };                         
            
            return Post(hostName,
                        BuildEncodedQueryString(elements, data), 
                        false, 
                        ContentType.FORM_URL_ENCODED);
        }

        public List<SMSItem> SendSms(List<SMSItem> items)
        {
            string hostName = HostName + NEW_DISPOSITION;

            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version='1.0' encoding='UTF-8'?>");
            sb.Append("<disposition>");
            sb.Append("<messages>");
            
            // Keys are built before the XML, and the same dictionary is later used to match the
            // response's key elements back to items.
            Dictionary<string, SMSItem> sentMessages = Assign(items);
            foreach (KeyValuePair<string, SMSItem> kvp in sentMessages)
            {                
                sb.Append(kvp.Value.ToXmlMessage(kvp.Key));
            }

            sb.Append("</messages>");
            sb.Append("</disposition>");
           
            string response = Post(hostName,
                                   sb.ToString(),
                                   true,
                                   ContentType.XML);
            
            // Runs even when the response is an error-response, and costs one extra GET.
            if (CreditsChanged != null) CreditsChanged(GetCredits());

            return ProcessResponse(response, sentMessages);
        }

        /// <summary>
        /// Expects a root with messages/message children that each have id and status elements. A
        /// missing element throws NullReferenceException.
        /// </summary>
        public List<SMSItem> Query(int dispositionId)
        {
            List<SMSItem> items = new List<SMSItem>();
            string hostNameTemplate = HostName + QUERY;

            string response = Get(string.Format(hostNameTemplate, dispositionId), RegistrationData.UserName,
                                  RegistrationData.Password);

            XmlDocument document = new XmlDocument();
            document.LoadXml(response);

            XmlNodeList messageNodeList = document.DocumentElement.SelectNodes("messages/message");
            SMSItem item;
            foreach (XmlNode messageNode in messageNodeList)
            {
                item = new SMSItem();
                item.Id = messageNode["id"].InnerText;
                item.Status = GetStatusValue(messageNode["status"].InnerText);
                items.Add(item);
            }

            return items;
        }

        private MessageStateEnum GetStatusValue(string statusString)
        {            
            // Matching is case-insensitive, so "SENT" maps to Sent. Any unknown text counts as
            // Errored.
            switch(statusString.ToLower())
            {
                case MessageState.ERRORED:
                    return MessageStateEnum.Errored;
                case MessageState.QUEUED:
                    return MessageStateEnum.Queried;
                 case "sent":
                    return MessageStateEnum.Sent;
                default:
                    return MessageStateEnum.Errored;
            }
        }

        private List<SMSItem> ProcessResponse(string response, Dictionary<string, SMSItem> sentMessages)
        {
            List<SMSItem> result;
            if (IsError(response))
            {
                result = ProcessError(response, sentMessages);
            }
            else
            {
                // Only successful responses are written to the local dispositions file.
                AddToSmsCollection(response);
                result = SetMessagesStatus(response, sentMessages);
            }

            return result;
        }

        private List<SMSItem> SetMessagesStatus(string response, Dictionary<string, SMSItem> sentMessages)
        {   
            XmlDocument responseDocument = new XmlDocument();
            responseDocument.LoadXml(response);
            
            // The '//' path takes the first disposition/messages found anywhere in the document.
            XmlNode messagesNode = responseDocument.DocumentElement.SelectSingleNode("//disposition/messages");
            
            string key;
            foreach(XmlNode messageNode in messagesNode.ChildNodes)
            {
                key = messageNode["key"].InnerText;
                if (sentMessages.ContainsKey(key))
                {
                    // Unlike GetStatusValue, this comparison is case-sensitive. Any other status
                    // leaves IsSent at its prior value.
                    if (messageNode["status"].InnerText == MessageState.QUEUED)
                    {
                        sentMessages[key].IsSent = true;
                    }
                    else if (messageNode["status"].InnerText == MessageState.ERRORED)
                    {
                        sentMessages[key].IsSent = false;
                    }
                }

                // Runs for every message node, even one whose key failed the check above, so every
                // key in the response must be one that was sent.
                sentMessages[key].Id = messageNode["id"].InnerText;
            }

            // Returns every sent item, including any the response did not mention.
            return ToList(sentMessages.Values);
        }

        private List<SMSItem> ToList(Dictionary<string, SMSItem>.ValueCollection valueCollection)
        {
            List<SMSItem> result = new List<SMSItem>();
            // Order follows the dictionary's enumeration.
            foreach (SMSItem item in valueCollection)
            {
                result.Add(item);
            }

            return result;
        }

        private void AddToSmsCollection(string response)
        {
           SMSCollection.Instance.Add(response);
        }

        private bool IsError(string response)
        {
            XmlDocument responseDocument = new XmlDocument();
            responseDocument.LoadXml(response);

            // '//' finds an error-response element at any depth, including the root itself.
            XmlNode errorResponse = responseDocument.DocumentElement.SelectSingleNode("//error-response");
            return errorResponse == null ? false : true;
        }

        private List<SMSItem> ProcessError(string response, Dictionary<string, SMSItem> sentMessages)
        {
            List<SMSItem> failedMessages = new List<SMSItem>();
            XmlDocument responseDocument = new XmlDocument();
            responseDocument.LoadXml(response);

            XmlNode errorsNode = responseDocument.DocumentElement.SelectSingleNode("//error-response/errors");
            
            if(errorsNode != null)
            {
                // Only errors with a details/key naming a sent message are counted, and an error
                // without a key is ignored. Two errors naming the same key add that item twice.
                foreach (XmlNode errorNode in errorsNode.ChildNodes)
                {
                    XmlNode messageKey = errorNode.SelectSingleNode("details/key");
                    if (messageKey != null &&
                        sentMessages.ContainsKey(messageKey.InnerText))
                    {
                        sentMessages[messageKey.InnerText].IsSent = false;
                        failedMessages.Add(sentMessages[messageKey.InnerText]);
                    }
                }
            }

            return failedMessages;
        }

        /// <summary>
        /// Keys are "msg" plus the list index, so three items give msg0, msg1 and msg2. An empty
        /// list gives an empty dictionary and an empty messages element.
        /// </summary>
        private Dictionary<string, SMSItem> Assign(List<SMSItem> items)
        {
            Dictionary<string, SMSItem> assignment = new Dictionary<string, SMSItem>();
            string messageKeyPrefix = "msg";
            for (int i = 0; i < items.Count; i++)
            {
                assignment.Add(messageKeyPrefix + i, items[i]);
            }

            return assignment;
        }


        private string Post(string host, string data, bool authorizationNeeded, string contentType)
        {
            // This is a process-wide ServicePointManager setting. It stops the Expect:
            // 100-continue handshake, so the body is sent immediately.
            ServicePointManager.Expect100Continue = false;
            HttpWebRequest request = WebRequest.Create(host) as HttpWebRequest;
            request.Method = "POST";
            request.ContentType = contentType;
            if (authorizationNeeded)
            {
                // The password here is the MD5 hex digest from RegistrationData. The explicit
                // header is sent with the first request, and the credential cache answers a Basic
                // challenge for the host URL.
                NetworkCredential myNetworkCredential = new NetworkCredential(_registrationData.UserName, _registrationData.Password);
                CredentialCache myCredentialCache = new CredentialCache();
                myCredentialCache.Add(new Uri(HostName), "Basic", myNetworkCredential);

                request.Credentials = myCredentialCache;
                SetBasicAuthHeader(request, _registrationData.UserName, _registrationData.Password);
            }

            using (Stream stream = request.GetRequestStream())
            {
                // StreamWriter defaults to UTF-8 without a byte order mark. Disposing the request
                // stream after Flush ends the body.
                StreamWriter writer = new StreamWriter(stream);
                writer.Write(data);
                writer.Flush();
            }

            StringBuilder sb = new StringBuilder();
            // GetResponse throws WebException on a non-success HTTP status, and that exception
            // propagates to the caller.
            WebResponse response = request.GetResponse();
            using (Stream responseStream = response.GetResponseStream())
            {
                int count = 0;
                do
                {
                    byte[] buf = new byte[8192];
                    count = responseStream.Read(buf, 0, buf.Length);

                    if (count != 0)
                    {
                        // Each 8 KB chunk is decoded as ASCII on its own, so any non-ASCII byte in
                        // the reply becomes '?'.
                        sb.Append(Encoding.ASCII.GetString(buf, 0, count));
                    }
                }
                while (count > 0);
            }

            return sb.ToString();
        }

        /// <summary>
        /// Builds a pre-emptive Basic header. For user "a" and password "b", "a:b" encodes to
        /// "YTpi". Encoding.Default is the system code page, so non-ASCII names depend on the
        /// machine.
        /// </summary>
        private void SetBasicAuthHeader(HttpWebRequest request, String username, String password)
        {
            string authInfo = username + ":" + password;

            authInfo = Convert.ToBase64String(Encoding.Default.GetBytes(authInfo));
            request.Headers["Authorization"] = "Basic " + authInfo;
        }

        /// <summary>
        /// Same authentication and reading scheme as Post, but with no body. Query and GetCredits
        /// pass the RegistrationData values to it.
        /// </summary>
        private string Get(string host, string username, string password)
        {
            ServicePointManager.Expect100Continue = false;
          
            StringBuilder sb = new StringBuilder();

            HttpWebRequest request = WebRequest.Create(host) as HttpWebRequest;
            request.Method = "GET";
            request.Accept = "*/*";

            NetworkCredential myNetworkCredential = 
                new NetworkCredential(username, password);
            CredentialCache myCredentialCache = new CredentialCache();
            myCredentialCache.Add(
                                  new Uri(HostName), 
                                  "Basic", 
                                  myNetworkCredential
                                  );
            request.Credentials = myCredentialCache;
            SetBasicAuthHeader(request, username, password);

            WebResponse response = request.GetResponse();
            using (Stream responseStream = response.GetResponseStream())
            {
                int count = 0;

                do
                {
                    byte[] buf = new byte[8192];
                    count = responseStream.Read(buf, 0, buf.Length);

                    if (count != 0)
                    {
                        sb.Append(Encoding.ASCII.GetString(buf, 0, count));
                    }
                }
                while (count > 0);
            }

            return sb.ToString();
        }

        private string BuildEncodedQueryString(string[] elements, string[] data)
        {
            // Throws when the two arrays are not the same length.
            if(elements.Length != data.Length) throw new Exception("Ilość elementów musi być równa ilości danych");

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < elements.Length; i++)
            {
                sb.Append(string.Format("{0}={1}&", elements[i], System.Web.HttpUtility.UrlEncode(data[i])));
            }
            string result = sb.ToString();
            // Drops the trailing '&'. With empty arrays the string is empty and Remove(-1, 1)
            // throws ArgumentOutOfRangeException.
            result = result.Remove(result.Length - 1, 1);
            return result;
        }
    }
}
