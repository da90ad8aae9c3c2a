/*
 * Contract for something that is started and later stopped.
 */
namespace Telemetry
{
    public interface IRunnable
    {
        void Start();

        void Stop();
    }
}
