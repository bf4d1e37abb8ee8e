/*
 * SuperSocket session type paired with RAppServer, carrying a per-connection DeviceUDID value.
 */
using SuperSocket.SocketBase;

namespace briteDor.tool.Server
{
    public class RAppSession : AppSession<RAppSession, RRequestInfo>
    {
        public uint DeviceUDID;

        protected override void HandleException(System.Exception e)
        {
          
        }
    }
}
