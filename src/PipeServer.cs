/*
 * A background thread accepts one pipe client at a time, reads messages in a loop and raises
 * MessageReceived for each one on that thread. Start must come before Send and Stop, because both
 * use the stream and the thread it creates. A handler answers with Send while the client is still
 * connected.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Xml.Serialization;

namespace Telemetry.NamedPipeWrapper
{
    // Serves one client at a time on a named pipe. A message, both ways: its type and the body's length
    // as little-endian Int32s, then the body, the message object written by XmlSerializer in UTF-8.
    public class PipeServer<T> where T : struct
    {
        private readonly string _pipeName;
        private readonly PipeDirection _direction;
        private Thread _thread;
        private volatile bool _isStopped;

        public PipeServer(string pipeName, PipeDirection direction)
        {
            _pipeName = pipeName;
            _direction = direction;
        }

        public event EventHandler<MessageReceivedEventArgs<T>> MessageReceived;

        public NamedPipeServerStream ServerStream { get; private set; }

        public void Start()
        {
            // One server instance only, so a second client can't connect until the first is
            // disconnected.
            ServerStream = new NamedPipeServerStream(_pipeName, _direction, 1, PipeTransmissionMode.Byte);
            _thread = new Thread(Serve) { IsBackground = true };
            _thread.Start();
        }

        public void Stop()
        {
            // The flag is set before the stream is closed so that Serve, woken by the resulting
            // exception, leaves its loop instead of waiting again; Join then waits for it to
            // finish.
            _isStopped = true;
            ServerStream.Dispose();
            _thread.Join();
        }

        public void Send<TMessage>(T type, TMessage message)
        {
            var body = new MemoryStream();
            new XmlSerializer(typeof(TMessage)).Serialize(body, message);

            var writer = new BinaryWriter(ServerStream);
            writer.Write(Convert.ToInt32(type));
            writer.Write((int)body.Length);
            writer.Write(body.ToArray());
            writer.Flush();
        }

        private void Serve()
        {
            using (ServerStream)
            {
                while (!_isStopped)
                {
                    try
                    {
                        ServerStream.WaitForConnection();
                        try
                        {
                            var reader = new BinaryReader(ServerStream);
                            // The loop ends only through an exception, such as end of stream when
                            // the client closes; an exception thrown by a handler also drops the
                            // client.
                            while (true)
                            {
                                var type = (T)Enum.ToObject(typeof(T), reader.ReadInt32());
                                var body = reader.ReadBytes(reader.ReadInt32());
                                MessageReceived?.Invoke(this, new MessageReceivedEventArgs<T>(type, body));
                            }
                        }
                        finally
                        {
                            // Disconnect must run before WaitForConnection can accept the next
                            // client.
                            ServerStream.Disconnect();
                        }
                    }
                    catch (Exception)
                    {
                        // The client went, or Stop() closed the pipe: wait for the next client unless stopped.
                    }
                }
            }
        }
    }
}
