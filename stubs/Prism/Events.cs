// Stand-in for Prism's event aggregator (Prism is not served here). The module only hands it on to
// the platform's settings tab base class, so it has no members.
namespace Prism.Events;

public interface IEventAggregator
{
}

public class EventAggregator : IEventAggregator
{
}
