/*
 * Checks the column template syntax and the photo, My Site and layout options through rendered
 * pages. People gives Ann a birthday today with manager Bob, a photo and a personal site; Bob's
 * birthday is tomorrow; and Cid's is yesterday with a personal site only. Each test changes only
 * the part attributes, the query or the settings, then asserts on fragments of the output.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AEBirthday.Tests
{
	public class TemplateTests
	{
		/// <summary>
		/// extra holds the tab-separated PictureURL and PersonalSpace cells.
		/// </summary>
		static Site People(string attributes) => new Site()
			.Person("ann", Site.Date(0), "", "contoso\\bob", "/User Photos/Profile Pictures/ann_MThumb.jpg\t/my/personal/ann/")
			.Person("bob", Site.Date(1)).Person("cid", Site.Date(-1), "", "", "\t/my/personal/cid/").Part(attributes);

		[Fact]
		public void TemplateSetsCaptionsHiddenColumnsSortStyleFormatAndLinks()
		{
			// The template sets a caption after |, hides a column with !, adds a cell style after
			// a colon, and formats Manager through {v} and {FirstName}; Column adds an AboutMe
			// value with raw tags.
			string page = Site.Output(People("ShowHeaderRow=\"true\" Template=\"^PictureURL;FirstName|Given;!LastName;**SPS-Birthday:color:red;"
				+ "WorkEmail;PersonalSpace;Manager=&lt;b&gt;{v} of {FirstName}&lt;/b&gt;;Presence;AboutMe\"").Column("AboutMe", "<i>hi</i> &lt;u&gt;").Get());
			// The rows come out with the latest birthday first: Bob (tomorrow), Ann (today), Cid
			// (yesterday).
			Assert.Equal(new[] { "Bob", "Ann", "Cid" }, Regex.Matches(page, "<td[^>]*>([A-Z][a-z]+)</td>").Cast<Match>().Select(m => m.Groups[1].Value).ToArray());
			Assert.Contains("<th align=\"left\" scope=\"col\">Given</th>", page);
			Assert.DoesNotContain("Lastann", page);
			Assert.Contains("<td style=\"color:red\"><span class=AEBDbirthday>", page);
			Assert.Contains("<b>contoso\\bob of Ann</b>", page);
			// With a PictureURL, the photo goes through the userphoto.aspx page with the account
			// name and is wrapped in the personal-site link.
			Assert.Contains("<td style=\"white-space:nowrap;vertical-align:middle;padding-left:4px;\"><a href='/my/personal/ann/' title='My Site..'>"
				+ "<img class=AEBDphoto src='http://127.0.0.1:8080/_layouts/15/userphoto.aspx?accountname=contoso\\ann&size=M&url=%2fUser+Photos%2fProfile+Pictures%2f_t%2fann_MThumb_jpg.jpg' border=0 style='border-radius:50%'></a>", page);
			Assert.Contains("<a href='/my/personal/cid/' title='My Site..'>My Site</a>", page);
			Assert.Contains("<a href='mailto:ann@contoso.example'><img src='/_layouts/15/images/TalleZa/email.png' hspace=9 border=0></a>", page);
			Assert.Contains("sip='ann@contoso.example'", page);
			// The AboutMe tags are HTML-encoded, and its existing entity is kept as it is.
			Assert.Contains(">&lt;i&gt;hi&lt;/i&gt; &lt;u&gt;</td>", page);
		}

		[Fact]
		public void PhotoPathOptionsAndDefaultThumbnail()
		{
			const string template = "Template=\"FirstName;PictureURL;SPS-Birthday\" DefaultThumbnail=\"/img/nobody.png\" ";
			// imagepath places the photo's file name under that folder.
			Assert.Contains("<img class=AEBDphoto src='/photos/ann_MThumb.jpg'", People(template + "Options=\"imagepath=/photos\"").Get());
			// userphotopath=2 uses PictureURL as it stands, and ThumbnailHeight 40 gives width=40;
			// people without a picture get DefaultThumbnail.
			string page = People(template + "Options=\"userphotopath=2\" ThumbnailHeight=\"40\"").Get();
			Assert.Contains("<img class=AEBDphoto src='/User Photos/Profile Pictures/ann_MThumb.jpg' border=0 width=40", page);
			Assert.Contains("<img class=AEBDphoto src='/img/nobody.png' border=0 width=40", page);
			// userphotopath=0 gives the userphoto.aspx form.
			Assert.Contains("src='/_layouts/15/userphoto.aspx?accountname=contoso\\ann", People(template + "Options=\"userphotopath=0\"").Get());
		}

		[Fact]
		public void MySiteLinkVariants()
		{
			const string template = "Template=\"FirstName;LastName;PersonalSpace;SPS-Birthday\" ";
			// The /new suffix turns the last name into a link that opens a new window, and no
			// separate My Site link is shown.
			string page = People(template + "MySiteLink=\"LastName/new\"").Get();
			Assert.Contains("<a href='/my/personal/ann/' title='My Site..' target=_blank>Lastann</a>", page);
			Assert.DoesNotContain(">My Site<", page);
			Assert.Contains("<img hspace=4 src='/_layouts/15/images/TalleZa/mysite.gif' border=0 title='My Site..'>", People(template + "MySiteLink=\"mysite.gif\"").Get());
			// The popup form opens a modal dialog, with {user} replaced by the login, here ann.
			Assert.Contains("SP.UI.ModalDialog.showModalDialog({url:'/people.aspx?u=ann'", People(template + "MySiteLink=\"Profile/popup/url=/people.aspx?u={user}\"").Get());
			// With /all and the AEBD_MySite setting, all three people get a link built from their
			// account name, Bob included even though he has no personal space.
			page = People(template + "MySiteLink=\"PreferredName/all\"").Setting("AEBD_MySite", "/person.aspx?a={accountname}").Get("template=FirstName;PreferredName;PersonalSpace;SPS-Birthday");
			Assert.Equal(3, Regex.Matches(page, "<a href='/person.aspx\\?a=contoso\\\\[a-z]+' title='My Site..'>").Count);
		}

		[Fact]
		public void CardsAndCarouselLayouts()
		{
			// layout=1 renders one card per person with photos 72 wide and no table.
			string cards = Site.Output(People("Template=\"PictureURL;FirstName;LastName;SPS-Birthday;WorkEmail\"").Get("layout=1"));
			Assert.Equal(3, Regex.Matches(cards, "<div class=AEBDcard>").Count);
			Assert.Contains("width=72", cards);
			Assert.DoesNotContain("<table", cards);
			// layout=2 builds a slick carousel whose slidesToShow comes from the slides option;
			// the hidden birthday leaves only the first and last names on each card.
			string carousel = Site.Output(People("Template=\"FirstName;LastName;!SPS-Birthday\"").Get("layout=2&options=slides=4"));
			Assert.Contains("<div class=AEBDslick><div class=AEBDcard>Cid<br>Lastcid<br></div>", carousel);
			Assert.Contains("$('.AEBDslick').slick({'slidesToShow':4})", carousel);
		}
	}
}
