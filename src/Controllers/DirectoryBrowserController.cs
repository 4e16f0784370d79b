/*
 * Exposes the local file-system browser over Web API: listing a directory's entries, fetching one
 * entry, renaming, creating and deleting directories. Every action follows the same sequence: read
 * the login user name, build a fresh DirectoryBrowserRepository on the shared database context,
 * check a permission through Auth, call one repository method, and copy the repository's DidError,
 * ErrorMessage and Message into a response envelope. Failures are reported inside the envelope
 * rather than thrown, with exceptions caught and turned into the same shape. Every outcome is
 * logged as serialized JSON, and the repository is closed before returning.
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
    /// Authentication is required before any action runs; each action then checks its own read or
    /// edit permission through Auth.
    /// </summary>
    [System.Web.Http.Authorize]
    public class DirectoryBrowserController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action and closed on each return path, so it only
        /// carries state for the current call.
        /// </summary>
        DirectoryBrowserRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository built here.
        /// </summary>
        CommSBPEntities sbpDbContext;
        string loginUserName;
        /// <summary>
        /// Passed to the repository constructor together with the user name and the action name.
        /// </summary>
        string repository_name = "DirectoryBrowser";
        /// <summary>
        /// Copied into every response and used as the logger's controller name.
        /// </summary>
        string Controller = "DirectoryBrowser";

        public DirectoryBrowserController()
        {
            this.sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Paging values are echoed back in the response as given. With no path the listing starts
        /// at c:\, and order_type is forwarded to the repository unchanged.
        /// </summary>
        [System.Web.Http.HttpGet]
        public ListModelResponse<directory_browserViewModel> GetLists(string path = @"c:\", string keyword = "", int pageSize = 0, int pageNumber = 0,bool order_type=true)
        {
            string Action = "GetLists";
            loginUserName = GetLoginUserName();
            myRepository = new DirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, Action);

            ListModelResponse<directory_browserViewModel> response = new ListModelResponse<directory_browserViewModel>();
            response.Controller = this.Controller; response.Action = Action;
            try
            {
                // Reading needs CanFileBrowser. On refusal the response is logged at Error level
                // and the repository is closed before any query runs.
                if (!Auth.CanFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response)); myRepository.Close(); return response; }


                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // An empty or null keyword becomes "*", so the repository never receives an empty
                // pattern; for example, keyword "" is queried as "*".
                keyword = string.IsNullOrEmpty(keyword) ? "*" : keyword;
                response.Model = myRepository.Query(pageSize, pageNumber, keyword, path,order_type);

                // The repository signals failure through its DidError flag rather than by
                // throwing, so the flag must be checked after every call.
                if (myRepository.DidError)
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage; response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's own count, and PageRows from the entries
                // actually returned. For example, 45 total with 10 returned gives "Total of
                // records: 45,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A zero total selects the no-data message instead of the count message.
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
                // Any exception becomes an error response; util.GetException supplies the error
                // text.
                response.DidError = true; response.ErrorMessage = util.GetException(ex); response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only successes reach this close. Every failure branch has already closed the
            // repository and set DidError, so this block skips them.
            if (!response.DidError)
            {
                // Successful calls are logged at Warn level; failures are logged at Error level.
                WriteNLog(nlog_type.Warn, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// The explicit route gives this single-entry lookup its own URL apart from GetLists.
        /// </summary>
        [System.Web.Http.HttpGet,Route("api/DirectoryBrowser/Get")]
        public SingleModelResponse<directory_browserViewModel> Get(string path)
        {
            string Action = "Get";
            loginUserName = GetLoginUserName();
            myRepository = new DirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, Action);
            
            SingleModelResponse<directory_browserViewModel> response = new SingleModelResponse<directory_browserViewModel>();
            response.Controller = this.Controller; response.Action = Action;
            try
            {
                if (!Auth.CanFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response)); myRepository.Close(); return response; }


                // The result may be null when nothing matches the path, given the SingleOrDefault
                // call.
                response.Model = myRepository.SingleOrDefault(path);

                if (myRepository.DidError)
                {
                    response.DidError = true; response.ErrorMessage = myRepository.ErrorMessage; response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.DidError = false; response.ErrorMessage = "";
                // The message is chosen from GetTotalRows, not from whether Model is null.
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
                response.DidError = true; response.ErrorMessage = util.GetException(ex); response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        [System.Web.Http.HttpPut]
        public SingleModelResponse<directory_browserViewModel> RenameDirectory(string path, directory_browserViewModel entity)
        {
            string Action = "RenameDirectory";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged before the permission check, so refused requests are
            // also recorded.
            WriteNLog(nlog_type.Info, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new DirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, Action);
            
            SingleModelResponse<directory_browserViewModel> response = new SingleModelResponse<directory_browserViewModel>();
            response.Controller = this.Controller; response.Action = Action;
            try
            {
                // Renaming, creating and deleting need CanEditFileBrowser, a separate permission
                // from the one for reading.
                if (!Auth.CanEditFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response)); myRepository.Close(); return response; }


                // The path argument overwrites any filepath sent in the body, so the request path
                // decides which directory is renamed.
                entity.filepath = path;
                myRepository.RenameDirectory(entity);

                if (!myRepository.DidError)
                {
                    // On success no model is returned; only the repository's messages are passed
                    // back.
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
                response.DidError = true; response.ErrorMessage = util.GetException(ex); response.Message = string.Format("更名{0}-{1}失敗",entity.filepath, entity.directory_name);
                WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        [System.Web.Http.HttpPost]
        public SingleModelResponse<directory_browserViewModel> Insert(directory_browserViewModel entity)
        {
            string Action = "Insert";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new DirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, Action);
            
            SingleModelResponse<directory_browserViewModel> response = new SingleModelResponse<directory_browserViewModel>();
            response.Controller = this.Controller; response.Action = Action;

            try
            {
                if (!Auth.CanEditFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response)); myRepository.Close(); return response; }

                // A missing body is turned into a repository error, so it flows through the same
                // error branch as a failed create.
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
                response.DidError = true; response.ErrorMessage = util.GetException(ex); response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }

        [System.Web.Http.HttpDelete]
        public SingleModelResponse<directory_browserViewModel> Delete(string path)
        {
            string Action = "Delete";
            loginUserName = GetLoginUserName();
            myRepository = new DirectoryBrowserRepository(sbpDbContext, loginUserName, repository_name, Action);

            SingleModelResponse<directory_browserViewModel> response = new SingleModelResponse<directory_browserViewModel>();
            response.Controller = this.Controller; response.Action = Action;

            try
            {
                if (!Auth.CanEditFileBrowser()) { response.DidError = true; response.ErrorMessage = "無權限執行"; response.Message = string.Format("執行失敗"); WriteNLog(nlog_type.Error, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response)); myRepository.Close(); return response; }

                // Only the path identifies what is deleted; no body is read.
                myRepository.Delete(path);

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
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, Action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
