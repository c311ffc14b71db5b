using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace SheetBatch.Core
{
    /// <summary>
    /// The licence session of this add-in, kept as a FirebaseSessionInfo file in the user's local
    /// application data beside the assistant's sessions.
    /// </summary>
    public static class AccessControl
    {
        /// <summary>The module that this add-in licenses.</summary>
        public const string CurrentModuleId = "press";

        static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Parametrically", "Press");
        static string SessionPath => Path.Combine(Folder, "session.json");

        /// <summary>The stored session, or null when there is none or it can't be read.</summary>
        public static FirebaseSessionInfo LoadSession()
        {
            try
            {
                if (!File.Exists(SessionPath)) return null;
                using (var stream = File.OpenRead(SessionPath))
                    return new DataContractJsonSerializer(typeof(FirebaseSessionInfo)).ReadObject(stream) as FirebaseSessionInfo;
            }
            catch { return null; }
        }

        /// <summary>
        /// True for a trial session; maxExports is its limit, 5 where unset.
        /// </summary>
        public static bool IsTrialSession(out int maxExports)
        {
            var session = LoadSession();
            maxExports = session != null && session.maxExports > 0 ? session.maxExports : 5;
            return session != null && session.isTrial;
        }
    }
}
