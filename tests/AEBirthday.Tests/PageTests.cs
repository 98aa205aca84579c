/*
 * Checks the part's rendered HTML for paging, header and look options, empty-list text, the tool
 * pane, the disabled state and the trace list. Five builds people whose birthdays run from two
 * days ago to two days ahead, so the list order Ann to Eve follows the dates. Query parameters
 * such as rowlimit, header, css, options, template, type, past and future override the part's
 * attributes for that request. Site.Output cuts the part's own markup out of the page, so
 * assertions on it don't match the page's other HTML.
 */
using System;
using System.Text.RegularExpressions;
using Xunit;

namespace AEBirthday.Tests
{
	public class PageTests
	{
		/// <summary>
		/// The trailing space lets each test append more attributes.
		/// </summary>
		const string Birthdays = "Template=\"FirstName;LastName;SPS-Birthday\" ";

		static Site Five(string attributes) => new Site().Person("ann", Site.Date(-2)).Person("bob", Site.Date(-1)).Person("cid", Site.Date(0))
			.Person("dan", Site.Date(1)).Person("eve", Site.Date(2)).Part(Birthdays + attributes);

		[Fact]
		public void PagerPostBackShowsTheNextRows()
		{
			// With RowLimit 2 and the paging option, the first page lists Ann and Bob and carries
			// a pager link that posts back Page$2.
			var site = Five("RowLimit=\"2\" Options=\"paging=1\"");
			string first = site.Get();
			Assert.Equal(new[] { "Ann", "Bob" }, Site.Names(first));
			Assert.Contains("__doPostBack(&#39;Part$ctl00&#39;,&#39;Page$2&#39;)", first);
			// PostBack copies the hidden fields from the last page fetched, so it has to follow
			// the Get above.
			Assert.Equal(new[] { "Cid", "Dan" }, Site.Names(site.PostBack("", "Part$ctl00", "Page$2")));
			// rowlimit in the query limits the rows without the paging option.
			Assert.Equal(new[] { "Ann", "Bob", "Cid" }, Site.Names(Five("").Get("rowlimit=3")));
		}

		[Fact]
		public void HeaderAndLookOptions()
		{
			// The {fa-birthday-cake} marker becomes a Font Awesome icon and brings in the Font
			// Awesome stylesheet link; Options holds pipe-separated key=value pairs.
			string page = Five("HeaderText=\"{fa-birthday-cake} Birthdays/empty=Nobody\" BGColor=\"#eef\" ImageURL=\"/img/head.png\" HeaderHeight=\"40\" "
				+ "ShowHeaderRow=\"true\" AlignRowsTop=\"true\" Options=\"footer=The end|scroll=200px|css=.x{}|alternaterowcolor=#ddd|wpclass=Mine\"").Get();
			Assert.Contains("<link rel=\"stylesheet\" type=\"text/css\" href=\"//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css\"/>", page);
			string part = Site.Output(page);
			Assert.StartsWith("<div id=\"Part\" class=\"Mine\"><div class=AEBDcontainer style='background-color:#eef'><div class=AEBDheader style='padding:5px; height:40px; "
				+ "background-image: url(/img/head.png)'><i style='' class='fa fa-birthday-cake' aria-hidden='true'></i> Birthdays</div><div class=AEBDbody style='height:200px;overflow-y:auto'>", part);
			Assert.Contains("<th align=\"left\" scope=\"col\">FirstName</th>", part);
			// alternaterowcolor=#ddd is written out in six-digit form.
			Assert.Contains("background-color:#DDDDDD;", part);
			// AlignRowsTop removes the middle vertical alignment from the cells.
			Assert.DoesNotContain("vertical-align:middle", part);
			// Carriage returns are stripped, so the check does not depend on the platform's line
			// ending.
			Assert.Contains("</table>\n</div></div>The end</div><style>.x{}</style>", part.Replace("\r", ""));
			// This query gives an empty list, so the header becomes the /empty text inside a span.
			Assert.Contains("<span class=AEBDheader>Nobody</span>", Five("HeaderText=\"Birthdays/empty=Nobody\"").Get("past=0&future=0&template=FirstName;LastName;SPS-HireDate&type=4"));
			// The header, css and footer values come from the query here, and the assertions below
			// show them HTML-encoded, with the style block's closing tag never appearing as raw
			// text.
			part = Site.Output(Five("").Get("header=" + Uri.EscapeDataString("<b>Hi</b>") + "&css=" + Uri.EscapeDataString("</style><b>")
				+ "&options=" + Uri.EscapeDataString("footer=<b>end</b>|scroll=1px' onclick='x")));
			Assert.Contains("<span class=AEBDheader>&lt;b&gt;Hi&lt;/b&gt;</span><div class=AEBDbody style='height:1px&#39; onclick=&#39;x;overflow-y:auto'>", part);
			Assert.Contains("&lt;b&gt;end&lt;/b&gt;<style>", part);
			Assert.DoesNotContain("</style><b>", part);
		}

