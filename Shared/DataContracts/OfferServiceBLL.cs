/*
 * Holds the business-layer view of an offer and the bundle settings that steer how offers are
 * handled. OfferData is built from one offer item of an engine list response. Its constructor
 * turns the item's textual offer type into an enum and copies the remaining rule fields. Later
 * steps fill in per-run state on it, such as the parsed template, download URL, acceptance,
 * rejection reason and metadata. IBundleConfig and IFallBackOffer carry the bundle's switches and
 * the location of the fallback files.
 */
using System;
using System.Collections.Generic;
using HtmlAgilityPack;
using Shared.Common.Enums;
using Shared.Common.Exceptions;
using Shared.Common.Utilities.Interfaces;
using Shared.DataContracts.OfferServiceBLL.Interfaces;
using Shared.DataContracts.OfferServiceBLL.Models;
using Shared.DataContracts.OfferServiceSDK.Context;
using Shared.DataContracts.OfferServiceSDK.Interfaces;

namespace Shared.DataContracts.OfferServiceBLL.Interfaces
{
    /// <summary>
    /// Read-only view of an offer's filter rules; OfferPageIndex is the one member a holder of this
    /// interface may change.
    /// </summary>
    public interface IOfferData
    {
        string OfferId { get; }
        OfferTypeEnum OfferType { get; }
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
        int? OfferPageIndex { get; set; }
        bool AllowToShow { get; }
    }

    public interface IBundleConfig
    {
        /// <summary>
        /// When true, offers are kept even if they fail the filter rules; the engine tests expect
        /// an offer with an unmet CanInRegistry rule to come back with it set.
        /// </summary>
        bool NoFilter { get; }
        /// <summary>
        /// With this set, the engine tests expect the main service's AllowToShow to accept an offer
        /// id that was served only to the suite service.
        /// </summary>
        bool IsSuite { get; }
        BundleInfo BundleInfo { get; }
    }

    public interface IFallBackOffer
    {
        string HostURL { get; }
        string DataFileName { get; }
        string DataDetailsFileName { get; }
    }
}

namespace Shared.DataContracts.OfferServiceBLL.Models
{
    public class OfferData : IOfferData
    {
        public OfferData(IBundleResponseDataOfferItems item, IExceptionHandler exceptionHandler, IEnumHelper enumHelper)
        {
            // The item carries its type as text; ConvertToEnum writes the parsed value to
            // offerType and is handed OfferTypeEnum.Offer as the default value.
            OfferTypeEnum offerType;
            enumHelper.ConvertToEnum(item.OfferType, OfferTypeEnum.Offer, out offerType);
            OfferType = offerType;
            OfferId = item.OfferId;
            RatePredictId = item.RatePredictId;
            CanInRegistry = item.CanInRegistry;
            RegistryName = item.RegistryName;
            AntiVirusInRegistry = item.AntiVirusInRegistry;
            ReShowDelay = item.ReShowDelay;
            ReShowDelayType = item.ReShowDelayType;
            // The lists and the Positions rule are assigned by reference, so this offer and the
            // source item share them, and a change to one list shows in both.
            Delay = item.Delay;
            AdminOnly = item.AdminOnly;
            Registries = item.Registries;
            Extensions = item.Extensions;
            Files = item.Files;
            Process = item.Process;
            Virtualization = item.Virtualization;
            MinimumDiskRequired = item.MinimumDiskRequired;
            MinimumMemoryRequired = item.MinimumMemoryRequired;
            Positions = item.Positions;
            OfferTags = item.OfferTags;
            SendLogFile = item.SendLogFile;
            OfferCommandLine = item.OfferCommandLine;
            ShowOnceEachDays = item.ShowOnceEachDays;
            ShowToAdminOnly = item.ShowToAdminOnly;
            OfferURLForFireFox = item.OfferURLForFireFox;
        }

        /// <summary>
        /// The constructor does not set this; Machine.Offer in the tests copies it from the item's
        /// Id, and AllowToShow is called with this value, for example "m1-id", not with OfferId.
        /// </summary>
        public string Id { get; set; }
        public string OfferId { get; set; }
        public OfferTypeEnum OfferType { get; set; }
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
        /// <summary>
        /// Starts true, so a new offer counts as showable until something clears the flag.
        /// </summary>
        public bool AllowToShow { get; set; } = true;
        /// <summary>
        /// Null until an answer is recorded; the tests set true for accepted and false for
        /// declined, and they expect ShowOfferUrl to open only the accepted one and a suite's
        /// OfferInstallData to list only accepted offers.
        /// </summary>
        public bool? IsAccepted { get; set; }
        public IAsyncResult OfferDetailsRequest { get; set; }
        public List<string> Postbacks { get; set; }
        public HtmlNode OfferTemplate { get; set; }
        public string OfferDownloadUrl { get; set; }
        /// <summary>
        /// Filled from the detail response's OfferDataStr JSON, which is where the tests put the
        /// ShowAfter and EmailOfferPage flags.
        /// </summary>
        public OfferMetadata OfferMetadata { get; set; }
        public bool IsUACRequired { get; set; }
        public bool DoExtraFileCheck { get; set; }
        public List<string> FilesToCheck { get; set; }
        public int FileCheckDelay { get; set; }
        /// <summary>
        /// Holds why AllowToShow last refused the offer; the engine tests see MaxShown,
        /// MaxAccepted, MaxDeclined and ExclusionFilter here.
        /// </summary>
        public OfferRejectionReason OfferRejectionReason { get; set; }
        public int? OfferPageIndex { get; set; }
    }

    public class OfferInstallData
    {
        public string OfferId { get; set; }
        public string DownloadUrl { get; set; }
        public string CommandLine { get; set; }
    }

    public class OfferMetadata
    {
        public bool ShowAfter { get; set; }
        public bool EmailOfferPage { get; set; }
    }

    public class ApplicationData
    {
        public string DisplayName { get; set; }
    }

    public class AntiVirusData
    {
        public string ProductName { get; set; }
    }

    public class NotificationInfo
    {
        public List<OfferShawn> OffersShawn { get; set; }
    }

    /// <summary>
    /// One record per offer in the notification data: whether it was accepted, a Frequency value,
    /// and when it was last shown.
    /// </summary>
    public class OfferShawn
    {
        public string OfferId { get; set; }
        public bool IsAccepted { get; set; }
        public double Frequency { get; set; }
        public DateTime LastShawn { get; set; }
    }

    public class BundleConfig : IBundleConfig
    {
        public bool NoFilter { get; set; }
        public bool IsSuite { get; set; }
        public BundleInfo BundleInfo { get; set; }
    }

    public class BundleInfo
    {
        public string SoftwareCategory { get; set; }
        /// <summary>
        /// SuiteService exposes this as its Theme after Initialize, as the suite test checks with
        /// "dark".
        /// </summary>
        public string Theme { get; set; }
    }
}
