CREATE VIEW dbo.vw_CustomerOrders
AS
SELECT c.CustomerId, c.Name, o.OrderId, o.Amount, o.Status
FROM dbo.Customers c
JOIN [dbo].[Orders] o ON o.CustomerId = c.CustomerId;
GO
