/*
 * Drives the part through the ASP.NET web part lifecycle. OnInit decodes the picture size and
 * reads the farm version. CreateChildControls merges web.config, Options and query string
 * settings, works out links, layout, site time and the daily mail state, and builds the
 * SPGridView. OnLoad fixes view type, date window and template, calls PopulateDataset and binds
 * the grid, which raises gv_RowDataBound per row. RenderContents checks the license and writes
 * header, grid or cards, errors, styles and scripts.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.IO;
using System.Diagnostics;
using System.Security.Principal ;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Threading;

using Microsoft.SharePoint ;
using Microsoft.SharePoint.Administration ;
using Microsoft.SharePoint.Utilities ;
using Microsoft.SharePoint.WebControls ;

using Microsoft.Office.Server.UserProfiles;


namespace TalleZa {
	public partial class AEBirthday : WebPart
	{

		/// <summary>
		/// Runs before the settings are merged, so only the stored property value is decoded here.
		/// </summary>
		protected override void OnInit (System.EventArgs e) {
			thumbWidth = _ThumbnailHeight ; trace = _ThumbnailHeight==9999 ;
			if (trace) thumbWidth = 32;
			// Packed value width * 100 + height: 6448 gives width 64 and height 48, so heights
			// must stay below 100.
			if (thumbWidth >= 1000) {
				thumbHeight = thumbWidth % 100 ;
				thumbWidth = thumbWidth / 100 ;
			}
			// The major version (14, 15 or 16) chooses layouts paths, presence markup and license
			// rules later on.
			SPVersion = SPFarm.Local.BuildVersion.Major;
			SPBuild = SPFarm.Local.BuildVersion.Build;
			dmp += "<li>SP Version="+SPVersion+"|Build="+SPBuild ;
			
			base.OnInit(e);
		}
		
		protected override void CreateChildControls() {
			
			// "AEdisabled=1" or a title ending "/disabled" stops CreateChildControls, OnLoad and
			// RenderContents early, so the part shows nothing.
			isDisabled = Page.Request.QueryString["AEdisabled"]=="1" || this.Title.EndsWith("/disabled");
			if (isDisabled) return;
			
			dmp += "<li><b>CreateChildControls</b>";
			
			// An app setting that is missing yields null; matching Options entries override these
			// values.
			customDateFormat = System.Configuration.ConfigurationSettings.AppSettings["AEBD_DateFormat"];
			
			customDOH = System.Configuration.ConfigurationSettings.AppSettings["AEBD_Hiredate"] ;
			customDOHfmt = System.Configuration.ConfigurationSettings.AppSettings["AEBD_HiredateFormat"];
			customDOB = System.Configuration.ConfigurationSettings.AppSettings["AEBD_Birthdate"];
			customDOBfmt = System.Configuration.ConfigurationSettings.AppSettings["AEBD_BirthdayFormat"];
			
			AESDImagePath = System.Configuration.ConfigurationSettings.AppSettings["AEBD_ImagePath"];
			
			// && binds tighter than ||, so an existing trace stays on and the AETrace query
			// parameter works only for site administrators.
			trace = trace || HttpContext.Current.Request.QueryString["AETrace"]=="1" && SPContext.Current.Web.UserIsSiteAdmin;
			
		  bool useExPath = false ;
			string baseStyleClass = "";
			string anniversaries = "";
			string localization = "";
			
			if (!string.IsNullOrEmpty(Page.Request.QueryString["css"])) {
				cssStyle = Page.Request.QueryString["css"];
			}
			
			string optionString = _Options;
			
			// The query parameter replaces the stored options completely rather than merging with
			// them.
			if (!string.IsNullOrEmpty(Page.Request.QueryString["options"])) {
				optionString = Page.Request.QueryString["options"];
			}
			
			string[] options = optionString.Split('|');
			
			foreach (string option in options) {
				string opt = option ;
				string oVal = "";
				// Splits at the first "=": "dateformat=dd.MM" gives name "dateformat" and value
				// "dd.MM". Entries without "=" get an empty value, and unknown names are ignored.
				int optPos = opt.IndexOf("=");
				if (optPos > 0) {
					oVal = opt.Substring(optPos+1) ;
					opt = opt.Substring(0,optPos);
				}
				// option values from the query string are written as text
				if (optionString != _Options) oVal = HttpUtility.HtmlEncode(oVal);
						
				switch (opt.ToLower()) {
					case "dateformat" :
						customDateFormat = oVal;
						break;
					case "hiredate" :
						customDOH = oVal;
						break;
					case "hiredateformat":
						customDOHfmt = oVal;
						break;
					case "birthdate":
						customDOB = oVal;
						break;
					case "birthdateformat":
						customDOBfmt = oVal;
						break;
					case "alternaterowcolor":
						alternateRowColor = oVal ;
						break;
					case "ignoreprivacy":
						ignorePrivacy = oVal ;
						break;
					// "0" drops the site collection URL from userphoto.aspx links, and "2" uses
					// the stored photo URL unchanged.
					case "userphotopath":
						useExPath = oVal=="0" ;
						useExplicitPhotoUrl = oVal=="2";
						break;
					case "anniversarydateformat":
						anniversaryDateFormat = oVal ;
						break;
					case "imagepath":
						AESDImagePath = oVal;
						break;
					case "mailparameters":
						mailParameters = oVal ;
						break;
          case "presence":
            presence = oVal ;
            break;
					case "footer":
						footer = oVal ;
						break;
					case "scroll":
						verticalScroll = oVal ;
						break;
					case "anniversaries" :
						anniversaries = oVal ;
						break;
					case "fontawesomestyle":
						fontAwesomeStyle = oVal;
						break;
					case "wpclass":
						baseStyleClass = oVal;
						break;
					case "includeweekend":
						includeWeekend = oVal == "1" ;
						break;
					case "paging":
						enablePaging = oVal == "1" ;
						break;
					case "slides":
						// Number of cards the carousel shows at once.
						slides = int.Parse(oVal);
						break;
					case "internet":
						internet = oVal == "1";
						break;
					case "css":
						cssStyle = oVal ;
						break;
					case "trace":
						// Trace is honoured from stored options for anyone, but from the query
						// string only for site administrators.
						trace = oVal == "1" && (optionString == _Options || SPContext.Current.Web.UserIsSiteAdmin) ;
						break;
				}
				dmp+="<li>Option " + opt + "=" + oVal ;
			}
			// privacy is the part's own option: the query string neither sets nor drops it
			if (optionString != _Options) ignorePrivacy = Regex.Match("|" + _Options, @"\|ignoreprivacy=([^|]*)", RegexOptions.IgnoreCase).Groups[1].Value ;
			
			if (trace) {
				dmp += "<li>Version=" + version ;
				dmp += "<li>customDOB=" + customDOB ;
				dmp += "<li>customDOH=" + customDOH ;
				dmp += "<li>customDOBfmt=" + customDOBfmt ;
				dmp += "<li>customDOHfmt=" + customDOHfmt ;
			}
			
			// Accepts a number or an enum name; a name that is not defined makes Enum.Parse throw.
			layout = _Layout;
			if (HttpContext.Current.Request.QueryString["layout"] != null) {
				string layoutType = HttpContext.Current.Request.QueryString["layout"];
				int layoutNbr = 0 ;
				if (int.TryParse(layoutType,out layoutNbr)){
					layout = (LayoutOptions) layoutNbr ;
				} else {
					layout = (LayoutOptions) Enum.Parse(typeof(LayoutOptions),layoutType);
				}
			}
			if (trace) dmp += "<li>Layout=" + layout ;
			if (layout == LayoutOptions.Cards) cardLayout = true;
			if (layout == LayoutOptions.Carousel) cardLayout = slick = true;
			// Cards always use 72 px pictures.
			if (cardLayout) {
				thumbWidth = 72 ;
			}
			
			Random random = new Random(Guid.NewGuid().GetHashCode());
      instanceId = random.Next(999999);
			if (trace) dmp += "<li>Instance=" + instanceId ;
				
			siteCollectionURL = SPContext.Current.Site.RootWeb.Url;
			if (trace) dmp += "<li>Site Collection URL=" + siteCollectionURL ;
			// The "userphotopath=0" option makes userphoto.aspx links server-relative.
			if (useExPath) siteCollectionURL="";
			
			if (HttpContext.Current.Request.QueryString["header"] != null) {
				// A header from the query string is HTML-encoded; the stored header is written as
				// configured.
				headerText = HttpUtility.HtmlEncode(HttpContext.Current.Request.QueryString["header"]);
			} else {
				headerText = _HeaderText;
			}
			
			// A "{fa" marker loads the Font Awesome stylesheet for the icon that RenderContents
			// inserts.
			if (headerText.Contains("{fa")) {
				CssRegistration.Register("//maxcdn.bootstrapcdn.com/font-awesome/4.7.0/css/font-awesome.min.css");
			}

			headerHeight = _HeaderHeight;
			if (HttpContext.Current.Request.QueryString["headerheight"] != null) {
				headerHeight = int.Parse(HttpContext.Current.Request.QueryString["headerheight"]);
			}
			if (trace) dmp += "<li>HeaderHeight="+headerHeight ;
			
      // Carousel assets come from the CDN unless "internet=0" selects the copies in layouts;
      // jQuery is registered once per page under its path as key.
      if (slick) {
				string jqu = "//code.jquery.com/jquery-1.11.0.min.js" ;
				if (internet) {
					CssRegistration.Register("//cdn.jsdelivr.net/npm/slick-carousel@1.8.1/slick/slick.css");
					CssRegistration.Register("//cdn.jsdelivr.net/npm/slick-carousel@1.8.1/slick/slick-theme.css");
				} else {
					CssRegistration.Register("/_layouts/15/images/TalleZa/slick.css");
					CssRegistration.Register("/_layouts/15/images/TalleZa/slick-theme.css");
					jqu = "/_layouts/15/images/TalleZa/jquery-1.11.0.min.js";
				}
				if (!this.Page.ClientScript.IsClientScriptBlockRegistered(jqu)) {
					string importStatement = string.Format("<script language='javascript' src='{0}'></script>", jqu);
					this.Page.ClientScript.RegisterClientScriptBlock(GetType(), jqu, importStatement);
				}
			}
			if (!string.IsNullOrEmpty(baseStyleClass)) {
				CssClass = baseStyleClass ;
			} else {
				CssClass = "AEBD" ;
			}
			
			// Server local time goes to UTC and then to the root web's regional time zone, so the
			// window follows the site's day.
			DateTime utcNow = TimeZoneInfo.ConvertTimeToUtc(DateTime.Now);
			if (trace) dmp += "<li>Server Time UTC="+utcNow ;
			
			SPTimeZone timeZone = SPContext.Current.Site.RootWeb.RegionalSettings.TimeZone;	
			siteNow = timeZone.UTCToLocalTime( utcNow );
			siteToday = siteNow.Date ; 
      if (trace) dmp += "<li>Site Time="+siteNow ;
	
			// One key per part ID, so parts on the same page track their mail runs separately.
			mailCacheKey = "AEBDmailjob" + this.ID ;
			if (trace) dmp += "<li>Mail Cache Key=" + mailCacheKey ;
			
			sendEmails = _SendEmails && !string.IsNullOrEmpty(_EmailTemplate) ;
			
			// RenderContents stores year-month-day without leading zeros, compared here part by
			// part with today. A match turns mail off unless a test recipient without "/notest" is
			// set, and "aeflush" forces a run.
			if (HttpContext.Current.Cache[mailCacheKey] != null) {
				string lastmail = (String)HttpContext.Current.Cache[mailCacheKey] ;
				string[] yymmdd = lastmail.Split('-');
				if (trace) dmp+= "<li>Mail Job last ran on:"+lastmail;
				DateTime today = System.DateTime.Today ;
				testRecipient = _Tester ;
				bool skipMail = testRecipient.EndsWith("/notest") ;
				if (skipMail) testRecipient = testRecipient.Replace("/notest","");
				if (yymmdd[0]==today.Year.ToString()) {
					if (yymmdd[1]==today.Month.ToString()) {
						if (yymmdd[2]==today.Day.ToString()) {
							// mail job already completed today
							if (string.IsNullOrEmpty(testRecipient) || skipMail) sendEmails=false;
						}
					}
				}
				if (HttpContext.Current.Request.QueryString["aeflush"] != null) {
					// force mail job to run now
					sendEmails = true;
				}
				if (trace) dmp += "/" + sendEmails ;
			}
			
			try {
				// Edit and design mode switch mail off.
				ReadWebPartManager();
			} catch (Exception oops) {
				dmp += "<br>" + "Web Part Manager Error: " + oops.Message ;
			}
			
			// The "mysitelink" query parameter replaces the stored link setting.
			mySiteLink = _MySiteLink ;
			if (HttpContext.Current.Request.QueryString["mysitelink"] != null) {
				mySiteLink = HttpContext.Current.Request.QueryString["mysitelink"];
			}
			
			userImgBorder = (System.Configuration.ConfigurationSettings.AppSettings["AEBD_ImageBorder"]=="1");
			
			AESDMySite = System.Configuration.ConfigurationSettings.AppSettings["AEBD_MySite"];
			
			siteName = _SiteName ;
			if (HttpContext.Current.Request.QueryString["mysite"] != null) {
				siteName = HttpContext.Current.Request.QueryString["mysite"];
			}
			
			// backward compatibility
			if (String.IsNullOrEmpty(AESDMySite) 
			&& !string.IsNullOrEmpty(siteName)) {
				// siteName used in version < 1.0.1.0
				if (siteName.ToLower() != "current") {
					AESDMySite = siteName ;
				}
				// "/myprofile" is cut off and person.aspx?user={user} is appended to the site; a
				// site name of "current" leaves AEBD_MySite empty.
				if (mySiteLink.EndsWith("/myprofile")) {
					AESDMySite += "/person.aspx?user={user}";
					mySiteLink = mySiteLink.Substring(0,mySiteLink.Length-10) ;
				}
			}
			
			// Suffixes are removed from the end in order: "/url=" first, taking everything after
			// it as the detail URL, then "/new", "/popup" and "/all". So "LastName/all/new" gives
			// "LastName" with a new window and links for everyone.
			if (mySiteLink.Contains("/url=")) {
				int kk = mySiteLink.IndexOf("/url=");
				detailViewUrl = mySiteLink.Substring(kk+5);
				mySiteLink = mySiteLink.Substring(0,kk);
				if (trace) dmp += "<li>MySiteLink="+mySiteLink+"|"+detailViewUrl;
			}
			
			if (mySiteLink.EndsWith("/new")) {
				mySiteTarget = " target=_blank";
				mySiteLink = mySiteLink.Substring(0,mySiteLink.Length-4);
			}

      if (mySiteLink.EndsWith("/popup")) {
				mySitePopup = true;
				mySiteLink = mySiteLink.Substring(0,mySiteLink.Length-6);
			}
			
			if (mySiteLink.EndsWith("/all")) {
				showAllLinks = true;
				mySiteLink = mySiteLink.Substring(0,mySiteLink.Length-4);
			}
			
			if (trace && !string.IsNullOrEmpty(customDOB)) dmp+= "<li>customDOB="+customDOB;
			
			// localization
			
			localization = _Localization ;
			if (string.IsNullOrEmpty(localization)) {
				// default
				localization = "year;years";
			}
			localeString = localization.Split(';');
			
			if (SPVersion < 15) {
				blinkingStar = "/_layouts/images/TalleZa/star.gif";
			} else {
				blinkingStar = "/_layouts/15/images/TalleZa/star.gif";
			}
			
			// "5,10,12.5" fills the slots with 5, 10 and -12 and sets the count to 3. An entry
			// that does not parse leaves its slot at 0 but is still counted.
			if (!string.IsNullOrEmpty(anniversaries)) {
				string[] ayears = anniversaries.Split(',');
				for (int ai=0; ai<ayears.Length; ai++) {
					int aiy = 0;
					if (ayears[ai].EndsWith(".5")) {
						if (int.TryParse(ayears[ai].Replace(".5",""),out aiy)) {
							anniversaryYears[ai] = - aiy;
						}
					} else if (int.TryParse(ayears[ai],out aiy)) {
						anniversaryYears[ai] = aiy ;
					}
					nbrAnniversaryYears++;
				}
			}
			
			headText = new System.Web.UI.LiteralControl();
			this.Controls.Add(headText);
			
			// Columns are not generated automatically; PopulateDataset adds one BoundField per
			// template entry.
			gv = new SPGridView();
			gv.AutoGenerateColumns = false;
			gv.ShowHeader = _ShowHeaderRow;

			// Hooked before the data binding in OnLoad, so every row passes through
			// gv_RowDataBound.
			gv.RowDataBound += new GridViewRowEventHandler(gv_RowDataBound);
			gv.RowStyle.VerticalAlign = VerticalAlign.Middle;

			if (string.IsNullOrEmpty(alternateRowColor)) {
				gv.AlternatingRowStyle.BackColor = Color.Transparent;
			} else {
				gv.AlternatingRowStyle.BackColor = System.Drawing.ColorTranslator.FromHtml(alternateRowColor) ;
			}

			// A third locale entry sets the empty-data text, otherwise the AEGV_EmptyDataText app
			// setting does; "hide" suppresses the part's output when there are no rows.
			if (localeString.Length>2) {
				string ev = localeString[2] ;
				if (ev == "hide") {
					ev = "" ;
					suppressIfEmpty = true ;
				}
				gv.EmptyDataText = ev;
			} else {
				string ev = System.Configuration.ConfigurationSettings.AppSettings["AEGV_EmptyDataText"] ;
				if (ev == "hide") {
					ev = "" ;
					suppressIfEmpty = true;
				}
				if (!string.IsNullOrEmpty(ev)) gv.EmptyDataText = ev;
			}
		  
		  rowLimit = _RowLimit ;
			if (HttpContext.Current.Request.QueryString["rowlimit"] != null) {
				rowLimit = int.Parse(HttpContext.Current.Request.QueryString["rowlimit"]);
			}
			
			// max nbr of rows
			if (rowLimit>0) {
			  // A positive row limit turns on paging with that page size; the "paging=1" option
			  // adds the page change handler and pager styles.
			  gv.AllowPaging=true;
				gv.PageSize=rowLimit;
			  gv.PagerStyle.CssClass = "AEBDpager";
        if (enablePaging) {
					if (trace) dmp+="<li>Paging="+rowLimit;
            gv.PageIndexChanging += new GridViewPageEventHandler(gv_PageIndexChanging);
            cssStyle = ".AEBDpager A {font-size:14px} .AEBDpager TD {min-width:18px;text-align:center} "+cssStyle ;
        }
			}
			
			base.CreateChildControls ();
			
			if (trace) dmp+="<li>adding GV..";
			// Added after the header literal so that it renders below it.
			this.Controls.Add(gv);
			
		  // remove pager row hack
      if (enablePaging)
        gv.PagerTemplate = null;
				
		}
		
		// a method of its own: where the host has no WebPartManager, the caller's try catches the failure
		private void ReadWebPartManager() {
			// Sets hasManager, which later decides whether the install date can be saved.
			WebPartManager awebpartmanager = WebPartManager.GetCurrentWebPartManager( Page );
			hasManager = awebpartmanager != null;
			if (awebpartmanager != null) {
				if (awebpartmanager.DisplayMode == WebPartManager.EditDisplayMode) {
					wpEditing =true;
				}
				if (trace) dmp+= "<li>wpManager=" + wpEditing ;
				if (awebpartmanager.DisplayMode == WebPartManager.DesignDisplayMode) {
					pageDesignMode = true;
				}
				if (trace) dmp+= "<li>DesignMode=" + pageDesignMode ;
				
				if (wpEditing || pageDesignMode)
					sendEmails = false;
			}
		}
		
		/// <summary>
		/// Fixes the working values for the data load; numeric query parameters are read with
		/// int.Parse, so text that is not a number lands in the catch-free path and throws.
		/// </summary>
		protected override void OnLoad(EventArgs e) {
			
			isDisabled = Page.Request.QueryString["AEdisabled"]=="1" || this.Title.EndsWith("/disabled");
			if (isDisabled) return;
			
			dmp += "<li><b>ONLOAD</b>";
			
			isTile = HttpContext.Current.Request.QueryString["wp"] != null;
			if (isTile) thumbWidth = 42;
			
			isSPFx = !string.IsNullOrEmpty(Page.Request.QueryString["ifr"]);
			
			viewOption = _ViewOption;
			if (HttpContext.Current.Request.QueryString["type"] != null) {
				string viewType = HttpContext.Current.Request.QueryString["type"];
				int viewNbr = 0;
				// Only numbers are accepted here; a name leaves the stored view option in place.
				if (int.TryParse(viewType, out viewNbr)) {
					viewOption = (ViewOptions) viewNbr;
				}
			}
			dmp += "<li>ViewOption=" + viewOption;
			
			daysToShow = _DaysToShow;
			if (HttpContext.Current.Request.QueryString["future"] != null) {
				daysToShow = int.Parse(HttpContext.Current.Request.QueryString["future"]);
			}
			
			daysPast = _DaysPast;
			// The app setting overrides the property, and the "past" query parameter overrides
			// both.
			string configDaysPast = System.Configuration.ConfigurationSettings.AppSettings["AEBD_DaysPast"];
			if (!string.IsNullOrEmpty(configDaysPast)) {
				daysPast = int.Parse(configDaysPast);
			}
			if (HttpContext.Current.Request.QueryString["past"] != null) {
				daysPast = int.Parse(HttpContext.Current.Request.QueryString["past"]);
			}
			
			anniYears = _AnniversaryYears;
			if (HttpContext.Current.Request.QueryString["anniversaryyears"] != null) {
				anniYears = int.Parse(HttpContext.Current.Request.QueryString["anniversaryyears"]);
			}
			
			fieldTemplate = _Template;
			if (HttpContext.Current.Request.QueryString["template"] != null) {
				fieldTemplate = HttpContext.Current.Request.QueryString["template"];
			}
			// With no template nothing is loaded, and RenderContents shows the "not configured"
			// text.
			if (string.IsNullOrEmpty(fieldTemplate)) return;
			
			// Trimming stops empty entries at the ends. Hidden AccountName and Manager columns are
			// appended when no entry contains those names, as a substring check.
			fieldTemplate = fieldTemplate.Trim(';');
			// account name is needed for user photos and presence
			if (SPVersion >= 15 && !fieldTemplate.Contains("AccountName")) {
				fieldTemplate += ";!AccountName";
			}
			if (_CCManager && !fieldTemplate.Contains("Manager")) {
				fieldTemplate += ";!Manager";
			}
			
			// The order matters: EnsureChildControls creates gv, and PopulateDataset fills
			// myTable, its grid columns, sort and filter before binding.
			try {
				base.OnLoad(e);
				EnsureChildControls();
				PopulateDataset();
				
				// Set before DataBind because gv_RowDataBound reads hiddens for card layouts.
				hiddens = fieldTemplate.Split(';');
				gv.DataSource = myTable;
				gv.DataBind();
				nbrRows = gv.Rows.Count;
				dmp += "<li>Nbr. of records=" + nbrRows;
				
				// When a name column carries the profile link, the separate PersonalSpace column
				// is hidden.
				if (mySiteLink == "LastName" || mySiteLink == "PreferredName") {
					if (personalSpaceColumn >= 0) gv.Columns[personalSpaceColumn].Visible = false;
				}
				
				// hidden columns start with '!'
				for (int i=0; i<hiddens.Length; i++) {
					// Hidden flags follow template positions, which match grid column positions.
					if (hiddens[i].StartsWith("!")) gv.Columns[i].Visible = false;
				}
			} catch (Exception oops) {
				// Clearing the controls leaves only errorText and the trace to render.
				this.Controls.Clear();
				errorText += "OnLoad error: " + oops.Message;
				dmp += "<li>OnLoad error: " + oops.StackTrace;
			}
		}
		
		/// <summary>
		/// Adds the logins of a group's members to GroupMemberNames and calls itself for nested
		/// security groups. Claims logins keep the text after "w|", and suppressDomain drops
		/// "DOMAIN\".
		/// </summary>
		private void ResolveGroup(SPWeb web, string name, bool suppressDomain) {
			
			string lname = name;
			
			if (trace) dmp+= "<li>calling resolve.. "+name;
			
			bool isMax;
			
			// On 2013 or with "/claims", a display name is first mapped to the domain group's
			// login by scanning all users of the web.
			if ((SPVersion >= 15 || useClaims) && !lname.StartsWith("c:")) {
				if (trace) dmp+= "<li>searching for domain group "+lname ;
				try {
					string searchName = lname.ToLower();
					foreach (SPUser lgroup in SPContext.Current.Web.AllUsers) {
						if (lgroup.IsDomainGroup) {
							if (trace) dmp+= "<li>Domain Group="+lgroup.LoginName+" | "+lgroup.Name ;
							if (lgroup.Name.ToLower() == searchName) {
								lname = lgroup.LoginName;
								if (trace) dmp+= "<li>Domain Group SID found.." ;
								break;
							}
						}
					}
				} catch (Exception oops) {
					if (trace) dmp+= "<li>SPUser Error:"+oops.Message ;
				}
			}
			
			
			// Returns at most 3999 principals; a null result means the group has no members.
			SPPrincipalInfo[] users = SPUtility.GetPrincipalsInGroup(web,lname,3999,out isMax);
			
			if (users == null) {
				if (trace) dmp+= "<li>..group is empty";
				return;
			} else {
			
				foreach (SPPrincipalInfo info in users)
				{
					if (info.PrincipalType == SPPrincipalType.SecurityGroup) {
						try {
						if (trace) dmp+= "<li>recursive resolving.. " + info.LoginName;
						ResolveGroup(web,info.LoginName,suppressDomain);
						} catch (Exception oops) {
							errorText += "<br>Resolve Error:"+oops.Message ;
						}
					} else {
						
						string mLoginName = info.LoginName ;
						if (trace) dmp+= "<br> - group user ("+lname+")="+mLoginName;
						
						// "i:0#.w|dom\jo" becomes "dom\jo", which matches the AccountName format
						// of profiles.
						if (mLoginName.Contains("w|")) {
							int wpos = mLoginName.LastIndexOf("w|");
							mLoginName=mLoginName.Substring(wpos+2);
						}
						
						if (suppressDomain) {
							// show users including their siteID but suppress the domain name
							int pos = mLoginName.IndexOf("\\");
							if (pos > 0) {
								mLoginName=mLoginName.Substring(pos+1);
							}
						}
							
						GroupMemberNames.Add(mLoginName.ToLower()) ;
						
					}
				}
				
			}

		}
		
		/// <summary>
		/// Builds myTable and the grid columns from the template, resolves the group filter, reads
		/// profiles elevated and keeps those whose date falls into the window. It then sets the
		/// sort and row filter on the default view. Each failing stage adds to errorText and
		/// returns.
		/// </summary>
		private void PopulateDataset()
		{
			
			dmp+= "<li><b>POPULATEDATASET</b>";
			
			// The template is split four times so that columns, formats, styles and captions stay
			// aligned by position.
			string[] columns = fieldTemplate.Split(';');
			
			formats = fieldTemplate.Split(';');
			styles = fieldTemplate.Split(';');
			
			string[] caption = fieldTemplate.Split(';');
			string sortExpression = "" ;
			string sortExpressionSD = "" ;
			
			string userProfileURL = HttpContext.Current.Request.Url.AbsoluteUri ;
			if (userProfileURL.Contains("?")) userProfileURL = userProfileURL.Remove(userProfileURL.IndexOf("?"));
			
			try {
				
				myTable = new DataTable();
				
				for (int i=0; i<columns.Length; i++) {
					
					// styles
					if (styles[i].Contains(":") && !styles[i].Contains("=") && !styles[i].Contains("http:") && !styles[i].Contains("https:") ) {
						// An entry with ":" but no "=" or URL scheme carries a style.
						// "FirstName:color:red,font-weight:bold" gives column "FirstName" and
						// style "color:red;font-weight:bold".
						int y = styles[i].IndexOf(":");
						styles[i] = styles[i].Substring(y+1);
						styles[i] = styles[i].Replace(",",";");
						columns[i] = columns[i].Substring(0,y);
						formats[i] = formats[i].Substring(0,y);
					} else {
						styles[i] = "";
					}
					
					// sorting
					columns[i] = columns[i].Trim();
					if (columns[i].StartsWith("!")) {
						columns[i]=columns[i].TrimStart('!');
					}
					if (columns[i].StartsWith("^")) {
						columns[i]=columns[i].TrimStart('^');
					}
					// The sort name drops any "=" snippet and "|" caption.
					string sasc = columns[i] ;
					if (sasc.Contains("=")) {
						int y = sasc.IndexOf("=");
						sasc = sasc.Substring(0,y);
					}
					if (sasc.Contains("|")) {
						int y = sasc.IndexOf("|");
						sasc = sasc.Substring(0,y);
					}
					// "***" sets the ascending secondary sort, "**" the descending primary and "*"
					// the ascending primary. Longer prefixes are tested first because "***" also
					// starts with "*". "**SPS-HireDate" gives "SPS-HireDate DESC".
					if (columns[i].StartsWith("***")) {
						// ascending secondary sort column
						columns[i] = columns[i].Substring(3);
						sortExpressionSD = sasc.Substring(3);
					} else if (columns[i].StartsWith("**")) {
						// descending primary sort column
						columns[i] = columns[i].Substring(2);
						sortExpression = sasc.Substring(2) + " DESC";
					} else if (columns[i].StartsWith("*")) {
						// ascending primary sort column
						columns[i] = columns[i].TrimStart('*');
						sortExpression = sasc.TrimStart('*');
					}

					// formatting
					if (columns[i].Contains("=")) {
						// The snippet runs from the "=" on; "¦" stands for ";" and {url} becomes
						// the current page URL without its query.
						int ii = columns[i].IndexOf("=");
						formats[i] = columns[i].Substring(ii).Replace("¦",";");
						formats[i] = formats[i].Replace("{url}",userProfileURL);
						columns[i] = columns[i].Substring(0,ii);
					}
					
					//caption
					caption[i] = columns[i];
					// "FirstName|Name" gives property FirstName with the header "Name".
					if (columns[i].Contains("|")) {
						int ci = columns[i].IndexOf("|");
						caption[i] = columns[i].Substring(ci+1) ;
						columns[i] = columns[i].Substring(0,ci);
					}
					
					DataColumn dtc = new DataColumn();
					// Date columns are typed DateTime so that sorting and date filters compare
					// dates instead of text.
					if (columns[i] == "SPS-Birthday" || columns[i] == "SPS-HireDate" || columns[i] == customDOB || columns[i] == customDOH) {
						dtc.DataType = Type.GetType("System.DateTime");
					} else {
						dtc.DataType = Type.GetType("System.String");
					}
					dtc.ColumnName = columns[i];
					
					myTable.Columns.Add(dtc);
					
				}
				
				// The anniversary date in the current or next year, filled per row, so
				// anniversaries sort by upcoming day and not by hire year.
				if (viewOption == ViewOptions.Anniversaries || viewOption == ViewOptions.Every_N_Years_Anniversaries || viewOption == ViewOptions.Yearly_Anniversaries) {
					DataColumn hireMonthDayColumn = new DataColumn();
					hireMonthDayColumn.DataType = Type.GetType("System.DateTime");
					hireMonthDayColumn.ColumnName = "HireDateNoYear";
					myTable.Columns.Add(hireMonthDayColumn);
					sortByHireDateNoYear = true;
				}

			} catch (Exception oops) {
				errorText+="<br>DataTable Error: "+oops.Message;
				return;
			}
			
			// group filtering
			
			if (!string.IsNullOrEmpty(_GroupFilter)) {
				
				// Membership is collected first; profiles are later kept only if their account is
				// in GroupMemberNames.
				SPSecurity.CodeToRunElevated elevatedCode = null;
				
				string groupFilter = _GroupFilter;
				bool suppressDomain = false;
				if (groupFilter.EndsWith("/suppressdomain")) {
					suppressDomain = true ;
					groupFilter = groupFilter.Replace("/suppressdomain","");
				}
				if (groupFilter.EndsWith("/claims")) {
					useClaims = true ;
					groupFilter = groupFilter.Replace("/claims","");
				}
				
        SPWeb myWeb=SPContext.Current.Web;
				
				// "@" names directory groups, and every name in a ";" list keeps its own leading
				// "@", because each is cut with Substring(1).
				if (groupFilter.StartsWith("@")) {
					
					// optional one-off group
					
					bool maxCount;
					
					bool asElevated = false;
					if (groupFilter.StartsWith("@@")) {
						asElevated = true;
						groupFilter = groupFilter.Replace("@@","@");
					}
					
					// "@Group|dom\a;dom\b" adds the listed accounts directly. Claims names ("@c:")
					// contain "|" themselves and are not split.
					if (groupFilter.Contains("|") && !groupFilter.StartsWith("@c:")) {
						// optional one-off group members
						int pos = groupFilter.IndexOf("|");
						string[] ad = groupFilter.Substring(pos+1).Split(';');
						groupFilter = groupFilter.Substring(0,pos);
						for (int j=0; j<ad.Length; j++) {
							if (trace) dmp+= "<li>AD OneOff="+ad[j];
							GroupMemberNames.Add(ad[j].ToLower());
						}
					}
					
					// "@@" resolves the groups under the application pool account with a site
					// opened for that purpose.
					if (asElevated) {
						string ProcAccount = WindowsIdentity.GetCurrent().Name ;
						string ThreadAccount = Thread.CurrentPrincipal.Identity.Name;
						if (trace) dmp += "<li>Acounts A="+ProcAccount+"; "+ThreadAccount ;
						
						SPSecurity.RunWithElevatedPrivileges(delegate() {
							ProcAccount = WindowsIdentity.GetCurrent().Name ;
							ThreadAccount = Thread.CurrentPrincipal.Identity.Name;
							if (trace) dmp += "<li>Acounts B="+ProcAccount+"; "+ThreadAccount ;
							using (SPSite eSite = new SPSite(myWeb.Site.Url))
							{
								using (SPWeb eWeb = eSite.OpenWeb())
								{
									try {
										string[] groupNames = groupFilter.Split(';');
										for (int g=0 ; g<groupNames.Length ; g++){
											SPPrincipalInfo[] adGroupUsers = SPUtility.GetPrincipalsInGroup(eWeb,groupNames[g].Substring(1),3999,out maxCount);
											foreach (SPPrincipalInfo adGroupUser in adGroupUsers) {
												if (trace) dmp+= "<li>AD Group (elevated)="+adGroupUser.DisplayName+"; "+adGroupUser.LoginName;
												GroupMemberNames.Add(adGroupUser.LoginName.ToLower());
											}
										}
									} catch (Exception oops) {
										errorText += "<br>AD Group Filter Error (elevated):"+oops.Message ;
									}
								}
							}
						});
						
					} else {
						
						try {
							string[] groupNames = groupFilter.Split(';');
							for (int g=0 ; g<groupNames.Length ; g++){
								ResolveGroup(myWeb,groupNames[g].Substring(1),suppressDomain);
							}
						} catch (Exception oops) {
							errorText += "<br>AD Group Filter Error:"+oops.Message ;
							return;
						}
						
					}
					
				} else {
					
					// SP Group
					
					bool asElevated = false;
					// SharePoint groups are looked up by name in the web, elevated with
					// "/elevated"; a missing group throws and ends the load with an error.
					if (groupFilter.EndsWith("/elevated")) {
						asElevated = true ;
						groupFilter = groupFilter.Replace("/elevated","");
					}
					
					if (asElevated) {
						if (elevatedCode == null) {
						elevatedCode = new SPSecurity.CodeToRunElevated(delegate() {
							using (SPSite eSite = new SPSite(myWeb.Site.Url))
							{
								using (SPWeb eWeb = eSite.OpenWeb())
								{
									try {
										string[] groupNames = groupFilter.Split(';');
										for (int g=0 ; g<groupNames.Length ; g++){
											if (trace) dmp+= "<li>resolving group (elevated):"+groupNames[g];
											SPGroup myGroup = eWeb.Groups[groupNames[g]];
											foreach (SPUser gUser in myGroup.Users) {
												string displayName = gUser.LoginName ;
												if (trace) dmp+= "<li>-"+gUser.Name+"; "+displayName;
												if (displayName.Contains("w|")) {
													int epos = displayName.LastIndexOf("w|");
													displayName=displayName.Substring(epos+2);
												}
												GroupMemberNames.Add(displayName.ToLower());
											}
										}
									} catch (Exception oops) {
										errorText += "<br>Group Filter Error: "+oops.Message ;
										return;
									}
								}
							}
						});
						}
						SPSecurity.RunWithElevatedPrivileges(elevatedCode);
						
					} else {
						
						try {
							string[] groupNames = groupFilter.Split(';');
							for (int g=0 ; g<groupNames.Length ; g++){
								if (trace) dmp+= "<li>resolving group:"+groupNames[g];
								SPGroup myGroup = myWeb.Groups[groupNames[g]];
								foreach (SPUser gUser in myGroup.Users) {
									string displayName = gUser.LoginName ;
									if (trace) dmp+= "<li>-"+gUser.Name+"; "+displayName;
									if (displayName.Contains("w|")) {
										int epos = displayName.LastIndexOf("w|");
										displayName=displayName.Substring(epos+2);
									}
									GroupMemberNames.Add(displayName.ToLower());
								}
							}
						} catch (Exception oops) {
							errorText += "<br>Group Filter Error: "+oops.Message ;
							return;
						}
					
					}
					
				}
				
			}

      
			// Empty site name uses the current service context, "current" the current site, and
			// any other value opens that site, which the finally block disposes.
			SPServiceContext context = null;
      
			// get service context
      SPSite tempSite = null;
			try {
        if (!string.IsNullOrEmpty(siteName)) {
          if (siteName.ToLower()=="current") {
						tempSite=SPContext.Current.Site;
					} else {
						tempSite = new SPSite(siteName);
					}
          context = SPServiceContext.GetContext(tempSite);
        } else {
          context = SPServiceContext.Current;
        }

				// get all user profiles
				try {

          string accountName="";
          int reason = 0 ;
					
					int cacheDuration = _CacheDuration;
					if (HttpContext.Current.Request.QueryString["cache"] != null) {
						cacheDuration = int.Parse(HttpContext.Current.Request.QueryString["cache"]);
					}
					
					UserProfileManager upman = null ;
					HttpContext saveContext = null;
					
					// HttpContext.Current is cleared while elevated so UserProfileManager runs as
					// the application pool account. Every exit path restores it from saveContext.
					SPSecurity.RunWithElevatedPrivileges(delegate() {
						
						try {
						
					    saveContext = HttpContext.Current ;
					    HttpContext.Current = null ;

						if (trace) dmp+= "<li>Privacy="+ignorePrivacy;

						// Privacy mode "1" and "2" pick the matching UserProfileManager
						// constructor; "3" instead hides private birthdays and hire dates profile
						// by profile.
						if (ignorePrivacy ==  "1") {
								upman = new UserProfileManager(context,true);
							} else if (ignorePrivacy == "2") {
								upman = new UserProfileManager(context,false);
							} else {
								upman = new UserProfileManager(context);
							}

							string tempProperty = "";
							try {
								// Checks that each column names a profile property, with Presence
								// read as WorkEmail. The first unknown name stops the load and is
								// reported.
								for (int i=0; i < columns.Length; i++) {
									string cc = columns[i] ;
									if (cc=="Presence") cc="WorkEmail";
									tempProperty = cc;
									ColumnNames.Add(upman.Properties.GetPropertyByName(cc).DisplayName) ;
								}
							} catch (Exception oops) {
							    if (HttpContext.Current == null) HttpContext.Current = saveContext;
								errorText+="<br>User Profile Property Error for <b>"+tempProperty+"</b>: "+oops.Message ;
								return;
							}
							
							int nbrProfiles = 0 ;

							int weekDay = (int) siteToday.DayOfWeek ;
							if (trace) dmp += "<li>Day of week="+weekDay;
							
							// The window starts at midnight daysPast days back and ends daysToShow
							// days after the current site time. On a Friday with daysToShow below
							// 2, the weekend is added, so daysToShow 1 reaches Monday.
							DateTime dtFrom = siteToday.Subtract(new TimeSpan(daysPast,0,0,0));
							DateTime dtTo = siteNow.AddDays(daysToShow);
							if (includeWeekend && weekDay == (int) DayOfWeek.Friday && daysToShow < 2) dtTo = dtTo.AddDays(2);
							
							// 182 past with 182 future selects the first through last day of the
							// current year.
							if (daysPast==182 && daysToShow==182) {
								// show birthdays to the end of the year
								int yearNday = siteToday.DayOfYear;
								dtFrom = siteToday.AddDays(-yearNday+1);
								dtTo = siteToday.AddDays(365 - yearNday);
							}
							// The month and week restrictions replace the computed window; the
							// week one runs Sunday to Saturday.
							if (_OnlyCurrentMonth) {
								int monthDay = siteToday.Day;
								dtFrom = siteToday.Subtract(new TimeSpan(monthDay-1,0,0,0));
								dtTo=dtFrom.AddMonths(1);
								dtTo=dtTo.AddDays(-1);
							}
							if (_OnlyCurrentWeek) {
								try {
									dtFrom=siteToday.AddDays(- weekDay);
									dtTo = dtFrom.AddDays(6);
								} catch (Exception oops) {
								  if (HttpContext.Current == null) HttpContext.Current = saveContext;
									errorText += "<br>Current Week Error:"+oops.Message;
									return;
								}
							}
							DateTime dtCy = DateTime.Today ; DateTime upday = DateTime.Today ; DateTime hdate = DateTime.Today ;
							if (trace) dmp+= "<li>fromDate="+dtFrom;
							if (trace) dmp+= "<li>toDate="+dtTo;
							// for anniYears == 1
							bool isValid = false ;
							// Length of the anniversary period in days: anniYears 5 gives 1826.25.
							double anniversDays = 365.25 * anniYears ;
							reason = 1;
							
							// Cached per part, or under one shared key with "globalcache=1" or the
							// AESD_Cache app setting. The saved context is used because
							// HttpContext.Current is null here.
							string mycacheKey = "AEBDupman" + this.ID ;
							string aesdglobalcache=System.Configuration.ConfigurationSettings.AppSettings["AESD_Cache"] ;
							if (_Options.Contains("globalcache=1") || aesdglobalcache=="1")
								mycacheKey = "AESDGlobalCache" ;
							
						  ArrayList uprofiles;
						  // The profile list is read in full and cached with an absolute expiry; a
						  // duration of 0 reads it every time and stores nothing.
						  if (saveContext.Cache[mycacheKey] == null || cacheDuration == 0) { 
						    if (trace) dmp+= "<li>getting UP|"+mycacheKey;
						    uprofiles = new ArrayList();
						    IEnumerator e = upman.GetEnumerator() ;
						    e.Reset() ;
						    while (e.MoveNext()) {
						      uprofiles.Add((UserProfile)e.Current);
						    }
						    if (cacheDuration>0) {
						      saveContext.Cache.Insert(mycacheKey, uprofiles,null, DateTime.Now.AddMinutes(cacheDuration), TimeSpan.Zero);
						      if (trace) dmp += "<li>UP added to cache..";
						    }
						  } else {
						    if (trace) dmp+= "<li>fetching UP from cache  using "+mycacheKey;
						    uprofiles = (ArrayList) saveContext.Cache[mycacheKey];
						    if (trace) dmp += "<li>UP fetched from cache..";
						  }

							foreach (UserProfile upObject in uprofiles)
							{
                nbrProfiles++;
								
								isValid = false ;
								
								bool addME = true ;
								// Profiles without an AccountName skip the group check.
								if (upObject["AccountName"] != null && upObject["AccountName"].Value != null) {
									accountName = upObject["AccountName"].ToString();
									if (!string.IsNullOrEmpty(_GroupFilter)) {
										if (!GroupMemberNames.Contains(accountName.ToLower())) {
											if (trace) dmp+= "<li>skipping group member "+accountName ;
											addME = false;
										}
									}
								}
								
								if (addME) {
									
									// birthday or hire date?
									if (viewOption == ViewOptions.Birthdays) {
										
										// Custom birth dates take precedence over SPS-Birthday;
										// reason marks the stage in error messages.
										reason = 10;
										if (!string.IsNullOrEmpty(customDOB)) {
											if (upObject[customDOB].Value != null) {
												if (ignorePrivacy == "3" && upObject[customDOB].Privacy == Privacy.Private) {
													if (trace) dmp+= "<li>Birthday for " + accountName + " igonred..";
													isValid = false;
												} else {
													string tempBD = upObject[customDOB].ToString();
													// A 29 February in these text forms is treated as
													// the 28th so the current year can hold it.
													if (tempBD == "29.02") tempBD = "28.02";
													if (tempBD == "29.2") tempBD = "28.02";
													if (tempBD == "02/29") tempBD = "02/28";
													if (tempBD == "2/29") tempBD = "2/28";
													if (trace) dmp+= "<li>"+accountName+"|DOB="+tempBD ;
													DateTime customBD = System.DateTime.Today;
													// ddmmyy reads six digits, and year digits below 30
													// land in the 2000s and the rest in the 1900s;
													// dd-mm-yyyy reads fixed positions 0, 3 and 6.
													if (customDOBfmt == "ddmmyy") {
														int dd = int.Parse(tempBD.Substring(0,2));
														int mm = int.Parse(tempBD.Substring(2,2));
														int yy = int.Parse(tempBD.Substring(4,2))+1900;
														if (yy<1930) yy += 100;
														customBD=new System.DateTime(yy,mm,dd);
													} else if (customDOBfmt == "dd-mm-yyyy") {
														int dd = int.Parse(tempBD.Substring(0,2));
														int mm = int.Parse(tempBD.Substring(3,2));
														int yy = int.Parse(tempBD.Substring(6,4));
														customBD=new System.DateTime(yy,mm,dd);
													} else {
														customBD = System.DateTime.Parse(tempBD);
													}
													// The true year is kept for ages, while upday keeps
													// month and day in leap year 2000 for display and
													// sorting.
													birthYears[accountName] = customBD.Year;
													upday = new System.DateTime(2000,customBD.Month,customBD.Day) ;
													if (customBD.Month==2 & customBD.Day==29) customBD = customBD.AddDays(-1) ;
													if (trace) dmp+= "|tempBD="+customBD;
													dtCy = System.DateTime.Now;
													// This year's birthday; if it lies before the window
													// start it moves to next year, so windows across the
													// year end work. upday moves to 2001 so it sorts
													// after this year's entries.
													hdate = new System.DateTime(dtCy.Year,customBD.Month,customBD.Day) ;
													if (hdate < dtFrom) {
														hdate = hdate.AddYears(1);
														upday = upday.AddYears(1);
													}
													if (trace) dmp+="|ubd="+hdate;
													isValid = (dtFrom <= hdate) && (hdate <= dtTo);
													
													// anniversary
													if (customDOBfmt == "ddmmyy" || customDOBfmt == "dd-mm-yyyy") {
														// With a full year and anniYears above 1, only every
														// N-th birthday qualifies. mdays is the day offset
														// around the nearest multiple: with N 10 (3652
														// days), 3650 days old and daysToShow 7, (3657 %
														// 3652) - 7 = -2, so the birthday is 2 days ahead
														// and valid.
														hdate = customBD;
														if (anniYears > 1) {
															// now display only the right paginated years subject to the range...
															TimeSpan dd = System.DateTime.Now - customBD;
															int mdays = ( dd.Days + daysToShow ) % (int)anniversDays - daysToShow;
															if (trace) dmp += "/mod="+mdays;
															isValid = (mdays >= 0 && mdays <= daysPast) || (mdays < 0 && !(-mdays > daysToShow)) ;
															if (dd.Days < 365 - daysPast)
																isValid = false;
															//not within this year
															if (dtCy.Year == customBD.Year) isValid = false;
														}
													}
													
													if (trace) if (isValid) dmp += " <font color=red>OK</font>" ;
												}
											}
										} else if (upObject["SPS-Birthday"] != null && upObject["SPS-Birthday"].Value != null) {
											if (ignorePrivacy == "3" && upObject["SPS-Birthday"].Privacy == Privacy.Private) {
												if (trace) dmp+= "<li>Birthday for " + accountName + " igonred..";
												isValid = false;
											} else {
												DateTime tempBD = (DateTime)Convert.ChangeType( upObject["SPS-Birthday"].Value, typeof(System.DateTime));
												upday = new System.DateTime(2000,tempBD.Month,tempBD.Day) ;
												if (tempBD.Month==2 & tempBD.Day==29) tempBD = tempBD.AddDays(-1) ;
												dtCy = System.DateTime.Now;
												hdate = new System.DateTime(dtCy.Year,tempBD.Month,tempBD.Day) ;
												// across year change (e.g. if entire range covers
												// 28.12 to 4.1)
												if (hdate < dtFrom) {
													hdate = hdate.AddYears(1);
													upday = upday.AddYears(1);
												}
												if (trace) dmp+= "<li>"+accountName+"="+hdate+"|"+upday;
												isValid = (dtFrom <= hdate) && (hdate <= dtTo);
											}	
										} else {
											if (trace) dmp+= "<li>"+accountName+" skipped";
										}
									} else if (viewOption == ViewOptions.New_Hires) {
										
										// reports on next 'daysToShow' (inclusive daysPast) working days
										// weekly report	-> daysPast=0 / daysToShow=4
										// end of month report -> daysPast=0 / daysToShow=2
										// Monday only -> daysPast=1 / daysToShow=1
										
										reason = 20;
										// New hires are judged by the hire date itself against the
										// window.
										if (!string.IsNullOrEmpty(customDOH)) {
											reason = 21;
											if (upObject[customDOH].Value != null) {
												reason = 22;
												// Custom hire dates use the same dd-mm-yyyy and
												// ddmmyy rules as custom birth dates.
												if (customDOHfmt=="dd-mm-yyyy") {
													int dd = int.Parse(upObject[customDOH].ToString().Substring(0,2));
													int mm = int.Parse(upObject[customDOH].ToString().Substring(3,2));
													int yy = int.Parse(upObject[customDOH].ToString().Substring(6,4));
													hdate = new System.DateTime(yy,mm,dd);
												} else if (customDOHfmt=="ddmmyy") {
													int dd = int.Parse(upObject[customDOH].ToString().Substring(0,2));
													int mm = int.Parse(upObject[customDOH].ToString().Substring(2,2));
													int yy = int.Parse(upObject[customDOH].ToString().Substring(4,2))+1900;
													if (yy<1930) yy += 100;
													hdate=new System.DateTime(yy,mm,dd);
												} else {
													hdate = System.DateTime.Parse(upObject[customDOH].ToString());
												}
												if (trace) dmp+= "<li>"+accountName+":"+hdate+";"+upObject[customDOH].ToString();
												isValid = (dtFrom <= hdate) && (hdate <= dtTo);
											}
										} else if (upObject["SPS-HireDate"] != null && upObject["SPS-HireDate"].Value != null) {
											
											hdate = (DateTime)Convert.ChangeType(upObject["SPS-HireDate"].Value, typeof(System.DateTime));
											if (trace) dmp+= "<li>"+accountName+":"+hdate+";"+daysPast;
											isValid = (dtFrom <= hdate) && (hdate <= dtTo);
											
										}
										
									} else {
										
										// Anniversary views; custom hire date first, then
										// SPS-HireDate.
										reason = 30;
										if (!string.IsNullOrEmpty(customDOH)) {
											if (upObject[customDOH].Value != null) {
												if (customDOHfmt=="dd-mm-yyyy") {
													int dd = int.Parse(upObject[customDOH].ToString().Substring(0,2));
													int mm = int.Parse(upObject[customDOH].ToString().Substring(3,2));
													int yy = int.Parse(upObject[customDOH].ToString().Substring(6,4));
													hdate = new System.DateTime(yy,mm,dd);
												} else if (customDOHfmt=="ddmmyy") {
													int dd = int.Parse(upObject[customDOH].ToString().Substring(0,2));
													int mm = int.Parse(upObject[customDOH].ToString().Substring(2,2));
													int yy = int.Parse(upObject[customDOH].ToString().Substring(4,2))+1900;
													if (yy<1930) yy += 100;
													hdate=new System.DateTime(yy,mm,dd);
												} else {
													hdate = System.DateTime.Parse(upObject[customDOH].ToString());
												}
												TimeSpan diff = System.DateTime.Now - hdate;
												if (trace) dmp+= "<li>"+accountName+":"+hdate+";"+upObject[customDOH].ToString()+"/"+diff.Days+";"+anniversDays;
												
												// needs to be independent from year!
												if (viewOption == ViewOptions.Yearly_Anniversaries) {
													// This year's anniversary, moved to next year if
													// already past and hired before this year. Staff
													// with fewer than 365 - daysToShow days are
													// excluded, so a hire is not counted as its own
													// anniversary.
													if (hdate.Month==2 & hdate.Day==29) hdate = hdate.AddDays(-1) ;
													dtCy = System.DateTime.Now;
													DateTime xdate = new System.DateTime(dtCy.Year,hdate.Month,hdate.Day) ;
													if (xdate < dtFrom) {
														if (hdate.Year < dtCy.Year) xdate = xdate.AddYears(1);
													}
													isValid = (dtFrom <= xdate) && (xdate <= dtTo) && !(diff.Days < 365 - daysToShow);
												} else if (viewOption == ViewOptions.Every_N_Years_Anniversaries) {
													// now display only the right paginated years subject to the range...
													int mdays = ( diff.Days + daysToShow ) % (int)anniversDays - daysToShow;
													if (trace) dmp += "/mod="+mdays;
													// The same every-N-years offset test as for
													// birthdays; anyone employed under about a year, or
													// hired this year, is excluded.
													isValid = (mdays >= 0 && mdays <= daysPast) || (mdays < 0 && !(-mdays > daysToShow)) ;
													if (diff.Days < 365 - daysPast)
														isValid = false;
													//not within this year
													if (System.DateTime.Now.Year == hdate.Year) isValid = false; 
												} else {
													// Plain anniversaries: days since hire in
													// (anniversDays - daysToShow, anniversDays], so one
													// year with daysToShow 7 matches 359 to 365 days.
													isValid = (diff.Days <= anniversDays) && (diff.Days > anniversDays - daysToShow);
												}
											}
											
										} else if (upObject["SPS-HireDate"] != null && upObject["SPS-HireDate"].Value != null) {
											if (ignorePrivacy == "3" && upObject["SPS-HireDate"].Privacy == Privacy.Private) {
												if (trace) dmp+= "<li>Anniversary for " + accountName + " igonred..";
												isValid = false;
											} else {
												hdate = (DateTime)Convert.ChangeType( upObject["SPS-HireDate"].Value, typeof(System.DateTime));
												
												TimeSpan dd = System.DateTime.Now - hdate;
												if (trace) dmp+= "<li>"+accountName+":"+hdate+"/"+dd.Days+";"+anniversDays;
												// anniversary
												if (nbrAnniversaryYears > 0) {
													// anniversary years specified in Options
													for (int kk=0;kk<nbrAnniversaryYears;kk++) {
														// Each listed year is tried in turn and the first
														// match wins. A half year adds 182.625 days, so 12.5
														// gives 4565.625, matched from that minus daysToShow
														// up to that plus daysPast.
														if (anniversaryYears[kk] < 0) {
															// '.5' means check if midpoint of 6 months range falls within...
															anniversDays = 365.25 * -anniversaryYears[kk] + 182.625 ;
														} else {
															anniversDays = 365.25 * anniversaryYears[kk] ;
														}
														isValid = dd.Days <= anniversDays + daysPast && dd.Days >= anniversDays - daysToShow;
														if (trace) dmp+= "<br>CAY:"+anniversaryYears[kk]+"="+anniversDays+"/"+isValid;
														if (isValid) break ;
													}
												} else if (viewOption == ViewOptions.Yearly_Anniversaries) {
													// check anniversary date alone...
													if (hdate.Month==2 & hdate.Day==29) hdate = hdate.AddDays(-1) ;
													dtCy = System.DateTime.Now;
													DateTime xdate = new System.DateTime(dtCy.Year,hdate.Month,hdate.Day) ;
													if (xdate < dtFrom) {
														if (hdate.Year <= dtCy.Year) xdate = xdate.AddYears(1);
													}
													isValid = (dtFrom <= xdate) && (xdate <= dtTo) && !(dd.Days < 365 - daysToShow);
												} else if (viewOption == ViewOptions.Every_N_Years_Anniversaries) {
													// now display only the right paginated years subject to the range...
													int mdays = ( dd.Days + daysToShow ) % (int)anniversDays - daysToShow;
													if (trace) dmp += "/mod="+mdays;
													isValid = (mdays >= 0 && mdays <= daysPast) || (mdays < 0 && !(-mdays > daysToShow)) ;
													if (dd.Days < 365 - daysPast)
														isValid = false;
													// The month restriction compares the hire date's
													// month. The week restriction compares week numbers
													// (first four-day week, Monday start) of the hire
													// date and today.
													if (isValid && _OnlyCurrentMonth) {
														isValid = hdate.Month == siteToday.Month;
													} else if (isValid && _OnlyCurrentWeek) {
														System.Globalization.GregorianCalendar cal = new System.Globalization.GregorianCalendar(System.Globalization.GregorianCalendarTypes.Localized) ;
														int xWeek = cal.GetWeekOfYear(hdate, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
														int xCurrWeek = cal.GetWeekOfYear(siteToday, System.Globalization.CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
														isValid = xWeek == xCurrWeek ;
													}
												} else {
													isValid = dd.Days <= anniversDays + daysPast && dd.Days >= anniversDays - daysToShow;
												}
											}
										}
									}
							
									if (trace) if (isValid) dmp += " <font color=red>OK</font>" ;
								}

								if (isValid) {
									
									DataRow myRow = myTable.NewRow();
									
									// Fills one row; Presence reads WorkEmail, and properties
									// without a value leave the cell empty.
									for (int i=0;i<columns.Length;i++)
									{
										
										string cname = columns[i];
										if (cname=="Presence") cname="WorkEmail";
										try {
											if (upObject[cname].Value != null) {
												
												// In the birthday view the date columns get the
												// year-2000 or 2001 upday instead of the real birth
												// date.
												if (cname == "SPS-Birthday" || cname == customDOB) {
													if (viewOption == ViewOptions.Birthdays) {
														myRow[columns[i]]=upday;
														continue;
													}
												}
												
												if (cname == "SPS-HireDate" || cname == customDOH) {
													// anniversary -> put aside original date
													if (viewOption != ViewOptions.Birthdays) {
														myRow[columns[i]]=hdate;
														// HireDateNoYear moves 29 February to 1 March in
														// non-leap years, and to next year if before the
														// window start.
														if (sortByHireDateNoYear) {
															if (hdate.Month==2 && hdate.Day==29){
																if (!DateTime.IsLeapYear(System.DateTime.Now.Year)) hdate = hdate.AddDays(1);
															}
															dtCy = DateTime.Now;
															DateTime ldate = new System.DateTime(dtCy.Year,hdate.Month,hdate.Day) ;
															if (ldate < dtFrom){ 
																ldate = ldate.AddYears(1);
															}
															if (trace) dmp += "|hiredateNoyear="+ldate.ToShortDateString();
															myRow["HireDateNoYear"]=ldate;
														}
														continue ;
													}
												}
												
												// Other values are stored as the property value's
												// text.
												myRow[columns[i]]=upObject[cname].ToString();
												
											}
										} catch (Exception oops) {
											errorText+="<br>User Profile Property <b>"+cname+"</b>: "+oops.Message ;
										}
										
									} // for i
									
									myTable.Rows.Add(myRow) ;

								} // is valid

							} // using userprofiles
							
							// Restores the request context before leaving the elevated block.
							HttpContext.Current = saveContext ;

							if (trace) dmp+= "<li>Nbr of user profiles="+nbrProfiles;
							if (nbrProfiles == 0) errorText += "No User Profiles found" ;

						} catch (Exception oops) {

					    if (HttpContext.Current == null) HttpContext.Current = saveContext;
					    errorText+="<br>User Profile Error for "+accountName+" ("+reason+"): "+oops.Message ;
					    if (trace) dmp+= "<li>" + oops.StackTrace ;
						
						} // try read in profiles

					}); // elevated security
					
				} catch (Exception oops ) {
					errorText+="<br>Error retrieving User Profile: "+oops.Message;
					return;
				}
			
			} catch (Exception oops) { // get service context
				errorText+="<br>Unable to connect to SSP: "+oops.Message ;
				return ;
			} finally {
				// the site opened here (not the current one) is released once the profiles are read
				if (tempSite != null && siteName.ToLower() != "current") tempSite.Dispose();
			}
			
			// One BoundField per template column, with HTML encoding off so the markup from
			// gv_RowDataBound renders. The PersonalSpace and AccountName positions are recorded
			// here.
			gv.Columns.Clear();

			// define GV headers
			for (int i=0; i<columns.Length; i++)
			{
			
				try {
				BoundField bf = new BoundField();
				
				if (columns[i] == "PersonalSpace") {
					personalSpaceColumn = i;
				}
				
				if (columns[i] == "AccountName") {
					accountNameColumn = i;
				}

				bf.DataField = columns[i];
				bf.HeaderText = caption[i];
				bf.HtmlEncode = false ;
				if (columns[i] == "Presence" || columns[i] == "PictureURL") {
					bf.HeaderText = "" ;
				}
				bf.HeaderStyle.HorizontalAlign = HorizontalAlign.Left;
				
				bf.SortExpression = columns[i];
				
				gv.Columns.Add(bf);
				
				} catch {
					errorText += "<br>User Profile Property not found: "+columns[i];
					return ;
				}
			} // headers
			
			if (trace) dmp+= "<li>PersonalSpace="+personalSpaceColumn ;
			if (trace) dmp+= "<li>AccountName="+accountNameColumn;
			
			// sort
			string birthdayCol = "SPS-Birthday";
			if (viewOption == ViewOptions.Birthdays) {
				if (!string.IsNullOrEmpty(customDOB)) birthdayCol = customDOB;
			} else {
				if (!string.IsNullOrEmpty(customDOH)) {
					birthdayCol = customDOH ;
				} else {
					birthdayCol="SPS-HireDate";
				}
			}
			// Anniversary views sort by HireDateNoYear; an explicit "*" sort overrides that, with
			// any "***" column as tie-breaker.
			if (sortByHireDateNoYear) birthdayCol = "HireDateNoYear" ;
			if (!string.IsNullOrEmpty(sortExpression)) {
				birthdayCol=sortExpression;
				if (!string.IsNullOrEmpty(sortExpressionSD)) {
					birthdayCol += "," + sortExpressionSD ;
				}
			}
			if (trace) dmp+= "<li>SortBy="+birthdayCol;
			// The grid binds through the table's default view, so the sort and filter set here
			// apply to the bound rows.
			myTable.DefaultView.Sort = birthdayCol ;

			// optional property filter
			string propFilter = _PropertyFilter;
			if (HttpContext.Current.Request.QueryString["filter"] != null) {
				propFilter = HttpContext.Current.Request.QueryString["filter"];
			}
			if (!string.IsNullOrEmpty(propFilter)) {
				string xpropFilter = propFilter;
				if (xpropFilter.Contains("{")) {
					// Dates become "#short date#" DataView literals. Only the first {today+N} and
					// the first {today-N} are replaced, with N read as a 16-bit number, so
					// "{today-30}" becomes the date 30 days back.
					xpropFilter = xpropFilter.Replace("{today}","#"+System.DateTime.Today.ToShortDateString()+"#");
          // today+/today-
          try {
            if (xpropFilter.Contains("{today+")) {
              int p1 = xpropFilter.IndexOf("{today+");
              int p2 = xpropFilter.IndexOf("}",p1+1);
              if (p2>0) {
                string sDays = xpropFilter.Substring(p1+7,p2-p1-7);
								if (trace) dmp += "<li>nbrDays="+sDays;
                short nDays = Int16.Parse(sDays) ;
                xpropFilter = xpropFilter.Substring(0,p1) + "#" + System.DateTime.Today.AddDays(nDays).ToShortDateString() + "#" + xpropFilter.Substring(p2+1);
              }
            }
            if (xpropFilter.Contains("{today-")) {
              int p1 = xpropFilter.IndexOf("{today-");
              int p2 = xpropFilter.IndexOf("}",p1+1);
              if (p2>0) {
                string sDays = xpropFilter.Substring(p1+7,p2-p1-7);
								if (trace) dmp += "<li>nbrDays="+sDays;
                short nDays = Int16.Parse(sDays) ;
                xpropFilter = xpropFilter.Substring(0,p1) + "#" + System.DateTime.Today.AddDays(-nDays).ToShortDateString() + "#" + xpropFilter.Substring(p2+1);
              }
            }
          } catch (Exception oops) {
            errorText += "Property Filter Date Error:"+xpropFilter+"<br>"+oops.Message ;
          }
          // username
          SPUser loggedInUser = null ;
          try {
            SPWeb myWeb = SPContext.Current.Web ;
            loggedInUser = myWeb.CurrentUser ;
            if (loggedInUser != null) {
							if (trace) dmp+= "<li>CurrentUser="+loggedInUser.Name+"|"+loggedInUser.LoginName;
              // {username} takes the current user's display name and {uid} the login name.
              xpropFilter = xpropFilter.Replace("{username}",loggedInUser.Name);
              xpropFilter = xpropFilter.Replace("{uid}",loggedInUser.LoginName);
            }
          } catch (Exception oops) {
            if (trace) dmp += "<li>User Info Error: "+oops.Message ;
          }
				}
				if (trace) dmp+= "<li>Property Filter="+xpropFilter;
				// An invalid expression throws from the DataView and is caught by OnLoad, which
				// clears the output.
				myTable.DefaultView.RowFilter = xpropFilter ;
			}
      
		}

		protected override void OnPreRender( EventArgs e )
		{
			if (trace) dmp+= "<li><b>PRERENDER</b>";
			if (gv != null) gv.CssClass = "ms-listviewtable AEBDtable";
			
			if (isDisabled || isTile) return;
			
			// record install date
			if (InstallDate == DateTime.MinValue) {
				// Saved only when a WebPartManager exists; marking personalization dirty makes the
				// value persist.
				InstallDate = System.DateTime.Now;
				if (hasManager) {
					SetPersonalizationDirty();
				}
			}
		}

		protected override void RenderContents ( HtmlTextWriter writer )
		{
			if (isDisabled) return;
			if (trace) dmp+= "<li><b>RENDER</b>";
						
			// remember the day the mail job ran
			DateTime today = System.DateTime.Today ;
			// Stored whenever mail was enabled for this request, even if no row matched, with a
			// 24-hour absolute expiry.
			if (sendEmails) HttpContext.Current.Cache.Insert(mailCacheKey,today.Year +"-"+today.Month+"-"+today.Day, null, DateTime.Now.AddHours(24), TimeSpan.Zero);

			// Stays 0 unless a valid license or a running evaluation is found; 0 renders only the
			// evaluation notice.
			int timeZoneOffset = 0 ;
			
			// Key sources in order: AEBD app setting, AEWB app setting, License.txt in the feature
			// folder, the property, then "lk" for tiles.
			string licenseKey = "" ;
			if (string.IsNullOrEmpty(licenseKey)) {
			  licenseKey = System.Configuration.ConfigurationSettings.AppSettings["AEBD"];
				if (string.IsNullOrEmpty(licenseKey))
					licenseKey = System.Configuration.ConfigurationSettings.AppSettings["AEWB"];
				if (string.IsNullOrEmpty(licenseKey)) {
					try {
            // The layouts folder is mapped to the version hive, and the file is looked for under
            // its Features folder.
            string PhysPath = HttpContext.Current.Server.MapPath("~\\_layouts");
						if (SPVersion == 15) PhysPath = PhysPath.Replace("\\14","\\15");
						else if (SPVersion == 16) PhysPath = PhysPath.Replace("\\14","\\16");
						if (trace) dmp+= "<li>Feature Folder="+PhysPath;
            int nn = PhysPath.LastIndexOf("\\");
					  string fullPath = PhysPath.Substring(0,nn) + "\\Features\\TalleZa\\License.txt";
				  	if (trace) dmp += "<li>LicFile="+fullPath;
					  StreamReader fConfig = new StreamReader(fullPath); 
						licenseKey = fConfig.ReadToEnd(); 
						if (trace) dmp+= "<li>LicKey read";
						fConfig.Close();
				  } catch (Exception oops) {
				    if (trace) dmp+= "<li>License File Read Error:"+oops.Message ;
				  }
				}
				if (string.IsNullOrEmpty(licenseKey)) licenseKey=_LicenseKey ;
				if (string.IsNullOrEmpty(licenseKey) && isTile) {
					// no license key in configuration file - maybe in QueryString?
					licenseKey = HttpContext.Current.Request.QueryString["lk"];
				}
			}
				
			// Without a key, the part runs for 30 days from InstallDate; tiles show the free
			// edition instead.
			if (string.IsNullOrEmpty(licenseKey)) {
				if (!isTile) { // Tile version has free edition
					TimeSpan ts = DateTime.Now - _InstallDate;
					if (ts.Days > 30) {
						 lic = "30 day Evaluation period has expired!" ;
					} else {
						timeZoneOffset = 4;
						licenseInfo = "30 day Evaluation period: " + (30 - ts.Days) + " days left" ;
					}
				}
			} else {
				// verify license key
				try {
					licenseInfo="";
					lic = "Invalid License Key" ;
					// The key has dash-separated fields: product, edition, users, days, version
					// and a checksum. The numeric fields are parsed as integers, and any failure
					// shows "License Key Error".
					string[] lk1 = licenseKey.Split('-');
					if (lk1[0]=="AEBD" && lk1[1]=="2" || lk1[0]=="AEWB") {
						int lkNbrUsers = int.Parse(lk1[2]);
						int lkNbrDays = int.Parse(lk1[3]);
						int lkVersion = int.Parse(lk1[4]);
						if (SPVersion == 16 && SPBuild > 10000 && lkNbrDays < 28130 && lkVersion != 11) {
							lic = "No valid SP 2019 License Key";
						} else if (SPVersion == 16 && lkNbrDays < 27254 && lkVersion != 11 ) {
							lic = "No valid SP 2016 License Key" ;
						} else {
							// verify key checksum
							int decKey = (lkNbrUsers+lkNbrDays) % 99;
							// The checksum field must equal (users + days) % 99, and the days
							// field is compared with the days elapsed since a fixed start date.
							if (decKey == Int32.Parse(lk1[5])) {
								// check expiration date
								DateTime lkStartDate = new DateTime(1951, 10, 17);
								TimeSpan xts = DateTime.Now - lkStartDate;
								int xtsDays = xts.Days;
								if (xtsDays <= lkNbrDays) {
									lic = "" ;
									timeZoneOffset = 4;
									if (lkVersion==11)
										lic = "Evaluation copy:" + (lkNbrDays - xtsDays) + " days left" ;
								} else {
									lic = "Trial License has expired!" ;
								}
							}
						}
					}
				} catch  {
					lic = "<br>License Key Error";
				}
			}
			
			// Without a valid license, only the notice and product link are written and the
			// content is skipped.
			if (timeZoneOffset == 0 && !isTile) {
        writer.Write(lic + "<br><b><a href='https://www.vendor.example/apps/page.asp?Q=5787'><font color=#cc0000>Evaluation Version</font></a></b> (&copy; 2024 <a href='https://www.vendor.example'>EXAMPLE VENDOR AG</a>)");
				return;
			}
			
			// With "hide" as the empty text and no rows, header, grid and footer are all skipped.
			bool emptyDataTable = (nbrRows == 0 && suppressIfEmpty);
			
			if (!emptyDataTable) {
				if (!string.IsNullOrEmpty(_BGColor)) {
					writer.Write("<div class=AEBDcontainer style='background-color:"+_BGColor+"'>");
				}
				
				// "Birthdays/empty=None today" shows "None today" when no rows matched and
				// "Birthdays" otherwise.
				int eIndex = headerText.IndexOf("/empty=");
				if (eIndex > 0) {
					if (nbrRows == 0) {
						headerText = headerText.Substring(eIndex+7);
					} else {
						headerText = headerText.Substring(0,eIndex);
					}
				}
				
				// Only the first "{fa-...}" token is replaced: "{fa-gift}" becomes an icon element
				// with classes "fa fa-gift" and the fontAwesomeStyle style.
				if (headerText.Contains("{fa-")) {
					int nn = headerText.IndexOf("{fa-");
					int mm = headerText.IndexOf("}",nn+4);
					if (mm>0) {
						string  hIcon = headerText.Substring(nn+1,mm-nn-1);
						headerText=headerText.Replace("{"+hIcon+"}","<i style='"+fontAwesomeStyle+"' class='fa "+hIcon+"' aria-hidden='true'></i>");
					}
				}
				
				// A background image takes precedence, then a fixed height, then plain header
				// text.
				if (!string.IsNullOrEmpty(_ImageURL)) {
					string heightStyle = "";
					if (headerHeight > 0) {
						heightStyle= " height:" + headerHeight + "px;";
					}
					writer.Write("<div class=AEBDheader style='padding:5px;"+heightStyle+" background-image: url("+_ImageURL+")'>");
					writer.Write(headerText);
					writer.Write("</div>");
				} else if (headerHeight>0) {
					writer.Write("<div class=AEBDheader style='height:"+
					headerHeight + "'>" + headerText + "</div>") ;
				} else if (!string.IsNullOrEmpty(headerText)) {
					writer.Write("<span class=AEBDheader>"
					+ headerText + "</span>");
				}
			  if (gvOK) {
					// Cards were built during binding, so the grid is hidden and the cards string
					// is written in its place.
					if (cardLayout) gv.Visible = false;
					if (!string.IsNullOrEmpty(verticalScroll)) {
						writer.Write("<div class=AEBDbody style='height:"+verticalScroll+";overflow-y:auto'>");
					}
			    EnsureChildControls() ;
			    RenderChildren (writer) ;
					if (!string.IsNullOrEmpty(verticalScroll)) {
						writer.Write("</div>");
					}
					if (cardLayout) {
						if (slick) writer.Write("<div class=AEBDslick>");
						writer.Write(cards);
						if (slick) {
							writer.Write("</div>");
							string jquery = "<script type='text/javascript'>";
							jquery += "$(document).ready(function(){";
							jquery += "  $('.AEBDslick').slick({'slidesToShow':"+slides+"})";
							jquery += "});";
							jquery += "</script>" ;
							writer.Write(jquery);
						}
					}
				}
				
				if (!string.IsNullOrEmpty(footer)) {
					writer.Write(footer);
				}
				
				if (!string.IsNullOrEmpty(_BGColor)) {
					writer.Write("</div>");
				}
			}
			
			if (string.IsNullOrEmpty(fieldTemplate)) {
				writer.Write("Web Part not configured yet!");
			}
			
			writer.Write(errorText) ;
			
			if (lic != "") {
				writer.Write("<br>" + lic);
			}
			
			// The card styles come first so that the configured css can override them.
			if (cardLayout) {
				if (slick) {
					cssStyle = ".AEBDphoto {display:inline !important} .AEBDslick {margin-left:15px} .AEBDcard {margin:0 2px 12px 12px;height:220px;text-align:center;padding:8px;border:1px solid #ccc} .slick-arrow:before {color:gray !important} "+cssStyle ;
				} else {
					cssStyle = ".AEBDcard {float:left;position:relative;width:160px;margin:0 12px 12px 0;height:220px;overflow:hidden;text-align:center;padding:8px;border:1px solid #ccc} "+cssStyle ;
				}
			}
			
			// "<" is written as the CSS escape "\3c " so the style text cannot end the style
			// element early.
			if (!string.IsNullOrEmpty(cssStyle)) writer.Write("<style>"+cssStyle.Replace("<","\\3c ")+"</style>");
			
			if (slick) {
				if (internet) {
					writer.WriteLine("<script type='text/javascript' src='//cdn.jsdelivr.net/npm/slick-carousel@1.8.1/slick/slick.min.js'></script>");
				} else {
					writer.WriteLine("<script type='text/javascript' src='/_layouts/15/images/TalleZa/slick.min.js'></script>");
				}
			}
			
			if (isSPFx) {
				// Resizes the hosting iframe (id "AEIF_" plus the ifr value) to the part's scroll
				// height once the page loads.
				string ifrm = HttpUtility.JavaScriptStringEncode(HttpContext.Current.Request.QueryString["ifr"]);
				string sizeScript = "<script type=\"text/javascript\">\n" ;
				sizeScript+="window.onload=function() {window.parent.document.getElementById('AEIF_"+ifrm+"').height=document.getElementById('"+ this.ClientID +"').scrollHeight};\n" ;
				sizeScript+="</script>\n" ;
				writer.Write(sizeScript);
			}
			
			if (isTile && timeZoneOffset == 0) {
				writer.Write("<div style='clear:both;font-size:12px;line-height:17px;box-sizing:border-box;width:100%;margin-top:6px;background:#eee;padding:8px'><a href='https://www.vendor.example/apps/page.asp?Q=5787' target=_blank><font color=#c00>Evaluation Version</font></a><br>&copy; 2024 <a href='https://www.vendor.example' target=_blank>EXAMPLE VENDOR AG</a></div>");
			}
			
			// The trace list is written last so it includes every step of the request.
			if (trace) writer.Write("<ul style='clear:both;font:8pt Consolas;color:black;background-color:#ffffcc;padding-left:1.5em'>"+dmp+"</ul>");
		}
	}
	
	
	
}
