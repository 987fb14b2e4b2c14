/*
 * Entry point that runs sendAllMails once on a new GwJrnAgent, ignoring args.
 */
namespace EvraRex
{
    class SendQueuedMails
    {
        static void Main(string[] args)
        {
            new GwJrnAgent().sendAllMails();
        }
    }
}
