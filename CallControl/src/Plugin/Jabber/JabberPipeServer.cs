/*
 * Runs a named-pipe server that exchanges fixed-size JabberMessage structs with one client
 * process, and raises OnJabberEvent for each message it reads. Start launches RunServerAsync on a
 * pool task. That task first claims a global named mutex so that only one process serves the pipe,
 * then loops: it builds a fresh pipe instance, waits for a client, and reads messages until the
 * client leaves. SendMessage writes on the caller's thread to whichever pipe instance the loop
 * currently holds. Stop and Dispose cancel the shared token, wait for the loop to end and release
 * the pipe and the mutex.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace CallControl.Plugin.Jabber
{
    public class JabberPipeServer(ILogger<JabberPipeServer> logger): IJabberPipeServer
    {
        /// <summary>
        /// Raised on the server task's thread, once per complete message read, so handlers finish
        /// before the next read begins.
        /// </summary>
        public event Action<JabberMessage>? OnJabberEvent;
        
        private const string JabberPipeName = "plt_jabber_pipe";
        private const PipeDirection JabberPipeDirection = PipeDirection.InOut;
        /// <summary>
        /// With one allowed instance, a new server stream can only be built after the previous one
        /// is disposed, which InitializePipeServer does in that order.
        /// </summary>
        private const int JabberPipeMaxNumberOfServerInstances = 1;
        /// <summary>
        /// Byte mode carries no message boundaries, so the reader depends on every message having
        /// exactly the marshalled size of JabberMessage.
        /// </summary>
        private const PipeTransmissionMode JabberPipeTransmissionMode = PipeTransmissionMode.Byte;
        /// <summary>
        /// CurrentUserOnly limits clients to the same user account, and Asynchronous lets
        /// WaitForConnectionAsync and ReadExactlyAsync respond to the cancellation token.
        /// </summary>
        private const PipeOptions JabberPipeOptions = PipeOptions.CurrentUserOnly | PipeOptions.Asynchronous;                
        /// <summary>
        /// The Global prefix puts the mutex in the machine-wide namespace, so processes in every
        /// session see the same mutex.
        /// </summary>
        private const string MutexName = @"Global\BDA8E61F-CF29-4b7a-95B5-2CC7D1EFA5E6";

        private NamedPipeServerStream? _pipeServer;
        /// <summary>
        /// One token is shared by the connect loop and the reads; Stop cancels it and Dispose
        /// disposes it.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        private readonly object _serverTaskLock = new();
        private Mutex? _mutex;
        private readonly ILogger<JabberPipeServer> _logger = logger;
        private System.Threading.Tasks.Task? _serverTask;
        /// <summary>
        /// Holds 0 or 1 and is swapped with Interlocked.Exchange, so the body of Dispose runs once
        /// even when several threads call it.
        /// </summary>
        private int _disposed;

        public void Start()
        {
            // The lock makes the null check and the assignment one step, so two concurrent Start
            // calls cannot both launch a loop.
            lock (_serverTaskLock)
            {
                if (_serverTask != null)
                {
                    _logger.LogWarning("JabberPipeServer is already running");
                    return;
                }
                _serverTask = System.Threading.Tasks.Task.Run(RunServerAsync);
            }
        }

        public void Stop()
        {
            try
            {
                _cts.Cancel();
                // Waiting lets the loop's finally block disconnect the pipe before the stream and
                // the mutex are disposed below.
                _serverTask?.Wait();
                _serverTask = null;
                _pipeServer?.Dispose();
                _pipeServer = null;
                _mutex?.Dispose();
                _mutex = null;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while stopping JabberPipeServer");
            }
        }

        public void SendMessage(JabberMessage jabberMessage)
        {
            try
            {
                _logger.LogInformation($"APP -> JABBER:\n" +
                                        $"  msgId: {jabberMessage.msgId}\n" +
                                        $"  device: {jabberMessage.device}\n" +
                                        $"  devicePath: {jabberMessage.devicePath}\n" +
                                        $"  name: {jabberMessage.name}\n" +
                                        $"  id: {jabberMessage.id}\n" +
                                        $"  state: {jabberMessage.state}\n" +
                                        $"  pid: {jabberMessage.pid}\n");

                // Messages sent while no client is connected are dropped, not queued.
                if (_pipeServer == null || !_pipeServer.IsConnected)
                {
                    _logger.LogWarning("JabberPipeServer is not connected - skip sending jabber message");
                    return;
                }

                byte[] messageBytes = JabberUtils.SerializeJabberMessage(jabberMessage);
                int size = messageBytes.Length;
                if (size == 0)
                {
                    _logger.LogWarning("Serialized Jabber message is empty - skip sending");
                    return;
                }
                
                // If the client disconnects after the IsConnected check, the failed write ends in
                // the catch below and is only logged.
                _pipeServer.Write(messageBytes, 0, size);
                _pipeServer.Flush();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while sending message to Jabber");
            }
        }

        public void Dispose()
        {
            bool alreadyDisposed = Interlocked.Exchange(ref _disposed, 1) == 1;
            
            if (alreadyDisposed)
            {
                return;
            }

            Stop();
            // The token source is disposed only after Stop has cancelled it and waited for the
            // loop that uses its token.
            _cts.Dispose();
        }

        private async System.Threading.Tasks.Task RunServerAsync()
        {
            _logger.LogInformation("JabberPipeServer is started");
            
            try
            {
                // If another process already created the mutex, the loop never starts and the task
                // ends at once.
                if (!InitializeJabberMutex())
                {
                    _logger.LogWarning("Failed to initialize Jabber mutex - possibly another instance of JabberPipeServer is already running");
                    return;
                }
                var token = _cts.Token;
                // Each pass serves one client; when HandleClientAsync returns, the next pass
                // builds a new pipe instance and waits again.
                while (!token.IsCancellationRequested)
                {
                    try
                    {
                        InitializePipeServer();
                        _logger.LogInformation("JabberPipeServer is waiting for Jabber app to connect...");
                        await _pipeServer!.WaitForConnectionAsync(token);
                        _logger.LogInformation("Jabber app is connected");

                        await HandleClientAsync(token);
                    }
                    catch (OperationCanceledException)
                    {
                        _logger.LogInformation("JabberPipeServer loop is stopped");
                        break;
                    }
                    catch (Exception ex)
                    {
                        // Any other error is logged and the loop retries straight away with a new
                        // instance.
                        _logger.LogError(ex, "Error occurred in JabberPipeServer loop");
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred in RunServerAsync");
            }
            finally
            {
                DisconnectPipeServer();
                _logger.LogInformation("JabberPipeServer execution finished");
            }
        }

        private async System.Threading.Tasks.Task HandleClientAsync(CancellationToken token)
        {
            try
            {
                while (_pipeServer?.IsConnected == true && !token.IsCancellationRequested)
                {
                    // The buffer is the marshalled size of the struct, so each completed read
                    // holds exactly one message.
                    int size = Marshal.SizeOf(typeof(JabberMessage));
                    byte[] jabberMessageBytes = new byte[size];

                    // ReadExactlyAsync keeps reading until the buffer is full; if the client
                    // closes the pipe first, it throws EndOfStreamException, which is handled
                    // below as a normal disconnect.
                    await _pipeServer.ReadExactlyAsync(jabberMessageBytes, 0, size, token);
                    HandleJabberEvent(jabberMessageBytes);                    
                }
            }
            catch (System.IO.EndOfStreamException)
            {
                _logger.LogInformation("Jabber app disconnected");
            }
            catch (Exception ex)
            {
                // A cancelled read also lands here and is logged; the outer loop then sees the
                // cancelled token and exits.
                _logger.LogError(ex, "Error occurred while handling Jabber client");
            }
        }

        

        private void HandleJabberEvent(byte[] messageBytes)
        {
            try
            {                
                // Deserialization errors and exceptions from OnJabberEvent handlers are logged
                // here, so one bad message does not end the client session.
                JabberMessage jabberMessage = JabberUtils.DeserializeJabberMessage(messageBytes);
                _logger.LogInformation($"JABBER -> APP:\n" +
                                        $"  msgId: {jabberMessage.msgId}\n" +
                                        $"  device: {jabberMessage.device}\n" +
                                        $"  devicePath: {jabberMessage.devicePath}\n" +
                                        $"  name: {jabberMessage.name}\n" +
                                        $"  id: {jabberMessage.id}\n" +
                                        $"  state: {jabberMessage.state}\n" +
                                        $"  pid: {jabberMessage.pid}\n");
                OnJabberEvent?.Invoke(jabberMessage);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while handling Jabber event");
            }
        }

        private bool InitializeJabberMutex()
        {
            bool createdNew = false;
            try
            {
                // With initiallyOwned false the mutex is only created, never acquired; createdNew
                // alone decides whether this process runs the server.
                _mutex = new Mutex(false, MutexName, out createdNew);
                if (!createdNew)
                {
                    _mutex.Close();
                    _mutex = null;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error occurred while initializing Jabber mutex");
            }
            // If the constructor throws, createdNew is still false, so the caller treats the error
            // like an existing mutex.
            return createdNew;
        }

        private void InitializePipeServer()
        {
            _logger.LogInformation("Initializing Jabber pipe server...");
            // The old instance is disconnected and disposed before the new one is built, because
            // only one instance of this pipe name is allowed.
            DisconnectPipeServer();
            _pipeServer?.Dispose();
            
            _pipeServer = new NamedPipeServerStream(JabberPipeName,
                                            JabberPipeDirection,
                                            JabberPipeMaxNumberOfServerInstances,
                                            JabberPipeTransmissionMode,
                                            JabberPipeOptions);
        }

        private void DisconnectPipeServer()
        {
            // Disconnect is called only on a connected stream, since calling it on an unconnected
            // server stream throws.
            if (_pipeServer != null && _pipeServer.IsConnected)
            {
                _pipeServer.Disconnect();
            }
        }

        

    }
}
