// Stand-in for SharePoint Server's User Profile service (Microsoft.Office.Server.UserProfiles), which can't be had here.
// The profile store is the tab-separated file of the site's setting SPUserProfiles: first line the property names,
// then one profile a line; an empty cell has no value; an optional Private column lists (;-separated) the profile's
// private properties.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;

namespace Microsoft.Office.Server.UserProfiles
{
	public enum Privacy { Public = 1, Private = 16 }

	public class Property
	{
		public string DisplayName { get; internal set; }
	}

	public class PropertyCollection
	{
		internal string[] Names;

		public Property GetPropertyByName(string name)
		{
			string found = Names.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
			return found == null ? null : new Property { DisplayName = found };
		}
	}

	public class UserProfileValueCollection
	{
		readonly string text;

		internal UserProfileValueCollection(string text, Privacy privacy)
		{
			this.text = text;
			Privacy = privacy;
		}

		public object Value => text.Length == 0 ? null : text;
		public Privacy Privacy { get; }
		public override string ToString() => text;
	}

	public class UserProfile
	{
		readonly PropertyCollection properties;
		readonly string[] cells;

		internal UserProfile(PropertyCollection properties, string[] cells)
		{
			this.properties = properties;
			this.cells = cells;
		}

		public UserProfileValueCollection this[string name]
		{
			get {
				Property property = properties.GetPropertyByName(name);
				if (property == null) return null;
				string[] privates = Text("Private").Split(';');
				return new UserProfileValueCollection(Text(property.DisplayName), privates.Contains(property.DisplayName) ? Privacy.Private : Privacy.Public);
			}
		}

		internal string Text(string name)
		{
			int i = Array.IndexOf(properties.Names, name);
			return i >= 0 && i < cells.Length ? cells[i] : "";
		}
	}

	public class UserProfileManager : IEnumerable
	{
		readonly List<UserProfile> profiles = new List<UserProfile>();

		public UserProfileManager(SPServiceContext context) : this(context, false) { }

		public UserProfileManager(SPServiceContext context, bool ignoreUserPrivacy)
		{
			string[] lines = File.ReadAllLines(StandIn.SitePath("SPUserProfiles"));
			Properties = new PropertyCollection { Names = lines[0].Split('\t') };
			foreach (string line in lines.Skip(1).Where(l => l.Trim().Length > 0))
				profiles.Add(new UserProfile(Properties, line.Split('\t')));
		}

		public PropertyCollection Properties { get; }
		public IEnumerator GetEnumerator() => profiles.GetEnumerator();
	}
}
