/*
 * Browses files on the server's local disk: it lists, reads, renames, copies, uploads and deletes
 * them. Each action runs inside the base Run under a label naming the action and file. A missing
 * source is reported through NotFound before any file call is made. Model puts the parent folder
 * in filepath, so each view model carries both the folder and the full name.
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
    /// 伺服器本機之檔案
    /// </summary>
    public class FileBrowserRepository : BrowserRepository
    {
        public FileBrowserRepository(CommSBPEntities db, string loginUserName, string repository_name, string action)
            : base(db, loginUserName, repository_name, action)
        {
        }

        private static file_browserViewModel Model(FileInfo info)
        {
            return new file_browserViewModel { filepath = info.DirectoryName, filename = info.Name, filefullname = info.FullName, length = info.Length, last_write_time = info.LastWriteTime };
        }

        /// <summary>
        /// path 下名稱符合 keyword(萬用字元)之檔案
        /// </summary>
        public List<file_browserViewModel> Query(int pageSize, int pageNumber, string keyword, string path, bool order_type)
        {
            return Run(string.Format("查詢{0}", path), () =>
            {
                if (!Directory.Exists(path))
                {
                    NotFound();
                    return new List<file_browserViewModel>();
                }
                // Lists only the files directly in path. Their names are matched against keyword
                // with Like, then sorted by filename in the order_type direction and paged.
                return Page(new DirectoryInfo(path).GetFiles().Where(f => Like(f.Name, keyword)).Select(Model), f => f.filename, pageSize, pageNumber, order_type);
            }) ?? new List<file_browserViewModel>();
        }

        public file_browserViewModel SingleOrDefault(string path, string file_name)
        {
            FileInfo info = new FileInfo(Path.Combine(path, file_name));
            // totalRows is set to 1 when the file exists and 0 otherwise.
            totalRows = info.Exists ? 1 : 0;
            return info.Exists ? Model(info) : null;
        }

        /// <summary>
        /// 檔案 filefullname 更名(搬移)為 new_filefullname
        /// </summary>
        public void Rename(file_browserViewModel entity)
        {
            Run(string.Format("更名{0}", entity.filefullname), () =>
            {
                if (!File.Exists(entity.filefullname))
                {
                    NotFound();
                    return false;
                }
                // This File.Move overload does not overwrite, so an existing new_filefullname
                // raises an error inside Run. Copy below behaves differently and overwrites.
                File.Move(entity.filefullname, entity.new_filefullname);
                return true;
            });
        }

        /// <summary>
        /// 檔案 filefullname 複製為 new_filefullname(已有則覆寫)
        /// </summary>
        public void Copy(file_browserViewModel entity)
        {
            Run(string.Format("複製{0}", entity.filefullname), () =>
            {
                if (!File.Exists(entity.filefullname))
                {
                    NotFound();
                    return false;
                }
                File.Copy(entity.filefullname, entity.new_filefullname, true);
                return true;
            });
        }

        /// <summary>
        /// binarydata 寫入檔案：有 filepath 與 filename 時為 filepath 下之 filename，否則為 filefullname
        /// </summary>
        public void UploadFile(file_browserViewModel entity)
        {
            // filepath and filename are used only when both are set. Example: filepath D:\in and
            // filename a.txt give D:\in\a.txt; otherwise filefullname is used as it is.
            string target = string.IsNullOrEmpty(entity.filepath) || string.IsNullOrEmpty(entity.filename) ? entity.filefullname : Path.Combine(entity.filepath, entity.filename);
            Run(string.Format("上傳{0}", target), () =>
            {
                // WriteAllBytes replaces any existing file. A null binarydata writes an empty file
                // instead of failing.
                File.WriteAllBytes(target, entity.binarydata ?? new byte[0]);
                return true;
            });
        }

        public void Delete(string filefullname)
        {
            Run(string.Format("刪除{0}", filefullname), () =>
            {
                if (!File.Exists(filefullname))
                {
                    NotFound();
                    return false;
                }
                File.Delete(filefullname);
                return true;
            });
        }
    }
}
