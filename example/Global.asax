<%@ Application Inherits="VALMEBEX.Server.Example.Global" %>
