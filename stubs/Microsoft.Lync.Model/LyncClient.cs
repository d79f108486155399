// Stand-in for the Lync client SDK (Microsoft.Lync.Model): a plain replacement for the running Lync
// client, which is a host program and is not rebuilt. SignIn and SignOut are the stand-in's own.
using Microsoft.Lync.Model.Conversation;
using Microsoft.Lync.Model.Extensibility;
using System;
using System.Collections.Generic;

namespace Microsoft.Lync.Model
{
    /// <summary>
    /// The signed-in client
    /// </summary>
    public class LyncClient
    {
        private static LyncClient _running;

        private LyncClient(string uri)
        {
            Uri = uri;
            ConversationManager = new ConversationManager(this);
        }

        /// <summary>
        /// The signed-in user's URI, for example "sip:user@domain"
        /// </summary>
        public string Uri { get; private set; }

        public ConversationManager ConversationManager { get; private set; }

        /// <summary>
        /// Signs a fresh client in and makes it the running one
        /// </summary>
        public static LyncClient SignIn(string sipUri)
        {
            _running = new LyncClient(sipUri);
            return _running;
        }

        /// <summary>
        /// Signs this client out; afterwards no client is running
        /// </summary>
        public void SignOut()
        {
            if (_running == this)
            {
                _running = null;
            }
        }

        /// <summary>
        /// Returns the running client, or throws ClientNotFoundException when none is signed in
        /// </summary>
        public static LyncClient GetClient(bool sideBySide)
        {
            if (_running == null)
            {
                throw new ClientNotFoundException("No Lync client is running");
            }
            return _running;
        }

        /// <summary>
        /// Returns the running client's automation
        /// </summary>
        public static Automation GetAutomation()
        {
            return new Automation(GetClient(false));
        }
    }

    /// <summary>
    /// A failure reported by the client
    /// </summary>
    public class LyncClientException : Exception
    {
        public LyncClientException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// No client is running
    /// </summary>
    public class ClientNotFoundException : LyncClientException
    {
        public ClientNotFoundException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// The client was not started by the user
    /// </summary>
    public class NotStartedByUserException : LyncClientException
    {
        public NotStartedByUserException(string message) : base(message)
        {
        }
    }

    public enum ContactSetting
    {
        WorkPhone
    }

    public enum ContactInformationType
    {
        DisplayName
    }

    /// <summary>
    /// A way to reach a contact, such as a work phone "tel:" URI
    /// </summary>
    public class ContactEndpoint
    {
        public ContactEndpoint(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; private set; }
    }

    /// <summary>
    /// A person or number known to the client
    /// </summary>
    public class Contact
    {
        private readonly string _displayName;

        public Contact(string uri, string displayName)
        {
            Uri = uri;
            _displayName = displayName;
            Settings = new Dictionary<ContactSetting, object>();
        }

        public string Uri { get; private set; }

        public IDictionary<ContactSetting, object> Settings { get; private set; }

        public object GetContactInformation(ContactInformationType type)
        {
            return _displayName;
        }
    }
}
