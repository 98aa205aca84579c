// Stand-in for SharePoint Server's Microsoft.SharePoint.Utilities and Administration: domain group look-up from the
// groups file, the farm's build version (setting SPBuildVersion), and outgoing mail, which is not rebuilt: each mail is
// written as one file into the folder of setting SPMailDrop.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Web;

namespace Microsoft.SharePoint.Utilities
{
	public static class SPUtility
	{
		public static SPPrincipalInfo[] GetPrincipalsInGroup(SPWeb web, string input, int maxCount, out bool reachedMaxCount)
		{
			reachedMaxCount = false;
			var groups = StandIn.Groups("ad").ToList();
			string[] group = groups.FirstOrDefault(g => StandIn.Is(g[2], input) || StandIn.Is(g[1], input));
			if (group == null) return null;
			return group[3].Split(';').Where(m => m.Length > 0).Take(maxCount).Select(m => {
				string[] nested = groups.FirstOrDefault(g => StandIn.Is(g[2], m));
				SPUser user = web.Users.Find(m);
				return new SPPrincipalInfo {
					LoginName = m,
					DisplayName = nested != null ? nested[1] : user != null ? user.Name : m,
					PrincipalType = nested != null ? SPPrincipalType.SecurityGroup : SPPrincipalType.User
				};
			}).ToArray();
		}

		public static bool SendEmail(SPWeb web, StringDictionary messageHeaders, string messageBody)
		{
			string folder = StandIn.SitePath("SPMailDrop");
			Directory.CreateDirectory(folder);
			string mail = "";
			foreach (DictionaryEntry header in messageHeaders) mail += header.Key + ": " + header.Value + "\r\n";
			File.WriteAllText(Path.Combine(folder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".eml"), mail + "\r\n" + messageBody);
			return true;
		}
	}

	public static class SPEncode
	{
		public static string UrlEncode(string urlToEncode) => HttpUtility.UrlEncode(urlToEncode);
	}
}

namespace Microsoft.SharePoint.Administration
{
	public class SPFarm
	{
		public static SPFarm Local => new SPFarm();
		public Version BuildVersion => new Version(StandIn.Setting("SPBuildVersion") ?? "16.0.10337.12109");
	}
}
