using Xunit;

namespace AEBirthday.Tests
{
	public class BirthdayTests
	{
		[Fact]
		public void ListsTheBirthdaysOfTheWindowSortedByDate()
		{
			var site = new Site()
				.Person("later", Site.Date(5)).Person("today", Site.Date(0, 41)).Person("gone", Site.Date(-3))
				.Person("outside", Site.Date(20)).Person("before", Site.Date(-9)).Person("nobirthday", "")
				.Part("Template=\"FirstName;LastName;SPS-Birthday\" DaysToShow=\"7\" DaysPast=\"7\"");
			string page = site.Get();
			Assert.Equal(new[] { "Gone", "Today", "Later" }, Site.Names(page));
			Assert.Contains("AEBDBirthdayRow", page);
			Assert.Contains("/_layouts/15/images/TalleZa/star.gif", page);
		}
	}
}
