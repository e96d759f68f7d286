-- The setup user {0} joins the setup_user role, which may run the procedures granted to it.
IF DATABASE_PRINCIPAL_ID(N'{0}') IS NULL CREATE USER [{0}] FOR LOGIN [{0}]
EXEC sp_addrolemember N'setup_user', N'{0}'
GO
