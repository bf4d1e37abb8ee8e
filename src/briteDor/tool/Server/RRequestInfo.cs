// RRequestInfo: RAppServer 的请求类型
using SuperSocket.SocketBase.Protocol;

namespace briteDor.tool.Server
{
    /// <summary>
    /// 一条完整请求: 去掉起始/结束标记后的文本
    /// </summary>
    public class RRequestInfo : IRequestInfo
    {
        /// <summary>命令类型, 即第一个 ':' 之前的部分 (如 MOV、GET、ACK)</summary>
        public string Key { get; private set; }

        /// <summary>整条请求文本</summary>
        public string Body { get; private set; }

        public RRequestInfo(string body)
        {
            Body = body;
            // With no colon, the whole body is the key. An empty body gives an empty key.
            int colon = body.IndexOf(':');
            Key = colon < 0 ? body : body.Substring(0, colon);
        }
    }
}
