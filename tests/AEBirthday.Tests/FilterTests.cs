/*
 * Checks GroupFilter and PropertyFilter against a staff of six with birthdays on consecutive days,
 * four hire dates, one SharePoint group and two domain groups, one nested in the other. Group
 * filters name a SharePoint group, or a domain group after @, joined by | and followed by suffixes
 * such as /elevated, /claims or /suppressdomain. Property filters compare bracketed properties
 * with {today±n}, {uid} or {username}.
 */
using Xunit;

namespace AEBirthday.Tests
{
	public class FilterTests
	{
		const string Birthdays = "Template=\"FirstName;LastName;SPS-Birthday\" ";

		/// <summary>
		/// Bob and Cid get Ann's login as fourth argument, the Manager value the {uid} test
		/// matches. Team Members gives Ann in claims form.
		/// </summary>
		static Site Staff() => new Site()
			.Person("ann", Site.Date(0), Site.Date(-2, 0)).Person("bob", Site.Date(1), Site.Date(-10, 0), "contoso\\ann").Person("cid", Site.Date(2), Site.Date(1, 0), "contoso\\ann")
			.Person("dan", Site.Date(3), Site.Date(5, 0)).Person("eve", Site.Date(4)).Person("fay", Site.Date(5))
			.Group("sp\tTeam Members\tTeam Members\ti:0#.w|contoso\\ann;contoso\\bob")
			.Group("ad\tSales\tcontoso\\sales\tcontoso\\cid;contoso\\emea")
			.Group("ad\tEMEA Sales\tcontoso\\emea\tcontoso\\dan");

		[Fact]
		public void SharePointGroupFilterListsItsMembers()
		{
			Assert.Equal(new[] { "Ann", "Bob" }, Site.Names(Staff().Part(Birthdays + "GroupFilter=\"Team Members\"").Get()));
			Assert.Equal(new[] { "Ann", "Bob" }, Site.Names(Staff().Part(Birthdays + "GroupFilter=\"Team Members/elevated\"").Get()));
			// The message is the SPException text of the group lookup in the SharePoint stub.
			Assert.Contains("Group Filter Error: Group cannot be found.", Staff().Part(Birthdays + "GroupFilter=\"Nobody\"").Get());
		}

		[Fact]
		public void DomainGroupsResolveNestedGroupsAndOneOffMembers()
		{
			// The stub's domain lookup matches a group by display name or login, so @Sales finds
			// it. Dan comes in through the nested EMEA Sales.
			Assert.Equal(new[] { "Cid", "Dan" }, Site.Names(Staff().Part(Birthdays + "GroupFilter=\"@Sales\"").Get()));
			Assert.Equal(new[] { "Cid", "Dan", "Fay" }, Site.Names(Staff().Part(Birthdays + "GroupFilter=\"@contoso\\sales|contoso\\fay/claims\"").Get()));
			// With @@ only Cid, the direct member, is expected, not Dan of the nested group.
			Assert.Equal(new[] { "Cid" }, Site.Names(Staff().Part(Birthdays + "GroupFilter=\"@@contoso\\sales\"").Get()));
			// X lists gus and eve by domain login; with /suppressdomain only Gus, added as \gus,
			// is expected.
			Assert.Equal(new[] { "Gus" }, Site.Names(Staff().Person("\\gus", Site.Date(4)).Group("ad\tX\tcontoso\\x\tcontoso\\gus;contoso\\eve")
				.Part(Birthdays + "GroupFilter=\"@X/suppressdomain\"").Get()));
		}

		[Fact]
		public void PropertyFilterWithTodayOffsets()
		{
			var site = Staff().Part("Template=\"FirstName;LastName;SPS-HireDate\" PropertyFilter=\"[SPS-HireDate] >= {today-3} AND [SPS-HireDate] <= {today+2}\"");
			// Hire dates are Ann -2, Bob -10, Cid +1 and Dan +5 days. The 30-day window admits
			// all, so the filter from today-3 to today+2 alone leaves Ann and Cid.
			Assert.Equal(new[] { "Ann", "Cid" }, Site.Names(site.Get("type=4&past=30&future=30")));
		}

		[Fact]
		public void PropertyFilterWithTheSignedInUser()
		{
			Assert.Equal(new[] { "Bob", "Cid" }, Site.Names(Staff().Setting("SPCurrentUser", "contoso\\ann").Part(Birthdays.Replace(";SPS", ";!Manager;SPS"))
				.Get("filter=[Manager] = '{uid}'")));
			// {username} is matched against Bob's display name, Bob Lastbob. The SharePoint stub
			// joins first and last name when no preferred name is set, and only Dan's Buddy holds
			// it.
			Assert.Equal(new[] { "Dan" }, Site.Names(new Site().Person("dan", Site.Date(3)).Person("eve", Site.Date(4)).Column("Buddy", "Bob Lastbob", "")
				.Person("bob", "").Setting("SPCurrentUser", "contoso\\bob").Part(Birthdays.Replace(";SPS", ";!Buddy;SPS")).Get("filter=[Buddy] = '{username}'")));
		}
	}
}
