// Stand-in for SharePoint Server's page controls: SPGridView, CssRegistration, and the page's WebPartZone.
// Mono's System.Web has no WebPartManager or EditorZone and its WebPart cannot render itself (Direction throws), so
// the zone writes each part's contents, with ToolPaneView=2 (SharePoint's tool pane) the part's editor parts after it,
// and keeps each part's InstallDate between requests in App_Data (SharePoint's personalization store).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Microsoft.SharePoint.WebControls
{
	/// <summary>
	/// Adds nothing to GridView in this stub; SharePoint's SPGridView adds its own styling and
	/// grouping.
	/// </summary>
	public class SPGridView : GridView { }

	public class CssRegistration
	{
		public static void Register(string name)
		{
			Page page = HttpContext.Current.Handler as Page;
			if (page != null && page.Header != null)
				page.Header.Controls.Add(new LiteralControl("<link rel=\"stylesheet\" type=\"text/css\" href=\"" + name + "\"/>"));
		}
	}
}

namespace Microsoft.SharePoint.WebPartPages
{
	public class WebPartZone : Control
	{
		static readonly MethodInfo renderContents = typeof(WebControl).GetMethod("RenderContents", BindingFlags.Instance | BindingFlags.NonPublic);

		static string Store => Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data", "Personalization.txt");

		string Key(WebPart part) => Page.AppRelativeVirtualPath + "#" + part.ID;

		string Stored(WebPart part)
		{
			if (!File.Exists(Store)) return null;
			return File.ReadAllLines(Store).Select(l => l.Split('\t')).Where(l => l[0] == Key(part)).Select(l => l[1]).FirstOrDefault();
		}

		static PropertyInfo InstallDate(WebPart part) => part.GetType().GetProperty("InstallDate");

		protected override void OnPreRender(EventArgs e)
		{
			foreach (WebPart part in Controls.OfType<WebPart>()) {
				string stored = Stored(part);
				if (stored != null && InstallDate(part) != null) InstallDate(part).SetValue(part, DateTime.Parse(stored, null, System.Globalization.DateTimeStyles.RoundtripKind));
			}
			base.OnPreRender(e);
		}

		protected override void Render(HtmlTextWriter writer)
		{
			foreach (Control child in Controls) {
				WebPart part = child as WebPart;
				if (part == null) {
					child.RenderControl(writer);
					continue;
				}
				object installDate = InstallDate(part) == null ? null : InstallDate(part).GetValue(part);
				if (installDate != null && (DateTime)installDate != DateTime.MinValue && Stored(part) == null) {
					Directory.CreateDirectory(Path.GetDirectoryName(Store));
					File.AppendAllText(Store, Key(part) + "\t" + ((DateTime)installDate).ToString("o") + "\n");
				}
				// Each part gets only a div with its client id and CSS class, without the title
				// bar and menu chrome SharePoint's zone draws.
				writer.Write("<div id=\"" + part.ClientID + "\" class=\"" + part.CssClass + "\">");
				renderContents.Invoke(part, new object[] { writer });
				writer.Write("</div>");
				MethodInfo createEditorParts = part.GetType().GetMethod("CreateEditorParts");
				if (Page.Request.QueryString["ToolPaneView"] == "2" && createEditorParts != null) {
					foreach (EditorPart editor in (EditorPartCollection)createEditorParts.Invoke(part, null)) {
						writer.Write("<div class=\"ms-ToolPaneBody\">");
						renderContents.Invoke(editor, new object[] { writer });
						writer.Write("</div>");
					}
				}
			}
		}
	}
}
