<%@ Application Codebehind="Global.asax.cs" Inherits="quanelin.Core3.Web.bralevia.CoreServices.MvcApplication" Language="C#" %>
