/*
 * Checks the evaluation period and licence-key messages. The trial start is set by writing the
 * WebPartZone stub's personalization file. Each line there is keyed by the page's app-relative
 * path, # and the part id, with a round-trip date that the zone applies to InstallDate before
 * rendering. Wrong keys, or builds without a valid key, must show their message and the banner
 * instead of the list.
 */
using System;
using System.IO;
using Xunit;

namespace AEBirthday.Tests
{
	public class LicenceTests
	{
		const string Banner = "<br><b><a href='https://www.vendor.example/apps/page.asp?Q=5787'><font color=#cc0000>Evaluation Version</font></a></b>";

		static Site Ann(string attributes = "") => new Site().Person("ann", Site.Date(0)).Part("Template=\"FirstName;LastName;SPS-Birthday\" " + attributes);

		static Site InstalledDaysAgo(int days)
		{
			Site site = Ann();
			Directory.CreateDirectory(Path.Combine(site.Dir, "App_Data"));
			// Without this file the zone stores the date the part renders with, so the trial
			// counts from first use.
			File.WriteAllText(Path.Combine(site.Dir, "App_Data", "Personalization.txt"), "~/Default.aspx#Part\t" + DateTime.Now.AddDays(-days).ToString("o") + "\n");
			return site;
		}

		[Fact]
		public void TrialCountsFromFirstUseAndExpiresAfterThirtyDays()
		{
			Assert.Equal(new[] { "Ann" }, Site.Names(Ann().Get()));
			// 20 days in leaves 10 of 30. ToolPaneView=2 makes the zone render the part's editor
			// parts too.
			string page = InstalledDaysAgo(20).Get("ToolPaneView=2");
			Assert.Equal(new[] { "Ann" }, Site.Names(page));
			Assert.Contains("30 day Evaluation period: 10 days left", page);
			Assert.Equal("<div id=\"Part\" class=\"AEBD\">30 day Evaluation period has expired!" + Banner
				+ " (&copy; 2024 <a href='https://www.vendor.example'>EXAMPLE VENDOR AG</a>)</div></form>", Site.Output(InstalledDaysAgo(31).Get()));
		}

		[Theory]
		[InlineData("LicenseKey=\"ABCD-1\"", "", "Invalid License Key")]
		[InlineData("LicenseKey=\"AEBD-2-x-1-1-1\"", "", "<br>License Key Error")]
		[InlineData("LicenseKey=\"AEBD-2-10-30000-1-14\"", "", "Invalid License Key")]
		[InlineData("", "16.0.10337.12109", "No valid SP 2019 License Key")]
		[InlineData("", "16.0.4351.1000", "No valid SP 2016 License Key")]
		public void WrongKeysShowTheirMessageAndTheBanner(string attributes, string build, string message)
		{
			Site site = Ann(attributes);
			// Here the key comes from web.config's AEBD, and each farm build is expected to ask
			// for its own edition's key.
			if (build != "") site.Setting("SPBuildVersion", build).Setting("AEBD", "AEBD-2-10-100-1-12");
			string part = Site.Output(site.Get());
			Assert.StartsWith("<div id=\"Part\" class=\"AEBD\">" + message + Banner, part);
			Assert.DoesNotContain("Ann", part);
		}

		[Fact]
		public void TileIsTheFreeEditionAndFrameAddsTheHeightScript()
		{
			// wp=1 still lists Ann after the trial, with a shorter evaluation link opening a new
			// window.
			string part = Site.Output(InstalledDaysAgo(31).Get("wp=1"));
			Assert.Equal(new[] { "Ann" }, Site.Names(part));
			Assert.Contains("<a href='https://www.vendor.example/apps/page.asp?Q=5787' target=_blank><font color=#c00>Evaluation Version</font></a>", part);
			Assert.Contains("window.parent.document.getElementById('AEIF_7').height=document.getElementById('Part').scrollHeight", Ann().Get("ifr=7"));
			Assert.Contains("getElementById('AEIF_7\\u0027);x(\\u0027').height", Ann().Get("ifr=" + Uri.EscapeDataString("7');x('")));
		}
	}
}
