-- Sample catalog for the SQL Server stand-in (tests/dev): two tables and a few rows.
CREATE TABLE dbo.Customers
(
    CustomerId INT NOT NULL PRIMARY KEY,
    Name NVARCHAR(100) NOT NULL,
    City NVARCHAR(100) NULL
);
GO
CREATE TABLE [dbo].[Orders]
(
    OrderId INT IDENTITY(1,1) NOT NULL PRIMARY KEY CLUSTERED,
    CustomerId INT NOT NULL REFERENCES dbo.Customers (CustomerId),
    Amount DECIMAL(10, 2) NOT NULL,
    Status NVARCHAR(20) NOT NULL,
    Notes NVARCHAR(MAX) NULL
);
GO
INSERT INTO dbo.Customers (CustomerId, Name, City) VALUES (1, N'Alice', N'Berlin'), (2, N'Bob', NULL), (3, N'Chloé', N'Paris');
INSERT INTO dbo.Orders (CustomerId, Amount, Status) VALUES (1, 120.50, N'New'), (1, 30, N'Done'), (3, 99.99, N'New');
GO
