/*
 * Holds the settings side of the birthday and anniversary web part. Each public property is a
 * personalizable value edited in the tool pane and backed by a protected field. The private fields
 * hold the working copies that CreateChildControls and OnLoad derive from those properties,
 * web.config app settings, the Options string and the query string. PopulateDataset,
 * gv_RowDataBound and RenderContents then read these working copies, such as daysToShow,
 * viewOption and layout, rather than the properties themselves.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Web;
using System.Web.Caching;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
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
    /// Shown only in the trace output.
    /// </summary>
    public const string version = "2.0.31";

    protected string _SiteName = "";

    /// <summary>
    /// Semicolon-separated list of user profile property names, one grid column each.
    /// PopulateDataset strips the per-entry markers: "!" hidden, "^" no wrap, "*", "**" and "***"
    /// sort, "=" format snippet, "|" caption and ":" inline style.
    /// </summary>
    protected string _Template = "PictureURL;FirstName;LastName;SPS-Birthday;WorkEmail";

    /// <summary>
    /// DataView RowFilter expression. PopulateDataset substitutes {today}, {today+N}, {today-N},
    /// {username} and {uid} before applying it, and the "filter" query parameter replaces it.
    /// </summary>
    protected string _PropertyFilter = "";
    /// <summary>
    /// A leading "@" names directory groups and "@@" resolves them elevated. Text after "|" lists
    /// one-off accounts. The suffixes "/suppressdomain", "/claims" and "/elevated" are stripped
    /// before the names are resolved. A profile is kept only if its account is among the collected
    /// members.
    /// </summary>
    protected string _GroupFilter = "";

    /// <summary>
    /// The window ends this many days after the current site time; the "future" query parameter
    /// overrides it.
    /// </summary>
    protected int _DaysToShow = 7;

    /// <summary>
    /// The window starts this many days before the site's today. The AEBD_DaysPast app setting
    /// overrides it and the "past" query parameter overrides both; 182 together with DaysToShow 182
    /// selects the whole calendar year.
    /// </summary>
    protected int _DaysPast = 7;

    /// <summary>
    /// Replaces the window with the first through last day of the current month in the site time
    /// zone.
    /// </summary>
    protected bool _OnlyCurrentMonth;
    /// <summary>
    /// Replaces the window with Sunday through Saturday of the current week, because DayOfWeek
    /// counts Sunday as 0.
    /// </summary>
    protected bool _OnlyCurrentWeek;

    /// <summary>
    /// Length of the period for Every_N_Years_Anniversaries and birthday multiples, and the number
    /// of years added to a hire date when it is displayed.
    /// </summary>
    protected int _AnniversaryYears;
    protected AEBirthday.ViewOptions _ViewOption;
    protected AEBirthday.LayoutOptions _Layout;

    /// <summary>
    /// Becomes the grid page size; 0 turns paging off, so all rows are shown.
    /// </summary>
    protected int _RowLimit;

    /// <summary>
    /// Read as a width, not a height. 9999 turns on tracing with 32 px pictures, and values of 1000
    /// or more pack width and height (see OnInit).
    /// </summary>
    protected int _ThumbnailHeight;
    protected bool _UseThumbnails=true;
    /// <summary>
    /// Used when the PictureURL cell is empty; in SPFx hosting an empty value falls back to the
    /// standard person image.
    /// </summary>
    protected string _DefaultThumbnail="";

    protected string _HeaderText="";
    protected string _ImageURL="";
    protected int _HeaderHeight;

    protected bool _ShowHeaderRow;
    protected bool _AlignRowsTop;

    protected string _BGColor="";
    protected string _MySiteLink = "My Site";
    /// <summary>
    /// Semicolon list: singular year word, plural year word, and an optional empty-data text. A
    /// first entry of "none" hides year counts, and an empty-data text of "hide" hides the part
    /// when no rows match.
    /// </summary>
    protected string _Localization="";
    /// <summary>
    /// Minutes the user profile list stays in the ASP.NET cache; 0 reads every profile on each
    /// request.
    /// </summary>
    protected int _CacheDuration=60;
    /// <summary>
    /// Pipe-separated name=value pairs parsed in CreateChildControls; an "options" query parameter
    /// replaces the whole string.
    /// </summary>
    protected string _Options = "";
    /// <summary>
    /// Consulted only after the AEBD and AEWB app settings and the license file.
    /// </summary>
    protected string _LicenseKey="";
    /// <summary>
    /// Set on the first PreRender while still MinValue; the 30-day evaluation period counts from
    /// it.
    /// </summary>
    protected DateTime _InstallDate;
		
		/// <summary>
		/// Takes effect only together with a non-empty EmailTemplate, and only outside edit and
		/// design mode.
		/// </summary>
		protected bool _SendEmails;
		protected string _Subject="Happy Birthday!";

		/// <summary>
		/// Mail body with {Column}, {Column/n} and {years} placeholders. "¬" marks a line break,
		/// and a trailing "/plaintext" sends it without the HTML content type.
		/// </summary>
		protected string _EmailTemplate="";

		protected string _SentBy = "";

		protected bool _CCManager;

		protected string _BCCRecipient = "";
		
		/// <summary>
		/// When set, each greeting goes to this address instead of the person's. A "/notest" suffix
		/// is stripped and keeps the once-a-day limit in force.
		/// </summary>
		protected string _Tester = "";

    /// <summary>
    /// Static, so one value is shared by every instance in the application domain.
    /// </summary>
    public static string licenseInfo = "";
		
    /// <summary>
    /// License notice written after the content; empty means no notice.
    /// </summary>
    string lic = "" ;
    /// <summary>
    /// HTML fragments collected from every stage and written below the output, so failures show
    /// instead of breaking the page.
    /// </summary>
    string errorText = "" ;
    ArrayList ColumnNames = new ArrayList() ;
    bool gvOK = true ;
    /// <summary>
    /// Created in CreateChildControls, bound in OnLoad; binding raises gv_RowDataBound for each
    /// row.
    /// </summary>
    SPGridView gv;
    /// <summary>
    /// Column i matches grid cell i and formats[i], styles[i] and hiddens[i]. Anniversary views add
    /// a trailing HireDateNoYear column that has no grid cell.
    /// </summary>
    DataTable myTable;

    /// <summary>
    /// Makes each stage append diagnostic list items to dmp, which is written at the end of
    /// rendering.
    /// </summary>
    bool trace ;
    /// <summary>
    /// Index of the PersonalSpace column, set in PopulateDataset; -1 means the template has none.
    /// </summary>
    int personalSpaceColumn = -1;
    /// <summary>
    /// Index of the AccountName column, or -1. Photo URLs, presence photos and {user} links need
    /// it.
    /// </summary>
    int accountNameColumn = -1;
    string AESDMySite="";
    string customDOB = "";
    string customDOH = "";
    int daysPast = 1;
    string mySiteLink ="";
    string mySiteTarget = "";
    string AESDImagePath = "";
    string customDOBfmt ="";
    string customDOHfmt = "";
    string blinkingStar = "";
    string customDateFormat = "";
    /// <summary>
    /// Lower-cased login names collected from the group filter; profiles are matched against them
    /// by lower-cased AccountName.
    /// </summary>
    ArrayList GroupMemberNames = new ArrayList();
    /// <summary>
    /// Account name mapped to the real birth year. Birthday cells keep only month and day, so the
    /// ddmmyy age display needs it.
    /// </summary>
    Hashtable birthYears = new Hashtable();
    string detailViewUrl ="";
    string fieldTemplate="";
    /// <summary>
    /// Trace log of HTML list items.
    /// </summary>
    string dmp = "";
    /// <summary>
    /// "AEBDmailjob" plus the part ID. The cache entry holds the year-month-day on which mails last
    /// went out.
    /// </summary>
    string mailCacheKey = "";

    System.Web.UI.LiteralControl headText;

    int thumbWidth;
    int thumbHeight;
    string cssStyle = "";
    string alternateRowColor ="";
    bool showAllLinks;
    string ignorePrivacy = "";
    /// <summary>
    /// localization split on ';'; [0] and [1] are the singular and plural year words.
    /// </summary>
    string[] localeString;
    bool userImgBorder;
    string siteCollectionURL = "";
    string anniversaryDateFormat = "m";
    bool sortByHireDateNoYear;
    /// <summary>
    /// formats, styles and hiddens are indexed like the template entries, so position i always
    /// refers to the same column.
    /// </summary>
    string[] formats;
    string[] styles;
    string[] hiddens;

    string mailParameters = "";
    bool suppressIfEmpty = false;
    string presence = "";
    string footer = "";
    string verticalScroll ="";
    string testRecipient ="";

    int nbrRows = 0;
    /// <summary>
    /// Major farm build version; 15 or more selects the /_layouts/15 paths and the newer presence
    /// markup.
    /// </summary>
    int SPVersion;
    int SPBuild;
    /// <summary>
    /// Counter that makes each presence element id unique within the part.
    /// </summary>
    int pawnID = 0;

    /// <summary>
    /// Server time converted to the site's regional time zone; the date window is computed from
    /// these.
    /// </summary>
    DateTime siteNow;
    DateTime siteToday;
    bool mySitePopup;
    /// <summary>
    /// Up to 99 anniversary years from the "anniversaries" option. A positive N means N years and a
    /// negative -N means N.5 years; nbrAnniversaryYears counts the slots used.
    /// </summary>
    int[] anniversaryYears = new int[99];
    /// <summary>
    /// Random number that keeps presence ids apart when several parts share a page.
    /// </summary>
    int instanceId;
    string fontAwesomeStyle = "";
    bool includeWeekend = true;
    bool sendEmails = false;
    bool wpEditing = false;
    bool pageDesignMode = false;
    bool hasManager = false;
    bool useClaims = false;
    bool isDisabled = false;
    bool useExplicitPhotoUrl = false;
    string headerText = "" ;
    int daysToShow = 7;
    int anniYears = 1;
    int nbrAnniversaryYears = 0;
    int headerHeight;
    string siteName = "";
    ViewOptions viewOption;
    /// <summary>
    /// Set when the "wp" query parameter is present: small pictures, no evaluation countdown and a
    /// free-edition footer.
    /// </summary>
    bool isTile = false;
    /// <summary>
    /// Set when the part runs inside an SPFx iframe ("ifr" query parameter), which adds a script to
    /// resize that iframe.
    /// </summary>
    bool isSPFx = false;
    /// <summary>
    /// Card HTML built up during row binding and written by RenderContents instead of the grid.
    /// </summary>
    string cards = "";
    int rowLimit;
    bool enablePaging;
    int slides = 3;
    bool internet = true;
    bool cardLayout = false;
    bool slick = false;
    LayoutOptions layout;
		
		/// <summary>
		/// The numbers are what the "type" query parameter accepts.
		/// </summary>
		public enum ViewOptions
		{
			Birthdays = 0,
			Anniversaries = 1,
			Yearly_Anniversaries = 2,
			Every_N_Years_Anniversaries=3,
			New_Hires = 4
		}
		
		/// <summary>
		/// The "layout" query parameter accepts the number or the name. Cards and Carousel both
		/// build cards; Carousel also loads the slider.
		/// </summary>
		public enum LayoutOptions
		{
			List = 0,
			Cards = 1 ,
			Carousel = 2
		}
		
 
    [WebBrowsable(true),
     WebDisplayName("Site Name"),
     WebDescription("Enter the name of the site"),
     Personalizable(true)]
    public string SiteName
    {
      get { return _SiteName ; }
      set { _SiteName = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Field Template"),
     WebDescription("Enter the User Profile fields (separated by semicolons) to be displayed"),
     Personalizable(true)]
    public string Template
    {
      get { return _Template ; }
      set { _Template = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Property Filter"),
     WebDescription("Enter the optional Property Filter expression for filtering") ,
     Personalizable(true)]
    public string PropertyFilter
    {
      get { return _PropertyFilter ; }
      set { _PropertyFilter = value ; }
    }
		
		[WebBrowsable(true),
		 WebDisplayName("Group Membership Filter"),
		 WebDescription("Enter the optional Sharepoint Group for filtering") ,
		 Personalizable(true)]
		public string GroupFilter
		{
			get { return _GroupFilter ; }
			set { _GroupFilter = value ; }
		} 

    [WebBrowsable(true),
     WebDisplayName("Nbr. of Days to show"),
     WebDescription("Enter the number of Days to show"),
     Personalizable(true)]
    public int DaysToShow
    {
      get { return _DaysToShow ; }
      set { _DaysToShow = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Nbr. of Days past"),
     WebDescription("Enter the number of Days to keep displaying the entry"),
     Personalizable(true)]
    public int DaysPast
    {
      get { return _DaysPast ; }
      set { _DaysPast = value ; }
    }
    
    [WebBrowsable(true),
     WebDisplayName("Restrict range to current month"),
     WebDescription("Show only entries that fall into the current month's range") ,
     Personalizable(true)]
    public bool OnlyCurrentMonth
    {
      get { return _OnlyCurrentMonth ; }
      set { _OnlyCurrentMonth = value ; }
    }
    
    [WebBrowsable(true),
     WebDisplayName("Restrict range to current week"),
     WebDescription("Show only entries that fall into the current week") ,
     Personalizable(true)]
    public bool OnlyCurrentWeek
    {
      get { return _OnlyCurrentWeek ; }
      set { _OnlyCurrentWeek = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Anniversary (Years)"),
     WebDescription("Enter the number of anniversary years (enter 0 for birthdays)") ,
     Personalizable(true)]
    public int AnniversaryYears
    {
      get { return _AnniversaryYears ; }
      set { _AnniversaryYears = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Anniversary Type"),
     WebDescription("Select an anniversary type") ,
     Personalizable(true)]
    public ViewOptions ViewOption
    {
      get { return _ViewOption ; }
      set { _ViewOption = value ; }
    }
    
    [WebBrowsable(true),
     WebDisplayName("Layout"),
     WebDescription("Select the layout"),
     Personalizable(true)]
    public LayoutOptions Layout
    {
      get { return _Layout ; }
      set { _Layout = value ; }
    }
    
    [WebBrowsable(true),
     WebDisplayName("Max. nbr. of Rows displayed"),
     WebDescription("restrict the number of users returned. Set to zero to show all users"),
     Personalizable(true)]
    public int RowLimit
    {
      get { return _RowLimit; }
      set { _RowLimit = value; }
    }
    
    [WebBrowsable(true),
     WebDisplayName("User Picture Width"),
     WebDescription("Enter the width of the User's thumnail image in pixels (0=default size)"),
     Personalizable(true)]
    public int ThumbnailHeight
    {
      get { return _ThumbnailHeight ; }
      set { _ThumbnailHeight = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Use Image Thumbnails"),
     WebDescription("Use the thumbnail images generated by Sharepoint") ,
     Personalizable(true)]
    public bool UseThumbnails
    {
      get { return _UseThumbnails ; }
      set { _UseThumbnails = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Default User Image"),
     WebDescription("Use the default image if no user image is available"),
     Personalizable(true)]
    public string DefaultThumbnail
    {
      get { return _DefaultThumbnail ; }
      set { _DefaultThumbnail = value ; }
    }
    
    [WebBrowsable(true),
     WebDisplayName("Header Text"),
     WebDescription("Enter the optional header text"),
     Personalizable(true)]
    public string HeaderText
    {
      get { return _HeaderText ; }
      set { _HeaderText = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Header Image URL"),
     WebDescription("Enter the optional header background image URL") ,
     Personalizable(true)]
    public string ImageURL
    {
      get { return _ImageURL ; }
      set { _ImageURL = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Header Height"),
     WebDescription("Enter the optional header height in pixels") ,
     Personalizable(true)]
    public int HeaderHeight
    {
      get { return _HeaderHeight ; }
      set { _HeaderHeight = value ; }
    }

		
    [WebBrowsable(true),
     WebDisplayName("Show Column Headers"),
     WebDescription("Show or hide the column headers"),
     Personalizable(true)]
    public bool ShowHeaderRow
    {
      get { return _ShowHeaderRow ; }
      set { _ShowHeaderRow = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Align Rows on Top"),
     WebDescription("Vertically align the rows either on top or centered"),
     Personalizable(true)]
    public bool AlignRowsTop
    {
      get { return _AlignRowsTop ; }
      set { _AlignRowsTop = value ; }
    }

		
    [WebBrowsable(true),
     WebDisplayName("Background Color"),
     WebDescription("Enter the optional background color") ,
     Personalizable(true)]
    public string BGColor
    {
      get { return _BGColor ; }
      set { _BGColor = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("My Site Link"),
     WebDescription("Enter the preferred display name of the 'My Site' link"),
     Personalizable(true)]
    public string MySiteLink
    {
      get { return _MySiteLink ; }
      set { _MySiteLink = value ; }
    }
		
    [WebBrowsable(true),
     WebDisplayName("Localization"),
     WebDescription("Enter the localized UI strings") ,
     Personalizable(true)]
    public string Localization
    {
      get { return _Localization ; }
      set { _Localization = value ; }
    }

    [WebBrowsable(true),
     WebDisplayName("Cache Retention Time"),
     WebDescription("Enter the cache retention time in minutes") ,
     Personalizable(true)]
    public int CacheDuration
    {
      get { return _CacheDuration ; }
      set { _CacheDuration = value ; }
    }
		
    [WebBrowsable(true),
     WebDisplayName("Options"),
     WebDescription("Enter additional web part options as needed") ,
     Personalizable(true)]
    public string Options
    {
      get { return _Options ; }
      set { _Options = value ; }
    }
		
		[WebBrowsable(true),
     WebDisplayName("License Key"),
     WebDescription("Enter your Product License Key"),
     Personalizable(true)]
    public string LicenseKey
    {
      get { return _LicenseKey ; }
      set { _LicenseKey = value ; }
    }

    /// <summary>
    /// Not browsable, so it is hidden from the tool pane but still persisted with the part's
    /// personalization.
    /// </summary>
    [WebBrowsable(false),
		 WebDisplayName("Install Date"),
     Personalizable(true)]
    public DateTime InstallDate
    {
      get { return _InstallDate ; }
      set { _InstallDate = value ; }
    }

		}
}
