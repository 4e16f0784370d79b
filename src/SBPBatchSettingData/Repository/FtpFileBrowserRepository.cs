/*
 * File operations on an FTP site: listing, lookup, rename, upload, download and delete, each
 * wrapped in Run with a message naming the target. Listings come from the base List. Files keeps
 * only non-directory entries and maps them to file_browserViewModel with folder, name and full
 * path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

namespace SBPBatchSettingData.Repository
{
    /// <summary>
    /// FTP 站台上之檔案
    /// </summary>
    public class FtpFileBrowserRepository : FtpBrowserRepository
    {
        public FtpFileBrowserRepository(CommSBPEntities db, string loginUserName, string repository_name, string action, string remote_conn_id, string conn_type_key, string encrypt_method_key)
            : base(db, loginUserName, repository_name, action, remote_conn_id, conn_type_key, encrypt_method_key)
        {
        }

        private static IEnumerable<file_browserViewModel> Files(IEnumerable<FtpEntry> entries, string path)
        {
            // Directories are dropped, and symlinks pass as files because List marks only type d
            // as a directory. The projection is lazy, so later filters run over it in memory.
            return entries.Where(e => !e.is_directory).Select(e => new file_browserViewModel
            {
                filepath = path,
                filename = e.name,
                filefullname = Combine(path, e.name),
                length = e.length,
                last_write_time = e.last_write_time
            });
        }

        /// <summary>
        /// path 下名稱符合 keyword(萬用字元)之檔案
        /// </summary>
        public List<file_browserViewModel> Query(int pageSize, int pageNumber, string keyword, string path, bool order_type)
        {
            // Filters by Like on filename, and then Page sorts and slices on filename. A null
            // result from Run becomes an empty list.
            return Run(string.Format("查詢{0}", path), () => Page(Files(List(path), path).Where(f => Like(f.filename, keyword)), f => f.filename, pageSize, pageNumber, order_type))
                ?? new List<file_browserViewModel>();
        }

        public file_browserViewModel SingleOrDefault(string path, string file_name)
        {
            // The name is matched with case-sensitive ordinal equality. A listing holding the name
            // twice makes SingleOrDefault throw inside Run.
            file_browserViewModel model = Run(string.Format("查詢{0}", path), () => Files(List(path), path).SingleOrDefault(f => f.filename == file_name));
            // totalRows is set to 0 or 1 so that it agrees with the single result.
            totalRows = model == null ? 0 : 1;
            return model;
        }

        /// <summary>
        /// 檔案 filefullname 更名(搬移)為 new_filefullname
        /// </summary>
        public void Rename(ftp_file_browserViewModel entity)
        {
            Run(string.Format("更名{0}", entity.filefullname), () =>
            {
                // Both names are full paths, so the new name may place the file in another folder
                // of the same site.
                Call(WebRequestMethods.Ftp.Rename, entity.filefullname, entity.new_filefullname);
                return true;
            });
        }

        /// <summary>
        /// 上傳至 filepath 下之 filename：內容為 binarydata，未給時為伺服器本機檔案 filefullname
        /// </summary>
        public void UploadFile(ftp_file_browserViewModel entity)
        {
            string target = Combine(entity.filepath, entity.filename);
            Run(string.Format("上傳{0}", target), () =>
            {
                // The bytes come from binarydata when it is set; otherwise the whole local file is
                // read into memory first.
                byte[] data = entity.binarydata ?? File.ReadAllBytes(entity.filefullname);
                FtpWebRequest request = Request(WebRequestMethods.Ftp.UploadFile, target);
                // ContentLength is set before the request stream opens. The response is fetched
                // only after the stream is closed, so the server's completion status is read, and
                // an error status throws.
                request.ContentLength = data.Length;
                using (Stream stream = request.GetRequestStream())
                {
                    stream.Write(data, 0, data.Length);
                }
                using (request.GetResponse())
                {
                }
                return true;
            });
        }

        /// <summary>
        /// 下載 path 下之 filename 至伺服器本機資料夾 local_filepath
        /// </summary>
        public void DownloadFile(string path, string local_filepath, string filename)
        {
            string source = Combine(path, filename);
            Run(string.Format("下載{0}", source), () =>
            {
                // The local folder is created when it is absent and left alone when it exists.
                // File.Create overwrites any file of the same name there.
                Directory.CreateDirectory(local_filepath);
                using (WebResponse response = Request(WebRequestMethods.Ftp.DownloadFile, source).GetResponse())
                using (Stream stream = response.GetResponseStream())
                using (FileStream file = File.Create(Path.Combine(local_filepath, filename)))
                {
                    stream.CopyTo(file);
                }
                return true;
            });
        }

        public void Delete(string path, string filename)
        {
            string target = Combine(path, filename);
            Run(string.Format("刪除{0}", target), () =>
            {
                Call(WebRequestMethods.Ftp.DeleteFile, target);
                return true;
            });
        }
    }
}
