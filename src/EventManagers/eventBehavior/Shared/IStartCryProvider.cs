/*
 * Contract exposing a single language key string for a start cry.
 */
namespace lanlara.src.EventManagers.eventBehavior.Shared
{
    public interface IStartCryProvider
    {
        string StartCryLangKey { get; }
    }
}
