/*
 * Exposes a remote file browser over Web API: list a folder, look up one file, rename, upload,
 * download and delete, each on the remote connection named by remote_conn_id. Every action follows
 * the same path. It reads the login user, builds a fresh FtpFileBrowserRepository over the
 * controller's shared database context and connection keys, checks one Auth permission, and calls
 * a single repository method. It then copies the repository's DidError, ErrorMessage and Message
 * into a response envelope, closes the repository and logs the outcome. Failures are logged at
 * Error level and successful results at Warn level.
 */
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must carry an authenticated user before any action runs; the per-action Auth checks
    /// below then narrow access further.
    /// </summary>
    [Authorize]
    public class FtpFileBrowserController : BaseApiController
    {
        /// <summary>
        /// Holds the repository for the current action only: each action assigns a new instance and
        /// closes it before returning, so no action depends on a value left by another.
        /// </summary>
        private FtpFileBrowserRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this controller
        /// builds, so all actions of one instance share this context.
        /// </summary>
        private CommSBPEntities sbpDbContext;

        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the
        /// repository, so a stale value from an earlier call is never used.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to the repository together with the action name so its own records can identify
        /// where a call came from.
        /// </summary>
        string repository_name = "FtpFileBrowser";
        private string Controller = "FtpFileBrowser";

        /// <summary>
        /// Only the database context is created here; the repository needs per-request connection
        /// keys and is therefore built inside each action.
        /// </summary>
        public FtpFileBrowserController()
        {
            sbpDbContext = new CommSBPEntities();
        }


        /// <summary>
        /// 讀取Lists
        /// </summary>
        /// <param name="remote_conn_id"></param>
        /// <param name="path"></param>
        /// <param name="keyword"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        [HttpGet]
        public ListModelResponse<file_browserViewModel> GetLists(
            string remote_conn_id,
            string conn_type_key = "006|2",
            string encrypt_method_key = "046|1",
            string path = @"c:\",
            string keyword = "",
            int pageSize = 0, int pageNumber = 0,
            bool order_type = true)
        {
            // The action name is written into the response's Action field, handed to the
            // repository and used in every log entry for this call.
            string funName = "GetLists";
            loginUserName = GetLoginUserName();
            // The connection keys fall back to the parameter defaults when the caller omits them,
            // so a listing with only remote_conn_id still reaches the repository with both keys
            // set.
            myRepository = new FtpFileBrowserRepository(sbpDbContext, loginUserName, repository_name, funName, remote_conn_id, conn_type_key, encrypt_method_key);
            // Controller and Action are filled in before anything can fail, so even a permission
            // denial or exception response says which endpoint produced it.
            var result = new ListModelResponse<file_browserViewModel>();
            result.Controller = Controller;
            result.Action = funName;
            try
            {
                //判斷權限
                if (!Auth.CanFtpFileBrowser() == true)
                {
                    // Permission denied: the method returns right here with an error envelope and
                    // a null Model, and no repository query is made.
                    result.DidError = true;
                    result.ErrorMessage = "無權限執行";
                    result.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                    return result;
                }

                // The paging values are echoed back unchanged so the caller can match the response
                // to its request; the repository receives the same numbers.
                result.PageSize = pageSize;
                result.PageNumber = pageNumber;

                // An empty or null keyword becomes "*" before reaching the repository, so "" and a
                // missing keyword are treated exactly like an explicit "*".
                keyword = string.IsNullOrEmpty(keyword) ? "*" : keyword;
                //讀取資料
                result.Model = myRepository.Query(pageSize, pageNumber, keyword, path, order_type);
                // The repository signals failure through DidError instead of throwing, so this
                // flag has to be checked before its result or row count is used.
                if (myRepository.DidError)
                {
                    result.DidError = true;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                    myRepository = null;
                    return result;
                }

                // TotalRows comes from the repository's count of all matches, while PageRows
                // counts only the items actually returned for this page.
                result.TotalRows = myRepository.GetTotalRows();
                result.PageRows = result.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    // For example, 25 matches shown 10 at a time give "Total of records:
                    // 25,current of records:10".
                    result.Message = $"Total of records: {result.TotalRows},current of records:{result.PageRows}";
                }
                else
                {
                    // A successful query with zero matches is not an error: DidError stays false
                    // and only the message says no data was found.
                    result.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one raised by Query or GetTotalRows, becomes an error
                // envelope with the exception text in ErrorMessage rather than an HTTP failure.
                result.DidError = true;
                result.ErrorMessage = util.GetException(ex);
                result.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                myRepository.Close();
            }
            // Reached after both a normal finish and a caught exception; the repository is closed
            // and the field cleared before the outcome is logged.
            myRepository.Close();
            myRepository = null;

            // Successful results are logged here at Warn level, while every failure path has
            // already logged at Error level, so each call is logged once with its outcome.
            if (result.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, funName, JsonConvert.SerializeObject(result));
            }
            return result;
        }
        /// <summary>
        /// 取得
        /// </summary>
        /// <param name="path"></param>
        /// <param name="file_name"></param>
        /// <returns></returns>
        [HttpGet]
        public SingleModelResponse<file_browserViewModel> Get(
            string remote_conn_id,
            string path,
            string file_name,
            string conn_type_key = "006|2",
            string encrypt_method_key = "046|1")
        {
            // Looks up a single entry by folder and file name, using the same permission as the
            // listing.
            string funName = "Get";
            loginUserName = GetLoginUserName();
            // Built with the same defaults for connection type and encryption as the listing, so a
            // lookup and a listing without those keys reach the same connection.
            myRepository = new FtpFileBrowserRepository(sbpDbContext, loginUserName, repository_name, funName, remote_conn_id, conn_type_key, encrypt_method_key);
            var result = new SingleModelResponse<file_browserViewModel>();
            result.Controller = Controller;
            result.Action = funName;
            try
            {
                //判斷權限
                if (!Auth.CanFtpFileBrowser() == true)
                {
                    result.DidError = true;
                    result.ErrorMessage = "無權限執行";
                    result.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                    return result;
                }

                // The model may be null when no entry matches; success and "no data" are told
                // apart below by the row count, not by the model.
                result.Model = myRepository.SingleOrDefault(path, file_name);
                // Stops at a repository error before any success message is built, passing the
                // repository's own messages through.
                if (myRepository.DidError)
                {
                    result.DidError = true;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                    myRepository = null;
                    return result;
                }

                // Both fields are reset explicitly so a successful lookup always reports an empty
                // error text.
                result.DidError = false;
                result.ErrorMessage = "";
                // The repository's row count after SingleOrDefault decides the wording: above zero
                // means the file was found.
                if (myRepository.GetTotalRows() > 0)
                {
                    // Path and file name are joined with a backslash, so path "c:\data" and file
                    // "a.txt" produce "查詢c:\data\a.txt成功".
                    result.Message = string.Format("查詢{0}\\{1}成功", path, file_name);
                }
                else
                {
                    result.Message = string.Format("查詢{0}\\{1}無資料", path, file_name);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are turned into a failed envelope with the generic query-failed
                // message, the same way as in the listing.
                result.DidError = true;
                result.ErrorMessage = util.GetException(ex);
                result.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                myRepository.Close();
            }
            // Shared cleanup for the normal and exception paths before the success log.
            myRepository.Close();
            myRepository = null;

            if (result.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, funName, JsonConvert.SerializeObject(result));
            }
            return result;
        }

        /// <summary>
        /// 重新更名檔案
        /// </summary>
        /// <param name="filefullname"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public SingleModelResponse<file_browserViewModel> RenameFile(string filefullname/*原始檔案名稱不含路徑*/, ftp_file_browserViewModel entity)
        {
            // Renaming requires the edit permission, the same one that Delete checks.
            string funName = "RenameFile";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info level before any work, so the request is on
            // record even if the permission check fails.
            WriteNLog(nlog_type.Info, Controller, funName, JsonConvert.SerializeObject(entity));
            // Connection id and keys come from the posted entity here, not from query parameters,
            // so the body must carry remote_conn_id, conn_type_key and encrypt_method_key.
            myRepository = new FtpFileBrowserRepository(sbpDbContext, loginUserName, repository_name, funName, entity.remote_conn_id, entity.conn_type_key, entity.encrypt_method_key);
            var result = new SingleModelResponse<file_browserViewModel>();
            result.Controller = Controller;
            result.Action = funName;
            try
            {
                //判斷權限
                if (!Auth.CanEditFtpFileBrowser() == true)
                {
                    result.DidError = true;
                    result.ErrorMessage = "無權限執行";
                    result.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                    return result;
                }

                // The rename details are taken entirely from the entity; the outcome is read back
                // from the repository's DidError, ErrorMessage and Message.
                myRepository.Rename(entity);
                // On success the response carries no model, only the repository's messages.
                if (myRepository.DidError == false)
                {
                    result.DidError = false;
                    // ErrorMessage is copied from the repository even on success, so it holds
                    // whatever text the repository left there.
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    result.Model = null;
                }
                else
                {
                    result.DidError = true;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // An exception during the rename produces a failed envelope and an Error log
                // entry, as in the other actions.
                result.DidError = true;
                result.ErrorMessage = util.GetException(ex);
                // The failure message names the file through entity.filefullname.
                result.Message = string.Format(@"更名{0}失敗", entity.filefullname);
                WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                myRepository.Close();
            }
            myRepository.Close();
            myRepository = null;

            if (result.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, funName, JsonConvert.SerializeObject(result));
            }
            return result;

        }

        /// <summary>
        /// 上傳檔案
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public SingleModelResponse<file_browserViewModel> Upload(ftp_file_browserViewModel entity)
        {
            // Uploading is checked against its own upload permission, separate from edit and
            // download.
            string funName = "Upload";
            loginUserName = GetLoginUserName();
            // The posted entity is logged at Info level before the repository is built.
            WriteNLog(nlog_type.Info, Controller, funName, JsonConvert.SerializeObject(entity));
            // As in RenameFile, the connection id and keys are read from the posted body.
            myRepository = new FtpFileBrowserRepository(sbpDbContext, loginUserName, repository_name, funName, entity.remote_conn_id, entity.conn_type_key, entity.encrypt_method_key);
            var result = new SingleModelResponse<file_browserViewModel>();
            result.Controller = Controller;
            result.Action = funName;
            try
            {
                //判斷權限
                if (!Auth.CanUploadFtpFileBrowser() == true)
                {
                    result.DidError = true;
                    result.ErrorMessage = "無權限執行";
                    result.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                    return result;
                }
                // The repository is only asked to upload when an entity is present; otherwise its
                // error flag and message are set here so the shared result handling below reports
                // a failure.
                if (entity != null)
                {
                    myRepository.UploadFile(entity);
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                // One branch handles both a failed upload and the missing-entity case, since both
                // leave the repository's DidError set.
                if (myRepository.DidError == false)
                {
                    result.DidError = false;
                    result.ErrorMessage = "";
                    result.Message = myRepository.Message;
                    // On success the submitted entity is returned as the model, so the caller gets
                    // back the same data it posted.
                    result.Model = entity;
                }
                else
                {
                    result.DidError = true;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // Exceptions during upload are turned into a failed envelope with the
                // upload-failed message.
                result.DidError = true;
                result.ErrorMessage = util.GetException(ex);
                result.Message = string.Format("上傳失敗");
                WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                myRepository.Close();
            }
            myRepository.Close();
            myRepository = null;

            if (result.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, funName, JsonConvert.SerializeObject(result));
            }
            return result;

        }
        /// <summary>
        /// 下載檔案
        /// </summary>
        /// <param name="remote_conn_id"></param>
        /// <param name="path"></param>
        /// <param name="local_filepath"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        [Route("api/FtpFileBrowser/Download")]
        [HttpGet]
        public SingleModelResponse<file_browserViewModel> DownLoad(string remote_conn_id, string path, string local_filepath, string filename,
            string conn_type_key = "006|2",
            string encrypt_method_key = "046|1")
        {
            // The explicit route makes this action answer at api/FtpFileBrowser/Download, spelled
            // "Download" even though the method is named DownLoad.
            string funName = "DownLoad";
            loginUserName = GetLoginUserName();
            // The connection comes from query parameters with the same defaults as the listing and
            // lookup.
            myRepository = new FtpFileBrowserRepository(sbpDbContext, loginUserName, repository_name, funName, remote_conn_id, conn_type_key, encrypt_method_key);
            var result = new SingleModelResponse<file_browserViewModel>();
            result.Controller = Controller;
            result.Action = funName;
            try
            {
                //判斷權限
                if (!Auth.CanDownloadFtpFileBrowser() == true)
                {
                    result.DidError = true;
                    result.ErrorMessage = "無權限執行";
                    result.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                    return result;
                }
                // The remote folder, the local target path and the file name are all passed
                // through unchanged; the repository does the transfer and records the outcome on
                // itself.
                myRepository.DownloadFile(path, local_filepath, filename);
                if (myRepository.DidError == false)
                {
                    // A successful download returns only messages; the response carries no file
                    // data and no model.
                    result.DidError = false;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    // Model stays null on success, so callers must rely on DidError and Message to
                    // learn the result.
                    result.Model = null;
                }
                else
                {
                    result.DidError = true;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                result.DidError = true;
                result.ErrorMessage = util.GetException(ex);
                result.Message = string.Format("下載失敗");
                WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                myRepository.Close();
            }
            myRepository.Close();
            myRepository = null;

            if (result.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, funName, JsonConvert.SerializeObject(result));
            }
            return result;
        }


    
        /// <summary>
        /// 刪除檔案
        /// </summary>
        /// <param name="remote_conn_id"></param>
        /// <param name="path"></param>
        /// <param name="filename"></param>
        /// <returns></returns>
        [HttpDelete]
        public SingleModelResponse<file_browserViewModel> Delete(
            string remote_conn_id,
            string path,
            string filename,
            string conn_type_key = "006|2",
            string encrypt_method_key = "046|1")
        {
            // Deleting requires the edit permission, the same one as renaming.
            string funName = "Delete";
            loginUserName = GetLoginUserName();
            // The connection comes from query parameters with the same defaults as the other
            // GET-style actions.
            myRepository = new FtpFileBrowserRepository(sbpDbContext, loginUserName, repository_name, funName, remote_conn_id, conn_type_key, encrypt_method_key);
            var result = new SingleModelResponse<file_browserViewModel>();
            result.Controller = Controller;
            result.Action = funName;

            try
            {
                //判斷權限
                if (!Auth.CanEditFtpFileBrowser() == true)
                {
                    result.DidError = true;
                    result.ErrorMessage = "無權限執行";
                    result.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                    return result;
                }

                // The file to remove is given by folder and name; as elsewhere, the result is read
                // from the repository's flags and not from a return value.
                myRepository.Delete(path, filename);
                if (myRepository.DidError == false)
                {
                    // On success the repository's messages are passed through and no model is
                    // returned.
                    result.DidError = false;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    result.Model = null;
                }
                else
                {
                    result.DidError = true;
                    result.ErrorMessage = myRepository.ErrorMessage;
                    result.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // An exception during deletion produces a failed envelope with the delete-failed
                // message and an Error log entry.
                result.DidError = true;
                result.ErrorMessage = util.GetException(ex);
                result.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, funName, JsonConvert.SerializeObject(result));
                myRepository.Close();
            }
            // Shared cleanup for the normal and exception paths, followed by the Warn-level
            // success log.
            myRepository.Close();
            myRepository = null;

            if (result.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, funName, JsonConvert.SerializeObject(result));
            }
            return result;
        }




    }
}
