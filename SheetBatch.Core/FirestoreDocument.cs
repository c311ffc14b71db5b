/*
 * Maps a JSON document whose field values are wrapper objects tagged by type (stringValue,
 * timestampValue, integerValue, arrayValue, mapValue) with DataContractJsonSerializer, using the
 * simple dictionary format so "fields" reads and writes as a plain JSON object. Parse builds the
 * document, typed accessors fetch required fields and throw ArgumentException when one is missing
 * or of the wrong kind, and DeviceIds and DeviceBindingPatch read and extend the "devices" list of
 * maps holding "hwid" strings.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;

namespace SheetBatch.Core
{
    [DataContract]
    internal sealed class FirestoreDocument
    {
        /// <summary>
        /// The serializer does not run initializers, so a parsed document without "fields" has null
        /// Fields, which Parse rejects.
        /// </summary>
        [DataMember(Name = "fields")] public Dictionary<string, FirestoreValue> Fields { get; set; } = new Dictionary<string, FirestoreValue>();
        [DataMember(Name = "updateTime", EmitDefaultValue = false)] public string UpdateTime { get; set; }
        public static FirestoreDocument Parse(string json)
        {
            // Every failure, malformed JSON included, is rethrown as ArgumentException with the
            // cause kept as inner exception.
            try { using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(json))) { var value = new DataContractJsonSerializer(typeof(FirestoreDocument), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(stream) as FirestoreDocument; if (value?.Fields == null) throw new System.ArgumentException("Lisans kartı alanları eksik."); return value; } }
            catch (System.Exception ex) { throw new System.ArgumentException("Lisans kartı okunamadı.", ex); }
        }
        /// <summary>
        /// Builds a body holding only "devices": existing entries are copied into a new list,
        /// leaving this object untouched, and {hwid: machineCode} is appended last even if already
        /// present. Devices "A" plus "B" give a values array of two maps, A then B; null properties
        /// and UpdateTime are left out of the output.
        /// </summary>
        public string DeviceBindingPatch(string machineCode)
        {
            var devices = Fields.TryGetValue("devices", out var current) ? new List<FirestoreValue>(current.ArrayValue?.Values ?? new List<FirestoreValue>()) : new List<FirestoreValue>();
            devices.Add(new FirestoreValue { MapValue = new FirestoreDocument { Fields = new Dictionary<string, FirestoreValue> { ["hwid"] = new FirestoreValue { StringValue = machineCode } } } });
            var document = new FirestoreDocument { Fields = new Dictionary<string, FirestoreValue> { ["devices"] = new FirestoreValue { ArrayValue = new FirestoreArray { Values = devices } } } };
            using (var stream = new System.IO.MemoryStream()) { new DataContractJsonSerializer(typeof(FirestoreDocument), new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).WriteObject(stream, document); return Encoding.UTF8.GetString(stream.ToArray()); }
        }
        FirestoreValue Required(string key) { if (!Fields.TryGetValue(key, out var value) || value == null) throw new System.ArgumentException("Lisans alanı eksik: " + key); return value; }
        public bool IsTimestamp(string key) { return Required(key).TimestampValue != null; }
        /// <summary>
        /// A timestamp field is returned as its raw text when no string value is set.
        /// </summary>
        public string String(string key) { return Required(key).StringValue ?? Required(key).TimestampValue ?? throw new System.ArgumentException("Geçersiz lisans alanı: " + key); }
        /// <summary>
        /// integerValue is carried as text and must parse as an Int32: "42" gives 42, "3000000000"
        /// throws.
        /// </summary>
        public int Integer(string key) { if (!int.TryParse(Required(key).IntegerValue, out var value)) throw new System.ArgumentException("Geçersiz lisans alanı: " + key); return value; }
        /// <summary>
        /// A missing values list gives an empty result; any element without a string value throws.
        /// </summary>
        public List<string> Strings(string key) { return ((Required(key).ArrayValue ?? throw new System.ArgumentException("Geçersiz liste: " + key)).Values ?? new List<FirestoreValue>()).Select(v => v.StringValue ?? throw new System.ArgumentException("Geçersiz liste: " + key)).ToList(); }
        /// <summary>
        /// An absent key yields an empty list; each entry must be a map with an "hwid" string, and
        /// ids differing only in case collapse to the first spelling, so "ab", "AB", "cd" give
        /// "ab", "cd".
        /// </summary>
        public List<string> DeviceIds() { if (!Fields.ContainsKey("devices")) return new List<string>(); return ((Required("devices").ArrayValue ?? throw new System.ArgumentException("Cihaz listesi geçersiz.")).Values ?? new List<FirestoreValue>()).Select(v => (v.MapValue?.String("hwid")) ?? throw new System.ArgumentException("Cihaz kimliği eksik.")).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList(); }
    }
    [DataContract]
    internal sealed class FirestoreValue { [DataMember(Name = "stringValue", EmitDefaultValue = false)] public string StringValue { get; set; } [DataMember(Name = "timestampValue", EmitDefaultValue = false)] public string TimestampValue { get; set; } [DataMember(Name = "integerValue", EmitDefaultValue = false)] public string IntegerValue { get; set; } [DataMember(Name = "arrayValue", EmitDefaultValue = false)] public FirestoreArray ArrayValue { get; set; } [DataMember(Name = "mapValue", EmitDefaultValue = false)] public FirestoreDocument MapValue { get; set; } }
    /// <summary>
    /// Values is null when the JSON has no "values" key; the accessors above treat that as empty.
    /// </summary>
    [DataContract] internal sealed class FirestoreArray { [DataMember(Name = "values", EmitDefaultValue = false)] public List<FirestoreValue> Values { get; set; } }
}
