/*
 * Turns the bytes IronPython writes into text: each Write decodes its bytes and hands the
 * characters to the writer at once, and every reading and seeking member refuses.
 */
using System;
using System.IO;
using System.Text;

namespace Melmedex.ACT.Debugger
{
    /// <summary>
    /// The output stream handed to IronPython, which writes what scripts print as UTF-8 bytes: the text reaches the writer.
    /// </summary>
    class PythonOutputStream : Stream
    {
        readonly TextWriter _writer;
        /// <summary>
        /// One decoder kept for the life of the stream holds state between writes, so a UTF-8
        /// character split across two calls is decoded once its last byte arrives. For example,
        /// bytes E2 82 then AC give zero characters, then one.
        /// </summary>
        readonly Decoder _decoder;

        public PythonOutputStream(TextWriter writer)
        {
            _writer = writer;
            _decoder = Encoding.UTF8.GetDecoder();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            var chars = new char[_decoder.GetCharCount(buffer, offset, count)];
            _decoder.GetChars(buffer, offset, count, chars, 0);
            _writer.Write(new string(chars));
        }

        public override bool CanRead { get { return false; } }
        public override bool CanSeek { get { return false; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { throw new NotSupportedException(); } }
        public override long Position { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
        /// <summary>
        /// Nothing to flush, since each Write already passes its text on.
        /// </summary>
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) { throw new NotSupportedException(); }
        public override long Seek(long offset, SeekOrigin origin) { throw new NotSupportedException(); }
        public override void SetLength(long value) { throw new NotSupportedException(); }
    }
}
