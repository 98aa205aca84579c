/*
 * Adds the e-mail settings, which the tool pane shows under their own category, and replaces the
 * part's editor parts with a single custom editor. The values set here are read by
 * CreateChildControls to decide whether mails go out and by SendMail to build each greeting.
 */
using System.ComponentModel;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace TalleZa {
	public partial class AEBirthday : WebPart
	{
		
		/// <summary>
		/// Mails go out only with a template, not in edit or design mode, and once per day as
		/// recorded in the cache.
		/// </summary>
		[ WebBrowsable( true ),
		 WebDisplayName("Enable E-Mails"),
		 Category("E-Mail Configuration"),
		 Personalizable() ,
		 WebDescription("Send e-mails to users having their brithday or anniversary")]
		 public bool SendEmails{
			 get { return _SendEmails ; }
			 set { _SendEmails = value ; }
		 }
		
		[ WebBrowsable( true ),
		 WebDisplayName("Mail Subject"),
		 Category("E-Mail Configuration"),
		 Personalizable() ,
		 WebDescription("Enter the e-mail Subject")]
		 public string Subject{
			 get { return _Subject ; }
			 set { _Subject = value ; }
		 }
		
		/// <summary>
		/// Placeholders and markers are resolved by SendMail.
		/// </summary>
		[ WebBrowsable( true ),
		 WebDisplayName("E-Mail Template"),
		 Category("E-Mail Configuration"),
		 Personalizable() ,
		 WebDescription("Enter the custom E-Mail template")]
		 public string EmailTemplate{
			 get { return _EmailTemplate ; }
			 set { _EmailTemplate = value ; }
		 }
		
		[ WebBrowsable( true ),
		 WebDisplayName("Sender E-Mail"),
		 Category("E-Mail Configuration"),
		 Personalizable() ,
		 WebDescription("Enter the sender e-mail address")]
		public string SentBy{
			 get { return _SentBy ; }
			 set { _SentBy = value ; }
		 }
		
		/// <summary>
		/// Adds a hidden Manager column to the template. The copy goes out as Bcc and, when a
		/// manager value exists, takes the place of the fixed Bcc recipient.
		/// </summary>
		[ WebBrowsable( true ),
		 WebDisplayName("Send copy to Manager"),
		 Category("E-Mail Configuration"),
		 Personalizable() ,
		 WebDescription("sends a copy of the e-mail to the user's manager")]
		public bool CCManager{
			 get { return _CCManager ; }
			 set { _CCManager = value ; }
		 }
		
		/// <summary>
		/// Used only when no manager copy applies.
		/// </summary>
		[ WebBrowsable( true ),
		 WebDisplayName("Send Bcc to"),
		 Category("E-Mail Configuration"),
		 Personalizable() ,
		 WebDescription("Enter the e-mail address(es) of the Bcc recipient(s)")]
			 public string BCCRecipient{
			 get { return _BCCRecipient ; }
			 set { _BCCRecipient = value ; }
		 }
		
		/// <summary>
		/// Replaces every real recipient while testing.
		/// </summary>
		[ WebBrowsable( true ),
		 WebDisplayName("Test Recipient"),
		 Category("E-Mail Configuration"),
		 Personalizable() ,
		 WebDescription("Enter the e-mail address of the test recipient")]
			 public string Tester{
			 get { return _Tester ; }
			 set { _Tester = value ; }
		 }
		
		
    /// <summary>
    /// Returns a collection holding only MyEditor.
    /// </summary>
    public override EditorPartCollection CreateEditorParts() {
			
      System.Collections.ArrayList editors = new System.Collections.ArrayList() ;
			
			// Create an instance of our custom editor part, set 
			// its ID and add it to the ArrayList of editor parts.
			
			MyEditor ec = new MyEditor();
			// Derived from the part's ID so that each instance on a page gets a distinct editor
			// ID.
			ec.ID = ID + "_editorPart";
			editors.Add( ec );
			
			return new EditorPartCollection(editors);
    }

 }
}
