// Stand-in for the MercatorApi library, which is not here: only the members MercatorSg calls,
// written from its callers. Zselect hands the SQL on to PostgreSQL through Npgsql.
using Npgsql;
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace MercatorApi
{
    public class MercatorSqlParam
    {
        public string Name;
        public object Value;
        // PostgreSQL takes the type from the value, so the SqlDbType is not kept.
        public MercatorSqlParam(string name, object value, SqlDbType type)
        {
            Name = name;
            Value = value;
        }
    }

    public static class Api
    {
        public static bool IsWeb;
        public static string LastError = "";

        public static string JustStem(string path)
        {
            return Path.GetFileNameWithoutExtension(path);
        }

        public static string AddBS(string path)
        {
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }

        public static string Chr(int code)
        {
            return ((char)code).ToString();
        }

        public static string Xsha1(string text)
        {
            using (var sha = SHA1.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        public static void StrToFile(string text, string file, bool additive)
        {
            if (additive)
                File.AppendAllText(file, text);
            else
                File.WriteAllText(file, text);
        }

        /// <summary>
        /// Runs the SQL on the database named in dataFolder + "Mercator.connection"; null and
        /// LastError on failure. PostgreSQL has no EXEC: "exec name args" runs as
        /// "select * from name(args)".
        /// </summary>
        public static DataSet Zselect(string dataFolder, string sql, params MercatorSqlParam[] parameters)
        {
            try
            {
                sql = Regex.Replace(sql, @"^\s*exec\s+(\S+)\s*(.*)$", "select * from $1($2)", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                using (var cn = new NpgsqlConnection(File.ReadAllText(dataFolder + "Mercator.connection").Trim()))
                using (var cmd = new NpgsqlCommand(sql, cn))
                {
                    foreach (var p in parameters)
                        cmd.Parameters.AddWithValue(p.Name, p.Value);
                    var ds = new DataSet();
                    new NpgsqlDataAdapter(cmd).Fill(ds);
                    return ds;
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                return null;
            }
        }
    }
}
