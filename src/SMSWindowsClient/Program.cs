/*
 * Command-line front end that picks a command from the first argument, checks its argument count
 * and prints what an SmsApiClient returns: one value, or one line per item. Credits, send and
 * query give the client a login and password through CreateClient. The dispositions and remove
 * commands go to SMSCollection.Instance instead of a client. Any exception prints its message to
 * standard error and exits 1. An unknown command or a wrong argument count prints the usage text
 * and exits 1, and success exits 0.
 */
using System;
using System.Collections.Generic;

namespace program
{
    class Program
    {
        private const string USAGE = @"usage: SMSWindowsClient COMMAND ARGS
  register-user EMAIL
  register-company EMAIL COMPANY_NAME TAX_ID STREET POSTAL_CODE CITY
  count TEXT
  credits LOGIN PASSWORD
  send LOGIN PASSWORD PHONE TEXT [PHONE TEXT]...
  query LOGIN PASSWORD DISPOSITION_ID
  dispositions
  remove MESSAGE_ID";

        static int Main(string[] args)
        {
            // With no arguments the command is empty, so it matches no case and falls through to
            // the usage text.
            string command = args.Length > 0 ? args[0] : string.Empty;
            try
            {
                switch (command)
                {
                    case "register-user" when args.Length == 2:
                        Console.WriteLine(new SmsApiClient().RegisterUser(args[1]));
                        return 0;
                    case "register-company" when args.Length == 7:
                        Console.WriteLine(new SmsApiClient().RegisterCompany(args[1], args[2], args[3], args[4], args[5], args[6]));
                        return 0;
                    case "count" when args.Length == 2:
                        Console.WriteLine(new SmsApiClient().RetrieveLength(args[1]));
                        return 0;
                    case "credits" when args.Length == 3:
                        Console.WriteLine(CreateClient(args).GetCredits());
                        return 0;
                    // Needs LOGIN, PASSWORD and at least one PHONE TEXT pair, so one pair is 5
                    // arguments and two pairs are 7. An even count means a phone without a text
                    // and shows the usage.
                    case "send" when args.Length >= 5 && args.Length % 2 == 1:
                        Send(args);
                        return 0;
                    case "query" when args.Length == 4:
                        foreach (SMSItem item in CreateClient(args).Query(int.Parse(args[3])))
                        {
                            Console.WriteLine(item.Id + " " + item.Status);
                        }
                        return 0;
                    // This case has no argument-count guard, so any extra arguments are ignored.
                    case "dispositions":
                        foreach (int dispositionId in SMSCollection.Instance.GetDispositionIds())
                        {
                            Console.WriteLine(dispositionId);
                        }
                        return 0;
                    case "remove" when args.Length == 2:
                        SMSCollection.Instance.Remove(int.Parse(args[1]));
                        return 0;
                }
            }
            catch (Exception e)
            {
                // int.Parse failures and errors from the client end here, and only the exception
                // message is printed, not the usage.
                Console.Error.WriteLine(e.Message);
                return 1;
            }

            Console.Error.WriteLine(USAGE);
            return 1;
        }

        private static SmsApiClient CreateClient(string[] args)
        {
            RegistrationData registrationData = new RegistrationData();
            registrationData.UserName = args[1];
            registrationData.Password = args[2];

            SmsApiClient client = new SmsApiClient();
            client.RegistrationData = registrationData;
            return client;
        }

        private static void Send(string[] args)
        {
            SmsApiClient client = CreateClient(args);
            // Subscribed before SendSms so that any CreditsChanged raised while sending is
            // printed.
            client.CreditsChanged += PrintCredits;

            List<SMSItem> items = new List<SMSItem>();
            // Pairs start after LOGIN and PASSWORD. With 7 arguments i takes 3 and 5, so phones
            // come from args[3] and args[5] and texts from args[4] and args[6].
            for (int i = 3; i < args.Length; i += 2)
            {
                SMSItem item = new SMSItem();
                item.Phone = args[i];
                item.Message = args[i + 1];
                items.Add(item);
            }

            foreach (SMSItem item in client.SendSms(items))
            {
                Console.WriteLine(item.Id + " " + item.Phone + " " + (item.IsSent ? "sent" : "not sent"));
            }
        }

        private static void PrintCredits(int credits)
        {
            Console.WriteLine("credits left: " + credits);
        }
    }
}
