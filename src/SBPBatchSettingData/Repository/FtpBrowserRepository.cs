/*
 * Shared base for FTP browsing. The constructor loads the single tb_conn row that matches the
 * connection id, type and encryption method. For each operation, Request builds a fresh
 * FtpWebRequest against that row's conn_string with decrypted credentials. List parses a
 * Unix-style listing into FtpEntry rows, Call sends one command and discards the reply, and
 * RemoveTree uses both to delete a folder tree depth-first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using SBPBatchSettingData.Models;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// FTP 瀏覽共用：依連線設定(remote_conn_id、連線類別、加密方式)登入 conn_string 之 FTP 站台，密碼依加密方式解密
    /// </summary>
    public class FtpBrowserRepository : BrowserRepository
    {
        /// <summary>
        /// FTP 清單之一列
        /// </summary>
        protected class FtpEntry
        {
            public string name;
            public bool is_directory;
            public long length;
            public DateTime? last_write_time;
        }

        /// <summary>
        /// Matches a Unix-style long listing line: type letter, permissions, link count, owner,
        /// group, size, three-letter month, day, then a clock time or a year, and finally a name
        /// that may contain spaces. Type l is accepted but is not treated as a directory.
        /// </summary>
        private static readonly Regex listLine = new Regex(@"^(?<type>[-dl])\S+\s+\d+\s+\S+\s+\S+\s+(?<size>\d+)\s+(?<month>\w{3})\s+(?<day>\d{1,2})\s+(?<time>\d{1,2}:\d{2}|\d{4})\s(?<name>.+)$");
        protected readonly string remote_conn_id;
        private readonly tb_conn conn;

        public FtpBrowserRepository(CommSBPEntities db, string loginUserName, string repository_name, string action, string remote_conn_id, string conn_type_key, string encrypt_method_key)
            : base(db, loginUserName, repository_name, action)
        {
            this.remote_conn_id = remote_conn_id;
            // SingleOrDefault leaves conn null when no row matches, and Request reports that on
            // first use. Two matching rows make this line throw.
            conn = db.Set<tb_conn>().SingleOrDefault(c => c.remote_conn_id == remote_conn_id && c.conn_type_key == conn_type_key && c.encrypt_method_key == encrypt_method_key);
        }

        /// <summary>
        /// 站台上 path 之請求；資料夾之 path 以 / 結尾
        /// </summary>
        protected FtpWebRequest Request(string method, string path)
        {
            if (conn == null)
            {
                throw new Exception(string.Format("查無連線{0}", remote_conn_id));
            }
            // Trailing slashes on conn_string and leading slashes on path are trimmed, so exactly
            // one slash joins them. For example, base root/ with path /a/b/ gives root/a/b/, and a
            // null path addresses the base itself.
            FtpWebRequest request = (FtpWebRequest)WebRequest.Create(conn.conn_string.TrimEnd('/') + "/" + (path ?? "").TrimStart('/'));
            request.Method = method;
            request.Credentials = new NetworkCredential(conn.user_name, ConnPassword.Decrypt(conn.encrypt_method_key, conn.password));
            request.UsePassive = true;
            request.UseBinary = true;
            // Passive mode, binary transfer and no keep-alive mean each request opens its own
            // connection and bytes pass unchanged.
            request.KeepAlive = false;
            return request;
        }

        protected static string Dir(string path)
        {
            // Ensures exactly one trailing slash. Null or empty becomes "/", and Combine("a/",
            // "b") gives "a/b".
            return (path ?? "").TrimEnd('/') + "/";
        }

        protected static string Combine(string path, string name)
        {
            return Dir(path) + name;
        }

        protected void Call(string method, string path, string renameTo = null)
        {
            FtpWebRequest request = Request(method, path);
            if (renameTo != null)
            {
                request.RenameTo = renameTo;
            }
            // The response is disposed at once. A rejected command surfaces as the WebException
            // that GetResponse throws.
            using (request.GetResponse())
            {
            }
        }

        /// <summary>
        /// 資料夾 path 之內容
        /// </summary>
        protected List<FtpEntry> List(string path)
        {
            List<FtpEntry> entries = new List<FtpEntry>();
            using (FtpWebResponse response = (FtpWebResponse)Request(WebRequestMethods.Ftp.ListDirectoryDetails, Dir(path)).GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    Match m = listLine.Match(line);
                    // Non-matching lines and the . and .. entries are skipped, so only real
                    // children are returned.
                    if (!m.Success || m.Groups["name"].Value == "." || m.Groups["name"].Value == "..")
                    {
                        continue;
                    }
                    string time = m.Groups["time"].Value;
                    // A listing shows a clock time for recent entries and a year otherwise. A time
                    // is therefore joined with the current year to fit "MMM d yyyy H:mm", while a
                    // year fits "MMM d yyyy". Text matching neither format leaves last_write_time
                    // null instead of failing.
                    string date = string.Format("{0} {1} {2}", m.Groups["month"].Value, m.Groups["day"].Value, time.Contains(":") ? DateTime.Now.Year + " " + time : time);
                    DateTime modified;
                    entries.Add(new FtpEntry
                    {
                        name = m.Groups["name"].Value,
                        is_directory = m.Groups["type"].Value == "d",
                        length = long.Parse(m.Groups["size"].Value),
                        last_write_time = DateTime.TryParseExact(date, new[] { "MMM d yyyy H:mm", "MMM d yyyy" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out modified) ? modified : (DateTime?)null
                    });
                }
            }
            return entries;
        }

        /// <summary>
        /// 刪除資料夾與其內容
        /// </summary>
        protected void RemoveTree(string path)
        {
            // Children go first: sub-folders are handled recursively and files are deleted one by
            // one. The folder itself is removed last. An exception stops the walk, and deletions
            // already done stay done.
            foreach (FtpEntry entry in List(path))
            {
                if (entry.is_directory)
                {
                    RemoveTree(Combine(path, entry.name));
                }
                else
                {
                    Call(WebRequestMethods.Ftp.DeleteFile, Combine(path, entry.name));
                }
            }
            Call(WebRequestMethods.Ftp.RemoveDirectory, Dir(path));
        }
    }
}
