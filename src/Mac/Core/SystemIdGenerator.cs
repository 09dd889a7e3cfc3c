/*
 * Gives the machine a stable ID derived from a random value stored in a shared file. GetSystemId
 * returns the hash at once when the file already has content. Otherwise it takes a machine-wide
 * named mutex, creates the file only if it is still missing or empty, and reads again.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using BelvoVik.Tac.ClientServices.Core;
using BelvoVik.Tac.ClientServices.Core.Utils;

namespace BelvoVik.Tac.ClientServices.Mac.Core
{
	static class SystemIdGenerator
	{
		// Do not change, will kill all storages.
		const string LockMutexId = "E2B843E5-B678-40B4-AC80-F8DC8A5F1F9B";

		// Do not change, will kill all storages.
		const string FilePath = "/Library/Application Support/BelvoVik/TCS/sid.dat";

		public static string GetSystemId()
		{
			// Get value without lock mutext.

			string systemIdValue = ReadSystemIdValue();
			if (string.IsNullOrEmpty(systemIdValue) == false)
			{
				return systemIdValue;
			}

			// Obtain mutext.

			using (Mutex mutex = new Mutex(false, "Global\\" + LockMutexId))
			{
				bool mutexObtained;

				try
				{
					// After 30 seconds without the mutex the write is skipped, and the final read
					// may return null.
					mutexObtained = mutex.WaitOne(30000, false);
				}
				catch (AbandonedMutexException)
				{
					mutexObtained = true;
				}

				if (mutexObtained)
				{
					try
					{
						string sid = null;

						if (File.Exists(FilePath))
						{
							sid = File.ReadAllText(FilePath);
						}

						// Checked again under the mutex so a value written by another caller in
						// the meantime is never replaced.
						if (string.IsNullOrEmpty(sid))
						{
							File.WriteAllText(FilePath, Guid.NewGuid().ToString("N"));
						}
					}
					finally
					{
						mutex.ReleaseMutex();
					}
				}
			}

			// Get value after lock.

			return ReadSystemIdValue();
		}

		/// <summary>
		/// Reads the system id value without lock.
		/// </summary>
		/// <returns>System Id or NullOrEmpty.</returns>
		private static string ReadSystemIdValue()
		{
			try
			{
				string sidRaw = File.ReadAllText(FilePath);

				if (string.IsNullOrEmpty(sidRaw) == false)
				{
					// The stored value is not returned as is: "TAC-CS-" plus the lowercased raw
					// text is hashed, and each hash byte becomes two uppercase hex digits. Any
					// read or hash failure, such as a missing file, yields null.
					string data = "TAC-CS-" + sidRaw.ToLower();

					using (SHA256 sha = new OwnSha256CryptoServiceProvider())
					{
						byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(data));
						StringBuilder sb = new StringBuilder(64);

						for (int i = 0; i < hash.Length; i++)
						{
							sb.Append(hash[i].ToString("X2"));
						}

						return sb.ToString();
					}
				}
			}
			catch (Exception)
			{
			}

			return null;
		}
	}
}
