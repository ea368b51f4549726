/*
 * Data-contract types for a list of confirmed appointments. Each entry holds ids, a status, a
 * confirmation time kept as a string, and a source. With EmitDefaultValue=false, null fields are
 * left out when serializing.
 */
using System.Runtime.Serialization;

namespace Valdavik {

    // Used in SummaryResponse, MessageSendImmediatelyResponse
    [DataContract]
    public class ConfirmedAppointments {

        [DataMember(EmitDefaultValue=false)]
        public ConfirmedAppointment[] appointments;
    }

    // Used in SummaryResponse, MessageSendImmediatelyResponse
    [DataContract]
    public class ConfirmedAppointment {
        [DataMember(EmitDefaultValue=false)]
        public string id;

        [DataMember(EmitDefaultValue=false)]
        public string publicID;

        [DataMember(EmitDefaultValue=false)]
        public string status;

        [DataMember(EmitDefaultValue = false)]
        public string confirmedAt;

        [DataMember(EmitDefaultValue=false)]
        public Source source;
    }
}
