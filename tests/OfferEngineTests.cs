/*
 * Runs OfferService and SuiteService over HTTP. Each test first writes list and detail JSON under
 * Root/data at the paths the services request, then initializes a service against Machine.Host and
 * checks ordering, filtering, fallback files, show caps and acceptance handling. Start calls
 * OfferService.GetInstance and Initialize with the given bundle id for each check. The fallback
 * host is always Machine.Host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using OfferServiceBLL;
using OfferServiceBLL.Interfaces;
using OfferServiceSDK.Model.DTO.Response;
using Shared.Common.Enums;
using Shared.Common.Utilities.JsonComponent;
using Shared.DataContracts.OfferServiceBLL.Models;
using Shared.DataContracts.OfferServiceSDK.Context;
using Xunit;

namespace Tests
{
    /// <summary>
    /// OfferService and SuiteService against the offer engine stand-in, which serves the files these
    /// tests write under TEST_ROOT/data.
    /// </summary>
    public class OfferEngineTests
    {
        /// <summary>
        /// Served as every offer's OfferDetailStr; the first test expects its Content text to be
        /// found under a data-render of 'full' once loaded, not under the served 'x'.
        /// </summary>
        private const string Template = "<div data-render=\"x\"><div id=\"Content\">Text</div><div id=\"Buttons\"></div></div>";

        [Fact]
        public void OffersPassingTheRulesGetTheirDetailsInOrder()
        {
            // o3 gets a registry rule it fails and o2 a Positions rule for place 1, and o4 is
            // flagged ShowAfter through its metadata.
            var rejected = Item("o3");
            rejected.CanInRegistry = "Not Installed";
            var positioned = Item("o2");
            positioned.Positions = new OfferRuleOr<int> { Should = true, BeIn = new List<int> { 1 } };
            ServeOffers("bundles/e2e/list", "bundles/e2e/details/@", new[] { Item("o1"), positioned, rejected, Item("o4") }, "o4");

            var offers = Start(Machine.Host, "e2e", new BundleConfig()).GetOfferData();

            // o2 moves to the front because of its Positions rule, o3 is dropped by the filters,
            // and o1 and o4 keep their served order.
            Assert.Equal(new[] { "o2", "o1", "o4" }, offers.Select(o => o.OfferId));
            Assert.Equal("o1-id", offers[1].Id);
            // The detail's DownloadUrl and CommandLine end up in OfferDownloadUrl and
            // OfferCommandLine.
            Assert.Equal("http://downloads.test/o1-id", offers[1].OfferDownloadUrl);
            Assert.Equal("/quiet", offers[1].OfferCommandLine);
            Assert.Equal("Text", offers[1].OfferTemplate.SelectSingleNode("//div[@data-render='full']//div[@id='Content']").InnerText);
            Assert.True(offers[2].OfferMetadata.ShowAfter);
            // The list request written to server.log is expected to contain template_type html in
            // its JSON.
            Assert.Contains("\"template_type\":\"html\"", File.ReadAllText(Path.Combine(Machine.Root, "server.log")));

            // NoFilter keeps o3 despite its failing registry rule.
            offers = Start(Machine.Host, "e2e", new BundleConfig { NoFilter = true }).GetOfferData();
            Assert.Contains("o3", offers.Select(o => o.OfferId));

            // A list with OfferItems null must not leave GetOfferData waiting; running it on a
            // background thread with a 10-second Join keeps the test from hanging if it does.
            Serve("bundles/none/list", new BundleListResponse { OfferItems = null });
            var waiter = new Thread(() => Start(Machine.Host, "none", new BundleConfig()).GetOfferData()) { IsBackground = true };
            waiter.Start();
            Assert.True(waiter.Join(10000));
        }

        [Fact]
        public void FallbackFilesServeWhenTheEngineIsDown()
        {
            // Only fallback files exist for bundle fb.
            ServeOffers("fallback/fb/offers.json", "fallback/fb/details-@.json", new[] { Item("f1") });

            // Port 1 on localhost is not expected to answer, so the service falls back to
            // offers.json and the details files under the fallback host.
            var service = Start("http://127.0.0.1:1", "fb", new BundleConfig());

            Assert.Equal("f1", service.GetOfferData().Single().OfferId);
            Assert.NotNull(service.GetOfferData().Single().OfferTemplate);
            Assert.Equal(Machine.Host + "/fallback/fb/x.json", service.GetFallbackOfferFile("x.json", "fb"));
            // With DontCallOfferEngine no offers come back, even though bundle e2e is being
            // served.
            Assert.Empty(Start(Machine.Host, "e2e", new BundleConfig(), BundleRunningModeEnum.DontCallOfferEngine).GetOfferData());
        }

        [Fact]
        public void AllowToShowFollowsTheCapsTagsAndSuiteOffers()
        {
            var suiteOffer = Item("s1");
            suiteOffer.OfferType = "Suite";
            ServeOffers("suite/bundles/suite/list", "suite/bundles/suite/details/@", new[] { suiteOffer });
            var tagged1 = Item("m1");
            tagged1.OfferTags = new List<string> { "t" };
            var tagged2 = Item("m2");
            tagged2.OfferTags = new List<string> { "t" };
            // m4 is flagged ShowAfter and m6 EmailOfferPage, and this list sets MaxShown 5 and
            // MaxAccepted 1.
            ServeOffers("bundles/allow/list", "bundles/allow/details/@", new[] { tagged1, tagged2, Item("m3"), Item("m5"), Item("m4"), Item("m6") }, "m4", "m6");
            var suite = SuiteService.GetInstance(Machine.Param);
            suite.Initialize(new BundleConfig(), Machine.Host + "/suite", BundleRunningModeEnum.Default, "suite", BundleType.Default, UserTypeEnum.Standard, false);
            var service = Start(Machine.Host, "allow", new BundleConfig { IsSuite = true });
            var offers = service.GetOfferData().ToDictionary(o => o.OfferId);

            // s1 appears only in the suite's list, yet the main service allows it because IsSuite
            // is set.
            Assert.True(service.AllowToShow("s1-id"));
            // The served MaxAccepted is 1, but the service is expected to report 2 while a suite
            // bundle is running.
            Assert.Equal(2, service.MaxAccepted);
            suite.GetOfferData()[0].IsAccepted = true;
            // With the suite's offer accepted, m1 is still showable under a cap of 2.
            Assert.True(service.AllowToShow("m1-id"));
            offers["m1"].IsAccepted = true;
            service.MaxAccepted = 10;
            // After m1 is accepted, m2, which shares tag "t" with it, is refused by the exclusion
            // filter even with the accepted cap raised to 10.
            Assert.False(service.AllowToShow("m2-id"));
            Assert.Equal(OfferRejectionReason.ExclusionFilter, offers["m2"].OfferRejectionReason);
            service.MaxShown = 2;
            // Lowering MaxShown to 2 refuses m3 with reason MaxShown.
            Assert.False(service.AllowToShow("m3-id"));
            Assert.Equal(OfferRejectionReason.MaxShown, offers["m3"].OfferRejectionReason);
            service.MaxShown = 10;
            service.MaxDeclined = 1;
            // With MaxDeclined at 1, m5 is refused with reason MaxDeclined.
            Assert.False(service.AllowToShow("m5-id"));
            Assert.Equal(OfferRejectionReason.MaxDeclined, offers["m5"].OfferRejectionReason);
            service.MaxDeclined = 0;
            service.MaxAccepted = 2;
            // After MaxDeclined is set to 0, the next refusal is for MaxAccepted, not MaxDeclined:
            // with s1 and m1 accepted, a cap of 2 refuses m3.
            Assert.False(service.AllowToShow("m3-id"));
            Assert.Equal(OfferRejectionReason.MaxAccepted, offers["m3"].OfferRejectionReason);
            // m4 and m6, flagged ShowAfter and EmailOfferPage, are still allowed although the
            // accepted cap of 2 is reached.
            Assert.True(service.AllowToShow("m4-id"));
            Assert.True(service.AllowToShow("m6-id"));
        }

        [Fact]
        public void SuiteServiceOffersFollowTheRules()
        {
            var rejected = Item("x2");
            // x2 requires more disk than any machine can have, so the hardware rule rejects it.
            rejected.MinimumDiskRequired = long.MaxValue;
            ServeOffers("suite/bundles/rules/list", "suite/bundles/rules/details/@", new[] { Item("x1"), rejected });
            var suite = SuiteService.GetInstance(Machine.Param);

            suite.Initialize(new BundleConfig { BundleInfo = new BundleInfo { Theme = "dark" } }, Machine.Host + "/suite",
                BundleRunningModeEnum.Default, "rules", BundleType.Default, UserTypeEnum.Standard, false);

            Assert.Equal("x1", suite.GetOfferData().Single().OfferId);
            Assert.True(suite.AllowToShow("x1-id"));
            Assert.False(suite.AllowToShow("x2-id"));
            Assert.Equal("dark", suite.Theme);
            // OfferInstallData lists only accepted offers: it is empty before x1 is accepted and
            // holds x1 alone afterwards.
            Assert.Empty(suite.OfferInstallData);
            suite.GetOfferData()[0].IsAccepted = true;
            Assert.Equal("x1", suite.OfferInstallData.Single().OfferId);
            Assert.True(suite.SetLastTimeOfferShown("Suite"));
            // The test treats -1 as no recorded time, so the suite's call must have stored one
            // under "Suite".
            Assert.NotEqual(-1, Machine.ValidatorParam.DelayHelper.GetLastTimeOfferShown("Suite"));
        }

        [Fact]
        public void ShowOfferUrlOpensAcceptedOffersInFirefox()
        {
            var opened = Path.Combine(Machine.Root, "firefox.log");
            // The test reads the opened URLs from the file named by FIREFOX_LOG.
            Environment.SetEnvironmentVariable("FIREFOX_LOG", opened);
            var declined = Machine.Offer(new BundleResponseDataOfferItems { OfferURLForFireFox = "http://declined.test/" });
            declined.IsAccepted = false;
            var accepted = Machine.Offer(new BundleResponseDataOfferItems { OfferURLForFireFox = "http://accepted.test/" });
            accepted.IsAccepted = true;
            var service = OfferService.GetInstance(Machine.Param);
            // Sets the service's list directly, without Initialize, so ShowOfferUrl sees just
            // these two offers.
            service.GetOfferList = new List<OfferData> { declined, accepted };

            service.ShowOfferUrl();

            // The opening happens asynchronously: the loop waits up to 5 seconds (50 × 100 ms) for
            // the file, then 200 ms more so that a second URL, if any, would also be written
            // before the check.
            for (var i = 0; i < 50 && !File.Exists(opened); i++)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(200);
            Assert.Equal(new[] { "http://accepted.test/" }, File.ReadAllLines(opened));
        }

        private static IOfferService Start(string host, string bundleId, BundleConfig config, BundleRunningModeEnum mode = BundleRunningModeEnum.Default)
        {
            var service = OfferService.GetInstance(Machine.Param);
            service.Initialize(config, host, Machine.Host, "offers.json", "details-@.json", mode, bundleId, BundleType.Default, UserTypeEnum.Standard, false);
            return service;
        }

        private static BundleResponseDataOfferItems Item(string offerId)
        {
            return new BundleResponseDataOfferItems { Id = offerId + "-id", OfferId = offerId };
        }

        /// <summary>
        /// The first id in showAfterThenEmail gets ShowAfter and the second EmailOfferPage; each
        /// item's details are written at detailsPath with @ replaced by its Id, using the shared
        /// template, a download URL ending in that Id, and /quiet.
        /// </summary>
        private static void ServeOffers(string listPath, string detailsPath, BundleResponseDataOfferItems[] items, params string[] showAfterThenEmail)
        {
            Serve(listPath, new BundleListResponse { OfferItems = items.ToList(), MaxShown = 5, MaxAccepted = 1 });
            foreach (var item in items)
            {
                var metadata = new OfferMetadata
                {
                    ShowAfter = showAfterThenEmail.FirstOrDefault() == item.OfferId,
                    EmailOfferPage = showAfterThenEmail.Skip(1).FirstOrDefault() == item.OfferId
                };
                Serve(detailsPath.Replace("@", item.Id), new OfferDetailResponse
                {
                    Id = item.Id,
                    OfferDetail = new OfferDetail { OfferDetailStr = Template, OfferDataStr = SimpleJson.SerializeDynamic(metadata), DownloadUrl = "http://downloads.test/" + item.Id, CommandLine = "/quiet" }
                });
            }
        }

        /// <summary>
        /// Writes the body as JSON at Root/data/path, creating any missing folders first.
        /// </summary>
        private static void Serve(string path, object body)
        {
            var file = Path.Combine(Machine.Root, "data", path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, SimpleJson.SerializeDynamic(body));
        }
    }
}
