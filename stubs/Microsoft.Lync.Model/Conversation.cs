// Stand-in for the Lync client SDK (Microsoft.Lync.Model.Conversation): conversations of the running
// client, played through in memory. RingIn, Answer and HangUp are the stand-in's own, so that a
// caller can play the far end.
using System;
using System.Collections.Generic;

namespace Microsoft.Lync.Model.Conversation
{
    public enum ModalityTypes
    {
        AudioVideo
    }

    public enum ModalityState
    {
        Disconnected,
        Connecting,
        Notified,
        Connected
    }

    public enum ConversationState
    {
        Active,
        Terminated
    }

    public enum ConversationProperty
    {
        Subject
    }

    /// <summary>
    /// Holds the client's conversations and reports new ones
    /// </summary>
    public class ConversationManager
    {
        private readonly LyncClient _client;

        internal ConversationManager(LyncClient client)
        {
            _client = client;
            Conversations = new List<Conversation>();
        }

        public event EventHandler<ConversationManagerEventArgs> ConversationAdded;

        public IList<Conversation> Conversations { get; private set; }

        /// <summary>
        /// Lets the caller ring in: the conversation is added with the self participant, the caller
        /// joins and the audio modality goes to Notified
        /// </summary>
        public Conversation RingIn(Contact caller)
        {
            Conversation conversation = new Conversation(new Contact(_client.Uri, _client.Uri));
            Add(conversation);
            conversation.AddParticipant(caller);
            conversation.AudioVideo.ChangeState(ModalityState.Notified);
            return conversation;
        }

        /// <summary>
        /// Places a call: the conversation is added with both participants while its audio
        /// modality is Connecting
        /// </summary>
        internal void StartCall(Contact callee)
        {
            Conversation conversation = new Conversation(new Contact(_client.Uri, _client.Uri));
            conversation.Participants.Add(new Participant(callee, false));
            conversation.AudioVideo.State = ModalityState.Connecting;
            Add(conversation);
            conversation.AudioVideo.RaiseStateChanged(ModalityState.Disconnected);
        }

        private void Add(Conversation conversation)
        {
            Conversations.Add(conversation);
            if (ConversationAdded != null)
            {
                ConversationAdded(this, new ConversationManagerEventArgs(conversation));
            }
        }
    }

    public class ConversationManagerEventArgs : EventArgs
    {
        public ConversationManagerEventArgs(Conversation conversation)
        {
            Conversation = conversation;
        }

        public Conversation Conversation { get; private set; }
    }

    /// <summary>
    /// One conversation with its participants and its audio modality
    /// </summary>
    public class Conversation
    {
        internal Conversation(Contact self)
        {
            State = ConversationState.Active;
            Participants = new List<Participant>();
            Participants.Add(new Participant(self, true));
            Properties = new Dictionary<ConversationProperty, object>();
            // An ordinary call has no subject
            Properties[ConversationProperty.Subject] = null;
            Modalities = new Dictionary<ModalityTypes, Modality>();
            Modalities[ModalityTypes.AudioVideo] = new Modality(this);
        }

        public event EventHandler<ParticipantCollectionChangedEventArgs> ParticipantAdded;

        public event EventHandler<ConversationStateChangedEventArgs> StateChanged;

        public ConversationState State { get; private set; }

        public IList<Participant> Participants { get; private set; }

        public IDictionary<ConversationProperty, object> Properties { get; private set; }

        public IDictionary<ModalityTypes, Modality> Modalities { get; private set; }

        internal Modality AudioVideo
        {
            get { return Modalities[ModalityTypes.AudioVideo]; }
        }

        /// <summary>
        /// Answers a ringing call, or the far end answers a dialled one
        /// </summary>
        public void Answer()
        {
            if (AudioVideo.State == ModalityState.Notified || AudioVideo.State == ModalityState.Connecting)
            {
                AudioVideo.ChangeState(ModalityState.Connected);
            }
        }

        /// <summary>
        /// Hangs up a connected call and ends the conversation
        /// </summary>
        public void HangUp()
        {
            if (AudioVideo.State == ModalityState.Connected)
            {
                AudioVideo.ChangeState(ModalityState.Disconnected);
            }
            ConversationState oldState = State;
            State = ConversationState.Terminated;
            if (StateChanged != null)
            {
                StateChanged(this, new ConversationStateChangedEventArgs(oldState, State));
            }
        }

        internal void AddParticipant(Contact contact)
        {
            Participant participant = new Participant(contact, false);
            Participants.Add(participant);
            if (ParticipantAdded != null)
            {
                ParticipantAdded(this, new ParticipantCollectionChangedEventArgs(participant));
            }
        }
    }

    /// <summary>
    /// A way of talking in a conversation, such as audio
    /// </summary>
    public class Modality
    {
        internal Modality(Conversation conversation)
        {
            Conversation = conversation;
            State = ModalityState.Disconnected;
        }

        public event EventHandler<ModalityStateChangedEventArgs> ModalityStateChanged;

        public Conversation Conversation { get; private set; }

        public ModalityState State { get; internal set; }

        internal void ChangeState(ModalityState newState)
        {
            ModalityState oldState = State;
            State = newState;
            RaiseStateChanged(oldState);
        }

        internal void RaiseStateChanged(ModalityState oldState)
        {
            if (ModalityStateChanged != null)
            {
                ModalityStateChanged(this, new ModalityStateChangedEventArgs(oldState, State));
            }
        }
    }

    public class ModalityStateChangedEventArgs : EventArgs
    {
        public ModalityStateChangedEventArgs(ModalityState oldState, ModalityState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ModalityState OldState { get; private set; }
        public ModalityState NewState { get; private set; }
    }

    /// <summary>
    /// Someone in a conversation; IsSelf marks the signed-in user
    /// </summary>
    public class Participant
    {
        internal Participant(Contact contact, bool isSelf)
        {
            Contact = contact;
            IsSelf = isSelf;
        }

        public Contact Contact { get; private set; }
        public bool IsSelf { get; private set; }
    }

    public class ParticipantCollectionChangedEventArgs : EventArgs
    {
        public ParticipantCollectionChangedEventArgs(Participant participant)
        {
            Participant = participant;
        }

        public Participant Participant { get; private set; }
    }

    public class ConversationStateChangedEventArgs : EventArgs
    {
        public ConversationStateChangedEventArgs(ConversationState oldState, ConversationState newState)
        {
            OldState = oldState;
            NewState = newState;
        }

        public ConversationState OldState { get; private set; }
        public ConversationState NewState { get; private set; }
    }
}
