/*
 * Lets an untyped sequence be enumerated as Network objects, creating a new Network around each
 * item lazily on every pass rather than building a list up front.
 */
using System.Collections;
using System.Collections.Generic;

namespace BelvoVik.Tac.ClientServices.Core.Commands.Helpers
{
    internal class NetworkCollection : IEnumerable<Network>
    {
        private IEnumerable networkEnumerable;

        internal NetworkCollection(IEnumerable networkEnumerable)
        {
            this.networkEnumerable = networkEnumerable;
        }

        public IEnumerator<Network> GetEnumerator()
        {
            // foreach casts each item to INetwork, so an item of another type throws
            // InvalidCastException during enumeration, not at construction.
            foreach (INetwork network in networkEnumerable)
            {
                yield return new Network(network);
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            foreach (INetwork network in networkEnumerable)
            {
                yield return new Network(network);
            }
        }
    }
}
