/*
 * Content-Type header values passed to SmsApiClient.Post.
 */
namespace program
{
    class ContentType
    {
        public const string FORM_URL_ENCODED = @"application/x-www-form-urlencoded";
        public const string XML = @"text/xml";
    }
}
