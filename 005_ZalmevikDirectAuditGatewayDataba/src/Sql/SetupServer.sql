-- Server setup for the management database [{0}]: CLR on, then the database with its data file in {1} and its log in {2}.
EXEC sp_configure 'show advanced options', 1
RECONFIGURE
GO
EXEC sp_configure 'clr enabled', 1
RECONFIGURE
GO
IF DB_ID(N'{0}') IS NULL
    CREATE DATABASE [{0}]
    ON PRIMARY (NAME = N'{0}', FILENAME = N'{1}\{0}.mdf')
    LOG ON (NAME = N'{0}_log', FILENAME = N'{2}\{0}_log.ldf')
GO
