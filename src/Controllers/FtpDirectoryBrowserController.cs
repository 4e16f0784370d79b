/*
 * Gives the same list, lookup, create, rename and delete operations as the local browser, but
 * against a remote connection chosen per request. Each action builds an
 * FtpDirectoryBrowserRepository from the login user, the shared database context, and a remote
 * connection id with its connection-type and encryption keys. Those three values come from query
 * parameters or from the request body. After an Auth check for FTP browsing or editing, the
 * repository call's DidError, ErrorMessage and Message are copied into a response envelope, and
 * exceptions become error responses. Each action except HasFile logs the outcome as JSON. After
 * the try block the repository is closed and the field set to null.
 */
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Web.Http;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authentication is required for every action; the read or edit FTP permission is checked
    /// inside each action.
    /// </summary>
    [System.Web.Http.Authorize]
    public class FtpDirectoryBrowserController : BaseApiController
    {
        /// <summary>
        /// Rebuilt for each action with that action's connection values, then closed and set to
        /// null before returning.
        /// </summary>
        FtpDirectoryBrowserRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository built here.
        /// </summary>
        CommSBPEntities sbpDbContext;
        string loginUserName;
        /// <summary>
        /// Passed to the repository constructor along with the user name and action name.
        /// </summary>
        string repository_name = "FtpDirectoryBrowser";
        string Controller = "FtpDirectoryBrowser";

        public FtpDirectoryBrowserController()
        {
            this.sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// remote_conn_id has no default. The connection-type and encryption keys default to fixed
        /// codes and are passed through unchanged. The path defaults to "/".
        /// </summary>
        [System.Web.Http.HttpGet]
        public ListModelResponse<directory_browserViewModel> GetLists(string remote_conn_id, string conn_type_key = "006|2", string encrypt_method_key = "046|1", string path = "/", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string Action = "GetLists";
            loginUserName = GetLoginUserName();
            myRepository = new FtpDirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, Action, remote_conn_id, conn_type_key, encrypt_method_key);

            ListModelResponse<directory_browserViewModel> response = new ListModelResponse<directory_browserViewModel>();
            response.Controller = this.Controller; response.Action = Action;
            try
            {
                // Reading needs CanFtpFileBrowser. On refusal the response is logged at Error
                // level and the repository is closed.
                if (!Auth.CanFtpFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response)); myRepository.Close(); return response; }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // An empty or null keyword becomes "*", so for example keyword "" is queried as
                // "*".
                keyword = string.IsNullOrEmpty(keyword) ? "*" : keyword;
                response.Model = myRepository.Query(pageSize, pageNumber, keyword, path,order_type);

                // The repository reports failure through DidError, not exceptions, so the flag is
                // checked right after the query.
                if (myRepository.DidError)
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage; response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    myRepository = null;
                    return response;
                }

                // TotalRows is the repository's full count and PageRows the number returned. For
                // example, 12 total with 5 returned gives "Total of records: 12,current of
                // records:5".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true; response.ErrorMessage = util.GetException(ex); response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // This close runs after every path out of the try block, success or failure. Success
            // is logged only afterwards, at Warn level.
            myRepository.Close();
            myRepository = null;
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
            }

            return response;
        }

        /// <summary>
        /// The explicit route gives the existence check its own URL. Unlike the other actions, this
        /// one sets no Controller or Action on the response and writes no log.
        /// </summary>
        [System.Web.Http.HttpGet, Route("api/FtpDirectoryBrowser/HasFile")]
        public SingleModelResponse<string> HasFile(string remote_conn_id, string path, string conn_type_key = "006|2", string encrypt_method_key = "046|1")
        {
            loginUserName = GetLoginUserName();
            myRepository = new FtpDirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, "HasFile", remote_conn_id, conn_type_key, encrypt_method_key);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            try
            {
                // A refused permission returns the error response directly, without logging.
                if (!Auth.CanFtpFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); return response; }

                // The repository's boolean answer is returned as the string "Y" or "N".
                response.Model = myRepository.HasFile(path) ? "Y" : "N";

                if (myRepository.DidError)
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage; response.Message = myRepository.Message;
                    myRepository.Close(); myRepository = null;
                    return response;
                }

                response.DidError = false; response.ErrorMessage = "";
                // The message is chosen from GetTotalRows rather than from the Y/N answer.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", path);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", path);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are turned into an error response without logging, then fall through
                // to the close below.
                response.DidError = true; response.ErrorMessage = util.GetException(ex); response.Message = string.Format("查詢失敗");
            }
            myRepository.Close();
            myRepository = null;
            return response;
        }

        [System.Web.Http.HttpPost]
        public SingleModelResponse<ftp_directory_browserViewModel> Insert(ftp_directory_browserViewModel entity)
        {
            string Action = "Insert";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            // The connection details are read from the posted entity, so the body must carry
            // remote_conn_id and both keys.
            myRepository = new FtpDirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, Action,entity.remote_conn_id,entity.conn_type_key,entity.encrypt_method_key);
            
            SingleModelResponse<ftp_directory_browserViewModel> response = new SingleModelResponse<ftp_directory_browserViewModel>();
            response.Controller = this.Controller; response.Action = Action;

            try
            {
                // Creating, renaming and deleting need CanEditFtpFileBrowser, a separate
                // permission from FTP reading.
                if (!Auth.CanEditFtpFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response)); myRepository.Close(); return response; }

                // A null entity is turned into a repository error, so it uses the same error
                // branch as a failed create.
                if (entity != null)
                {
                    myRepository.CreateDirectory(entity);
                }
                else
                {
                    myRepository.DidError = true; myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    // On success the submitted entity is echoed back as the model.
                    response.DidError = false; response.ErrorMessage = ""; response.Message = myRepository.Message; response.Model = entity;
                }
                else
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage; response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }

            }
            catch (Exception ex)
            {
                // The failure message here differs from the local browser's insert message.
                response.DidError = true; response.ErrorMessage = util.GetException(ex); response.Message = string.Format("上傳失敗");
                WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            myRepository.Close();
            myRepository = null;
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
            }
            return response;

        }

        [System.Web.Http.HttpPut]
        public SingleModelResponse<directory_browserViewModel> RenameDirectory(string path, ftp_directory_browserViewModel entity)
        {
            string Action = "RenameDirectory";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            // The connection values come from the body, while the directory to rename comes from
            // the path argument.
            myRepository = new FtpDirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, Action, entity.remote_conn_id, entity.conn_type_key, entity.encrypt_method_key);
            
            SingleModelResponse<directory_browserViewModel> response = new SingleModelResponse<directory_browserViewModel>();
            response.Controller = this.Controller; response.Action = Action;
            try
            {
                if (!Auth.CanEditFtpFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response)); myRepository.Close(); return response; }


                // The request path overwrites the body's filepath, so the URL decides which remote
                // directory is renamed.
                entity.filepath = path;
                // The repository's RenameDirectory takes the base directory_browserViewModel, so
                // the FTP view model is cast before the call.
                myRepository.RenameDirectory((directory_browserViewModel)entity);

                if (!myRepository.DidError)
                {
                    response.DidError = false; response.ErrorMessage = myRepository.ErrorMessage; response.Message = myRepository.Message; response.Model = null;

                }
                else
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage; response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // The failure message uses entity.filepath, which already holds the path if the
                // assignment above ran.
                response.DidError = true; response.ErrorMessage = util.GetException(ex); response.Message = string.Format("更名{0}-{1}失敗", entity.filepath, entity.directory_name);
                WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            myRepository.Close();
            myRepository = null;
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
            }
            return response;
        }

        [System.Web.Http.HttpDelete]
        public SingleModelResponse<directory_browserViewModel> Delete(string path,string remote_conn_id, string conn_type_key, string encrypt_method_key)
        {
            string Action = "Delete";
            loginUserName = GetLoginUserName();
            myRepository = new FtpDirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, Action, remote_conn_id, conn_type_key, encrypt_method_key);

            SingleModelResponse<directory_browserViewModel> response = new SingleModelResponse<directory_browserViewModel>();
            response.Controller = this.Controller; response.Action = Action;

            try
            {
                if (!Auth.CanEditFtpFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response)); myRepository.Close(); return response; }

                // The connection values are passed again alongside the path, on top of those
                // already given to the constructor.
                myRepository.Delete(remote_conn_id, conn_type_key, encrypt_method_key, path);

                if (!myRepository.DidError)
                {
                    // The repository's messages are passed through even on success, and the model
                    // stays null.
                    response.DidError = false; response.ErrorMessage = myRepository.ErrorMessage; response.Message = myRepository.Message;
                    response.Model = null;
                }
                else
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage; response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true; response.ErrorMessage = util.GetException(ex); response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // This final close runs whether the delete succeeded or failed. Success is logged only
            // after it.
            myRepository.Close();
            myRepository = null;
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
            }
            return response;
        }
    }
}
