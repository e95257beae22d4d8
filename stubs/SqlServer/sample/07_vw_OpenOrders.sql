CREATE VIEW dbo.vw_OpenOrders
AS
SELECT * FROM dbo.Orders WHERE Status = N'New';
GO
