<%@ Application Inherits="Shop.WebApiApplication" Language="C#" %>
