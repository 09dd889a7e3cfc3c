namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    /// <summary>
    /// Wraps one network list manager network.
    /// </summary>
    internal class Network
    {
        private readonly INetwork _network;

        internal Network(INetwork network)
        {
            _network = network;
        }
    }
}
