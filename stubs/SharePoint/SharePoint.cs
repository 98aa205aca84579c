// Stand-in for SharePoint Server's object model (Microsoft.SharePoint), which can't be had here: the current site and
// web, whose users are the people of the profile store and whose groups come from the tab-separated file of the site's
// setting SPGroups (a line a group: kind sp or ad, display name, login name, ;-separated member logins). Signing in is
// not rebuilt: the current user is the one whose login is setting SPCurrentUser; the site collection's administrators
// are the ;-separated logins of setting SPSiteAdmins.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using Microsoft.Office.Server.UserProfiles;

namespace Microsoft.SharePoint
{
	internal static class StandIn
	{
		internal static string Setting(string name) => ConfigurationManager.AppSettings[name];

		internal static string SitePath(string setting) => Path.Combine(HttpRuntime.AppDomainAppPath, Setting(setting));

		// the groups file: kind, display name, login name, members
		internal static IEnumerable<string[]> Groups(string kind)
		{
			if (string.IsNullOrEmpty(Setting("SPGroups"))) return new string[0][];
			return File.ReadAllLines(SitePath("SPGroups")).Select(l => l.Split('\t')).Where(g => g.Length > 3 && g[0] == kind);
		}

		internal static bool Is(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
	}

	public class SPContext
	{
		public static SPContext Current => HttpContext.Current == null ? null : new SPContext();

		public SPSite Site => new SPSite(HttpContext.Current.Request.Url.GetLeftPart(UriPartial.Authority));
		public SPWeb Web => Site.RootWeb;
	}

	public class SPServiceContext
	{
		public static SPServiceContext Current => new SPServiceContext();
		/// <summary>
		/// The site is ignored in this stub; SharePoint returns the service context of that site's
		/// service applications.
		/// </summary>
		public static SPServiceContext GetContext(SPSite site) => new SPServiceContext();
	}

	public class SPSite : IDisposable
	{
		public SPSite(string url)
		{
			Url = url.TrimEnd('/');
		}

		public string Url { get; }
		public SPWeb RootWeb => new SPWeb(this);
		public SPWeb OpenWeb() => RootWeb;
		/// <summary>
		/// Disposing does nothing in this stub, while SharePoint's SPSite releases the unmanaged
		/// resources it holds.
		/// </summary>
		public void Dispose() { }
	}

	public class SPWeb : IDisposable
	{
		internal SPWeb(SPSite site)
		{
			Site = site;
			var users = new List<SPUser>();
			foreach (UserProfile p in new UserProfileManager(null)) {
				string name = p.Text("PreferredName");
				if (name.Length == 0) name = (p.Text("FirstName") + " " + p.Text("LastName")).Trim();
				users.Add(new SPUser { LoginName = p.Text("AccountName"), Name = name, Email = p.Text("WorkEmail") });
			}
			Users = new SPUserCollection(users);
			AllUsers = new SPUserCollection(users.Concat(StandIn.Groups("ad").Select(g => new SPUser { LoginName = g[2], Name = g[1], IsDomainGroup = true })));
			Groups = new SPGroupCollection(StandIn.Groups("sp").Select(g => new SPGroup {
				Name = g[1], Users = new SPUserCollection(g[3].Split(';').Select(m => AllUsers.Find(m) ?? new SPUser { LoginName = m, Name = m }))
			}));
			CurrentUser = Users.Find(StandIn.Setting("SPCurrentUser"));
		}

		public SPSite Site { get; }
		public string Url => Site.Url;
		public SPUserCollection Users { get; }
		public SPUserCollection AllUsers { get; }
		public SPGroupCollection Groups { get; }
		public SPUser CurrentUser { get; }
		public bool UserIsSiteAdmin => CurrentUser != null && (StandIn.Setting("SPSiteAdmins") ?? "").Split(';').Any(a => StandIn.Is(a, CurrentUser.LoginName));
		public SPRegionalSettings RegionalSettings { get; } = new SPRegionalSettings();
		public void Dispose() { }
	}

	public class SPUser
	{
		public string LoginName { get; internal set; }
		public string Name { get; internal set; }
		public string Email { get; internal set; }
		public bool IsDomainGroup { get; internal set; }
	}

	public class SPUserCollection : IEnumerable
	{
		readonly List<SPUser> users;

		internal SPUserCollection(IEnumerable<SPUser> users)
		{
			this.users = users.ToList();
		}

		public SPUser this[string loginName] => Find(loginName) ?? throw new SPException("User cannot be found.");
		internal SPUser Find(string loginName) => users.FirstOrDefault(u => StandIn.Is(u.LoginName, loginName));
		public IEnumerator GetEnumerator() => users.GetEnumerator();
	}

	public class SPGroup
	{
		public string Name { get; internal set; }
		public SPUserCollection Users { get; internal set; }
	}

	public class SPGroupCollection
	{
		readonly List<SPGroup> groups;

		internal SPGroupCollection(IEnumerable<SPGroup> groups)
		{
			this.groups = groups.ToList();
		}

		public SPGroup this[string name] => groups.FirstOrDefault(g => StandIn.Is(g.Name, name)) ?? throw new SPException("Group cannot be found.");
	}

	public class SPException : Exception
	{
		public SPException(string message) : base(message) { }
	}

	public class SPRegionalSettings
	{
		public SPTimeZone TimeZone { get; } = new SPTimeZone();
	}

	public class SPTimeZone
	{
		/// <summary>
		/// Converts with the server's local time zone in this stub, whereas SharePoint uses the
		/// time zone set in the web's regional settings.
		/// </summary>
		public DateTime UTCToLocalTime(DateTime date) => TimeZoneInfo.ConvertTimeFromUtc(date, TimeZoneInfo.Local);
	}

	public enum SPPrincipalType { User = 1, SecurityGroup = 4 }

	public class SPPrincipalInfo
	{
		public string LoginName { get; internal set; }
		public string DisplayName { get; internal set; }
		public SPPrincipalType PrincipalType { get; internal set; }
	}

	public static class SPSecurity
	{
		public delegate void CodeToRunElevated();

		public static void RunWithElevatedPrivileges(CodeToRunElevated code)
		{
			// The delegate runs under the caller's own identity in this stub; SharePoint runs it
			// under the application pool account with full control.
			code();
		}
	}
}
