/*
 * Defines the rule and action shapes used in offer filtering, and the read-only interfaces over
 * the engine's bundle list, offer item and offer detail responses. The response classes in
 * OfferServiceSDK.Model.DTO.Response implement these interfaces. OfferData reads an offer item
 * through IBundleResponseDataOfferItems.
 */
using System.Collections.Generic;
using OfferServiceSDK.Model.DTO.Response;
using Shared.DataContracts.OfferServiceSDK.Context;

namespace Shared.DataContracts.OfferServiceSDK.Context
{
    /// <summary>
    /// Pairs a flag with a set of values; in the engine test, Positions with Should true and BeIn
    /// {1} moves offer o2 ahead of o1.
    /// </summary>
    public class OfferRuleOr<T>
    {
        public bool Should { get; set; }
        public List<T> BeIn { get; set; }
    }

    /// <summary>
    /// Operator names a comparison such as Greater or Less, and Value is its right-hand side; both
    /// are kept as text.
    /// </summary>
    public class OfferActionBase
    {
        public string Trigger { get; set; }
        public string Unit { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
    }

    public class OfferActionDynamic : OfferActionBase
    {
        /// <summary>
        /// Names a static method as Namespace.Class.Method whose int result is compared with Value;
        /// the action tests expect a plain OfferActionBase without a method to be unsatisfied.
        /// </summary>
        public string Method { get; set; }
    }

    public class ClientFiltersDelay
    {
        public string Registry { get; set; }
        public string Operator { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
    }
}

namespace Shared.DataContracts.OfferServiceSDK.Interfaces
{
    public interface IBundleListResponse
    {
        List<BundleResponseDataOfferItems> OfferItems { get; }
        string Country2 { get; }
        /// <summary>
        /// Caps on shown, accepted and declined offers; the engine tests change them on the service
        /// and see AllowToShow refuse with the matching rejection reason.
        /// </summary>
        int? MaxShown { get; }
        int? MaxAccepted { get; }
        int? MaxDeclined { get; }
        bool SkipAllOffers { get; }
    }

    public interface IBundleResponseDataOfferItems
    {
        string Id { get; }
        string OfferId { get; }
        string OfferType { get; }
        string RatePredictId { get; }
        string CanInRegistry { get; }
        string RegistryName { get; }
        string AntiVirusInRegistry { get; }
        int ReShowDelay { get; }
        string ReShowDelayType { get; }
        List<ClientFiltersDelay> Delay { get; }
        bool AdminOnly { get; }
        List<OfferRuleOr<string>> Registries { get; }
        List<OfferRuleOr<string>> Extensions { get; }
        List<OfferRuleOr<string>> Files { get; }
        List<OfferRuleOr<string>> Process { get; }
        List<OfferRuleOr<string>> Virtualization { get; }
        long? MinimumDiskRequired { get; }
        long? MinimumMemoryRequired { get; }
        OfferRuleOr<int> Positions { get; }
        List<string> OfferTags { get; }
        bool SendLogFile { get; }
        string OfferCommandLine { get; }
        int? ShowOnceEachDays { get; }
        bool ShowToAdminOnly { get; }
        string OfferURLForFireFox { get; }
    }

    public interface IOfferDetailResponse
    {
        string Id { get; }
        OfferDetail OfferDetail { get; }
        List<string> Postbacks { get; }
    }
}
