/*
 * Keeps the add-in's licence state as a JSON session file under the user's local application data,
 * and decides from that file whether work may go on. A session comes from one of two places.
 * StartTrial writes it locally, together with a trial marker that sign-out leaves in place. SignIn
 * authenticates against Firebase Auth's REST API, reads and checks the user's licence document in
 * Firestore, may patch this machine into the document's devices, and then saves the session.
 * IsAuthorized judges a stored session offline against a clock the caller passes. Every HTTP call
 * goes through Send, which raises ArgumentException when the server can't be reached and
 * InvalidOperationException when the service refuses.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace SheetBatch.Core
{
    /// <summary>
    /// The licence session of this add-in, kept as a FirebaseSessionInfo file in the user's local
    /// application data beside the assistant's sessions: a 7-day trial on this machine, or a Firebase
    /// account whose licence card in Firestore allows this module and this device.
    /// </summary>
    public static class AccessControl
    {
        /// <summary>The module that this add-in licenses.</summary>
        public const string CurrentModuleId = "press";
        /// <summary>
        /// IsAuthorized counts a trial from issuedAtUtc plus these days and does not read the
        /// trial's stored expiresAt.
        /// </summary>
        const int TrialDays = 7;
        /// <summary>
        /// Holds one licence document per account, addressed by the Firebase uid.
        /// </summary>
        const string LicenceCollection = "licenses";
        /// <summary>
        /// One client is shared by all calls. When the 20-second timeout fires, it surfaces as a
        /// TaskCanceledException, which derives from OperationCanceledException, so Send reports it
        /// as an unreachable server.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };

        /// <summary>
        /// The path is computed on each access, and the folder is created only when a session is
        /// saved.
        /// </summary>
        static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Parametrically", "Press");
        /// <summary>
        /// Deleting this file is the whole of sign-out, and LoadSession treats its absence as no
        /// session.
        /// </summary>
        static string SessionPath => Path.Combine(Folder, "session.json");
        /// <summary>Stays after sign-out, so a machine's trial is used once.</summary>
        static string TrialMarkerPath => Path.Combine(Folder, "trial.json");

        /// <summary>This machine's code, bound to a licence card's devices.</summary>
        public static string MachineCode { get; } = string.Join("-", Regex.Matches(AssistantJson.Key("press-device|" + Environment.MachineName).Substring(0, 16).ToUpperInvariant(), "....").Cast<Match>().Select(m => m.Value));

        /// <summary>The stored session, or null when there is none or it can't be read.</summary>
        public static FirebaseSessionInfo LoadSession()
        {
            // A read or parse failure, such as a corrupt or half-written file, yields null just
            // like a missing file, so callers treat it as signed out.
            try
            {
                return File.Exists(SessionPath) ? AssistantJson.Deserialize<FirebaseSessionInfo>(File.ReadAllText(SessionPath)) : null;
            }
            catch { return null; }
        }

        static void SaveSession(FirebaseSessionInfo session)
        {
            // CreateDirectory does nothing when the folder exists, so the first save and later
            // saves take the same path.
            Directory.CreateDirectory(Folder);
            // The file is replaced whole on each save and written as UTF-8 without a byte-order
            // mark.
            File.WriteAllText(SessionPath, AssistantJson.Serialize(session), new UTF8Encoding(false));
        }

        /// <summary>
        /// True for a trial session; maxExports is its limit, 5 where unset.
        /// </summary>
        public static bool IsTrialSession(out int maxExports)
        {
            // The file is read fresh on each call, so a new session or a sign-out is seen at once.
            var session = LoadSession();
            // A missing session and a non-positive stored limit both give 5: a stored 0 gives 5,
            // and 12 gives 12. The out value is set even when the method returns false.
            maxExports = session != null && session.maxExports > 0 ? session.maxExports : 5;
            return session != null && session.isTrial;
        }

        /// <summary>
        /// Whether the session lets the add-in work now: a trial for 7 days from issuedAtUtc; a licence
        /// until its expiresAt and for offlineGraceDays after it was last verified online.
        /// </summary>
        public static bool IsAuthorized(FirebaseSessionInfo session, DateTime nowUtc, out int daysRemaining)
        {
            daysRemaining = 0;
            // These checks fail before any date is parsed. daysRemaining stays 0 on every false
            // return above the final line.
            if (session == null || !session.authorized || !session.HasModuleAccess()) return false;
            // The branches below set this: issuedAtUtc plus TrialDays for a trial, the stored
            // expiresAt for a licence. A licence must also be inside its offline grace. If it was
            // verified on day 10 with offlineGraceDays 3, it is refused from day 13 on, even if
            // expiresAt is later. A grace of 0 refuses any time at or after the verification.
            DateTime until;
            if (session.isTrial)
            {
                // A trial whose issue time can't be parsed is refused.
                if (!TryParseUtc(session.issuedAtUtc, out var issued)) return false;
                until = issued.AddDays(TrialDays);
            }
            else if (!TryParseUtc(session.expiresAt, out until) || !TryParseUtc(session.lastOnlineVerifiedUtc, out var verified) || nowUtc >= verified.AddDays(session.offlineGraceDays))
                return false;
            // Rounds up, so any part of a day counts as a day: 2.1 days left gives 3. After the
            // end it gives 0 or a negative number, which Access clamps to 0.
            daysRemaining = (int)Math.Ceiling((until - nowUtc).TotalDays);
            // The comparison is strict, so at exactly the end time the session is refused.
            return nowUtc < until;
        }

        /// <summary>
        /// Parses with the invariant culture, reads text without an offset as UTC and converts text
        /// with an offset to UTC. The round-trip "o" strings written here therefore come back as
        /// the same instant. Null or empty text gives false.
        /// </summary>
        static bool TryParseUtc(string text, out DateTime value) =>
            DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value);

        /// <summary>Starts this machine's one 7-day trial; both consents and a valid email are required.</summary>
        public static FirebaseSessionInfo StartTrial(string email, bool kvkkConsent, bool commercialConsent, DateTime nowUtc)
        {
            // These checks run in order and each throws ArgumentException, which the studio shows
            // as a toast. Nothing is written until all of them pass.
            if (!kvkkConsent || !commercialConsent)
                throw new ArgumentException("Deneme sürümü için KVKK ve ticari elektronik ileti onaylarının ikisi de gereklidir.");
            if (!Regex.IsMatch(email ?? "", @"^[^\s@]+@[^\s@]+\.[^\s@]{2,}$"))
                throw new ArgumentException("Deneme sürümü için geçerli bir e-posta adresi girin.");
            // The marker's presence alone blocks a second trial; its content is never read here.
            if (File.Exists(TrialMarkerPath))
                throw new ArgumentException("Bu cihazda deneme sürümü daha önce kullanıldı. Devam etmek için lisanslı hesabınızla giriş yapın.");
            // The session is built locally and no server is asked. uid and idToken are not set, so
            // the cloud-profile calls, which need both, refuse a trial.
            var session = new FirebaseSessionInfo
            {
                authorized = true, isTrial = true, maxExports = 5, email = email.Trim(), kvkkConsent = true, commercialConsent = true,
                plan = "7 Günlük Deneme", machineCode = MachineCode, issuedAtUtc = nowUtc.ToString("o"), lastSeenUtc = nowUtc.ToString("o"),
                expiresAt = nowUtc.AddDays(TrialDays).ToString("o")
            };
            // The session is written before the marker. If the session write throws, no marker
            // exists and the trial can be started again.
            SaveSession(session);
            // The marker records only the email, the machine code and the issue time, not the
            // authorization flags.
            File.WriteAllText(TrialMarkerPath, AssistantJson.Serialize(new FirebaseSessionInfo { email = session.email, machineCode = MachineCode, issuedAtUtc = session.issuedAtUtc }));
            return session;
        }

        /// <summary>
        /// Firebase sign-in (or sign-up), then the user's licence card; only a card that passes makes
        /// the stored session. A refusal throws with a message for the page and changes nothing.
        /// </summary>
        public static FirebaseSessionInfo SignIn(string email, string password, bool register, DateTime nowUtc)
        {
            // Bad credentials or an unreachable server throw ArgumentException here, before any
            // file is touched.
            var session = Authenticate(email, password, register);
            string card;
            // Any service refusal on reading the card, including a missing document, becomes one
            // licence-not-found message. Network failures arrive from Send as ArgumentException
            // and pass through unchanged.
            try { card = Firestore(HttpMethod.Get, session, LicenceCollection + "/" + session.uid, null); }
            catch (InvalidOperationException) { throw new ArgumentException("Lisans doğrulanamadı: bu hesaba tanımlı geçerli bir Press lisansı bulunamadı."); }
            // Copies plan, expiry, modules and device limit into the in-memory session or throws.
            // Either way, the stored session is unchanged until SaveSession below.
            var patch = CheckLicenceCard(session, card, nowUtc);
            // Runs only when this machine is new to the card. The update mask limits the PATCH to
            // the devices field, so the card's other fields are left as they are.
            if (patch != null) Firestore(new HttpMethod("PATCH"), session, LicenceCollection + "/" + session.uid + "?updateMask.fieldPaths=devices", patch);
            // authorized and the verification time are set only after the card has passed.
            // lastOnlineVerifiedUtc starts the offline grace that IsAuthorized counts from.
            session.authorized = true;
            session.lastOnlineVerifiedUtc = session.lastSeenUtc = nowUtc.ToString("o");
            // Replaces any earlier session, including a trial; the trial marker stays.
            SaveSession(session);
            return session;
        }

        /// <summary>Firebase Auth's REST sign-in or sign-up: an unlicensed session holding the user's token.</summary>
        internal static FirebaseSessionInfo Authenticate(string email, string password, bool register)
        {
            // The session starts with this machine's code, which CheckLicenceCard later matches
            // against the card's devices.
            var session = new FirebaseSessionInfo { email = (email ?? "").Trim(), machineCode = MachineCode };
            string body;
            // register picks accounts:signUp, otherwise accounts:signInWithPassword. The session's
            // API key goes in the query string, and no bearer token is sent.
            try { body = Send(HttpMethod.Post, AuthBase + (register ? "accounts:signUp" : "accounts:signInWithPassword") + "?key=" + Uri.EscapeDataString(session.apiKey), AssistantJson.Serialize(new AuthRequest { email = session.email, password = password ?? "" }), null); }
            catch (InvalidOperationException ex)
            {
                // Firebase error codes arrive as the message text and are matched by prefix. Any
                // code starting with INVALID, such as INVALID_PASSWORD, gives the
                // wrong-credentials message. Other codes are shown as they are, after the generic
                // prefix.
                throw new ArgumentException(ex.Message.StartsWith("EMAIL_EXISTS") ? "Bu e-posta ile kayıtlı bir hesap zaten var."
                    : ex.Message.StartsWith("INVALID") || ex.Message.StartsWith("EMAIL_NOT_FOUND") ? "Giriş başarısız: e-posta veya şifre hatalı."
                    : "Giriş başarısız: " + ex.Message);
            }
            // The answer fills a session that is not yet authorized; SignIn grants that only after
            // the licence check.
            var auth = AssistantJson.Deserialize<AuthResponse>(body);
            session.uid = auth.localId;
            session.idToken = auth.idToken;
            session.refreshToken = auth.refreshToken;
            // Uses the typed email when the answer carries none.
            session.displayName = auth.email ?? session.email;
            return session;
        }

        /// <summary>
        /// A licence card must be active, not expired, allow this module, and list this machine or have
        /// room under maxDevices. Fills the session from the card and returns the device binding patch
        /// when this machine must be added, else null.
        /// </summary>
        internal static string CheckLicenceCard(FirebaseSessionInfo session, string cardJson, DateTime nowUtc)
        {
            // The checks below run in order, and the first failure throws ArgumentException with
            // its own message.
            var card = FirestoreDocument.Parse(cardJson);
            // The comparison ignores case, so "Active" passes; any other status is refused.
            if (!string.Equals(card.String("status"), "active", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Lisans aktif değil (" + card.String("status") + ").");
            // The field must pass IsTimestamp and parse as a time later than now. An expiry equal
            // to now is already refused.
            if (!card.IsTimestamp("expiresAt") || !TryParseUtc(card.String("expiresAt"), out var expires) || expires <= nowUtc)
                throw new ArgumentException("Lisans süresi dolmuş.");
            // HasModuleAccess takes no arguments, so the card's module list is stored on the
            // session first and then checked.
            session.allowedModules = card.Strings("allowedModules");
            if (!session.HasModuleAccess())
                throw new ArgumentException("Bu lisans Press modülünü kapsamıyor.");
            session.status = card.String("status");
            session.expiresAt = expires.ToString("o");
            // maxDevices is always copied. plan and offlineGraceDays are copied only when the card
            // has them, so absent fields keep the session's current values.
            session.maxDevices = card.Integer("maxDevices");
            if (card.Fields.ContainsKey("plan")) session.plan = card.String("plan");
            if (card.Fields.ContainsKey("offlineGraceDays")) session.offlineGraceDays = card.Integer("offlineGraceDays");
            var devices = card.DeviceIds();
            // A device that is already bound passes without a patch, even when the card is at or
            // over its limit. The match ignores case.
            if (devices.Contains(session.machineCode, StringComparer.OrdinalIgnoreCase)) return null;
            // There must be room for one more device. With maxDevices 2 and two other devices
            // listed, this machine is refused; maxDevices 0 refuses every new device.
            if (devices.Count >= session.maxDevices)
                throw new ArgumentException("Lisansın cihaz sınırı dolu (" + session.maxDevices + " cihaz). Bu cihaz: " + session.machineCode);
            // The returned JSON is the body SignIn sends in its devices-only PATCH.
            return card.DeviceBindingPatch(session.machineCode);
        }

        public static void SignOut()
        {
            // Only the session file is removed. The trial marker stays, so a signed-out machine
            // cannot start a second trial.
            if (File.Exists(SessionPath)) File.Delete(SessionPath);
        }

        /// <summary>The signed-in user's profile, kept as one Firestore document.</summary>
        public static void SaveCloudProfile(FirebaseSessionInfo session, ExportProfile profile, DateTime nowUtc)
        {
            // RequireAccount is evaluated before session.uid is read, so a null session throws its
            // ArgumentException rather than a NullReferenceException. A PATCH without a mask
            // writes profiles/{uid} with exactly these two fields: the profile as one JSON string,
            // and the save time as a timestamp.
            Firestore(new HttpMethod("PATCH"), RequireAccount(session), "profiles/" + session.uid, DocumentJson(new Dictionary<string, FirestoreValue>
            {
                ["profile"] = new FirestoreValue { StringValue = ProfileStore.ToJson(profile) },
                ["updatedAt"] = new FirestoreValue { TimestampValue = nowUtc.ToString("o") }
            }));
        }

        public static ExportProfile LoadCloudProfile(FirebaseSessionInfo session)
        {
            string json;
            // A missing document, or any other refusal, is reported as no cloud profile;
            // RequireAccount again runs before uid is read.
            try { json = Firestore(HttpMethod.Get, RequireAccount(session), "profiles/" + session.uid, null); }
            catch (InvalidOperationException) { throw new ArgumentException("Bulutta kayıtlı bir profil bulunamadı."); }
            return ProfileStore.Parse(FirestoreDocument.Parse(json).String("profile"));
        }

        /// <summary>An error or support report; no sign-in needed.</summary>
        public static void SubmitReport(FirebaseSessionInfo session, string message, string context, DateTime nowUtc)
        {
            // A blank message is refused before any network call.
            if (string.IsNullOrWhiteSpace(message)) throw new ArgumentException("Lütfen yaşadığınız hatayı veya geri bildiriminizi kısaca açıklayın.");
            // Without a session, a new FirebaseSessionInfo is used, so the report goes out with no
            // bearer token. Posting to the collection lets Firestore assign the document id.
            Firestore(HttpMethod.Post, session ?? new FirebaseSessionInfo(), "reports", DocumentJson(new Dictionary<string, FirestoreValue>
            {
                ["message"] = new FirestoreValue { StringValue = message.Trim() },
                ["context"] = new FirestoreValue { StringValue = context ?? "" },
                ["user"] = new FirestoreValue { StringValue = string.IsNullOrWhiteSpace(session?.email) ? "Misafir" : session.email },
                ["machineCode"] = new FirestoreValue { StringValue = MachineCode },
                ["module"] = new FirestoreValue { StringValue = CurrentModuleId },
                ["createdAt"] = new FirestoreValue { TimestampValue = nowUtc.ToString("o") }
            }));
        }

        /// <summary>
        /// Needs both a token and a uid, which only SignIn sets.
        /// </summary>
        static FirebaseSessionInfo RequireAccount(FirebaseSessionInfo session) =>
            session != null && !string.IsNullOrEmpty(session.idToken) && !string.IsNullOrEmpty(session.uid) ? session
                : throw new ArgumentException("Bulut profili için lisanslı hesabınızla giriş yapın.");

        /// <summary>Google's addresses, unless Firebase's emulator variables point at this machine.</summary>
        static string AuthBase => Emulator("FIREBASE_AUTH_EMULATOR_HOST", "/identitytoolkit.googleapis.com") ?? "https://identitytoolkit.googleapis.com/v1/";
        /// <summary>
        /// Either base is followed by projects/{id}/databases/(default)/documents/, so callers pass
        /// only a collection and document path.
        /// </summary>
        static string FirestoreBase(string projectId) => (Emulator("FIRESTORE_EMULATOR_HOST", "") ?? "https://firestore.googleapis.com/v1/") + "projects/" + projectId + "/databases/(default)/documents/";
        static string Emulator(string variable, string path)
        {
            var host = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrWhiteSpace(host) ? null : "http://" + host.Trim() + path + "/v1/";
        }

        /// <summary>
        /// Every Firestore call goes through here, carrying the session's token as bearer when it
        /// has one.
        /// </summary>
        static string Firestore(HttpMethod method, FirebaseSessionInfo session, string document, string body) =>
            Send(method, FirestoreBase(session.projectId) + document, body, session.idToken);

        static string DocumentJson(Dictionary<string, FirestoreValue> fields)
        {
            using (var stream = new MemoryStream())
            {
                // UseSimpleDictionaryFormat writes Fields as a plain JSON object keyed by field
                // name, the shape Firestore's REST API reads, instead of the serializer's default
                // array of key/value pairs.
                new DataContractJsonSerializer(typeof(FirestoreDocument), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(stream, new FirestoreDocument { Fields = fields });
                // The serializer writes UTF-8 bytes, so they decode straight to the request
                // string.
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        /// <summary>Throws InvalidOperationException with the service's error message on a refusal.</summary>
        static string Send(HttpMethod method, string url, string body, string idToken)
        {
            using (var request = new HttpRequestMessage(method, url))
            {
                // Content is attached only when there is a body, so GET requests carry none.
                if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                // Auth calls pass no token, so they get no Authorization header.
                if (!string.IsNullOrEmpty(idToken)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
                HttpResponseMessage response;
                // Blocks the calling thread until the response arrives or the 20-second timeout
                // fires.
                try { response = Http.SendAsync(request).GetAwaiter().GetResult(); }
                catch (Exception ex) when (ex is HttpRequestException || ex is OperationCanceledException)
                { throw new ArgumentException("Lisans sunucusuna ulaşılamadı: " + (ex.InnerException?.Message ?? ex.Message)); }
                // Connection failures and timeouts never reach this point; they were already
                // thrown as ArgumentException above.
                using (response)
                {
                    // The body is read for both outcomes, because the service's error message is
                    // inside it.
                    var text = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    if (response.IsSuccessStatusCode) return text;
                    string message;
                    // Firebase services answer errors as {"error":{"message":...}}. A body of
                    // another shape, or one that isn't JSON, leaves message null.
                    try { message = AssistantJson.Deserialize<ErrorResponse>(text).error?.message; }
                    catch { message = null; }
                    // Without a message, the status code becomes the text, for example "404".
                    // SignIn, Authenticate and LoadCloudProfile catch this type to give their own
                    // wording.
                    throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? ((int)response.StatusCode).ToString() : message);
                }
            }
        }

        /// <summary>
        /// Body of the Firebase Auth password endpoints; the lower-case member names are the JSON
        /// names.
        /// </summary>
        [DataContract]
        sealed class AuthRequest
        {
            [DataMember] public string email { get; set; }
            [DataMember] public string password { get; set; }
            /// <summary>
            /// Asks the service to return an idToken and a refreshToken with the account id.
            /// </summary>
            [DataMember] public bool returnSecureToken = true;
        }

        /// <summary>
        /// Only the fields read from the sign-in answer; the serializer ignores the rest of the
        /// response.
        /// </summary>
        [DataContract]
        sealed class AuthResponse
        {
            [DataMember] public string localId { get; set; }
            [DataMember] public string email { get; set; }
            [DataMember] public string idToken { get; set; }
            [DataMember] public string refreshToken { get; set; }
        }

        /// <summary>
        /// Firebase's error envelope, from which only error.message is read.
        /// </summary>
        [DataContract]
        sealed class ErrorResponse
        {
            [DataMember] public ErrorBody error { get; set; }
        }

        [DataContract]
        sealed class ErrorBody
        {
            [DataMember] public string message { get; set; }
        }
    }
}
