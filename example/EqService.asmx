<%@ WebService Class="EqExample.EqService" %>
