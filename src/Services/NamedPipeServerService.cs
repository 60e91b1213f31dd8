/*
 * Runs a background loop that accepts one client at a time on a named pipe, reads one line of text
 * from each connection and raises MessageReceived with it. Start schedules the loop on the thread
 * pool and reports Starting then Running through StatusChanged. Stop cancels the shared token
 * source without waiting. DisposeAsync stops the server, waits up to five seconds for the loop and
 * then disposes the token source. The token source is created once and never replaced, so
 * cancellation by Stop is final for the instance.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace PrisaTo.Services
{
    public class NamedPipeServerService : IAsyncDisposable
    {
        /// <summary>
        /// Reported through StatusChanged. Error is raised when Start or Stop throws inside its try
        /// block.
        /// </summary>
        public enum ServerStatus { Starting, Running, Stopping, Stopped, Error }
        /// <summary>
        /// Clients must open a pipe with this same name to reach the server.
        /// </summary>
        public const string PipeName = "PrisaToPipe";

        /// <summary>
        /// Shared by Start, Stop, ListenLoopAsync and DisposeAsync.
        /// </summary>
        private readonly CancellationTokenSource _cts = new();
        /// <summary>
        /// Kept so DisposeAsync can wait for the loop to finish.
        /// </summary>
        private Task? _listenTask;
        private bool _disposed = false;
        /// <summary>
        /// Makes a repeated Start only log a warning, and makes Stop return at once when nothing
        /// was started.
        /// </summary>
        private bool _isStarted = false;

        public event EventHandler<string>? MessageReceived;
        public event EventHandler<ServerStatus>? StatusChanged;

        public void Start()
        {
            if (_disposed)
                throw new ObjectDisposedException(nameof(NamedPipeServerService));

            if (_isStarted)
            {
                Logger.LogWarning("The pipe server is already running.");
                return;
            }

            try
            {
                Logger.LogInformation("Pipe server start");
                StatusChanged?.Invoke(this, ServerStatus.Starting);

                // Task.Run returns as soon as the loop is scheduled, so Running is reported before
                // any pipe exists. Failures inside the loop are only logged and never reach the
                // catch below.
                _listenTask = Task.Run(() => ListenLoopAsync(_cts.Token));
                _isStarted = true;

                StatusChanged?.Invoke(this, ServerStatus.Running);
                Logger.LogInformation("Pipe server started successfully");
            }
            catch (Exception ex)
            {
                Logger.LogError($"Pipe server fails to start", ex);
                StatusChanged?.Invoke(this, ServerStatus.Error);
                throw;
            }
        }

        /// <summary>
        /// Cancelling makes a pending WaitForConnectionAsync or ReadLineAsync throw
        /// OperationCanceledException, which ends the loop. Stop does not await the loop;
        /// DisposeAsync does.
        /// </summary>
        public void Stop()
        {
            if (!_isStarted)
                return;

            try
            {
                Logger.LogInformation("Pipe server stop start");
                StatusChanged?.Invoke(this, ServerStatus.Stopping);

                _cts.Cancel();
                _isStarted = false;

                StatusChanged?.Invoke(this, ServerStatus.Stopped);
                Logger.LogInformation("Pipe server stop complete");
            }
            catch (Exception ex)
            {
                Logger.LogError("Pipe server stop failure", ex);
                StatusChanged?.Invoke(this, ServerStatus.Error);
            }
        }

        /// <summary>
        /// Each pass creates a new server stream, serves exactly one client and message, then
        /// disconnects and disposes the stream in finally before the next pass.
        /// </summary>
        private async Task ListenLoopAsync(CancellationToken token)
        {
            Logger.LogInformation("Start pipe server listening loop");

            while (!token.IsCancellationRequested)
            {
                NamedPipeServerStream? server = null;

                try
                {
                    // With one allowed instance and no stream kept between passes, clients can
                    // only connect while the loop is waiting. Asynchronous mode lets the wait
                    // observe the token.
                    server = new NamedPipeServerStream(
                        PipeName,
                        PipeDirection.InOut,
                        maxNumberOfServerInstances: 1,
                        PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous);

                    Logger.LogDebug("Pipe server stream created, waiting for connection...");

                    await server.WaitForConnectionAsync(token);

                    if (server.IsConnected)
                    {
                        Logger.LogDebug("Client connected, waiting to receive message...");
                        await ProcessClientMessageAsync(server, token);
                    }
                    else
                    {
                        Logger.LogWarning("Pipe server is not connected");
                    }
                }
                catch (OperationCanceledException)
                {
                    Logger.LogInformation("Pipe server listening loop canceled");
                    break;
                }
                catch (IOException ex)
                {
                    Logger.LogWarning("Pipe connection error (retry): " + ex.Message);
                    // If the token is cancelled during this delay, the exception leaves the method
                    // from inside the catch and skips the break. The loop task then ends in the
                    // cancelled state.
                    await Task.Delay(500, token);
                }
                catch (Exception ex)
                {
                    Logger.LogError($"\r\nPipe server unexpected error", ex);
                    await Task.Delay(1000, token);
                }
                finally
                {
                    // Cleanup errors are only logged, so the loop continues to the next pass.
                    if (server != null)
                    {
                        try
                        {
                            if (server.IsConnected)
                                server.Disconnect();
                            server.Dispose();
                        }
                        catch (Exception ex2)
                        {
                            Logger.LogWarning("\r\nError clearing pipe server stream: " + ex2.Message);
                        }
                        server = null;
                    }
                }
            }

            Logger.LogInformation("Terminate pipe server listening loop");
        }

        /// <summary>
        /// Reads only the first line; later lines are dropped when the loop disconnects. leaveOpen
        /// keeps the reader from disposing the pipe, which the loop's finally owns. Every exception
        /// is rethrown so the loop decides whether to stop or retry.
        /// </summary>
        private async Task ProcessClientMessageAsync(NamedPipeServerStream server, CancellationToken token)
        {
            try
            {
                using var reader = new StreamReader(server, leaveOpen: true);
                var msg = await reader.ReadLineAsync(token);
                // ReadLineAsync returns null when the client closes without writing; null and ""
                // are both logged as empty and raise no event.
                if (!string.IsNullOrEmpty(msg))
                {
                    Logger.LogDebug($"Receive Message: {msg!}");
                    // Runs on a thread-pool thread while the pipe is still connected, so UI
                    // handlers must dispatch. If a handler throws, the exception is logged,
                    // rethrown, caught by the loop's general catch, and the next wait starts after
                    // 1000 ms.
                    MessageReceived?.Invoke(this, msg!);
                }
                else
                {
                    Logger.LogWarning("Receive Empty Message");
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogDebug("Message Processing Canceled");
                throw;
            }
            catch (Exception ex)
            {
                Logger.LogError("Error Processing Message", ex);
                throw;
            }
        }

        /// <summary>
        /// _disposed is set before any await, so a second call returns at once.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            if (_disposed) return;
            _disposed = true;

            try
            {
                Stop();
    
                if (_listenTask != null)
                {
                    // The timeout cancels only this wait, not the loop. If the loop task itself
                    // ends cancelled, WaitAsync throws into the same catch.
                    using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    try
                    {
                        await _listenTask.WaitAsync(timeoutCts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        Logger.LogWarning("Pipe Sercer Close Timeout");
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Logger.LogInformation("Pipe Server Normal Cancellation");
            }
            catch (Exception ex)
            {
                Logger.LogError("Pipe Server Dispose Error", ex);
            }
            finally
            {
                // Runs even when Stop or the wait fails.
                _cts.Dispose();
                Logger.LogInformation("Pipe Server Service Dispose Complete");
            }
        }

        /// <summary>
        /// Server check if it's running
        /// </summary>
        public bool IsRunning => _isStarted && !_disposed;

        /// <summary>
        /// Check if the server is disposed
        /// </summary>
        public bool IsDisposed => _disposed;
    }
}
