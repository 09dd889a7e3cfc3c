using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    /// <summary>
    /// Network list manager network, as returned by INetworkConnection.GetNetwork().
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    internal interface INetwork
    {
    }
}
