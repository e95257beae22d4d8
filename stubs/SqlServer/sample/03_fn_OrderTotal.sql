CREATE FUNCTION dbo.fn_OrderTotal (@CustomerId INT)
RETURNS DECIMAL(12, 2)
AS
BEGIN
    DECLARE @Total DECIMAL(12, 2);
    -- Orders only: the view dbo.vw_CustomerOrders named in this comment is no dependency.
    SELECT @Total = SUM(Amount) FROM Orders WHERE CustomerId = @CustomerId;
    RETURN ISNULL(@Total, 0);
END
GO
CREATE FUNCTION dbo.fn_CustomerOrders (@CustomerId INT)
RETURNS TABLE
AS
RETURN SELECT OrderId, Amount, Status FROM dbo.vw_CustomerOrders WHERE CustomerId = @CustomerId;
GO
