using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using BelvoVik.Tac.ClientServices.Mac.Core;
using Xunit;

namespace BelvoVik.Tac.Client.Tests
{
	/// <summary>
	/// The post-install step's client certificate and app removal.
	/// </summary>
	public class InstallTests
	{
		public InstallTests()
		{
			TestEnvironment.Ensure();
		}

		[Fact]
		public void InstallersClientCertificateOpensWithTheSystemIdPassword()
		{
			var certificate = new X509Certificate2(File.ReadAllBytes(TestEnvironment.CertificatePath), "TAC" + TestEnvironment.SystemId.Substring(0, 7));

			Assert.True(certificate.HasPrivateKey);
			Assert.Equal("CN=TAC-CS:" + TestEnvironment.SystemId, certificate.Subject);
			Assert.Equal(Convert.ToBase64String(certificate.RawData), TestEnvironment.ClientCertificatePublicKey);
		}

		[Fact]
		public void InstallStepsReadAChildsWholeOutput()
		{
			var run = Task.Run(() => Installer.RunProcessWithOutputRedirect("/bin/sh", "-c", "yes x | head -c 200000"));

			Assert.True(run.Wait(TimeSpan.FromSeconds(20)));
			Assert.Equal(200000, run.Result.Length);
		}

		[Fact]
		public void AppRemoveLogsTheRemovalAndExits()
		{
			var log = "/tmp/BelvoVik_TCS-4.log";
			File.Delete(log);
			Assert.Equal(0, TestEnvironment.RunProgram("4"));

			Assert.Contains("App remove detected", File.ReadAllText(log));
		}
	}
}
