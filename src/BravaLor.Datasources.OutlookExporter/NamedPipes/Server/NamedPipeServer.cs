/*
 * Listens on a local named pipe, serves one client at a time, and turns each complete message into
 * an OnMessageReceived event. Start opens the stream and posts an asynchronous wait for a client.
 * WaitForConnectionCallBack then starts reading, and EndReadCallBack gathers 2048-byte chunks into
 * a per-connection Info until the message is complete. It then raises the event, disconnects, and
 * waits for the next client. The _isStopping flag, tested before and inside a lock, keeps
 * callbacks that run during Stop from reusing the stream. Events are raised directly on the pipe's
 * callback threads, and errors are logged rather than thrown.
 */
using System;
using System.ComponentModel;
using System.IO.Pipes;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using BravaLor.Datasources.OutlookExporter.NamedPipes.Interface;
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.OutlookExporter.NamedPipes.Server
{
    class NamedPipeServer : LogBase, ICommunicationServer, IDisposable
    {
        /// <summary>
        /// Read chunk size in bytes; a longer message takes several reads.
        /// </summary>
        private const int constBufferSize = 2048;

        private readonly string _pipeName;

        private readonly SynchronizationContext _synchronizationContext;

        private NamedPipeServerStream _pipeServer;

        /// <summary>
        /// Set by Stop before the stream is closed so that pending callbacks stop re-arming the
        /// pipe; reset by Start.
        /// </summary>
        private bool _isStopping;

        #region ICommunicationServer implementation
        public event EventHandler<StreamStartedEventArgs> OnStreamStarted;
        public event EventHandler<StreamStartedEventArgs> OnStreamStopped;
        public event EventHandler<MessageReceivedEventArgs> OnMessageReceived;
        public event EventHandler<ClientConnectedEventArgs> OnClientConnected;
        public event EventHandler<ClientDisconnectedEventArgs> OnClientDisconnected;

        public string PipeName { get { return _pipeName; } }
        #endregion

        public NamedPipeServer(string PipeName)
        {
            if (string.IsNullOrEmpty(PipeName))
            {
                throw new ArgumentException("PipeName must have a value");
            }

            _pipeName = PipeName;

            _synchronizationContext = AsyncOperationManager.SynchronizationContext;
        }

        #region ICommunicationServer implementation

        public void Start()
        {
            _isStopping = false;

            try
            {
                //set security as everyone
                var pipeSecurity = new PipeSecurity();

                // Lets every account's processes read and write data and attributes, read
                // permissions and synchronize, but not change permissions or ownership.
                var pipeAccessRule = new PipeAccessRule(
                    new SecurityIdentifier(WellKnownSidType.WorldSid, null),
                    System.IO.Pipes.PipeAccessRights.ReadData | System.IO.Pipes.PipeAccessRights.WriteData
                    | System.IO.Pipes.PipeAccessRights.ReadAttributes |
                    System.IO.Pipes.PipeAccessRights.WriteAttributes | System.IO.Pipes.PipeAccessRights.ReadExtendedAttributes
                    | System.IO.Pipes.PipeAccessRights.WriteExtendedAttributes | System.IO.Pipes.PipeAccessRights.ReadPermissions
                    | System.IO.Pipes.PipeAccessRights.Synchronize,
                    AccessControlType.Allow
                    );

                pipeSecurity.AddAccessRule(pipeAccessRule);

                // One server instance allows a single client at a time. Message mode lets
                // EndReadCallBack rely on IsMessageComplete, and the Asynchronous option backs the
                // Begin calls.
                _pipeServer = new NamedPipeServerStream(_pipeName,
                    PipeDirection.InOut, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous,
                    int.MaxValue, int.MaxValue, pipeSecurity);

                // Returns immediately; WaitForConnectionCallBack runs when a client connects.
                _pipeServer.BeginWaitForConnection(WaitForConnectionCallBack, null);

                // Fired once the wait is posted, before any client has connected.
                fireServerStarted();
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error, "Exception:  " + ex.Message);
            }
        }

        public void Stop()
        {
            // Set before disconnecting so that callbacks triggered by the close see it.
            _isStopping = true;

            try
            {
                // If Start never created the stream, this throws and the error is logged. The
                // null-conditional Close in finally copes with that case.
                if (_pipeServer.IsConnected)
                {
                    _pipeServer.Disconnect();
                }
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error, "Exception:  " + ex.Message);
            }
            finally
            {
                _pipeServer?.Close();

                fireServerStopped();
            }
        }
        #endregion

        /// <summary>
        /// Per-connection read state, passed as AsyncState through every BeginRead so that all
        /// chunks of one message land in the same builder.
        /// </summary>
        private class Info
        {
            public readonly byte[] Buffer;
            
            public readonly StringBuilder StringBuilder;

            public Info()
            {
                Buffer = new byte[constBufferSize];
                StringBuilder = new StringBuilder();
            }
        }

        private readonly object _lockingObject = new object();

        private void BeginRead(Info info)
        {
            try
            {
                _pipeServer.BeginRead(info.Buffer, 0, constBufferSize, EndReadCallBack, info);
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error, "Exception:  " + ex.Message);
            }
        }

        private void WaitForConnectionCallBack(IAsyncResult result)
        {
            if (!_isStopping)
            {
                // The flag is tested again after the lock is taken, because Stop can set it while
                // this thread waits.
                lock (_lockingObject)
                {
                    if (!_isStopping)
                    {
                        // Completes the connect; every new connection gets a fresh Info, so no
                        // text carries over from a previous client.
                        _pipeServer.EndWaitForConnection(result);
                        fireClientConnected();
                        BeginRead(new Info());
                    }
                }
            }
        }

        private void EndReadCallBack(IAsyncResult result)
        {
            try
            {
                var bytesRead = _pipeServer.EndRead(result);

                // Zero bytes read means the client closed its end.
                if (bytesRead > 0)
                {
                    var info = (Info) result.AsyncState;

                    // Example: a 5000-byte message arrives as reads of 2048, 2048 and 904 bytes.
                    // IsMessageComplete is false after the first two reads, so reading continues
                    // with the same Info.
                    info.StringBuilder.Append(Encoding.Unicode.GetString(info.Buffer, 0, bytesRead));

                    if (!_pipeServer.IsMessageComplete)
                    {
                        BeginRead(info);
                        return;
                    }

                    // Trailing NUL characters are removed before the text is delivered.
                    var message = info.StringBuilder.ToString().TrimEnd(new []{'\0'});
                    fireMessageReceived(message);
                
                    // Each connection delivers one message, and a client must reconnect to send
                    // another.
                    _pipeServer.Disconnect();
                    _pipeServer.BeginWaitForConnection(WaitForConnectionCallBack, null);
                }
                else
                {
                    // The client left without completing a message; the pipe is reset for the next
                    // client unless Stop is under way.
                    if (!_isStopping)
                    {
                        lock (_lockingObject)
                        {
                            if (!_isStopping)
                            {
                                fireClientDisconnected();
                                _pipeServer.Disconnect();
                                _pipeServer.BeginWaitForConnection(WaitForConnectionCallBack, null);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // After a logged exception, such as EndRead on a stream closed by Stop, no further
                // read or wait is posted.
                fireLog(DatasourceLogLevel.Error, "Exception:  " + ex.Message);
            }
        }

        private void fireServerStarted()
        {
            fireLog(DatasourceLogLevel.Info, string.Format("NamedPipeServerStream started pipe=\"{0}\"", _pipeName));

            // Handlers run synchronously on whichever thread calls this.
            if (OnStreamStarted != null)
            {
                OnStreamStarted(this, new StreamStartedEventArgs());
            }
        }

        private void fireServerStopped()
        {
            fireLog(DatasourceLogLevel.Info, string.Format("NamedPipeServerStream stopped pipe=\"{0}\"", _pipeName));

            if (OnStreamStopped != null)
            {
                OnStreamStopped(this, new StreamStartedEventArgs());
            }
        }

        private void fireMessageReceived(string message)
        {
            if (OnMessageReceived != null)
            {
                OnMessageReceived(this, new MessageReceivedEventArgs {Message = message});
            }
        }

        private void fireClientConnected()
        {
            if (OnClientConnected != null)
            {
                OnClientConnected(this, new ClientConnectedEventArgs());
            }
        }

        private void fireClientDisconnected()
        {
            if (OnClientDisconnected != null)
            {
                OnClientDisconnected(this, new ClientDisconnectedEventArgs());
            }
        }


        /// <summary>
        /// Disposes the stream only; it neither sets _isStopping nor raises OnStreamStopped, which
        /// Stop does.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _pipeServer != null)
                _pipeServer.Dispose();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
