/*
 * Declares the logging, error-handling and utility contracts the offer code is written against;
 * several of them are implemented in the shared utilities and in DelayHelper.
 */
using System;
using System.Collections.Generic;
using Shared.DataContracts.OfferServiceBLL.Models;
using Shared.DataContracts.OfferServiceSDK.Context;

namespace Shared.Common.Utilities.Logging
{
    public interface ILogWriter
    {
        void Info(string message);
        void InfoFormat(string format, params object[] args);
        void Warning(string message);
        void Error(string message);
        void Error(Exception exception);
        void ErrorFormat(string format, params object[] args);
    }
}

namespace Shared.Common.Exceptions
{
    public interface IExceptionHandler
    {
        string GetExceptionDetails(Exception exception);
        void HandleException(Exception exception);
    }
}

namespace Shared.Common.Utilities.Interfaces
{
    public interface IEnumHelper
    {
        /// <summary>
        /// Returns false and sets result to defaultValue when parsing fails, passing the cause back
        /// through exception; the out overload discards that cause.
        /// </summary>
        bool ConvertToEnum<T>(string value, T defaultValue, ref T result, ref Exception exception);
        bool ConvertToEnum<T>(string value, T defaultValue, out T result);
    }

    public interface IDateTimeProvider
    {
        DateTime GetDateTime();
    }

    public interface IDateTimeConverter
    {
        /// <summary>
        /// In the shown DateTimeConverter this converts between DateTime and seconds since the Unix
        /// epoch, the scale DelayHelper and OSAgeHelper rely on.
        /// </summary>
        DateTime GetDateTime(double totalSeconds);
        double GetTotalSeconds(DateTime dateTime);
    }

    public interface IRegistryHelper
    {
        void SetValue(string keyPath, string valueName, object value);
        bool CheckRegistryExistence(string keyPath);
        /// <summary>
        /// Returns null when the key or value is missing, a case DelayHelper treats as having no
        /// timestamp.
        /// </summary>
        object GetValue(string keyPath, string valueName);
    }

    public interface IExtensionScanner
    {
        bool IsExtensionInstalled(string extensionId, bool allProfiles);
    }

    public interface IProcessHelper
    {
        bool IsProcessRunning(string name);
    }

    public interface IHardwareHelper
    {
        /// <summary>
        /// Both results are in whole megabytes in the shown HardwareHelper.
        /// </summary>
        long GetFreeDiskSpaceInWindowDrive();
        long GetTotalPhysicalMemory();
    }

    public interface IAntivirusHelper
    {
        List<AntiVirusData> GetAntiViruses();
    }

    public interface IRandomHelper
    {
        void Initialize();
        /// <summary>
        /// Returns a value from 0 up to maxValue - 1, following System.Random.
        /// </summary>
        int Next(int maxValue);
    }

    public interface IDelayHelper
    {
        bool IsSatisfy(List<ClientFiltersDelay> delays);
        /// <summary>
        /// Both return -1 when the registry value is absent.
        /// </summary>
        double GetTimeStampFromRegistry(string registryPath);
        double GetLastTimeOfferShown(string registryName);
    }

    public interface IOfferActionHelper
    {
        bool ExecuteAction(OfferActionBase action, string eventType, string offerId);
        bool IsSatisfy(List<OfferActionBase> actions, string offerId);
        bool IsSatisfy(OfferActionBase action, string offerId);
    }
}
