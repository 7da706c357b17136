/*
 * Implements the shared utilities: a timestamped text logger, exception logging, Json.NET
 * wrappers, a per-process install id, enum parsing, a UTC clock and Unix-seconds conversion, and
 * registry access by hive-prefixed path. It also provides probes for browser extensions,
 * processes, disk and memory, the default browser, OS age and bitness, plus an HTTP fetch.
 * RegistryHelper is the common back end: DelayHelper, BrowserHelper and OSAgeHelper read through
 * IRegistryHelper, and GetRoot maps the hive name at the start of each path to a root key.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Microsoft.VisualBasic.Devices;
using Microsoft.Win32;
using Newtonsoft.Json;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;
using Shared.DataContracts.LowLevelComponents.Interfaces;
using Shared.DataContracts.LowLevelComponents.Models;

namespace Shared.Common.Utilities.Logging
{
    public class LogWriter : ILogWriter
    {
        private readonly TextWriter _writer;

        public LogWriter(TextWriter writer)
        {
            _writer = writer;
        }

        public void Info(string message)
        {
            Write("INFO", message);
        }

        /// <summary>
        /// string.Format throws FormatException when format refers to more arguments than args
        /// supplies.
        /// </summary>
        public void InfoFormat(string format, params object[] args)
        {
            Write("INFO", string.Format(format, args));
        }

        public void Warning(string message)
        {
            Write("WARN", message);
        }

        public void Error(string message)
        {
            Write("ERROR", message);
        }

        public void Error(Exception exception)
        {
            Write("ERROR", exception.ToString());
        }

        public void ErrorFormat(string format, params object[] args)
        {
            Write("ERROR", string.Format(format, args));
        }

        /// <summary>
        /// Locking on the writer keeps lines from several threads from interleaving. Flushing after
        /// each line keeps the output current if the process stops. Timestamps are local time with
        /// milliseconds.
        /// </summary>
        private void Write(string level, string message)
        {
            lock (_writer)
            {
                _writer.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}", DateTime.Now, level, message);
                _writer.Flush();
            }
        }
    }
}

namespace Shared.Common.Exceptions
{
    public class ExceptionHandler : IExceptionHandler
    {
        private readonly ILogWriter _logWriter;

        public ExceptionHandler(ILogWriter logWriter)
        {
            _logWriter = logWriter;
        }

        public string GetExceptionDetails(Exception exception)
        {
            return exception.ToString();
        }

        /// <summary>
        /// Logs the full ToString text, which includes the stack trace and any inner exceptions.
        /// </summary>
        public void HandleException(Exception exception)
        {
            _logWriter.Error(GetExceptionDetails(exception));
        }
    }
}

namespace Shared.Common.Utilities.JsonComponent
{
    public static class SimpleJson
    {
        public static string SerializeDynamic(object value)
        {
            return JsonConvert.SerializeObject(value);
        }

        public static T DeserializeObject<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}

namespace Shared.Common.Utilities
{
    public class InstallIdCreator
    {
        /// <summary>
        /// There is one instance per process, so every caller in a process sees the same GUID and a
        /// new process gets a new one.
        /// </summary>
        public static InstallIdCreator Instance { get; } = new InstallIdCreator();

        public string InstallId { get; } = Guid.NewGuid().ToString();
    }

    public class EnumHelper : IEnumHelper
    {
        public bool ConvertToEnum<T>(string value, T defaultValue, ref T result, ref Exception exception)
        {
            try
            {
                // Enum.Parse ignores case and also accepts numeric text, so "greater", "GREATER"
                // and "2" all give ClientFiltersDelayOperatorEnum.Greater. Unknown names and null
                // end in the catch.
                result = (T)Enum.Parse(typeof(T), value, true);
                return true;
            }
            catch (Exception e)
            {
                result = defaultValue;
                exception = e;
                return false;
            }
        }

        public bool ConvertToEnum<T>(string value, T defaultValue, out T result)
        {
            Exception exception = null;
            // The out parameter must be assigned before it can be passed by ref to the other
            // overload.
            result = defaultValue;
            return ConvertToEnum(value, defaultValue, ref result, ref exception);
        }
    }

    public class DateTimeProvider : IDateTimeProvider
    {
        public DateTime GetDateTime()
        {
            return DateTime.UtcNow;
        }
    }

    public class DateTimeConverter : IDateTimeConverter
    {
        /// <summary>
        /// Values are seconds from the Unix epoch in UTC, so 86400 maps to one day after the epoch.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public DateTime GetDateTime(double totalSeconds)
        {
            return Epoch.AddSeconds(totalSeconds);
        }

        public double GetTotalSeconds(DateTime dateTime)
        {
            // ToUniversalTime treats a value of Unspecified kind as local time, so callers should
            // pass UTC or Local values.
            return (dateTime.ToUniversalTime() - Epoch).TotalSeconds;
        }
    }

    public class RegistryHelper : IRegistryHelper
    {
        public void SetValue(string keyPath, string valueName, object value)
        {
            string subKey;
            using (var key = GetRoot(keyPath, out subKey).CreateSubKey(subKey))
            {
                // Values are written as invariant strings, so a double 1.5 is stored as "1.5" and
                // read back as text.
                key.SetValue(valueName, Convert.ToString(value, CultureInfo.InvariantCulture));
            }
        }

        public bool CheckRegistryExistence(string keyPath)
        {
            using (var key = OpenKey(keyPath))
            {
                return key != null;
            }
        }

        public object GetValue(string keyPath, string valueName)
        {
            using (var key = OpenKey(keyPath))
            {
                return key?.GetValue(valueName);
            }
        }

        private static RegistryKey OpenKey(string keyPath)
        {
            string subKey;
            return GetRoot(keyPath, out subKey)?.OpenSubKey(subKey);
        }

        private static RegistryKey GetRoot(string keyPath, out string subKey)
        {
            // Splits at the first backslash only, so "HKLM\Software\X" gives root HKLM and subKey
            // "Software\X". An unrecognised hive returns null, which makes GetValue return null
            // and CheckRegistryExistence return false.
            var parts = keyPath.Split(new[] { '\\' }, 2);
            subKey = parts.Length > 1 ? parts[1] : string.Empty;
            switch (parts[0].ToUpperInvariant())
            {
                case "LOCALMACHINE":
                case "HKEY_LOCAL_MACHINE":
                case "HKLM":
                    return Registry.LocalMachine;
                case "CURRENTUSER":
                case "HKEY_CURRENT_USER":
                case "HKCU":
                    return Registry.CurrentUser;
            }
            return null;
        }
    }

    public class ExtensionScanner : IExtensionScanner
    {
        public bool IsExtensionInstalled(string extensionId, bool allProfiles)
        {
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Google", "Chrome", "User Data");
            // Without allProfiles, or when the user-data folder is missing, only the Default
            // profile is checked. With it, every subfolder of the user-data folder is treated as a
            // profile.
            var profiles = allProfiles && Directory.Exists(userData)
                ? Directory.GetDirectories(userData)
                : new[] { Path.Combine(userData, "Default") };
            return profiles.Any(profile => Directory.Exists(Path.Combine(profile, "Extensions", extensionId)));
        }
    }

    public class ProcessHelper : IProcessHelper
    {
        public bool IsProcessRunning(string name)
        {
            // GetProcessesByName expects a name without its extension, so "Notepad.EXE" is trimmed
            // to "Notepad".
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - 4);
            }
            return Process.GetProcessesByName(name).Length > 0;
        }
    }

    public class HardwareHelper : IHardwareHelper
    {
        public long GetFreeDiskSpaceInWindowDrive()
        {
            var root = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
            // Integer division by 1024 twice gives whole megabytes, so 5,368,709,120 bytes becomes
            // 5120. The drive measured is the one holding the common application data folder.
            return new DriveInfo(root).AvailableFreeSpace / 1024 / 1024;
        }

        public long GetTotalPhysicalMemory()
        {
            return (long)(new ComputerInfo().TotalPhysicalMemory / 1024 / 1024);
        }
    }

    public class RandomHelper : IRandomHelper
    {
        private Random _random = new Random();

        public void Initialize()
        {
            // Replaces the generator with a newly seeded one.
            _random = new Random();
        }

        public int Next(int maxValue)
        {
            // The result runs from 0 to maxValue - 1; a negative maxValue throws
            // ArgumentOutOfRangeException.
            return _random.Next(maxValue);
        }
    }

    public class BrowserHelper : IBrowserHelper
    {
        private readonly IRegistryHelper _registryHelper;

        public BrowserHelper(IRegistryHelper registryHelper)
        {
            _registryHelper = registryHelper;
        }

        public BrowserData GetBrowserData()
        {
            var progId = _registryHelper.GetValue(@"HKCU\Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice", "ProgId") as string ?? string.Empty;
            // Picks the first family in the listed order whose name appears in the ProgId,
            // ignoring case: "ChromeHTML" gives "Chrome" and "MSEdgeHTM" gives "Edge". No match,
            // or no value, gives "Unknown".
            var family = new[] { "Chrome", "Firefox", "Edge", "IE" }.FirstOrDefault(f => progId.IndexOf(f, StringComparison.OrdinalIgnoreCase) >= 0);
            return new BrowserData { CurrentHostBrowser = new HostBrowser { Family = family ?? "Unknown" } };
        }
    }

    public class OSAgeHelper : IOSAgeHelper
    {
        private readonly IRegistryHelper _registryHelper;
        private readonly IDateTimeProvider _dateTimeProvider;
        private readonly IDateTimeConverter _dateTimeConverter;

        public OSAgeHelper(IRegistryHelper registryHelper, IDateTimeProvider dateTimeProvider, IDateTimeConverter dateTimeConverter)
        {
            _registryHelper = registryHelper;
            _dateTimeProvider = dateTimeProvider;
            _dateTimeConverter = dateTimeConverter;
        }

        public int GetOSAge()
        {
            // InstallDate is read as seconds since the Unix epoch through DateTimeConverter; a
            // missing value gives an age of 0.
            var installDate = _registryHelper.GetValue(@"HKLM\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "InstallDate");
            if (installDate == null)
            {
                return 0;
            }
            var installed = _dateTimeConverter.GetDateTime(Convert.ToDouble(installDate, CultureInfo.InvariantCulture));
            // Days truncates, so 30 days and 20 hours gives 30.
            return (_dateTimeProvider.GetDateTime() - installed).Days;
        }
    }

    public class OSArchitectureHelper : IOSArchitectureHelper
    {
        public string GetOSArchitecture()
        {
            // Reports the operating system's bitness rather than the process's, so a 32-bit
            // process on 64-bit Windows still gets "x64".
            return Environment.Is64BitOperatingSystem ? "x64" : "x86";
        }
    }

    public class WebRequestHelper : IWebRequestHelper
    {
        public string GetResponse(string url)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                // Decodes the body as UTF-8; network and HTTP errors propagate as WebException.
                return client.DownloadString(url);
            }
        }
    }
}
