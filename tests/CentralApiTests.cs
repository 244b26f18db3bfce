using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using RestSharp;
using Stubs;
using Xunit;

namespace Torvoza.Central.Tests
{
    [Collection("Central")]
    public class CentralApiTests
    {
        private readonly CentralFixture fixture;

        public CentralApiTests(CentralFixture fixture)
        {
            this.fixture = fixture;
        }

        [Fact]
        public void GetOptions_ReadsTheFourCentralOptions()
        {
            // The option names change case from line to line, and each is still found, so the
            // lookup ignores case.
            Assert.Equal(CentralPlatformStandIn.Address, CentralAPI.GetOptions("centralapiaddress"));
            Assert.Equal(CentralFixture.AppKey, CentralAPI.GetOptions("CENTRALAPPKEY"));
            Assert.Equal(CentralFixture.AppSecret, CentralAPI.GetOptions("CentralAppSecret"));
            Assert.Equal("1", CentralAPI.GetOptions("CentralAllowPost"));
            // A name with no SystemOption row gives an empty string rather than an error.
            Assert.Equal("", CentralAPI.GetOptions("CentralOther"));
        }

        [Fact]
        public void GetAccessToken_OnlyForTheRightKeyAndSecret()
        {
            Assert.NotEqual("", CentralAPI.GetAccessToken());
            Assert.Equal("", CentralAPI.GetAccessToken(CentralPlatformStandIn.Address, CentralFixture.AppKey, "wrong-secret"));
        }

        [Fact]
        public void BillOperation_SendsParametersAndHeadersWithAToken()
        {
            JObject answer = null;
            // The remark holds quotes and a backslash to check that they reach the body unchanged.
            Dictionary<string, string> param = new Dictionary<string, string> { { "billNo", "B100" }, { "qty", "2" }, { "remark", "say \"hi\" C:\\tmp" } };

            Assert.Equal("0", CentralAPI.BillOperation("bill/save", Method.POST, param, ref answer));
            Assert.Equal("bill/save", (string)answer["api"]);
            Assert.Equal(new JObject { { "billNo", "B100" }, { "qty", "2" }, { "remark", "say \"hi\" C:\\tmp" } }, answer["body"]);

            Assert.Equal("0", CentralAPI.BillOperation("bill/audit", Method.PUT, param, new Dictionary<string, string> { { "X-Operator", "u01" } }, ref answer));
            Assert.Equal("PUT", (string)answer["method"]);
            Assert.Equal("u01", (string)answer["headers"]["X-Operator"]);
            // The token goes into the headers beside the caller's own header.
            Assert.NotEmpty((string)answer["headers"]["Access-Token"]);
        }

        [Fact]
        public void GetAppDefaultList_OneRowPerApplicationOfTheAppKey()
        {
            // The fixture registers App One twice and Other App under another key, yet only two
            // rows come back.
            DataTable apps = CentralAPI.GetAppDefaultList("").Tables[0];

            Assert.Equal(new[] { "App One|app-key-1|False", "App Two|app-key-1|False" },
                apps.AsEnumerable().Select(r => string.Join("|", r.ItemArray)).OrderBy(s => s));
        }

        [Fact]
        public void ExecuteTask_PushesTheTaskIDs()
        {
            CentralAPI.ExecuteTask(9001);
            CentralAPI.ExecuteTask(new List<int> { 9002, 9003 });

            Assert.True(SpinWait.SpinUntil(() => fixture.Platform.ReceivedTaskIds.Count(id => id > 9000) == 3, TimeSpan.FromSeconds(20)));
            Assert.Equal(new[] { 9001, 9002, 9003 }, fixture.Platform.ReceivedTaskIds.Where(id => id > 9000).OrderBy(id => id));
        }
    }
}
