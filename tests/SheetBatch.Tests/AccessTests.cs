using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FirebaseStandIn;
using SheetBatch.Core;
using Xunit;

namespace SheetBatch.Tests
{
    public class AccessTests : IsolatedTest
    {
        /// <summary>
        /// A fixed UTC clock for the direct AccessControl calls, so every expiry and grace check
        /// below compares against the same instant.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 12, 13, 9, 0, 0, DateTimeKind.Utc);

        /// <summary>The stand-in on a free port, with Firebase's emulator variables pointing the add-in at it.</summary>
        static FirebaseServer StartFirebase()
        {
            // Binding to port 0 lets the OS pick a free loopback port; the listener is stopped at
            // once so FirebaseServer can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new FirebaseServer(port);
            Environment.SetEnvironmentVariable("FIREBASE_AUTH_EMULATOR_HOST", server.Host);
            Environment.SetEnvironmentVariable("FIRESTORE_EMULATOR_HOST", server.Host);
            return server;
        }

        /// <summary>
        /// Builds a licence card in Firestore's REST document shape: strings as stringValue, the
        /// expiry as timestampValue, maxDevices as a string-typed integerValue, and each bound
        /// device as a map holding only hwid. With no devices the values array is empty.
        /// </summary>
        static string Card(string status = "active", string expiresAt = "2027-06-30T00:00:00Z", string module = "press", int maxDevices = 2, params string[] devices) =>
            "{\"fields\":{\"status\":{\"stringValue\":\"" + status + "\"},\"plan\":{\"stringValue\":\"Kurumsal\"},\"expiresAt\":{\"timestampValue\":\"" + expiresAt + "\"}," +
            "\"allowedModules\":{\"arrayValue\":{\"values\":[{\"stringValue\":\"" + module + "\"}]}},\"maxDevices\":{\"integerValue\":\"" + maxDevices + "\"}," +
            "\"devices\":{\"arrayValue\":{\"values\":[" + string.Join(",", devices.Select(d => "{\"mapValue\":{\"fields\":{\"hwid\":{\"stringValue\":\"" + d + "\"}}}}")) + "]}}}}";

        [Fact]
        public void Trial_needs_both_consents_and_an_email_counts_down_and_then_locks_the_studio()
        {
            // Without a trial the studio starts unauthorized, and commands get a lock message
            // instead of running.
            using var studio = new Studio(startTrial: false);
            Assert.False(studio.State.access.authorized);
            Assert.StartsWith("🔒", studio.Send(new { cmd = "refresh_items" }));
            // Each refusal leaves the trial unstarted: a start with commercial consent false is
            // refused with a message mentioning KVKK, and an address whose domain has no dot is
            // refused as an e-mail error.
            Assert.Contains("KVKK", studio.Send(new { cmd = "start_trial", email = "mimar@ofis.com.tr", kvkkConsent = true, commercialConsent = false }));
            Assert.Contains("e-posta", studio.Send(new { cmd = "start_trial", email = "mimar@ofis", kvkkConsent = true, commercialConsent = true }));

            Assert.StartsWith("🎁", studio.StartTrial());
            var access = studio.State.access;
            Assert.Equal((true, true, 5, 7, "mimar@ofis.com.tr"), (access.authorized, access.isTrial, access.maxExports, access.daysRemaining, access.email));
            // The trial grants 5 exports over 7 days; after 3 days the count is 4, and 4 more days
            // reach the end, where access is withdrawn and run_export is locked again.
            studio.Now = studio.Now.AddDays(3);
            Assert.Equal(4, studio.State.access.daysRemaining);
            studio.Now = studio.Now.AddDays(4);
            Assert.False(studio.State.access.authorized);
            Assert.StartsWith("🔒", studio.Send(new { cmd = "run_export" }));
        }

        [Fact]
        public void Signing_out_ends_the_trial_and_this_machine_gets_no_second_one()
        {
            using var studio = new Studio();
            // Logout clears access, and the trial already used on this machine is not granted
            // again, so the studio stays unauthorized.
            Assert.Equal("Oturum kapatıldı.", studio.Send(new { cmd = "firebase_logout" }));
            Assert.False(studio.State.access.authorized);
            Assert.Contains("daha önce kullanıldı", studio.StartTrial());
            Assert.False(studio.State.access.authorized);
        }

        [Fact]
        public void Sign_in_and_register_are_refused_by_the_licence_stand_in()
        {
            using var firebase = StartFirebase();
            using var studio = new Studio(startTrial: false);
            Assert.Equal("⚠️ Lisans doğrulanamadı: bu hesaba tanımlı geçerli bir Press lisansı bulunamadı.", studio.Send(new { cmd = "firebase_register", email = "pro@ofis.com.tr", password = "gizli-sifre" }));
            Assert.Equal("⚠️ Bu e-posta ile kayıtlı bir hesap zaten var.", studio.Send(new { cmd = "firebase_register", email = "pro@ofis.com.tr", password = "gizli-sifre" }));
            // A wrong password fails at sign-in, before any licence lookup, while the right one
            // gets through to the licence check and is refused there.
            Assert.Equal("⚠️ Giriş başarısız: e-posta veya şifre hatalı.", studio.Send(new { cmd = "firebase_login", email = "pro@ofis.com.tr", password = "yanlis" }));
            Assert.StartsWith("⚠️ Lisans doğrulanamadı", studio.Send(new { cmd = "firebase_login", email = "pro@ofis.com.tr", password = "gizli-sifre" }));
            Assert.False(studio.State.access.authorized);
            // A refused sign-in leaves no stored session behind.
            Assert.Null(AccessControl.LoadSession());
        }

