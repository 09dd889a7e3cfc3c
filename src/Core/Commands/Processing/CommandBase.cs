namespace BelvoVik.Tac.ClientServices.Core.Commands.Processing
{
    using Newtonsoft.Json;

    /// <summary>
    /// Base implementation for all commands.
    /// </summary>
    /// <typeparam name="TParams">The parameter type that is used in the command.</typeparam>
    /// <typeparam name="TResult">The result type that is returned by the command.</typeparam>
    public abstract class CommandBase<TParams, TResult> : ICommand<TParams, TResult> where TParams : ICommandParameters where TResult : ICommandResult, new()
    {
        /// <summary>
        /// Every command starts as NotStarted with its own monitor; Result stays default until a
        /// subclass sets it in Run.
        /// </summary>
        public CommandBase()
        {
            Monitor = new CommandMonitor("EngineEventSource");
            State = CommandState.NotStarted;
        }

        /// <summary>
        /// Gets the command state. Only available after command run.
        /// </summary>
        public virtual CommandState State { get; protected set; }

        /// <summary>
        /// Gets the result of the command. Only available after command run.
        /// </summary>
        public virtual TResult Result { get; protected set; }

        /// <summary>
        /// Creates the result instance to be used inside the command. Always use this method to create new result instance for the command.
        /// </summary>
        /// <returns>Returns a result object</returns>
        public virtual TResult CreateResult()
        {
            // Relies on the new() constraint on TResult, so every result type needs a public
            // parameterless constructor.
            return new TResult();
        }

        /// <summary>
        /// Gets the monitor object used for logging, network communication and other pertinent data frames.
        /// </summary>
        public virtual IMonitor Monitor { get; protected set; }

        /// <summary>
        /// Gets or sets the parameters defined as part of the command.
        /// </summary>
        public virtual TParams Parameters { get; set; }

        /// <summary>
        /// Deserializes the JSON string into the parameters instance.
        /// </summary>
        /// <param name="jsonString">The JSON string that represents the parameters instance.</param>
        public virtual void ReadParameters(string jsonString)
        {
            // Null or empty JSON leaves Parameters unchanged, so a previously assigned value
            // survives; malformed JSON throws from JsonConvert.
            if (!string.IsNullOrEmpty(jsonString))
            {
                this.Parameters = JsonConvert.DeserializeObject<TParams>(jsonString);
            }
        }

        /// <summary>
        /// Executes the command logic.
        /// </summary>
        /// <param name="context">The command context that is set for the command.</param>
        public abstract void Run(CommandContext context);
    }
}
