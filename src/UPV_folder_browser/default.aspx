<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="UPV_folder_browser.Default" %>
<!DOCTYPE html>
<html>
<head>
    <title>Universal Plant Viewer</title>
</head>
<body>
    <form id="form1" runat="server">
        <img src="<%= GetLogo() %>" alt="Logo" />
        <p id="user"><%= GetUserName() %></p>
        <div id="viewer" style="display: <%= IsPc() %>">
            <% var viewer = GetViewerLink(); if (viewer != null) { %>
            <a href="<%= viewer.DownloadLink %>">Download Universal Plant Viewer <%= viewer.Version %></a>
            <% } %>
        </div>
        <div id="apple" style="display: <%= IsApple() %>">Get the Universal Plant Viewer for iPhone and iPad from the App Store.</div>
        <div id="android" style="display: <%= GetPlatform("android") %>">Get the Universal Plant Viewer for Android from Google Play.</div>
        <%= Process() %>
        <asp:Panel ID="UpvArea" runat="server">
            <h2>Models</h2>
            <asp:Table ID="ModelsTable" runat="server" />
        </asp:Panel>
        <asp:Panel ID="StreamingArea" runat="server">
            <h2>Web streaming</h2>
            <asp:Table ID="StreamingTable" runat="server" />
        </asp:Panel>
        <div id="helpdesk"><%= GetHelpDesk() %></div>
    </form>
</body>
</html>
