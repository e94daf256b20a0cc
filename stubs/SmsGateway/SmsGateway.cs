// A stand-in for the SMS gateway that SMSWindowsClient talks to, written from what the client sends and reads.
// It keeps its accounts and dispositions in memory; it is not the real gateway.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Xml;

namespace stubs
{
    class SmsGateway
    {
        private const string PREFIX = "http://localhost:8765/";
        private const int START_CREDITS = 10;
        private const string QUEUED = "queued";
        private const string DISPOSITION_XML = "<disposition><id>{0}</id><messages>{1}</messages></disposition>";

        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, Account> _accounts = new Dictionary<string, Account>();
        private readonly Dictionary<int, Disposition> _dispositions = new Dictionary<int, Disposition>();
        private TextWriter _log;
        private int _lastId;

        class Account
        {
            public string Password;
            public int Credits;
        }

        class Message
        {
            public int Id;
            public string Status;
            public DateTime QueuedAt;
        }

        class Disposition
        {
            public Account Owner;
            public List<Message> Messages = new List<Message>();
        }

        static void Main()
        {
            new SmsGateway().Start(PREFIX, Console.Out);
            Console.WriteLine("SMS gateway stand-in listening on " + PREFIX);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(string prefix, TextWriter log)
        {
            _log = log;
            _listener.Prefixes.Add(prefix);
            _listener.Start();
            Thread thread = new Thread(Serve);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] answer = Encoding.UTF8.GetBytes(Answer(context.Request, context.Response, body));
                context.Response.OutputStream.Write(answer, 0, answer.Length);
                context.Response.Close();
            }
        }

        private string Answer(HttpListenerRequest request, HttpListenerResponse response, string body)
        {
            string route = request.HttpMethod + " " + request.Url.AbsolutePath;
            if (route == "POST /customers/new/individual/users.xml")
            {
                return Register(HttpUtility.ParseQueryString(body), new string[] { "email" }, response);
            }
            if (route == "POST /customers/new/company/users.xml")
            {
                return Register(HttpUtility.ParseQueryString(body), new string[] { "email", "product", "company_name", "tax_id", "street", "postal_code", "city" }, response);
            }
            if (route == "POST /sms/count")
            {
                return CountParts(body).ToString();
            }

            Account account = Authorise(request);
            if (account == null)
            {
                return Refuse(response, 401);
            }
            if (route == "GET /account/credits")
            {
                return account.Credits.ToString();
            }
            if (route == "POST /dispositions.xml")
            {
                return Send(account, body);
            }

            Match query = Regex.Match(route, @"^GET /dispositions/(\d+)\.xml$");
            Disposition disposition;
            if (query.Success && _dispositions.TryGetValue(int.Parse(query.Groups[1].Value), out disposition) && disposition.Owner == account)
            {
                return Query(query.Groups[1].Value, disposition);
            }

            return Refuse(response, 404);
        }

        private string Refuse(HttpListenerResponse response, int status)
        {
            response.StatusCode = status;
            return string.Empty;
        }

        private Account Authorise(HttpListenerRequest request)
        {
            string header = request.Headers["Authorization"];
            if (header == null || !header.StartsWith("Basic "))
            {
                return null;
            }

            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':', 2);
            Account account;
            if (credentials.Length == 2 && _accounts.TryGetValue(credentials[0], out account) &&
                string.Equals(Convert.ToHexString(MD5.HashData(Encoding.ASCII.GetBytes(account.Password))), credentials[1], StringComparison.OrdinalIgnoreCase))
            {
                return account;
            }

            return null;
        }

        private string Register(NameValueCollection form, string[] requiredFields, HttpListenerResponse response)
        {
            foreach (string field in requiredFields)
            {
                if (string.IsNullOrEmpty(form[field]))
                {
                    return Refuse(response, 422);
                }
            }

            string email = form["email"];
            if (!email.Contains("@") || _accounts.ContainsKey(email))
            {
                return Refuse(response, 422);
            }

            Account account = new Account();
            account.Password = Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLower();
            account.Credits = START_CREDITS;
            _accounts.Add(email, account);
            _log.WriteLine("registered " + email + ", password " + account.Password);

            return string.Format("<user><login>{0}</login><password>{1}</password><credits>{2}</credits></user>",
                                 SecurityElement.Escape(email), account.Password, account.Credits);
        }

        private static int CountParts(string text)
        {
            if (text.Length == 0)
            {
                return 0;
            }

            bool plain = Regex.IsMatch(text, @"^[\x20-\x7E\r\n]*\z");
            int single = plain ? 160 : 70;
            int part = plain ? 153 : 67;
            return text.Length <= single ? 1 : (text.Length + part - 1) / part;
        }

        private string Send(Account account, string body)
        {
            XmlDocument document = new XmlDocument();
            document.LoadXml(body);
            XmlNodeList messageNodes = document.SelectNodes("/disposition/messages/message");

            StringBuilder errors = new StringBuilder();
            foreach (XmlNode messageNode in messageNodes)
            {
                string error = !Regex.IsMatch(messageNode["recipient"].InnerText, @"^\+?\d{9,15}\z") ? "recipient is not a phone number"
                             : messageNode["body"].InnerText.Length == 0 ? "body is empty" : null;
                if (error != null)
                {
                    errors.AppendFormat("<error><message>{0}</message><details><key>{1}</key></details></error>",
                                        error, SecurityElement.Escape(messageNode["key"].InnerText));
                }
            }
            if (errors.Length > 0)
            {
                return "<error-response><errors>" + errors + "</errors></error-response>";
            }

            Disposition disposition = new Disposition();
            disposition.Owner = account;
            int dispositionId = ++_lastId;
            _dispositions.Add(dispositionId, disposition);

            StringBuilder answer = new StringBuilder();
            foreach (XmlNode messageNode in messageNodes)
            {
                Message message = new Message();
                message.Id = ++_lastId;
                int parts = CountParts(messageNode["body"].InnerText);
                if (parts <= account.Credits)
                {
                    account.Credits -= parts;
                    message.Status = QUEUED;
                    message.QueuedAt = DateTime.UtcNow;
                }
                else
                {
                    message.Status = "errored";
                }
                disposition.Messages.Add(message);
                answer.AppendFormat("<message><key>{0}</key><id>{1}</id><status>{2}</status></message>",
                                    SecurityElement.Escape(messageNode["key"].InnerText), message.Id, message.Status);
            }

            return string.Format(DISPOSITION_XML, dispositionId, answer);
        }

        private string Query(string dispositionId, Disposition disposition)
        {
            StringBuilder answer = new StringBuilder();
            foreach (Message message in disposition.Messages)
            {
                if (message.Status == QUEUED && DateTime.UtcNow - message.QueuedAt >= TimeSpan.FromSeconds(1))
                {
                    message.Status = "sent";
                }
                answer.AppendFormat("<message><id>{0}</id><status>{1}</status></message>", message.Id, message.Status);
            }

            return string.Format(DISPOSITION_XML, dispositionId, answer);
        }
    }
}
