/*
 * Builds the outgoing JSON messages. Each class's constructor sets the "command" verb (login,
 * pull, push, subscribe or unsubscribe) and, for PBXTypedCommand subclasses, the "type" it acts
 * on, so a caller only creates the object and serializes it with Newtonsoft.Json. Payloads go
 * under a "data" object whose setter is private, so only the constructor fills it. One type can
 * appear with several verbs: "presence" is read with pull, changed with push and watched with
 * subscribe.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace PBXCommunicator
{
    public class PBXCommand
    {
        [JsonProperty("command")]
        public string Command { get; set; }
    }

    /// <summary>
    /// Login is the only command here without "type" and "id". Its constructor creates an empty
    /// UserData, which the caller fills in before sending.
    /// </summary>
    public class PBXCommand_Login : PBXCommand
    {
        [JsonProperty("data")]
        public UserData Data { get; private set; }

        public PBXCommand_Login()
        {
            Data = new UserData();

            Command = "login";
        }

        public class UserData
        {
            [JsonProperty("username")]
            public string UserName { get; set; }

            /// <summary>
            /// Sent under the JSON key "plaintext" rather than a key matching the property name.
            /// </summary>
            [JsonProperty("plaintext")]
            public string Password { get; set; }

            /// <summary>
            /// An int, so it serializes as 0 when never set.
            /// </summary>
            [JsonProperty("lastconnected")]
            public int LastConnected { get; set; }
        }
    }

    public class PBXTypedCommand : PBXCommand
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// No constructor here sets Id, so it stays null unless the caller assigns it. With
        /// Newtonsoft's default settings, a null Id is still written as "id": null.
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }
    }

    public class PBXCommand_Ping : PBXTypedCommand 
    {
        public PBXCommand_Ping()
        {
            Command = "pull";
            Type = "ping";
        }
    }

    public class PBXCommand_Config : PBXTypedCommand
    {
        public PBXCommand_Config()
        {
            Command = "pull";
            Type = "config";
        }
    }

    public class PBXCommand_GetPresenceStates : PBXTypedCommand
    {
        public PBXCommand_GetPresenceStates()
        {
            Command = "pull";
            Type = "presencestates";
        }
    }

    public class PBXCommand_GetExtensionState : PBXTypedCommand
    {
        public PBXCommand_GetExtensionState()
        {
            Command = "pull";
            // Reads presence with "pull". PBXCommand_SetPresenceState and
            // PBXCommand_SubscribePresenceStates use the same "presence" type with "push" and
            // "subscribe".
            Type = "presence";
        }
    }

    public class PBXCommand_SetPresenceState : PBXTypedCommand
    {
        [JsonProperty("data")]
        public StateData Data { get; private set; }
        /// <summary>
        /// The caller's sid is sent inside data, so for sid 3 the payload carries "data":{"sid":3}
        /// alongside "command":"push" and "type":"presence".
        /// </summary>
        public  PBXCommand_SetPresenceState( int sid)
        {
            Command = "push";
            Type = "presence";
            Data = new StateData() {Sid = sid};
        }

        public class StateData 
        {
            [JsonProperty("sid")]
            public int Sid { get; set; }
        }
    }

    public class PBXCommand_SubscribeCall : PBXTypedCommand
    {
        public PBXCommand_SubscribeCall()
        {
            Command = "subscribe";
            Type = "call";
        }
    }

    public class PBXCommand_UnsubscribeCall : PBXTypedCommand
    {
        public PBXCommand_UnsubscribeCall()
        {
            Command = "unsubscribe";
            Type = "call";
        }
    }

    public class PBXCommand_Dial : PBXTypedCommand
    {
        [JsonProperty("data")]
        public CallData Data { get; private set; }

        public PBXCommand_Dial(string number)
        {
            Command = "push";
            Type = "call";
            // The number is passed through exactly as given, without checks or formatting.
            Data = new CallData() { Number = number };
        }

        public class CallData 
        {
            [JsonProperty("number")]
            public string Number { get; set; }
        }
    }

    public class PBXCommand_SmsGetAllDids : PBXTypedCommand
    {
        public PBXCommand_SmsGetAllDids()
        {
            Command = "pull";
            Type = "smsdids";
        }
    }

    public class PBXCommand_SubscribeSms : PBXTypedCommand
    {
        /// <summary>
        /// Subscribes for the given did, sent as data.did. The unsubscribe command further down
        /// carries no did at all.
        /// </summary>
        public PBXCommand_SubscribeSms(string did)
        {
            Command = "subscribe";
            Type = "sms";
            Data = new DidData() {Did = did};
        }

        [JsonProperty("data")]
        public DidData Data { get; private set; }

        public class DidData
        {
            [JsonProperty("did")]
            public string Did { get; set; }
        }
    }

    public class PBXCommand_UnsubscribeSms : PBXTypedCommand
    {
        public PBXCommand_UnsubscribeSms()
        {
            Command = "unsubscribe";
            Type = "sms";
        }
    }

    public class PBXCommand_SubscribePresenceStates : PBXTypedCommand
    {
        public PBXCommand_SubscribePresenceStates()
        {
            Command = "subscribe";
            Type = "presence";
        }
    }

    public class PBXCommand_UnsubscribePresenceStates : PBXTypedCommand
    {
        public PBXCommand_UnsubscribePresenceStates()
        {
            Command = "unsubscribe";
            Type = "presence";
        }
    }

    public class PBXCommand_SendSms : PBXTypedCommand
    {
        [JsonProperty("data")]
        public SmsData Data { get; private set; }

        public PBXCommand_SendSms(string did, string numberTo, string message)
        {
            Command = "push";
            Type = "sms";
            Data = new SmsData() {Did = did, To = numberTo, Body = message};
        }

        public class SmsData
        {
            /// <summary>
            /// Did goes out under the JSON key "from", so the sending did appears as data.from and
            /// the recipient as data.to.
            /// </summary>
            [JsonProperty("from")]
            public string Did { get; set; }
            [JsonProperty("to")]
            public string To { get; set; }
            [JsonProperty("body")]
            public string Body { get; set; }
        }
    }

    public class PBXCommand_SubscribeFax : PBXTypedCommand
    {
        public PBXCommand_SubscribeFax()
        {
            Command = "subscribe";
            Type = "fax";
        }
    }

    public class PBXCommand_UnsubscribeFax : PBXTypedCommand
    {
        public PBXCommand_UnsubscribeFax()
        {
            Command = "unsubscribe";
            Type = "fax";
        }
    }

    public class PBXCommand_SendFax : PBXTypedCommand
    {
        [JsonProperty("data")]
        public FaxData Data { get; private set; }

        /// <summary>
        /// files.ToList() enumerates the sequence once, here, so later changes to the source are
        /// not sent. A null files argument throws ArgumentNullException.
        /// </summary>
        public PBXCommand_SendFax(string numberTo, string recipientName, string message, string myName, string myTelephone, string myEmail, System.Collections.Generic.IEnumerable<FileData> files)
        {
            Command = "push";
            Type = "fax";
            Data = new FaxData() {To = numberTo, RecipientName = recipientName,Message = message, MyName = myName, MyTelephone = myTelephone, MyEmail = myEmail, Files = files.ToList()};
        }

        /// <summary>
        /// One attachment, with its content as a string under "data" and its type under "mime".
        /// </summary>
        public class FileData 
        {
            [JsonProperty("data")]
            public string Data { get; set; }
            [JsonProperty("mime")]
            public string MimeType { get; set; }
        }

        public class FaxData
        {
            [JsonProperty("to")]
            public string To { get; set; }
            [JsonProperty("recipientname")]
            public string RecipientName { get; set; }
            [JsonProperty("message")]
            public string Message { get; set; }
            [JsonProperty("myname")]
            public string MyName { get; set; }
            [JsonProperty("mytelephone")]
            public string MyTelephone { get; set; }
            [JsonProperty("myemail")]
            public string MyEmail { get; set; }
            [JsonProperty("files")]
            public List<FileData> Files { get; set; }
        }
    }
}
