using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BelvoVik.Tac.ClientServices.Core.Utils
{
    /// <summary>
    /// Strong name validation.
    /// </summary>
    internal static class StrongNameValidator
    {
        // public key token for Microsoft's mscorlib assembly
        private static readonly byte[] MsClrToken = new byte[] { 183, 122, 92, 86, 25, 52, 224, 137 };
        // public key token for Microsoft's .NET Framework assemblies
        private static readonly byte[] MsFxToken = new byte[] { 176, 63, 95, 127, 17, 213, 10, 58 };

        // The "expected assemblies" are System.Core.dll (MS .NET FW), mscorlib.dll (MS CLR)
        // (These are all identified by MS's public key token)
        private static readonly List<byte[]> ListOfExpectedTokens;

        /// <summary>
        /// Listing a token here makes every assembly carrying it pass IsExpectedAssembly.
        /// </summary>
        static StrongNameValidator()
        {
            ListOfExpectedTokens = new List<byte[]>();
            ListOfExpectedTokens.Add(MsClrToken);
            ListOfExpectedTokens.Add(MsFxToken);
        }

        /// <summary>
        /// This API is in mscoree.dll, which loads only where that library exists.
        /// </summary>
        [DllImport("mscoree.dll", CharSet = CharSet.Unicode)]
        private static extern bool StrongNameSignatureVerificationEx(string wszFilePath, bool fForceVerification, ref bool pfWasVerified);

        /// <summary>
        /// Checks for assembly strong name signature validity, using the Strong Name API
        /// </summary>
        /// <param name="filePath">The full path of the assembly.</param>
        /// <returns>
        /// 	<c>true</c> if file strong name valid; otherwise, <c>false</c>.
        /// </returns>
        internal static bool IsValidStrongNameSignature(string filePath)
        {
            bool wasVerified = false;
            return StrongNameSignatureVerificationEx(filePath, true, ref wasVerified);
        }


        // checks whether the assembly has one of the expected tokens
        internal static bool IsExpectedAssembly(Assembly assembly)
        {
            foreach (byte[] expectedToken in ListOfExpectedTokens)
            {
                if (CheckToken(assembly, expectedToken))
                    return true;
            }

            return false;
        }

        // gets the Strong Name token from the Assembly, and compares against an expected token
        // returns true if the tokens match
        private static bool CheckToken(Assembly assembly, byte[] expectedToken)
        {
            if (assembly == null)
                throw new ArgumentNullException("assembly");
            if (expectedToken == null)
                throw new ArgumentNullException("expectedToken");

            // The token is 8 bytes for signed assemblies and empty or null for unsigned ones,
            // which the checks below reject.
            byte[] assemblyToken = assembly.GetName().GetPublicKeyToken();

            if (assemblyToken == null)
                return false;

            if (assemblyToken.Length != expectedToken.Length)
                return false;

            for (int i = 0; i < assemblyToken.Length; i++)
            {
                if (assemblyToken[i] != expectedToken[i])
                    return false;
            }

            return true;
        }
    }
}
