/*
 * Lower-case status strings from the gateway, matched against XML status text.
 */
namespace program
{
    internal class MessageState
    {
        public const string QUEUED = "queued";
        public const string ERRORED = "errored";
    }
}
