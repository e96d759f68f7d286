-- Version 1 audit tables of [{0}], the shapes the Version1 procedures read and write, and the roles the procedures are granted to.
USE [{0}]
GO
CREATE TABLE [Session] ([Id] uniqueidentifier NOT NULL PRIMARY KEY, [Comment] nvarchar(max) NULL)
GO
CREATE TABLE [Status] ([Session_Id] uniqueidentifier NOT NULL, [Auditor] nvarchar(255) NOT NULL, [State] int NOT NULL, [Time] datetime NOT NULL)
GO
CREATE TABLE [RawData] ([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [Session_Id] uniqueidentifier NOT NULL, [Sequence] int NOT NULL, [CapturedTime] datetime NOT NULL, [Type] int NOT NULL,
    [ScreenWidth] int NULL, [ScreenHeight] int NULL, [PixelsWidth] int NULL, [PixelsHeight] int NULL, [TerminalData] varbinary(max) NULL, [Tag] nvarchar(max) NULL, [CommandSequence] int NULL)
GO
CREATE TABLE [Command] ([Id] int IDENTITY(1,1) NOT NULL PRIMARY KEY, [Session_Id] uniqueidentifier NOT NULL, [Command] nvarchar(128) NOT NULL, [Sequence] int NOT NULL, [Time] datetime NOT NULL)
GO
IF DATABASE_PRINCIPAL_ID(N'user') IS NULL CREATE ROLE [user]
IF DATABASE_PRINCIPAL_ID(N'collector') IS NULL CREATE ROLE [collector]
IF DATABASE_PRINCIPAL_ID(N'managementdb') IS NULL CREATE ROLE [managementdb]
IF DATABASE_PRINCIPAL_ID(N'setup_user') IS NULL CREATE ROLE [setup_user]
GO
