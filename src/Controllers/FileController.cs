/*
 * Exposes authorized Web API endpoints that delete a file record, return generated insert or
 * update SQL, and report maximum sequence numbers, each wrapped in a SingleModelResponse. Every
 * action reads the login user, builds a FileRepository over the database context created in the
 * constructor, checks a permission through Auth, and then makes one repository call. The outcome
 * is copied from the repository's DidError, ErrorMessage and Message properties into the response.
 * The delete and SQL actions log the serialized response through WriteNLog, at Error on failure
 * and at Warn on success, and close the repository on each path they return from; the two
 * max-sequence actions do neither.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using Newtonsoft.Json;
using LinqKit;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using System.Threading.Tasks;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using System.Net.Http.Formatting;
using SBPUTIL;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach any action; each action then makes its own finer permission
    /// check through Auth.
    /// </summary>
    [Authorize]
    public class FileController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action, so it always refers to the repository built by
        /// the most recent call, whose DidError and Message are read right after its query.
        /// </summary>
        FileRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this controller
        /// builds.
        /// </summary>
        CommSBPEntities sbpDbContext;
        string loginUserName;
        string repository_name = "File";
        /// <summary>
        /// Copied into each response and passed to every log entry so that entries can be traced to
        /// this controller.
        /// </summary>
        string Controller = "File";

        public FileController()
        {
            sbpDbContext = new CommSBPEntities();
        }
        /// <summary>
        /// 刪除檔案
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<fileViewModel>> DeleteAsync(long id)
        {
            // The action name goes to the repository, the response and the log entries.
            string action = "DeleteAsync";
            this.loginUserName = GetLoginUserName();
            myRepository = new FileRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<fileViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // PredicateBuilder.New(true) starts from an always-true expression, so the single And
            // narrows it to exec_file_seq == id.
            var predicate = PredicateBuilder.New<fileViewModel>(true);

            predicate = predicate.And(p => p.exec_file_seq == id);

            try
            {
                // Deleting needs CanEditBatch, a different check from the CanBatch used by the
                // read endpoints; on failure the repository is closed before the early return.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The record is loaded first so that a missing id skips the delete and the found
                // record can be returned in response.Model.
                var model = await myRepository.SingleOrDefaultAsync(predicate);
                if (model != null)
                {
                    await myRepository.DeleteAsync(id);
                    // The delete is followed by SaveAsync, which receives a text naming the
                    // deleted id, for example 刪除7 for id 7.
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // A missing record is reported as success rather than as an error: for an
                    // unknown id, DidError stays false, Message says no data was found and Model
                    // is null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                // On success the model loaded before the delete is returned, so the caller sees
                // what was removed.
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
                    this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                // Any exception from the lookup, delete or save becomes an error response instead
                // of propagating, and its message names the id, for example 刪除7失敗.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除{0}失敗", id);
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches this block; the error branches above have already
            // logged and closed.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        [HttpGet, Route("api/File/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq)
        {
            string action = "getInsertSQLAsync";
            this.loginUserName = GetLoginUserName();
            myRepository = new FileRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Reading the generated SQL needs only CanBatch.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Unlike DeleteAsync, this call is not wrapped in try/catch, so an exception thrown
            // here leaves the action before it logs or closes.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                // On success, ErrorMessage is set to an empty string rather than copied from the
                // repository.
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;


        }

        [HttpGet, Route("api/File/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            string action = "getUpdateSQLAsync";
            this.loginUserName = GetLoginUserName();
            myRepository = new FileRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Same flow as getInsertSQLAsync, with the update SQL generator.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                this.WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// The nullable bounds are passed unchanged to the repository, which decides how a null
        /// bound is treated.
        /// </summary>
        [HttpGet, Route("api/File/get_max_exec_file_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_file_seq(int func_no, string exec_group, int? min_exec_file_seq, int? max_exec_file_seq)
        {
            this.loginUserName = GetLoginUserName();
            myRepository = new FileRepository(sbpDbContext, loginUserName, repository_name, "get_max_exec_file_seq");

            // Controller and Action are not set on this response, unlike the responses above.
            var response = new SingleModelResponse<long>();

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            // The result is a long; if the repository reports an error, Model still holds whatever
            // value the call returned.
            response.Model = await myRepository.Get_max_exec_file_seq(func_no, exec_group, min_exec_file_seq, max_exec_file_seq);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure, Message also carries the repository's ErrorMessage, so both fields
                // hold the same text.
                response.Message = myRepository.ErrorMessage;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            return response;
        }

        [HttpGet, Route("api/File/get_max_exec_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_seq(int func_no, string exec_group)
        {
            this.loginUserName = GetLoginUserName();
            // The repository is built with the literal action name, since this method keeps no
            // action variable.
            myRepository = new FileRepository(sbpDbContext, loginUserName, repository_name, "get_max_exec_seq");

            var response = new SingleModelResponse<long>();

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            // Same permission and result mapping as get_max_exec_file_seq, but the lookup takes
            // only func_no and exec_group.
            response.Model = await myRepository.Get_max_exec_seq(func_no, exec_group);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            return response;
        }
    }
}
