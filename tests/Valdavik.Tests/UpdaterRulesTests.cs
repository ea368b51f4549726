extern alias updater;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using Xunit;

namespace Valdavik.Tests
{
    using HttpConnection = updater::Valdavik.HttpConnection;
    using Updater = updater::Valdavik.Updater;
    using UpdaterState = updater::Valdavik.UpdaterState;

    /// <summary>The rules the Updater's commands rest on, in this process.</summary>
    public class UpdaterRulesTests : IDisposable
    {
        const string Etag = "\"upload-client-2\"";
        const string Host = "https://clients.upload.example";
        readonly Func<string> verifiedHash = Updater.GetVerifiedHash;

        public UpdaterRulesTests()
        {
            TestSupport.ResetRegistry();
        }

        public void Dispose()
        {
            Updater.GetVerifiedHash = verifiedHash;
        }

        static UpdaterState Request(string url, string etag, out HttpConnection.UpdateResult result, bool verification = false)
        {
            var state = UpdaterState.GetActiveState();
            state.StartingUrl = url;
            state.LastETag = etag;
            result = HttpConnection.RequestUpdate(verification);
            return state;
        }

        [Fact]
        public void AnUpToDateEtagGivesNoFile()
        {
            HttpConnection.UpdateResult result;
            Request(UpdaterState.DEFAULT_STARTING_URL, Etag, out result);
            Assert.Equal(HttpStatusCode.NotModified, result.Status);
            Assert.False(result.DownloadedUpdate);
            Assert.Null(result.FileName);
        }

        [Fact]
        public void ARedirectIsFollowedAndItsUrlKept()
        {
            HttpConnection.UpdateResult result;
            var state = Request(Host + "/old/Upload_Client_Installer.msi", null, out result);
            Assert.True(result.DownloadedUpdate);
            Assert.True(File.Exists(result.FileName));
            Assert.Equal(Host + "/old/Upload_Client_Installer.msi", state.StartingUrl);
            using (var key = Registry.LocalMachine.OpenSubKey(UpdaterState.REGISTRY_KEY))
                Assert.Equal(Etag, key.GetValue("LastETag"));
        }

        [Fact]
        public void AVerificationRequestSendsNoEtagAndSavesNothing()
        {
            HttpConnection.UpdateResult result;
            Request(UpdaterState.DEFAULT_STARTING_URL, Etag, out result, verification: true);
            Assert.True(result.DownloadedUpdate);
            Assert.Null(Registry.LocalMachine.OpenSubKey(UpdaterState.REGISTRY_KEY));
        }

        [Fact]
        public void ARedirectFromHttpsToHttpAndAnotherStatusAreRefused()
        {
            HttpConnection.UpdateResult result;
            Assert.Contains("Refusing redirect from HTTPS to non-HTTPS URL",
                Assert.Throws<WebException>(() => Request(Host + "/insecure/Upload_Client_Installer.msi", null, out result)).Message);
            Assert.Contains("responded with NotFound",
                Assert.Throws<WebException>(() => Request(Host + "/stable/missing.msi", null, out result)).Message);
        }

        [Fact]
        public void OnlyAChangedFileWithTheVerifiedHashReplacesTheUpdater()
        {
            var old = Path.GetTempFileName();
            var changed = Path.GetTempFileName();
            File.WriteAllText(old, "old");
            File.WriteAllText(changed, "new");
            Updater.GetVerifiedHash = () => Updater.CalculateHash(changed);
            Assert.True(Updater.NewFileIsChangedAndVerified(old, changed));
            Assert.False(Updater.NewFileIsChangedAndVerified(changed, changed));
            Updater.GetVerifiedHash = () => Updater.CalculateHash(old);
            Assert.False(Updater.NewFileIsChangedAndVerified(old, changed));
        }

        static UpdaterState Load()
        {
            return (UpdaterState)Activator.CreateInstance(typeof(UpdaterState), true);
        }

        [Fact]
        public void StateComesFromTheUpdaterKeyThenTheV1Keys()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(UpdaterState.UPLOAD_CLIENT_REGISTRY_KEY))
            {
                key.SetValue("BusinessID", "v1-business");
                key.SetValue("ApiKey", "v1-key");
            }
            using (var key = Registry.LocalMachine.CreateSubKey(UpdaterState.OLD_REGISTRY_KEY))
                key.SetValue("LastETag", "v1-etag");
            var v1 = Load();
            Assert.Equal("v1-business", v1.BusinessID);
            Assert.Equal("v1-etag", v1.LastETag);
            Assert.Equal(UpdaterState.DEFAULT_STARTING_URL, v1.StartingUrl);

            using (var key = Registry.LocalMachine.CreateSubKey(UpdaterState.REGISTRY_KEY))
                key.SetValue("ApiKey", "own-key");
            var own = Load();
            Assert.Equal("own-key", own.ApiKey);
            Assert.Null(own.BusinessID);
        }

        [Fact]
        public void SetupKeepsTheLoadedCredentialsWithoutAKey()
        {
            var state = UpdaterState.GetActiveState();
            state.BusinessID = "loaded";
            state.ApiKey = "loaded-key";
            UpdaterState.SetupActiveState(null);
            using (var key = Registry.LocalMachine.OpenSubKey(UpdaterState.REGISTRY_KEY))
                Assert.Equal("loaded", key.GetValue("BusinessID"));

            UpdaterState.SetupActiveState(TestSupport.AccessKey);
            using (var key = Registry.LocalMachine.OpenSubKey(UpdaterState.REGISTRY_KEY))
                Assert.Equal(TestSupport.BusinessID, key.GetValue("BusinessID"));
        }
    }
}
