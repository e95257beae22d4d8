CREATE PROCEDURE dbo.usp_LogActivity
    @Activity NVARCHAR(200)
AS
BEGIN
    SET NOCOUNT ON;
    /* Another database's table: a row with referenced_database_name = 'ArchiveDb' and referenced_id NULL. */
    INSERT INTO ArchiveDb.dbo.ActivityLog (Activity, Source, LoggedAt)
    VALUES (@Activity, 'dbo.Customers', GETDATE()); -- the string above names a table but does not count
    -- A linked server: referenced_server_name = 'ReportSrv'.
    EXEC ReportSrv.ArchiveDb.dbo.usp_Notify @Activity;
END
GO
