// Stand-in for the IXVEVO Support Framework's ProcessEx namespace, which BeldaVo imports but does
// not use. A namespace reaches another assembly only through a type, hence the empty class.
namespace IXVEVO.SupportFramework.ProcessEx
{
    internal static class ProcessEx
    {
    }
}
