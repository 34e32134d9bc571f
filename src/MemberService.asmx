<%@ WebService Language="C#" CodeBehind="MemberService.asmx.cs" Class="ZenriVel.MemberService" %>
