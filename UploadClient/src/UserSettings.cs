using System.Runtime.Serialization;

namespace Valdavik {
    // DataMembers are public instead of private with a property
    // because the CMS code that uses the client assembly complains.
    //   Check the expectations of the System.Json.DataContractJsonSerializer
    [DataContract]
    public class UserSettings {
        /// <summary>
        /// Every setting travels as a string. With EmitDefaultValue=false, a null member is left
        /// out of the serialized output instead of being written as null, so an unset option is
        /// simply absent. The same holds for every field below.
        /// </summary>
        [DataMember(EmitDefaultValue = false)]
        public string NapaTracsEnterpriseShopIds;

        [DataMember(EmitDefaultValue = false)]
        public string MitchellManagerDateTrigger;

        [DataMember(EmitDefaultValue = false)]
        public string QuickbooksZeroBalanceOnly;

        [DataMember(EmitDefaultValue = false)]
        public string QuickbooksUploadableClasses;

        [DataMember(EmitDefaultValue = false)]
        public string UninstallMachineName; // CMS will always send the machine name with its requests

        // If not sent, default is true (if ntt for specific source)
        // CMS option "NO_TEXTS" in setupOptionsForDMS.php until they
        // specify a diff msg template in their CMS setup
        [DataMember(EmitDefaultValue = false)]
        public string customersEnabled;

        [DataMember(EmitDefaultValue = false)]
        public string vehiclesEnabled;

        [DataMember(EmitDefaultValue = false)]
        public string appointmentsEnabled;

        [DataMember(EmitDefaultValue = false)]
        public string confirmationsEnabled;
    }
}
