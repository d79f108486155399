// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Extensibility): starts conversations on the
// running stand-in client.
using Microsoft.Lync.Model.Conversation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.Lync.Model.Extensibility
{
    public enum AutomationModalities
    {
        Audio
    }

    public enum AutomationModalitySettings
    {
    }

    /// <summary>
    /// The window of a started conversation
    /// </summary>
    public class ConversationWindow
    {
    }

    /// <summary>
    /// Starts conversations on the client
    /// </summary>
    public class Automation
    {
        private readonly LyncClient _client;

        internal Automation(LyncClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Places the call at once: the conversation with the invitee is added, its audio modality
        /// goes to Connecting, then the callback runs. A bare number is called as "tel:number"; an
        /// empty invitee fails the start, which EndStartConversation reports.
        /// </summary>
        public IAsyncResult BeginStartConversation(AutomationModalities modalities, IEnumerable<string> participantUris,
            IDictionary<AutomationModalitySettings, object> settings, AsyncCallback callback, object state)
        {
            string uri = participantUris.First();
            TaskCompletionSource<ConversationWindow> result = new TaskCompletionSource<ConversationWindow>(state);
            if (uri.Length == 0)
            {
                result.SetException(new LyncClientException("The invitee has no address"));
            }
            else
            {
                if (!uri.Contains(":"))
                {
                    uri = "tel:" + uri;
                }
                _client.ConversationManager.StartCall(new Contact(uri, uri));
                result.SetResult(new ConversationWindow());
            }
            if (callback != null)
            {
                callback(result.Task);
            }
            return result.Task;
        }

        public ConversationWindow EndStartConversation(IAsyncResult asyncResult)
        {
            Task<ConversationWindow> start = (Task<ConversationWindow>)asyncResult;
            if (start.IsFaulted)
            {
                throw start.Exception.InnerException;
            }
            return start.Result;
        }
    }
}
