/*
 * Turns each data-bound grid row into its final HTML and sends the greeting mails. gv_RowDataBound
 * walks the cells in DataTable column order. It rewrites photos, My Site links, presence icons,
 * dates with year counts, web links and e-mail icons, then applies that column's format snippet
 * and style, and in card layouts appends the cell to the shared cards string. When a date cell
 * matches today and sendEmails is set, SendMail builds the message from the same row's cells. A
 * failure in one cell is added to errorText, and the loop goes on with the next column.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Diagnostics;
using System.Security.Principal ;
using System.Text.RegularExpressions;

using Microsoft.SharePoint ;
using Microsoft.SharePoint.Administration ;
using Microsoft.SharePoint.Utilities ;
using Microsoft.SharePoint.WebControls ;

using Microsoft.Office.Server.UserProfiles;

namespace TalleZa {
	public partial class AEBirthday : WebPart
		{
			
			
			/// <summary>
			/// Builds one greeting from a bound row. Each column's cell text fills {Column} and
			/// {Column/n} in the body and, with tags stripped, {Column} in the subject. WorkEmail
			/// gives the recipient and Manager gives the login used for the copy.
			/// </summary>
			private void SendMail(TableCellCollection cells, bool birthdays, int yearsHired) {
				
				if (trace) dmp+= "<li><b>E-Mail:</b>";
				
				string bodyTemplate = _EmailTemplate;
				string subject = _Subject;
				string to = "";
				string manager = "";
				bool isPlainText = false;
				
				// The marker is removed from the body and only suppresses the HTML content type.
				if (bodyTemplate.EndsWith("/plaintext")) {
					bodyTemplate = bodyTemplate.Replace("/plaintext","");
					isPlainText = true;
				}
				
				// Cells are read by table column index, so cell i must belong to column i.
				for (int i=0 ; i < myTable.Columns.Count ; i++) {
					try {
						string cname = myTable.Columns[i].ColumnName ;
						// HireDateNoYear is the trailing table column without a grid cell;
						// skipping it avoids reading past the cells.
						if (cname != "HireDateNoYear") {
							// Cells before the date column that triggered the mail have already
							// been rewritten by gv_RowDataBound, later ones are still raw. With
							// the default template, PictureURL is already an img tag but WorkEmail
							// is still the plain address.
							string val = cells[i].Text ;
							if (trace) dmp+= "<br>Template Column:"+cname+"="+val ;
							if (cname == "WorkEmail") to=val;
							bodyTemplate = bodyTemplate.Replace("{"+cname+"}",val);
							bodyTemplate = bodyTemplate.Replace("{"+cname+"/n}",val);
							// Replacing inside the loop gives the same result as once afterwards,
							// because later replacements find no "¬" left.
							bodyTemplate = bodyTemplate.Replace("¬","\r\n");
							if (cname == "Manager") manager=val;
							// Tags are stripped only for the subject, since a subject line shows
							// them as text.
							if (val.Contains("<") && val.Contains(">")) {
								val = Regex.Replace(val,"<[^>]*>",string.Empty);
							}
							subject = subject.Replace("{"+cname+"}",val);
						}
					} catch (Exception oops) {
						errorText += "<br>E-Mail Error in column "+i+" ("+myTable.Columns[i].ColumnName+"): "+oops.Message ;
						if (trace) dmp += "<li>" + oops.StackTrace ;
					}
				}
				
				// The caller passes 0 for SPS-Birthday rows, the age for custom birth dates and
				// the years employed for hire dates.
				bodyTemplate = bodyTemplate.Replace("{years}",yearsHired.ToString());
				
				if (trace) dmp+= "<br>Body="+bodyTemplate;
				
				// GridView shows empty values as "&nbsp;", so that text means no address.
				if (!string.IsNullOrEmpty(to) && to != "&nbsp;") {
					
					if (trace) dmp+= "<br>creating message header";
					
					StringDictionary headers = new StringDictionary();
					if (trace) dmp+= "<br>sending to:"+to;
					// The test recipient is swapped in only after the real address check, so only
					// rows that have an address produce a test mail.
					if (!string.IsNullOrEmpty(testRecipient)) to = testRecipient ;

					headers.Add("to", to);
					
					// If CCManager is on and a manager value exists, the fixed Bcc is skipped even
					// when the manager lookup finds no e-mail.
					if (_CCManager && !string.IsNullOrEmpty(manager) && manager != "&nbsp;") {
						
						if (trace) dmp+= "<br>Manager="+manager;
						try {
							// Looks the manager up by login among the root web's users; an unknown
							// login raises the SPException caught below.
							SPUser mgr = SPContext.Current.Site.RootWeb.Users[manager];
							if (trace) dmp+= "<br>Manager Email="+mgr.Email ;
							
							if (!string.IsNullOrEmpty(mgr.Email))
								headers.Add("bcc",mgr.Email);
						} catch (SPException oops) {
							// a manager who is no user of the site gets no copy; the greeting still goes out
							if (trace) dmp+= "<br>Manager Error="+oops.Message ;
						}
						
					} else if (!string.IsNullOrEmpty(_BCCRecipient)) {
						if (trace) dmp+= "<br>Bcc="+_BCCRecipient;
						headers.Add("bcc",_BCCRecipient);
					}
					if (trace) dmp+= "<br>creating sender";
					// Any value set in SentBy goes straight into the from header.
					headers.Add("from", _SentBy );
					headers.Add("subject",subject);
					
					// Without this header the body is sent as plain text.
					if (!isPlainText)
						headers.Add("content-type","text/html");
					
					if (trace) dmp+= "<br>sending mail..";
					
					// Sends through SharePoint's outgoing mail settings in the current web's
					// context.
					SPUtility.SendEmail(SPContext.Current.Web, headers, bodyTemplate);
					
				}
				
			}
			
			/// <summary>
			/// Registered only when rowLimit is above 0 and the paging option is on. It rebinds the
			/// same myTable within this request.
			/// </summary>
			protected void gv_PageIndexChanging(object sender, GridViewPageEventArgs e)
			{
		if (trace) dmp+="<li><b>PageIndexChanging</b>=" + e.NewPageIndex;
        try
        {
          gv.PageIndex = e.NewPageIndex;
          // Page size is set again from the working rowLimit before rebinding.
          gv.PageSize = rowLimit ;
					gv.DataBind();
        }
        catch (Exception oops)
        {
		  errorText += "<br>Page Index Error:"+oops.Message ;
        }
			}

		/// <summary>
		/// Only data rows are touched; header, footer and pager rows keep their default rendering.
		/// </summary>
		protected void gv_RowDataBound(object sender, GridViewRowEventArgs e)
		{
		
		if (e.Row.RowType == DataControlRowType.DataRow)
		{
			string sendTo = "";
			int nbrColumns = myTable.Columns.Count ;
			// Stops before the trailing HireDateNoYear column, which has no cell.
			if (sortByHireDateNoYear) nbrColumns-- ;
			int years = 0 ;
			string defaultImage = _DefaultThumbnail;
			
			// SPFx pages have no site image setting, so the standard person image is used as the
			// fallback there.
			if (string.IsNullOrEmpty(defaultImage) && isSPFx) {
				defaultImage="/_layouts/15/images/person.gif" ;
			}
			
			// The card is opened here and closed after the last cell, so each row yields one card
			// div.
			if (cardLayout) {
				cards += "<div class=AEBDcard>" ;
			}
			if (trace) {
				dmp+="<hr>";
			}
			
			for (int i=0 ; i < nbrColumns ; i ++) {
				try {
					
					if (!_AlignRowsTop) e.Row.Cells[i].Style.Add("vertical-align","middle");
		 			
					// formats[i] still holds the raw template entry unless the entry had an "="
					// snippet, so a leading "^" turns wrapping off.
					if (formats[i].StartsWith("^")) {
						e.Row.Cells[i].Wrap = false;
					}
					
					e.Row.Cells[i].Style.Add("padding-left","4px");
					
					string cname = myTable.Columns[i].ColumnName;
          // Cells are bound with HtmlEncode off, so val is the raw property text, or "&nbsp;" when
          // empty.
          string val = e.Row.Cells[i].Text;
					
					if (trace) dmp+= "<br>- "+cname+"="+val;
					
          if (!string.IsNullOrEmpty(val)) {

            // With a border the picture gets a silver frame; otherwise it is round, and card
            // layouts add space below it.
            if (cname == "PictureURL") {
              string photoCSS = "" ;
              if (userImgBorder) {
								photoCSS = " style='border:1px solid silver;padding:2px'";
							} else {
							if (layout == AEBirthday.LayoutOptions.List)
									photoCSS = " style='border-radius:50%'";
								else
									photoCSS = " style='border-radius:50%;margin-bottom:8px'";
							}

              if (val != "&nbsp;") {
                // remove local share url, if present (we assume it to be http:// for SP2013)
                string lpath = "";
								string photoName = val;
								// Splits the URL at its last slash and keeps the slash with the
								// name: "a/b/x.jpg" gives lpath "a/b" and photoName "/x.jpg".
								int pi = val.LastIndexOf("/");
								if (pi >= 0) {
									lpath = val.Substring(0,pi);
                  photoName = val.Substring(pi);
								}

                string photoWidth = "";
                if (thumbWidth!=0) photoWidth = " width="+thumbWidth ;
                if (thumbHeight>0) photoWidth += " height="+thumbHeight;

								// A configured image path replaces the folder and keeps the file
								// name.
								if (!string.IsNullOrEmpty(AESDImagePath)) {

									val = AESDImagePath + photoName ;

								} else if (!useExplicitPhotoUrl) {
								
									// Maps to the thumbnail folder. For "a/_w/x.jpg", lpath
									// becomes "a", the last dot becomes "_", and the result is
									// "a/_t/x_jpg.jpg". A name already ending "_jpg.jpg" would
									// become "_jpg_jpg.jpg" and is collapsed back.
									if (_UseThumbnails ) {
										lpath = lpath.Replace("/_w","");
										int d = photoName.LastIndexOf(".");
										// replace .(...).jpg with (...)   (SP2013)
										if (d>0) {
											photoName = photoName.Remove(d,1);
											photoName = photoName.Insert(d,"_");
										}
										val = lpath + "/_t" + photoName + ".jpg";
										val = val.Replace("_jpg_jpg","_jpg");
									}

									// On 2013 and later the picture is served through
									// userphoto.aspx by account at medium size, with the computed
									// URL URL-encoded as a parameter.
									if (SPVersion>=15 && accountNameColumn>=0) {
										val = siteCollectionURL+"/_layouts/15/userphoto.aspx?accountname="+e.Row.Cells[accountNameColumn].Text+"&size=M&url="+SPEncode.UrlEncode(val);
									}

								}
									
								// Width and height attributes appear only when OnInit or the
								// layout gave them a value.
								e.Row.Cells[i].Text = "<img class=AEBDphoto src='" + val + "' border=0" + photoWidth + photoCSS + ">" ;

              } else if (!string.IsNullOrEmpty(defaultImage)) {
								
								string photoDefWidth = "";
                if (thumbWidth!=0) photoDefWidth = " width="+thumbWidth ;
                if (thumbHeight>0) photoDefWidth += " height="+thumbHeight;
								
								e.Row.Cells[i].Text = "<img class=AEBDphoto src='" + defaultImage + "' border=0" + photoDefWidth + photoCSS + ">" ;
								
							}
							// personalSpaceColumn makes My Site links for pictures possible
							if (personalSpaceColumn >= 0) {
								// sendTo holds the URL a PersonalSpace cell earlier in this row
								// produced; otherwise the raw PersonalSpace text is used.
								string myprofile = e.Row.Cells[personalSpaceColumn].Text;
								if (!string.IsNullOrEmpty(sendTo)) myprofile = sendTo ;
								if (myprofile != "&nbsp;" || showAllLinks) {
									// AEBD_MySite templates: {user} takes the account without its
									// domain ("DOM\jo" gives "jo"), {accountname} takes the full
									// account, and any other value is used as a prefix to the
									// profile path.
									if (!string.IsNullOrEmpty(AESDMySite)) {
										if (AESDMySite.Contains("{user}") && accountNameColumn >= 0) {
											string accountName = e.Row.Cells[accountNameColumn].Text ;
											int xpos = accountName.IndexOf('\\') ;
											if (xpos>=0) {
												accountName = accountName.Substring(xpos+1);
											}
											myprofile = AESDMySite.Replace("{user}",accountName);
										} else if (AESDMySite.Contains("{accountname}") && accountNameColumn >= 0) {
											string accountName = e.Row.Cells[accountNameColumn].Text ;
											myprofile = AESDMySite.Replace("{accountname}",accountName);
										} else {
											// For person.aspx prefixes, the profile path loses its
											// first ten characters and trailing slashes before
											// being appended.
											if (AESDMySite.Contains("person.aspx") && myprofile.Length >= 10) {
												myprofile = myprofile.Substring(10).TrimEnd( '/') ;
											}
											myprofile = AESDMySite + myprofile ;
										}
									}
									// add link to MySite
									e.Row.Cells[i].Text = "<a href='"+myprofile+"' title='My Site..'"+mySiteTarget+">" + e.Row.Cells[i].Text + "</a>" ;
								}
							}
						} else if (cname == "PersonalSpace" && (val!="&nbsp;" || showAllLinks) && mySiteLink != "LastName" && mySiteLink != "PreferredName") {
							// MySite URL
							if (!string.IsNullOrEmpty(detailViewUrl)) {
								// Builds the link for the PersonalSpace column unless a name
								// column carries it. A "/url=" detail URL takes precedence over
								// AEBD_MySite and uses the same {user} rule.
								if (detailViewUrl.Contains("{user}") && accountNameColumn >= 0) {
									string accountName = e.Row.Cells[accountNameColumn].Text ;
									int xpos = accountName.IndexOf('\\') ;
									if (xpos>=0) {
										accountName = accountName.Substring(xpos+1);
									}
									val = detailViewUrl.Replace("{user}",accountName);
								} else {
									val = detailViewUrl;
								}
							} else if (!string.IsNullOrEmpty(AESDMySite)) {
								if (AESDMySite.Contains("{user}") && accountNameColumn >= 0) {
									string accountName = e.Row.Cells[accountNameColumn].Text ;
									int xpos = accountName.IndexOf('\\') ;
									if (xpos>=0) {
										accountName = accountName.Substring(xpos+1);
									}
									val = AESDMySite.Replace("{user}",accountName);
								} else if (AESDMySite.Contains("{accountname}") && accountNameColumn >= 0) {
									string accountName = e.Row.Cells[accountNameColumn].Text ;
									val = AESDMySite.Replace("{accountname}",accountName);
								} else {
									if (AESDMySite.Contains("person.aspx") && val.Length >= 10) {
										val = val.Substring(10).TrimEnd( '/') ;
									}
									val = AESDMySite + val ;
								}
							}
							// Remembered so a PictureURL cell later in the row links to the same
							// address.
							sendTo = val;
							
							// Link text: empty becomes "My Site", "mysite.gif" becomes the bundled
							// icon, and other .gif, .jpg or .png values are shown as images.
							string mySiteTitle = mySiteLink ;
							if (string.IsNullOrEmpty(mySiteTitle)) {
								// default
								mySiteTitle = "My Site" ;
							} else if (mySiteTitle.ToLower() == "mysite.gif") {
								string mySitePic = "" ;
								if (SPVersion>=15) {
									mySitePic = "/_layouts/15/images/TalleZa/mysite.gif" ;
								} else {
								  mySitePic = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "TalleZa.mysite.gif");
								}
								mySiteTitle = "<img hspace=4 src='"+mySitePic+"' border=0 title='My Site..'>";
							} else	if (mySiteTitle.EndsWith(".gif") || mySiteTitle.EndsWith(".jpg") || mySiteTitle.EndsWith(".png")) {
								mySiteTitle = "<img src='"+mySiteTitle+"' border=0 title='My Site..'>";
							}
							// From 2010 on, "/popup" opens the URL in a SharePoint modal dialog
							// instead of navigating.
							if (mySitePopup && SPVersion >= 14) {
                e.Row.Cells[i].Text = "<a onclick=\"javascript:function showDetails(){SP.UI.ModalDialog.showModalDialog({url:'"+val+"', title:'Details'})}showDetails();\" href=\"#\">" + mySiteTitle + "</a>" ;
              } else {
                e.Row.Cells[i].Text = "<a href='"+val+"' title='My Site..'"+mySiteTarget+">" + mySiteTitle + "</a>" ;
              }
						} else if (cname == "Presence") {
			
						    // The Presence cell holds the WorkEmail value (PopulateDataset reads
						    // WorkEmail for it); quotes are escaped because it goes into a
						    // JavaScript string.
						    val = val.Replace("'","\\'");
							string pawn = "<span><img border=0 height=\"12\" src=\"/_layouts/images/imnhdr.gif\" onload=\"IMNRC('"+val+"')\" ShowOfflinePawn=\"1\" alt=\"presence info\" id=\"AEMWP_pawn_"+val+"\" >&nbsp;</span>" ;
							// 2013 and later use the newer presence markup; the id combines
							// instance and counter so presence controls do not collide.
							if (SPVersion >= 15) {
								pawnID++;
								string pawnSpanID = "imn_"+instanceId+"_"+pawnID;
								string style = "" ;
								pawn = "<span class='ms-imnSpan' style='white-space:nowrap'><a class='ms-imnlink ms-spimn-presenceLink' onclick='IMNImageOnClick(event);return false;' href='#'><span class='ms-spimn-presenceWrapper ms-imnImg ms-spimn-imgSize-10x10'[sty]><img name='imnmark' title='' class='ms-spimn-img ms-spimn-presence-offline-10x10x32' id='"+pawnSpanID+",type=smtp' alt='Offline' src='/_layouts/15/images/spimn.png' sip='"+val+"' showofflinepawn='1'></span></a>";
								// The "photo" presence option enlarges the status bar and adds the
								// user photo; it reads the AccountName column, which OnLoad
								// appends on 2013 and later.
								if (presence=="photo") {
									style=" style='margin-right:0px'";
									pawn = pawn.Replace("10x10","8x72");
									pawn += "<a onclick='GoToLinkOrDialogNewWindow(this);return false;' href='#'><img style='height: 72px; width: 72px;' src='[picurl]'></a>" ;
									pawn = pawn.Replace("[picurl]",siteCollectionURL+"/_layouts/15/userphoto.aspx?accountname="+e.Row.Cells[accountNameColumn].Text+"&size=M") ;
								}
								pawn = pawn.Replace("[pid]",pawnSpanID);
								pawn = pawn.Replace("[sty]",style);
								pawn += "</span>" ;
								
							}
							e.Row.Cells[ i ].Text = pawn;
							
						} else if  (cname == "SPS-Birthday" && val!="&nbsp;") {
							
							// In the birthday view the cell holds only month and day in year 2000
							// or 2001, so it is formatted with the custom format or the month-day
							// pattern "m".
							DateTime birthday = System.Convert.ToDateTime(e.Row.Cells[ i ].Text);
							if (!string.IsNullOrEmpty(customDateFormat)) {
								e.Row.Cells[ i ].Text = "<span class=AEBDbirthday>"+String.Format("{0:"+customDateFormat+"}",birthday)+"</span>";
							} else {
								e.Row.Cells[ i ].Text = "<span class=AEBDbirthday>"+String.Format("{0:m}",birthday)+"</span>";
							}
							
							// "Today" here is the server's local date.
							if (birthday.Month == System.DateTime.Now.Month && birthday.Day == System.DateTime.Now.Day) {
							
								if (trace) dmp+="<li>Birthday:"+val+"|"+sendEmails ;
								
								string bStyle = "margin-left:2px";
								if (cardLayout) bStyle += ";display:inline";
								e.Row.Cells[ i ].Text += "<img style='"+bStyle+"' src='" + blinkingStar + "'>" ;
								
								// Keeps the normal or alternating row class and adds
								// AEBDBirthdayRow for styling.
								string rowClass = gv.RowStyle.CssClass;
								if (e.Row.RowState == DataControlRowState.Alternate) rowClass = gv.AlternatingRowStyle.CssClass;
								e.Row.CssClass = rowClass + " AEBDBirthdayRow" ;
								
								// sendEmails is already off on days the mail job ran, so each
								// matching row mails at most once that day.
								if (sendEmails) { 
									SendMail(e.Row.Cells,true,0) ;
								} 
								
								e.Row.Cells[i].Style.Add("white-space","nowrap");
								
							}
							
						} else if (!string.IsNullOrEmpty(customDOB) && cname == customDOB && val!="&nbsp;") {
							
							// Custom birth date column, formatted like SPS-Birthday.
							DateTime dt = System.Convert.ToDateTime(e.Row.Cells[ i ].Text);
							
							if (!string.IsNullOrEmpty(customDateFormat)) {
								e.Row.Cells[ i ].Text = String.Format("{0:"+customDateFormat+"}",dt);
							} else {
								e.Row.Cells[ i ].Text = String.Format("{0:m}",dt) ;
							}
							
							// calculate number of years between DOB and today
							Int32 dobYears = 0 ;
							// For ddmmyy the age uses the year kept in birthYears, because the
							// cell holds year 2000. It is rounded down to a multiple of anniYears,
							// so age 38 with anniYears 5 gives 38 % 5 = 3 and shows 35.
							if (customDOBfmt == "ddmmyy") {
								dobYears = System.DateTime.Now.Year - (accountNameColumn >= 0 ? (int)birthYears[e.Row.Cells[accountNameColumn].Text] : dt.Year);
								if (anniYears > 0) {
									int mx = dobYears % anniYears ;
									dobYears -= mx ;
								}
								e.Row.Cells[ i ].Text += " - "+ dobYears + " " + localeString[1];
							}
							
							if (dt.Month == System.DateTime.Now.Month && dt.Day == System.DateTime.Now.Day) {
								e.Row.Cells[ i ].Text += "<img src='" + blinkingStar + "'>" ;
								if (sendEmails) { 
									SendMail(e.Row.Cells,true,dobYears) ;
								}
							}
							
						} else if (cname == "SPS-HireDate" && val!="&nbsp;") {
							
							// The cell holds the original hire date; the displayed date adds
							// anniYears.
							DateTime hiredate = System.Convert.ToDateTime(e.Row.Cells[ i ].Text);
							// A date format of "none" hides the date and leaves only the year
							// count.
							bool showAnniversary = customDateFormat != "none";
							
							if (!string.IsNullOrEmpty(customDateFormat) && showAnniversary) {
								e.Row.Cells[ i ].Text = String.Format("{0:"+customDateFormat+"}",hiredate.AddYears(anniYears));
							} else {
							  if (showAnniversary) {
									e.Row.Cells[ i ].Text = String.Format("{0:"+anniversaryDateFormat+"}",hiredate.AddYears(anniYears)) ;
								}
								if (viewOption == ViewOptions.Yearly_Anniversaries || viewOption == ViewOptions.Every_N_Years_Anniversaries) {
										// calculate number of years from hire date today
									years = DateTime.Now.Year - hiredate.AddDays(- daysToShow).Year;
									// check if anniversary already shown in previous year and subtract one year from it
									if (hiredate.Date.Year != hiredate.AddDays(- daysToShow).Year) years -- ;
									TimeSpan oDiff = DateTime.Today.Subtract(hiredate);
									double sDiff = oDiff.TotalDays / 365.25 ;
									// The shown count is the rounded number of years since hire:
									// 2557 days / 365.25 = 7.0 gives 7. With anniversary years
									// configured, a span between 12.5 and 12.9 is shown as 12.5,
									// so 4600 days (12.59) shows "12.5".
									years = (int)Math.Round (sDiff,0) ;
						
									// show .5 years?
									if (nbrAnniversaryYears>0 && sDiff>12.5 && sDiff<12.9) {
										years = 12;
									}

									// years in correct singular/plural?
									string lsYears = localeString[0];
									if (trace) dmp+= "<br>- Year Diff="+sDiff+"|"+years+"|"+lsYears+"|dateformat="+customDateFormat;
									// "none" as the first locale entry hides the count; the
									// singular word is used only for exactly 1.
									if (lsYears != "none") {
										if (years != 1) lsYears = localeString[1] ;
										string h5year = "" ;
										// For the half-year case the date shown moves six months
										// past hire date plus anniYears.
										if (years == 12 && nbrAnniversaryYears>0) {
											h5year = ".5";
											DateTime nbd = hiredate.AddYears(anniYears);
											e.Row.Cells[ i ].Text = String.Format("{0:"+anniversaryDateFormat+"}",nbd.AddMonths(6)) ;
										}
										
										// With the date shown, the count follows it in
										// parentheses; otherwise the count replaces the cell.
										if (showAnniversary) e.Row.Cells[ i ].Text += " <nobr>(" + years + h5year + " " + lsYears + ")</nobr>" ;
											else e.Row.Cells[ i ].Text = "<nobr>" + years + h5year + " " + lsYears + "</nobr>";
									}

									// A hire anniversary today is wrapped for styling, marked with
									// the star and mailed with its year count.
									if (hiredate.Month == System.DateTime.Now.Month && hiredate.Day == System.DateTime.Now.Day) {
										e.Row.Cells[ i ].Text = "<span class=AEBDanniversary>"+e.Row.Cells[ i ].Text+"</span>&nbsp;<img src='" + blinkingStar + "'>" ;
										if (sendEmails) { 
											SendMail(e.Row.Cells,true,years) ;
										}
									}
								}
							}

						} else if (!string.IsNullOrEmpty(customDOH) && cname == customDOH && val!="&nbsp;") {
							
							// Custom hire date column: the same rules as SPS-HireDate without
							// "none" and the half-year case.
							DateTime hiredate = System.Convert.ToDateTime(e.Row.Cells[ i ].Text);
							
							if (!string.IsNullOrEmpty(customDateFormat)) {
								e.Row.Cells[ i ].Text = String.Format("{0:"+customDateFormat+"}",hiredate.AddYears(anniYears));
							} else {
								e.Row.Cells[ i ].Text = String.Format("{0:"+anniversaryDateFormat+"}",hiredate.AddYears(anniYears)) ;
								if (viewOption == ViewOptions.Yearly_Anniversaries || viewOption == ViewOptions.Every_N_Years_Anniversaries) {
									
									// calculate number of years from hire date today
									int dohYears = DateTime.Now.Year - hiredate.AddDays(- daysToShow).Year;
									// check if anniversary already shown in previous year and subtract one year from it
									if (hiredate.Date.Year != hiredate.AddDays(- daysToShow).Year) dohYears -- ;
									
									TimeSpan oDiff = DateTime.Today.Subtract(hiredate);
									double sDiff = oDiff.TotalDays / 365.25 ;
									if (trace) dmp+= "<br>- Year Diff="+sDiff;
									
									dohYears = (int)Math.Round (sDiff,0) ;
						
									// years in correct singular/plural?
									string lsYears = localeString[0];
									if (lsYears != "none") {
										if (dohYears != 1) lsYears = localeString[1] ;
										e.Row.Cells[ i ].Text += " <nobr>(" + dohYears + " " + lsYears + ")</nobr>" ;
									}

									if (hiredate.Month == System.DateTime.Now.Month && hiredate.Day == System.DateTime.Now.Day) {
										e.Row.Cells[ i ].Text += "&nbsp;<img src='" + blinkingStar + "'>" ;
										if (sendEmails) { 
											SendMail(e.Row.Cells,true,dohYears) ;
										}
									}
								}
							}
							
						} else if (val.Length>6 && val.Substring(0,7)=="http://") {
							
							e.Row.Cells[i].Text = "<a href='" + val + "'>Visit&hellip;</a>";
						
						} else if (val.Contains("@") && val.Contains(".") && !val.Contains(" ") && val.Length < 50 ) {
							
							// A value is treated as an address when it has "@" and ".", no space
							// and fewer than 50 characters, and it becomes a mailto icon.
							string mailIcon = "";
							if (SPVersion >= 15) {
								mailIcon = "/_layouts/15/images/TalleZa/email.png";
							} else {
								mailIcon = this.Page.ClientScript.GetWebResourceUrl(this.GetType(), "TalleZa.email.png");
							}
							// mailParameters is added as the mailto query. {years} is the count
							// set by an earlier hire-date cell in this row (else 0), and {Column}
							// takes the current text of that cell, already rewritten if it came
							// earlier.
							if (!string.IsNullOrEmpty(mailParameters)) {
								string mailParms = mailParameters ;
								mailParms = mailParms.Replace("{years}",years.ToString());
								for (int j=0; j<myTable.Columns.Count; j++) {
									if (mailParms.Contains("{"+myTable.Columns[j].ColumnName+"}")) {
										mailParms = mailParms.Replace("{"+myTable.Columns[j].ColumnName+"}",e.Row.Cells[j].Text);
									}
								}
								val = val + "?" + mailParms;
							}
							string mailIconStyle = "" ;
							if (cardLayout) mailIconStyle = " style='margin:3px auto 1px auto'";
							e.Row.Cells[i].Text = "<a href='mailto:"+val+"'><img src='" + mailIcon + "' hspace=9 border=0" + mailIconStyle + "></a>";
						
						} else if (cname == "LastName" && mySiteLink == "LastName" && personalSpaceColumn >=0) {
						
							// open owner sharepoint profile
							string profileUrl = e.Row.Cells[personalSpaceColumn].Text ;
							// The last name links to the profile with the same detail URL and
							// AEBD_MySite rules as the PersonalSpace column; the PersonalSpace
							// column itself is hidden in OnLoad.
							if (profileUrl != "&nbsp;" || showAllLinks) {
								if (!string.IsNullOrEmpty(detailViewUrl)) {
									if (detailViewUrl.Contains("{user}") && accountNameColumn >= 0) {
										string accountName = e.Row.Cells[accountNameColumn].Text ;
										int xpos = accountName.IndexOf('\\') ;
										if (xpos>=0) {
											accountName = accountName.Substring(xpos+1);
										}
										profileUrl = detailViewUrl.Replace("{user}",accountName);
									} else if (detailViewUrl.Contains("{accountname}") && accountNameColumn >= 0) {
										string accountName = e.Row.Cells[accountNameColumn].Text ;
										profileUrl = detailViewUrl.Replace("{accountname}",accountName);
									} else {
										profileUrl = detailViewUrl;
									}
								} else if (!string.IsNullOrEmpty(AESDMySite)) {
									if (AESDMySite.Contains("{user}") && accountNameColumn >= 0) {
										string accountName = e.Row.Cells[accountNameColumn].Text ;
										int xpos = accountName.IndexOf('\\') ;
										if (xpos>=0) {
											accountName = accountName.Substring(xpos+1);
										}
										profileUrl = AESDMySite.Replace("{user}",accountName);
									} else if (AESDMySite.Contains("{accountname}") && accountNameColumn >= 0) {
										string accountName = e.Row.Cells[accountNameColumn].Text ;
										profileUrl = AESDMySite.Replace("{accountname}",accountName);
									} else {
										if (AESDMySite.Contains("person.aspx") && profileUrl.Length >= 10) {
											profileUrl = profileUrl.Substring(10).TrimEnd( '/') ;
										}
										profileUrl = AESDMySite + profileUrl ;
									}
								}
								if (mySitePopup && SPVersion >= 14) {
									// Backslashes are doubled because the URL sits inside a
									// JavaScript string in the dialog call.
									profileUrl = profileUrl.Replace(@"\",@"\\");
                  val = "<a onclick=\"javascript:function showDetails(){SP.UI.ModalDialog.showModalDialog({url:'"+profileUrl+"', title:'Details'})}showDetails();\" href=\"#\">" + val + "</a>" ;
                } else {
                  val = "<a href='"+profileUrl+"' title='My Site..'"+mySiteTarget+">" + val + "</a>" ;
                }
								e.Row.Cells[i].Text = val;
							}
							
						} else if (cname == "PreferredName" && mySiteLink == "PreferredName" && personalSpaceColumn >=0) {
							
							// open owner my site
							string profileUrl = e.Row.Cells[personalSpaceColumn].Text ;
							// Same as LastName, except that a detail URL substitutes only {user}.
							if (profileUrl != "&nbsp;" || showAllLinks) {
								if (!string.IsNullOrEmpty(detailViewUrl)) {
									if (detailViewUrl.Contains("{user}") && accountNameColumn >= 0) {
										string accountName = e.Row.Cells[accountNameColumn].Text ;
										int xpos = accountName.IndexOf('\\') ;
										if (xpos>=0) {
											accountName = accountName.Substring(xpos+1);
										}
										profileUrl = detailViewUrl.Replace("{user}",accountName);
									} else {
										profileUrl = detailViewUrl;
									}
								} else if (!string.IsNullOrEmpty(AESDMySite)) {
									if (AESDMySite.Contains("{user}") && accountNameColumn >= 0) {
										string accountName = e.Row.Cells[accountNameColumn].Text ;
										int xpos = accountName.IndexOf('\\') ;
										if (xpos>=0) {
											accountName = accountName.Substring(xpos+1);
										}
										profileUrl = AESDMySite.Replace("{user}",accountName);
									} else if (AESDMySite.Contains("{accountname}") && accountNameColumn >= 0) {
										string accountName = e.Row.Cells[accountNameColumn].Text ;
										profileUrl = AESDMySite.Replace("{accountname}",accountName);
									} else {
										if (trace) dmp+= "<li>MySite/PreferredName="+profileUrl ;
										if (AESDMySite.Contains("person.aspx") && profileUrl.Length >= 10) {
											profileUrl = profileUrl.Substring(10).TrimEnd( '/') ;
										}
										profileUrl = AESDMySite + profileUrl ;
									}
								}
								if (mySitePopup && SPVersion >= 14) {
                  val = "<a onclick=\"javascript:function showDetails(){SP.UI.ModalDialog.showModalDialog({url:'"+profileUrl+"', title:'Details'})}showDetails();\" href=\"#\">" + val + "</a>" ;
                } else {
                  val = "<a href='"+profileUrl+"' title='My Site..'"+mySiteTarget+">" + val + "</a>" ;
                }
								e.Row.Cells[i].Text = val;
							}
							
						} else {
							// HTML tags are shown as text
							if (val.Contains("&lt;") || val.Contains("<")) {
								// Decoding before encoding means both "<b>" and "&lt;b&gt;" end up
								// encoded once and display as literal text.
								val = HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(val));
								e.Row.Cells[ i ].Text = val ;
							}
						}
						
						// formatting
						
						if (formats[i].StartsWith("=")) {
							string format = formats[i].Substring(1);
							// The cell is cleared afterwards only if its own value and every
							// column the snippet references are empty.
							bool emptyCell = (val=="&nbsp;");
							if (emptyCell && cname == "PictureURL") {
								val = defaultImage;
								emptyCell = false;
							}
							// {v} takes val, which is the cell text from before this method
							// rewrote it, unless a branch above reassigned val.
							format = format.Replace("{v}",val);
							// Commas in the snippet become semicolons, because semicolons already
							// separate template entries.
							format = format.Replace(",",";");
							// {Column} takes another cell's current text; birthday and hire date
							// values are reformatted the way their own cells are.
							for (int j=0; j<myTable.Columns.Count; j++) {
								if (format.Contains("{"+myTable.Columns[j].ColumnName+"}")) {
									string parm = e.Row.Cells[j].Text;
									if (parm != "&nbsp;") {
										emptyCell = false ;
										// date formatting
										if (myTable.Columns[j].ColumnName == "SPS-Birthday") {
											DateTime birthday = System.Convert.ToDateTime(parm);
											if (!string.IsNullOrEmpty(customDateFormat)) {
												parm = String.Format("{0:"+customDateFormat+"}",birthday);
											} else {
												parm = String.Format("{0:m}",birthday) ;
											}
										} else if (myTable.Columns[j].ColumnName == "SPS-HireDate") {
											DateTime hiredate = System.Convert.ToDateTime(parm);
											if (!string.IsNullOrEmpty(customDateFormat)) {
												parm = String.Format("{0:"+customDateFormat+"}",hiredate.AddYears(anniYears));
											} else {
												parm = String.Format("{0:m}",hiredate.AddYears(anniYears)) ;
												if (viewOption == ViewOptions.Yearly_Anniversaries || viewOption == ViewOptions.Every_N_Years_Anniversaries) {
													// calculate number of years from hire date today
													int formatYears = DateTime.Now.Year - hiredate.AddDays(- daysToShow).Year;
													// check if anniversary already shown in previous year and subtract one year from it
													if (hiredate.Date.Year != hiredate.AddDays(- daysToShow).Year) formatYears -- ;
													
													TimeSpan oDiff = DateTime.Today.Subtract(hiredate);
													double sDiff = oDiff.TotalDays / 365.25 ;
													if (trace) dmp+= "<br>- Year Diff="+sDiff;
													
													formatYears = (int)Math.Round (sDiff,0) ;
						
													// years in correct singular/plural?
													string lsYears = localeString[0];
													if (lsYears != "none") {
														if (formatYears != 1) lsYears = localeString[1] ;
														parm += " <nobr>(" + formatYears + " " + lsYears + ")</nobr>" ;
													}
												}
											}
										}
										
									}
									format = format.Replace("{"+myTable.Columns[j].ColumnName+"}",parm);
								}
							}
							if (emptyCell) {
								e.Row.Cells[ i ].Text = "";
							} else {
								e.Row.Cells[ i ].Text = format;
							}
						}
						
						// Inline style from the entry's ":" part, with commas turned into
						// semicolons by PopulateDataset.
						if (!string.IsNullOrEmpty(styles[i])) {
							e.Row.Cells[i].Attributes.Add("style",styles[i]);
						}
						
						// card layout (using the same word / styles)
						if (cardLayout && gv.Columns[i].Visible && !hiddens[i].StartsWith("!") && cname != "AccountName") {
							cards += e.Row.Cells[i].Text;
							if (cname != "WorkEmail") cards += "<br>";
						}

					} // -- is there a value?
					
					
				} catch (Exception oops) {
					// One failing column is recorded and the loop goes on with the next.
					errorText += "<br>Row Error in column "+i+" ("+myTable.Columns[i].ColumnName+"): "+oops.Message ;
					if (trace) dmp += "<li>" + oops.StackTrace ;
				}
				
			} // for

			
			if (cardLayout) {
				cards += "</div>" ;
			}
			
		}
		
		}
	
}
}
