/*
 * Converts service commands to and from JSON with DataContractJsonSerializer, reading from raw
 * bytes and writing to a UTF-8 string.
 */
using System.Runtime.Serialization.Json;
using System.IO;
using System.Text;

namespace BelvoVik.Tac.ClientServices.Mac.Shared.Services.Commands
{
	public static class CommandHelper
	{
		public static T LoadCommand<T>(byte[] rawCmd) where T : class, IServiceCommand
		{
			// Null or empty input returns null. Malformed JSON is not caught, so the serializer's
			// exception reaches the caller.
			if (rawCmd == null || rawCmd.Length == 0)
			{
				return null;
			}

			var serializer = new DataContractJsonSerializer(typeof(T));
			
			using (var memoryStream = new MemoryStream(rawCmd))
			{
				return serializer.ReadObject(memoryStream) as T;
			}
		}
		
		public static string SerializeCommand<T>(this T cmd) where T : class, IServiceCommand
		{
			if (cmd == null) { return null; }

			// Serializes with the runtime type rather than T, so a derived command's extra
			// properties are written too; a null command gives null.
			var serializer = new DataContractJsonSerializer(cmd.GetType());
			
			using (var memoryStream = new MemoryStream())
			{
				serializer.WriteObject(memoryStream, cmd);
				memoryStream.Flush();
				
				return Encoding.UTF8.GetString(memoryStream.ToArray());
			}
		}
	}
}
