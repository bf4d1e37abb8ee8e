/*
 * SuperSocket server whose receive filter factory is built from a text encoding and start and end
 * marks. The defaults are the GBK encoding and the ";\r" end mark.
 */
using System.Text;
using SuperSocket.SocketBase;
using SuperSocket.SocketBase.Config;

namespace briteDor.tool.Server
{
    public class RAppServer : AppServer<RAppSession, RRequestInfo>
    {
        public static Encoding Encoder = Encoding.GetEncoding("gbk");
        public static string StartMark = string.Empty;
        public static string EndMark = ";\r";

        public RAppServer()
            : base(new RReceiveFilterFactory(Encoder, StartMark, EndMark))
        {
            
        }
        /// <summary>
        /// The base constructor runs before the assignments. Because the fields are static, the new
        /// values apply to every server created later with the default constructor.
        /// </summary>
        public RAppServer(Encoding encoder, string startMark, string endMark)
            : base(new RReceiveFilterFactory(encoder, startMark, endMark))
        {
            Encoder = encoder;
            StartMark = startMark;
            EndMark = endMark;
        }
    }
}
