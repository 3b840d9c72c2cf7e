/*
 * Creates SqlDBHelper instances and converts between database nulls and .NET values.
 */
using System;
using System.Configuration;

namespace Nature.DAL
{
    public static class DBUtil
    {
        public static IDBHelper GetInstance()
        {
            // Reads the NatureDB connection string from configuration on every call. If that entry
            // is missing, the indexer gives null and this line throws.
            return new SqlDBHelper(ConfigurationManager.ConnectionStrings["NatureDB"].ConnectionString);
        }

        public static IDBHelper CreateInstance(string providerName, string connectionString)
        {
            return new SqlDBHelper(connectionString);
        }

        public static object DB2Value(object value, object defaultValue)
        {
            // Maps both null and DBNull to defaultValue, e.g. DB2Value(DBNull.Value, "") gives "".
            return value == null || value is DBNull ? defaultValue : value;
        }

        public static DateTime? DBDateTime2Null(object value)
        {
            if (value == null || value is DBNull)
            {
                return null;
            }
            return Convert.ToDateTime(value);
        }

        public static object GetNull(string text)
        {
            // Null or empty text becomes DBNull.Value, so it is stored as SQL NULL.
            return string.IsNullOrEmpty(text) ? (object)DBNull.Value : text;
        }
    }
}
