<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<%@ Import Namespace="System.Linq" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Web.Http.Description" %>
<%@ Import Namespace="LandeTo.Areas.HelpPage" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title>ASP.NET Web API Help Page</title></head>
<body>
    <h1>ASP.NET Web API Help Page</h1>
    <% foreach (var group in ((IEnumerable<ApiDescription>)Model).GroupBy(d => d.ActionDescriptor.ControllerDescriptor.ControllerName).OrderBy(g => g.Key)) { %>
    <h2><%: group.Key %></h2>
    <table>
        <tr><th>API</th><th>Description</th></tr>
        <% foreach (var api in group) { %>
        <tr>
            <td><a href="<%: Url.Action("Api", "Help", new { apiId = api.GetFriendlyId() }) %>"><%: api.HttpMethod.Method %> <%: api.RelativePath %></a></td>
            <td><%: api.Documentation %></td>
        </tr>
        <% } %>
    </table>
    <% } %>
</body>
</html>
