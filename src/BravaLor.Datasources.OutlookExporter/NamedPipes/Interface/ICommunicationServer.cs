/*
 * Defines the event arguments and the server contract: a pipe name plus events for stream start
 * and stop, client connect and disconnect, and received messages. Only MessageReceivedEventArgs
 * carries data, the text of one message.
 */
using System;

namespace BravaLor.Datasources.OutlookExporter.NamedPipes.Interface
{
    class StreamStartedEventArgs : EventArgs { }
    class StreamStoppedEventArgs : EventArgs { }
    class ClientConnectedEventArgs : EventArgs { }
    class ClientDisconnectedEventArgs : EventArgs { }

    class MessageReceivedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }

    interface ICommunicationServer : ICommunication
    {
        string PipeName { get; }

        event EventHandler<StreamStartedEventArgs> OnStreamStarted; 
        /// <summary>
        /// Stopping uses the started argument type, so one handler signature fits both events.
        /// </summary>
        event EventHandler<StreamStartedEventArgs> OnStreamStopped;
        event EventHandler<MessageReceivedEventArgs> OnMessageReceived;
        event EventHandler<ClientConnectedEventArgs> OnClientConnected;
        event EventHandler<ClientDisconnectedEventArgs> OnClientDisconnected; 
    }
}
