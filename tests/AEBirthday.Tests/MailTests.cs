/*
 * Tests the part's birthday and anniversary e-mail by giving a Site profile rows and part
 * attributes, requesting the page with Get, and reading the mail files that Mails returns sorted
 * by file name. The tests check that a second request on the same day sends nothing new, unless a
 * flush query, a view with sending off, or a tester address changes that.
 */
using System.Linq;
using Xunit;

namespace AEBirthday.Tests
{
	public class MailTests
	{
		[Fact]
		public void GreetsThePeopleOfTheDayOnceADay()
		{
			// Ann, Cid and Dan have birthdays today and Bob's is tomorrow; Ann's manager is Bob,
			// and Dan's manager account has no profile row.
			var site = new Site().Person("ann", Site.Date(0, 40), "", "contoso\\bob").Person("bob", Site.Date(1)).Person("cid", Site.Date(0))
				.Person("dan", Site.Date(0), "", "contoso\\gone")
				.Part("Template=\"FirstName;LastName;SPS-Birthday;WorkEmail\" SendEmails=\"true\" Subject=\"Happy Birthday {FirstName}!\" "
					+ "EmailTemplate=\"Dear {FirstName},¬all the best.\" SentBy=\"hr@contoso.example\" CCManager=\"true\" BCCRecipient=\"hr@contoso.example\"");
			site.Get();
			string[] mails = site.Mails();
			Assert.Equal(3, mails.Length);
			string ann = mails.Single(m => m.Contains("to: ann@contoso.example\r\n"));
			Assert.Contains("bcc: bob@contoso.example\r\n", ann);
			Assert.Contains("from: hr@contoso.example\r\n", ann);
			Assert.Contains("subject: Happy Birthday Ann!\r\n", ann);
			Assert.Contains("content-type: text/html\r\n", ann);
			// The ¬ in EmailTemplate becomes a CRLF line break, and the body follows the blank
			// line that ends the headers.
			Assert.EndsWith("\r\n\r\nDear Ann,\r\nall the best.", ann);
			Assert.Contains("bcc: hr@contoso.example\r\n", mails.Single(m => m.Contains("to: cid@contoso.example")));
			// Dan's mail has no bcc line at all, not even the BCCRecipient.
			Assert.DoesNotContain("bcc", mails.Single(m => m.Contains("to: dan@contoso.example")));
			site.Get();
			Assert.Equal(3, site.Mails().Length);
			// aeflush=1 runs the day's mail again, so the same three mails are added a second time
			// (3 + 3 = 6).
			site.Get("aeflush=1");
			Assert.Equal(6, site.Mails().Length);
		}

		[Fact]
		public void AViewWithMailOffDoesNotCountAsTheDaysRun()
		{
			const string part = "Template=\"FirstName;LastName;SPS-Birthday;WorkEmail\" EmailTemplate=\"Hi\" SendEmails=";
			var site = new Site().Person("ann", Site.Date(0)).Part(part + "\"false\"");
			site.Get();
			// Part rewrites the page and waits, so this second view sees SendEmails="true" and
			// still sends, because the earlier view with mail off did not count as the day's run.
			site.Part(part + "\"true\"").Get();
			Assert.Single(site.Mails());
		}

		[Fact]
		public void TesterGetsTheDaysLaterRunsUnlessNoTest()
		{
			// {years} is 10 because the hire date is Date(0, 10), and the /plaintext suffix drops
			// the content-type header.
			const string part = "Template=\"FirstName;LastName;SPS-HireDate;WorkEmail\" SendEmails=\"true\" Subject=\"{FirstName}\" EmailTemplate=\"{years} years/plaintext\" ";
			var site = new Site().Person("ann", "", Site.Date(0, 10)).Part(part + "Tester=\"qa@contoso.example\"");
			site.Get("type=2");
			// The second run on the same day mails only the Tester, which is mails[1] in file-name
			// order.
			site.Get("type=2");
			string[] mails = site.Mails();
			Assert.Equal(2, mails.Length);
			Assert.Contains("to: ann@contoso.example\r\n", mails[0]);
			Assert.Contains("to: qa@contoso.example\r\n", mails[1]);
			Assert.DoesNotContain("content-type", mails[1]);
			Assert.EndsWith("\r\n\r\n10 years", mails[1]);
			// With the /notest suffix on Tester, the second run sends nothing.
			site = new Site().Person("ann", "", Site.Date(0, 10)).Part(part + "Tester=\"qa@contoso.example/notest\"");
			site.Get("type=2");
			site.Get("type=2");
			Assert.Single(site.Mails());
		}
	}
}
