-- Stand-in for SQL Server: sample databases for the README's examples and the tests.
-- SourceDb holds two schemas, six tables, an alias type and modules; TargetDb is empty.
CREATE DATABASE SourceDb
GO
CREATE DATABASE TargetDb
GO
USE SourceDb
GO
CREATE SCHEMA Sales
GO
CREATE TYPE [dbo].[Phone] FROM nvarchar(20) NULL
GO
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
CREATE FUNCTION [dbo].[fnLineTotal](@Quantity int, @UnitPrice decimal(10,2))
RETURNS decimal(12,2)
AS
BEGIN
    RETURN @Quantity * @UnitPrice
END
GO
CREATE TABLE [dbo].[Region] (
    [RegionId] int IDENTITY(1,1) NOT NULL,
    [Code] char(3) NOT NULL,
    [Name] nvarchar(50) NOT NULL,
    CONSTRAINT [PK_Region] PRIMARY KEY CLUSTERED ([RegionId] ASC),
    CONSTRAINT [UQ_Region_Code] UNIQUE NONCLUSTERED ([Code] ASC)
) ON [PRIMARY];
GO
CREATE TABLE [dbo].[Product] (
    [ProductId] int IDENTITY(1,1) NOT NULL,
    [Sku] varchar(20) NOT NULL,
    [Name] nvarchar(100) NOT NULL,
    [Price] decimal(10,2) NOT NULL,
    [Weight] float NULL,
    [RowGuid] uniqueidentifier NULL,
    CONSTRAINT [PK_Product] PRIMARY KEY CLUSTERED ([ProductId] ASC),
    CONSTRAINT [UQ_Product_Sku] UNIQUE NONCLUSTERED ([Sku] ASC),
    CONSTRAINT [CK_Product_Price] CHECK ([Price] >= 0)
) ON [PRIMARY];
GO
CREATE TABLE [dbo].[AuditLog] (
    [AuditId] int IDENTITY(1,1) NOT NULL,
    [TableName] nvarchar(128) NOT NULL,
    [ChangedAt] datetime NOT NULL CONSTRAINT [DF_AuditLog_ChangedAt] DEFAULT (getdate()),
    CONSTRAINT [PK_AuditLog] PRIMARY KEY CLUSTERED ([AuditId] ASC)
) ON [PRIMARY];
GO
CREATE TABLE [Sales].[Customer] (
    [CustomerId] int IDENTITY(1,1) NOT NULL,
    [RegionId] int NOT NULL,
    [Name] nvarchar(100) NOT NULL,
    [Phone] [dbo].[Phone] NULL,
    [IsActive] bit NOT NULL CONSTRAINT [DF_Customer_IsActive] DEFAULT ((1)),
    [CreatedAt] datetime2(7) NOT NULL CONSTRAINT [DF_Customer_CreatedAt] DEFAULT (sysdatetime()),
    CONSTRAINT [PK_Customer] PRIMARY KEY CLUSTERED ([CustomerId] ASC)
) ON [PRIMARY];
GO
CREATE NONCLUSTERED INDEX [IX_Customer_Name] ON [Sales].[Customer] ([Name] ASC) INCLUDE ([Phone]);
GO
CREATE TABLE [Sales].[Orders] (
    [OrderId] int IDENTITY(1,1) NOT NULL,
    [CustomerId] int NOT NULL,
    [OrderDate] date NOT NULL,
    [Status] varchar(10) NOT NULL CONSTRAINT [DF_Orders_Status] DEFAULT ('new'),
    [Notes] nvarchar(max) NULL,
    CONSTRAINT [PK_Orders] PRIMARY KEY CLUSTERED ([OrderId] ASC),
    CONSTRAINT [CK_Orders_Status] CHECK ([Status] IN ('new', 'paid', 'shipped'))
) ON [PRIMARY];
GO
CREATE TABLE [Sales].[OrderLine] (
    [OrderLineId] bigint IDENTITY(1,1) NOT NULL,
    [OrderId] int NOT NULL,
    [ProductId] int NOT NULL,
    [Quantity] int NOT NULL,
    [UnitPrice] decimal(10,2) NOT NULL,
    [LineTotal] AS ([dbo].[fnLineTotal]([Quantity], [UnitPrice])),
    CONSTRAINT [PK_OrderLine] PRIMARY KEY CLUSTERED ([OrderLineId] ASC)
) ON [PRIMARY];
GO
CREATE NONCLUSTERED INDEX [IX_OrderLine_OrderId] ON [Sales].[OrderLine] ([OrderId] ASC);
GO
ALTER TABLE [Sales].[Customer] ADD CONSTRAINT [FK_Customer_Region] FOREIGN KEY ([RegionId]) REFERENCES [dbo].[Region] ([RegionId]);
GO
ALTER TABLE [Sales].[Orders] ADD CONSTRAINT [FK_Orders_Customer] FOREIGN KEY ([CustomerId]) REFERENCES [Sales].[Customer] ([CustomerId]);
GO
ALTER TABLE [Sales].[OrderLine] ADD CONSTRAINT [FK_OrderLine_Orders] FOREIGN KEY ([OrderId]) REFERENCES [Sales].[Orders] ([OrderId]) ON DELETE CASCADE;
GO
ALTER TABLE [Sales].[OrderLine] ADD CONSTRAINT [FK_OrderLine_Product] FOREIGN KEY ([ProductId]) REFERENCES [dbo].[Product] ([ProductId]);
GO
CREATE VIEW [Sales].[vCustomerOrders]
AS
SELECT c.CustomerId, c.Name, COUNT(o.OrderId) AS OrderCount
FROM Sales.Customer c
LEFT JOIN Sales.Orders o ON o.CustomerId = c.CustomerId
GROUP BY c.CustomerId, c.Name
GO
CREATE PROCEDURE [Sales].[uspOrdersByCustomer] @CustomerId int
AS
BEGIN
    SET NOCOUNT ON;
    SELECT OrderId, OrderDate, Status FROM Sales.Orders WHERE CustomerId = @CustomerId;
