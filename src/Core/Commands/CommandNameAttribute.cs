/*
 * Marks a class as a command that CommandInterpreter discovers by name. It also carries two flags
 * that decide whether the command's parameters must arrive encrypted and whether its response is
 * encrypted. Both flags default to true.
 */
using System;

namespace BelvoVik.Tac.ClientServices.Core.Commands {
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    [System.Diagnostics.CodeAnalysis.SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
    sealed class CommandNameAttribute : Attribute {
        public CommandNameAttribute(string nameOfCommand)
        {
            CommandName = nameOfCommand;
            RequireResponseEncryption = true;
            RequireParametersEncryption = true;
        }

        /// <summary>
        /// Lets a command opt out of response encryption while parameter encryption stays required;
        /// named arguments can still set either flag.
        /// </summary>
        public CommandNameAttribute(string nameOfCommand, bool requireResponseEncryption)
        {
            CommandName = nameOfCommand;
            RequireResponseEncryption = requireResponseEncryption;
            RequireParametersEncryption = true;
        }

        public bool RequireResponseEncryption { get; set; }

        public bool RequireParametersEncryption { get; set; }

        public string CommandName {
            get; private set;
        }
    }
}
