/*
 * Exposes authorized Web API endpoints for records keyed by sch_no: two return SQL text built by
 * SchRepository for one record, and one deletes a record. Every action follows the same sequence:
 * read the login user name, build a new SchRepository over the controller's single CommSBPEntities
 * context, check permission through Auth, call the repository, then copy the repository's
 * DidError, ErrorMessage and Message into a SingleModelResponse. Failures are logged at Error
 * level and successes at Warn level, each with the serialized response. The repository is closed
 * on every return path.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using Newtonsoft.Json;
using SBPBatchSettingData;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated for any action here; each action then makes its own Auth
    /// permission check on top of this.
    /// </summary>
    [Authorize]
    public class SchController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new repository at the start of each action, so it is bound to that
        /// action's name and the current login user.
        /// </summary>
        private SchRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository the actions build,
        /// so they all work through the same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        private string loginUserName;
        private string repository_name = "Sch";
        /// <summary>
        /// Stamped onto each response and passed to each log entry to identify where it came from.
        /// </summary>
        private string Controller = "Sch";
        public SchController()
        {
            sbpDbContext = new CommSBPEntities();
        }


        /// <summary>
        /// Serves GET api/Sch/get_insert_sql?sch_no=...; the response Model is the SQL string
        /// returned by Get_insert_sqlAsync.
        /// </summary>
        [HttpGet]
        [Route("api/Sch/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string sch_no)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            // The repository is built before the permission check, so the refusal path also has a
            // repository to close.
            myRepository = new SchRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // When Auth.CanSch() returns false, the repository is never queried and the response
            // carries the "no permission" error text.
            if (!Auth.CanSch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Model is assigned before the error check, so an error response still carries
            // whatever string the repository returned.
            response.Model = await myRepository.Get_insert_sqlAsync(sch_no);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // On success ErrorMessage is cleared, but Message still comes from the repository.
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            if (!response.DidError)
            {
                // Successful calls are logged at Warn level, together with the full response
                // including the generated SQL.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Follows the same flow as getInsertSQLAsync, but the Model comes from
        /// Get_update_sqlAsync.
        /// </summary>
        [HttpGet]
        [Route("api/Sch/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string sch_no)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SchRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            if (!Auth.CanSch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            response.Model = await myRepository.Get_update_sqlAsync(sch_no);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            response.DidError = false;
            response.ErrorMessage = "";
            response.Message = myRepository.Message;
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Deletes the record whose sch_no equals id and returns the deleted entity; a missing
        /// record counts as success.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<schViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SchRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<schViewModel> response = new SingleModelResponse<schViewModel>();
            response.Controller = Controller;
            response.Action = action;
            string sch_no = id;
            // Any exception from the lookup, delete or save is caught below and turned into an
            // error response with the "delete failed" message.
            try
            {
                // Deletion is gated by Auth.CanEditSch(), a separate check from the Auth.CanSch()
                // used by the two SQL actions.
                if (!Auth.CanEditSch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Returns null when no record has this sch_no; that case is handled by the else
                // branch rather than as an error.
                var model = await myRepository.SingleOrDefaultAsync(p => p.sch_no == sch_no);
                if (model != null)
                {
                    await myRepository.DeleteAsync(model);
                    // The save is given a description built from the record name, e.g. sch_name
                    // "Daily" gives "刪除Daily".
                    await myRepository.SaveAsync(string.Format("刪除{0}", model.sch_name));

                }
                else
                {
                    // A missing record is reported as success: DidError false, Message "查無資料" (no
                    // data found), and Model left null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                // DidError now reflects the outcome of DeleteAsync and SaveAsync, or the not-found
                // branch above.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = model;
                }
                else
                {

                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                // ErrorMessage holds the text from the GetException() extension, while Message
                // stays a fixed "delete failed" string.
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // Reached only when the try block completes without returning, which means the delete
            // succeeded or no record was found.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
