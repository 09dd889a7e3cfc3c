/*
 * Parameters for a batch run: a map from child command name to that child's parameters JSON, plus
 * a flag for tolerating failures.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    using System.Collections.Generic;

    public class CommandsBatchParameters : ICommandParameters
    {
        public bool IgnoreFailures { get; set; }

        /// <summary>
        /// Dictionary keys are unique, so a batch can name each command at most once.
        /// </summary>
        public Dictionary<string, string> CommandContexts { get; set; }

        public bool AreValid()
        {
            // Valid only when the map exists and holds at least one entry; the site address
            // overload ignores its argument.
            return (this.CommandContexts != null && this.CommandContexts.Count > 0);
        }

        public bool AreValid(string siteAddress)
        {
            return this.AreValid();
        }
    }
}
