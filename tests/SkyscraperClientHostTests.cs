/*
 * Tests an add-in whose startup registers a client in Skyscraper.Client and whose shutdown clears
 * it. The constructor resets state shared across the process by logging out, clearing
 * ENDPOINT_GATEWAY and pointing the cloud store at fresh JSON. Dispose shuts the add-in down after
 * every test. The tests then check what the client writes to the store or answers, covering
 * tenants, flags, analytics, signing, permission updates, hubs and namespaces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.C4R;
using Autodesk.Revit.DB.Collaborate;
using Autodesk.Revit.UI;
using SkyscraperClientHost;
using Xunit;

namespace Tests
{
    public class SkyscraperClientHostTests : IDisposable
    {
        private const string ProjectId = "11111111-1111-1111-1111-111111111111";
        private readonly SkyscraperClientHostApplication m_addIn = new SkyscraperClientHostApplication();
        /// <summary>
        /// Host version 2027 becomes the tenant source when no UPI config exists.
        /// </summary>
        private readonly UIControlledApplication m_host = new UIControlledApplication(new ControlledApplication { VersionNumber = "2027" });

        public SkyscraperClientHostTests()
        {
            ManageSSO.LogOut();
            Environment.SetEnvironmentVariable("ENDPOINT_GATEWAY", null);
            // The first permission entry succeeds with transaction 7, the second carries error
            // code Locked with status 409, and the third has only status 500.
            Store.Use(@"{ ""FeatureFlags"": { ""urn:adsk.skyscraper.prd"": { ""on"": true, ""off"": false } },
              ""PermissionUpdates"": [
                { ""ProjectId"": """ + ProjectId + @""", ""ModelId"": ""22222222-2222-2222-2222-222222222222"", ""TransactionId"": 7, ""Updates"": ""u7"" },
                { ""ProjectId"": """ + ProjectId + @""", ""ModelId"": ""44444444-4444-4444-4444-444444444444"", ""ErrorCode"": ""Locked"", ""Status"": 409 },
                { ""ProjectId"": """ + ProjectId + @""", ""ModelId"": ""55555555-5555-5555-5555-555555555555"", ""Status"": 500 } ] }");
        }

        /// <summary>
        /// Also runs after tests that already shut down, so OnShutdown is called twice in those.
        /// </summary>
        public void Dispose()
        {
            m_addIn.OnShutdown(m_host);
        }

        private ISkyscraperClient Start()
        {
            Assert.Equal(Result.Succeeded, m_addIn.OnStartup(m_host));
            return Skyscraper.Client;
        }

        [Fact]
        public void StartupRegistersTheClientOnceAndShutdownUnregisters()
        {
            ISkyscraperClient client = Start();
            Assert.NotNull(client);
            // The client that startup registered answers false to a further Initialize.
            Assert.False(client.Initialize(m_host.ControlledApplication));
            Assert.Equal(Result.Succeeded, m_addIn.OnShutdown(m_host));
            Assert.Null(Skyscraper.Client);
        }

        [Fact]
        public void TenantSuffixComesFromUpiConfigElseFromTheHostVersion()
        {
            Start().LogAnalyticsRequest(new Dictionary<string, string>());
            // Unregisters the first client so a second add-in instance can start and read the
            // config written below.
            m_addIn.OnShutdown(m_host);
            string folder = Path.Combine(Path.GetDirectoryName(typeof(SkyscraperClientHostApplication).Assembly.Location), "UPI");
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "upiconfig.xml"), @"<upi><upi_element>
                <a value=""release""/><b value=""2031""/><a value=""master""/><b value=""ENU""/>
                <a value=""build""/><b><c name=""FileAttributeReader"" path=""..\SkyscraperClientHost.dll""/></b></upi_element></upi>");
            try
            {
                var second = new SkyscraperClientHostApplication();
                Assert.Equal(Result.Succeeded, second.OnStartup(m_host));
                Skyscraper.Client.LogAnalyticsRequest(new Dictionary<string, string>());
                second.OnShutdown(m_host);
            }
            finally
            {
                // Deleted even on failure, so later tests fall back to the host version.
                Directory.Delete(folder, true);
            }
            var tenants = Store.Read().Analytics.Select(a => a.Properties["context_tenant"]).ToList();
            // The first record, made without config, uses 2027 and MUI64; the second takes 2031
            // and ENU from the config's paired values.
            Assert.Equal(new object[] { "C4R-2027-MUI64-27.0.0.0", "C4R-2031-ENU-1.0.0.0" }, tenants);
        }

        [Fact]
        public void FeatureFlagsComeFromTheStoreElseTheDefault()
        {
            var uninitialized = new SkyscraperClientHost.SkyscraperClientHost();
            // An uninitialized client answers the default passed in, true here, even for a flag
            // stored as off.
            Assert.True(uninitialized.IsEnabled("off", "urn:adsk.skyscraper.prd", "u", true));
            ISkyscraperClient client = Start();
            // Once the client is started, stored values beat the default: on answers true against
            // default false, and off answers false against default true.
            Assert.True(client.IsEnabled("on", "urn:adsk.skyscraper.prd", "u", false));
            Assert.False(client.IsEnabled("off", "urn:adsk.skyscraper.prd", "u", true));
            // A flag missing from the namespace falls back to the default, as does every flag of
            // the qa namespace, which the store does not list.
            Assert.True(client.IsEnabled("unlisted", "urn:adsk.skyscraper.prd", "u", true));
            Assert.False(client.IsEnabled("on", "urn:adsk.skyscraper.qa", "u", false));
        }

        [Fact]
        public void AnalyticsReachTheStoreOnlyOnceInitialized()
        {
            // Analytics from an uninitialized client are dropped, so only the open event is
            // stored, with consumer_src set to REVIT.
            new SkyscraperClientHost.SkyscraperClientHost().LogAnalyticsRequest(new Dictionary<string, string> { { "early", "1" } });
            Start().LogAnalyticsRequest(new Dictionary<string, string> { { "event", "open" } });
            var record = Assert.Single(Store.Read().Analytics);
            Assert.Equal("open", record.Properties["event"]);
            Assert.Equal("REVIT", record.Properties["consumer_src"]);
        }

        [Fact]
        public void RequestsAreSignedOnlyWhenSomeoneIsLoggedIn()
        {
            ISkyscraperClient client = Start();
            client.LogAnalyticsRequest(new Dictionary<string, string>());
            ManageSSO.LogIn("alice");
            client.LogAnalyticsRequest(new Dictionary<string, string>());
            var records = Store.Read().Analytics;
            // The record made before LogIn is unsigned with no user; the one after is signed as
            // alice.
            Assert.Equal(new[] { false, true }, records.Select(r => r.Signed));
            Assert.Equal(new[] { null, "alice" }, records.Select(r => r.User));
        }

        [Fact]
        public void PermissionUpdatesAreMappedWithErrorPrecedence()
        {
            ISkyscraperClient client = Start();
            // Only the model id varies between reads; the project id matches every store entry.
            Func<string, RevitRpcReadAllPermissionsUpdatesResponse> read = model =>
                client.ReadAllPermissionsUpdates(Guid.NewGuid(), Guid.Empty, 1, 0, 0, "u", true, new Guid(ProjectId), new Guid(model));
            var ok = read("22222222-2222-2222-2222-222222222222");
            Assert.Equal(new object[] { 200, "", 7, "u7" }, new object[] { ok.Status.StatusCode, ok.Status.Error, ok.TransactionId, ok.Updates });
            // An entry with an error code keeps its status 409 and error, and answers empty
            // updates.
            var locked = read("44444444-4444-4444-4444-444444444444");
            Assert.Equal(new object[] { 409, "Locked", "" }, new object[] { locked.Status.StatusCode, locked.Status.Error, locked.Updates });
            // Status 500 without an error code maps to ServiceFault, and a model absent from the
            // store answers 404.
            Assert.Equal("ServiceFault", read("55555555-5555-5555-5555-555555555555").Status.Error);
            Assert.Equal(404, read("66666666-6666-6666-6666-666666666666").Status.StatusCode);
        }

        [Fact]
        public void GetHubsAnswersItsTwoHubs()
        {
            GetBimHubsResponse hubs = Start().GetHubs();
            Assert.Equal(BimResponseCode.OK, hubs.Code);
            Assert.Equal(new[] { "jsonApiData1", "jsonApiData2" }, hubs.Hubs.Select(h => h.Id));
        }

        [Fact]
        public void NamespaceIsGuessedFromTheGatewayHost()
        {
            // An empty gateway maps to prd; a host containing api-dev, api-staging or api-qa maps
            // to stg1, stg or qa.
            var expected = new Dictionary<string, string>
            {
                { "", "urn:adsk.skyscraper.prd" }, { "api-dev.example/x", "urn:adsk.skyscraper.stg1" },
                { "api-staging.example", "urn:adsk.skyscraper.stg" }, { "api-qa.example", "urn:adsk.skyscraper.qa" }
            };
            foreach (var pair in expected)
            {
                Environment.SetEnvironmentVariable("ENDPOINT_GATEWAY", pair.Key);
                // Each pass initializes a new client, which sets the static CurrentNamespace read
                // next; the constructor clears the variable again before the next test.
                Assert.True(new SkyscraperClientHost.SkyscraperClientHost().Initialize(m_host.ControlledApplication));
                Assert.Equal(pair.Value, SkyscraperClientHost.SkyscraperClientHost.CurrentNamespace);
            }
        }
    }
}
