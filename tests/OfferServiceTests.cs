/*
 * Exercises the offer service from OfferService.GetInstance(Machine.Param): filling an offer page
 * from an HTML template, reading offer metadata from JSON, numbering offer pages and ordering the
 * offer list. Offers are built through Machine.Offer. For list ordering, the Offered helper gives
 * each one a template and metadata before ProcessOfferList rearranges GetOfferList in place.
 */
using System.Collections.Generic;
using System.Linq;
using HtmlAgilityPack;
using OfferServiceBLL;
using OfferServiceSDK.Model.DTO.Response;
using Shared.Common.Enums;
using Shared.DataContracts.OfferServiceBLL.Models;
using Shared.DataContracts.OfferServiceSDK.Context;
using Xunit;

namespace Tests
{
    public class OfferServiceTests
    {
        [Fact]
        public void OfferPageIsFilledFromTheOfferTemplate()
        {
            // The input root carries data-render="x". The expected page puts data-render="full" on
            // the root and carries over the headers, content, buttons and style body unchanged.
            var page = OfferService.GetInstance(Machine.Param).ParseHtmlOfferPage(
                "<div data-render=\"x\"><style>.a{}</style><h1 id=\"Header1\">Title</h1><h2 id=\"Header2\">Sub</h2>" +
                "<div id=\"Content\">Offer text</div><div id=\"Buttons\"><button>Accept</button></div></div>");

            var doc = new HtmlDocument();
            doc.LoadHtml(page);
            Assert.StartsWith("<div data-render=\"full\">", page);
            Assert.Equal("Title", doc.GetElementbyId("Header1").InnerHtml);
            Assert.Equal("Sub", doc.GetElementbyId("Header2").InnerHtml);
            Assert.Equal("Offer text", doc.GetElementbyId("Content").InnerHtml);
            Assert.Equal("<button>Accept</button>", doc.GetElementbyId("Buttons").InnerHtml);
            Assert.Equal(".a{}", doc.DocumentNode.SelectSingleNode("//style").InnerHtml);
        }

        [Fact]
        public void OfferMetadataIsReadFromJson()
        {
            var service = OfferService.GetInstance(Machine.Param);

            var metadata = service.LoadOfferMetaData("{\"ShowAfter\":true,\"EmailOfferPage\":false}");
            Assert.True(metadata.ShowAfter);
            Assert.False(metadata.EmailOfferPage);
            // Malformed JSON yields null rather than an exception.
            Assert.Null(service.LoadOfferMetaData("{not json"));
        }

        [Fact]
        public void PageIndexesAreNumberedInTurnAndKept()
        {
            var service = OfferService.GetInstance(Machine.Param);
            var first = Machine.Offer(new BundleResponseDataOfferItems { OfferId = "p1" });
            var second = Machine.Offer(new BundleResponseDataOfferItems { OfferId = "p2" });

            // Checks are relative to the first index, so the test holds whatever number the
            // service starts from. Asking again for an offer already numbered returns its old
            // index instead of taking a new one.
            var index = service.SetOfferPageIndex(first);
            Assert.Equal(index + 1, service.SetOfferPageIndex(second));
            Assert.Equal(index, service.SetOfferPageIndex(first));
        }

        [Fact]
        public void OfferListIsOrderedByPositionThenFlexibleThenShowAfterAndEmail()
        {
            // An empty document node serves as a non-null template; the offer whose template is
            // null is dropped from the processed list.
            var template = new HtmlDocument().DocumentNode;
            var email = Offered("email", template, new OfferMetadata { EmailOfferPage = true });
            var showAfter = Offered("showAfter", template, new OfferMetadata { ShowAfter = true });
            var strict = Offered("strict", template, null);
            strict.Positions = new OfferRuleOr<int> { Should = true, BeIn = new List<int> { 2 } };
            var service = OfferService.GetInstance(Machine.Param);
            service.GetOfferList = new List<OfferData>
            {
                email, showAfter, Offered("noTemplate", null, null), strict, Offered("flexible1", template, null), Offered("flexible2", template, null)
            };

            service.ProcessOfferList();

            // Trace: noTemplate is dropped and strict is fixed at position 2. flexible1 and
            // flexible2 fill the free slots 1 and 3 in input order. The ShowAfter and
            // EmailOfferPage offers go last, in that order, although they came first in the input.
            Assert.Equal(new[] { "flexible1", "strict", "flexible2", "showAfter", "email" }, service.GetOfferList.Select(o => o.OfferId));

            var twice = Offered("twice", template, null);
            twice.Positions = new OfferRuleOr<int> { Should = true, BeIn = new List<int> { 1, 2 } };
            var second = Offered("second", template, null);
            second.Positions = new OfferRuleOr<int> { Should = true, BeIn = new List<int> { 2 } };
            var third = Offered("third", template, null);
            third.Positions = new OfferRuleOr<int> { Should = true, BeIn = new List<int> { 3 } };
            service.GetOfferList = new List<OfferData> { twice, second, third };

            service.ProcessOfferList();

            // With 1-based positions, twice, allowed at 1 or 2, takes 1, leaving 2 for second and
            // 3 for third.
            Assert.Equal(new[] { "twice", "second", "third" }, service.GetOfferList.Select(o => o.OfferId));
        }

        /// <summary>
        /// Builds a bare offer with the given id and attaches the template and metadata that
        /// ProcessOfferList filters and sorts by.
        /// </summary>
        private static OfferData Offered(string offerId, HtmlNode template, OfferMetadata metadata)
        {
            var offer = Machine.Offer(new BundleResponseDataOfferItems { OfferId = offerId });
            offer.OfferTemplate = template;
            offer.OfferMetadata = metadata;
            return offer;
        }
    }
}
