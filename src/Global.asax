<%@ Application Codebehind="Global.asax.cs" Inherits="room_custom_provider.WebApiApplication" Language="C#" %>
