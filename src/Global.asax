<%@ Application Codebehind="Global.asax.cs" Inherits="LandeTo.WebApiApplication" Language="C#" %>
