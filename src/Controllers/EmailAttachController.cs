/*
 * Exposes HTTP endpoints that list, fetch, insert and delete email attachment rows keyed by
 * exec_group, exec_status_key, email_id and attach_exec_group, and that return generated insert or
 * update SQL text for one such row. Every action follows the same sequence: read the login user,
 * build a fresh EmailAttachRepository over the controller's database context, check a permission
 * through Auth, call the repository, then copy its DidError, ErrorMessage and Message into a
 * response that also names the controller and action. Failures are logged at Error level and
 * successes at Warn level, each as the serialized response, and the repository is closed on each
 * exit path the method handles.
 */
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Web.Http;
using LinqKit;
using LandeTo.Responses;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using Newtonsoft.Json;
using SBPUTIL;
using System.Web;

namespace LandeTo.Controllers
{
    /// <summary>
    /// [Authorize] covers every action, so unauthenticated requests are turned away before an
    /// action runs; the Auth checks inside each action add a separate permission test on top of
    /// that.
    /// </summary>
    [Authorize]
    public class EmailAttachController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of each action, so its DidError, Message and row count describe
        /// only the current call; every action reads its outcome from these repository fields after
        /// the repository call.
        /// </summary>
        EmailAttachRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to each repository; Web API by default builds
        /// a new controller per request, so this context serves one request.
        /// </summary>
        CommSBPEntities sbpDbContext;
        string loginUserName;
        /// <summary>
        /// Passed to the repository constructor together with the action name, while Controller
        /// below is the name written into responses and log entries.
        /// </summary>
        string repository_name = "EmailAttach";
        string Controller = "EmailAttach";

        public EmailAttachController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        // GET api/<controller>
        [HttpGet]
        public async Task<ListModelResponse<email_attachViewModel>> GetListsAsync(string pexec_group = "", string pexec_status_key = "", string pemail_id = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // A new repository is built per call with the current user and action name, so
            // whatever it records belongs to this action.
            myRepository = new EmailAttachRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<email_attachViewModel> response = new ListModelResponse<email_attachViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                #region 權限
                // Read access is checked with CanEmail; a refusal logs, closes the repository and
                // returns with DidError set and the fixed no-permission message, so the query
                // never runs.
                if (!Auth.CanEmail())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                #endregion
                // Paging values are echoed back unchanged; how 0 is treated is left to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both builders start from true, so a builder to which nothing is added imposes no
                // condition.
                var predicate = PredicateBuilder.New<email_attachViewModel>(true);
                var predicate2 = PredicateBuilder.New<email_attachViewModel>(true);

                // The three key filters are ANDed as exact matches with no empty check, unlike the
                // keyword filter below, so each parameter, default included, is compared like any
                // other value.
                predicate = predicate.And(p => p.exec_group == pexec_group);
                predicate = predicate.And(p => p.exec_status_key == pexec_status_key);
                predicate = predicate.And(p => p.email_id == pemail_id);

                // The keyword alternatives are collected in predicate2 and ANDed in as one group,
                // so more Or terms added there would widen the keyword match without loosening the
                // key filters; with keyword "abc" a row must match all three keys and have an
                // attach_exec_group containing "abc".
                if (!String.IsNullOrEmpty(keyword))
                {
                    predicate2 = predicate2.Or(p => p.attach_exec_group.Contains(keyword));
                    predicate = predicate.And(predicate2);
                }

                // QueryAsync receives the finished expression plus paging and order_type; errors
                // it records in DidError are checked next, and exceptions fall to the catch below.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }

                // TotalRows comes from the repository's count while PageRows counts the returned
                // items; if GetTotalRows gives 25 and Model holds 10 items, the message reads
                // "Total of records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message is chosen from the repository total; a total of zero gives the fixed
                // no-data text instead of the counts.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying the text from
                // util.GetException; the repository is closed here because DidError now skips the
                // close at the end.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

            }

            // Only a successful run reaches this close; each error branch above has already closed
            // the repository, so it is closed once per request.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // GET api/<controller>
        [HttpGet]
        public async Task<SingleModelResponse<email_attachViewModel>> GetAsync(string exec_group, string exec_status_key, string email_id, string attach_exec_group)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailAttachRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<email_attachViewModel> response = new SingleModelResponse<email_attachViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The four-key predicate is built before the try, so all four values must match
            // exactly for the lookup below.
            var predicate = PredicateBuilder.New<email_attachViewModel>(true);

