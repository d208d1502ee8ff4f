<%@ Page Language="C#" %>
<html><head><title>Migration agent</title></head>
<body><a href="AgentWebService.asmx">Agent web service</a></body></html>
