/*
 * Types of EcuBackgroundService's pool, component workspace and original-UI fields; nothing reads them yet.
 */
namespace T_prog.J2534
{
    internal sealed class PcmResidentPool
    {
    }

    internal sealed class PcmComponentWorkspace
    {
    }

    internal sealed class PcmOriginalUi
    {
    }
}
