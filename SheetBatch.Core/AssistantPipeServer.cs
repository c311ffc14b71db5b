/*
 * Runs a local named-pipe server that takes one newline-terminated JSON request per connection,
 * checks its protocol and session id against Descriptor, passes it to the injected handler and
 * writes back one JSON response line. Start creates the first pipe instance and writes Descriptor
 * to a per-process file so clients can find the pipe name and session id, then runs ListenAsync on
 * the thread pool. The gate lock guards activePipe and disposed, which Start, the listen loop and
 * Dispose all change. Dispose cancels the shared stop token, and both Dispose and the loop's exit
 * delete the descriptor file only while it still holds this session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SheetBatch.Core
{
    public sealed class AssistantPipeServer : IDisposable
    {
        /// <summary>
        /// Called once per validated request; its token fires on Dispose, after 12 seconds, or when
        /// the client disconnects or sends more bytes.
        /// </summary>
        private readonly Func<AssistantRequest, CancellationToken, Task<AssistantResult>> handler;
        private readonly CancellationTokenSource stop = new CancellationTokenSource();
        private readonly object gate = new object();
        private readonly string descriptorPath;
        /// <summary>
        /// The instance waiting, or about to wait, for the next client; null before Start, after a
        /// failed wait and once the loop or Dispose has ended.
        /// </summary>
        private NamedPipeServerStream activePipe;
        private bool disposed;
        public AssistantDescriptor Descriptor { get; }
        /// <summary>
        /// Exceptions inside the listen loop are caught there and reported through ConnectionFailed
        /// instead of faulting this task.
        /// </summary>
        public Task Completion { get; private set; } = Task.CompletedTask;
        public event Action<string> ConnectionFailed;
        public AssistantPipeServer(Func<AssistantRequest, CancellationToken, Task<AssistantResult>> handler, string sessionDirectory = null)
        {
            this.handler = handler;
            var pid = Process.GetCurrentProcess().Id;
            // "N" gives 32 hex digits without dashes; with the pid it makes the pipe name unique,
            // and clients must send this id back in every request.
            var session = Guid.NewGuid().ToString("N");
            Descriptor = new AssistantDescriptor { pid = pid, sessionId = session, pipeName = "ParametricallyPress-" + pid + "-" + session, version = typeof(AssistantPipeServer).Assembly.GetName().Version?.ToString() ?? "unknown", startedAtUtc = DateTime.UtcNow.ToString("o") };
            var directory = sessionDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Parametrically", "Press", "assistant", "sessions");
            Directory.CreateDirectory(directory); descriptorPath = Path.Combine(directory, pid + ".json");
        }
        public void Start()
        {
            lock (gate)
            {
                // activePipe goes back to null when the loop ends, so a server that stopped on a
                // failure without Dispose can be started again, while a running or disposed one
                // throws.
                if (disposed || activePipe != null) throw new InvalidOperationException("CONNECTION_ALREADY_STARTED_OR_CLOSED");
                activePipe = CreatePipe();
                // The pipe exists before the descriptor is written, so a client reading the file
                // never sees a name that is not yet open.
                File.WriteAllText(descriptorPath, AssistantJson.Serialize(Descriptor), new UTF8Encoding(false));
                Completion = Task.Run(ListenAsync);
            }
        }
        /// <summary>
        /// The ACL drops inherited rules and holds a single rule giving the current Windows user
        /// full control; two instances are allowed so the next one can be created while a
        /// connection is served.
        /// </summary>
        NamedPipeServerStream CreatePipe()
        {
            var security = new PipeSecurity();
            var user = (WindowsIdentity.GetCurrent().User
                ?? throw new InvalidOperationException("WINDOWS_USER_UNAVAILABLE"));
            security.SetAccessRuleProtection(true, false);
            security.SetOwner(user);
            security.AddAccessRule(new PipeAccessRule(user, PipeAccessRights.FullControl, AccessControlType.Allow));
            return new NamedPipeServerStream(Descriptor.pipeName, PipeDirection.InOut, 2, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 4096, 4096, security);
        }
        async Task ListenAsync()
        {
            try
            {
                while (!stop.IsCancellationRequested)
                {
                    NamedPipeServerStream pipe;
                    lock (gate)
                    {
                        if (disposed) break;
                        // Reuses the instance made by Start or the previous iteration, or creates
                        // one when a failed wait left activePipe null.
                        pipe = activePipe ?? (activePipe = CreatePipe());
                    }
                    Task disconnectWatch = null;
                    Exception completionFault = null;
                    try
                    {
                        try
                        {
                            await pipe.WaitForConnectionAsync(stop.Token).ConfigureAwait(false);
                            lock (gate)
                            {
                                // If Dispose ran during the wait, the iteration ends without a new
                                // instance; otherwise the next instance is created at once, so
                                // activePipe no longer refers to the connected pipe.
                                if (disposed) throw new OperationCanceledException();
                                activePipe = CreatePipe();
                            }
                            using (var request = CancellationTokenSource.CreateLinkedTokenSource(stop.Token))
                            {
                                // Reading, handling and writing share 12 seconds; when the linked
                                // token fires, the registration disposes the pipe, which aborts
                                // any pending read or write.
                                request.CancelAfter(TimeSpan.FromSeconds(12));
                                using (request.Token.Register(() => { try { pipe.Dispose(); } catch { } }))
                                {
                                    // Failures here, such as timeout, oversize, extra data or bad
                                    // UTF-8, happen outside the try below, so the inner filter
                                    // swallows them and the client gets no response.
                                    string line = await ReadLineAsync(pipe, request.Token).ConfigureAwait(false);
                                    // Stays empty when parsing fails before the id is read, so
                                    // that error response carries an empty id.
                                    string id = "";
                                    AssistantResponse response;
                                    try
                                    {
                                        var value = AssistantJson.Deserialize<AssistantRequest>(line);
                                        id = value.id;
                                        if (value.protocol != 1 || string.IsNullOrEmpty(id) || id.Length > 64 || value.sessionId != Descriptor.sessionId)
                                            throw new ArgumentException("INVALID_SESSION_OR_PROTOCOL");
                                        // Started only after validation: any read completing or
                                        // failing on the pipe, an extra byte or a closed client,
                                        // cancels the request token and with it the handler.
                                        disconnectWatch = WatchDisconnectAsync(pipe, request);
                                        response = new AssistantResponse { id = id, result = await handler(value, request.Token).ConfigureAwait(false) };
                                    }
                                    catch (Exception ex)
                                    {
                                        // The code is the message text before the first colon and
                                        // passes through only for ArgumentException or
                                        // InvalidOperationException with a listed code;
                                        // "PLAN_EXPIRED: x" becomes PLAN_EXPIRED, while an
                                        // IOException with that message becomes REQUEST_FAILED.
                                        string code = ex.Message.Split(':')[0];
                                        string publicCode = (ex is ArgumentException || ex is InvalidOperationException) && publicErrors.Contains(code) ? code : "REQUEST_FAILED";
                                        response = new AssistantResponse { id = id, error = publicCode };
                                    }
                                    string body = AssistantJson.Serialize(response);
                                    byte[] data = Encoding.UTF8.GetBytes(body + "\n");
                                    // A response over 1,048,576 bytes including its newline is
                                    // replaced by a short RESPONSE_TOO_LARGE error with the same
                                    // id.
                                    if (data.Length > 1048576) data = Encoding.UTF8.GetBytes(AssistantJson.Serialize(new AssistantResponse { id = id, error = "RESPONSE_TOO_LARGE" }) + "\n");
                                    await pipe.WriteAsync(data, 0, data.Length, request.Token).ConfigureAwait(false);
                                    await pipe.FlushAsync(request.Token).ConfigureAwait(false);
                                }
                            }
                        }
                        catch (Exception ex) when (ex is IOException || ex is OperationCanceledException || ex is ObjectDisposedException || ex is ArgumentException) { }
                    }
                    catch (Exception ex) { completionFault = ex; }
                    // Disposing the connection also ends the watcher's pending read, so awaiting
                    // it next cannot hang.
                    pipe.Dispose();
                    if (disconnectWatch != null) await disconnectWatch.ConfigureAwait(false);
                    // Cleared only when no replacement was created, so the next iteration builds a
                    // fresh instance.
                    lock (gate) if (object.ReferenceEquals(activePipe, pipe)) activePipe = null;
                    // Unexpected exceptions are rethrown with their original stack after cleanup,
                    // ending the loop through the outer catch.
                    if (completionFault != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(completionFault).Throw();
                }
            }
            catch (Exception)
            {
                if (!stop.IsCancellationRequested)
                    ConnectionFailed?.Invoke("Yerel bağlantı kapandı. Asistan bağlantısını yeniden açın.");
            }
            finally { lock (gate) { activePipe?.Dispose(); activePipe = null; } DeleteOwnDescriptor(); }
        }
        /// <summary>
        /// Data, end of stream or an error all cancel the request; Cancel throws
        /// ObjectDisposedException once the request source has been disposed, which the inner catch
        /// absorbs.
        /// </summary>
        static async Task WatchDisconnectAsync(Stream stream, CancellationTokenSource request)
        {
            try { await stream.ReadAsync(new byte[1], 0, 1, request.Token).ConfigureAwait(false); request.Cancel(); }
            catch (Exception) { try { request.Cancel(); } catch (ObjectDisposedException) { } }
        }
        /// <summary>
        /// Reads 4 KiB chunks until a newline, which must be the last byte of its chunk, with at
        /// most 65,536 bytes before it; "abc\n" (n 4, newline 3) returns "abc", "a\nb" (newline 1,
        /// n 3) throws MULTIPLE_REQUESTS_NOT_ALLOWED. End of stream first throws IOException, and
        /// the throwing UTF8Encoding rejects invalid bytes.
        /// </summary>
        static async Task<string> ReadLineAsync(Stream stream, CancellationToken token)
        {
            using (var bytes = new MemoryStream())
            {
                var buffer = new byte[4096];
                while (true)
                {
                    int n = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false);
                    if (n == 0) throw new IOException("INCOMPLETE_REQUEST");
                    int newline = Array.IndexOf(buffer, (byte)10, 0, n); int count = newline < 0 ? n : newline;
                    if (bytes.Length + count > 65536) throw new ArgumentException("REQUEST_TOO_LARGE");
                    bytes.Write(buffer, 0, count);
                    if (newline >= 0)
                    {
                        if (newline != n - 1) throw new ArgumentException("MULTIPLE_REQUESTS_NOT_ALLOWED");
                        return new UTF8Encoding(false, true).GetString(bytes.ToArray());
                    }
                }
            }
        }
        /// <summary>
        /// The file is named only by process id, so it is deleted only when its sessionId still
        /// matches; any read, parse or delete error is ignored.
        /// </summary>
        void DeleteOwnDescriptor()
        {
            try { if (File.Exists(descriptorPath) && AssistantJson.Deserialize<AssistantDescriptor>(File.ReadAllText(descriptorPath)).sessionId == Descriptor.sessionId) File.Delete(descriptorPath); } catch { }
        }
        /// <summary>
        /// Codes a client may see, matched ordinally and case-sensitively; anything else is
        /// reported as REQUEST_FAILED.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> publicErrors = new System.Collections.Generic.HashSet<string>(new[] { "INVALID_SESSION_OR_PROTOCOL", "INVALID_ARGUMENTS", "INVALID_SEARCH", "DOCUMENT_CHANGED", "CONNECTION_PROJECT_CHANGED", "CONNECTION_CLOSED", "EXPORT_IN_PROGRESS", "INVALID_SELECTION_OR_FORMATS", "INVALID_NAMING", "CUSTOM_PARAMETERS_NOT_SUPPORTED", "ITEM_NOT_FOUND", "PLAN_LIMIT", "REVIEW_UI_UNAVAILABLE", "UNKNOWN_COMMAND", "PLAN_NOT_FOUND", "PLAN_EXPIRED", "PLAN_NOT_PENDING" }, StringComparer.Ordinal);
        /// <summary>
        /// Repeat calls return at once; cancelling stop ends the pending wait and, through the
        /// linked tokens, disposes any connection in progress, without waiting for Completion.
        /// </summary>
        public void Dispose()
        {
            lock (gate)
            {
                if (disposed) return; disposed = true;
                stop.Cancel(); activePipe?.Dispose(); activePipe = null;
            }
            DeleteOwnDescriptor();
        }
    }
}
