/*
 * Provides an authenticated Web API over email_user records: paged keyword search, single reads,
 * full and partial updates, inserts and deletes, plus two routes that return SQL text built for
 * one record. Every action follows the same sequence. It reads the login name, builds a fresh
 * EmailUserRepository over the shared CommSBPEntities context and checks a permission on Auth.
 * When Auth.IsOwner() is true it narrows the query to rows whose creator is the caller, then
 * copies the repository's DidError, ErrorMessage and Message into the response. Errors are logged
 * at Error level with the serialized response and successes at Warn level, and the repository is
 * closed before each response is returned.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must be authenticated before any action runs; the finer checks (CanEmail for reads,
    /// CanEditEmail for writes) happen inside each action through Auth.
    /// </summary>
    [Authorize]
    public class EmailUserController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of each action by a repository built for that action's name; every
        /// DidError, ErrorMessage and Message the actions read comes from this instance.
        /// </summary>
        private EmailUserRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository the actions build, so
        /// they all work over the same context instance.
        /// </summary>
        private CommSBPEntities sbpDbContext;

        // 指定目前User
        private string loginUserName;
        /// <summary>
        /// Passed to each EmailUserRepository constructor together with the login name and action
        /// name.
        /// </summary>
        private string repository_name = "EmailUser";
        /// <summary>
        /// Stamped on every response and used as the controller name in every log call.
        /// </summary>
        private string Controller = "EmailUser";

        /// <summary>
        /// Only the database context is set up here; the repository is built inside each action
        /// because its constructor needs the login name and action name, which are known only per
        /// call.
        /// </summary>
        public EmailUserController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        // 與模組名稱相同
        [HttpGet]
        public async Task<ListModelResponse<email_userViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The same action string names the repository, the response and every log line of this
            // call.
            string action = "GetListsAsync";
            // Stored in the field rather than a local because the owner filters below reference
            // loginUserName inside their lambdas.
            loginUserName = GetLoginUserName();
            myRepository = new EmailUserRepository(sbpDbContext, loginUserName, repository_name, action);

            // Controller and Action are set on the response first, so every log line, including
            // the early error ones, carries them.
            var response = new ListModelResponse<email_userViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try {
                // A denied caller gets an error response and no query runs; this path returns
                // directly, so it closes the repository itself instead of relying on the block at
                // the end of the method.
                if (Auth.CanEmail() == false) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Paging inputs are echoed before the query, so the response still carries them if
                // the query fails or the catch runs.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both are LinqKit expression starters defaulting to true: if nothing is added,
                // predicate1 matches every row, and the first And or Or on an unstarted starter
                // replaces the default rather than combining with it.
                var predicate1 = PredicateBuilder.New<email_userViewModel>(true);
                var predicate2 = PredicateBuilder.New<email_userViewModel>(true);

                // User只能查自己
                if (Auth.IsOwner()) {
                    // Only the caller's own rows stay visible; because the keyword group is ANDed
                    // onto this below, a keyword can never widen the result past these rows.
                    predicate1 = predicate1.And(p => p.creator == loginUserName);
                }

                // A null or empty keyword skips the search entirely. Otherwise email_id must match
                // exactly, while body, subject, email_desc and the three address fields match on
                // substring.
                if (!string.IsNullOrEmpty(keyword)) {
                    predicate2 = predicate2.Or(p => p.email_id == keyword);
                    predicate2 = predicate2.Or(p => p.body.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.subject.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.email_desc.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.toaddress.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.ccaddress.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.bccaddress.Contains(keyword));
                    // The ORs live in their own predicate so they join as one clause. Example: an
                    // owner searching "report" gets creator == user AND (email_id == "report" OR
                    // body contains "report" OR ... OR bccaddress contains "report"). ORing them
                    // straight onto predicate1 would let rows of other creators match.
                    predicate1 = predicate1.And(predicate2);
                }
                // The combined filter and the paging and order arguments go to QueryAsync
                // unchanged; failures are also reported through the repository's DidError flag,
                // which is checked next.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate1, order_type);

                if (myRepository.DidError == true) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // TotalRows comes from the repository's GetTotalRows, while PageRows counts only
                // the rows in the returned page; the message below reports both.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
            
                // A zero total gives the no-data message but still counts as success, so it is
                // logged at Warn and not at Error.
                if (myRepository.GetTotalRows() > 0) {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                } else {
                    response.Message = string.Format("查詢無資料");
                }
            } catch (Exception e) {
                // Exceptions thrown inside the try become an error response, with the text
                // produced by util.GetException, and the repository is closed here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only successful calls reach this logging and close; every error path above has
            // already closed the repository, so Close runs once per call.
            if (response.DidError == false) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // 與模組名稱相同
        // 查詢要編輯的單筆資料
        [HttpGet]
        public async Task<SingleModelResponse<email_userViewModel>> GetAsync(string email_id)
        {
            // Fetches one record by email_id. Under the owner restriction, a record created by
            // someone else is handled the same way as a missing one.
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailUserRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<email_userViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var predicate1 = PredicateBuilder.New<email_userViewModel>(true);
            // The id test is added before the owner test, so for an owner the final filter is
            // email_id == id AND creator == login name.
            predicate1 = predicate1.And(p=>p.email_id == email_id );
            try {
                if (Auth.CanEmail() == false) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // User只能查自己
                if (Auth.IsOwner()) {
                    predicate1 = predicate1.And(p => p.creator == loginUserName);
                }

                // Whether a row was found is judged below from GetTotalRows, not from Model.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate1);
 
                if (myRepository.DidError == true) {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";
                // Both found and not found are reported as success; only the message, which
                // includes the email_id, differs.
                if (myRepository.GetTotalRows() > 0) {
                    response.Message = string.Format("查詢{0}成功", email_id);
                } else {
                    response.Message = string.Format("查詢{0}無資料", email_id);
                }
            } catch (Exception e) {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // 與模組名稱相同
        [HttpPut]
        public async Task<SingleModelResponse<email_userViewModel>> UpdateAsync(string email_id, email_userViewModel entity)
        {
            // Replaces a whole record with the request body under the CanEditEmail permission.
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info before any permission check, so rejected
            // requests are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new EmailUserRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<email_userViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route's email_id overrides any id in the body, so the update always targets the
            // addressed record.
            entity.email_id = email_id;
            try {
                // Writes need CanEditEmail, a separate check from the CanEmail used by the read
                // actions.
                if (Auth.CanEditEmail() == false) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // found starts true, so callers without the owner restriction go straight to
                // Update; only owners are first required to own a row with this id.
                bool found = true;
                // User只能改自己
                if (Auth.IsOwner()) {
                    var ownerFilter = PredicateBuilder.New<email_userViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.email_id == email_id && p.creator == loginUserName);
                    // The lookup is used only as a yes/no test; the entity sent by the client, not
                    // the fetched row, is what gets saved.
                    found = await myRepository.SingleOrDefaultAsync(ownerFilter) != null;
                }

                if (found) {
                    // Update is followed by SaveAsync, and the outcome of both is read back
                    // through DidError rather than through a return value.
                    myRepository.Update(entity);

                    await myRepository.SaveAsync(string.Format("更新{0}", email_id));
                } else {
                    // Marking the repository as failed routes a missing or foreign record through
                    // the same error branch below as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                // On success ErrorMessage is copied from the repository, whereas PatchAsync and
                // InsertAsync set it to an empty string.
                if (myRepository.DidError == false) {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    // 可以顯示更動筆數
                    response.Message = myRepository.Message;
                    // 回傳剛更新的資料
                    response.Model = entity;
                } else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            } catch (Exception e) {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                // Unlike the other catch blocks, this message includes the email_id, so the log
                // shows which record failed.
                response.Message = string.Format("更新{0}失敗", email_id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        // 與模組名稱相同
        [HttpPatch]
        public async Task<SingleModelResponse<email_userViewModel>> PatchAsync(string email_id, Delta<email_userViewModel> entity)
        {
            // Applies only the fields present in the Delta to the stored record, then reads the
            // record again for the response.
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new EmailUserRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<email_userViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<email_userViewModel>(true);
            // The filter is built outside the try and reused twice: to load the record and to
            // reload it after saving.
            filter = filter.And(p=>p.email_id == email_id);

            email_userViewModel email_user = null;

            try {
                if (Auth.CanEditEmail() == false) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // User只能改自己
                if (Auth.IsOwner()) {
                    // The owner test joins the same filter used for loading and for the reload, so
                    // an owner can neither patch nor receive a record created by someone else.
                    filter = filter.And(p => p.creator == loginUserName);
                }

                // The current row must be loaded first because Delta.Patch copies only the changed
                // properties onto an existing object; fields not sent keep their loaded values.
                email_user = await myRepository.SingleOrDefaultAsync(filter);

                if (email_user != null) {
                    // Example: a PATCH body holding only subject changes the loaded record's
                    // subject and leaves body, addresses and creator as they were loaded.
                    entity.Patch(email_user);

                    myRepository.Update(email_user);

                    await myRepository.SaveAsync(string.Format("更新{0}", email_id));
                } else {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                // The success response runs the same filter again instead of returning the
                // in-memory patched object.
                if (myRepository.DidError == false) {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // 重新再查一次
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                } else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            } catch (Exception e) {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // 與模組名稱相同
        [HttpPost]
        public async Task<SingleModelResponse<email_userViewModel>> InsertAsync(email_userViewModel entity)
        {
            // Inserts the posted entity as sent. There is no owner filter here, and the entity's
            // own email_id is used only in the save message.
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new EmailUserRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<email_userViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try {
                if (Auth.CanEditEmail() == false) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing body (a null entity) becomes a repository error instead of reaching
                // Insert.
                if (entity != null) {
                    string email_id = entity.email_id;

                    myRepository.Insert(entity);

                    await myRepository.SaveAsync(string.Format("新增{0}", email_id));
                } else {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (myRepository.DidError == false) {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // 回傳剛更新的資料
                    response.Model = entity;
                } else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            } catch (Exception e) {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // 與模組名稱相同
        [HttpDelete]
        public async Task<SingleModelResponse<email_userViewModel>> DeleteAsync(string email_id)
        {
            // Deletes the record matching email_id, limited to the caller's rows under the owner
            // restriction.
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailUserRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<email_userViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var predicate1 = PredicateBuilder.New<email_userViewModel>(true);
            predicate1 = predicate1.And(p=>p.email_id == email_id );
            try {
                if (Auth.CanEditEmail() == false) {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // User只能刪自己
                if (Auth.IsOwner()) {
                    // With this added, an owner's lookup and therefore the delete are both limited
                    // to rows whose creator is the login name.
                    predicate1 = predicate1.And(p => p.creator == loginUserName);
                }

                var entity = await myRepository.SingleOrDefaultAsync(predicate1);
                if (entity != null) {
                    // DeleteAsync receives the entity fetched through the id and owner filter, and
                    // SaveAsync then commits the removal.
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", email_id));
                } else {
                    // A row that is not found sets DidError to false, so the call takes the
                    // success path with a no-data message and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (myRepository.DidError == false) {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    // 可以顯示更動筆數
                    response.Message = myRepository.Message;
                    // 回傳剛更新的資料
                    response.Model = entity;
                } else {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            } catch (Exception e) {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError == false) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        // 取得insert語法
        [HttpGet]
        [Route("api/EmailUser/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string email_id)
        {
            // Returns the SQL text that Get_insert_sqlAsync builds for one email_id; only the read
            // permission CanEmail is required.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailUserRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // A denied caller gets an error response, and this path closes the repository before
            // returning.
            if (Auth.CanEmail() == false) {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // User只能查自己
            if (Auth.IsOwner()) {
                // For owners, SQL is produced only after a row with this id and this creator is
                // confirmed; otherwise DidError is set and Get_insert_sqlAsync is skipped.
                var ownerFilter = PredicateBuilder.New<email_userViewModel>(true);
                ownerFilter = ownerFilter.And(p => p.email_id == email_id && p.creator == loginUserName);
                if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null) {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
            }
            // Callers without the owner restriction reach this call with no existence check, so
            // Get_insert_sqlAsync decides how an unknown id is handled.
            if (myRepository.DidError == false) {
                response.Model = await myRepository.Get_insert_sqlAsync(email_id);
            }

            // DidError is checked after generation, so both a failed owner check and any error
            // flagged during generation end in this branch.
            if (myRepository.DidError == true) {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            } else {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (response.DidError == false) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // 取得update語法
        [HttpGet]
        [Route("api/EmailUser/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string email_id)
        {
            // Mirrors getInsertSQLAsync step for step and differs only in calling
            // Get_update_sqlAsync; a change to the permission or ownership handling belongs in
            // both.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailUserRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
            // Reading update SQL needs only CanEmail, the same read permission as the other read
            // actions.
            if (Auth.CanEmail() == false) {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // User只能查自己
            if (Auth.IsOwner()) {
                // Same owner gate as the insert variant: id and creator must both match before any
                // SQL text is produced.
                var ownerFilter = PredicateBuilder.New<email_userViewModel>(true);
                ownerFilter = ownerFilter.And(p => p.email_id == email_id && p.creator == loginUserName);
                if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null) {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
            }
            if (myRepository.DidError == false) {
                response.Model = await myRepository.Get_update_sqlAsync(email_id);
            }

            // Both a failed owner check and any error flagged during generation land here, close
            // the repository and return an error response.
            if (myRepository.DidError == true) {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            } else {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (response.DidError == false) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
