-- Tables and columns that the verification report reads, for SQL Server.

CREATE TABLE dbo.FRPD
(
    IDFRPD int NOT NULL PRIMARY KEY,
    NMFRPD nvarchar(80) NULL
);
GO

CREATE TABLE dbo.SPOI
(
    IDSPOI int NOT NULL PRIMARY KEY,
    NMOI nvarchar(80) NULL
);
GO

CREATE TABLE dbo.TIPS
(
    IDTIPS int NOT NULL PRIMARY KEY,
    IDSPOI int NULL
);
GO

CREATE TABLE dbo.TPRZ
(
    IDTPRZ int NOT NULL PRIMARY KEY,
    IDTIPS int NULL
);
GO

CREATE TABLE dbo.EKZ
(
    IDEKZ int NOT NULL PRIMARY KEY,
    IDTPRZ int NULL,
    IDFRPDV int NULL
);
GO

CREATE TABLE dbo.EKZMK
(
    IDEKZMK int NOT NULL PRIMARY KEY,
    IDEKZ int NOT NULL,
    DTMKFK datetime NULL,
    GDN bit NULL,
    DTVDM datetime NULL
);
GO
