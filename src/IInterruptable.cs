/*
 * Contract for reacting to an interrupt, such as a configuration change.
 */
namespace Telemetry
{
    public interface IInterruptable
    {
        void Interrupt();
    }
}
