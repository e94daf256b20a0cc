/*
 * Client-side message status; a queued message maps to Queried.
 */
namespace program
{
    enum MessageStateEnum
    {
        Queried,
        Sent,
        Errored
    }
}
