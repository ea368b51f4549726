using Microsoft.Win32;
using System;
using System.Collections.Generic;
using Xunit;

namespace Valdavik.Tests
{
    /// <summary>The rules the Upload Client's commands rest on.</summary>
    public class UploadClientRulesTests : IDisposable
    {
        public UploadClientRulesTests()
        {
            TestSupport.ResetRegistry();
            ClientState.ClearActiveState();
        }

        public void Dispose()
        {
            HttpConnection.webRequestFactory = null;
        }

        [Fact]
        public void AnAccessKeyNeedsBothCredentialsInBase64Json()
        {
            Assert.True(ClientState.AccessKeyIsValid(TestSupport.AccessKey));
            Assert.True(ClientState.AccessKeyIsValid(TestSupport.AccessKey.Insert(10, "\r\n ")));
            Assert.False(ClientState.AccessKeyIsValid("not base64!"));
            Assert.False(ClientState.AccessKeyIsValid(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"businessID\":\"b\"}"))));
            Assert.False(ClientState.AccessKeyIsValid(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("{\"apiKey\":\"k\"}"))));
        }

        [Fact]
        public void StateDefaultsFollowTheLoaderAndSaveRoundTrips()
        {
            TestSupport.ResetRegistry("Valdavik.ROWriterLoader", new Dictionary<string, string> { { "BusinessID", "b" }, { "ApiKey", "k" }, { "AppointmentsEnabled", "false" } });
            var state = ClientState.InitializeNewActiveState();
            Assert.True(state.IsCustomersEnabled);
            Assert.True(state.IsVehiclesEnabled);
            Assert.False(state.IsAppointmentsEnabled);
            Assert.False(state.IsConfirmationsEnabled);

            state.LastCustomerUpload = "42";
            state.AppointmentsEnabled = null;
            state.Save();
            var reloaded = ClientState.InitializeNewActiveState();
            Assert.Equal("42", reloaded.LastCustomerUpload);
            Assert.True(reloaded.IsConfirmationsEnabled);
            Assert.Throws<Exception>(() => state.Save());

            TestSupport.ResetRegistry("Valdavik.NoSystemLoader");
            Assert.False(ClientState.InitializeNewActiveState().IsCustomersEnabled);
        }

        [Fact]
        public void ALocationOptionMustMatchTheStatesLocation()
        {
            TestSupport.ResetRegistry("Valdavik.NoSystemLoader");
            ClientState.InitializeNewActiveState("Site2");
            var client = new UploadClient();
            Assert.True(client.LocationOptionMatchesClientState(new[] { "/Hourly" }));
            Assert.True(client.LocationOptionMatchesClientState(new[] { "/Location=Site2", "/Hourly" }));
            Assert.False(client.LocationOptionMatchesClientState(new[] { "/Location=site2" }));
            Assert.Equal(0, client.RunCommand(new[] { "/Location=Other", "/Initial" }));
        }

        [Fact]
        public void UpdateRegistryValueWritesChangesAndDeletesBlanks()
        {
            ClientState.InitializeNewActiveState();
            using (var key = Registry.LocalMachine.CreateSubKey(ClientState.REGISTRY_KEY))
            {
                key.SetValue("Server", "old");
                RemoteAccountSync.UpdateRegistryValue(key, "Server", "new");
                Assert.Equal("new", key.GetValue("Server"));
                RemoteAccountSync.UpdateRegistryValue(key, "Server", " ");
                Assert.Null(key.GetValue("Server"));
                RemoteAccountSync.UpdateRegistryValue(key, "Database", null);
                Assert.Null(key.GetValue("Database"));
            }
        }

        [Fact]
        public void AssertKeysMatchRefusesAnotherBusinessKeyOrIntegration()
        {
            TestSupport.ResetRegistry("Valdavik.MitchellManagerSELoader", TestSupport.Credentials());
            using (var key = Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY))
            {
                var account = new Account { BusinessID = TestSupport.BusinessID, ApiKey = TestSupport.ApiKey, IntegrationName = "MitchellManager" };
                RemoteAccountSync.AssertKeysMatch(key, account);
                Assert.Contains("business ids", Assert.Throws<Exception>(() => RemoteAccountSync.AssertKeysMatch(key, new Account { BusinessID = "x", ApiKey = TestSupport.ApiKey, IntegrationName = "MitchellManager" })).Message);
                Assert.Contains("api keys", Assert.Throws<Exception>(() => RemoteAccountSync.AssertKeysMatch(key, new Account { BusinessID = TestSupport.BusinessID, ApiKey = "x", IntegrationName = "MitchellManager" })).Message);
                Assert.Contains("integration names", Assert.Throws<Exception>(() => RemoteAccountSync.AssertKeysMatch(key, new Account { BusinessID = TestSupport.BusinessID, ApiKey = TestSupport.ApiKey, IntegrationName = "QBD" })).Message);
            }
        }

        [Fact]
        public void TheAccountSyncsToAndFromTheCloud()
        {
            var values = TestSupport.Credentials();
            values["LocationID"] = "loc-1";
            values["MitchellManagerDateTrigger"] = "TimeOut";
            TestSupport.ResetRegistry("Valdavik.MitchellManagerSELoader", values);
            ClientState.InitializeNewActiveState();
            HttpConnection.webRequestFactory = new LicensedChilkatFactory();

            var mark = TestSupport.CloudMark();
            RemoteAccountSync.SyncToCloud(ClientState.REGISTRY_KEY);
            var posted = TestSupport.ReceivedSince(mark).Find(r => (string)r["method"] == "POST" && ((string)r["path"]).StartsWith("/admin/account/"));
            Assert.Equal("/admin/account/biz-1001/MitchellManager", posted["path"]);
            Assert.Equal("loc-1", ((Dictionary<string, object>)posted["body"])["LocationID"]);

            using (var key = Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY, true))
            {
                key.DeleteValue("LocationID");
                key.SetValue("MitchellManagerDateTrigger", "DatePosted");
            }
            RemoteAccountSync.SyncFromCloud(ClientState.REGISTRY_KEY);
            using (var key = Registry.LocalMachine.OpenSubKey(ClientState.REGISTRY_KEY))
            {
                Assert.Equal("loc-1", key.GetValue("LocationID"));
                Assert.Equal("TimeOut", key.GetValue("MitchellManagerDateTrigger"));
            }
        }
    }
}
