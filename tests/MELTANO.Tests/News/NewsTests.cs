/*
 * Tests the news content against the fixture's session: paged headline queries, stories, images,
 * online reports, top news pages and the machine-readable news feeds. Expected values come from
 * the server's data files where the test reads them, and from fixed strings elsewhere. Headline
 * ids are compared after cutting off the shared Urn prefix. The streaming tests go through
 * Collect, which opens a feed, waits for a set number of callbacks and then closes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MELTANO.Data.Content.News;
using MELTANO.Data.Core;
using Newtonsoft.Json.Linq;
using MELTANO.Tests.Core;
using Xunit;

namespace MELTANO.Tests.News
{
    public class NewsTests : IClassFixture<SessionStandIn>
    {
        private const string Urn = "urn:newsml:solneto.com:20250110:";
        private readonly ISession _session;

        public NewsTests(SessionStandIn standIn)
        {
            _session = standIn.Session;
        }

        /// <summary>
        /// Takes the eight characters after Urn, so a story id of Urn plus nSOL0012:1 becomes
        /// nSOL0012. Shorter ids would make Substring throw.
        /// </summary>
        private static string[] Ids(IHeadlinesResponse response) => response.Data.Headlines.Select(h => h.StoryId.Substring(Urn.Length, 8)).ToArray();

        [Fact]
        public void Headlines_CountBeyondOnePage_FollowsTheCursorAndTrimsTheLastPage()
        {
            var pages = new List<int>();
            // The callback runs once per page with that page's response, so pages records the
            // headline count of each page.
            var response = Headlines.Definition().Count(7).GetData(_session, (r, p, s) => pages.Add(r.Data.Headlines.Count));

            Assert.True(response.IsSuccess);
            Assert.Equal(new[] { "nSOL0012", "nSOL0011", "nSOL0010", "nSOL0009", "nSOL0008", "nSOL0007", "nSOL0006" }, Ids(response));
            // Seven headlines take one full page of 5 and a second page trimmed to the remaining
            // 2.
            Assert.Equal(new[] { 5, 2 }, pages);
            Assert.Equal("Trinor shares hit record high after deal", response.Data.Headlines[1].HeadlineTitle);
            Assert.Equal(new DateTime(2025, 1, 10, 14, 5, 0), response.Data.Headlines[2].UpdateDate);
        }

        [Fact]
        public void Headlines_CountZero_ReadsPagesUntilNoCursorIsLeft()
        {
            int pages = 0;
            // Count(0) sets no limit, so pages are read until the server returns no cursor; the
            // callback counts them.
            var response = Headlines.Definition().Query("L:en").Sort(Headlines.SortOrder.oldToNew).Count(0).GetData(_session, (r, p, s) => pages++);

            // oldToNew puts the oldest headline first, and nSOL0008 is absent from the results of
            // this query.
            Assert.Equal(new[] { "nSOL0001", "nSOL0002", "nSOL0003", "nSOL0004", "nSOL0005", "nSOL0006", "nSOL0007", "nSOL0009", "nSOL0010", "nSOL0011", "nSOL0012" }, Ids(response));
            Assert.Equal(3, pages);
        }

        [Fact]
        public void Story_GetData_ReadsTheStoryThroughTheConfiguredPaths()
        {
            // Data is read directly because this id exists, so Data is not null here.
            var story = Story.Definition(Urn + "nSOL0002:1").GetData(_session).Data;

            Assert.Equal("Microsoft wins large government cloud contract.", story.NewsStory);
            Assert.Equal("<div class=\"storyContent\"><p>Microsoft wins large government cloud contract.</p></div>", story.HtmlNewsStory);
            Assert.Equal("FLASH: Microsoft wins large government cloud contract", story.HeadlineTitle);
            Assert.Equal(new[] { "NS:SOLN" }, story.Creators);
            Assert.Equal(new[] { "MSFT.O" }, story.RICCodes);
            Assert.Equal(NewsUrgencyType.Hot, story.Urgency);
            Assert.Equal(new DateTime(2025, 1, 10, 8, 32, 10), story.CreationDate);
        }

        [Fact]
        public void Story_UnknownId_FailsWithoutData()
        {
            // For an unknown id the response fails, Data is null rather than empty, and the 404 is
            // kept in HttpStatus.
            var response = Story.Definition().StoryId(Urn + "nSOL9999:1").GetData(_session);

            Assert.False(response.IsSuccess);
            Assert.Null(response.Data);
            Assert.Equal(404, (int)response.HttpStatus["HTTPStatusCode"]);
        }

        [Fact]
        public void Image_GetData_GivesThePngAsBytesOrInJson()
        {
            // The expected bytes are read from the data folder under ServerDir.
            var png = File.ReadAllBytes(Path.Combine(SessionStandIn.ServerDir(), "data/news-image.png"));

            // IMAGE asks for the bare image, while JSON wraps it in a news item whose rendition
            // the test reads back. Both must give the same bytes in Data.Image.
            var asImage = Image.Definition("2025-01-10T081500Z_1_SOLN_IMG_IBM").ImageType(Image.ImageType.IMAGE).GetData(_session);
            var asJson = Image.Definition().ImageId("2025-01-10T120000Z_1_SOLN_IMG_VOD").ImageType(Image.ImageType.JSON).Rendition("thumbnail").GetData(_session);

            Assert.Equal(png, asImage.Data.Image);
            Assert.Equal(png, asJson.Data.Image);
            Assert.Equal("thumbnail", (string)asJson.Data.Raw.SelectToken("newsItem.OtherContent[0]._rendition"));
        }

        [Fact]
        public void OnlineReportsListing_GetData_ListsTheReportGroups()
        {
            var reports = OnlineReportsListing.Definition().GetData(_session).Data.OnlineReports;

            // Groups come in the server's order, and each group's Reports are raw JSON read by
            // reportId.
            Assert.Equal(new[] { "Markets", "Companies" }, reports.Select(r => r.Name));
            Assert.Equal(new[] { "OLUSTECH", "OLFXMKT" }, reports[0].Reports.Select(r => (string)r["reportId"]));
        }

        [Fact]
        public void OnlineReports_GetData_GivesTheFirstParagraphOrTheFullStory()
        {
            // Without FullContent each story carries only its first paragraph as plain text, with
            // no content type. With FullContent the story is the full XHTML, and ContentType says
            // so.
            var brief = OnlineReports.Definition("OLFXMKT").GetData(_session).Data.OnlineReportStories;
            var full = OnlineReports.Definition().ReportId("OLFXMKT").FullContent(true).GetData(_session).Data.OnlineReportStories;

            Assert.Equal(new[] { "Euro gains against yen as bond yields rise", "Yen falls to two-week low against dollar" }, brief.Select(s => s.HeadlineTitle));
            Assert.Equal("The euro rose 0.4% against the yen on Friday as euro zone bond yields climbed to a one-month high.", brief[0].NewsStory);
            Assert.Equal(new[] { "Solneto News" }, brief[0].Creators);
            Assert.Equal(new[] { "EUR=", "JPY=" }, brief[0].RICCodes);
            Assert.Null(brief[0].ContentType);
            Assert.Equal("application/xhtml+xml", full[0].ContentType);
            Assert.EndsWith("<p>Traders said comments from central bank officials had raised expectations of a slower pace of rate cuts.</p></div>", full[0].NewsStory);
        }

        [Fact]
        public void TopNewsHeadlines_GetData_GivesThePageHeadlines()
        {
            var response = TopNewsHeadlines.Definition(Urn + "nTOPMAIN").GetData(_session);

            var headlines = response.Data.Headlines;
            // Headlines keep the page order, and a headline without an image has ImageId set to
            // null.
            Assert.Equal(new[] { Urn + "nSOL0003:1", Urn + "nSOL0001:1" }, headlines.Select(h => h.StoryId));
            Assert.Null(headlines[0].ImageId);
            Assert.Equal("2025-01-10T081500Z_1_SOLN_IMG_IBM", headlines[1].ImageId);
            // Snippet is a cut of the story text and can end in the middle of a word.
            Assert.Equal("IBM raised its full-year outlook for software growth on Friday, citing strong de", headlines[1].Snippet);
            Assert.Equal(new DateTime(2025, 1, 10, 9, 20, 45), headlines[0].VersionCreated);
        }

        /// <summary>Opens a feed, gathers what the callbacks get until count arrived, and closes it.</summary>
        private List<T> Collect<T>(string feed, int count, Func<IMRNStream, Action<T>, IMRNStream> subscribe)
        {
            // Callbacks may run on the stream's own thread, so items go into a ConcurrentQueue.
            var received = new ConcurrentQueue<T>();
            // Completed once count items have arrived. TrySetResult lets later messages pass
            // without throwing.
            var done = new TaskCompletionSource();
            using (var stream = subscribe(MachineReadableNews.Definition().NewsDatafeed(feed).GetStream(_session), item =>
            {
                received.Enqueue(item);
                // Items past count are still queued, so the returned list can hold more than
                // count.
                if (received.Count >= count)
                {
                    done.TrySetResult();
                }
            }))
            {
                // The using block disposes the stream right after the wait, whether or not enough
                // items came.
                Assert.Equal(MELTANO.Data.Delivery.Stream.Stream.State.Opened, stream.Open());
                // Waits up to 20 seconds. On timeout the message tells how many of the expected
                // items came and from which feed.
                Assert.True(done.Task.Wait(TimeSpan.FromSeconds(20)), $"{received.Count} of {count} messages from {feed}");
            }
            return received.ToList();
        }

        [Fact]
        public void MachineReadableNews_Stories_ReassembleFromInterleavedFragments()
        {
            // Expected titles map to bodies from the data folder; the titles must be unique, or
            // ToDictionary throws.
            var expected = JObject.Parse(File.ReadAllText(Path.Combine(SessionStandIn.ServerDir(), "data/news.json")))["stories"]
                .ToDictionary(s => (string)s["title"], s => (string)s["body"]);

            // The callback fires once per reassembled story, so reaching expected.Count stories
            // means each one was put together from its fragments.
            var stories = Collect<IMRNStoryData>("MRN_STORY", expected.Count, (s, cb) => s.OnNewsStory((story, _) => cb(story)));

            // Dictionary equality ignores order, so the stories may complete in any order.
            Assert.Equal(expected, stories.ToDictionary(s => s.HeadlineTitle, s => s.NewsStory));
            var flash = stories.Single(s => s.RICCodes.Contains("MSFT.O") && s.Urgency == NewsUrgencyType.Hot);
            Assert.Equal(MachineReadableNews.NewsStoryType.Alert, flash.MsgType);
            Assert.Equal(new[] { "NS:SOLN" }, flash.Sources);
        }

        [Fact]
        public void MachineReadableNews_Analytics_GoToTheCallbackOfTheirItem()
        {
            // Each feed reports through its own callback. The DOC feed name is taken from the
            // Datafeed enum, and the others are given as strings.
            var assets = Collect<IMRNAnalyticsData>("MRN_NA_ENT0", 12, (s, cb) => s.OnNewsAnalyticsAssets((a, _) => cb(a)));
            var events = Collect<IMRNAnalyticsData>(MachineReadableNews.Datafeed.MRN_NA_DOC.ToString(), 12, (s, cb) => s.OnNewsAnalyticsEvents((a, _) => cb(a)));
            // The generic callback gets the raw JSON rather than a typed object.
            var generic = Collect<JObject>("MRN_NA_ENT1", 12, (s, cb) => s.OnNewsGenericEvents((j, _) => cb(j)));

            var euro = assets.Single(a => a.HeadlineTitle == "Euro gains against yen as bond yields rise");
            Assert.Equal(NewsUrgencyType.Update, euro.Urgency);
            Assert.Equal(new[] { "euro", "yen" }, euro.Scores.Select(x => x.AssetName));
            // There is one relevance per scored asset, in the order the assets are listed.
            Assert.Equal(new double?[] { 1.0, 0.6667 }, euro.Scores.Select(x => x.Relevance));
            Assert.Equal(new double?[] { 0.4, 0.4, 0.2 }, new[] { euro.Scores[1].SentimentPositive, euro.Scores[1].SentimentNegative, euro.Scores[1].SentimentNeutral });
            // Each of the 12 event messages carries a different headline.
            Assert.Equal(12, events.Select(e => e.HeadlineTitle).Distinct().Count());
            Assert.All(generic, j => Assert.NotNull(j.SelectToken("analytics.analyticsScores")));
        }
    }
}
