CREATE PROCEDURE dbo.usp_PingA
    @Depth INT = 0
AS
BEGIN
    -- usp_PingA and usp_PingB call each other: a cycle for the dependency analysis.
    IF @Depth < 3
    BEGIN
        DECLARE @Next INT = @Depth + 1;
        EXEC [dbo].[usp_PingB] @Depth = @Next;
    END
END
GO
CREATE PROCEDURE dbo.usp_PingB
    @Depth INT = 0
AS
BEGIN
    IF @Depth < 3
    BEGIN
        DECLARE @Next INT = @Depth + 1;
        EXEC usp_PingA @Depth = @Next;
    END
END
GO
