<%@ Page Language="C#" Inherits="System.Web.Mvc.ViewPage" %>
<html>
<body>
    <p>Culture: <%: ((TrackIt.Application.Web.Framework.Mvc.TrackItBaseController)ViewContext.Controller).Localizer.Culture.DisplayName %></p>
    <ul>
    <% foreach (string item in (System.Collections.Generic.IEnumerable<string>)Model) { %>
        <li><%: item %></li>
    <% } %>
    </ul>
</body>
</html>