END
GO
CREATE PROCEDURE [dbo].[uspBusyCustomers]
AS
SELECT CustomerId, Name FROM Sales.vCustomerOrders WHERE OrderCount > 2
GO
CREATE PROCEDURE [dbo].[uspSecret]
WITH ENCRYPTION
AS
SELECT 42 AS Answer
GO
CREATE TRIGGER [Sales].[trOrders_Audit] ON [Sales].[Orders]
AFTER INSERT
AS
BEGIN
    SET NOCOUNT ON;
    INSERT INTO [dbo].[AuditLog] ([TableName]) SELECT N'Sales.Orders' FROM inserted;
END
GO
INSERT INTO [dbo].[Region] ([Code], [Name]) VALUES ('NOR', N'North'), ('SOU', N'South'), ('EAS', N'East'), ('WES', N'West');
INSERT INTO [dbo].[Product] ([Sku], [Name], [Price], [Weight], [RowGuid]) VALUES
    ('SKU-001', N'Widget', 2.50, 0.1, '0000045D-0000-4000-8000-000000001EEF'),
    ('SKU-002', N'Gadget', 12.00, 0.75, '000008BA-0000-4000-8000-000000003DDE'),
    ('SKU-003', N'Sprocket', 0.99, NULL, '00000D17-0000-4000-8000-000000005CCD'),
    ('SKU-004', N'Gizmo', 45.10, 2.5, '00001174-0000-4000-8000-000000007BBC'),
    ('SKU-005', N'Doohickey', 7.25, 0.3, '000015D1-0000-4000-8000-000000009AAB'),
    ('SKU-006', N'Café grinder', 89.00, 4.0, '00001A2E-0000-4000-8000-00000000B99A');
INSERT INTO [Sales].[Customer] ([RegionId], [Name], [Phone], [IsActive], [CreatedAt]) VALUES
    (1, N'Alice Smith', N'555-0101', 1, '2026-01-10 09:30:00'),
    (1, N'Bob Jones', N'555-0102', 1, '2026-02-11 09:30:00'),
    (2, N'Carol White', NULL, 1, '2026-03-12 09:30:00'),
    (3, N'Dan Brown', N'555-0104', 1, '2026-04-13 09:30:00'),
    (4, N'Erin Green', N'555-0105', 1, '2026-05-14 09:30:00'),
    (2, N'Frank Black', NULL, 1, '2026-06-15 09:30:00'),
    (1, N'Grace Hall', N'555-0107', 0, '2026-07-16 09:30:00'),
    (3, N'Heidi Stone', N'555-0108', 1, '2026-08-17 09:30:00');
