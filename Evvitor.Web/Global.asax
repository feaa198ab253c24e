<%@ Application Codebehind="Global.asax.cs" Inherits="Evvitor.Web.MvcApplication" Language="C#" %>
