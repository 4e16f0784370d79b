<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<%@ Import Namespace="System.Collections.Generic" %>
<%@ Import Namespace="System.Web.Http.Description" %>
<% var api = (ApiDescription)Model; %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title><%: api.HttpMethod.Method %> <%: api.RelativePath %></title></head>
<body>
    <p><a href="<%: Url.Action("Index", "Help") %>">Help Page Home</a></p>
    <h1><%: api.HttpMethod.Method %> <%: api.RelativePath %></h1>
    <p><%: api.Documentation %></p>
    <h2>Request Parameters</h2>
    <table>
        <tr><th>Name</th><th>Description</th><th>Type</th><th>Source</th></tr>
        <% foreach (var parameter in api.ParameterDescriptions) { %>
        <tr>
            <td><%: parameter.Name %></td>
            <td><%: parameter.Documentation %></td>
            <td><%: parameter.ParameterDescriptor == null ? "" : parameter.ParameterDescriptor.ParameterType.Name %></td>
            <td><%: parameter.Source %></td>
        </tr>
        <% } %>
    </table>
    <h2>Response Information</h2>
    <p><%: api.ResponseDescription.Documentation %></p>
    <p><%: api.ResponseDescription.DeclaredType == null ? "" : api.ResponseDescription.DeclaredType.ToString() %></p>
    <h2>Samples</h2>
    <% foreach (var sample in (IDictionary<System.Net.Http.Headers.MediaTypeHeaderValue, object>)ViewBag.Samples) { %>
    <h3><%: sample.Key %></h3>
    <pre><%: sample.Value %></pre>
    <% } %>
</body>
</html>
