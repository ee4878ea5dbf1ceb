/*
 * Forwards every Stream member to an inner stream until disposal. After Dispose, the Can*
 * properties report false, while Length, Position, Flush, Read, Seek, SetLength, Write and ToArray
 * throw because the inner reference is null.
 */
using System.IO;

namespace Lorvolin.LuminousPlanner.Common
{
    /// <summary>
    /// ストリームのラッパー
    /// 破棄時に内部ストリームを破棄して参照を切るので、ラッパーを保持し続けるデコーダがあってもデータは解放される
    /// </summary>
    public class WrappedStream : Stream
    {
        /// <summary>
        /// 内部ストリーム
        /// </summary>
        private Stream _stream;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="stream">内部ストリーム</param>
        public WrappedStream(Stream stream)
        {
            _stream = stream;
        }

        /// <summary>
        /// The null checks let these capability queries answer false after disposal instead of
        /// throwing.
        /// </summary>
        public override bool CanRead => _stream?.CanRead ?? false;

        public override bool CanSeek => _stream?.CanSeek ?? false;

        public override bool CanWrite => _stream?.CanWrite ?? false;

        public override long Length => _stream.Length;

        public override long Position
        {
            get { return _stream.Position; }
            set { _stream.Position = value; }
        }

        public override void Flush()
        {
            _stream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return _stream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            return _stream.Seek(offset, origin);
        }

        public override void SetLength(long value)
        {
            _stream.SetLength(value);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            _stream.Write(buffer, offset, count);
        }

        /// <summary>
        /// 内部のメモリストリームの内容をバイト配列で取得
        /// </summary>
        public byte[] ToArray()
        {
            // This works only over a MemoryStream: any other inner stream makes the cast throw
            // InvalidCastException.
            return ((MemoryStream)_stream).ToArray();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The null-conditional call makes a second Dispose harmless.
                _stream?.Dispose();
                _stream = null;
            }
            // Setting the field to null above lets the inner stream be collected even while the
            // wrapper stays referenced.
            base.Dispose(disposing);
        }
    }
}
