/*
 * Fetches a bundle's offer list in the background, filters it once, and caches the result for
 * later queries. GetInstance hands out a single process-wide instance. Initialize stores the
 * bundle settings, clears the cache and, unless the running mode forbids it, starts the request on
 * a thread-pool task. The first GetOfferData call blocks on that task, runs each item through the
 * validator, and keeps the list under _locker until the next Initialize. AllowToShow and
 * OfferInstallData read from that cached list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using OfferServiceBLL.Interfaces;
using OfferServiceSDK.Model.DTO.Request;
using OfferServiceSDK.Model.DTO.Response;
using OfferServiceSDK.Services;
using Shared.Common.Enums;
using Shared.Common.Utilities;
using Shared.DataContracts.OfferServiceBLL.Interfaces;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace OfferServiceBLL
{
    public class SuiteService : ISuiteService
    {
        private static SuiteService _instance;

        private readonly IOfferServiceParam _offerServiceParam;
        private IBundleConfig _bundleConfig;
        private BundleType _bundleType;
        private UserTypeEnum _userType;
        private bool _requireAdminAccessRights;
        private Task<BundleListResponse> _offerListRequest;
        private List<OfferData> _offerDataList;
        private readonly object _locker = new object();

        /// <summary>
        /// The first call creates the instance with its argument; later calls return that instance
        /// and ignore their argument.
        /// </summary>
        public static ISuiteService GetInstance(IOfferServiceParam offerServiceParam)
        {
            return _instance ?? (_instance = new SuiteService(offerServiceParam));
        }

        private SuiteService(IOfferServiceParam offerServiceParam)
        {
            _offerServiceParam = offerServiceParam;
        }

        public void Initialize(IBundleConfig bundleConfig, string offerServiceHostUri,
            BundleRunningModeEnum bundleRunningMode, string bundleId, BundleType bundleType,
            UserTypeEnum userType, bool requireAdminAccessRights)
        {
            lock (_locker)
            {
                _bundleConfig = bundleConfig;
                _bundleType = bundleType;
                _userType = userType;
                _requireAdminAccessRights = requireAdminAccessRights;
                _offerDataList = null;
                // With DontCallOfferEngine no request is made, so GetOfferData returns an empty
                // list.
                _offerListRequest = bundleRunningMode == BundleRunningModeEnum.DontCallOfferEngine
                    ? null
                    : Task.Run(() => new OfferServiceCommunicator(offerServiceHostUri, bundleId, InstallIdCreator.Instance.InstallId)
                        .RetrieveBundleOfferList(new OfferCriteriaBody(new List<OfferShouldItems>(), 0)));
            }
        }

        public List<OfferData> GetOfferData()
        {
            lock (_locker)
            {
                return _offerDataList ?? (_offerDataList = LoadOfferData());
            }
        }

        private List<OfferData> LoadOfferData()
        {
            var offers = new List<OfferData>();
            BundleListResponse response = null;
            try
            {
                // Blocks until the request ends. A failed task surfaces as an AggregateException,
                // which is logged and leaves response null. Before any Initialize the task is
                // null, and so is response.
                response = _offerListRequest?.Result;
            }
            catch (Exception e)
            {
                _offerServiceParam.ExceptionHandler.HandleException(e);
            }

            if (response?.OfferItems == null)
            {
                return offers;
            }

            foreach (var item in response.OfferItems)
            {
                var offerData = new OfferData(item, _offerServiceParam.ExceptionHandler, _offerServiceParam.EnumHelper);
                // The validator is consulted for every item, and NoFilter then keeps the offer
                // even when it fails the criteria.
                if (_offerServiceParam.OfferValidatorService.IsSatisfyCriteria(offerData, _bundleType, _userType, _requireAdminAccessRights) ||
                    _bundleConfig.NoFilter)
                {
                    offerData.Id = item.Id;
                    // Every kept offer starts unaccepted, so OfferInstallData stays empty until
                    // something sets IsAccepted on the cached objects.
                    offerData.IsAccepted = false;
                    offers.Add(offerData);
                }
            }
            return offers;
        }

        public bool AllowToShow(string offerId)
        {
            // Triggers the load on first use; ids are compared with ordinal string equality.
            return GetOfferData().Any(o => o.Id == offerId);
        }

        public string Theme
        {
            get { return _bundleConfig?.BundleInfo?.Theme; }
        }

        public IEnumerable<OfferInstallData> OfferInstallData
        {
            get
            {
                return GetOfferData().Where(o => o.IsAccepted == true).Select(o => new OfferInstallData
                {
                    OfferId = o.OfferId,
                    DownloadUrl = o.OfferDownloadUrl,
                    CommandLine = o.OfferCommandLine
                }).ToList();
            }
        }

        public bool SetLastTimeOfferShown(string registryName)
        {
            return OfferService.GetInstance(_offerServiceParam).SetLastTimeOfferShown(registryName);
        }
    }
}