        [Fact]
        public void Licence_cards_that_are_inactive_expired_for_another_module_or_out_of_devices_are_refused()
        {
            // Only machineCode is set, so the card alone decides each refusal; each case changes
            // one field of an otherwise valid card.
            var session = new FirebaseSessionInfo { machineCode = AccessControl.MachineCode };
            Assert.Contains("aktif değil", Assert.Throws<ArgumentException>(() => AccessControl.CheckLicenceCard(session, Card(status: "suspended"), Now)).Message);
            Assert.Contains("süresi dolmuş", Assert.Throws<ArgumentException>(() => AccessControl.CheckLicenceCard(session, Card(expiresAt: "2026-12-01T00:00:00Z"), Now)).Message);
            Assert.Contains("kapsamıyor", Assert.Throws<ArgumentException>(() => AccessControl.CheckLicenceCard(session, Card(module: "solve"), Now)).Message);
            // The single slot is already taken by another device, which leaves no room for this
            // machine.
            Assert.Contains("cihaz sınırı", Assert.Throws<ArgumentException>(() => AccessControl.CheckLicenceCard(session, Card(maxDevices: 1, devices: "BAŞKA-CİHAZ"), Now)).Message);
        }

        [Fact]
        public void A_card_with_room_binds_this_machine_and_a_card_that_lists_it_needs_no_binding()
        {
            var session = new FirebaseSessionInfo { machineCode = AccessControl.MachineCode };
            // With 2 slots and one taken, the result is a patch that lists the existing device
            // plus this machine, and the card's plan and maxDevices are copied onto the session.
            var patch = AccessControl.CheckLicenceCard(session, Card(maxDevices: 2, devices: "BAŞKA-CİHAZ"), Now);
            Assert.Contains("BAŞKA-CİHAZ", patch);
            Assert.Contains(AccessControl.MachineCode, patch);
            Assert.Equal(("Kurumsal", 2), (session.plan, session.maxDevices));
            // A card that already lists this machine, even in lower case, needs no new binding, so
            // null comes back although maxDevices is 1.
            Assert.Null(AccessControl.CheckLicenceCard(session, Card(maxDevices: 1, devices: AccessControl.MachineCode.ToLowerInvariant()), Now));
        }

        [Fact]
        public void A_stored_licence_counts_until_it_expires_and_for_its_offline_grace_days()
        {
            // The licence was verified online 6 days ago with 7 grace days and expires 48 days and
            // 15 hours after Now; the test expects authorization with 49 days left.
            var licensed = new FirebaseSessionInfo { authorized = true, expiresAt = "2027-01-31T00:00:00Z", lastOnlineVerifiedUtc = Now.AddDays(-6).ToString("o"), offlineGraceDays = 7 };
            Assert.True(AccessControl.IsAuthorized(licensed, Now, out var days));
            Assert.Equal(49, days);
            // Two days later the last online check is 8 days old, past the 7-day grace, so access
            // is refused although the licence has not expired.
            Assert.False(AccessControl.IsAuthorized(licensed, Now.AddDays(2), out _));
            licensed.lastOnlineVerifiedUtc = Now.ToString("o");
            // Even with a fresh online check, the expiry instant itself is already refused.
            Assert.False(AccessControl.IsAuthorized(licensed, new DateTime(2027, 1, 31, 0, 0, 0, DateTimeKind.Utc), out _));
            // A licence limited to another module is refused even when its expiry and grace are
            // fine.
            licensed.allowedModules = new() { "solve" };
            Assert.False(AccessControl.IsAuthorized(licensed, Now, out _));
        }

        [Fact]
        public void Cloud_profiles_are_stored_and_restored_by_the_stand_in_for_an_account_but_not_for_a_trial()
        {
            using var firebase = StartFirebase();
            var account = AccessControl.Authenticate("pro@ofis.com.tr", "gizli-sifre", register: true);
            AccessControl.SaveCloudProfile(account, new ExportProfile { Template = "{Number}_{Date:yyyy}", Formats = new() { "DWG" } }, Now);
            // The profile is kept as the Firestore document profiles/<uid>, which LoadCloudProfile
            // reads back.
            Assert.True(firebase.Documents.ContainsKey("profiles/" + account.uid));
            var restored = AccessControl.LoadCloudProfile(account);
            Assert.Equal(("{Number}_{Date:yyyy}", "DWG"), (restored.Template, restored.Formats.Single()));

            // A default studio serves as the trial case here, and its cloud save is refused with a
            // message naming Pro.
            using var studio = new Studio();
            Assert.Contains("Pro", studio.Send(new { cmd = "cloud_save_profile", profile = new ExportProfile() }));
        }

        [Fact]
        public void An_error_report_is_stored_by_the_stand_in_without_a_sign_in()
        {
            using var firebase = StartFirebase();
            // No trial and no sign-in are set up, yet the report is accepted and stored.
            using var studio = new Studio(startTrial: false);
            Assert.StartsWith("🚀", studio.Send(new { cmd = "submit_error_report", message = "DWG aktarımı yarıda kaldı", stackTrace = "Model: Konut Bloğu A | Revit 2024" }));
            // Exactly one reports/ document must exist, and it must carry the message, the stack
            // trace and this machine's code.
            var report = Assert.Single(firebase.Documents, d => d.Key.StartsWith("reports/")).Value;
            Assert.Contains("DWG aktarımı yarıda kaldı", report);
            Assert.Contains("Model: Konut Bloğu A | Revit 2024", report);
            Assert.Contains(AccessControl.MachineCode, report);
        }
    }
}
