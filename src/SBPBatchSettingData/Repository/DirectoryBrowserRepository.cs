/*
 * Browses folders on the server's local disk: it lists, reads, renames, creates and deletes them.
 * Each action runs inside the base Run under a label naming the action and path. A missing folder
 * is reported through NotFound and is not touched. SingleOrDefault sets the shared totalRows count
 * to 1 or 0.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// 伺服器本機之資料夾
    /// </summary>
    public class DirectoryBrowserRepository : BrowserRepository
    {
        public DirectoryBrowserRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        /// <summary>
        /// filepath holds the folder's full path, and directory_name holds only its last segment.
        /// </summary>
        private static directory_browserViewModel Model(DirectoryInfo info)
        {
            return new directory_browserViewModel { filepath = info.FullName, directory_name = info.Name, last_write_time = info.LastWriteTime };
        }

        /// <summary>
        /// path 下名稱符合 keyword(萬用字元)之資料夾
        /// </summary>
        public List<directory_browserViewModel> Query(int pageSize, int pageNumber, string keyword, string path, bool order_type)
        {
            return Run(string.Format("查詢{0}", path), () =>
            {
                if (!Directory.Exists(path))
                {
                    NotFound();
                    return new List<directory_browserViewModel>();
                }
                // Lists only the direct subfolders. Their names are matched against keyword with
                // Like, then sorted by directory_name in the order_type direction and paged.
                return Page(new DirectoryInfo(path).GetDirectories().Where(d => Like(d.Name, keyword)).Select(Model), d => d.directory_name, pageSize, pageNumber, order_type);
            }) ?? new List<directory_browserViewModel>();
        }

        public directory_browserViewModel SingleOrDefault(string path)
        {
            totalRows = Directory.Exists(path) ? 1 : 0;
            return totalRows == 0 ? null : Model(new DirectoryInfo(path));
        }

        /// <summary>
        /// 資料夾 filepath 更名為同層之 directory_name
        /// </summary>
        public void RenameDirectory(directory_browserViewModel entity)
        {
            Run(string.Format("更名{0}", entity.filepath), () =>
            {
                if (!Directory.Exists(entity.filepath))
                {
                    NotFound();
                    return false;
                }
                // A trailing separator is trimmed first so that GetDirectoryName returns the
                // parent folder and not the folder itself. Example: renaming C:\data\old\ to new
                // moves it to C:\data\new.
                Directory.Move(entity.filepath, Path.Combine(Path.GetDirectoryName(entity.filepath.TrimEnd(Path.DirectorySeparatorChar)), entity.directory_name));
                return true;
            });
        }

        /// <summary>
        /// 於 filepath 下建立資料夾 directory_name
        /// </summary>
        public void CreateDirectory(directory_browserViewModel entity)
        {
            string path = Path.Combine(entity.filepath, entity.directory_name);
            Run(string.Format("新增{0}", path), () =>
            {
                // CreateDirectory also creates any missing parent folders, and it does nothing if
                // the folder already exists.
                Directory.CreateDirectory(path);
                return true;
            });
        }

        /// <summary>
        /// 刪除資料夾與其內容
        /// </summary>
        public void Delete(string path)
        {
            Run(string.Format("刪除{0}", path), () =>
            {
                if (!Directory.Exists(path))
                {
                    NotFound();
                    return false;
                }
                // The true argument also deletes every file and subfolder inside; without it, a
                // non-empty folder could not be removed.
                Directory.Delete(path, true);
                return true;
            });
        }
    }
}
