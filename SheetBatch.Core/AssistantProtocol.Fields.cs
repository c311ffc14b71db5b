/*
 * Adds the assistant protocol's data fields: the descriptor's mode, defaulting to "assistant"; a
 * request's keyed payload, starting empty; and a result's ok flag, value and warning.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace SheetBatch.Core
{
    public sealed partial class AssistantDescriptor
    {
        [DataMember] public string mode = "assistant";
    }
    public sealed partial class AssistantRequest
    {
        public Dictionary<string, object> payload = new Dictionary<string, object>();
    }
    public sealed partial class AssistantResult
    {
        public bool ok;
        public object value;
        public string warning;
    }
}
