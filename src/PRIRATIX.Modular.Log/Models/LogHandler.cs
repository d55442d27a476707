/*
 * Delegate type for callbacks that receive a single LogInfo entry.
 */
namespace PRIRATIX.Modular.Log
{
    public delegate void LogHandler(LogInfo info);
}
