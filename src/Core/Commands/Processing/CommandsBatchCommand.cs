namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    #region References

    using System;
    using System.Collections.Generic;
    using Newtonsoft.Json;

    #endregion

    /// <summary>
    /// Runs a list of CommandContext instances in order of appearance if they are part of the list of supported commands.
    /// Results of all child commands are part of the result instance of the batch request.
    /// Any failures around child commands' execution are ignored only if IgnoreFailures
    /// is set to true (in parameters).
    /// </summary>
    [CommandName("CommandsBatch")]
    public class CommandsBatchCommand : ICommand<CommandsBatchParameters, CommandsBatchResult>
    {
        #region C'tor
        public CommandsBatchCommand()
        {
            Monitor = new CommandMonitor("EngineEventSource");
            State = CommandState.NotStarted;
        }

        #endregion

        #region Properties
        /// <summary>
        /// Gets the command state. Only available after command run.
        /// </summary>
        public CommandState State { get; private set; }

        /// <summary>
        /// Gets the result of the command. Only available after command run.
        /// </summary>
        public CommandsBatchResult Result { get; private set; }

        /// <summary>
        /// Creates the result instance to be used inside the command. Always use this method to create new result instance for the command.
        /// </summary>
        /// <returns></returns>
        public CommandsBatchResult CreateResult()
        {
            return new CommandsBatchResult();
        }

        /// <summary>
        /// Gets the monitor object used for logging, network communication and other pertinent data frames.
        /// </summary>
        public IMonitor Monitor { get; private set; }

        /// <summary>
        /// Gets or sets the parameters defined as part of the command.
        /// </summary>
        public CommandsBatchParameters Parameters { get; set; }

        #endregion

        /// <summary>
        /// Deserializes the JSON string into the parameters instance.
        /// </summary>
        /// <param name="jsonString">The JSON string that represents the parameters instance.</param>
        public void ReadParameters(string jsonString)
        {
            if (!string.IsNullOrEmpty(jsonString))
            {
                this.Parameters = JsonConvert.DeserializeObject<CommandsBatchParameters>(jsonString);
            }
        }

        /// <summary>
        /// Executes the command logic.
        /// </summary>
        /// <param name="context">The command context that is set for the command.</param>
        public void Run(CommandContext context)
        {
            // Result is created before validation so that even a rejected batch returns a Message.
            this.State = CommandState.Running;
            this.Result = CreateResult();

            // A null or empty CommandContexts map fails the batch before any child runs.
            if (this.Parameters == null || !Parameters.AreValid())
            {
                this.Monitor.Warning("Invalid or no parameters were received:\n{0}", JsonConvert.SerializeObject(this.Parameters));
                this.Result.Message = "Parameters are invalid.";
                this.State = CommandState.Failed;
                return;
            }

            int childCommandsFailures = 0;
            // Children run in dictionary enumeration order, which Dictionary does not guarantee to
            // match insertion order; keys are unique, so a command name runs at most once per
            // batch.
            foreach (KeyValuePair<string, string> commandRequest in Parameters.CommandContexts)
            {
                string commandName = commandRequest.Key;
                string commandParams = commandRequest.Value;

                // Each child gets its own context but shares the batch's RequestId.
                var cmdContext = new CommandContext()
                {
                    CommandName = commandName,
                    ParametersJson = commandParams,
                    RequestId = this.Monitor.RequestId
                };

                this.Monitor.Debug("Building child command: {0}", commandName);
                var command = CommandInterpreter.BuildCommand(cmdContext);
                // An unbuildable child counts as a failure and replaces any earlier Message text,
                // but it never stops the batch, even when IgnoreFailures is false.
                if (command == null)
                {
                    this.Result.Message = string.Format("Unable to build child command: {0}", commandName);
                    childCommandsFailures += 1;
                    continue;
                }

                try
                {
                    command.Run(cmdContext);
                    // A child that ends Failed without throwing counts as a throwing one.
                    if (command.State == CommandState.Failed)
                    {
                        throw new InvalidOperationException(string.Format("{0} command failed.", commandName));
                    }
                }
                catch (Exception ex)
                {
                    this.Monitor.Error("Failed to execute the {0} child command with the following exception:\n{1}", commandName, ex.ToString());
                    // Uses the child's own message when it had produced a Result before throwing.
                    string errorMessage = command.Result != null ? command.Result.Message : string.Format("{0} command failed.", commandName);
                    Result.Message += string.Format("{0}\n", errorMessage);
                    // Without IgnoreFailures, the first throwing child ends the batch as
                    // CompletedWithErrors, and break skips adding its Result to ResultSet.
                    if (!Parameters.IgnoreFailures)
                    {
                        Result.Message += string.Format("Batch failed on {0} child command execution.", commandName);
                        this.State = CommandState.CompletedWithErrors;
                        break; // Do not run further commands.
                    }
                    else
                    {
                        // Counted failures turn the final state into Error instead of Completed.
                        childCommandsFailures += 1;
                    }
                }

                // Results are keyed by command name; a child that leaves Result null is absent
                // from ResultSet.
                if (command.Result != null)
                {
                    this.Result.ResultSet[commandName] = command.Result;
                }
            }

            // Only a batch still Running is finalized here, because a break has already set
            // CompletedWithErrors. Example: three children with one unbuildable gives Error; all
            // three succeeding gives Completed.
            if (this.State == CommandState.Running)
            {
                this.State = (childCommandsFailures == 0) ? CommandState.Completed : CommandState.Error;
            }
        }
    }
}
