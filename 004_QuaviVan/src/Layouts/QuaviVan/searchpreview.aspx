<%@ Page Language="C#" AutoEventWireup="true" Inherits="QuaviVan.Layouts.QuaviVan.searchpreview" %>
