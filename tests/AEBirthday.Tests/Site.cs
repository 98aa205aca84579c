using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;
using WebFrontEnd;

// Mono's calls across application domains are not safe while several threads create domains and call into them
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace AEBirthday.Tests
{
	// A site folder laid out for one test: the assemblies in bin, web.config, one page holding the web part in the
	// stand-in zone, the profile and group files; its pages are requested through ASP.NET hosting on Mono.
	public class Site
	{
		/// <summary>
		/// Read once, so every date built by Date falls on the same day, even if a run passes
		/// midnight.
		/// </summary>
		public static readonly DateTime Today = DateTime.Today;
		/// <summary>
		/// A fresh folder for each Site, so profiles, mails and the personalization store never
		/// carry over between tests.
		/// </summary>
		public readonly string Dir = Path.Combine(Path.GetTempPath(), "aebd-" + Guid.NewGuid().ToString("N"));
		readonly Dictionary<string, string> settings = new Dictionary<string, string> {
			{ "SPUserProfiles", "App_Data/profiles.txt" }, { "SPGroups", "App_Data/groups.txt" }, { "SPMailDrop", "App_Data/mail" }
		};
		/// <summary>
		/// Person writes the cells in this order; Column appends to it.
		/// </summary>
		readonly List<string> profiles = new List<string> { "AccountName\tFirstName\tLastName\tPreferredName\tWorkEmail\tSPS-Birthday\tSPS-HireDate\tManager\tPictureURL\tPersonalSpace\tPrivate" };
		readonly List<string> groups = new List<string>();
		string part = "";
		SiteHost host;
		string lastPage;

		// yyyy-MM-dd of today + days, years back
		public static string Date(int days, int years = 30) => Today.AddDays(days).AddYears(-years).ToString("yyyy-MM-dd");

		public Site Person(string login, string birthday, string hireDate = "", string manager = "", string extra = "")
		{
			// The three tabs ensure there are at least three extra cells, e.g. "\t\tSPS-Birthday"
			// gives "", "" and "SPS-Birthday".
			string[] cells = (extra + "\t\t\t").Split('\t');
			// A leading backslash gives an account with no domain: "\\gus" becomes "gus".
			string account = login.Contains("\\") ? login.TrimStart('\\') : "contoso\\" + login;
			login = login.Substring(login.IndexOf('\\') + 1);
			// First name "Gus", surname "Lastgus". Site.Names relies on this capital and on the
			// "Last" prefix.
			profiles.Add(string.Join("\t", account, char.ToUpper(login[0]) + login.Substring(1), "Last" + login, "", login + "@contoso.example",
				birthday, hireDate, manager, cells[0], cells[1], cells[2]));
			return this;
		}

		public Site Column(string header, params string[] values)
		{
			profiles[0] += "\t" + header;
			// The values go to the people added so far, in order; missing values give empty cells.
			// People added later have no cell in this column.
			for (int i = 1; i < profiles.Count; i++) profiles[i] += "\t" + (i <= values.Length ? values[i - 1] : "");
			return this;
		}

		public Site Group(string line) { groups.Add(line); return this; }
		public Site Setting(string key, string value) { settings[key] = value; return this; }

		// the AEBirthday's attributes in the page's markup; once the site runs, the page is written anew (a change in the tool pane)
		public Site Part(string attributes)
		{
			part = attributes;
			if (host != null) {
				WritePage();
				System.Threading.Thread.Sleep(2000); // ASP.NET on Mono notices the change within a second
			}
			return this;
		}

		void WritePage() => File.WriteAllText(Path.Combine(Dir, "Default.aspx"), "<%@ Page Language=\"C#\" %>"
			+ "<%@ Register Assembly=\"TORVATEC.Birthday.WebPart\" Namespace=\"TalleZa\" TagPrefix=\"AE\" %>"
			+ "<%@ Register Assembly=\"Microsoft.SharePoint\" Namespace=\"Microsoft.SharePoint.WebPartPages\" TagPrefix=\"WP\" %>"
			+ "<html><head runat=\"server\"><title>t</title></head><body><form id=\"f\" runat=\"server\"><WP:WebPartZone runat=\"server\" ID=\"Zone\">"
			+ "<AE:AEBirthday runat=\"server\" ID=\"Part\" " + part + " /></WP:WebPartZone></form></body></html>");

		void Lay()
		{
			Directory.CreateDirectory(Path.Combine(Dir, "bin"));
			Directory.CreateDirectory(Path.Combine(Dir, "App_Data"));
			string from = Path.GetDirectoryName(new Uri(typeof(SiteHost).Assembly.CodeBase).LocalPath);
			// SiteHost is created in the site's domain, which loads its assemblies from bin, so
			// WebFrontEnd.exe must be there too.
			foreach (string file in new[] { "TORVATEC.Birthday.WebPart.dll", "Microsoft.SharePoint.dll", "WebFrontEnd.exe" })
				File.Copy(Path.Combine(from, file), Path.Combine(Dir, "bin", file));
			// request validation is off, as in SharePoint's web.config
			File.WriteAllText(Path.Combine(Dir, "web.config"), "<?xml version=\"1.0\"?><configuration><appSettings>"
				+ string.Concat(settings.Select(s => "<add key=\"" + s.Key + "\" value=\"" + HttpUtility.HtmlAttributeEncode(s.Value) + "\"/>"))
				+ "</appSettings><system.web><customErrors mode=\"Off\"/><pages validateRequest=\"false\"/><httpRuntime requestValidationMode=\"2.0\"/></system.web></configuration>");
			WritePage();
			File.WriteAllLines(Path.Combine(Dir, "App_Data", "profiles.txt"), profiles);
			File.WriteAllLines(Path.Combine(Dir, "App_Data", "groups.txt"), groups);
			// Mono's own polling file watcher: each site's inotify watchers would soon pass the kernel's limit of 128 instances
			Environment.SetEnvironmentVariable("MONO_MANAGED_WATCHER", "1");
			host = SiteHost.Create(Dir);
		}

		public string Get(string query = "") => Request("GET", query, new byte[0]);

		// posts the last page back with the event target and argument, as the browser's __doPostBack does
		public string PostBack(string query, string target, string argument)
		{
			// This needs a previous request: it reads the view state and other hidden fields from
			// the last page.
			var fields = Regex.Matches(lastPage, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\"").Cast<Match>()
				.ToDictionary(m => m.Groups[1].Value, m => HttpUtility.HtmlDecode(m.Groups[2].Value));
			fields["__EVENTTARGET"] = target;
			fields["__EVENTARGUMENT"] = argument;
			return Request("POST", query, System.Text.Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f => f.Key + "=" + HttpUtility.UrlEncode(f.Value)))));
		}

		string Request(string verb, string query, byte[] body)
		{
			if (host == null) Lay();
			// The form content type lets ASP.NET parse a posted body. On GET, the body is empty.
			var headers = new[] { new[] { "Host", "127.0.0.1:8080" }, new[] { "Content-Type", "application/x-www-form-urlencoded" }, new[] { "Content-Length", body.Length.ToString() } };
			// The request goes straight to the host; no listener is involved.
			Reply reply = host.Process(verb, "http://127.0.0.1:8080/Default.aspx" + (query.Length > 0 ? "?" + query : ""), headers, body);
			lastPage = reply.Text;
			return lastPage;
		}

		// the web part's own output, inside the zone's div
		public static string Output(string page) => Regex.Match(page, "<div id=\"Part\".*</form>", RegexOptions.Singleline).Value;

		// the first names of the listed people, in order
		public static string[] Names(string page) => Regex.Matches(page, "<td[^>]*>([A-Z][a-z]+)</td><td[^>]*>Last").Cast<Match>().Select(m => m.Groups[1].Value).ToArray();

		/// <summary>
		/// No mail folder means no mail has been sent.
		/// </summary>
		public string[] Mails() => Directory.Exists(Path.Combine(Dir, "App_Data", "mail"))
			? Directory.GetFiles(Path.Combine(Dir, "App_Data", "mail")).OrderBy(f => f).Select(File.ReadAllText).ToArray() : new string[0];
	}
}
