/*
 * Batch result whose ResultSet maps each child command name to that child's result, starting empty
 * with initial capacity five.
 */
namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    using System.Collections.Generic;

    public class CommandsBatchResult : MessageCommandResult
    {
        public CommandsBatchResult()
            : base()
        {
            this.ResultSet = new Dictionary<string, ICommandResult>(5);
        }

        public Dictionary<string, ICommandResult> ResultSet { get; private set; }
    }
}
