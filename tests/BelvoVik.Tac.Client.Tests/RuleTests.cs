using System;
using System.Security;
using System.Text;
using BelvoVik.Tac.ClientServices.Core.Utils;
using BelvoVik.Tac.ClientServices.Core.Validation;
using Xunit;

namespace BelvoVik.Tac.Client.Tests
{
	/// <summary>
	/// The rules the core's jobs rest on: the signature's Ascii85, the refusal to decrypt for a
	/// site that isn't valid now, and the certificate chain check of stored sites.
	/// </summary>
	public class RuleTests
	{
		public RuleTests()
		{
			TestEnvironment.Ensure();
		}

		[Fact]
		public void Ascii85DecodesGroupsZerosShortGroupsAndDelimitersAndRejectsBadText()
		{
			Assert.Equal("Man sure", Encoding.ASCII.GetString(Ascii85.Decode("<~9jqo^F*2M7~>")));
			Assert.Equal(new byte[] { 0, 0, 0, 0, 77, 97, 110 }, Ascii85.Decode("z9jq\no"));
			Assert.Throws<FormatException>(() => Ascii85.Decode("9jqo^v"));
			Assert.Throws<FormatException>(() => Ascii85.Decode("9jqo^F"));
			Assert.Throws<FormatException>(() => Ascii85.Decode("uuuuu"));
		}

		[Fact]
		public void DecryptRefusesAnUnknownSiteAndOneApprovedOnlyForAnEarlierDay()
		{
			Assert.Throws<SecurityException>(() => CommandEncryptionHelper.Decrypt("", null));

			var site = new SiteEntry
			{
				Address = "http://127.0.0.1:1/",
				ApproveState = SiteApproveState.ApprovedToday,
				ApproveDateUtc = DateTime.UtcNow.AddDays(-1),
				Certificate = Convert.ToBase64String(TestEnvironment.Portal.SiteCertificate.RawData),
			};
			Assert.Throws<SecurityException>(() => CommandEncryptionHelper.Decrypt("", site));
		}

		[Fact]
		public void StoredSiteWhoseCertificateIsNotFromTheTacCaLoadsBlocked()
		{
			var trusted = TestEnvironment.NewOrigin();
			var foreign = TestEnvironment.NewOrigin();
			SiteDataManager.AddNewSite(trusted, SiteApproveState.ApprovedAlways, 0, Guid.NewGuid().ToString(),
				Convert.ToBase64String(TestEnvironment.Portal.SiteCertificate.RawData));
			SiteDataManager.AddNewSite(foreign, SiteApproveState.ApprovedAlways, 0, Guid.NewGuid().ToString(),
				TestEnvironment.ClientCertificatePublicKey);

			Assert.Equal(SiteApproveState.ApprovedAlways, SiteDataManager.GetSiteEntryByAddress(trusted).ApproveState);
			Assert.Equal(SiteApproveState.Blocked, SiteDataManager.GetSiteEntryByAddress(foreign).ApproveState);
		}
	}
}