		[Fact]
		public void EmptyListShowsTheEmptyTextOrNothing()
		{
			// The query uses type 4 with a hire-date template, which gives a list with nobody in
			// it.
			const string nobody = "type=4&template=FirstName;LastName;SPS-HireDate";
			// The third Localization field is the empty-list text, shown in one cell that spans
			// four columns.
			Assert.Contains("<td colspan=\"4\">No birthdays</td>", Five("Localization=\"year;years;No birthdays\"").Get(nobody));
			// The AEGV_EmptyDataText app setting gives the text when Localization is absent.
			Assert.Contains("<td colspan=\"4\">None</td>", Five("").Setting("AEGV_EmptyDataText", "None").Get(nobody));
			// The empty text hide leaves only an empty div, even with HeaderText set; the form tag
			// is removed because Output includes it.
			Assert.Equal("<div id=\"Part\" class=\"AEBD\"></div>", Site.Output(Five("HeaderText=\"Birthdays\" Localization=\"year;years;hide\"").Get(nobody)).Replace("</form>", ""));
		}

		[Fact]
		public void ToolPaneShowsTheEditorPart()
		{
			// ToolPaneView=2 adds the editor part with the product details and the evaluation
			// notice.
			string page = Five("").Get("ToolPaneView=2");
			Assert.Contains("<div class=\"ms-ToolPaneBody\">AE Birthday Web Part (UPS)", page);
			Assert.Contains("Version 2.0.31</span>&nbsp;<a href='https://www.torvatec.example/apps/page.asp?Q=5787' target=_blank>(Details..)</a>", page);
			Assert.Contains("<font color=green>30 day Evaluation period: 30 days left</font>", page);
			Assert.DoesNotContain("ms-ToolPaneBody", Five("").Get());
		}

		[Fact]
		public void DisabledPartRendersNothing()
		{
			// Either the AEdisabled query or the /disabled suffix on Title renders an empty div
			// whose class is blank.
			Assert.Equal("<div id=\"Part\" class=\"\"></div></form>", Site.Output(Five("").Get("AEdisabled=1")));
			Assert.Equal("<div id=\"Part\" class=\"\"></div></form>", Site.Output(Five("Title=\"Birthdays/disabled\"").Get()));
		}

		[Fact]
		public void TraceSwitchesAddTheTraceList()
		{
			const string trace = "<ul style='clear:both;font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'><li>SP Version=16|Build=10337";
			// The current user is a site admin, so the query switches below turn the trace list
			// on.
			Site admin = Five("").Setting("SPCurrentUser", "contoso\\ann").Setting("SPSiteAdmins", "contoso\\ann");
			Assert.Contains(trace, admin.Get("AETrace=1"));
			Assert.Contains(trace, admin.Get("options=trace=1"));
			// These part attributes show the trace list without any admin settings.
			Assert.Contains(trace, Five("Options=\"trace=1\"").Get());
			Assert.Contains(trace, Five("ThumbnailHeight=\"9999\"").Get());
			// For a user who is not a site admin, the same query switches add no trace.
			Site viewer = Five("").Setting("SPCurrentUser", "contoso\\bob");
			Assert.DoesNotContain(trace, viewer.Get());
			Assert.DoesNotContain(trace, viewer.Get("AETrace=1"));
			Assert.DoesNotContain(trace, viewer.Get("options=trace=1"));
		}
	}
}
