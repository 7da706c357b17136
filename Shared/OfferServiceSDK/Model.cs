/*
 * Holds the request and response classes exchanged with the offer engine as JSON. An
 * OfferCriteriaBody, built from a list of name-value maps and a bundle version, is the body posted
 * when asking for a bundle's offer list. BundleListResponse and OfferDetailResponse are what the
 * list and detail calls deserialize into.
 */
using System.Collections.Generic;
using Shared.DataContracts.OfferServiceSDK.Context;
using Shared.DataContracts.OfferServiceSDK.Interfaces;

namespace OfferServiceSDK.Model.DTO.Request
{
    /// <summary>
    /// A name-to-value map that serializes as one JSON object; each map is one entry in the
    /// criteria's Should list.
    /// </summary>
    public class OfferShouldItems : Dictionary<string, object>
    {
        /// <summary>
        /// Uses the indexer, so a repeated name overwrites the earlier value instead of throwing as
        /// Dictionary.Add would.
        /// </summary>
        public void AddNewItem(string name, object value)
        {
            this[name] = value;
        }
    }

    public class OfferCriteriaBody
    {
        /// <summary>
        /// Stores the given list itself rather than a copy, so items added to it later also appear
        /// in the body.
        /// </summary>
        public OfferCriteriaBody(List<OfferShouldItems> should, double bundleVersion)
        {
            Should = should;
            BundleVersion = bundleVersion;
        }

        public List<OfferShouldItems> Should { get; set; }
        public double BundleVersion { get; set; }
    }
}

namespace OfferServiceSDK.Model.DTO.Response
{
    public class BundleListResponse : IBundleListResponse
    {
        /// <summary>
        /// Starts as an empty list so that a newly built response can be enumerated; the engine
        /// tests also serve a list with OfferItems null and expect GetOfferData to return.
        /// </summary>
        public List<BundleResponseDataOfferItems> OfferItems { get; set; } = new List<BundleResponseDataOfferItems>();
        public string Country2 { get; set; }
        public int? MaxShown { get; set; }
        public int? MaxAccepted { get; set; }
        public int? MaxDeclined { get; set; }
        public bool SkipAllOffers { get; set; }
    }

    public class BundleResponseDataOfferItems : IBundleResponseDataOfferItems
    {
        public string Id { get; set; }
        public string OfferId { get; set; }
        public string OfferType { get; set; }
        public string RatePredictId { get; set; }
        public string CanInRegistry { get; set; }
        public string RegistryName { get; set; }
        public string AntiVirusInRegistry { get; set; }
        public int ReShowDelay { get; set; }
        public string ReShowDelayType { get; set; }
        public List<ClientFiltersDelay> Delay { get; set; }
        public bool AdminOnly { get; set; }
        public List<OfferRuleOr<string>> Registries { get; set; }
        public List<OfferRuleOr<string>> Extensions { get; set; }
        public List<OfferRuleOr<string>> Files { get; set; }
        public List<OfferRuleOr<string>> Process { get; set; }
        public List<OfferRuleOr<string>> Virtualization { get; set; }
        public long? MinimumDiskRequired { get; set; }
        public long? MinimumMemoryRequired { get; set; }
        public OfferRuleOr<int> Positions { get; set; }
        public List<string> OfferTags { get; set; }
        public bool SendLogFile { get; set; }
        public string OfferCommandLine { get; set; }
        public int? ShowOnceEachDays { get; set; }
        public bool ShowToAdminOnly { get; set; }
        public string OfferURLForFireFox { get; set; }
    }

    public class OfferDetailResponse : IOfferDetailResponse
    {
        public string Id { get; set; }
        public OfferDetail OfferDetail { get; set; }
        public List<string> Postbacks { get; set; }
    }

    public class OfferDetail
    {
        /// <summary>
        /// OfferDetailStr holds the HTML template and OfferDataStr a JSON object of offer metadata,
        /// which is how the engine tests serve them.
        /// </summary>
        public string OfferDetailStr { get; set; }
        public string OfferDataStr { get; set; }
        public string DownloadUrl { get; set; }
        public string CommandLine { get; set; }
        public bool DoExtraFileCheck { get; set; }
        /// <summary>
        /// Starts empty so the list can be enumerated without a null check unless something assigns
        /// null to it.
        /// </summary>
        public List<string> FilesToCheck { get; set; } = new List<string>();
        public int FileCheckDelay { get; set; }
    }
}
