/*
 * Declares ErrorCondition, naming adapter and device-discovery failure states.
 */
namespace BranoTec
{
    class Errors
    {
    }

    public enum ErrorCondition
    {
        None,
        NoAdapter,
        AdapterError,
        NoDevices
    }
}
