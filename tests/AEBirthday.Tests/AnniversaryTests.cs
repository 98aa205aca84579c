/*
 * Checks the anniversary and new-hire views against a site built per test from people with hire
 * dates, a part's attributes and a query. The query's type chooses the view: 1 a single nth
 * anniversary, 2 yearly or listed anniversaries, 3 every multiple of N years, 4 new hires. The
 * assertions pair Site.Date(d, y) with the day d days from today and y years back. Expected names
 * are in date order. The last three tests read dates from other properties, named by options or a
 * web.config setting.
 */
using System;
using Xunit;

namespace AEBirthday.Tests
{
	public class AnniversaryTests
	{
		const string Hires = "Template=\"FirstName;LastName;SPS-HireDate\"";

		[Fact]
		public void YearlyAnniversariesShowTheDateAndRoundedYears()
		{
			// Just is 3 days back at 1 year, Noon today at 6 and Soon 3 days ahead at 10. New,
			// hired 30 days ago, and Far, 40 days ahead, are expected out.
			var site = new Site().Person("soon", "", Site.Date(3, 10)).Person("just", "", Site.Date(-3, 1)).Person("new", "", Site.Date(-30, 0))
				.Person("far", "", Site.Date(40, 4)).Person("noon", "", Site.Date(0, 6)).Part(Hires);
			string page = site.Get("type=2");
			Assert.Equal(new[] { "Just", "Noon", "Soon" }, Site.Names(page));
			Assert.Contains(DateTime.Today.AddDays(3).ToString("m") + " <nobr>(10 years)</nobr>", page);
			// One year is written in the singular, (1 year), and more as (10 years).
			Assert.Contains(DateTime.Today.AddDays(-3).ToString("m") + " <nobr>(1 year)</nobr>", page);
			// Only today's entry gets the AEBDanniversary span and the star.
			Assert.Contains("<span class=AEBDanniversary>" + DateTime.Today.ToString("m") + " <nobr>(6 years)</nobr></span>&nbsp;<img src='/_layouts/15/images/TalleZa/star.gif'>", page);
		}

		[Fact]
		public void NthAnniversaryListsOnlyThatAnniversary()
		{
			// All three fall 2 days ahead; only the one at 5 years may match AnniversaryYears=5,
			// not those at 4 or 6.
			var site = new Site().Person("five", "", Site.Date(2, 5)).Person("six", "", Site.Date(2, 6)).Person("four", "", Site.Date(2, 4)).Part(Hires + " AnniversaryYears=\"5\"");
			Assert.Equal(new[] { "Five" }, Site.Names(site.Get("type=1")));
		}

		[Fact]
		public void EveryNYearsListsTheMultiplesOfN()
		{
			var site = new Site().Person("ten", "", Site.Date(3, 10)).Person("five", "", Site.Date(-2, 5)).Person("seven", "", Site.Date(3, 7)).Person("zero", "", Site.Date(3, 0))
				.Part(Hires);
			string page = site.Get("type=3&anniversaryyears=5");
			// Five (2 days back) and Ten (3 ahead) are multiples of 5. Seven is not, and Zero, at
			// 0 years, is left out although 0 divides by 5.
			Assert.Equal(new[] { "Five", "Ten" }, Site.Names(page));
			Assert.Contains("(10 years)", page);
		}

		[Fact]
		public void AnniversariesOptionListsTheGivenYearsAndHalfYears()
		{
			// Half's date is 12 years and 6 months back plus 2 days, so its 12.5-year mark comes
			// in two days. Seven is not in the list and is expected out.
			var site = new Site().Person("five", "", Site.Date(2, 5)).Person("half", "", DateTime.Today.AddYears(-12).AddMonths(-6).AddDays(2).ToString("yyyy-MM-dd"))
				.Person("seven", "", Site.Date(2, 7)).Person("ten", "", Site.Date(-1, 10)).Part(Hires + " Options=\"anniversaries=5,10,12.5\"");
			string page = site.Get("type=2");
			// Ten, 1 day back, comes first; Five and Half both fall 2 days ahead.
			Assert.Equal(new[] { "Ten", "Five", "Half" }, Site.Names(page));
			Assert.Contains("(5 years)", page);
			Assert.Contains("(12.5 years)", page);
		}

		[Fact]
		public void NewHiresAreThoseHiredInTheWindow()
		{
			var site = new Site().Person("fresh", "", Site.Date(-2, 0)).Person("coming", "", Site.Date(3, 0)).Person("old", "", Site.Date(-20, 0))
				.Person("lastyear", "", Site.Date(-2, 1)).Part(Hires);
			// Old, 20 days back, is expected outside the window, and Lastyear, a year older, is no
			// new hire.
			Assert.Equal(new[] { "Fresh", "Coming" }, Site.Names(site.Get("type=4")));
		}

		[Fact]
		public void CustomBirthDatePropertyInDdMmYyShowsTheAge()
		{
			DateTime born = DateTime.Today.AddDays(2).AddYears(-34);
			// The birth date keeps only two year digits, so the part must place the year in the
			// right century to show the age. Bob's date, 30 days ahead, is expected unlisted.
			var site = new Site().Person("ann", "").Person("bob", "").Column("DOB", born.ToString("ddMMyy"), DateTime.Today.AddDays(30).ToString("ddMMyy"))
				.Part("Template=\"FirstName;LastName;DOB\" Options=\"birthdate=DOB|birthdateformat=ddmmyy\"");
			string page = site.Get();
			Assert.Equal(new[] { "Ann" }, Site.Names(page));
			Assert.Contains(born.ToString("m") + " - " + (DateTime.Today.Year - born.Year) + " years</td>", page);
		}

		[Fact]
		public void CustomHireDatePropertyInDdMmYyyy()
		{
			var site = new Site().Person("ann", "").Person("bob", "").Column("Joined", DateTime.Today.AddDays(-1).ToString("dd-MM-yyyy"), DateTime.Today.AddDays(-40).ToString("dd-MM-yyyy"))
				.Part("Template=\"FirstName;LastName;Joined\" Options=\"hiredate=Joined|hiredateformat=dd-mm-yyyy|dateformat=yyyy/MM/dd\"");
			string page = site.Get("type=4");
			Assert.Equal(new[] { "Ann" }, Site.Names(page));
			Assert.Contains(DateTime.Today.AddDays(-1).ToString("yyyy/MM/dd"), page);
		}

		[Fact]
		public void WebConfigNamesTheBirthDateProperty()
		{
			// Bob has only an SPS-Birthday and Ann only a Born date. Since AEBD_Birthdate names
			// Born, only Ann is expected.
			var site = new Site().Person("ann", "").Person("bob", Site.Date(1)).Column("Born", Site.Date(1), "").Setting("AEBD_Birthdate", "Born")
				.Part("Template=\"FirstName;LastName;Born\"");
			Assert.Equal(new[] { "Ann" }, Site.Names(site.Get()));
		}
	}
}
