/*
 * Writes Unicode string messages to a local named pipe as a client and reports each write's
 * outcome through a TaskResult task. Start must run before SendMessage or Stop, because it creates
 * the stream they use. A failed or timed-out connect is only logged, so a later SendMessage sees a
 * disconnected stream and returns an unsuccessful result. Each write finishes in EndWriteCallBack
 * on the pipe's callback thread, which then completes the task. Stop waits for the server to read
 * what was sent before closing the stream.
 */
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using BravaLor.Datasources.OutlookExporter.NamedPipes.Interface;
using BravaLor.Datasources.OutlookExporter.NamedPipes.Utilities;
using BravaLor.Datasources.RUS2015.Support;
using Microsoft.Win32.SafeHandles;

namespace BravaLor.Datasources.OutlookExporter.NamedPipes.Client
{
    class NamedPipeClient : LogBase, ICommunicationClient, IDisposable
    {
        /// <summary>
        /// Milliseconds that Connect in Start waits for a listening server.
        /// </summary>
        private const int timeout = 1000;

        private readonly string _pipeName;

        private NamedPipeClientStream _pipeClient;

        private bool disposed;

        System.Runtime.InteropServices.SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);

        public NamedPipeClient(string PipeName)
        {
            if (string.IsNullOrEmpty(PipeName))
            {
                throw new ArgumentException("PipeName must have a value");
            }

            _pipeName = PipeName;
        }

        #region ICommunicationClient implementation
        /// <summary>
        /// The task stays pending until the asynchronous write's callback runs. If any exception
        /// escapes the setup, it is logged and null is returned instead of a task, so callers must
        /// handle null.
        /// </summary>
        public Task<TaskResult> SendMessage(string message)
        {
            try
            {
                var taskCompletionSource = new TaskCompletionSource<TaskResult>();

                if (_pipeClient.IsConnected)
                {
                    // UTF-16 encoding matches the server's Encoding.Unicode decoding; for example,
                    // "Hi" becomes 4 bytes.
                    var messageBytes = Encoding.Unicode.GetBytes(message);
                    _pipeClient.BeginWrite(messageBytes, 0, messageBytes.Length,
                        asyncResult =>
                        {
                            try
                            {
                                // Runs on the callback thread. Exceptions from EndWrite or Flush
                                // fault the task instead of escaping the callback.
                                taskCompletionSource.SetResult(EndWriteCallBack(asyncResult));
                            }
                            catch (Exception ex)
                            {
                                taskCompletionSource.SetException(ex);
                            }
                        }, null);
                }
                else
                {
                    // Not connected: the task completes at once with IsSuccess false, and nothing
                    // is written.
                    taskCompletionSource.SetResult(new TaskResult {IsSuccess = false});
                }
               
                return taskCompletionSource.Task;
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error,
                    string.Format("Exception in SendMessage() message={0}", ex.Message));
                return null;
            }
        }

        public void Start()
        {
            try
            {
                _pipeClient = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
                    PipeOptions.Asynchronous,
                    TokenImpersonationLevel.Anonymous);

                // Throws TimeoutException if no server accepts within 1000 ms; that case is logged
                // as a warning, not an error.
                _pipeClient.Connect(timeout);
            }
            catch (TimeoutException exTimeout)
            {
                fireLog(DatasourceLogLevel.Warn,
                    string.Format("TimeoutException occured. message={0}", exTimeout.Message));
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error,
                    string.Format("Exception in Start(). message={0}", ex.Message));
            }
        }

        public void Stop()
        {
            try
            {
                if (_pipeClient.IsConnected)
                {
                    // Blocks until the server has read every byte written, so closing below does
                    // not discard unread data.
                    _pipeClient.WaitForPipeDrain();
                }
            }
            catch (Exception ex)
            {
                fireLog(DatasourceLogLevel.Error,
                    string.Format("Exception in Stop() message={0}", ex.Message));
            }
            finally
            {
                // Closing happens in finally, so the stream is closed even if draining fails.
                _pipeClient.Close();
            }
        }
        #endregion ICommunicationClient implementation

        protected virtual void Dispose(bool disposing)
        {
            // Repeated Dispose calls do nothing after the first.
            if (disposed)
                return;

            if (disposing)
            {
                handle.Dispose();
                if (_pipeClient != null)
                {
                    _pipeClient.Close();
                    _pipeClient.Dispose();
                }
            }

            disposed = true;

        }

        private TaskResult EndWriteCallBack(IAsyncResult asyncResult)
        {
            // Connection is checked again because the stream may have closed after BeginWrite. In
            // that case EndWrite is not called and the result is unsuccessful.
            if (_pipeClient != null && _pipeClient.IsConnected)
            {
                _pipeClient.EndWrite(asyncResult);
                _pipeClient.Flush();
                return new TaskResult {IsSuccess = true};
            }

            return new TaskResult {IsSuccess = false};
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
