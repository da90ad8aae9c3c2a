/*
 * Produces a JSON array as a forward-only stream without building the whole array in memory. The
 * array holds an opening bracket, each metadata item, then either the raw bytes of the given files
 * or each streamed item, and finally a closing bracket. Each Read stores the caller's buffer,
 * offset and remaining count in fields that the helpers fill. Bytes that do not fit are kept in
 * _buffer and sent first on the next call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace Telemetry.Tracing
{
    public class TraceStream : Stream
    {
        private readonly IEnumerator<TraceItem> _stream;
        private readonly IEnumerator<TraceItem> _metadata;

        private bool _isBegin = true;
        private readonly Encoding _encoding = Encoding.UTF8;
        /// <summary>
        /// Shared by all sources, so every element except the first is preceded by a comma,
        /// whichever stage wrote it.
        /// </summary>
        private bool _hasItemWritten;

        /// <summary>
        /// When non-null, file contents replace the streamed items entirely.
        /// </summary>
        private readonly OneTraceFile[] _files;

        private bool CacheEnabled => _files != null;

        private FileStream _fileStream;
        private int _currentFileIndex;

        private byte[] _buffer;
        private byte[] _outputBuffer;
        private int _offset;
        private int _count;

        private bool _isEof;

        public TraceStream(IEnumerator<TraceItem> metadata, IEnumerator<TraceItem> stream, OneTraceFile[] files)
        {
            _metadata = metadata;
            _stream = stream;
            _files = files;
        }

        /// <summary>
        /// Reading is the only supported operation; Length, Position, Seek, SetLength, Write and
        /// Flush throw NotSupportedException.
        /// </summary>
        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override void Flush()
        {
            throw new NotSupportedException();
        }

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// If the source fits with room to spare, it is copied whole and false asks for more data.
        /// Otherwise the caller's buffer is filled and any excess is saved. Example: with 5 bytes
        /// left and 8 supplied, 5 are copied, 3 are kept in _buffer and true is returned.
        /// </summary>
        private bool TryFillBuffer(byte[] srcBuffer)
        {
            if (srcBuffer.Length < _count)
            {
                Buffer.BlockCopy(srcBuffer, 0, _outputBuffer, _offset, srcBuffer.Length);
                _offset += srcBuffer.Length;
                _count -= srcBuffer.Length;
                return false;
            }

            Buffer.BlockCopy(srcBuffer, 0, _outputBuffer, _offset, _count);
            if (srcBuffer.Length > _count)
            {
                _buffer = new byte[srcBuffer.Length - _count];
                Buffer.BlockCopy(srcBuffer, _count, _buffer, 0, srcBuffer.Length - _count);
            }
            else
            {
                _buffer = null;
            }

            _offset += _count;
            _count = 0;
            return true;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (_isEof)
            {
                return 0;
            }

            _outputBuffer = buffer;
            _offset = offset;
            _count = count;

            if (_isBegin)
            {
                _isBegin = false;
                if (TryFillBuffer(_encoding.GetBytes("[")))
                {
                    return count;
                }
            }

            if (_buffer != null)
            {
                if (TryFillBuffer(_buffer))
                {
                    return count;
                }
                // TryFillBuffer leaves _buffer as it was when everything fits, so clearing it here
                // stops the same bytes from being sent again.
                _buffer = null;
            }

            if (GetMetaData())
            {
                _outputBuffer = null;
                return count;
            }

            if (CacheEnabled ? GetCachedTraces() : GetStreamedTrace())
            {
                _outputBuffer = null;
                return count;
            }

            // Only this final call returns less than count: it returns the bytes actually written,
            // including the closing bracket.
            _isEof = true;
            TryFillBuffer(_encoding.GetBytes("]"));

            _outputBuffer = null;
            return count - _count;
        }

        private bool GetMetaData()
        {
            return GetTraceItems(_metadata);
        }

        private bool GetStreamedTrace()
        {
            return GetTraceItems(_stream);
        }

        /// <summary>
        /// An enumerator that is already at its end returns false at once, which moves Read on to
        /// the next stage.
        /// </summary>
        private bool GetTraceItems(IEnumerator items)
        {
            if (items != null)
            {
                while (items.MoveNext())
                {
                    var text = (_hasItemWritten ? "," : "") + JsonConvert.SerializeObject(items.Current);
                    _hasItemWritten = true;
                    var bytes = _encoding.GetBytes(text);

                    if (TryFillBuffer(bytes))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// c starts at 1 so an open file is reused. A Read that returns 0 marks the end of the
        /// current file, which is then disposed and replaced by the next one. Returns false once no
        /// file is left.
        /// </summary>
        private bool GetCachedTraces()
        {
            int c = 1;
            while (_count > 0)
            {
                if (c == 0 || _fileStream == null)
                {
                    _fileStream?.Dispose();
                    _fileStream = NextFileStream;
                }

                if (_fileStream == null)
                {
                    return false;
                }

                c = _fileStream.Read(_outputBuffer, _offset, _count);
                _count -= c;
                _offset += c;
            }

            return true;
        }

        /// <summary>
        /// Files that fail to open are skipped, and the index advances in finally on both paths. A
        /// comma is written before each file except the first element.
        /// </summary>
        private FileStream NextFileStream
        {
            get
            {
                while (_currentFileIndex < _files.Length)
                {
                    try
                    {
                        var fs = new FileStream(_files[_currentFileIndex].FullName, FileMode.Open, FileAccess.Read);
                        if (_hasItemWritten)
                        {
                            TryFillBuffer(_encoding.GetBytes(","));
                        }
                        else
                        {
                            _hasItemWritten = true;
                        }
                        return fs;
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        _currentFileIndex++;
                    }
                }

                return null;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _fileStream?.Dispose();
            }
            base.Dispose(disposing);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }
    }
}
