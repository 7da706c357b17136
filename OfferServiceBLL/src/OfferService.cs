/*
 * Fetches a bundle's offer list from the offer server in the background and falls back to a hosted
 * JSON file when the server gives nothing. It then fetches each offer's details in parallel and
 * merges each detail's HTML into a local page template. Initialize starts the list request. Its
 * callback filters offers and starts one detail request per kept offer, and the last detail
 * callback to finish orders the list through ProcessOfferList and pulses _locker. GetOfferData
 * blocks on that monitor until this work ends, so Initialize must come first. AllowToShow then
 * decides, offer by offer, whether caps, tags and metadata flags still let an offer be shown.
 */
namespace OfferServiceBLL
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Runtime.Remoting.Messaging;
    using System.Threading;
    using Microsoft.Win32.TaskScheduler;
    using OfferServiceBLL.Interfaces;
    using OfferServiceBLL.Utilities;
    using Shared.Common.Enums;
    using Shared.Common.Services;
    using Shared.Common.Utilities;
    using Shared.Common.Utilities.Interfaces;
    using Shared.Common.Utilities.JsonComponent;
    using Shared.Common.Utilities.Logging;
    using Shared.DataContracts.LowLevelComponents.Interfaces;
    using Shared.DataContracts.LowLevelComponents.Models;
    using Shared.DataContracts.OfferServiceBLL.Interfaces;
    using Shared.DataContracts.OfferServiceBLL.Models;
    using OfferServiceSDK.Model.DTO.Request;
    using OfferServiceSDK.Model.DTO.Response;
    using OfferServiceSDK.Services;
    using Shared.DataContracts.OfferServiceSDK.Context;
    using Shared.DataContracts.OfferServiceSDK.Interfaces;
    using HtmlAgilityPack;

    public class OfferService : IOfferService
    {
        /// <summary>
        /// Single shared instance; GetInstance creates it on the first call and ignores the
        /// parameter on later calls.
        /// </summary>
        private static OfferService _instance;

        /// <summary>
        /// Built by Initialize from the fallback host, list file name and details file name; its
        /// HostURL and file names build every fallback URL used below.
        /// </summary>
        public IFallBackOffer _fallbackOfferInfo;
        private IEnumerable<OfferInstallData> _offerInstallData;
        /// <summary>
        /// Current offer list. The list callback replaces it with a fresh list, detail callbacks
        /// remove offers whose template fails validation, and ProcessOfferList replaces it again
        /// with the ordered result.
        /// </summary>
        internal List<OfferData> _offerDataList;
        /// <summary>
        /// Lazily built by FetchAllOffers on the first AllowToShow call and then reused, so later
        /// changes to _offerDataList are not reflected in it.
        /// </summary>
        internal List<OfferData> _allOffers;

        private IBundleConfig _bundleConfig;

        /// <summary>
        /// Each server call, for the list or for one offer's details, is attempted at most this
        /// many times before the fallback is used.
        /// </summary>
        private const int MAX_TRY_COUNT = 2;
        /// <summary>
        /// Handle of the list request started in Initialize; IsOfferDetailsRetrieved reads its
        /// EndInvokeCalled flag to know whether the list callback has finished.
        /// </summary>
        private IAsyncResult _asyncResultGetOffers;
        private BundleRunningModeEnum _bundleRunningMode;
        private string _bundleId;
        private BundleType _bundleType;
        private UserTypeEnum _userType;
        private bool _requireAdminAccessRights;
        /// <summary>
        /// Started in Initialize; its elapsed milliseconds are attached to every timing and error
        /// event raised here.
        /// </summary>
        private Stopwatch _offerListTimer;
        private string _country;
        protected string _offerServiceHostUriSecure;
        protected string _fallbackOfferHostUrl;
        
        private IOfferServiceParam _offerServiceParam;

        public List<OfferData> GetOfferList { get => _offerDataList; set => _offerDataList = value; }
        /// <summary>
        /// Static, so page numbers keep increasing across every offer handed to SetOfferPageIndex.
        /// </summary>
        private static int LastOfferPageShown { get; set; }

        /// <summary>
        /// Only passed to timeout and fallback events as a reported value; no request made in this
        /// class is configured with it.
        /// </summary>
        private int TIME_OUT = 30000;
        private string _offerType = OfferTypeEnum.Offer.ToString();
        /// <summary>
        /// Guards _offerDataList between the background callbacks and is also the monitor that
        /// GetOfferData waits on and the callbacks pulse.
        /// </summary>
        private object _locker = new object();

        public static IOfferService GetInstance(IOfferServiceParam offerServiceParam)
        {
            // Returns the existing instance if there is one, so the parameter only matters on the
            // first call.
            return _instance ?? (_instance = new OfferService(offerServiceParam));
        }

        private OfferService(IOfferServiceParam offerServiceParam)
        {
            _offerServiceParam = offerServiceParam;
        }

        public void Initialize(
            IBundleConfig bundleConfig,
            string offerServiceHostUri,
            string fallbackOfferHostUrl,
            string fallbackOfferFileName,
            string fallbackOfferDetailsName,
            BundleRunningModeEnum bundleRunningMode,
            string bundleId,
            BundleType bundleType,
            UserTypeEnum userType,
            bool requireAdminAccessRights)
        {
            _bundleConfig = bundleConfig;
            _bundleRunningMode = bundleRunningMode;

            _bundleId = bundleId;
            _bundleType = bundleType;
            _userType = userType;
            _requireAdminAccessRights = requireAdminAccessRights;

            _offerServiceHostUriSecure = offerServiceHostUri;
            _fallbackOfferHostUrl = fallbackOfferHostUrl;
            this._fallbackOfferInfo = new FallbackOffer(fallbackOfferHostUrl, fallbackOfferFileName, fallbackOfferDetailsName);

            // The timer starts before the request so event timings cover the whole list and detail
            // fetch.
            _offerListTimer = Stopwatch.StartNew();
            // Runs GetOffers on a thread-pool thread through the delegate's asynchronous invoke,
            // and OnOfferListReceived runs there when it completes; this relies on .NET Framework
            // delegate BeginInvoke support.
            _asyncResultGetOffers = new Func<IBundleListResponse>(GetOffers).BeginInvoke(OnOfferListReceived, null);
        }

        public void SetOfferInstallData(IEnumerable<OfferInstallData> offerInstallData)
        {
            this._offerInstallData = offerInstallData;
        }

        public int SetOfferPageIndex(IOfferData offerData)
        {
            // Assigns a number only once per offer: the first call hands out the next counter
            // value (1, 2, 3 and so on), and repeated calls for the same offer return the stored
            // value.
            if (!offerData.OfferPageIndex.HasValue)
            {
                offerData.OfferPageIndex = ++LastOfferPageShown;
            }

            return offerData.OfferPageIndex.Value;
        }

        /// <summary>
        /// Builds the POST body for the list request: one group of criteria describing template
        /// type, UI language, Windows version, architecture, host browser and OS age, plus the
        /// bundle version as a number.
        /// </summary>
        private OfferServiceSDK.Model.DTO.Request.OfferCriteriaBody GetOfferPostHeaderCriterias()
        {
            OfferShouldItems rItem = new OfferShouldItems();
            rItem.AddNewItem("template_type", "html");
            rItem.AddNewItem("lang", CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            // Strips the "Windows " prefix from the product name, so "Windows 10 Pro" becomes "10
            // Pro"; a null product name stays null.
            rItem.AddNewItem("OSVersion", _offerServiceParam.EventService.ProductName?.Replace("Windows ", ""));
            rItem.AddNewItem("IsMac", false);
            rItem.AddNewItem("OSArch", _offerServiceParam.OSArchitectureHelper.GetOSArchitecture());
            rItem.AddNewItem("hostbrowser", _offerServiceParam.BrowserHelper.GetBrowserData().CurrentHostBrowser.Family);
            // Invariant culture keeps the decimal separator a dot whatever the user's locale.
            rItem.AddNewItem("osage", _offerServiceParam.OSAgeHelper.GetOSAge().ToString(CultureInfo.InvariantCulture));
            // Categories is sent only when bundle info exists and has a software category.
            if (_bundleConfig.BundleInfo != null)
            {
                if (_bundleConfig.BundleInfo?.SoftwareCategory != null)
                {
                    rItem.AddNewItem("Categories", _bundleConfig.BundleInfo?.SoftwareCategory);
                }
            }
            return new OfferCriteriaBody(
                new List<OfferShouldItems>()
                {
                    rItem
                },
                GetVersionInDouble(_offerServiceParam.EventService.GetModel().BundleVersion)
                );
        }

        /// <summary>
        /// Takes the first run of digits, any one character and more digits from the version and
        /// parses it with the invariant culture; "3.5.120" gives 3.5, and a version with no such
        /// run gives 0.
        /// </summary>
        internal double GetVersionInDouble(string version)
        {
            System.Text.RegularExpressions.Regex re = new System.Text.RegularExpressions.Regex(@"(\d+.\d+)");
            System.Text.RegularExpressions.Match result = re.Match(version);
            if (result.Success)
                return Double.Parse(result.Groups[1].Value, CultureInfo.InvariantCulture);
            else
                return 0;
        }

        private IBundleListResponse GetOffers()
        {
            // In this mode neither a list request nor the fallback is made; the null result makes
            // OnOfferListReceived treat the list as empty.
            if (this._bundleRunningMode == BundleRunningModeEnum.DontCallOfferEngine)
            {
                return null;
            }

            IBundleListResponse rResponse = GetBundleResponseData();

            // The fallback file is only tried when every server attempt failed or returned null.
            return rResponse ?? GetFallBackOfferData();
        }

        private IBundleListResponse GetBundleResponseData()
        {
            IBundleListResponse rResponse = null;
            int rTryCount = 0;
            // The body is built and logged once and reused for every attempt.
            OfferCriteriaBody postBodyParameter = GetOfferPostHeaderCriterias();
            var strPostBodyParameter = SimpleJson.SerializeDynamic(postBodyParameter);
            _offerServiceParam.LogWriter.Info("OfferCriteriaBody= " + strPostBodyParameter);

            // Post-increment means the body runs with rTryCount at 1 and then 2, so two attempts
            // in all; a null response also moves on to the next attempt.
            while (rTryCount++ < MAX_TRY_COUNT)
            {
                try
                {
                    _offerServiceParam.LogWriter.InfoFormat(
                        "About to send WebRequest(list) bundleId={0}",
                        this._bundleId);

                    // A new communicator is created per attempt from the host, the bundle id and
                    // the install id.
                    var communicator = new OfferServiceCommunicator(_offerServiceHostUriSecure, _bundleId, InstallIdCreator.Instance.InstallId);
                    var response = communicator.RetrieveBundleOfferList(postBodyParameter);
                    if (response != null)
                    {
                        rResponse = response;
                        break;
                    }
                }
                catch (WebException e)
                {
                    _offerServiceParam.LogWriter.Error(e);

                    // Only timeouts raise a dedicated event; other web errors are just logged and
                    // the loop tries again.
                    if (e.Status == WebExceptionStatus.Timeout)
                    {
                        _offerServiceParam.EventService.OfferServiceGetOffersTimeoutError(_offerType, _offerServiceHostUriSecure, TIME_OUT, _offerListTimer.ElapsedMilliseconds);
                    }
                }
                catch (Exception e)
                {
                    string rDetails = _offerServiceParam.ExceptionHandler.GetExceptionDetails(e);
                    // rTryCount here is the 1-based number of the attempt that failed.
                    _offerServiceParam.EventService.OfferServiceGetOffersError(_bundleId, _offerType,
                    rDetails, _offerServiceHostUriSecure, rTryCount, _offerListTimer.ElapsedMilliseconds);
                }
            }

            return rResponse;
        }

        private IBundleListResponse GetFallBackOfferData()
        {
            try
            {
                // Builds {host}/fallback/{bundleId}/{list file name} from the fallback settings.
                var fallbackFile = GetFallbackOfferFile(_fallbackOfferInfo.DataFileName, _bundleId);
                var rRawResponse = GetFallBackOfferInfo(fallbackFile);
                // The downloaded text is parsed as the same list response type the server returns.
                var rResponse = SimpleJson.DeserializeObject<BundleListResponse>(rRawResponse);

                // The fallback event is raised only when the file parsed into a response.
                if (rResponse != null)
                {
                    _offerServiceParam.EventService.OfferFallback(_offerType, _offerServiceHostUriSecure, TIME_OUT, _offerListTimer.ElapsedMilliseconds);
                }

                return rResponse;
            }
            catch
            {
                // Any download or parse failure yields null, which the list callback treats as no
                // offers.
                return null;
            }
        }

        private string GetFallBackOfferInfo(string requestURL)
        {
            return _offerServiceParam.WebRequestHelper.GetResponse(requestURL);
        }

        /// <summary>
        /// Callback for the list request. It holds _locker for the whole of its work, so detail
        /// callbacks started here cannot run their locked part until the list is complete and each
        /// offer carries its request handle.
        /// </summary>
        private void OnOfferListReceived(IAsyncResult asyncResult)
        {
            try
            {
                lock (_locker)
                {
                    // EndInvoke fetches the result of GetOffers and marks the call ended, which
                    // IsOfferDetailsRetrieved relies on.
                    var rResponse = ((Func<IBundleListResponse>)((AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);

                    // A fresh empty list is installed before any check, so waiters woken on the
                    // empty path get an empty list rather than null.
                    _offerDataList = new List<OfferData>();
                    // A null response or zero items ends here with an event and a pulse, since no
                    // detail callback will ever wake GetOfferData.
                    if (rResponse == null || rResponse.OfferItems.Count == 0)
                    {
                        _offerServiceParam.EventService.BundleProposedOffersIsEmpty(_offerType, rResponse ?? new BundleListResponse());

                        _offerServiceParam.LogWriter.Warning("No Offers received");

                        Monitor.PulseAll(_locker);
                        return;
                    }

                    _country = rResponse.Country2;
                    _offerServiceParam.EventService.SetCountry(_country);

                    // These caps drive AllowToShowWithoutLogic; a missing MaxDeclined becomes 0,
                    // which that method treats as having no decline cap.
                    MaxShown = rResponse.MaxShown;
                    MaxAccepted = rResponse.MaxAccepted;
                    MaxDeclined = rResponse.MaxDeclined ?? 0;
                    SkipAllOffers = rResponse.SkipAllOffers;

                    _offerServiceParam.LogWriter.InfoFormat("Country code: {0}, MaxShown: {1}, MaxAccepted: {2}, MaxDeclined: {3}, SkipAllOffers {4}, OffersCount={5}",
                            _country, MaxShown, MaxAccepted, MaxDeclined, SkipAllOffers, rResponse.OfferItems.Count);

                    bool rOfferExists = false;

                    _offerServiceParam.EventService.BundleProposedOffers(_offerType, rResponse, _offerListTimer.ElapsedMilliseconds);
                    foreach (IBundleResponseDataOfferItems responseItem in rResponse.OfferItems)
                    {
                        OfferData offerData = new OfferData(responseItem, _offerServiceParam.ExceptionHandler, _offerServiceParam.EnumHelper);

                        // An offer is kept when the validator accepts it for this bundle type,
                        // user type and admin requirement, or when the bundle config turns
                        // filtering off.
                        if (this._offerServiceParam.OfferValidatorService.IsSatisfyCriteria(offerData, this._bundleType, this._userType, this._requireAdminAccessRights) ||
                            this._bundleConfig.NoFilter)
                        {
                            offerData.Id = responseItem.Id;
                            offerData.IsAccepted = false;
                            
                            _offerDataList.Add(offerData);
                            // Each kept offer gets its own detail request; the handle is stored on
                            // the offer so OnOfferDetailsReceived can find it by reference and
                            // IsOfferDetailsRetrieved can check whether it has ended.
                            offerData.OfferDetailsRequest = new Func<string, IWebData<IOfferDetailResponse>>(GetOfferDetails).BeginInvoke(responseItem.Id, OnOfferDetailsReceived, null);
                            rOfferExists = true;

                            // Overwritten for every kept offer, so the value from the last kept
                            // offer is the one that remains.
                            _offerServiceParam.BundleStatusService.SendLogFile = offerData.SendLogFile;
                        }
                        else
                        {
                            _offerServiceParam.LogWriter.InfoFormat("OfferId: {0} cannot satisfy one or more criterias", offerData.OfferId);
                        }
                    }

                    // If every offer was filtered out, no detail request exists to pulse the
                    // waiters, so the pulse happens here.
                    if (!rOfferExists)
                    {
                        Monitor.PulseAll(_locker);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while building the list is reported with code 28 and still wakes the
                // waiters, so GetOfferData does not stay blocked.
                _offerServiceParam.EventService.BundleInstallError(e, 28);
                lock (_locker)
                {
                    Monitor.PulseAll(_locker);
                }
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread for each offer with the same two-attempt loop as the list
        /// request; when both attempts fail or return null, it reads the hosted fallback details
        /// instead.
        /// </summary>
        private IWebData<IOfferDetailResponse> GetOfferDetails(string offerId)
        {
            int rTryCount = 0;

            while (rTryCount++ < MAX_TRY_COUNT)
            {
                try
                {
                    _offerServiceParam.LogWriter.InfoFormat(
                        "About to send WebRequest(detail) for offerId={0}",
                        offerId);

                    var communicator = new OfferServiceCommunicator(_offerServiceHostUriSecure,
                        _bundleId, InstallIdCreator.Instance.InstallId);
                    // A non-null response is wrapped and returned at once; null moves on to the
                    // next attempt.
                    var response = communicator.GetOfferDetails(offerId);
                    if (response != null)
                    {
                        var output = new WebData<IOfferDetailResponse>();
                        output.Data = response;
                        return output;
                    }
                }
                catch (WebException e)
                {
                    _offerServiceParam.LogWriter.Error(e);

                    if (e.Status == WebExceptionStatus.Timeout)
                    {
                        _offerServiceParam.EventService.OfferServiceGetDetailTimeoutError(offerId, _offerType, _offerServiceHostUriSecure, TIME_OUT, _offerListTimer.ElapsedMilliseconds);
                    }
                }
                catch (Exception e)
                {
                    string rDetails = _offerServiceParam.ExceptionHandler.GetExceptionDetails(e);

                    _offerServiceParam.EventService.OfferServiceGetDetailError(offerId, _offerType,
                        rDetails, _offerServiceHostUriSecure, rTryCount, _offerListTimer.ElapsedMilliseconds);
                }
            }

            // If we are here, no hope to get offers from the WEB server.
            return LoadFallbackOfferDetails(offerId);
        }

        /// <summary>
        /// Fetches the fallback details for one offer; any failure returns null, which
        /// OnOfferDetailsReceived logs before it checks for completion.
        /// </summary>
        private IWebData<IOfferDetailResponse> LoadFallbackOfferDetails(string offerId)
        {
            try
            {
                // Every "@" in the details file name is replaced by the offer id, so a name like
                // "details_@.json" becomes "details_42.json" for offer 42; a null id replaces "@"
                // with nothing.
                string fallbackFile = GetFallbackOfferFile(_fallbackOfferInfo.DataDetailsFileName.Replace("@", offerId ?? ""), _bundleId);

                var communicator = new OfferServiceCommunicator(_fallbackOfferHostUrl, _bundleId,
                    InstallIdCreator.Instance.InstallId);
                var response = communicator.RetrieveFallBackOfferDetail(fallbackFile);

                return new WebData<IOfferDetailResponse>{ Data = response };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Joins the parts without checking slashes: HostURL "h", bundle "B1" and file "list.json"
        /// give "h/fallback/B1/list.json".
        /// </summary>
        public string GetFallbackOfferFile(string filename, string bundleID)
        {
            return _fallbackOfferInfo.HostURL + "/fallback/" + bundleID + "/" + filename;
        }

        /// <summary>
        /// Callback for each detail request. It runs under _locker, which it can only take once the
        /// list callback has released it, and whichever callback finds every request ended orders
        /// the list and wakes the waiters.
        /// </summary>
        private void OnOfferDetailsReceived(IAsyncResult asyncResult)
        {
            lock (_locker)
            {
                IWebData<IOfferDetailResponse> rResponse = null;
                try
                {
                    rResponse = ((Func<string, IWebData<IOfferDetailResponse>>)((AsyncResult)asyncResult).AsyncDelegate).EndInvoke(asyncResult);

                    // A null result leaves this offer's data untouched, but its request now counts
                    // as ended, so this may be the last callback and must finish the list.
                    if (rResponse == null)
                    {
                        _offerServiceParam.LogWriter.InfoFormat("OnOfferDetailsReceived, response is null !!!");
                        if (IsOfferDetailsRetrieved())
                        {
                            ProcessOfferList();
                            Monitor.PulseAll(_locker);
                        }
                        return;
                    }
                }
                catch (Exception e)
                {
                    _offerServiceParam.EventService.BundleInstallError(e, 29);
                }

                _offerServiceParam.LogWriter.InfoFormat("OnOfferDetailsReceived, response, offerId={0}", rResponse.Data.Id);
                _offerServiceParam.LogWriter.InfoFormat("OnOfferDetailsReceived, response, offercommandline={0}", rResponse.Data.OfferDetail.CommandLine);
                _offerServiceParam.LogWriter.InfoFormat("OnOfferDetailsReceived, response, doExtraFileCheck={0}", rResponse.Data.OfferDetail.DoExtraFileCheck);
                _offerServiceParam.LogWriter.InfoFormat("OnOfferDetailsReceived, response, filesToCheck entries ={0}", rResponse.Data.OfferDetail.FilesToCheck.Count);
                _offerServiceParam.LogWriter.InfoFormat("OnOfferDetailsReceived, response, fileCheckDelay={0}", rResponse.Data.OfferDetail.FileCheckDelay);

                // Matches the offer whose stored request handle is this very result object.
                OfferData currentOffer = _offerDataList.Find(x => x.OfferDetailsRequest == asyncResult);
                // Tracks the last step reached so the error event can say where the update
                // stopped.
                int position = 0;

                try
                {
                    position = 1;
                    var offerDetail = rResponse.Data.OfferDetail;
                    _offerServiceParam.EventService.OfferDetailsReceived(currentOffer.OfferId, currentOffer.OfferType.ToString(),
                        _offerListTimer.ElapsedMilliseconds);

                    position = 2;
                    currentOffer.Postbacks = rResponse.Data.Postbacks;

                    // Load HTML into DOM.
                    position = 3;
                    HtmlDocument rResult = new HtmlDocument();
                    position = 4;
                    var rPage = "";

                    // The trimmed detail HTML must pass the validator's template check for the
                    // data-render, Content and Buttons parts; an offer that fails is reported and
                    // removed, so it is neither waited on nor shown.
                    if (
                        !this._offerServiceParam.OfferValidatorService.IsSatisfyOfferTemplateFormat(
                            offerDetail.OfferDetailStr.Trim(), "data-render,Content,Buttons", OfferTemplateFormat.Xml))
                    {
                        this._offerServiceParam.LogWriter.Warning("OfferId: " + currentOffer.OfferId + ", IsSatisfyOfferTemplateFormat=false");
                        this._offerServiceParam.EventService.BundleOfferRejected("IsSatisfyOfferTemplateFormat", currentOffer.OfferId, currentOffer.OfferType.ToString(), currentOffer.RatePredictId);

                        _offerDataList.Remove(currentOffer);
                    }
                    else
                    {
                        // The offer's parts are merged into the local template and parsed again;
                        // the resulting document node is what ProcessOfferList later checks for.
                        rPage = ParseHtmlOfferPage(offerDetail.OfferDetailStr.Trim());
                        rResult.LoadHtml(rPage);
                        currentOffer.OfferTemplate = rResult.DocumentNode;
                    }

                    position = 5;
                    currentOffer.OfferDownloadUrl = offerDetail.DownloadUrl;
                    // A command line already set on the offer is kept; the one from the detail
                    // only fills an empty value.
                    if (string.IsNullOrEmpty(currentOffer.OfferCommandLine))
                    {
                        position = 6;
                        currentOffer.OfferCommandLine = offerDetail.CommandLine;
                    }

                    // Null when the detail carries no metadata or the metadata fails to parse.
                    currentOffer.OfferMetadata = LoadOfferMetaData(offerDetail.OfferDataStr);

                    position = 7;
                    _offerServiceParam.LogWriter.InfoFormat("Country = {0}, OfferDownloadUrl = {1}, OfferCommandLine = {2}, ShowOnceEachDays = {3}, ShowToAdminOnly = {4} , OfferMetaData:{5}",
                                         _country, currentOffer.OfferDownloadUrl, currentOffer.OfferCommandLine,
                                         currentOffer.ShowOnceEachDays, currentOffer.ShowToAdminOnly, currentOffer.OfferMetadata?.ToString());

                    position = 8;
                    // Set to true here whatever the detail contains.
                    currentOffer.IsUACRequired = true;
                    currentOffer.DoExtraFileCheck = offerDetail.DoExtraFileCheck;
                    // The file list and delay are copied only when the extra file check is turned
                    // on.
                    if (currentOffer.DoExtraFileCheck)
                    {
                        currentOffer.FilesToCheck = offerDetail.FilesToCheck;
                        currentOffer.FileCheckDelay = offerDetail.FileCheckDelay;
                    }

                    position = 9;
                    _offerServiceParam.LogWriter.InfoFormat("OfferDoExtraFileCheck = {0}, OfferfileToCheck = {1}, OfferFileCheckDelay = {2}",
                                        currentOffer.DoExtraFileCheck, currentOffer.FilesToCheck, currentOffer.FileCheckDelay);
                }
                catch (Exception e)
                {
                    // Adds the step reached and the likely missing piece to the context of the
                    // error event raised with code 9.
                    var ctx = string.Format("OfferId={0}", currentOffer.OfferId) + " [ position : " + position + "]";
                    if (rResponse.Data.OfferDetail == null)
                    {
                        ctx += "\nOfferDetail is null !!!";
                    }
                    else if (string.IsNullOrEmpty(rResponse.Data.OfferDetail.OfferDetailStr))
                    {
                        ctx += "\nOfferDetailStr is null or empty !!!";
                    }

                    _offerServiceParam.EventService.BundleInstallError(e, 9, ctx);
                }

                // IsOfferDetailsRetrieved takes _locker again, which the monitor allows on the
                // same thread; it is true only once the list callback and every remaining detail
                // request have ended.
                if (IsOfferDetailsRetrieved())
                {
                    ProcessOfferList();

                    // The ids and rate-predict ids are collected after ordering, so the approved
                    // event reports the final display order.
                    var offerDataIds = new List<string>(_offerDataList.Count);
                    var offerDataRatePredictIds = new List<string>(_offerDataList.Count);
                    foreach (var offerData in _offerDataList)
                    {
                        offerDataIds.Add(offerData.OfferId);
                        offerDataRatePredictIds.Add(offerData.RatePredictId);
                    }
                    _offerServiceParam.EventService.BundleOffersApproved(_offerType, offerDataIds, offerDataRatePredictIds);

                    Monitor.PulseAll(_locker);
                }
            }
        }

        /// <summary>
        /// Merges one offer's HTML into Resources/OfferPage.html, read relative to the current
        /// working directory, and returns the template body rewritten as a div; returns null when
        /// that file is absent.
        /// </summary>
        public string ParseHtmlOfferPage(string outerHtml)
        {
            if (!File.Exists(@"Resources/OfferPage.html")) return null;
            // Load main HTML template into DOM.
            HtmlDocument rDocMainTemplate = new HtmlDocument();
            // ReadWrite sharing lets the read succeed while another process has the file open for
            // writing.
            using (var file = new FileStream(@"Resources/OfferPage.html", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                rDocMainTemplate.Load(file);
            }

            // Main page elements.
            var rBody = rDocMainTemplate.DocumentNode.SelectSingleNode("//body");

            var doc = new HtmlDocument();
            // Tells the parser to close unclosed nested tags in the offer HTML before its nodes
            // are taken out.
            doc.OptionFixNestedTags = true;
            doc.LoadHtml(outerHtml);

            //extract offer page nodes

            var content = doc.GetElementbyId("Content");
            var buttons = doc.GetElementbyId("Buttons");
            // Only the first style element and the first script element of the offer are carried
            // over.
            var style = doc.DocumentNode.SelectSingleNode("//style");
            var script = doc.DocumentNode.SelectSingleNode("//script");


            if (style != null) rBody.PrependChild(style);
            // Both are prepended to the body, so the script ends up before the style, ahead of the
            // template's own content.
            if (script != null) rBody.PrependChild(script);

            // A template header is filled from the offer only when it exists and is empty; a
            // header that already has text in the template wins.
            if (rDocMainTemplate.GetElementbyId("Header1")?.InnerHtml == "")
                rDocMainTemplate.GetElementbyId("Header1").InnerHtml = doc.GetElementbyId("Header1")?.InnerHtml ?? "";
            if (rDocMainTemplate.GetElementbyId("Header2")?.InnerHtml == "")
                rDocMainTemplate.GetElementbyId("Header2").InnerHtml = doc.GetElementbyId("Header2")?.InnerHtml ?? "";
            var contentNode = rDocMainTemplate.GetElementbyId("Content");
            // The template's Content and Buttons placeholders are swapped for the offer's own
            // elements.
            if (contentNode != null) contentNode.ParentNode.ReplaceChild(content, contentNode);
            var buttonsNode = rDocMainTemplate.GetElementbyId("Buttons");
            if (buttonsNode != null) buttonsNode.ParentNode.ReplaceChild(buttons, buttonsNode);
            // The string swap only matches a body tag written exactly with id="Body1"; the result
            // is a div marked data-render="full".
            return rBody.OuterHtml.Replace("<body id=\"Body1\">", "<div data-render=\"full\">")
            .Replace("</body>", "</div>");

        }

        // <summary>
        // Processes the offer list.
        // </summary>
        public void ProcessOfferList()
        {
            // Orders _offerDataList for display. Offers without a template are reported and
            // dropped. Offers with positions are placed at those page numbers, with a random pick
            // when several want the same one. Offers without positions fill the free slots in
            // order. The first show-after offer and then the first email-page offer go last.
            if (_offerDataList == null) return;

            // Counts only offers that have a template, so Index keeps the original order among the
            // offers that are kept.
            int rIndex = 1;
            List<OfferPosition> rOffersStrict = new List<OfferPosition>(_offerDataList.Count); //precise offer position
            List<OfferPosition> rOffersFlexible = new List<OfferPosition>(_offerDataList.Count); //offers without positioning
            List<OfferPosition> rOffersShowAfter = new List<OfferPosition>(_offerDataList.Count); //reference OfferMetadata.ShowAfter
            List<OfferPosition> rOffersEmail = new List<OfferPosition>(_offerDataList.Count); //reference OfferMetadata.EmailOfferPage

            foreach (var item in _offerDataList)
            {
                if (item.OfferTemplate == null)
                {
                    _offerServiceParam.EventService.BundleOfferRejected("NoTemplate", item.OfferId, item.OfferType.ToString(), item.RatePredictId);
                    continue;
                }

                //item with Offer Metadata Define to use EmailOfferPage
                if (item.OfferMetadata != null && item.OfferMetadata.EmailOfferPage)
                {
                    // Email-page metadata takes priority over every other category; the large
                    // Position values only label the groups and are never used to sort them.
                    rOffersEmail.Add(new OfferPosition
                    {
                        Index = rIndex,
                        Offerdata = item,
                        Position = int.MaxValue
                    });
                }
                //item with Offer Metadata Define to use ShowAfter
                else if (item.OfferMetadata != null && item.OfferMetadata.ShowAfter)
                {
                    rOffersShowAfter.Add(new OfferPosition
                    {
                        Index = rIndex,
                        Offerdata = item,
                        Position = int.MaxValue - 1
                    });
                }
                //item not using positioning
                else if (item.Positions == null || item.Positions.BeIn.Count == 0)
                {
                    // An offer with no positions, or an empty position list, is flexible and fills
                    // free page slots.
                    rOffersFlexible.Add(new OfferPosition
                    {
                        Index = rIndex,
                        Offerdata = item,
                        Position = int.MaxValue - 2
                    });
                }
                //item that use positioning so it will be shown at certain offer pages
                else if (item.Positions.Should)
                {
                    // One entry is added per requested position, so an offer asking for pages 2
                    // and 4 appears twice; an offer with positions whose Should flag is false
                    // lands in none of the lists and is left out of the result.
                    rOffersStrict.AddRange(item.Positions.BeIn.Select(p => new OfferPosition
                    {
                        Index = rIndex,
                        Offerdata = item,
                        Position = p
                    }));
                }

                rIndex++;
            }

            // Sort strict offers regarding their expected position from lowest to highest.
            rOffersStrict = rOffersStrict.OrderBy(o => o.Position).ToList();
            // Flexible offers keep their original order.
            rOffersFlexible = rOffersFlexible.OrderBy(o => o.Index).ToList();

            // Build a new list of offer with precise ordering.
            List<OfferData> sortedOffers = new List<OfferData>();
            var pos = 1;

            // The random helper is reset before any pick made in this pass.
            _offerServiceParam.RandomHelper.Initialize();

            // Walks the strict entries while pos counts page slots from 1. Example: strict A and B
            // both at 2, flexible F1 and F2. At pos 1 A's position differs, so F1 fills slot 1; at
            // pos 2 A and B both qualify, one is picked at random and the other reported; i then
            // jumps past every entry at 2, ending the loop, and F2 is appended, giving F1, the
            // picked offer, F2.
            int i = 0;
            while (i < rOffersStrict.Count)
            {
                var rOffer = rOffersStrict[i];
                // Take only one instance of duplicate
                if (sortedOffers.Any(o => o.OfferId == rOffer.Offerdata.OfferId))
                {
                    // An offer already placed through another of its positions is skipped, so each
                    // offer appears once.
                    i++;
                }
                else if (rOffer.Position == pos) //match offer with the offer page position
                {
                    // If more than one offer have the same position, choose one max.
                    var duplicatedOffers = rOffersStrict.FindAll(o => o.Position == pos && !sortedOffers.Any(s => s.OfferId == o.Offerdata.OfferId));
                    // Candidates for this slot exclude offers already placed; the helper's Next
                    // gets their count, and its result indexes them.
                    var selectedIndex = _offerServiceParam.RandomHelper.Next(duplicatedOffers.Count);
                    rOffer = duplicatedOffers[selectedIndex];

                    _offerServiceParam.LogWriter.Info("Number of offer at position " + pos + ": " + duplicatedOffers.Count);
                    _offerServiceParam.LogWriter.Info("Random offer: " + selectedIndex + " - " + rOffer.Offerdata.OfferId);

                    sortedOffers.Add(rOffer.Offerdata);
                    foreach (var duplicatedOffer in duplicatedOffers)
                    {
                        if (duplicatedOffer != rOffer)
                        {
                            _offerServiceParam.EventService.BundleOfferRejected("DuplicatedPositionFromRandomization", duplicatedOffer.Offerdata.OfferId, duplicatedOffer.Offerdata.OfferType.ToString(), duplicatedOffer.Offerdata.RatePredictId);
                        }
                    }

                    pos++;
                    // Jumps past every strict entry at this position, since the other candidates
                    // for that slot have just been reported.
                    i = rOffersStrict.FindLastIndex(o => o.Position == rOffer.Position) + 1;
                }
                else if (rOffersFlexible.Count > 0)
                {
                    // A slot with no strict offer is filled with the earliest remaining flexible
                    // offer.
                    sortedOffers.Add(rOffersFlexible[0].Offerdata);
                    rOffersFlexible.RemoveAt(0);
                    pos++;
                }
                else
                {
                    // With no flexible offer left the slot stays empty and the next page number is
                    // tried.
                    pos++;
                }
            }

            // Append remaining flexible offers.
            sortedOffers.AddRange(rOffersFlexible
                                     .Where(w => w != null)
                                     .OrderBy(s => s.Index)
                                     .Select(s => s.Offerdata)
                                     .ToList());

            // Only the first show-after offer and the first email-page offer are kept; any others
            // are dropped from the ordered list.
            if (rOffersShowAfter.Any())
            {
                sortedOffers.Add(rOffersShowAfter.First().Offerdata);
            }

            if (rOffersEmail.Any())
            {
                sortedOffers.Add(rOffersEmail.First().Offerdata);
            }

            // Save sorted list.
            _offerDataList = sortedOffers;
        }

        /// <summary>
        /// Returns false until the list callback has called EndInvoke, then true only when every
        /// offer still in the list has had its detail request ended; an empty list counts as done.
        /// </summary>
        public bool IsOfferDetailsRetrieved()
        {
            lock (_locker)
            {
                if (_asyncResultGetOffers == null || !((AsyncResult)_asyncResultGetOffers).EndInvokeCalled)
                {
                    return false;
                }

                foreach (var item in _offerDataList)
                {
                    if (!((AsyncResult)item.OfferDetailsRequest).EndInvokeCalled)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Parses the metadata JSON; an empty string gives null, and a parse failure is logged,
        /// handled and reported with code 11 before null is returned.
        /// </summary>
        public OfferMetadata LoadOfferMetaData(string offerMetaData)
        {
            if (string.IsNullOrEmpty(offerMetaData))
                return null;

            try
            {
                return SimpleJson.DeserializeObject<OfferMetadata>(offerMetaData);
            }
            catch (Exception e)
            {
                _offerServiceParam.LogWriter.InfoFormat("OfferMetadata={0}", offerMetaData);
                _offerServiceParam.ExceptionHandler.HandleException(e);
                _offerServiceParam.EventService.BundleInstallError(e, 11);
            }

            return null;
        }

        /// <summary>
        /// Blocks until the background list and detail work has finished. Monitor.Wait releases
        /// _locker while waiting and returns after the first PulseAll from a callback; when
        /// everything is already done it returns at once.
        /// </summary>
        public List<OfferData> GetOfferData()
        {
            lock (_locker)
            {
                if (!IsOfferDetailsRetrieved())
                {
                    Monitor.Wait(_locker);
                }
            }

            return _offerDataList;
        }

        public bool SetLastTimeOfferShown(string registryName)
        {
            try
            {
                // The root enum's name becomes the first part of the key, giving a path like
                // LocalMachine\Software\{name} Offer.
                var key = string.Format("{0}\\Software\\{1} Offer",
                    RegistryRootEnum.LocalMachine, registryName);
                // Stores the current time as total seconds from the date converter.
                _offerServiceParam.RegistryHelper.SetValue(key, "LastTimeOfferShown",
                    _offerServiceParam.DateTimeConverter.GetTotalSeconds(_offerServiceParam.DateTimeProvider.GetDateTime()));

                return true;
            }
            catch (Exception e)
            {
                // Lists which helpers were null to give the logged error more context.
                string rEventDescription = string.Empty +
                    (_offerServiceParam == null ? "OfferServiceParam is null.\n\r" : string.Empty) +
                    (_offerServiceParam.RegistryHelper == null ? "RegistryHelper is null.\n\r" : string.Empty) +
                    (_offerServiceParam.DateTimeConverter == null ? "DateTimeConverter is null.\n\r" : string.Empty) +
                    (_offerServiceParam.DateTimeProvider == null ? "DateTimeProvider is null.\n\r" : string.Empty);
                _offerServiceParam.LogWriter.Error(rEventDescription + _offerServiceParam.ExceptionHandler.GetExceptionDetails(e));
            }

            return false;
        }

        /// <summary>
        /// An offer may be shown when the cap and tag rules allow it, or when it is the first
        /// show-after offer, or when it is the first email-page offer; each later check runs only
        /// if the earlier ones refuse, and both also mark their offer as showable even when a
        /// different offer was asked about.
        /// </summary>
        public bool AllowToShow(string offerId)
        {
            bool offerIsAccepted = AllowToShowWithoutLogic(offerId);

            if (!offerIsAccepted)
                offerIsAccepted = AllowToShowWithShowAfterLogic(offerId);

            if (!offerIsAccepted)
                offerIsAccepted = AllowToShowWithEmailOfferLogic(offerId);

            return offerIsAccepted;
        }

        /// <summary>
        /// Builds the list that AllowToShowWithoutLogic walks: suite offers first, then this
        /// service's offers.
        /// </summary>
        private void FetchAllOffers()
        {
            _allOffers = new List<OfferData>();
            // suite offers were never added onto the 'offerDataList' in this implementation, therefore we'll concatenate them with 'offerDataList'
            var suiteOffers = _bundleConfig?.IsSuite ?? false;
            if (suiteOffers)
            {
                _allOffers.AddRange(SuiteService.GetInstance(this._offerServiceParam).GetOfferData());
                var suiteOfferCount = _allOffers.Count;

                // The caps are widened by the number of suite offers; for example MaxAccepted 3
                // with 2 suite offers becomes 5. MaxDeclined grows only when it is already
                // positive, and a null cap stays null.
                MaxAccepted += suiteOfferCount;
                MaxDeclined += (MaxDeclined > 0 ? suiteOfferCount : 0);
            }
            _allOffers.AddRange(_offerDataList);
        }

        /// <summary>
        /// Walks the offers in order up to the requested one, counting earlier shown, accepted and
        /// declined offers and collecting the tags of accepted ones. Example: MaxShown 2,
        /// MaxAccepted above 1, first offer accepted, second showable but not accepted: shown
        /// reaches 2 at the second offer, later offers are marked MaxShown, and a third requested
        /// offer is refused.
        /// </summary>
        private bool AllowToShowWithoutLogic(string offerId)
        {
            var tags = new HashSet<string>();
            int shown = 0;
            int accepted = 0;
            int declined = 0;

            bool suiteOfferHasBeenShown = false;

            // Built once and then reused by every later call.
            if (_allOffers == null)
                FetchAllOffers();

            for (int i = 0; i < _allOffers.Count; i++)
            {
                var offer = _allOffers[i];

                // Clears earlier verdicts except Accepted and OfferNotClickedForOpen, so each call
                // recomputes the rejection reasons of the offers it passes.
                if (offer.OfferRejectionReason != OfferRejectionReason.Accepted &&  offer.OfferRejectionReason != OfferRejectionReason.OfferNotClickedForOpen)
                    offer.OfferRejectionReason = OfferRejectionReason.Unknown;

                if (offer.Id == offerId)
                {
                    // A tag shared with any earlier accepted offer excludes the requested offer.
                    if (offer.OfferTags != null && tags.Count > 0)
                    {
                        foreach (var tag in offer.OfferTags)
                        {
                            if (tags.Contains(tag))
                            {
                                offer.IsAccepted = false;
                                offer.OfferRejectionReason = OfferRejectionReason.ExclusionFilter;
                                return false;
                            }
                        }
                    }

                    // An offer that was already accepted or marked as not clicked for open is not
                    // offered again.
                    if (offer.OfferRejectionReason == OfferRejectionReason.Accepted
                        || offer.OfferRejectionReason == OfferRejectionReason.OfferNotClickedForOpen)
                        return false;
                    return true;
                }

                // Accepted offers always count toward the caps and add their tags, even beyond
                // MaxShown.
                if (offer.IsAccepted == true)
                {
                    accepted++;

                    if (offer.OfferTags != null)
                    {
                        foreach (var tag in offer.OfferTags)
                        {
                            tags.Add(tag);
                        }
                    }

                    suiteOfferHasBeenShown = IncrementShownBasedOnOfferType(offer, suiteOfferHasBeenShown, ref shown);
                }
                else if (shown < MaxShown)
                {
                    // Offers that are not accepted count as shown only while under MaxShown; with
                    // a null MaxShown the lifted comparison is false, so they are not counted at
                    // all.
                    bool isExcludedByTags = false;

                    //if this offer is an exclusion filter and there's an offer coinciding, the opr will reject this offer instead
                    if (offer.OfferTags != null && offer.OfferTags.Count > 0)
                    {
                        if (tags.Count > 0)
                        {
                            foreach (var tag in offer.OfferTags)
                            {
                                if (tags.Contains(tag))
                                {
                                    offer.IsAccepted = false;
                                    offer.OfferRejectionReason = OfferRejectionReason.ExclusionFilter;
                                    isExcludedByTags = true;
                                    break;
                                }
                            }
                        }

                        if (!isExcludedByTags)
                        {
                            suiteOfferHasBeenShown = IncrementShownBasedOnOfferType(offer, suiteOfferHasBeenShown, ref shown);
                        }
                    }
                    else
                    {
                        suiteOfferHasBeenShown = IncrementShownBasedOnOfferType(offer, suiteOfferHasBeenShown, ref shown);
                    }

                    // A decline counts only for an offer that is not accepted, not excluded by
                    // tags and still marked Unknown, and only when a decline cap exists.
                    if (offer.IsAccepted == false && MaxDeclined > 0 && !isExcludedByTags
                        && _allOffers[i].IsAccepted == false
                        && _allOffers[i].OfferRejectionReason == OfferRejectionReason.Unknown)
                    {
                        declined++;
                    }
                }


                // Once any cap is reached, the requested offer lies further on and is refused; a
                // null cap never compares equal to a count.
                if (shown == MaxShown || accepted == MaxAccepted
                    || (MaxDeclined > 0 && declined == MaxDeclined))
                {
                    // reject all following offers
                    for (int j = i + 1; j < _allOffers.Count; j++)
                    {
                        // Following offers are marked MaxDeclined only when the decline cap is the
                        // one reached; otherwise MaxShown takes precedence over MaxAccepted.
                        if (declined == MaxDeclined && shown < MaxShown && accepted < MaxAccepted)
                        {
                            _allOffers[j].OfferRejectionReason = OfferRejectionReason.MaxDeclined;
                            continue;
                        }
                        if (shown == MaxShown)
                            _allOffers[j].OfferRejectionReason = OfferRejectionReason.MaxShown;
                        else if (accepted == MaxAccepted)
                            _allOffers[j].OfferRejectionReason = OfferRejectionReason.MaxAccepted;
                    }

                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds one to shown for a showable offer but counts suite offers only once per walk,
        /// through the returned flag that the caller passes back in.
        /// </summary>
        private bool IncrementShownBasedOnOfferType(IOfferData offer, bool suiteOfferHasBeenShown, ref int shown)
        {
            if(offer.OfferType == OfferTypeEnum.Suite && offer.AllowToShow)
            {
                //check the counter if the offer type is suite. this will maintain the suite offer repetition in one offerpage
                if (!suiteOfferHasBeenShown)
                {
                    suiteOfferHasBeenShown = true;
                    shown++;
                }
            }
            else if (offer.AllowToShow)
            {
                shown++;
            }
            return suiteOfferHasBeenShown;
        }

        /// <summary>
        /// Finds the first offer flagged show-after, makes it showable and resets its reason, then
        /// allows it only if it is the requested offer.
        /// </summary>
        private bool AllowToShowWithShowAfterLogic(string offerId)
        {
            //Get offer item with showafter criteria
            var currentOffer = _offerDataList.FirstOrDefault(o => o.OfferMetadata != null && o.OfferMetadata.ShowAfter);

            if (currentOffer != null)
            {
                currentOffer.AllowToShow = true;
                currentOffer.OfferRejectionReason = OfferRejectionReason.Unknown;

                if (currentOffer.Id == offerId)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Same as the show-after check, for the first offer flagged as an email offer page.
        /// </summary>
        private bool AllowToShowWithEmailOfferLogic(string offerId)
        {
            //Get offer item with emailofferpage criteria
            var currentOffer = _offerDataList.FirstOrDefault(o => o.OfferMetadata != null && o.OfferMetadata.EmailOfferPage);

            if (currentOffer != null)
            {
                currentOffer.AllowToShow = true;
                currentOffer.OfferRejectionReason = OfferRejectionReason.Unknown;

                if (currentOffer.Id == offerId)
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Opens the Firefox-specific URL of every accepted offer that has one.
        /// </summary>
        public void ShowOfferUrl()
        {
            if (_offerDataList != null)
            {
                foreach (var item in _offerDataList)
                {
                    if (item.IsAccepted == true)
                    {
                        if (!string.IsNullOrEmpty(item.OfferURLForFireFox))
                        {
                            _offerServiceParam.SystemService.ShowWebPage(item.OfferURLForFireFox, "Firefox");
                        }
                    }
                }
            }
        }

        public IEnumerable<OfferInstallData> OfferInstallData
        {
            get { return _offerInstallData; }
        }
        /// <summary>
        /// Set from the list response; FetchAllOffers may raise MaxAccepted and MaxDeclined by the
        /// suite offer count.
        /// </summary>
        public int? MaxShown { get; set; }
        public int? MaxAccepted { get; set; }
        public int? MaxDeclined { get; set; }
        public bool SkipAllOffers { get; set; }

        /// <summary>
        /// One placement candidate for ProcessOfferList: Position is the requested page number for
        /// strict offers, and Index is the offer's order among offers that have templates.
        /// </summary>
        private class OfferPosition
        {
            public OfferData Offerdata;
            public int Position;
            public int Index;
        }
    }
}
