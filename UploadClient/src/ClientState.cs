/*
 * Holds the upload client's settings and progress markers in a registry key under
 * HKEY_LOCAL_MACHINE, optionally in a per-location subkey. One static active instance is kept:
 * InitializeNewActiveState builds it by reading the registry, GetActiveState returns it, and Save
 * writes it back and by default refuses any other instance. Credentials come from a base64 JSON
 * access key that FromAccessKey reads through the data contract, which fills only the three
 * DataMember fields. Feature flags are kept as text, and null means the default for the loader
 * named in IntegrationDllLoader applies.
 */
using Microsoft.Win32;
using System;
using System.Runtime.Serialization;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Valdavik
{
  /// <summary>
  /// DataContractJsonSerializer does not run the private constructor, so an instance parsed from an
  /// access key never reads the registry.
  /// </summary>
  [DataContract]
  public class ClientState
  {
    #region Public Members
    [DataMember(Name = "businessID")]
    public string BusinessID;
    [DataMember(Name = "locationID")]
    public string LocationID;

    [DataMember(Name = "apiKey")]
    public string ApiKey;

    /// <summary>
    /// Save stores this with ToString and the constructor reads it with DateTime.Parse, both in the
    /// current culture.
    /// </summary>
    public DateTime? LastUpload = null;
    /// <summary>
    /// These markers are stored and reloaded as raw text without parsing.
    /// </summary>
    public string LastCustomerUpload = null;
    public string LastVehicleUpload = null;

    public string LastTransactionHistoryUpload = null;

    public string ConnectString;
    public string IntegrationDllLoader = null;

    /// <summary>
    /// Null means the value is absent from the registry; any other text must parse as a bool.
    /// </summary>
    public string CustomersEnabled = null;
    public string VehiclesEnabled = null;
    public string AppointmentsEnabled = null;
    public string ConfirmationsEnabled = null;

    /// <summary>
    /// With CustomersEnabled "False" this is false even for ROWriterLoader. With it null and the
    /// loader "Valdavik.ROWriterLoader" it is true. Text such as "yes" makes bool.Parse throw
    /// FormatException.
    /// </summary>
    public bool IsCustomersEnabled { get { return CustomersEnabled != null ? bool.Parse(CustomersEnabled) : DefaultCustomersEnabled; } }
    public bool DefaultCustomersEnabled
    {
      get
      {
        // Exact, case-sensitive comparison, so the default is true only for these two loader
        // names.
        return IntegrationDllLoader == "Valdavik.MitchellManagerSELoader" || IntegrationDllLoader == "Valdavik.ROWriterLoader";
      }
    }

    public bool IsVehiclesEnabled { get { return VehiclesEnabled != null ? bool.Parse(VehiclesEnabled) : DefaultVehiclesEnabled; } }
    public bool DefaultVehiclesEnabled
    {
      get
      {
        return IntegrationDllLoader == "Valdavik.MitchellManagerSELoader" || IntegrationDllLoader == "Valdavik.ROWriterLoader";
      }
    }

    public bool IsAppointmentsEnabled { get { return AppointmentsEnabled != null ? bool.Parse(AppointmentsEnabled) : DefaultAppointmentsEnabled; } }
    public bool DefaultAppointmentsEnabled
    {
      get
      {
        return IntegrationDllLoader == "Valdavik.MitchellManagerSELoader" || IntegrationDllLoader == "Valdavik.ROWriterLoader";
      }
    }

    /// <summary>
    /// Falls back on the appointments setting, so with neither value set confirmations follow the
    /// loader default.
    /// </summary>
    public bool IsConfirmationsEnabled { get { return ConfirmationsEnabled != null ? bool.Parse(ConfirmationsEnabled) : IsAppointmentsEnabled; } }

    /// <summary>
    /// The installer's Uninstall deletes this whole tree, including location subkeys.
    /// </summary>
    public const string REGISTRY_KEY = @"SOFTWARE\Valdavik\Upload Client";

    public bool HasHttpCredentials
    {
      get
      {
        return BusinessID != null && ApiKey != null;
      }
    }

    /// <summary>
    /// Only BusinessID and ApiKey are copied; a locationID in the key is ignored. A parse failure
    /// throws before either field changes.
    /// </summary>
    public void SetHttpCredentials(string accessKey)
    {
      ClientState accessKeyState = FromAccessKey(accessKey);
      BusinessID = accessKeyState.BusinessID;
      ApiKey = accessKeyState.ApiKey;
    }
    #endregion Public Members

    #region Private Members

    System.Security.Permissions.RegistryPermission registryPermission = new System.Security.Permissions.RegistryPermission(System.Security.Permissions.RegistryPermissionAccess.AllAccess, "HKEY_LOCAL_MACHINE\\" + REGISTRY_KEY);

    /// <summary>
    /// Private, so instances come from InitializeNewActiveState. A missing key leaves every field
    /// null, so HasHttpCredentials is false and the loader defaults apply.
    /// </summary>
    private ClientState(string locationSubKeyName = null)
    {
      this.LocationSubKeyName = locationSubKeyName;
      // Throws SecurityException before the registry is opened if the caller lacks the permission.
      registryPermission.Demand();
      // Opens read-only and returns null when the key does not exist.
      using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(LocationRegistryKeyName))
      {
        if (regKey != null)
        {
          // A value stored with a non-string registry type makes these casts throw
          // InvalidCastException.
          this.BusinessID = (string)regKey.GetValue("BusinessID");
          this.ApiKey = (string)regKey.GetValue("ApiKey");
          this.LocationID = (string)regKey.GetValue("LocationID");
          string lastUpload = (string)regKey.GetValue("LastUpload");
          if (lastUpload != null)
            this.LastUpload = DateTime.Parse(lastUpload);
          this.CustomersEnabled = Valdavik.RegistryKeyUtil.GetRegistryValue(regKey, "CustomersEnabled");
          this.LastCustomerUpload = (string)regKey.GetValue("LastCustomerUpload");
          this.VehiclesEnabled = Valdavik.RegistryKeyUtil.GetRegistryValue(regKey, "VehiclesEnabled");
          this.LastVehicleUpload = (string)regKey.GetValue("LastVehicleUpload");
          this.LastTransactionHistoryUpload = (string)regKey.GetValue("LastTransactionHistoryUpload");

          this.AppointmentsEnabled = Valdavik.RegistryKeyUtil.GetRegistryValue(regKey, "AppointmentsEnabled");
          this.ConfirmationsEnabled = Valdavik.RegistryKeyUtil.GetRegistryValue(regKey, "ConfirmationsEnabled");

          this.ConnectString = Valdavik.RegistryKeyUtil.GetRegistryValue(regKey, "ConnectString");
          this.IntegrationDllLoader = Valdavik.RegistryKeyUtil.GetRegistryValue(regKey, "IntegrationDllLoader");
        }
      }
    }

    public string LocationSubKeyName { get; set; }

    public string LocationRegistryKeyName
    {
      get
      {
        // A blank or whitespace name selects the base key; "Site2" gives SOFTWARE\Valdavik\Upload
        // Client\Site2.
        return REGISTRY_KEY + (!String.IsNullOrWhiteSpace(LocationSubKeyName) ? @"\" + LocationSubKeyName : "");
      }
    }

    /// <summary>
    /// Type.GetType returns null when a name without an assembly qualifier is not found in the
    /// calling assembly or mscorlib.
    /// </summary>
    public Type LoaderType
    {
      get
      {
        return !String.IsNullOrEmpty(IntegrationDllLoader) ? Type.GetType(IntegrationDllLoader) : null;
      }
    }

    public const string TEST_ACCESS_KEY = "TEST_ACCESS_KEY_PLACEHOLDER";

    /// <summary>
    /// Static, so one active state is shared by the whole process.
    /// </summary>
    static ClientState activeClientState = null;

    #endregion PrivateMembers

    #region Public Methods

    public void Save(bool activeStateOnly = true)
    {
      // Passing false allows saving another instance, such as one built for a different location.
      if (activeStateOnly && this != activeClientState)
        throw new Exception("Attempted to save a non-active ClientState.");
      // CreateSubKey opens the key or creates it.
      RegistryKey regKey = Registry.LocalMachine.CreateSubKey(LocationRegistryKeyName, RegistryKeyPermissionCheck.ReadWriteSubTree);
      try
      {
        // These three are written unconditionally, and RegistryKey.SetValue rejects null, so they
        // must be set before saving.
        regKey.SetValue("BusinessID", this.BusinessID);
        regKey.SetValue("ApiKey", this.ApiKey);
        regKey.SetValue("IntegrationDllLoader", this.IntegrationDllLoader);

        // Null deletes the value, and a missing value is tolerated, so a reload gives null again.
        if (this.LocationID == null)
          regKey.DeleteValue("LocationID", false);
        else
          regKey.SetValue("LocationID", this.LocationID);

        if (!this.LastUpload.HasValue)
          regKey.DeleteValue("LastUpload", false);
        else
          regKey.SetValue("LastUpload", this.LastUpload.ToString());

        if (this.CustomersEnabled == null)
          regKey.DeleteValue("CustomersEnabled", false);
        else
          regKey.SetValue("CustomersEnabled", this.CustomersEnabled);

        if (this.LastCustomerUpload == null)
          regKey.DeleteValue("LastCustomerUpload", false);
        else
          regKey.SetValue("LastCustomerUpload", this.LastCustomerUpload);

        if (this.VehiclesEnabled == null)
          regKey.DeleteValue("VehiclesEnabled", false);
        else
          regKey.SetValue("VehiclesEnabled", this.VehiclesEnabled);

        if (this.LastVehicleUpload == null)
          regKey.DeleteValue("LastVehicleUpload", false);
        else
          regKey.SetValue("LastVehicleUpload", this.LastVehicleUpload);

        if (this.LastTransactionHistoryUpload == null)
          regKey.DeleteValue("LastTransactionHistoryUpload", false);
        else
          regKey.SetValue("LastTransactionHistoryUpload", this.LastTransactionHistoryUpload);

        if (this.AppointmentsEnabled == null)
          regKey.DeleteValue("AppointmentsEnabled", false);
        else
          regKey.SetValue("AppointmentsEnabled", this.AppointmentsEnabled);
      
        if (this.ConfirmationsEnabled == null)
          regKey.DeleteValue("ConfirmationsEnabled", false);
        else
          regKey.SetValue("ConfirmationsEnabled", this.ConfirmationsEnabled);

        if (this.ConnectString == null)
          regKey.DeleteValue("ConnectString", false);
        else
          regKey.SetValue("ConnectString", this.ConnectString);
      }
      finally
      {
        // The key is closed even when a write throws.
        regKey.Close();
      }
    }

    /// <summary>
    /// Parses an access key for business ID and API key.
    /// The access key is only valid if it has both the businessID and ApiKey properties. Other properties are ignored.
    /// </summary>
    /// <param name="accessKeyString">The business access key to parse.</param>
    static ClientState FromAccessKey(string accessKeyString)
    {
      System.Text.RegularExpressions.Regex removeAllWhiteSpaceRegex = new System.Text.RegularExpressions.Regex(@"\s+");
      // Whitespace is stripped first so a key broken over lines still decodes; bad base64 throws
      // FormatException.
      byte[] accessKeyBytes = System.Convert.FromBase64String(removeAllWhiteSpaceRegex.Replace(accessKeyString, ""));
      ClientState accessKey;
      using (System.IO.Stream accessKeyByteStream = new System.IO.MemoryStream(accessKeyBytes))
      {
        var jsonSerializer = new System.Runtime.Serialization.Json.DataContractJsonSerializer(typeof(ClientState));
        accessKey = (ClientState)jsonSerializer.ReadObject(accessKeyByteStream);
      }
      // JSON without these properties leaves them null, so both are checked here.
      if (accessKey.BusinessID == null) 
      {
        throw new Exception("Access key missing businessID property");
      }
      if (accessKey.ApiKey == null)
      {
        throw new Exception("Access key missing apiKey property");
      }
      return accessKey;
    }

    static public ClientState GetActiveState()
    {
      return activeClientState;
    }

    static public ClientState InitializeNewActiveState(string locationSubKeyName = null)
    {
      // Replaces any earlier instance; old references stay usable but cannot be saved with the
      // default argument.
      activeClientState = new ClientState(locationSubKeyName);
      return activeClientState;
    }

    static public void ClearActiveState()
    {
      // Afterwards Save() throws for every instance until a new active state is initialized.
      activeClientState = null;
    }

    /// <summary>
    /// Rereads the base key, replaces the credentials in memory with the test key, and keeps the
    /// previous loader if one was set. Nothing is saved.
    /// </summary>
    static public ClientState InitializeTestActiveState()
    {
      var currentLoaderDll = GetActiveState()?.IntegrationDllLoader;
      InitializeNewActiveState();
      ClientState testState = ClientState.GetActiveState();
      testState.SetHttpCredentials(ClientState.TEST_ACCESS_KEY);
      if (currentLoaderDll != null)
      {
        testState.IntegrationDllLoader = currentLoaderDll;
      }
      return testState;
    }

    /// <summary>
    /// Any exception, including one from null input, results in false.
    /// </summary>
    static public bool AccessKeyIsValid(string accessKey)
    {
      bool isValid = false;
      try
      {
        FromAccessKey(accessKey);
        isValid = true;
      }
      catch
      {
      }
      return isValid;
    }
    #endregion Public Methods

  }
}
