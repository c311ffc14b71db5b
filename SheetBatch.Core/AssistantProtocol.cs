/*
 * Defines the JSON messages exchanged with the assistant connection: requests with their
 * arguments, responses carrying either an error or a result, plus items, jobs and a process
 * descriptor. All of them are plain DataContract types. AssistantJson converts them to and from
 * JSON with DataContractJsonSerializer. It also derives the opaque hex keys that the session uses
 * to identify documents and items.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace SheetBatch.Core
{
    [DataContract]
    public sealed partial class AssistantRequest
    {
        /// <summary>
        /// Protocol number sent by the client; only the reply sets it, defaulting to 1.
        /// </summary>
        [DataMember] public int protocol { get; set; }
        [DataMember] public string id { get; set; } = "";
        [DataMember] public string sessionId { get; set; } = "";
        [DataMember] public string command { get; set; } = "";
        /// <summary>
        /// The initializers on these DataContract types only apply when an object is built with
        /// new. DataContractJsonSerializer creates instances without running them, so members
        /// missing from the JSON arrive as null or zero, which is why the session checks for null.
        /// </summary>
        [DataMember] public AssistantArguments args { get; set; } = new();
    }

    [DataContract]
    public sealed class AssistantArguments
    {
        [DataMember] public string query { get; set; } = "";
        /// <summary>
        /// The session accepts only "all", "Sheet" or "View" here.
        /// </summary>
        [DataMember] public string kind { get; set; } = "all";
        [DataMember] public int limit { get; set; } = 50;
        [DataMember] public int offset { get; set; }
        [DataMember] public bool includeLinked { get; set; }
        /// <summary>
        /// Together with documentKey, this must equal the model's current revision, or plan_export
        /// fails with DOCUMENT_CHANGED.
        /// </summary>
        [DataMember] public long revision { get; set; }
        [DataMember] public string documentKey { get; set; } = "";
        /// <summary>
        /// Each entry must be a 64-character lowercase hex key, as produced by AssistantJson.Key
        /// and returned by list_items.
        /// </summary>
        [DataMember] public List<string> itemKeys { get; set; } = new();
        [DataMember] public List<string> formats { get; set; } = new();
        /// <summary>
        /// Naming template, at most 200 characters. Tokens outside the built-in set are refused by
        /// the session.
        /// </summary>
        [DataMember] public string template { get; set; } = "{Number} - {Name}";
        [DataMember] public bool combinePdf { get; set; }
        [DataMember] public string combinedName { get; set; } = "Drawing set";
        [DataMember] public string planId { get; set; } = "";
    }

    [DataContract]
    public sealed partial class AssistantResponse
    {
        [DataMember] public int protocol { get; set; } = 1;
        [DataMember] public string id { get; set; } = "";
        /// <summary>
        /// With EmitDefaultValue false, a null error or result is left out of the JSON entirely
        /// instead of being written as null.
        /// </summary>
        [DataMember(EmitDefaultValue = false)] public string? error { get; set; }
        [DataMember(EmitDefaultValue = false)] public AssistantResult? result { get; set; }
    }

    [DataContract]
    public sealed partial class AssistantResult
    {
        [DataMember] public string documentKey { get; set; } = "";
        [DataMember] public long revision { get; set; }
        [DataMember] public string modelName { get; set; } = "";
        [DataMember] public string revitVersion { get; set; } = "";
        [DataMember] public string status { get; set; } = "ok";
        [DataMember] public string message { get; set; } = "";
        [DataMember] public int total { get; set; }
        /// <summary>
        /// -1 means there is no further page. Otherwise it is the offset to pass to the next
        /// list_items call.
        /// </summary>
        [DataMember] public int nextOffset { get; set; } = -1;
        [DataMember] public List<string> supportedFormats { get; set; } = new();
        [DataMember] public List<AssistantItem> items { get; set; } = new();
        [DataMember] public string planId { get; set; } = "";
        /// <summary>
        /// Round-trip ("o") formatted UTC expiry of a plan.
        /// </summary>
        [DataMember] public string expiresAtUtc { get; set; } = "";
        [DataMember] public List<AssistantJob> jobs { get; set; } = new();
        [DataMember] public bool exported { get; set; }
    }

    [DataContract]
    public sealed class AssistantItem
    {
        [DataMember] public string key { get; set; } = "";
        [DataMember] public string number { get; set; } = "";
        [DataMember] public string name { get; set; } = "";
        [DataMember] public string kind { get; set; } = "";
        [DataMember] public string viewType { get; set; } = "";
        [DataMember] public string revision { get; set; } = "";
        [DataMember] public bool linked { get; set; }
        /// <summary>
        /// The session copies at most the first 10 warnings of an item.
        /// </summary>
        [DataMember] public List<string> warnings { get; set; } = new();
    }

    [DataContract]
    public sealed class AssistantJob
    {
        [DataMember] public string format { get; set; } = "";
        [DataMember] public string name { get; set; } = "";
        [DataMember] public string source { get; set; } = "";
    }

    [DataContract]
    public sealed partial class AssistantDescriptor
    {
        [DataMember] public int protocol { get; set; } = 1;
        [DataMember] public int pid { get; set; }
        [DataMember] public string sessionId { get; set; } = "";
        [DataMember] public string pipeName { get; set; } = "";
        [DataMember] public string version { get; set; } = "";
        [DataMember] public string startedAtUtc { get; set; } = "";
    }

    public static class AssistantJson
    {
        /// <summary>
        /// Writes the value with the serializer for the static type T and returns the UTF-8 text of
        /// the resulting bytes.
        /// </summary>
        public static string Serialize<T>(T value)
        {
            using var stream = new MemoryStream();
            new DataContractJsonSerializer(typeof(T)).WriteObject(stream, value!);
            return System.Text.Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T Deserialize<T>(string value)
        {
            // Length is counted in UTF-16 characters, not bytes, so the limit is 65536 characters.
            if (value.Length > 65536) throw new ArgumentException("REQUEST_TOO_LARGE");
            // The second argument makes GetBytes throw on invalid surrogates rather than silently
            // substituting them.
            var encoding = new System.Text.UTF8Encoding(false, true);
            using var stream = new MemoryStream(encoding.GetBytes(value));
            // A null result, such as from the JSON literal null, is turned into INVALID_REQUEST.
            return (T)(new DataContractJsonSerializer(typeof(T)).ReadObject(stream)
                ?? throw new ArgumentException("INVALID_REQUEST"));
        }

        /// <summary>
        /// SHA-256 of the UTF-8 bytes, as lowercase hex without separators. The 32-byte hash always
        /// yields exactly 64 characters, which is the shape plan_export checks for.
        /// </summary>
        public static string Key(string value)
        {
            using var sha = System.Security.Cryptography.SHA256.Create();
            return BitConverter.ToString(sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(value)))
                .Replace("-", "").ToLowerInvariant();
        }
    }
}
