/*
 * Decides whether an offer may be shown or bundled on this machine, and whether a given offer is
 * already installed. IsSatisfyCriteria runs a fixed sequence of checks against the offer's data:
 * installed programs, antivirus, re-show delays, client filter delays, user type, rule lists for
 * registry keys, extensions, files, processes and virtualization, the show history, and disk and
 * memory limits. The first check that fails logs a message, raises one rejection event naming that
 * check, and ends the call with false. Generic rule lists go through CheckOfferShouldItem and
 * CheckOfferShouldBein with a per-entity checker lambda. All machine and history lookups go
 * through helpers injected by the constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using OfferServiceBLL.Interfaces;
using OfferServiceBLL.Utilities;
using Shared.Common.Enums;
using Shared.Common.Services;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.OfferServiceBLL.Interfaces;
using Shared.DataContracts.OfferServiceBLL.Models;

namespace OfferServiceBLL
{
    public class OfferValidatorService : IOfferValidatorService
    {
        /// <summary>
        /// Every dependency below is assigned only in the constructor and never reassigned by this
        /// class.
        /// </summary>
        private ILogWriter _logWriter;

        private IEventService _eventService;

        private IRegistryHelper _registryHelper;

        private ISystemService _systemService;

        private IDateTimeProvider _dateTimeProvider;

        private IDateTimeConverter _dateTimeConverter;

        private IExtensionScanner _extensionScanner;

        private IProcessHelper _processHelper;

        private IHardwareHelper _hardwareHelper;

        private INotificationBundleService _notificationBundleService;

        private IEnumHelper _enumHelper;

        private IAntivirusHelper _antivirusHelper;

        private IDelayHelper _delayHelper;

        /// <summary>
        /// Shared services come from param and offer-check helpers from validatorParam; a null
        /// argument throws NullReferenceException here.
        /// </summary>
        public OfferValidatorService(IServiceParam param, IOfferValidatorParam validatorParam)
        {
            _logWriter = param.LogWriter;
            _eventService = param.EventService;
            _registryHelper = param.RegistryHelper;
            _systemService = param.SystemService;
            _dateTimeProvider = param.DateTimeProvider;
            _dateTimeConverter = param.DateTimeConverter;
            _extensionScanner = validatorParam.ExtensionScanner;
            _processHelper = validatorParam.ProcessHelper;
            _hardwareHelper = validatorParam.HardwareHelper;
            _enumHelper = validatorParam.EnumHelper;
            _antivirusHelper = validatorParam.AntivirusHelper;
            _notificationBundleService = validatorParam.NotificationBundleService;
            _delayHelper = validatorParam.DelayHelper;
        }

        /// <summary>
        /// The checks run in a fixed order and return at the first failure, so each call raises at
        /// most one BundleOfferRejected event and later lookups such as the process scan or
        /// hardware queries are skipped.
        /// </summary>
        public bool IsSatisfyCriteria(IOfferData offerData, BundleType bundleType, UserTypeEnum userType, bool requireAdminAccessRights)
        {
            // An empty CanInRegistry passes; otherwise an installed program whose display name
            // contains it must exist.
            if (!IsSatisfyInRegistry(offerData.CanInRegistry))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", IsSatisfyCanInRegistry=false");
                _eventService.BundleOfferRejected("IsSatisfyCanInRegistry", offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }

            // This is the inverse of the check above: a non-empty RegistryName that matches an
            // installed program rejects the offer. The same RegistryName also selects the
            // timestamp source in IsSatisfyReShowDelay.
            if (!string.IsNullOrEmpty(offerData.RegistryName) && IsSatisfyInRegistry(offerData.RegistryName))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", RegistryName: " + offerData.RegistryName + " IsSatisfyCannotInRegistry=false");
                _eventService.BundleOfferRejected("IsSatisfyCannotInRegistry", offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }

            // The antivirus requirement is enforced only when requireAdminAccessRights is true.
            if (!IsSatisfyAntiVirus(offerData.AntiVirusInRegistry, requireAdminAccessRights))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", IsSatisfyAntiVirus=false");
                _eventService.BundleOfferRejected("IsSatisfyAntiVirus", offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }

            if (!IsSatisfyReShowDelay(offerData.ReShowDelay, offerData.ReShowDelayType, offerData.RegistryName))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", IsSatisfyReShowDelay=false");
                _eventService.BundleOfferRejected("IsSatisfyReShowDelay", offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }

            if (!IsSatisfyClientFiltersDelay(offerData.Delay))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", IsSatisfyReShowDelayFromRegistry=false");
                _eventService.BundleOfferRejected("IsSatisfyReShowDelayFromRegistry", offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }

            if (!IsSatisfyAdminOnly(offerData.AdminOnly, userType))
            {
                _logWriter.ErrorFormat("OfferId: " + offerData.OfferId + ", IsSatisfyAdminOnly=false", new object[0]);
                _eventService.BundleOfferRejected("IsSatisfyAdminOnly", offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }

            // This value is shared by the rule-list checks below and is written only when a check
            // fails, so each rejection event gets the reason from the check that just failed.
            var reason = "";

            if (!CheckOfferShouldItem(offerData.Registries, "RegistryKey", s => { return _registryHelper.CheckRegistryExistence(s); }, ref reason))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", CheckOfferInRegistry=false");
                _eventService.BundleOfferRejected(reason, offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }

            // The scanner gets false here, while IsOfferInstalled passes true for the same call.
            if (!CheckOfferShouldItem(offerData.Extensions, "Extension", s => { return _extensionScanner.IsExtensionInstalled(s, false); }, ref reason))
            {
                _logWriter.ErrorFormat("OfferId: " + offerData.OfferId + ", CheckOfferInExtension=false", new object[0]);
                _eventService.BundleOfferRejected(reason, offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }

            if (!CheckOfferShouldItem(offerData.Files, "File", s => { return CheckFileExistence(s); }, ref reason))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", CheckOfferInFile=false");
                _eventService.BundleOfferRejected(reason, offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }
            // The show-history check applies only to the OfferIsShown bundle type; other types
            // skip it.
            if (bundleType == BundleType.OfferIsShown && !CheckNotificationFrequency(offerData.OfferId))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", OfferPreviouslyShown=true");
                _eventService.BundleOfferRejected("OfferPreviouslyShown", offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }
            if (!CheckOfferShouldItem(offerData.Process, "Process", processName => { return _processHelper.IsProcessRunning(processName); }, ref reason))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", CheckOfferInFile=false");
                _eventService.BundleOfferRejected(reason, offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }
            if (!CheckOfferShouldItem(offerData.Virtualization, "Virtualization", s => { return IsSatisfyVirtualizationRequired(s); }, ref reason))
            {
                _logWriter.Warning("OfferId: " + offerData.OfferId + ", CheckOfferVirtualizationSupport=false");
                _eventService.BundleOfferRejected(reason, offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                return false;
            }
            // A null minimum skips the check. Otherwise the free space on the system drive must be
            // at least the minimum, and equality passes.
            if (offerData.MinimumDiskRequired != null)
            {
                long diskSpace = _hardwareHelper.GetFreeDiskSpaceInWindowDrive();

                if (diskSpace < offerData.MinimumDiskRequired)
                {
                    _logWriter.Warning("OfferId: " + offerData.OfferId +
                                       ", Minimum Disk Space=false , Available disk space = " + diskSpace + " mg");
                    _eventService.BundleOfferRejected("MinimumDiskRequired", offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                    return false;
                }
            }
            if (offerData.MinimumMemoryRequired != null)
            {
                long totalPhysicalMemory = _hardwareHelper.GetTotalPhysicalMemory();

                if (totalPhysicalMemory < offerData.MinimumMemoryRequired)
                {
                    _logWriter.Warning("OfferId: " + offerData.OfferId +
                                       ", Minimum Memory Space=false , Total Physical Memory = " + totalPhysicalMemory);
                    _eventService.BundleOfferRejected("MinimumMemoryRequired", offerData.OfferId, offerData.OfferType.ToString(), offerData.RatePredictId);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The Installer format needs only a non-empty input. The Xml format also needs every
        /// comma-separated key of pattern to appear as a substring of input.
        /// </summary>
        public bool IsSatisfyOfferTemplateFormat(string input, string pattern, OfferTemplateFormat format)
        {
            var containsAllKeys = true;
            // For example, pattern "a,b" with input "xab" passes the key scan, while input "xa"
            // stops at "b". Keys are not trimmed, so "a, b" looks for " b".
            foreach (string key in pattern.Split(','))
            {
                if (!input.Contains(key))
                {
                    containsAllKeys = false;
                    break;
                }
            }
            var validXmlFormat = format == OfferTemplateFormat.Xml && containsAllKeys;
            var validInstallerFormat = format == OfferTemplateFormat.Installer;
            // An empty input fails for either format, even when the key scan passed.
            return !string.IsNullOrEmpty(input) && (validXmlFormat || validInstallerFormat);
        }

        /// <summary>
        /// An empty key counts as satisfied. Otherwise the key must be a case-insensitive substring
        /// of the display name of some program installed in either the x86 or x64 view; for
        /// example, "tool" matches "My Tool Pro".
        /// </summary>
        public bool IsSatisfyInRegistry(string registryKey)
        {
            try
            {
                if (string.IsNullOrEmpty(registryKey))
                    return true;


                List<ApplicationData> x86List = null;
                List<ApplicationData> x64List = null;
                // If listing fails, the error is logged and reported with code 14, and the checks
                // below use whichever list was already fetched. A failure on the first call leaves
                // both lists null, so the method returns false.
                try
                {
                    x86List = _systemService.GetInstalledApps(RegistryRootEnum.X86);
                    x64List = _systemService.GetInstalledApps(RegistryRootEnum.X64);
                }
                catch (Exception ex)
                {
                    _logWriter.Error(ex.ToString());
                    _eventService.BundleInstallError(ex, 14, null, true);
                }

                if (x86List != null && x86List.Any(i => i.DisplayName.IndexOf(registryKey, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
                if (x64List != null && x64List.Any(i => i.DisplayName.IndexOf(registryKey, StringComparison.OrdinalIgnoreCase) >= 0)) return true;
            }
            catch (Exception ex)
            {
                // Any other exception during matching is logged, and the method falls through to
                // false.
                _logWriter.Error(ex.ToString());
            }
            return false;
        }

        /// <summary>
        /// The check passes when no antivirus is named or when admin rights are not required.
        /// </summary>
        private bool IsSatisfyAntiVirus(string antiVirusName, bool requireAdminAccessRights)
        {
            if (string.IsNullOrEmpty(antiVirusName) || !requireAdminAccessRights)
                return true;

            var antiViruses = _antivirusHelper.GetAntiViruses();
            // The configured name must contain an installed product name, not the reverse. For
            // example, "AlphaScan,BetaGuard" passes when "betaguard" is installed.
            return antiViruses.Any(i => antiVirusName.IndexOf(i.ProductName, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// A zero delay always passes. Otherwise the last-shown time from the helper, plus the
        /// delay in the given unit, must be earlier than the provider's current time.
        /// </summary>
        public bool IsSatisfyReShowDelay(int reShowDelay, string reShowDelayType, string registryName)
        {
            if (reShowDelay == 0)
            {
                return true;
            }
            double lastTime;

            // A name starting with "hkey", in any case, is read as a registry path holding the
            // timestamp. Any other name, or none, goes to the delay helper's record of the last
            // time the offer was shown.
            if (registryName != null && registryName.ToLower().StartsWith("hkey"))
            {
                lastTime = _delayHelper.GetTimeStampFromRegistry(registryName);
            }
            else
            {
                lastTime = _delayHelper.GetLastTimeOfferShown(registryName);
            }

            // A last time of -1 from the helper passes at once.
            if (lastTime == -1)
            {
                return true;
            }
            // A last time of 0, or a negative value other than -1, skips this block and fails.
            if (lastTime > 0)
            {
                DateTime date = _dateTimeConverter.GetDateTime(lastTime);
                // Unit names are matched case-sensitively. An unknown unit leaves the date
                // unchanged, so the offer passes once the last-shown moment is in the past. For
                // example, last shown at 10:00 with a delay of 2 "hours" gives 12:00: at 12:30 it
                // passes, and at 11:00 it fails.
                switch (reShowDelayType)
                {
                    case "seconds":
                        date = date.AddSeconds(reShowDelay);
                        break;
                    case "minutes":
                        date = date.AddMinutes(reShowDelay);
                        break;
                    case "hours":
                        date = date.AddHours(reShowDelay);
                        break;
                    case "days":
                        date = date.AddDays(reShowDelay);
                        break;
                    case "weeks":
                        // Weeks are converted to days, so a delay of 3 adds 21 days.
                        date = date.AddDays(reShowDelay * 7);
                        break;
                    case "months":
                        date = date.AddMonths(reShowDelay);
                        break;
                    case "years":
                        date = date.AddYears(reShowDelay);
                        break;
                }
                if (date < _dateTimeProvider.GetDateTime())
                {
                    return true;
                }
            }
            return false;
        }

        public bool IsSatisfyAdminOnly(bool adminOnly, UserTypeEnum userType)
        {
            if (adminOnly && userType != UserTypeEnum.Admin)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Only FullVirtualization and HyperV lead to a hardware check; any other converted value
        /// passes.
        /// </summary>
        public bool IsSatisfyVirtualizationRequired(string virtualizationCheck)
        {
            VirtualizationTypeEnum virtualizationTypeEnum;
            _enumHelper.ConvertToEnum(virtualizationCheck,
                VirtualizationTypeEnum.None, out virtualizationTypeEnum);

            switch (virtualizationTypeEnum)
            {
                case VirtualizationTypeEnum.FullVirtualization:
                    return VirtualizationHelper.IsProcessorVirtualizationSupported();
                case VirtualizationTypeEnum.HyperV:
                    return VirtualizationHelper.IsHyperVEnabled();
            }

            return true;
        }

        /// <summary>
        /// The delay helper decides. Any exception it throws is reported with code 30 and counts as
        /// a failure.
        /// </summary>
        public bool IsSatisfyClientFiltersDelay(List<Shared.DataContracts.OfferServiceSDK.Context.ClientFiltersDelay> delay)
        {
            try
            {
                return _delayHelper.IsSatisfy(delay);
            }
            catch (Exception ex)
            {
                _eventService.BundleInstallError(ex, 30, @"IsSatisfyClientFiltersDelay failed to execute.", true);
            }
            return false;
        }

        /// <summary>
        /// Applies each rule in order and passes only when every rule passes, so the list is an AND
        /// of rules and each rule is an OR over its BeIn values. On the first failing rule,
        /// reason gets a value such as "CheckRegistryKeyRequired" or "CheckFileExclude", built
        /// from entityName and the rule's Should flag. A null list passes.
        /// </summary>
        private bool CheckOfferShouldItem<T>(List<Shared.DataContracts.OfferServiceSDK.Context.OfferRuleOr<T>> offerShouldItems, string entityName, Func<T, bool> checkerFunction, ref string reason)
        {
            if (offerShouldItems == null) return true;
            foreach (Shared.DataContracts.OfferServiceSDK.Context.OfferRuleOr<T> offerShouldItem in offerShouldItems)
            {
                if (!CheckOfferShouldBein(offerShouldItem, checkerFunction))
                {
                    reason = string.Format(offerShouldItem.Should ? "Check{0}Required" : "Check{0}Exclude", entityName);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// An empty or null BeIn passes. Otherwise the first value the checker accepts returns
        /// Should, and if no value is accepted the result is !Should. So Should=true needs at least
        /// one match and Should=false allows none. For example, BeIn ["a","b"] with Should=false
        /// fails when only "b" exists.
        /// </summary>
        private bool CheckOfferShouldBein<T>(Shared.DataContracts.OfferServiceSDK.Context.OfferRuleOr<T> offerShouldItem, Func<T, bool> checkerFunction)
        {
            if (offerShouldItem.BeIn == null || offerShouldItem.BeIn.Count == 0) return true;
            var shouldBe = offerShouldItem.Should;
            foreach (T x in offerShouldItem.BeIn)
            {
                if (checkerFunction(x))
                {
                    return shouldBe;
                }
            }
            return !shouldBe;
        }

        private bool CheckFileExistence(string file)
        {
            // Environment variables in the path, such as %ProgramFiles%, are expanded before the
            // existence test.
            return File.Exists(Environment.ExpandEnvironmentVariables(file));
        }

        /// <summary>
        /// An offer with no show record passes, including when the notification info or its list is
        /// null. An accepted offer always fails. An unaccepted one passes once more days than
        /// Frequency have passed since LastShawn.
        /// </summary>
        private bool CheckNotificationFrequency(string offerId)
        {
            var offerInfo = _notificationBundleService.NotificationInfo?.OffersShawn?.FirstOrDefault(i => i.OfferId == offerId);
            if (offerInfo != null)
            {
                if (!offerInfo.IsAccepted)
                {
                    // This uses the local clock directly rather than the date provider. For
                    // example, Frequency 3 with the offer last shown 4.5 days ago gives 3 < 4.5,
                    // so it passes.
                    return offerInfo.Frequency < (DateTime.Now - offerInfo.LastShawn).TotalDays;
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// checks if a given offer is installed
        /// offerVerificationParam is either "Type||value" or a plain add/remove program name
        ///     AddRemoveProgram||myProgramName 
        ///     Extension||myExtension
        /// </summary>
        public bool IsOfferInstalled(string offerVerificationParam)
        {
            var typeParameter = OfferInstallationVerificationType.AddRemoveProgram;
            // Splits on the two-character separator "||". Exactly two parts give a type and a
            // value. Any other count, such as "a||b||c", treats the whole string as a program
            // name.
            var splitedData = offerVerificationParam.Split(new[] { "||" }, StringSplitOptions.None);

            string param;

            if (splitedData.Length == 2)
            {
                param = splitedData[1];
                _enumHelper.ConvertToEnum(splitedData[0], OfferInstallationVerificationType.AddRemoveProgram, out typeParameter);
            }
            else
            {
                param = offerVerificationParam;
            }
            // AddRemoveProgram reuses the installed-program name match and Extension asks the
            // scanner. File, RegistryKey and every other type return false.
            switch (typeParameter)
            {
                case OfferInstallationVerificationType.AddRemoveProgram:
                    return IsSatisfyInRegistry(param);

                case OfferInstallationVerificationType.Extension:
                    return _extensionScanner.IsExtensionInstalled(param, true);

                case OfferInstallationVerificationType.File:
                    return false;
                case OfferInstallationVerificationType.RegistryKey:
                    return false;
                default:
                    return false;
            }
        }
    }
}
