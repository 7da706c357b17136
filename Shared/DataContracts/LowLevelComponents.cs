/*
 * Declares the contracts for low-level helpers that report the host browser, the OS age as an int
 * and the OS architecture as text, and that fetch a URL's response as a string, plus the small
 * models the browser call returns. The interfaces fix only signatures; each implementation decides
 * where the values come from.
 */
using Shared.DataContracts.LowLevelComponents.Models;

namespace Shared.DataContracts.LowLevelComponents.Interfaces
{
    public interface IWebData<T>
    {
        T Data { get; set; }
    }

    public interface IBrowserHelper
    {
        BrowserData GetBrowserData();
    }

    public interface IOSAgeHelper
    {
        int GetOSAge();
    }

    public interface IOSArchitectureHelper
    {
        string GetOSArchitecture();
    }

    public interface IWebRequestHelper
    {
        string GetResponse(string url);
    }
}

namespace Shared.DataContracts.LowLevelComponents.Models
{
    using Shared.DataContracts.LowLevelComponents.Interfaces;

    public class WebData<T> : IWebData<T>
    {
        public T Data { get; set; }
    }

    public class BrowserData
    {
        public HostBrowser CurrentHostBrowser { get; set; }
    }

    public class HostBrowser
    {
        public string Family { get; set; }
    }
}
