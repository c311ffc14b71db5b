/*
 * Holds a serializable session record with sign-in identity, tokens, license and consent fields,
 * and module permissions. Each lowercase property is the serialized form, and a PascalCase getter
 * mirrors most of them read-only. HasModuleAccess checks a module id against the allowed list.
 * When no id is given, it uses AccessControl.CurrentModuleId instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Serialization;

namespace SheetBatch.Core
{
    /// <summary>
    /// DataContract serializers build objects without running constructors or initializers. Members
    /// missing from the data therefore stay null or zero rather than taking the defaults shown
    /// here, which is why the module list is null-checked below.
    /// </summary>
    [DataContract]
    public sealed class FirebaseSessionInfo
    {
        [DataMember] public bool authorized { get; set; }
        [DataMember] public string email { get; set; } = "";
        [DataMember] public string uid { get; set; } = "";
        [DataMember] public string idToken { get; set; } = ""; // Yeni ID Token
        [DataMember] public string refreshToken { get; set; } = ""; // Sessiz Yenileme Refresh Token

        [DataMember] public string projectId { get; set; } = "YOUR_FIREBASE_PROJECT_ID";
        [DataMember] public string apiKey { get; set; } = "YOUR_FIREBASE_API_KEY";

        // Legacy/Local flags for UI compatibility
        [DataMember] public bool isTrial { get; set; }
        [DataMember] public int maxExports { get; set; } = 0;
        [DataMember] public int daysRemaining { get; set; }
        [DataMember] public bool kvkkConsent { get; set; }
        [DataMember] public bool commercialConsent { get; set; }
        
        // Cloud specific properties
        [DataMember] public string plan { get; set; } = "Sınırsız Kurumsal";
        [DataMember] public string expiresAt { get; set; } = "Süresiz";
        [DataMember] public string machineCode { get; set; } = "";
        [DataMember] public string issuedAtUtc { get; set; } = "";
        [DataMember] public string lastOnlineVerifiedUtc { get; set; } = "";
        [DataMember] public string lastSeenUtc { get; set; } = "";
        [DataMember] public int offlineGraceDays { get; set; } = 7;
        [DataMember] public string signedJwt { get; set; } = "";
        [DataMember] public string status { get; set; } = "active";
        [DataMember] public int maxDevices { get; set; } = 1;
        [DataMember] public string displayName { get; set; } = "";
        [DataMember] public string company { get; set; } = "Northwind Design";
        /// <summary>
        /// Each new instance gets its own list of four ids, so changing one session's list does not
        /// affect another's.
        /// </summary>
        [DataMember] public List<string> allowedModules { get; set; } = new List<string> { "press", "zalvovio", "solve", "compass" };

        // Getters for UI backward compatibility
        public string Email => email;
        public string Uid => uid;
        public string ProjectId => projectId;
        public string ApiKey => apiKey;
        public string Plan => plan;
        public string ExpiresAt => expiresAt;
        public bool IsTrial => isTrial;
        public int MaxExports => maxExports;
        public int DaysRemaining => daysRemaining;
        public bool KvkkConsent => kvkkConsent;
        public bool CommercialConsent => commercialConsent;
        public string IssuedAtUtc => issuedAtUtc;
        public string LastOnlineVerifiedUtc => lastOnlineVerifiedUtc;
        public string LastSeenUtc => lastSeenUtc;
        public int OfflineGraceDays => offlineGraceDays;
        public string SignedJwt => signedJwt;
        public string Status => status;
        public int MaxDevices => maxDevices;
        /// <summary>
        /// When the field is null this returns a fresh default list. Additions to that list are not
        /// stored. HasModuleAccess reads the field itself, so a null field still denies access even
        /// though this getter shows the defaults.
        /// </summary>
        public List<string> AllowedModules => allowedModules ?? new List<string> { "press", "zalvovio", "solve", "compass" };

        public bool HasModuleAccess(string moduleId = null)
        {
            // Only an explicit id is trimmed and lowercased. The fallback id is used as it stands,
            // and the case-insensitive comparisons below cover its casing.
            string target = string.IsNullOrWhiteSpace(moduleId) 
                ? AccessControl.CurrentModuleId 
                : moduleId.Trim().ToLowerInvariant();

            // A null or empty list denies every module, even before the "*" wildcard could match.
            if (allowedModules == null || allowedModules.Count == 0) return false;

            // For example, with allowedModules ["zalvovio"] and moduleId " Press ", target becomes
            // "press" and isPressAlias is true. The alias clause matches, so the result is true.
            // With ["press"] and "solve", no clause matches and the result is false.
            bool isPressAlias = string.Equals(target, "press", StringComparison.OrdinalIgnoreCase) ||
                                string.Equals(target, "zalvovio", StringComparison.OrdinalIgnoreCase);

            // Grants access if any entry is "*", equals the target ignoring case, or, when the
            // target is "press" or "zalvovio", is either of those two ids. These two ids stand for
            // the same product.
            return allowedModules.Any(m => string.Equals(m, "*", StringComparison.OrdinalIgnoreCase) || 
                                           string.Equals(m, target, StringComparison.OrdinalIgnoreCase) ||
                                           (isPressAlias && (string.Equals(m, "press", StringComparison.OrdinalIgnoreCase) || 
                                                             string.Equals(m, "zalvovio", StringComparison.OrdinalIgnoreCase))));
        }
    }
}
