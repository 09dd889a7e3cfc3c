using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using BelvoVik.Tac.ClientServices.Core.Utils;
using BelvoVik.Tac.ClientServices.Core.Validation;
using Xunit;

namespace BelvoVik.Tac.Client.Tests
{
	/// <summary>
	/// The rules the core's jobs rest on: the signature's Ascii85, the refusal to decrypt for a
	/// site that isn't valid now, the certificate chain check of stored sites and the sites file.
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

		[Fact]
		public void AddingASiteWritesOnlyTheCurrentUsersSites()
		{
			var certificate = Convert.ToBase64String(TestEnvironment.Portal.SiteCertificate.RawData);
			var others = TestEnvironment.NewOrigin() + "/";
			SiteDataManager.AddNewSite(TestEnvironment.NewOrigin(), SiteApproveState.ApprovedAlways, 0, Guid.NewGuid().ToString(), certificate);
			var file = Path.Combine(Environment.GetEnvironmentVariable("HOME"), "Library/Preferences/BelvoVik TAC/agt-settings.xml");
			var doc = new XmlDocument();
			doc.Load(file);
			var user = doc.SelectSingleNode("//root/users").AppendChild(doc.CreateElement("user"));
			user.InnerXml = "<id>other</id><sites><site><guid>" + Guid.NewGuid() + "</guid><address>" + others + "</address><approveDate>" +
				DateTime.UtcNow.ToString("O") + "</approveDate><approveState>5</approveState><approvePeriod>0</approvePeriod><cert>" + certificate +
				"</cert><certRecheck>" + DateTime.UtcNow.ToString("O") + "</certRecheck></site></sites>";
			doc.Save(file);

			SiteDataManager.AddNewSite(TestEnvironment.NewOrigin(), SiteApproveState.ApprovedAlways, 0, Guid.NewGuid().ToString(), certificate);

			doc.Load(file);
			var addresses = doc.SelectNodes("//root/users/user/sites/site/address").Cast<XmlNode>().Select(n => n.InnerText);
			Assert.Equal(1, addresses.Count(a => a == others));
			Assert.Equal(SiteApproveState.ApprovedAlways, SiteDataManager.GetSiteEntryByAddress(others).ApproveState);
		}

		[Fact]
		public void AddingASiteWhileALoaderWaitsForTheSitesFileDoesNotDeadlock()
		{
			var certificate = Convert.ToBase64String(TestEnvironment.Portal.SiteCertificate.RawData);
			var origin = TestEnvironment.NewOrigin();
			using (var fileLock = new Mutex(false, "Global\\6DF00D55-B267-42CB-B2A3-A4236E1F3A0A"))
			{
				fileLock.WaitOne();
				SiteDataManager.AddNewSite(TestEnvironment.NewOrigin(), SiteApproveState.ApprovedAlways, 0, Guid.NewGuid().ToString(), certificate);
				var loader = Task.Run(() => SiteDataManager.GetSiteEntryByAddress(origin));
				Thread.Sleep(500);

				var watch = Stopwatch.StartNew();
				SiteDataManager.AddNewSite(origin, SiteApproveState.ApprovedAlways, 0, Guid.NewGuid().ToString(), certificate);
				fileLock.ReleaseMutex();

				Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
				Assert.Equal(SiteApproveState.ApprovedAlways, loader.Result.ApproveState);
			}
		}
	}
}
