<%@ Application Language="C#" Inherits="Example.ExampleApplication" %>
