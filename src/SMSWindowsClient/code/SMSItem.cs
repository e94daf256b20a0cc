/*
 * Holds one outgoing or queried SMS. The caller sets Phone and Message. SmsApiClient sets IsSent
 * and Id from the gateway response, and sets Status when querying.
 */
using System.Security;

namespace program
{
    class SMSItem
    {
        public string Phone
        {
            get
            {
                return _phone;
            }
            set
            {
                _phone = value;
            }
        }

        private string _phone;

        public string Message
        {
            get
            {
                return _message;
            }
            set
            {
                _message = value;
            }
        }

        private string _message;

        public bool IsSent
        {
            get
            {
                return _isSent;
            }
            set
            {
                _isSent = value;
            }
        }

        private bool _isSent;

        /// <summary>
        /// Server-assigned message id, kept as the text from the response.
        /// </summary>
        private string _id;
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// A new item starts as Queried until a query result replaces it.
        /// </summary>
        private MessageStateEnum _status = MessageStateEnum.Queried;

        public MessageStateEnum Status
        {
            get
            {
                return _status;
            }
            set
            {
                _status = value;
            }
        }

        public string ToXmlMessage(string messageKey)
        {
            // SecurityElement.Escape turns &, <, >, " and ' into entities, so a body "a<b" becomes
            // <body>a&lt;b</body>. The key is inserted unescaped. Assign produces keys such as
            // "msg0".
            return string.Format(@"<message><key>{0}</key><recipient>{1}</recipient><body>{2}</body></message>", messageKey, SecurityElement.Escape(Phone), SecurityElement.Escape(Message));
        }
    }
}
