<%@ Page Language="C#" %>
<%@ Register Assembly="TORVATEC.Birthday.WebPart" Namespace="TalleZa" TagPrefix="AE" %>
<%@ Register Assembly="Microsoft.SharePoint" Namespace="Microsoft.SharePoint.WebPartPages" TagPrefix="WebPartPages" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>AE Birthday</title></head>
<body>
<form id="form1" runat="server">
<WebPartPages:WebPartZone runat="server" ID="Zone">
	<AE:AEBirthday runat="server" ID="Birthdays" Title="Birthdays" HeaderText="Birthdays" ShowHeaderRow="true"
		Template="PictureURL;FirstName;LastName;SPS-Birthday;WorkEmail;PersonalSpace" DaysToShow="190" DaysPast="180" Options="internet=0" />
</WebPartPages:WebPartZone>
</form>
</body>
</html>
