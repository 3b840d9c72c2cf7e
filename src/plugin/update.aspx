<%@ Page Language="C#" AutoEventWireup="true" CodeFile="update.aspx.cs" Inherits="plugin_update" %>
