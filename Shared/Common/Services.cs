/*
 * Provides the services around an offer run: event logging, installed-application listing and
 * browser launch, notification file loading, and a log-upload flag. EventService turns every event
 * into one log line through a single Log helper, tagging failures as errors and everything else as
 * info. It also shares one EventModel whose country can be set later. SystemService reads the
 * Uninstall registry keys and starts a browser process, and NotificationBundleService reads a JSON
 * file on each access.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Shared.Common.Enums;
using Shared.Common.Utilities;
using Shared.Common.Utilities.JsonComponent;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceBLL.Models;
using Shared.DataContracts.OfferServiceSDK.Interfaces;

namespace Shared.Common.Services
{
    public interface IEventService
    {
        string ProductName { get; }
        EventModel GetModel();
        void SetCountry(string country);
        void BundleOfferRejected(string reason, string offerId, string offerType, string ratePredictId);
        void BundleInstallError(Exception exception, int errorCode, string context = null, bool isWarning = false);
        void BundleProposedOffersIsEmpty(string offerType, IBundleListResponse response);
        void BundleProposedOffers(string offerType, IBundleListResponse response, long elapsedMs);
        void OfferDetailsReceived(string offerId, string offerType, long elapsedMs);
        void BundleOffersApproved(string offerType, List<string> offerIds, List<string> ratePredictIds);
        void OfferFallback(string offerType, string host, int timeout, long elapsedMs);
        void OfferServiceGetOffersTimeoutError(string offerType, string host, int timeout, long elapsedMs);
        void OfferServiceGetOffersError(string bundleId, string offerType, string details, string host, int tryCount, long elapsedMs);
        void OfferServiceGetDetailTimeoutError(string offerId, string offerType, string host, int timeout, long elapsedMs);
        void OfferServiceGetDetailError(string offerId, string offerType, string details, string host, int tryCount, long elapsedMs);
    }

    public interface ISystemService
    {
        List<ApplicationData> GetInstalledApps(RegistryRootEnum root);
        void ShowWebPage(string url, string browserName);
    }

    public interface INotificationBundleService
    {
        NotificationInfo NotificationInfo { get; }
    }

    public interface IBundleStatusService
    {
        bool SendLogFile { get; set; }
    }

    public class EventModel
    {
        public string BundleVersion { get; set; }
        public string Country { get; set; }
    }

    public class EventService : IEventService
    {
        private readonly ILogWriter _logWriter;
        /// <summary>
        /// There is one model instance per service, and GetModel hands out this same object, so
        /// SetCountry changes are visible to every holder.
        /// </summary>
        private readonly EventModel _model;

        public EventService(ILogWriter logWriter, string bundleVersion)
        {
            _logWriter = logWriter;
            _model = new EventModel { BundleVersion = bundleVersion };
        }

        public string ProductName
        {
            // Reads the registry on each access through a new RegistryHelper; the as cast gives
            // null when the value is missing or is not a string.
            get { return new RegistryHelper().GetValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName") as string; }
        }

        public EventModel GetModel()
        {
            return _model;
        }

        public void SetCountry(string country)
        {
            _model.Country = country;
        }

        public void BundleOfferRejected(string reason, string offerId, string offerType, string ratePredictId)
        {
            Log(false, "BundleOfferRejected", reason, offerId, offerType, ratePredictId);
        }

        public void BundleInstallError(Exception exception, int errorCode, string context = null, bool isWarning = false)
        {
            // The exception goes last, so its ToString text ends the line.
            Log(true, "BundleInstallError", errorCode, context, isWarning, exception);
        }

        public void BundleProposedOffersIsEmpty(string offerType, IBundleListResponse response)
        {
            // Only the offer type is logged; response is not read.
            Log(false, "BundleProposedOffersIsEmpty", offerType);
        }

        public void BundleProposedOffers(string offerType, IBundleListResponse response, long elapsedMs)
        {
            // Reads response.OfferItems.Count, so both the response and its list must be non-null.
            Log(false, "BundleProposedOffers", offerType, response.OfferItems.Count, elapsedMs);
        }

        public void OfferDetailsReceived(string offerId, string offerType, long elapsedMs)
        {
            Log(false, "OfferDetailsReceived", offerId, offerType, elapsedMs);
        }

        public void BundleOffersApproved(string offerType, List<string> offerIds, List<string> ratePredictIds)
        {
            // Ids are joined with "|" inside the comma-separated line, so offers 1 and 2 become
            // "1|2".
            Log(false, "BundleOffersApproved", offerType, string.Join("|", offerIds), string.Join("|", ratePredictIds));
        }

        public void OfferFallback(string offerType, string host, int timeout, long elapsedMs)
        {
            Log(false, "OfferFallback", offerType, host, timeout, elapsedMs);
        }

        public void OfferServiceGetOffersTimeoutError(string offerType, string host, int timeout, long elapsedMs)
        {
            Log(true, "OfferServiceGetOffersTimeoutError", offerType, host, timeout, elapsedMs);
        }

        public void OfferServiceGetOffersError(string bundleId, string offerType, string details, string host, int tryCount, long elapsedMs)
        {
            Log(true, "OfferServiceGetOffersError", bundleId, offerType, details, host, tryCount, elapsedMs);
        }

        public void OfferServiceGetDetailTimeoutError(string offerId, string offerType, string host, int timeout, long elapsedMs)
        {
            Log(true, "OfferServiceGetDetailTimeoutError", offerId, offerType, host, timeout, elapsedMs);
        }

        public void OfferServiceGetDetailError(string offerId, string offerType, string details, string host, int tryCount, long elapsedMs)
        {
            Log(true, "OfferServiceGetDetailError", offerId, offerType, details, host, tryCount, elapsedMs);
        }

        /// <summary>
        /// Produces "name: arg1, arg2, ...". For example, BundleOfferRejected("MaxShown", "7",
        /// "Offer", "3") logs "BundleOfferRejected: MaxShown, 7, Offer, 3" at Info level. Nothing
        /// is written at warning level here; isWarning only appears as a logged value.
        /// </summary>
        private void Log(bool isError, string name, params object[] args)
        {
            var line = name + ": " + string.Join(", ", args);
            if (isError)
            {
                _logWriter.Error(line);
            }
            else
            {
                _logWriter.Info(line);
            }
        }
    }

    public class SystemService : ISystemService
    {
        public List<ApplicationData> GetInstalledApps(RegistryRootEnum root)
        {
            // X86 selects the WOW6432Node copy of the Uninstall list; X64 and LocalMachine both
            // read the native path.
            var path = root == RegistryRootEnum.X86
                ? @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
                : @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
            var apps = new List<ApplicationData>();
            using (var uninstall = Registry.LocalMachine.OpenSubKey(path))
            {
                // A missing Uninstall key gives no names and so an empty list; subkeys without a
                // string DisplayName are skipped.
                foreach (var name in uninstall?.GetSubKeyNames() ?? new string[0])
                {
                    using (var app = uninstall.OpenSubKey(name))
                    {
                        var displayName = app?.GetValue("DisplayName") as string;
                        if (displayName != null)
                        {
                            apps.Add(new ApplicationData { DisplayName = displayName });
                        }
                    }
                }
            }
            return apps;
        }

        public void ShowWebPage(string url, string browserName)
        {
            // browserName is the program to start, and the quoted URL is its only argument, so a
            // URL with spaces stays one argument. Without the shell, browserName must name an
            // executable the process can locate.
            Process.Start(new ProcessStartInfo(browserName, "\"" + url + "\"") { UseShellExecute = false });
        }
    }

    public class NotificationBundleService : INotificationBundleService
    {
        private readonly string _path;

        public NotificationBundleService(string path)
        {
            _path = path;
        }

        public NotificationInfo NotificationInfo
        {
            // Reads and deserializes the file on every access, giving null when the file does not
            // exist.
            get { return File.Exists(_path) ? SimpleJson.DeserializeObject<NotificationInfo>(File.ReadAllText(_path)) : null; }
        }
    }

    public class BundleStatusService : IBundleStatusService
    {
        /// <summary>
        /// A plain settable flag; nothing in this class acts on it.
        /// </summary>
        public bool SendLogFile { get; set; }
    }
}