            predicate = predicate.And(p => p.exec_group == exec_group);
            predicate = predicate.And(p => p.exec_status_key == exec_status_key);
            predicate = predicate.And(p => p.email_id == email_id);
            predicate = predicate.And(p => p.attach_exec_group == attach_exec_group);

            try
            {
                #region 權限
                // Same read permission check as the list action, with the same early return.
                if (!Auth.CanEmail())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                #endregion

                // Lookup by the full key; the repository's DidError is checked before anything
                // else is set on the response.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                // Error fields are reset explicitly before the message is chosen.
                response.DidError = false;
                response.ErrorMessage = "";

                // Success versus no-data wording is chosen from the repository's total-row count
                // rather than from whether Model is null, and both messages embed
                // attach_exec_group.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", attach_exec_group);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", attach_exec_group);
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // POST api/<controller>
        [HttpPost]
        public async Task<SingleModelResponse<email_attachViewModel>> InsertAsync(email_attachViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info before the permission check, so every insert
            // attempt is recorded, refused ones included.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new EmailAttachRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<email_attachViewModel> response = new SingleModelResponse<email_attachViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                #region 權限
                // Writes require CanEditEmail, a different check from the CanEmail used by the
                // read actions.
                if (!Auth.CanEditEmail())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                #endregion
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // SaveAsync takes a label built from the four keys; for keys G1, S1, E1 and A1
                    // the label is "新增G1-S1-E1-A1".
                    await myRepository.SaveAsync(string.Format("新增{0}-{1}-{2}-{3}", entity.exec_group, entity.exec_status_key, entity.email_id, entity.attach_exec_group));
                }
                else
                {
                    // A null body is recorded on the repository's own error fields, without
                    // calling Insert, so the shared branch below turns it into an error response.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // On success the response echoes the submitted entity rather than a row read
                    // back from the database.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // DELETE api/<controller>
        [HttpDelete]
        public async Task<SingleModelResponse<email_attachViewModel>> DeleteAsync(string exec_group, string exec_status_key, string email_id, string attach_exec_group)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailAttachRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<email_attachViewModel> response = new SingleModelResponse<email_attachViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // As in GetAsync, the row to delete is located by all four keys with exact matches.
            var predicate = PredicateBuilder.New<email_attachViewModel>(true);

            predicate = predicate.And(p => p.exec_group == exec_group);
            predicate = predicate.And(p => p.exec_status_key == exec_status_key);
            predicate = predicate.And(p => p.email_id == email_id);
            predicate = predicate.And(p => p.attach_exec_group == attach_exec_group);

            try
            {
                #region 權限
                // Deleting needs CanEditEmail, the same write permission as inserting.
                if (!Auth.CanEditEmail())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();

                    return response;
                }
                #endregion

                var _email_attach = await myRepository.SingleOrDefaultAsync(predicate);

                // Only a found row is deleted and saved, with a save label naming
                // attach_exec_group.
                if (_email_attach != null)
                {
                    await myRepository.DeleteAsync(_email_attach);
                    await myRepository.SaveAsync(string.Format("刪除{0}", attach_exec_group));
                }
                else
                {
                    // A missing row is not an error: DidError stays false and the response
                    // succeeds with the no-data message and a null Model, so deleting the same key
                    // twice reports success both times.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // On success ErrorMessage is copied from the repository rather than cleared as
                    // in the other actions.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = _email_attach;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// The attribute route gives this action its own path; GetAsync accepts the same four
        /// parameters.
        /// </summary>
        [HttpGet]
        [Route("api/EmailAttach/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string exec_group, string exec_status_key, string email_id, string attach_exec_group)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailAttachRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            #region 權限
            // Only the read permission CanEmail is checked, and this check sits outside any try
            // block.
            if (!Auth.CanEmail())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

                return response;
            }
            #endregion

            // The repository builds the SQL text from the four keys and it is returned as the
            // Model string; this action has no try/catch, so only the repository's DidError flag
            // shapes the response.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_group, exec_status_key, email_id, attach_exec_group);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // DidError was set by one of the two branches just above, so this closes the
            // repository only on the success path.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Same flow as get_insert_sql, but the repository produces update SQL for the row
        /// identified by the four keys.
        /// </summary>
        [HttpGet]
        [Route("api/EmailAttach/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string exec_group, string exec_status_key, string email_id, string attach_exec_group)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailAttachRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            #region 權限
            if (!Auth.CanEmail())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

                return response;
            }
            #endregion
            // The returned string is passed through as the Model whether or not DidError is set.
            response.Model = await myRepository.Get_update_sqlAsync(exec_group, exec_status_key, email_id, attach_exec_group);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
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
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


    }
}
