/*
 * Returns the fixed id "{current}" for every caller.
 */
using System.Security.Principal;

namespace BelvoVik.Tac.ClientServices.Core.Validation
{
	internal static class UserManager
	{
		public static string GetCurrentUserUniqueId()
		{
            return "{current}";
		}
	}
}
