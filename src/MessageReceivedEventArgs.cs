/*
 * Carries one received pipe message as its type and raw body. Deserialize turns a body back into
 * an object with XmlSerializer, undoing PipeServer.Send, and serves for both requests and replies.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Telemetry.NamedPipeWrapper
{
    public class MessageReceivedEventArgs<T> : EventArgs
    {
        private readonly byte[] _message;

        public MessageReceivedEventArgs(T messageType, byte[] message)
        {
            MessageType = messageType;
            _message = message;
        }

        public T MessageType { get; }

        public byte[] GetMessage()
        {
            return _message;
        }

        public static TMessage Deserialize<TMessage>(byte[] message)
        {
            return (TMessage)new XmlSerializer(typeof(TMessage)).Deserialize(new MemoryStream(message));
        }
    }
}
