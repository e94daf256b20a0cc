/*
 * Operations the SMS gateway client offers: credit lookup, user or company registration, sending a
 * batch of messages and querying one disposition's messages.
 */
using System.Collections.Generic;

namespace program
{
    interface ISMSClient
    {
        int GetCredits();

        string RegisterUser(string email);

        string RegisterCompany(string email, string company_name, string tax_id, string street, string postal_code, string city);
        
        List<SMSItem> SendSms(List<SMSItem> items);

        List<SMSItem> Query(int dispositionId);
    }
}
