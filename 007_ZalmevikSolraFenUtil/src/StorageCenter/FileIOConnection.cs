/*
 * Keeps string, XML and DataSet payloads plus a target file name, and writes payloads to disk
 * through the Save overloads. The zero- and one-argument overloads fill in the stored FileName
 * and, for Save(), the StringData property, then hand off to the two-argument form. Text is
 * appended to an existing file or written to a new one, and the returned integer tells which
 * happened. An XmlDocument writes itself to the file. Server and credential values from the
 * constructors go into inherited fields.
 */
using System;
using System.Data;
using System.IO;
using System.Xml;
using Zalmevik.SolraFen.Util.Properties;

namespace Zalmevik.SolraFen.Util.StorageCenter
{
    public class FileIOConnection : Connection, IConnection, IDisposable
    {
        private bool m_connectionStatus;
        private string m_database;
        private XmlDocument m_XmlData;
        private string m_filename;
        private string m_QueryString;
        private string m_StringData;
        private DataSet m_DataSetData;

        public FileIOConnection()
        {
        }

        public FileIOConnection(string server)
        {
            m_server = server;
        }

        public FileIOConnection(string server, string database)
        {
            m_database = database;
            m_server = server;
        }

        public FileIOConnection(string server, string database, string username, string password)
        {
            m_database = database;
            m_server = server;
            m_username = username;
            m_password = password;
        }

        public bool IsConnected
        {
            get
            {
                return m_connectionStatus;
            }
            set
            {
                m_connectionStatus = value;
            }
        }

        public XmlDocument XmlData
        {
            get
            {
                return m_XmlData;
            }
            set
            {
                m_XmlData = value;
            }
        }

        public DataSet DataSetData
        {
            get
            {
                return m_DataSetData;
            }
            set
            {
                m_DataSetData = value;
            }
        }

        public string StringData
        {
            get
            {
                if (String.IsNullOrEmpty(m_StringData))
                {
                    // A null or empty value is replaced by the resource sample and cached in the
                    // field, so Save() writes the resource text when no data was set; assigning
                    // null later brings the fallback back on the next read.
                    m_StringData = Resources.sampleXMLString;
                }
                return m_StringData;
            }
            set
            {
                m_StringData = value;
            }
        }

        public string QueryString
        {
            get
            {
                return m_QueryString;
            }
            set
            {
                m_QueryString = value;
            }
        }

        public string FileName
        {
            get
            {
                return m_filename;
            }
            set
            {
                m_filename = value;
            }
        }

        private static String GetDefaultPath()
        {
            return Resources.DefaultFilePath;
        }

        public int Save()
        {
            // Uses StringData (with its resource fallback) and FileName. If FileName was never
            // set, File.Exists(null) is false and File.CreateText(null) throws
            // ArgumentNullException.
            return Save(StringData, FileName);
        }

        public int Save(string data)
        {
            return Save(data, m_filename);
        }

        public int Save(string data, string filename)
        {
            // Returns 1 when the line was appended to an existing file and 2 when the file was
            // created. For example, a first call on a fresh path gives 2, and a second call on the
            // same path gives 1, leaving both lines in the file.
            int status;
            if (File.Exists(filename))
            {
                using (StreamWriter stream = File.AppendText(filename))
                {
                    // WriteLine adds a newline after the data, so successive saves end up one per
                    // line.
                    stream.WriteLine(data);
                    stream.Close();
                    status = 1;
                }
            }
            else
            {
                using (StreamWriter stream = File.CreateText(filename))
                {
                    stream.WriteLine(data);
                    stream.Close();
                    status = 2;
                }
            }
            return status;
        }

        public int Save(DataTable data)
        {
            return Save(data, m_filename);
        }

        public int Save(DataTable data, string filename)
        {
            return 1;
        }

        public int Save(XmlDocument data)
        {
            return Save(data, m_filename);
        }

        public int Save(XmlDocument data, string filename)
        {
            // XmlDocument.Save creates or overwrites the file rather than appending, and the
            // result is 1 in either case. A null document throws NullReferenceException here.
            data.Save(filename);
            return 1;
        }

        public XmlDocument LoadXml()
        {
            return new XmlDocument();
        }

        public DataSet LoadDataSet()
        {
            throw new NotSupportedException();
        }

        public override void Load()
        {
        }

        public override void SaveEntry()
        {
        }

        public override void SaveEntry(DataSet ds)
        {
        }

        public void Dispose()
        {
            throw new Exception("The method or operation is not implemented.");
        }
    }
}
