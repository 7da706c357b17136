/*
 * Declares the operations of an offer service: setup through Initialize with hosts, fallback file
 * names, running mode and user context, followed by retrieval, filtering and display of offers. It
 * also exposes nullable caps on shown, accepted and declined counts and a switch that skips all
 * offers. SuiteService provides a similar but smaller set of members through ISuiteService.
 */
using System.Collections.Generic;
using Shared.Common.Enums;
using Shared.DataContracts.OfferServiceBLL.Interfaces;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace OfferServiceBLL.Interfaces
{
    public interface IOfferService
    {
        List<OfferData> GetOfferList { get; set; }
        IEnumerable<OfferInstallData> OfferInstallData { get; }
        int? MaxShown { get; set; }
        int? MaxAccepted { get; set; }
        int? MaxDeclined { get; set; }
        bool SkipAllOffers { get; set; }
        void Initialize(IBundleConfig bundleConfig, string offerServiceHostUri, string fallbackOfferHostUrl,
            string fallbackOfferFileName, string fallbackOfferDetailsName, BundleRunningModeEnum bundleRunningMode,
            string bundleId, BundleType bundleType, UserTypeEnum userType, bool requireAdminAccessRights);
        void SetOfferInstallData(IEnumerable<OfferInstallData> offerInstallData);
        int SetOfferPageIndex(IOfferData offerData);
        string GetFallbackOfferFile(string filename, string bundleID);
        string ParseHtmlOfferPage(string outerHtml);
        void ProcessOfferList();
        bool IsOfferDetailsRetrieved();
        OfferMetadata LoadOfferMetaData(string offerMetaData);
        List<OfferData> GetOfferData();
        bool SetLastTimeOfferShown(string registryName);
        bool AllowToShow(string offerId);
        void ShowOfferUrl();
    }
}
