/*
 * Groups the logging, event, registry, system, clock and time-conversion services into one holder
 * that can be passed as a single dependency. Every property is settable.
 */
using Shared.Common.Services;
using Shared.Common.Utilities.Interfaces;
using Shared.Common.Utilities.Logging;

namespace OfferServiceBLL.Interfaces
{
	public interface IServiceParam
    {
        ILogWriter LogWriter { get; set; }
        IEventService EventService { get; set; }
        IRegistryHelper RegistryHelper { get; set; }
        ISystemService SystemService { get; set; }
        IDateTimeProvider DateTimeProvider { get; set; }
        IDateTimeConverter DateTimeConverter { get; set; }
    }
}
