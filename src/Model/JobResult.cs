/*
 * Job summary fields with a JSON form; GenericJobResult adds an untyped payload.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace CloudFileTransferService.Model
{
    public class JobResult
    {
        [DataMember]
        public long TotalDocumentCount { get; set; }
        [DataMember]
        public long ProcessedDocumentCount { get; set; }
        [DataMember]
        public long ErrorCount { get; set; }
        [DataMember]
        public string CreatedBySystem { get; set; }
        [DataMember]
        public string ChildJobIds { get; set; }
        [DataMember]
        public string ProcessingMachine { get; set; }
        [DataMember]
        public string NotificationEmail { get; set; }

        /// <summary>
        /// Serializes the runtime type with Newtonsoft, so for a GenericJobResult the RealData
        /// object is written as well.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }

    public class GenericJobResult : JobResult
    {
        /// <summary>
        /// Typed as object, so its JSON shape depends on whatever value is assigned.
        /// </summary>
        [DataMember]
        public object RealData { get; set; }
    }
}
