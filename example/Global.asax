<%@ Application Inherits="EqExample.MvcApplication" Language="C#" %>
