<%@ Application Codebehind="Global.asax.cs" Inherits="ZenriVel.Global" Language="C#" %>
