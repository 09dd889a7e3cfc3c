/*
 * Turns incoming command requests into command objects, runs them and maps each outcome to an
 * HTTP-style CommandResponse. The static constructor scans the executing assembly for types
 * carrying CommandNameAttribute. BuildCommand uses that table to create a command, decrypt its
 * JSON parameters when needed and validate them. Execute runs the command, keeps it in
 * RunningCommands while it runs and builds the response from the command's final State. ShutDown
 * sets a flag that makes SelectCommand refuse new commands, then waits for RunningCommands to
 * drain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using BelvoVik.Tac.ClientServices.Shared;
using BelvoVik.Tac.ClientServices.Core.Utils;
using BelvoVik.Tac.ClientServices.Core.Validation;

namespace BelvoVik.Tac.ClientServices.Core.Commands {
    class CommandInterpreter
    {
        /// <summary>
        /// Time of the last decryption failure of any kind, used to throttle error logging;
        /// MinValue makes the first SecurityException always get logged.
        /// </summary>
        private static DateTime _lastDecryptionError = DateTime.MinValue;

        /// <summary>
        /// Monitor is created first so it exists before anything else can log; RunningCommands is
        /// created with room for five entries but can grow.
        /// </summary>
        static CommandInterpreter() {
            Monitor = new CommandMonitor("EngineEventSource");
            InitializeCommands();
            RunningCommands = new List<ICommand<ICommandParameters, ICommandResult>>(5);
        }

        public static bool ShutdownIsInProgress { get; private set; }

        /// <summary>
        /// Both lookup tables are keyed case-insensitively, so "Ping" and "ping" select the same
        /// command.
        /// </summary>
        public static Dictionary<string, Type> Commands { get; private set; }

        public static Dictionary<string, CommandNameAttribute> CommandAttributes { get; private set; }

        public static IMonitor Monitor { get; private set; }

        public static IList<ICommand<ICommandParameters, ICommandResult>> RunningCommands { get; private set; }

        public static event Action RebootKernelRequested;

        /// <summary>
        /// Only attributes declared directly on a type are read, and only the first
        /// CommandNameAttribute counts. Dictionary.Add throws on a duplicate key, so two types with
        /// the same command name, ignoring case, make the static constructor fail.
        /// </summary>
        private static void InitializeCommands() {
            var allTypes = Assembly.GetExecutingAssembly().GetTypes();
            Commands = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
            CommandAttributes = new Dictionary<string, CommandNameAttribute>(StringComparer.OrdinalIgnoreCase);
            foreach (Type type in allTypes) {
                var commandAttributes = type.GetCustomAttributes(typeof(CommandNameAttribute), false);
                if (commandAttributes.Length > 0) {
                    var commandNameAttribute = commandAttributes[0] as CommandNameAttribute;
                    Commands.Add(commandNameAttribute.CommandName, type);
                    CommandAttributes.Add(commandNameAttribute.CommandName, commandNameAttribute);
                }
            }
        }

        /// <summary>
        /// Lists each running command as a three-digit position, its type name and its state, e.g.
        /// "001, Name: X, State: Y"; the lock keeps Execute from changing the list mid-enumeration.
        /// </summary>
        private static string DumpRunningCommands() {
            var sb = new StringBuilder(10);
            int counter = 0;
            lock (RunningCommands) {
                foreach (var runningCommand in RunningCommands) {
                    ++counter;
                    sb.AppendLine(string.Format("{2:000}, Name: {0}, State: {1}", 
                        runningCommand.GetType().Name, runningCommand.State, counter));
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Polls up to 100 times with 200 ms sleeps, about 20 seconds in all, then logs what is
        /// still running and returns anyway.
        /// </summary>
        public static void ShutDown() {
            Monitor.Warning("Shutting down the CommandInterpreter...");
            int currentTry = 0;

            //Do not start new commands from this point on
            ShutdownIsInProgress = true;
            if (RunningCommands.Count > 0)
            {
                Monitor.Info("Awaiting running commands to complete...");
                while (RunningCommands.Count > 0)
                {
                    if (currentTry == 100)
                    {
                        Monitor.Info("Unable to shutdown CommandInterpreter gracefully. Timeout expired. Running commands list:\n{0}", DumpRunningCommands());
                        break;
                    }
                    else
                    {
                        ++currentTry;
                        Thread.Sleep(200);
                    }
                }
            }
            Monitor.Debug("CommandInterpreter shutdown.");
        }

        public static ICommand<ICommandParameters, ICommandResult> SelectCommand(string commandName) {
            return SelectCommand<ICommandParameters, ICommandResult>(commandName);
        }

        /// <summary>
        /// Returns null while shutting down, for an unknown name, or when the type does not
        /// implement ICommand&lt;TParams, TResult&gt;. The registered type needs a public
        /// parameterless constructor, because it is created with no arguments.
        /// </summary>
        public static ICommand<TParams, TResult> SelectCommand<TParams, TResult>(string commandName)
            where TParams : ICommandParameters
            where TResult : ICommandResult {
            ICommand<TParams, TResult> command = null;

            if (ShutdownIsInProgress) {
                return null;
            }

            Type commandType;
            if (Commands.TryGetValue(commandName, out commandType)) {
                command = commandType.GetConstructor(Type.EmptyTypes)
                    .Invoke(null) as ICommand<TParams, TResult>;
            }

            return command;
        }

        /// <summary>
        /// Unknown command names default to encrypting the response; known ones follow their
        /// attribute.
        /// </summary>
        public static bool ShouldEncryptCommandResponse(string commandName)
        {
            CommandNameAttribute commandAttribute;
            return (!CommandAttributes.TryGetValue(commandName, out commandAttribute) || commandAttribute.RequireResponseEncryption);
        }

        /// <summary>
        /// Unknown command names never require encrypted parameters; known ones follow their
        /// attribute.
        /// </summary>
        public static bool RequireEncryptedCommandParameters(string commandName) {
            CommandNameAttribute commandAttribute;
            return (CommandAttributes.TryGetValue(commandName, out commandAttribute) && commandAttribute.RequireParametersEncryption);
        }

        /// <summary>
        /// Creates the command based on the details received from the core and populates it's necessary parameters.
        /// </summary>
        /// <returns>The <see cref="ICommand"/> ready for execution.</returns>
        public static ICommand<ICommandParameters, ICommandResult> BuildCommand(CommandContext context) {
            // Returns null for an unknown command or during shutdown, and BuildCommand passes that
            // null on to its caller.
            var command = SelectCommand(context.CommandName);
            var encryptionWasUsed = false;
            if (command == null) {
                // This command is not supported by this version of engine.
                Monitor.Warning("Unrecognized command was encountered: {0}", context.CommandName);
                return null;
            }

            if (command.Monitor != null) {
                command.Monitor.RequestId = context.RequestId;
            }

            
            if (string.IsNullOrEmpty(context.ParametersJson)) {
                // Some commands don't have parameters. In that case, just send back the default command instance.
                Monitor.Debug("No parameters received.");
            } else {
                Monitor.Debug("Loading parameters...");
                try {
                    var jsonToParse = context.ParametersJson;
                    // Decryption is tried only when a site host is known and the JSON contains the
                    // text {"EncryptedData, matched ignoring case. If decryption fails,
                    // jsonToParse becomes null and encryptionWasUsed stays false.
                    if (!string.IsNullOrEmpty(jsonToParse) && !string.IsNullOrEmpty(context.SiteHost) && 
                        jsonToParse.IndexOf("{\"EncryptedData", StringComparison.OrdinalIgnoreCase) > -1) {
                        jsonToParse = DecryptCommandParameters(context);
                        if (!string.IsNullOrEmpty(jsonToParse))
                        {
                            encryptionWasUsed = true;
                        }
                    }

                    if (RequireEncryptedCommandParameters(context.CommandName) && !encryptionWasUsed)
                    {
                        Monitor.Debug("Command requires parameters encryption, but it was not detected.");
                        return null;
                    }

                    // Only after parameters are loaded can they be validated: first on their own,
                    // then against the site host the request came for.
                    command.ReadParameters(jsonToParse);

                    if (command.Parameters != null) {
                        // First, check parameters themselves
                        if (!command.Parameters.AreValid()) {
                            // Duplicate to be able to filter them in monitoring system.
                            Monitor.Info("Command parameters are not valid. Type: " + command.Parameters.GetType().FullName + ".");
                            return null;
                        }

                        // Then, check parameters for a host we are running on
                        if (!command.Parameters.AreValid(context.SiteHost)) {
                            Monitor.Info("Command parameters are not valid for host: \"" + context.SiteHost + "\". Type: " + command.Parameters.GetType().FullName + ".");
                            return null;
                        }
                    }
                } catch (JsonReaderException jderror) {
                    Monitor.Debug("Unable to parse parameters.");
                    Monitor.Debug("Failed to read JSON parameters with the following exception:\n{0}", jderror.ToString());
                    return null;
                } catch (JsonSerializationException jserror) {
                    Monitor.Debug("Unable to deserialize parameters.");
                    Monitor.Debug("Failed to deserialize the JSON structure with the following exception:\n{0}", jserror.ToString());
                    return null;
                } catch (Exception ex) {
                    Monitor.Debug("Unable to process parameters.\n" + ex);
                    return null;
                }
            }

            // This check also covers requests with empty ParametersJson, which skip the block
            // above, so a command that requires encrypted parameters is never built without them.
            if (RequireEncryptedCommandParameters(context.CommandName) && !encryptionWasUsed)
            {
                Monitor.Debug("Command requires parameters encryption, but it was not detected.");
                return null;
            }

            return command;
        }

        /// <summary>
        /// Expects a JSON object with an EncryptedData string and decrypts it with the site entry
        /// looked up by the request's SiteHost. Returns null when the key is absent or decryption
        /// throws. A JSON parse error from the first line is not caught here and reaches
        /// BuildCommand's handlers.
        /// </summary>
        private static string DecryptCommandParameters(CommandContext context)
        {
            var tmpParams = JsonConvert.DeserializeObject<Dictionary<string, object>>(context.ParametersJson);
            if (tmpParams != null && tmpParams.ContainsKey("EncryptedData"))
            {
                try
                {
                    return CommandEncryptionHelper.Decrypt((string)tmpParams["EncryptedData"], SiteDataManager.GetSiteEntryByAddress(context.SiteHost));
                }
                catch (SecurityException error)
                {
                    // The timestamp is updated on every failure, so the error is logged only after
                    // a 30-second quiet spell. For example, failures at 0 s, 10 s and 35 s log
                    // only the first, because 35 s is just 25 s after the 10 s failure. A
                    // non-security failure also resets the timer.
                    if (DateTime.UtcNow.Subtract(_lastDecryptionError).TotalSeconds > 30)
                    {
                        Monitor.Error("Unable to decrypt command parameters. Time check. Error: " + error);
                    }
                    _lastDecryptionError = DateTime.UtcNow;
                }
                catch (Exception error)
                {
                    _lastDecryptionError = DateTime.UtcNow;
                    Monitor.Debug("Unable to decrypt command parameters. Error: " + error);
                }
            }
            return null;
        }

        public static CommandResponse Execute(ICommand<ICommandParameters, ICommandResult> command, CommandContext context) {
            CommandResponse response = null;

            if (command == null) {
                Monitor.Error("Unable to execute non-initialized command. The Command parameter is null.");
                response = CommandResponse.NotFound();
            } else {
                // Reads the name back from the type's CommandNameAttribute, which every type
                // created by SelectCommand carries because Commands is filled only from attributed
                // types.
                string commandName = ((CommandNameAttribute)command.GetType().GetCustomAttributes(false)
                    .FirstOrDefault(ca => ca.GetType().Equals(typeof(CommandNameAttribute)))).CommandName;

                Monitor.Debug("Beginning [{0}] command execution.", commandName);

                // Add current command to RunningCommands collection.
                lock (RunningCommands) {
                    RunningCommands.Add(command);
                }

                // Exceptions from Run are logged and swallowed; the response then depends only on
                // whatever State the command reached.
                try {
                    command.Run(context);
                    Monitor.Debug("[{0}] command ran to completion.", commandName);
                } catch (Exception ex) {
                    Monitor.Error("[{0}] command failed with the following exception:\n{1}", commandName, ex.ToString());
                }

                // Maps state to status: Completed gives 200 with the result JSON or an empty body;
                // CompletedWithErrors gives 206 with the result JSON, or the description "Partial
                // Content" when there is no result; Failed gives 500 with the result's message as
                // the description; anything else gives a generic 500.
                switch (command.State) {
                    case CommandState.Completed:
                        response = CommandResponse.Ok(command.Result == null ? string.Empty : command.Result.ToJsonString());
                        break;
                    case CommandState.CompletedWithErrors:
                        response = new CommandResponse();
                        response.StatusCode = HttpStatusCode.PartialContent;
                        if (command.Result == null) {
                            response.StatusDescription = "Partial Content";
                        } else {
                            response.Body = command.Result.ToJsonString();
                        }
                        break;
                    case CommandState.Failed:
                        response = new CommandResponse();
                        response.StatusCode = HttpStatusCode.InternalServerError;
                        response.StatusDescription = command.Result.Message;
                        break;
                    case CommandState.Unknown:
                    default:
                        response = CommandResponse.InternalServerError();
                        break;
                }

                // Remove current command from RunningCommands collection.
                lock (RunningCommands) {
                    RunningCommands.Remove(command);
                }
            }

            return response;
        }
    }
}
