// Stand-in for Firebase Auth and Cloud Firestore, written for SheetBatch: Google's services can't be had here.
// A small local HTTP server answering the REST calls the add-in makes, at the paths Firebase's emulators use:
// sign-up and sign-in keep accounts in memory and answer with a token; every read or write of a licence
// document (licenses/...) is refused, as a licence server stand-in always refuses, so no run ever holds a
// licensed session; every other document (cloud profiles, reports) is stored and returned for real.
// It holds no key and no licence card. Point the add-in at it with FIREBASE_AUTH_EMULATOR_HOST and
// FIRESTORE_EMULATOR_HOST set to the host:port it prints.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace FirebaseStandIn
{
    public sealed class FirebaseServer : IDisposable
    {
        private const string DocumentsMarker = "/databases/(default)/documents/";
        private readonly HttpListener listener = new HttpListener();
        private readonly ConcurrentDictionary<string, Account> accounts = new ConcurrentDictionary<string, Account>(StringComparer.OrdinalIgnoreCase);

        public FirebaseServer(int port)
        {
            Host = "127.0.0.1:" + port;
            listener.Prefixes.Add("http://" + Host + "/");
            listener.Start();
            Task.Run(Listen);
        }

        public string Host { get; }
        /// <summary>Stored documents by path, such as "profiles/uid" or "reports/id".</summary>
        public ConcurrentDictionary<string, string> Documents { get; } = new ConcurrentDictionary<string, string>();

        public static void Main(string[] args)
        {
            using (var server = new FirebaseServer(args.Length > 0 ? int.Parse(args[0]) : 9099))
            {
                Console.WriteLine("FIREBASE_AUTH_EMULATOR_HOST=" + server.Host + " FIRESTORE_EMULATOR_HOST=" + server.Host);
                Console.WriteLine("Firebase stand-in listening; press Enter to stop.");
                Console.ReadLine();
            }
        }

        private async Task Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync().ConfigureAwait(false); }
                catch (Exception) { return; }
                try { Answer(context); }
                catch (Exception ex) { Reply(context, 500, Error(500, ex.Message, "INTERNAL")); }
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            string path = Uri.UnescapeDataString(request.Url.AbsolutePath);
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();

            if (path.EndsWith("/accounts:signUp") || path.EndsWith("/accounts:signInWithPassword"))
            {
                var credentials = Read<Credentials>(body);
                Account account;
                if (path.EndsWith("/accounts:signUp"))
                {
                    if ((credentials.password ?? "").Length < 6) { Reply(context, 400, Error(400, "WEAK_PASSWORD : Password should be at least 6 characters", "INVALID_ARGUMENT")); return; }
                    account = new Account { email = credentials.email, password = credentials.password, localId = Guid.NewGuid().ToString("N").Substring(0, 28) };
                    if (!accounts.TryAdd(credentials.email ?? "", account)) { Reply(context, 400, Error(400, "EMAIL_EXISTS", "INVALID_ARGUMENT")); return; }
                }
                else if (!accounts.TryGetValue(credentials.email ?? "", out account) || account.password != credentials.password)
                {
                    Reply(context, 400, Error(400, "INVALID_LOGIN_CREDENTIALS", "INVALID_ARGUMENT"));
                    return;
                }
                // The idToken here is a random string of 32 hex digits, not the signed JWT that
                // Firebase Auth returns, so any code that reads its claims gets nothing from it;
                // expiresIn is always "3600".
                Reply(context, 200, Write(new Session { localId = account.localId, email = account.email, idToken = Guid.NewGuid().ToString("N"), refreshToken = Guid.NewGuid().ToString("N"), expiresIn = "3600" }));
                return;
            }

            int marker = path.IndexOf(DocumentsMarker, StringComparison.Ordinal);
            if (!path.StartsWith("/v1/projects/") || marker < 0) { Reply(context, 404, Error(404, "Unknown path " + path, "NOT_FOUND")); return; }
            string document = path.Substring(marker + DocumentsMarker.Length).Trim('/');
            if (document == "licenses" || document.StartsWith("licenses/"))
            {
                Reply(context, 403, Error(403, "Missing or insufficient permissions.", "PERMISSION_DENIED"));
                return;
            }
            switch (request.HttpMethod)
            {
                case "GET":
                    if (Documents.TryGetValue(document, out var stored)) Reply(context, 200, stored);
                    else Reply(context, 404, Error(404, "No document to update: " + document, "NOT_FOUND"));
                    return;
                case "PATCH":
                    // PATCH here stores and echoes the whole body and ignores any updateMask or
                    // precondition in the query. Firestore changes only the masked fields and
                    // answers with the document's name and timestamps.
                    Documents[document] = body;
                    Reply(context, 200, body);
                    return;
                case "POST":
                    // The new ID is 20 hex digits taken from a GUID, and the reply is the sent
                    // body without the name that Firestore returns for a created document, so the
                    // caller can't learn the ID from it.
                    Documents[document + "/" + Guid.NewGuid().ToString("N").Substring(0, 20)] = body;
                    Reply(context, 200, body);
                    return;
                default:
                    Reply(context, 405, Error(405, "Method not allowed", "INVALID_ARGUMENT"));
                    return;
            }
        }

        private static void Reply(HttpListenerContext context, int status, string json)
        {
            var bytes = Encoding.UTF8.GetBytes(json);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Error(int code, string message, string status) => Write(new ErrorReply { error = new ErrorBody { code = code, message = message, status = status } });

        private static T Read<T>(string json)
        {
            using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
        }

        private static string Write<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        public void Dispose() => listener.Close();

        [DataContract] private sealed class Credentials { [DataMember] public string email { get; set; } [DataMember] public string password { get; set; } }
        private sealed class Account { public string email, password, localId; }
        [DataContract] private sealed class Session { [DataMember] public string localId, email, idToken, refreshToken, expiresIn; }
        [DataContract] private sealed class ErrorReply { [DataMember] public ErrorBody error; }
        [DataContract] private sealed class ErrorBody { [DataMember] public int code; [DataMember] public string message, status; }
    }
}
