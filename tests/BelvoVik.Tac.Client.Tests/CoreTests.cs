using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using BelvoVik.Tac.ClientServices.Core;
using BelvoVik.Tac.ClientServices.Core.Validation;
using BelvoVik.Tac.ClientServices.Shared;
using PortalStandIn;
using Xunit;

namespace BelvoVik.Tac.Client.Tests
{
	/// <summary>
	/// The client services core answering portal requests.
	/// </summary>
	public class CoreTests
	{
		private readonly string _origin = TestEnvironment.NewOrigin();

		public CoreTests()
		{
			TestEnvironment.Ensure();
			SiteDataManager.AddNewSite(_origin, SiteApproveState.ApprovedAlways, 0, Guid.NewGuid().ToString(),
				Convert.ToBase64String(TestEnvironment.Portal.SiteCertificate.RawData));
		}

		private static string Header(IHttpResponse response, string name)
		{
			return response.Headers.FirstOrDefault(h => h.Name == name)?.Value;
		}

		[Fact]
		public void HealthCheckFromApprovedPortalAnswersWithItsJson()
		{
			var response = TestEnvironment.Send("POST", _origin, "HealthCheck");

			Assert.False(response.Abort);
			Assert.Equal(200, response.StatusCode);
			Assert.Equal(_origin, Header(response, "Access-Control-Allow-Origin"));
			var json = Encoding.UTF8.GetString(response.Body);
			Assert.Contains("\"Status\":\"Running\"", json);
			Assert.Contains("\"ProductName\":\"BelvoVik TAC Client\"", json);
		}

		[Fact]
		public void OptionsPreflightGivesTheCorsHeaders()
		{
			var response = TestEnvironment.Send("OPTIONS", _origin, "CommandsBatch");

			Assert.False(response.Abort);
			Assert.Equal(200, response.StatusCode);
			Assert.Equal(_origin, Header(response, "Access-Control-Allow-Origin"));
			Assert.Equal("POST, OPTIONS", Header(response, "Access-Control-Allow-Methods"));
			Assert.Equal("1800", Header(response, "Access-Control-Max-Age"));
		}

		[Fact]
		public void BadSignatureBlockedPortalAndGetAreAborted()
		{
			var path = "/" + TestEnvironment.CoreVersionId + "/HealthCheck/";
			var forged = path + "?sig=" + Uri.EscapeDataString(Portal.Ascii85Encode(TestEnvironment.Portal.Sign(path + "x")));
			Assert.True(TestEnvironment.Send("POST", _origin, "HealthCheck", url: forged).Abort);
			var extended = TestEnvironment.Portal.SignedUrl(path).Replace("/?", "/x?");
			Assert.True(TestEnvironment.Send("POST", _origin, "HealthCheck", url: extended).Abort);

			var blocked = TestEnvironment.NewOrigin();
			SiteDataManager.AddNewSite(blocked, SiteApproveState.BlockedPermanently, 0, Guid.NewGuid().ToString(),
				Convert.ToBase64String(TestEnvironment.Portal.SiteCertificate.RawData));
			Assert.True(TestEnvironment.Send("POST", blocked, "HealthCheck").Abort);

			Assert.True(TestEnvironment.Send("GET", _origin, "HealthCheck").Abort);
		}

		[Fact]
		public void CommandsBatchWithEncryptedParametersGivesEncryptedResponse()
		{
			var parameters = Portal.EncryptParameters("{\"CommandContexts\":{\"HealthCheck\":\"\"}}",
				new X509Certificate2(Convert.FromBase64String(TestEnvironment.ClientCertificatePublicKey)));

			var response = TestEnvironment.Send("POST", _origin, "CommandsBatch", parameters);

			Assert.False(response.Abort);
			Assert.Equal(200, response.StatusCode);
			bool hashMatches;
			var json = TestEnvironment.Portal.DecryptResponse(Encoding.UTF8.GetString(response.Body), out hashMatches);
			Assert.True(hashMatches);
			Assert.Contains("\"ResultSet\":{\"HealthCheck\":{", json);
			Assert.Contains("\"Status\":\"Running\"", json);
		}

		[Fact]
		public void ResponseThatMustBeEncryptedIsNeverSentPlain()
		{
			Assert.Throws<InvalidOperationException>(() => BelvoVik.Tac.ClientServices.Core.Commands.CommandResponse.Ok("{}").WriteTo(new HttpResponse(), true, ""));
		}

		[Fact]
		public void CommandsBatchWithPlainParametersIsAborted()
		{
			var response = TestEnvironment.Send("POST", _origin, "CommandsBatch", "{\"CommandContexts\":{\"HealthCheck\":\"\"}}");

			Assert.True(response.Abort);
		}
	}
}
