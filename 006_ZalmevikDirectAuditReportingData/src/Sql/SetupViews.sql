-- Views of [{0}]: none yet; the reporting engine reads the tables through the procedures above.
USE [{0}]
GO
