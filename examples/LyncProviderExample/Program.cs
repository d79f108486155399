using Microsoft.Lync.Model;
using Microsoft.Lync.Model.Conversation;
using PowerPhoneCti;
using System;

namespace LyncProviderExample
{
    /// <summary>
    /// Does PowerPhone's part for LyncProvider on the Lync client stand-in: signs in, picks the line,
    /// sets the ignore rule, prints the provider's events, dials out and takes calls.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: LyncProviderExample <sip address> <number to dial> <number that rings in>");
                return 1;
            }

            // SignIn makes this the running client that LyncClient.GetClient and GetAutomation
            // return; with no client signed in they throw ClientNotFoundException.
            LyncClient client = LyncClient.SignIn(args[0]);
            LyncProvider.LyncProvider provider = new LyncProvider.LyncProvider();
            foreach (Line line in provider.AvailableLines)
            {
                Console.WriteLine("Line: " + line.Name);
            }
            // Indexing throws when the provider offers no line.
            provider.ActiveLine = provider.AvailableLines[0];
            provider.IgnoreCallCallIdLength = 7;

            provider.NewCallLog += (sender, e) =>
                Console.WriteLine("CallLog " + e.CallLog.CallId + " " + e.CallLog.Type);
            provider.NewCallStateChanged += (sender, e) =>
                Console.WriteLine("CallState " + e.CallId + " " + e.CallState + (e.IsIncomingCallDirection ? " inbound" : " outbound"));
            provider.NewCallTrace += (sender, e) => Console.Write(e.Text);

            provider.MakeCall(args[1]);
            Conversation call = client.ConversationManager.Conversations[client.ConversationManager.Conversations.Count - 1];
            call.Answer();
            call.HangUp();

            // "12345" has five digits, fewer than the length of 7 set above.
            foreach (string caller in new string[] { args[2], "12345" })
            {
                call = client.ConversationManager.RingIn(new Contact("tel:" + caller, caller));
                call.Answer();
                call.HangUp();
            }

            provider.ShutDown();
            return 0;
        }
    }
}
