/*
 * Holds the updater's credentials and update-tracking values, persisted under HKEY_LOCAL_MACHINE.
 * One shared instance is created at type initialization. Its constructor demands registry
 * permission, reads the current key, falls back to the older upload-client keys when neither
 * credential was found, and defaults StartingUrl. SetupActiveState replaces the credentials from a
 * Base64 JSON access key and writes everything; SaveOnUpdate writes only StartingUrl and LastETag;
 * ReLoadActiveState rereads the current key into the same instance. The DataContract members serve
 * the JSON parsing in FromAccessKey.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Permissions;
using System.Security.Principal;
using System.Text.RegularExpressions;

namespace Valdavik {
  // This state is stored in the registry as the updater runs, for upgradability.
  [DataContract]
  public class UpdaterState {

    // Base64 access key string wraps this property
    [DataMember(Name = "businessID")]
    public string BusinessID;

    /// <summary>
    /// Filled only from access-key JSON; this class neither copies it into the active state nor
    /// stores it in the registry.
    /// </summary>
    [DataMember(Name = "locationID")]
    public string LocationID;

    // Base64 access key string wraps this property
    [DataMember(Name = "apiKey")]
    public string ApiKey;

    /// <summary>
    /// True only when both values are non-null; empty strings still count as present.
    /// </summary>
    public bool HasHttpCredentials {
      get { return this.BusinessID != null && this.ApiKey != null; }
    }

    public string StartingUrl { get; set; }

    public string LastETag { get; set; }

    /// <summary>
    /// Read from the registry, but no method here writes it.
    /// </summary>
    public string UpdaterHashUrl { get; set; }

    public const string REGISTRY_KEY = @"SOFTWARE\Valdavik\Updater";
    public const string UPLOAD_CLIENT_REGISTRY_KEY = @"SOFTWARE\Valdavik\Upload Client";
    public const string OLD_REGISTRY_KEY = @"SOFTWARE\Valdavik\Upload Client\Updater";
    public const string DEFAULT_STARTING_URL =
      "https://clients.upload.example/stable/Upload_Client_Installer.msi";

    /// <summary>
    /// Full access to the updater key under HKEY_LOCAL_MACHINE, demanded in the constructor before
    /// any registry read.
    /// </summary>
    private RegistryPermission registryPermission =
      new RegistryPermission(RegistryPermissionAccess.AllAccess, @"HKEY_LOCAL_MACHINE\" + REGISTRY_KEY);

    /// <summary>
    /// Order matters. The v1 read runs only if both credentials are still null, and it also
    /// replaces StartingUrl and LastETag, with null if the old key lacks them. The default URL is
    /// applied last, so it only fills a gap.
    /// </summary>
    private UpdaterState() {
      this.registryPermission.Demand();
      this.LoadRegistryState();
      if (this.BusinessID == null && this.ApiKey == null) {
        this.LoadV1RegistryState();
      }
      if (this.StartingUrl == null) {
        this.StartingUrl = DEFAULT_STARTING_URL;
      }
    }

    // Load all state from the Registry
    private void LoadRegistryState() {
      // A missing key leaves every field null; GetValue returns null for absent values, and the
      // string casts expect string-typed values.
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY)) {
        if (key != null) {
          this.BusinessID = (string)key.GetValue("BusinessID");
          this.ApiKey = (string)key.GetValue("ApiKey");
          this.StartingUrl = (string)key.GetValue("StartingUrl");
          this.LastETag = (string)key.GetValue("LastETag");
          this.UpdaterHashUrl = (string)key.GetValue("UpdaterHashUrl");
        }
      }
    }

    // Load old v1.0 state from the Registry
    private void LoadV1RegistryState() {
      // Credentials come from the upload client's own key, while the URL and ETag come from its
      // Updater subkey.
      using (RegistryKey uploadClientKey = Registry.LocalMachine.OpenSubKey(UPLOAD_CLIENT_REGISTRY_KEY)) {
        if (uploadClientKey != null) {
          this.BusinessID = (string)uploadClientKey.GetValue("BusinessID");
          this.ApiKey = (string)uploadClientKey.GetValue("ApiKey");
        }
      }
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(OLD_REGISTRY_KEY)) {
        if (key != null) {
          this.StartingUrl = (string)key.GetValue("StartingUrl");
          this.LastETag = (string)key.GetValue("LastETag");
        }
      }
    }

    // Called when installer runs - sets everything
    private void SaveOnSetup() {
      // Expects BusinessID, ApiKey and StartingUrl to be non-null, because SetValue rejects a null
      // value; LastETag is the only value skipped when null.
      using (var key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree)) {
        key.SetValue("BusinessID", this.BusinessID);
        key.SetValue("ApiKey", this.ApiKey);
        key.SetValue("StartingUrl", this.StartingUrl);
        // When LastETag is null, any ETag already stored in the registry is left in place.
        if (this.LastETag != null) {
          key.SetValue("LastETag", this.LastETag);
        }
        key.Close();
      }
    }

    // Called when updater runs - only updates etag and url.
    public void SaveOnUpdate() {
      // Leaves the stored credentials and UpdaterHashUrl untouched.
      using (var key = Registry.LocalMachine.CreateSubKey(REGISTRY_KEY, RegistryKeyPermissionCheck.ReadWriteSubTree)) {
        key.SetValue("StartingUrl", this.StartingUrl);
        if (this.LastETag != null) {
          key.SetValue("LastETag", this.LastETag);
        }
        key.Close();
      }
    }

    /// <summary>
    /// Built during type initialization, so the first use of any static member reads the registry
    /// and runs the permission demand; an exception there surfaces as a
    /// TypeInitializationException.
    /// </summary>
    private static UpdaterState activeState { get; set; } = new UpdaterState();    

    public static UpdaterState GetActiveState() {
      return UpdaterState.activeState;
    }

    /// <summary>
    /// Unlike the constructor, this has no v1 fallback and no default URL. A missing key keeps the
    /// current values, while an existing key sets any absent value to null.
    /// </summary>
    public static void ReLoadActiveState() {
      using (RegistryKey key = Registry.LocalMachine.OpenSubKey(REGISTRY_KEY)) {
        if (key != null) {
          UpdaterState.activeState.BusinessID = (string)key.GetValue("BusinessID");
          UpdaterState.activeState.ApiKey = (string)key.GetValue("ApiKey");
          UpdaterState.activeState.StartingUrl = (string)key.GetValue("StartingUrl");
          UpdaterState.activeState.LastETag = (string)key.GetValue("LastETag");
          UpdaterState.activeState.UpdaterHashUrl = (string)key.GetValue("UpdaterHashUrl");
        }
      }
    }

    /// <summary>
    /// A null accessKey keeps the credentials already loaded; either way the full state is written
    /// through SaveOnSetup.
    /// </summary>
    public static void SetupActiveState(string accessKey) {
      if (accessKey != null) {
        UpdaterState state = UpdaterState.FromAccessKey(accessKey);
        UpdaterState.activeState.BusinessID = state.BusinessID;
        UpdaterState.activeState.ApiKey = state.ApiKey;
      }
      if (UpdaterState.activeState.StartingUrl == null) {
        UpdaterState.activeState.StartingUrl = DEFAULT_STARTING_URL;
      }
      UpdaterState.activeState.SaveOnSetup();
    }

    public static void Uninstall() {
      // Passing false suppresses the error when the key is already absent.
      Registry.LocalMachine.DeleteSubKey(REGISTRY_KEY, false);
    }

    // Given a Base64 JSON credential string, deserialize it
    private static UpdaterState FromAccessKey(string accessKeyString) {
      // Whitespace is stripped before decoding, so a key split across lines or pasted with spaces
      // still decodes; invalid Base64 throws a FormatException.
      Regex space = new Regex(@"\s+");
      using (var inputStream = new MemoryStream(Convert.FromBase64String(space.Replace(accessKeyString, "")))) {
        var serializer = new DataContractJsonSerializer(typeof(UpdaterState));
        var access_key = (UpdaterState)serializer.ReadObject(inputStream);
        // Only the two credentials are required; locationID may be missing from the JSON.
        if (access_key.BusinessID == null) {
          throw new Exception("Access key missing businessID property");
        }
        if (access_key.ApiKey == null) {
          throw new Exception("Access key missing apiKey property");
        }
        return access_key;
      }
    }
  }
}
