/*
 * Checks the birthday view. It covers who falls in the window from DaysPast days back to
 * DaysToShow days ahead (or past and future in the query), in what order, and how today's row is
 * marked. It also covers private birthdays, an unknown template property, the profile cache, a
 * window across New Year and a 29 February birthday.
 */
using System;
using System.IO;
using Xunit;

namespace AEBirthday.Tests
{
	public class BirthdayTests
	{
		[Fact]
		public void ListsTheBirthdaysOfTheWindowSortedByDate()
		{
			var site = new Site()
				.Person("later", Site.Date(5)).Person("today", Site.Date(0, 41)).Person("edge", Site.Date(-7))
				.Person("outside", Site.Date(20)).Person("before", Site.Date(-8)).Person("nobirthday", "")
				.Part("Template=\"FirstName;LastName;SPS-Birthday\" DaysToShow=\"7\" DaysPast=\"7\"");
			string page = site.Get();
			Assert.Equal(new[] { "Edge", "Today", "Later" }, Site.Names(page));
			Assert.Contains("<tr class=\" AEBDBirthdayRow\"", page);
			Assert.Contains("<span class=AEBDbirthday>" + DateTime.Today.ToString("m") + "</span><img style='margin-left:2px' src='/_layouts/15/images/TalleZa/star.gif'>", page);
		}

		[Fact]
		public void PrivateBirthdaysStayHiddenWhateverTheQueryOptions()
		{
			// Bob's last argument names SPS-Birthday. No ignoreprivacy value, whether in the part
			// or in the query, may bring him back.
			var site = new Site().Person("ann", Site.Date(0)).Person("bob", Site.Date(1), "", "", "\t\tSPS-Birthday")
				.Part("Template=\"FirstName;LastName;SPS-Birthday\" Options=\"ignoreprivacy=3\"");
			Assert.Equal(new[] { "Ann" }, Site.Names(site.Get()));
			Assert.Equal(new[] { "Ann" }, Site.Names(site.Get("options=ignoreprivacy=1")));
		}

		[Fact]
		public void UnknownTemplatePropertyShowsTheProfileError()
		{
			var site = new Site().Person("ann", Site.Date(0)).Part("");
			Assert.Contains("User Profile Property Error for <b>Shoe-Size</b>", site.Get("template=FirstName;Shoe-Size"));
		}

		[Fact]
		public void ProfilesAreCachedUnlessTheCacheIsOff()
		{
			var site = new Site().Person("ann", Site.Date(1)).Part("Template=\"FirstName;LastName;SPS-Birthday\"");
			site.Get();
			// The first request fills the cache before Ben is appended to the profile file. So the
			// next request still shows only Ann, and only cache=0 sees Ben.
			File.AppendAllText(Path.Combine(site.Dir, "App_Data", "profiles.txt"), "contoso\\ben\tBen\tLastben\t\t\t" + Site.Date(2) + "\n");
			Assert.Equal(new[] { "Ann" }, Site.Names(site.Get()));
			Assert.Equal(new[] { "Ann", "Ben" }, Site.Names(site.Get("cache=0")));
		}

		[Fact]
		public void WindowRunsAcrossTheYearsEnd()
		{
			// This counts the days until next 1 January. On 20 December it is 12, giving Eve then
			// Newyear. On 1 January it is a whole year, so Newyear, today, comes first.
			int future = (new DateTime(DateTime.Today.Year + 1, 1, 1) - DateTime.Today).Days;
			var site = new Site().Person("newyear", "1990-01-01").Person("eve", "1991-12-31").Part("Template=\"FirstName;LastName;SPS-Birthday\"");
			string[] names = Site.Names(site.Get("past=0&future=" + future));
			Assert.Equal(DateTime.Today.DayOfYear == 1 ? new[] { "Newyear", "Eve" } : new[] { "Eve", "Newyear" }, names);
		}

		[Fact]
		public void LeapDayBirthdayIsListedOnTheTwentyEighth()
		{
			DateTime next = new DateTime(DateTime.Today.Year, 2, 28);
			// The window ends on the next 28 February, next year's once this year's has passed.
			if (next < DateTime.Today) next = next.AddYears(1);
			var site = new Site().Person("leap", "1988-02-29").Person("march", "1988-03-01").Part("Template=\"FirstName;LastName;SPS-Birthday\"");
			string page = site.Get("past=0&future=" + (next - DateTime.Today).Days);
			// Leap, born 29 February, is expected inside a window ending on the 28th, and March
			// outside it. DateTime throws on 29 February of a common year, so the output may show
			// no Error.
			Assert.Equal(new[] { "Leap" }, Site.Names(page));
			Assert.DoesNotContain("Error", Site.Output(page));
		}
	}
}
