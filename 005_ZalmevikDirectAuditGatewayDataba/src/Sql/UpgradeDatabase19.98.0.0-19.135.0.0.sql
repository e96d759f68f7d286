-- Upgrade of a management database from 19.98.0.0 to 19.135.0.0. The table changes are generated from the table declarations after this script; none needs hand-written SQL.
PRINT N'Upgrading the management database from 19.98.0.0 to 19.135.0.0'
GO
