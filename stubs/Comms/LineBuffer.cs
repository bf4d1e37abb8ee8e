// 替身: 外部框架 MECF.Framework.Common.Communications 内部的文本分行 (AsyncSerialPort/AsyncSocket 共用)
using System;
using System.Collections.Generic;
using System.Text;

namespace MECF.Framework.Common.Communications
{
    /// <summary>
    /// 累积收到的文本, 按结束符切出完整的一行 (含结束符); 结束符为空时原样返回
    /// </summary>
    internal class LineBuffer
    {
        private readonly string _newline;
        private readonly StringBuilder _text = new StringBuilder();

        public LineBuffer(string newline)
        {
            _newline = newline;
        }

        public List<string> Push(string text)
        {
            var lines = new List<string>();
            if (string.IsNullOrEmpty(_newline))
            {
                lines.Add(text);
                return lines;
            }
            _text.Append(text);
            string all = _text.ToString();
            int start = 0;
            int index;
            while ((index = all.IndexOf(_newline, start, StringComparison.Ordinal)) >= 0)
            {
                lines.Add(all.Substring(start, index + _newline.Length - start));
                start = index + _newline.Length;
            }
            _text.Remove(0, start);
            return lines;
        }
    }
}
