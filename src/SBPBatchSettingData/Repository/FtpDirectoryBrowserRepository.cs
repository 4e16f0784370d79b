/*
 * Folder operations on an FTP site, built on the List, Call and RemoveTree methods of
 * FtpBrowserRepository. Each public method runs its work through Run with a message naming the
 * path. The query filters the List result before handing it to Page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// FTP 站台上之資料夾
    /// </summary>
    public class FtpDirectoryBrowserRepository : FtpBrowserRepository
    {
        public FtpDirectoryBrowserRepository(CommSBPEntities db, string loginUserName, string repository_name, string action, string remote_conn_id, string conn_type_key, string encrypt_method_key)
            : base(db, loginUserName, repository_name, action, remote_conn_id, conn_type_key, encrypt_method_key)
        {
        }

        /// <summary>
        /// path 下名稱符合 keyword(萬用字元)之資料夾
        /// </summary>
        public List<directory_browserViewModel> Query(int pageSize, int pageNumber, string keyword, string path, bool order_type)
        {
            // Only directories whose names pass Like against keyword are kept. Each gets its full
            // path via Combine, and Page sorts and slices them on directory_name. A null result
            // from Run becomes an empty list.
            return Run(string.Format("查詢{0}", path), () => Page(List(path).Where(e => e.is_directory && Like(e.name, keyword))
                .Select(e => new directory_browserViewModel { filepath = Combine(path, e.name), directory_name = e.name, last_write_time = e.last_write_time }),
                d => d.directory_name, pageSize, pageNumber, order_type)) ?? new List<directory_browserViewModel>();
        }

        /// <summary>
        /// 資料夾 path 是否有檔案(筆數為其檔案數)
        /// </summary>
        public bool HasFile(string path)
        {
            return Run(string.Format("查詢{0}", path), () =>
            {
                // Counts files only, not sub-folders. The count is stored in totalRows as well as
                // being turned into the returned flag.
                totalRows = List(path).Count(e => !e.is_directory);
                return totalRows > 0;
            });
        }

        /// <summary>
        /// 於 filepath 下建立資料夾 directory_name
        /// </summary>
        public void CreateDirectory(ftp_directory_browserViewModel entity)
        {
            string path = Combine(entity.filepath, entity.directory_name);
            Run(string.Format("新增{0}", path), () =>
            {
                Call(WebRequestMethods.Ftp.MakeDirectory, Dir(path));
                return true;
            });
        }

        /// <summary>
        /// 資料夾 filepath 更名為同層之 directory_name
        /// </summary>
        public void RenameDirectory(directory_browserViewModel entity)
        {
            string path = entity.filepath.TrimEnd('/');
            Run(string.Format("更名{0}", entity.filepath), () =>
            {
                // The parent is everything up to and including the last slash. For example,
                // filepath /a/b/old/ trims to /a/b/old, so the parent is /a/b/ and the target is
                // /a/b/ plus directory_name. Without any slash the parent is empty and the target
                // becomes "/" plus directory_name.
                Call(WebRequestMethods.Ftp.Rename, path, Combine(path.Substring(0, path.LastIndexOf('/') + 1), entity.directory_name));
                return true;
            });
        }

        /// <summary>
        /// 刪除資料夾與其內容
        /// </summary>
        public void Delete(string remote_conn_id, string conn_type_key, string encrypt_method_key, string path)
        {
            Run(string.Format("刪除{0}", path), () =>
            {
                RemoveTree(path);
                return true;
            });
        }
    }
}
