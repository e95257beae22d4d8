CREATE PROCEDURE dbo.usp_ProcessOrders
    @CustomerId INT
AS
BEGIN
    SET NOCOUNT ON;
    -- Reads through the view (not dbo.Customers directly: this comment does not count).
    SELECT v.OrderId, v.Amount, dbo.fn_OrderTotal(v.CustomerId) AS Total
    FROM dbo.vw_CustomerOrders v
    WHERE v.CustomerId = @CustomerId;

    UPDATE dbo.Orders SET Status = N'Processed' WHERE CustomerId = @CustomerId AND Status = N'New';

    EXEC dbo.usp_LogActivity @Activity = N'Orders processed';
END
GO
