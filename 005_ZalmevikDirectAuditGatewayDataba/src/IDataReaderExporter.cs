/*
 * Exporters take a SqlDataReader through three methods and must be disposed, since the interface
 * extends IDisposable.
 */
using System;
using System.Data.SqlClient;

namespace Zalmevik.DirectAudit.GatewayDatabase
{
	public interface IDataReaderExporter : IDisposable
	{
		void PrepareExport(SqlDataReader dataReader);
		void WriteHeader(SqlDataReader dataReader);
		void Write(SqlDataReader dataReader);
	}
}
