using System.Runtime.Serialization;

namespace Valdavik {

    // The body of an upload request.
    [DataContract]
    public class Upload {
        [DataMember(EmitDefaultValue = false)]
        public string businessID;

        [DataMember(EmitDefaultValue = false)]
        public string lastUpdateAt;

        [DataMember(EmitDefaultValue = false)]
        public Transaction[] transactions;

        [DataMember(EmitDefaultValue = false)]
        public Appointments appointments;

        [DataMember(EmitDefaultValue = false)]
        public Customers customers;

        [DataMember(EmitDefaultValue = false)]
        public Vehicle[] vehicles;

        [DataMember(EmitDefaultValue = false)]
        public Location[] locations;

        [DataMember(EmitDefaultValue = false)]
        public Options options;
    }

    [DataContract]
    public class Options {
        [DataMember(EmitDefaultValue = false)]
        public Source source = new Source();
    }

    [DataContract]
    public class Source {
        [DataMember(EmitDefaultValue = false)]
        public string name;
    }

    [DataContract]
    public class Transaction {
        [DataMember(EmitDefaultValue = false)]
        public string id;

        [DataMember(EmitDefaultValue = false)]
        public string timestamp;

        [DataMember(EmitDefaultValue = false)]
        public string amount;

        [DataMember(EmitDefaultValue = false)]
        public Customer customer;

        [DataMember(EmitDefaultValue = false)]
        public Provider provider;

        [DataMember(EmitDefaultValue = false)]
        public string locationID;

        [DataMember(EmitDefaultValue = false)]
        public Appointment appointment;
    }

    [DataContract]
    public class Appointments {
        [DataMember(EmitDefaultValue = false)]
        public string from;

        [DataMember(EmitDefaultValue = false)]
        public string to;

        [DataMember(EmitDefaultValue = false)]
        public Appointment[] items;
    }

    [DataContract]
    public class Appointment {
        [DataMember(EmitDefaultValue = false)]
        public string id;

        [DataMember(EmitDefaultValue = false)]
        public string timestamp;

        [DataMember(EmitDefaultValue = false)]
        public string status;

        [DataMember(EmitDefaultValue = false)]
        public string groupID;

        [DataMember(EmitDefaultValue = false)]
        public Customer customer;

        [DataMember(EmitDefaultValue = false)]
        public Provider[] providers;
    }

    [DataContract]
    public class Customers {
        [DataMember(EmitDefaultValue = false)]
        public Customer[] all;

        [DataMember(EmitDefaultValue = false)]
        public Customer[] active;

        [DataMember(EmitDefaultValue = false)]
        public Customer[] inactive;
    }

    [DataContract]
    public class Customer {
        [DataMember(EmitDefaultValue = false)]
        public string id;

        [DataMember(EmitDefaultValue = false)]
        public string given;

        [DataMember(EmitDefaultValue = false)]
        public string surname;

        [DataMember(EmitDefaultValue = false)]
        public string preferred;

        [DataMember(EmitDefaultValue = false)]
        public string name;

        [DataMember(EmitDefaultValue = false)]
        public string email;

        [DataMember(EmitDefaultValue = false)]
        public string phone;

        [DataMember(EmitDefaultValue = false)]
        public string since;

        [DataMember(EmitDefaultValue = false)]
        public bool? followUp;
    }

    [DataContract]
    public class Provider {
        [DataMember(EmitDefaultValue = false)]
        public string id;

        [DataMember(EmitDefaultValue = false)]
        public string name;
    }

    [DataContract]
    public class Location {
        [DataMember(EmitDefaultValue = false)]
        public string id;
    }

    [DataContract]
    public class Vehicle {
        [DataMember(EmitDefaultValue = false)]
        public string id;

        [DataMember(EmitDefaultValue = false)]
        public string year;

        [DataMember(EmitDefaultValue = false)]
        public string make;

        [DataMember(EmitDefaultValue = false)]
        public string model;

        [DataMember(EmitDefaultValue = false)]
        public string vin;

        [DataMember(EmitDefaultValue = false)]
        public string color;

        [DataMember(EmitDefaultValue = false)]
        public Customer customer;

        [DataMember(EmitDefaultValue = false)]
        public Mileage[] mileageHistory;
    }

    [DataContract]
    public class Mileage {
        [DataMember(EmitDefaultValue = false)]
        public string timestamp;

        [DataMember(EmitDefaultValue = false)]
        public int mileage;
    }

    [DataContract]
    public class Credential {
        [DataMember(EmitDefaultValue = false)]
        public string password;
    }

    [DataContract]
    public class LogMessage {
        [DataMember(EmitDefaultValue = false)]
        public string businessID;

        [DataMember(EmitDefaultValue = false)]
        public string locationID;

        [DataMember(EmitDefaultValue = false)]
        public string level;

        [DataMember(EmitDefaultValue = false)]
        public string message;
    }

    // The account of a business's integration, as the admin endpoint keeps it.
    [DataContract]
    public class Account {
        [DataMember(EmitDefaultValue = false)]
        public string ApiKey;

        [DataMember(EmitDefaultValue = false)]
        public string BusinessID;

        [DataMember(EmitDefaultValue = false)]
        public string IntegrationName;

        [DataMember(EmitDefaultValue = false)]
        public string LocationID;

        [DataMember(EmitDefaultValue = false)]
        public string LastUpload;

        [DataMember(EmitDefaultValue = false)]
        public string LastCustomerUpload;

        [DataMember(EmitDefaultValue = false)]
        public string LastVehicleUpload;

        [DataMember(EmitDefaultValue = false)]
        public string LastTransactionHistoryUpload;

        [DataMember(EmitDefaultValue = false)]
        public Data Data;

        [DataMember(EmitDefaultValue = false)]
        public UserSettings UserSettings;
    }

    [DataContract]
    public class Data {
        [DataMember(EmitDefaultValue = false)]
        public string ConnectString;

        [DataMember(EmitDefaultValue = false)]
        public string Server;

        [DataMember(EmitDefaultValue = false)]
        public string Database;

        [DataMember(EmitDefaultValue = false)]
        public string DataString;

        [DataMember(EmitDefaultValue = false)]
        public string QuickbooksFileName;
    }
}
