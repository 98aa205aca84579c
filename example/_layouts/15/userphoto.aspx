<%-- Stand-in for SharePoint's user photo page, which the example does not have: it answers every request with the blank images/person.gif. --%>
<%@ Page Language="C#" %><%
Response.Clear(); Response.ContentType = "image/gif"; Response.WriteFile(Server.MapPath("images/person.gif")); Response.End();
%>
