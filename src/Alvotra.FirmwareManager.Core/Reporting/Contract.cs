/*
 * Defines the request sent to the failure-reporting service and the response read back, as data
 * contracts whose DataMember names set the serialized keys.
 */
using System;
using System.Runtime.Serialization;

namespace Alvotra.FirmwareManager.Core.Reporting {

    [DataContract]
    public class ReportFailureRequest
    {
        /// <summary>
        /// A C# property can be renamed without changing the wire format only while its DataMember
        /// Name stays the same.
        /// </summary>
        [DataMember(Name = "isFailure")]
        public Boolean IsFailure { get; set; }

        [DataMember(Name = "product")]
        public String Product { get; set; }

        [DataMember(Name = "email")]
        public String Email { get; set; }

        [DataMember(Name = "fullName")]
        public String FullName { get; set; }

        [DataMember(Name = "note")]
        public String Note { get; set; }

        [DataMember(Name = "logRaw")]
        public Byte[] LogRaw { get; set; }
    }

    [DataContract]
    public class ReportFailureResponse
    {
        [DataMember(Name = "message")]
        public String Message { get; set; }

        [DataMember(Name = "feedbackId")]
        public String FeedbackId { get; set; }

        [DataMember(Name = "logSize")]
        public Int64 LogSize { get; set; }
    }
}
