<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<!DOCTYPE html>
<html>
<head><meta charset="utf-8" /><title><%: ViewBag.Title %> - LandeTo</title></head>
<body>
    <h1>LandeTo</h1>
    <p>批次作業設定 Web API</p>
    <p><a href="<%: Url.Action("Index", "Help", new { area = "HelpPage" }) %>">API</a></p>
</body>
</html>
