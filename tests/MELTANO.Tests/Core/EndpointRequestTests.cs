using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MELTANO.Data.Core;
using MELTANO.Data.Delivery.Request;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MELTANO.Tests.Core
{
    [Collection("Core")]
    public class EndpointRequestTests : IDisposable
    {
        private const string Image = "2025-01-10T081500Z_1_SOLN_IMG_IBM";
        private readonly ISession _session;

        public EndpointRequestTests(CoreStandIn standIn)
        {
            _session = PlatformSession.Definition("standin", standIn.Config()).GetSession();
            Assert.Equal(Session.State.Opened, _session.Open());
        }

        public void Dispose() => _session.Dispose();

        [Fact]
        public void Get_WithQueryParameters_AndAUrlRelativeToTheBaseUrl()
        {
            // The path has no leading slash and is resolved against the session's base URL;
            // "universe" is given twice, so the reply holds one message per instrument, and the
            // unknown second one carries a NotFound state.
            var response = EndpointRequest.Definition("data/pricing/snapshots/v1/")
                .QueryParameter("universe", "IBM.N").QueryParameter("universe", "NOSUCH.X")
                .QueryParameter("fields", "DSPLY_NAME,CURRENCY")
                .GetData(_session);

            Assert.True(response.IsSuccess);
            Assert.Equal(200, (int)response.HttpStatus["HTTPStatusCode"]);
            var messages = (JArray)response.Data.Raw;
            Assert.Equal(new JObject { ["DSPLY_NAME"] = "IBM CORP", ["CURRENCY"] = "USD" }, messages[0]["Fields"]);
            Assert.Equal("NotFound", (string)messages[1]["State"]["Code"]);
        }

        [Fact]
        public async Task Post_WithBodyParameters_OnTheDefaultSession()
        {
            // Setting the global default session lets GetDataAsync run without a session argument;
            // this is only dependable because the assembly turns off parallel test runs.
            Session.DefaultSession = _session;
            var response = await EndpointRequest.Definition("/discovery/search/v1/")
                .Method(EndpointRequest.Method.POST)
                .BodyParameter("Filter", "ExchangeCode eq 'NAQ'").BodyParameter("Select", "RIC")
                .BodyParameter("OrderBy", "RIC desc").BodyParameter("Top", 1)
                .GetDataAsync();

            Assert.True(response.IsSuccess);
            Assert.Equal(2, (int)response.Data.Raw["Total"]);
            Assert.Equal(new JArray(new JObject { ["RIC"] = "MSFT.O" }), response.Data.Raw["Hits"]);
        }

        [Fact]
        public void PathAndHeaderParameters_ShapeTheRequest()
        {
            var png = File.ReadAllBytes(Path.Combine(CoreStandIn.ServerDir(), "data/news-image.png"));
            // The definition is sent first without a header, giving JSON with the image
            // base64-encoded under "_", and then with Accept image/png, giving the raw bytes; both
            // must equal the file on disk.
            var definition = EndpointRequest.Definition("/data/news/v1/images/{id}").PathParameter("id", Image);

            var json = definition.GetData(_session);
            var image = definition.HeaderParameter("Accept", "image/png").GetData(_session);

            Assert.Equal(png, Convert.FromBase64String((string)json.Data.Raw["newsItem"]["OtherContent"][0]["_"]));
            Assert.Equal("image/png", image.Data.ContentType);
            Assert.Equal(png, (byte[])image.Data.Raw["Image"]);
        }

        [Fact]
        public void NotFound_IsReportedAsNotSuccessful()
        {
            var response = EndpointRequest.Definition("/data/news/v1/images").PathParameter("NOSUCH").GetData(_session);

            Assert.False(response.IsSuccess);
            Assert.Equal(404, (int)response.HttpStatus["HTTPStatusCode"]);
        }
    }
}
