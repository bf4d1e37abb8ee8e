/*
 * Holds the parsed fields of one ASCII message in the robot protocol, along with the single-letter
 * tags that mark an order or the type of a response: ack, nak, cancel or event.
 */
using MECF.Framework.Common.Communications;

namespace briteDor.Modules.Robot
{
    public class RorzeRobot751Message : AsciiMessage
    {
        public int UNo { get; set; }

        public int SeqNo { get; set; }
        public string Status { get; set; }

        public string Ackcd { get; set; }
        public string Command { get; set; }
        public string[] Data { get; set; }

        public string ErrorCode { get; set; }
        public string EvNo { get; set; }
        public string EvDate { get; set; }

        public string EvData { get; set; }

    }


    
    public class RorzeRobot751ProtocolTag
    {
        public const string tag_order = "o";
        public const string response_ack = "a";
        public const string response_nak = "n";
        public const string response_cancel = "c";
        public const string response_event = "e";

    }





    


}
