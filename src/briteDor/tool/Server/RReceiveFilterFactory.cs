// RReceiveFilterFactory / RReceiveFilter: 按起始、结束标记切分请求
using System.Collections.Generic;
using System.Text;
using SuperSocket.Common;
using SuperSocket.SocketBase.Protocol;

namespace briteDor.tool.Server
{
    /// <summary>
    /// Encodes both marks once; each CreateFilter call returns a new filter with its own cache,
    /// sharing only the mark arrays.
    /// </summary>
    public class RReceiveFilterFactory : IReceiveFilterFactory<RRequestInfo>
    {
        private readonly Encoding _encoder;
        private readonly byte[] _startMark;
        private readonly byte[] _endMark;

        public RReceiveFilterFactory(Encoding encoder, string startMark, string endMark)
        {
            _encoder = encoder;
            // A null start mark becomes an empty array, which makes the filter split on the end
            // mark alone.
            _startMark = encoder.GetBytes(startMark ?? string.Empty);
            _endMark = encoder.GetBytes(endMark);
        }

        public IReceiveFilter<RRequestInfo> CreateFilter()
        {
            return new RReceiveFilter(_encoder, _startMark, _endMark);
        }
    }

    /// <summary>
    /// 每个会话一个: 缓存收到的字节, 切出起始标记与结束标记之间的文本;
    /// 起始标记为空时, 上一条请求之后到结束标记之前的都算一条
    /// </summary>
    public class RReceiveFilter : IReceiveFilter<RRequestInfo>
    {
        private readonly Encoding _encoder;
        private readonly byte[] _startMark;
        private readonly byte[] _endMark;
        /// <summary>
        /// Kept across Filter calls, so a request split over several packets is joined before it is
        /// cut out.
        /// </summary>
        private readonly List<byte> _cache = new List<byte>();

        public RReceiveFilter(Encoding encoder, byte[] startMark, byte[] endMark)
        {
            _encoder = encoder;
            _startMark = startMark;
            _endMark = endMark;
        }

        public List<RRequestInfo> Filter(byte[] data, int offset, int length)
        {
            var requests = new List<RRequestInfo>();
            for (int i = 0; i < length; i++)
                _cache.Add(data[offset + i]);

            // Trace with start "$" and end "\r\n": the cache "xx$AB\r\n$C" loses "xx", yields
            // "AB", is cut through the end mark, and then stops at "$C", which waits for more
            // bytes.
            while (true)
            {
                int begin = 0;
                if (_startMark.Length > 0)
                {
                    int start = _cache.SearchMark(0, _cache.Count, _startMark);
                    if (start < 0)
                    {
                        // 丢弃无用字节, 只留可能是半个起始标记的尾部
                        int keep = _startMark.Length - 1;
                        // With start mark "##" and cache "abc#", only "#" is kept, in case the
                        // next packet begins with the mark's second half.
                        if (_cache.Count > keep)
                            _cache.RemoveRange(0, _cache.Count - keep);
                        break;
                    }
                    _cache.RemoveRange(0, start);
                    begin = _startMark.Length;
                }

                int end = _cache.SearchMark(begin, _cache.Count - begin, _endMark);
                if (end < 0)
                    break;

                // Only the bytes between the marks are decoded; neither mark is part of the
                // request text.
                requests.Add(new RRequestInfo(_encoder.GetString(_cache.GetRange(begin, end - begin).ToArray())));
                _cache.RemoveRange(0, end + _endMark.Length);
            }
            return requests;
        }
    }
}
