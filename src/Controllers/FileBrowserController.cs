/*
 * A Web API controller that lets callers browse, look up, rename, copy, delete, upload and
 * download files on the server's file system. Each action reads the login user name and builds a
 * new FileBrowserRepository on the controller's shared database context. It then checks an Auth
 * permission, makes one repository call, and copies the repository's DidError, ErrorMessage and
 * Message values into a response envelope. The envelope actions log failures at Error level and
 * successes at Warn level, and close the repository before they return. The form upload and
 * download actions return bare HttpResponseMessage status codes and do no logging.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net;
using System.Web;
using System.Web.Http;
using System.Threading.Tasks;
using System.Linq;
using LinqKit;

using SBPUTIL;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using LandeTo.Model;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated to reach any action. The finer permissions (browse, edit,
    /// upload) are checked inside each action through Auth.
    /// </summary>
    [System.Web.Http.Authorize]
    public class FileBrowserController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, with that action's name, so it must be assigned
        /// before any other repository use.
        /// </summary>
        private FileBrowserRepository myRepository;   //宣告的FileBrowserRepository來操作資料庫

        /// <summary>
        /// Created once in the constructor and passed to every repository this controller instance
        /// builds, so all of its actions share one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;           //commDRAROVIO
        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and handed to the repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every FileBrowserRepository as its repository name.
        /// </summary>
        private string repository_name = "FileBrowser";  //FileBrowser
        /// <summary>
        /// Copied into each envelope's Controller field and used as the log category in WriteNLog.
        /// </summary>
        private string Controller = "FileBrowser";        //FileBrowserController

        public FileBrowserController()  //建構子
        {
            //初始化資料庫.EntityFramework
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of entries under path that match keyword. An empty path argument falls
        /// back to c:\, and pageSize, pageNumber and order_type are passed through to the
        /// repository unchanged.
        /// </summary>
        [System.Web.Http.HttpGet]  //查詢列表, QueryString, page size, page number, filter keyword
        public ListModelResponse<file_browserViewModel> GetLists(string path = "c:\\" ,
                    string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetLists";
            // Every action sets the user name and builds a fresh repository here, outside the try
            // block, so a failure in these two lines is not caught below.
            loginUserName = this.GetLoginUserName();
            myRepository = new FileBrowserRepository(this.drarovioDbContext, loginUserName, repository_name, action);


            ListModelResponse<file_browserViewModel> response = new ListModelResponse<file_browserViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                // The browse permission is checked before any file access. On refusal the envelope
                // carries the error and is returned without running Query.
                if (!Auth.CanFileBrowser())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed into the response exactly as received, including
                // zeros.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                //給預設值
                keyword = string.IsNullOrEmpty(keyword) ? "*" : keyword;
                // A null or empty keyword has been replaced by "*" just above, so Query always
                // receives a non-empty pattern.
                response.Model = myRepository.Query(pageSize, pageNumber, keyword, path,order_type);

                // The repository signals failure through its DidError flag rather than by
                // throwing. It is checked before Model is counted, so a failed query never reaches
                // the counting below.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's total, while PageRows counts only the returned
                // page. With 45 and 20, the message reads "Total of records: 45,current of
                // records:20".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // Zero matches is not an error: DidError stays false and only the message changes.
                if (response.TotalRows > 0)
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
                // Unexpected exceptions become an error envelope. The detail text comes from
                // util.GetException, and the user-facing message stays generic.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Error paths have already logged and closed, so only a successful run logs here, at
            // Warn level, and closes the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }



        /// <summary>
        /// Looks up a single file by its folder and file name through SingleOrDefault, using the
        /// browse permission.
        /// </summary>
        [System.Web.Http.HttpGet]  //查詢一個檔案
        public SingleModelResponse<file_browserViewModel> Get(string path, string file_name )
        {
            string action = "Get";
            loginUserName = this.GetLoginUserName();
            myRepository = new FileBrowserRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_browserViewModel> response = new SingleModelResponse<file_browserViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanFileBrowser())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                response.Model = myRepository.SingleOrDefault(path, file_name);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The error fields are reset explicitly, so a successful lookup always reports
                // DidError false and an empty ErrorMessage.
                response.DidError = false;
                response.ErrorMessage = "";
                // The row count after the lookup only picks the message. For path c:\data and
                // file_name a.txt, the message reads "查詢c:\data\a.txt成功", or the 無資料 variant when
                // no row was counted.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}\\{1}成功", path, file_name);
                }
                else
                {
                    response.Message = string.Format("查詢{0}\\{1}無資料", path, file_name);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
     


        /// <summary>
        /// Renames the file described by the JSON body entity. The body's fields are what Rename
        /// receives.
        /// </summary>
        [System.Web.Http.HttpPut]  //更名
        [Route("api/FileBrowser/Rename")]
        public SingleModelResponse<file_browserViewModel> RenameFile(string filefullname , [FromBody] file_browserViewModel entity)  //修改，傳入的值都在Model中，所以用[FromBody]
        {
            string action = "RenameFile";
            loginUserName = this.GetLoginUserName();
            // The incoming entity is logged at Info before the permission check, so refused
            // requests are still recorded.
            WriteNLog(nlog_type.Info, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileBrowserRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_browserViewModel> response = new SingleModelResponse<file_browserViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                // Rename, copy and delete all require the edit permission, which is separate from
                // the browse and upload permissions.
                if (!Auth.CanEditFileBrowser())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                myRepository.Rename(entity);
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // On success the repository's ErrorMessage and Message pass through unchanged.
                    // Model is left null, so the caller gets only the status text.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = null;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The failure message names the entity's filefullname, taken from the request
                // body.
                response.Message = string.Format("更名{0}失敗", entity.filefullname);
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// Follows the same flow as RenameFile, except that it calls Copy and logs under the
        /// CopyFile action.
        /// </summary>
        [System.Web.Http.HttpPut]  //複製
        [Route("api/FileBrowser/Copy")]
        public SingleModelResponse<file_browserViewModel> CopyFile(string filefullname, [FromBody] file_browserViewModel entity)  //傳入的值都在Model中，所以用[FromBody]
        {
            string action = "CopyFile";
            loginUserName = this.GetLoginUserName();
            WriteNLog(nlog_type.Info, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileBrowserRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_browserViewModel> response = new SingleModelResponse<file_browserViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditFileBrowser())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The body entity goes to the repository unchanged, and the outcome is read from
                // DidError right after the call.
                myRepository.Copy(entity);
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = null;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更名{0}失敗", entity.filefullname);
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Accepts a multipart form upload of one or more files. A caller without the upload
        /// permission gets 405 before any repository or body work happens.
        /// </summary>
        [System.Web.Http.HttpPost]
        [Route("api/FileBrowser/FormUpload")]
        public async Task<HttpResponseMessage> Upload()
        {
            bool is_err = false;
            if (!Auth.CanUploadFileBrowser())
            {
                return new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
            }

            loginUserName = this.GetLoginUserName();
            myRepository = new FileBrowserRepository(this.drarovioDbContext, loginUserName, repository_name, "Upload");


            // Bodies that are not multipart are rejected. Web API turns the HttpResponseException
            // into a 415 response.
            if (!Request.Content.IsMimeMultipartContent())
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            // The whole request is buffered in memory. Form fields become available through
            // FormData and file parts through Files.
            var provider = await Request.Content.ReadAsMultipartAsync(new InMemoryMultipartFormDataStreamProvider());
            //access form data
            file_browserViewModel entity = new file_browserViewModel();
            // The target folder comes from the "filepath" form field if present. Otherwise it is
            // the application's physical path plus "Upload", for example D:\site\ becomes
            // D:\site\Upload.
            if (provider.FormData.Get("filepath") != null)
            {
                entity.filepath = provider.FormData["filepath"].ToString();
            }
            else
            {
                entity.filepath = System.Web.HttpContext.Current.Request.PhysicalApplicationPath + "Upload";
            }

            // The folder is created if it is missing, so the writes below have somewhere to go.
            if (!Directory.Exists(entity.filepath))
            {
                Directory.CreateDirectory(entity.filepath);
            }

            //access files
            foreach (var file in provider.Files)
            {
                // The name comes from each part's Content-Disposition header with surrounding
                // double quotes trimmed, so "report.pdf" in quotes becomes report.pdf.
                entity.filename = file.Headers.ContentDisposition.FileName.Trim('\"');

                // Folder and name are joined with a backslash: D:\site\Upload and report.pdf give
                // D:\site\Upload\report.pdf.
                entity.filefullname = entity.filepath + "\\" + entity.filename;
                // Each part's full content is read into the entity's binarydata before the
                // repository writes it.
                entity.binarydata= await file.ReadAsByteArrayAsync();

                // A single entity object is reused and overwritten for every file. When DidError
                // is set after a write, is_err latches true and the loop still moves on to the
                // remaining files.
                myRepository.UploadFile(entity);
                if (myRepository.DidError){
                    is_err = true;
                }
            }

            // Return result
            if (is_err)
            {
                // If any file was flagged, the whole request gets 404. It gets 200 only when no
                // write reported an error.
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
            else
            {
                return new HttpResponseMessage(HttpStatusCode.OK);
            }
        }








        /// <summary>
        /// Upload variant that takes the file description, including its content, in the JSON body
        /// and returns the usual envelope.
        /// </summary>
        [System.Web.Http.HttpPost]  //上傳
        public SingleModelResponse<file_browserViewModel> Upload([FromBody] file_browserViewModel entity)  //傳入的值都在Model中，所以用[FromBody]
        {
            string action = "Upload";
            loginUserName = this.GetLoginUserName();
            WriteNLog(nlog_type.Info, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileBrowserRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_browserViewModel> response = new SingleModelResponse<file_browserViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanUploadFileBrowser())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is turned into an error by setting the repository's own DidError and
                // ErrorMessage, so it flows through the same error branch below.
                if (entity!=null ) 
                {
                    myRepository.UploadFile(entity);
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // On success the entity as received is echoed back as Model.
                    response.Model = entity;  //回傳存檔成功後的Model
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("上傳失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

        /// <summary>
        /// Streams a file to the caller as an attachment. The check is against the upload
        /// permission, and a refusal returns 405.
        /// </summary>
        [System.Web.Http.HttpGet]  //download file
        [Route("api/FileBrowser/Download")]
        public HttpResponseMessage DownLoad(string filefullname)  //下載
        {
            loginUserName = this.GetLoginUserName();
            myRepository = new FileBrowserRepository(this.drarovioDbContext, loginUserName, repository_name, "Download");

            try
            {
                if (!Auth.CanUploadFileBrowser())
                {
                    return new HttpResponseMessage(HttpStatusCode.MethodNotAllowed);
                }

                // Path.GetFileName keeps only the last segment, so c:\data\a.txt yields a.txt,
                // which becomes the suggested download name.
                string filename = Path.GetFileName(filefullname);

                FileInfo fileInfo = new FileInfo(filefullname);
                HttpResponseMessage result = new HttpResponseMessage(HttpStatusCode.OK);
                // FileShare.ReadWrite lets the file open even while another process holds it for
                // writing. StreamContent then reads from this stream as the response is sent.
                FileStream stream = new FileStream(filefullname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                result.Content = new StreamContent(stream);  //create a stream from a given file path

                // When the repository flag reports an error, a plain 404 is returned instead of
                // the prepared content.
                if (!myRepository.DidError)
                {
                    result.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    result.Content.Headers.ContentDisposition = new System.Net.Http.Headers.ContentDispositionHeaderValue("attachment");
                    result.Content.Headers.ContentDisposition.FileName = filename;
                    // The content length comes from FileInfo, which reads the file's size on disk.
                    result.Content.Headers.ContentLength = fileInfo.Length;
                    return result;
                }
                else
                {
                    return new HttpResponseMessage(HttpStatusCode.NotFound);
                }
            }
            catch
            {
                // Any exception, such as a missing file or an invalid path, becomes a bare 404
                // with no log entry.
                return new HttpResponseMessage(HttpStatusCode.NotFound);
            }
        }

        /// <summary>
        /// Deletes the file named by the filefullname query parameter, using the edit permission.
        /// </summary>
        [System.Web.Http.HttpDelete]
        public SingleModelResponse<file_browserViewModel> Delete(string filefullname)
        {
            string action = "Delete";
            loginUserName = this.GetLoginUserName();
            myRepository = new FileBrowserRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_browserViewModel> response = new SingleModelResponse<file_browserViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditFileBrowser())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The full path goes to the repository unchanged, and the result is read from
                // DidError right after the call.
                myRepository.Delete(filefullname);

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = null;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The catch message is generic, and the exception detail goes to ErrorMessage
                // through util.GetException.
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, this.Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

    }




}