INSERT INTO [Sales].[Orders] ([CustomerId], [OrderDate], [Status], [Notes]) VALUES
    (4, '2026-02-02', 'paid', NULL),
    (7, '2026-03-03', 'shipped', NULL),
    (2, '2026-04-04', 'new', NULL),
    (5, '2026-05-05', 'paid', REPLICATE(N'Order note 4. ', 400)),
    (8, '2026-06-06', 'shipped', NULL),
    (3, '2026-07-07', 'new', NULL),
    (6, '2026-08-08', 'paid', NULL),
    (1, '2026-09-09', 'shipped', REPLICATE(N'Order note 8. ', 400)),
    (4, '2026-10-10', 'new', NULL),
    (7, '2026-11-11', 'paid', NULL),
    (2, '2026-12-12', 'shipped', NULL),
    (5, '2026-01-13', 'new', REPLICATE(N'Order note 12. ', 400)),
    (8, '2026-02-14', 'paid', NULL),
    (3, '2026-03-15', 'shipped', NULL),
    (6, '2026-04-16', 'new', NULL),
    (1, '2026-05-17', 'paid', REPLICATE(N'Order note 16. ', 400)),
    (4, '2026-06-18', 'shipped', NULL),
    (7, '2026-07-19', 'new', NULL),
    (2, '2026-08-20', 'paid', NULL),
    (5, '2026-09-21', 'shipped', REPLICATE(N'Order note 20. ', 400));
INSERT INTO [Sales].[OrderLine] ([OrderId], [ProductId], [Quantity], [UnitPrice]) VALUES
    (1, 1, 1, 2.50),
    (2, 6, 2, 89.00),
    (3, 5, 3, 7.25),
    (4, 4, 4, 45.10),
    (5, 3, 5, 0.99),
    (6, 2, 6, 12.00),
    (7, 1, 7, 2.50),
    (8, 6, 1, 89.00),
    (9, 5, 2, 7.25),
    (10, 4, 3, 45.10),
    (11, 3, 4, 0.99),
    (12, 2, 5, 12.00),
    (13, 1, 6, 2.50),
    (14, 6, 7, 89.00),
    (15, 5, 1, 7.25),
    (16, 4, 2, 45.10),
    (17, 3, 3, 0.99),
    (18, 2, 4, 12.00),
    (19, 1, 5, 2.50),
    (20, 6, 6, 89.00),
    (1, 5, 7, 7.25),
    (2, 4, 1, 45.10),
    (3, 3, 2, 0.99),
    (4, 2, 3, 12.00),
    (5, 1, 4, 2.50),
    (6, 6, 5, 89.00),
    (7, 5, 6, 7.25),
    (8, 4, 7, 45.10),
    (9, 3, 1, 0.99),
    (10, 2, 2, 12.00),
    (11, 1, 3, 2.50),
    (12, 6, 4, 89.00),
    (13, 5, 5, 7.25),
    (14, 4, 6, 45.10),
    (15, 3, 7, 0.99),
    (16, 2, 1, 12.00),
    (17, 1, 2, 2.50),
    (18, 6, 3, 89.00),
    (19, 5, 4, 7.25),
    (20, 4, 5, 45.10),
    (1, 3, 6, 0.99),
    (2, 2, 7, 12.00),
    (3, 1, 1, 2.50),
    (4, 6, 2, 89.00),
    (5, 5, 3, 7.25),
    (6, 4, 4, 45.10),
    (7, 3, 5, 0.99),
    (8, 2, 6, 12.00),
    (9, 1, 7, 2.50),
    (10, 6, 1, 89.00),
    (11, 5, 2, 7.25),
    (12, 4, 3, 45.10),
    (13, 3, 4, 0.99),
    (14, 2, 5, 12.00),
    (15, 1, 6, 2.50),
    (16, 6, 7, 89.00),
    (17, 5, 1, 7.25),
    (18, 4, 2, 45.10),
    (19, 3, 3, 0.99),
    (20, 2, 4, 12.00);
INSERT INTO [dbo].[AuditLog] ([TableName], [ChangedAt]) VALUES (N'Sales.Orders', '2026-03-01 10:00:00'), (N'Sales.Orders', '2026-03-02 11:30:00');
GO
