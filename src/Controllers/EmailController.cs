/*
 * Serves HTTP endpoints that list, fetch, insert and delete email records keyed by exec_group,
 * exec_status_key and email_id, and that return generated insert or update SQL for one record.
 * Every action runs the same steps: it reads the login user name, builds a new EmailRepository
 * over the controller's shared CommSBPEntities context, checks a permission on Auth, calls the
 * repository, and copies the repository's DidError, ErrorMessage and Message into a response
 * tagged with the controller and action names. Listing, fetching and SQL generation need
 * Auth.CanEmail, while insert and delete need Auth.CanEditEmail. When Auth.IsOwner is true,
 * lookups only match rows whose creator is the login user. Each outcome is serialized and logged,
 * at Error level for failures and Warn level for successes, and on every path that returns without
 * throwing the repository is closed once.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Http;
using System.Web;
using System.Web.Http;
using LinqKit;
using LandeTo.Responses;
using SBPUTIL;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API's Authorize attribute turns away unauthenticated callers before any action runs, so
    /// the Auth checks inside each action only apply to callers who are signed in.
    /// </summary>
    [Authorize]
    public class EmailController : BaseApiController
    {
        /// <summary>
        /// A new repository is assigned at the start of every action, so this field only refers to
        /// the repository of the action that is running.
        /// </summary>
        private EmailRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this instance builds, so
        /// all of its actions share one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Overwritten by each action from GetLoginUserName. The owner filters read this field when
        /// their expression is evaluated, so it must be set before any query runs.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to the EmailRepository constructor together with the current action name.
        /// </summary>
        private string repository_name = "Email";
        /// <summary>
        /// Set on every response and used as the controller name in every log entry.
        /// </summary>
        private string Controller = "Email";

        /// <summary>
        /// Only the database context is created here; the repository and user name are set per
        /// action.
        /// </summary>
        public EmailController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        #region GetLists

        /// <summary>
        /// Returns one page of email records, filtered by owner, exact exec_group and an optional
        /// keyword, with row counts and a summary message.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<ListModelResponse<emailViewModel>> GetListsAsync(string pexec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, Boolean order_type = true)
        {
            // Identifies this action both in the response and in the repository constructor.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailRepository(drarovioDbContext, loginUserName, repository_name, action);
            ListModelResponse<emailViewModel> response = new ListModelResponse<emailViewModel>();
            
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // The permission check sits inside the try, so a denial still gets a logged
                // response and a closed repository.
                if (Auth.CanEmail() == false)
                {
                    response.DidError = true;
                    // Every permission failure in this controller reuses the same escaped error
                    // text and message.
                    response.ErrorMessage = "\u7121\u6B0A\u9650\u57F7\u884C";
                    response.Message = string.Format("\u57F7\u884C\u5931\u6557");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The paging values are echoed back unchanged, so a caller sees the page it asked
                // for, zeros included.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both starters begin as always-true, so when no filters are added the query
                // matches every row. The keyword group is kept separate so its OR terms can be
                // joined to the main filter as one condition.
                ExpressionStarter<emailViewModel> predicate = PredicateBuilder.New<emailViewModel>(true);
                ExpressionStarter<emailViewModel> predicateKeyword = PredicateBuilder.New<emailViewModel>(true);

                // Owners only see records they created.
                if (Auth.IsOwner())
                {
                    predicate = predicate.And(p => p.creator == loginUserName);
                }
                // An empty or null group means no group filter; otherwise the match is exact.
                if (!String.IsNullOrEmpty(pexec_group))
                {
                    predicate = predicate.And(p => p.exec_group == pexec_group);
                }
                if (!String.IsNullOrEmpty(keyword))
                {
                    // In LinqKit, the first Or on a starter that has not been started replaces its
                    // true default, so the group becomes an OR of the four tests only. For
                    // example, keyword "A1" matches a row whose exec_group contains "A1", whose
                    // exec_status_key equals "A1", whose exec_status contains it, or whose
                    // email_id contains it.
                    predicateKeyword = predicateKeyword.Or(p => p.exec_group.Contains(keyword));
                    predicateKeyword = predicateKeyword.Or(p => p.exec_status_key == keyword);
                    predicateKeyword = predicateKeyword.Or(p => p.exec_status.Contains(keyword));
                    predicateKeyword = predicateKeyword.Or(p => p.email_id.Contains(keyword));
                    // The keyword group is ANDed with the owner and group filters, so a row must
                    // pass all of them.
                    predicate = predicate.And(predicateKeyword);
                }
                // Paging, the combined predicate and order_type go to the repository unchanged;
                // this method does not interpret order_type.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                // Query failures are read from the repository's DidError flag, not from an
                // exception.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    // TotalRows comes from the repository, while PageRows counts the rows
                    // returned. For example, 25 matches with a page of 10 gives "Total of records:
                    // 25,current of records:10".
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        // When there is no row at all, a no-data message replaces the totals text,
                        // but the call still counts as a success.
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any exception, including one from the permission check, is turned into an error
                // response using util.GetException's text.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only successful calls reach this log and close, because each error branch has
            // already closed the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        #endregion
        #region Get

        /// <summary>
        /// Fetches at most one record by exact match on all three keys, limited to the caller's own
        /// records for owners.
        /// </summary>
        [HttpGet]
        public async System.Threading.Tasks.Task<SingleModelResponse<emailViewModel>> GetAsync(string exec_group, string exec_status_key, string email_id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<emailViewModel> response = new SingleModelResponse<emailViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The predicate is built before the permission check. Building it does not touch the
            // database, so a denied call runs no query.
            ExpressionStarter<emailViewModel> predicate = PredicateBuilder.New<emailViewModel>(true);

            predicate = predicate.And(p => p.exec_group == exec_group);
            predicate = predicate.And(p => p.exec_status_key == exec_status_key);
            predicate = predicate.And(p => p.email_id == email_id);
            if (Auth.IsOwner())
            {
                predicate = predicate.And(p => p.creator == loginUserName);
            }
            try
            {
                if (Auth.CanEmail() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "\u7121\u6B0A\u9650\u57F7\u884C";
                    response.Message = string.Format("\u57F7\u884C\u5931\u6557");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync leaves Model null when nothing matches, and that is still
                // reported as a success.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // The choice between the found and not-found messages depends on the
                    // repository's row count, not on whether Model is null. Both messages embed
                    // the keys as group-status-id.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("查詢{0}-{1}-{2}成功", exec_group, exec_status_key, email_id);
                    }
                    else
                    {
                        response.Message = string.Format("查詢{0}-{1}-{2}無資料", exec_group, exec_status_key, email_id);
                    }
                }
            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion

        #region POST /Email
        /// <summary>
        /// Inserts the posted record and returns it on success; a null body is reported as an
        /// error.
        /// </summary>
        [HttpPost]
        public async System.Threading.Tasks.Task<SingleModelResponse<emailViewModel>> InsertAsync(emailViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();

            // The incoming entity is logged before the permission check, so denied attempts are
            // recorded with their payload.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new EmailRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<emailViewModel> response = new SingleModelResponse<emailViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Writes need the edit permission, which is stricter than the read permission used
                // by the query actions.
                if (Auth.CanEditEmail() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "\u7121\u6B0A\u9650\u57F7\u884C";
                    response.Message = string.Format("\u57F7\u884C\u5931\u6557");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // SaveAsync receives a description built from the three keys, and it sets the
                    // repository message that becomes response.Message.
                    await myRepository.SaveAsync(string.Format("新增{0}-{1}-{2}", entity.exec_group, entity.exec_status_key, entity.email_id));
                }
                else
                {
                    // A missing body is written into the repository's error flags, so it goes
                    // through the same error branch and log as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The model returned is the caller's own entity object, not one read back from
                    // the database.
                    response.Model = entity;
                }
            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        #endregion

        #region Delete

        /// <summary>
        /// Deletes one record found by the same key and owner filter as GetAsync, then saves.
        /// </summary>
        [HttpDelete]
        public async System.Threading.Tasks.Task<SingleModelResponse<emailViewModel>> DeleteAsync(string exec_group, string exec_status_key, string email_id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<emailViewModel> response = new SingleModelResponse<emailViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Because the owner filter is part of the lookup, an owner who targets someone else's
            // record finds nothing, and nothing is deleted.
            ExpressionStarter<emailViewModel> predicate = PredicateBuilder.New<emailViewModel>(true);

            predicate = predicate.And(p => p.exec_group == exec_group);
            predicate = predicate.And(p => p.exec_status_key == exec_status_key);
            predicate = predicate.And(p => p.email_id == email_id);
            if (Auth.IsOwner())
            {
                predicate = predicate.And(p => p.creator == loginUserName);
            }

            try
            {
                if (Auth.CanEditEmail() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "\u7121\u6B0A\u9650\u57F7\u884C";
                    response.Message = string.Format("\u57F7\u884C\u5931\u6557");

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The record is loaded first so that the repository deletes an actual entity and
                // the response can return it.
                var entity = await myRepository.SingleOrDefaultAsync(predicate);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}-{1}-{2}", exec_group, exec_status_key, email_id));
                }
                else
                {
                    // A missing record is not treated as an error: DidError is forced false, the
                    // response gets the not-found message, and Model stays null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
                else
                {
                    response.DidError = false;
                    // ErrorMessage is copied from the repository here instead of being cleared, so
                    // any text the repository left is passed on.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
            }
            catch (System.Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion



        #region Exec SQL
 
        /// <summary>
        /// Returns the repository's generated insert statement for one record as the model string;
        /// this action has a fixed route.
        /// </summary>
        [Route("api/Email/get_insert_sql")]
        [HttpGet]
        public async System.Threading.Tasks.Task<SingleModelResponse<string>> getInsertSQLAsync(string exec_group, string exec_status_key, string email_id)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            response.Controller = Controller;
            response.Action = action;

            // This action has no try block, so the permission check, the repository call and the
            // logging run unguarded.
            if (Auth.CanEmail() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "\u7121\u6B0A\u9650\u57F7\u884C";
                response.Message = string.Format("\u57F7\u884C\u5931\u6557");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // No owner filter is applied here; the three keys go straight to the repository.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_group, exec_status_key, email_id);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // On success the repository is closed here; the error branch above has already closed
            // it.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Same flow as getInsertSQLAsync, but it asks the repository for an update statement for
        /// the record with these three keys.
        /// </summary>
        [Route("api/Email/get_update_sql")]
        [HttpGet]
        public async System.Threading.Tasks.Task<SingleModelResponse<string>> getUpdateSQLAsync(string exec_group, string exec_status_key, string email_id)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new EmailRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Generating update SQL only needs the read permission, the same as the other query
            // actions.
            if (Auth.CanEmail() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "\u7121\u6B0A\u9650\u57F7\u884C";
                response.Message = string.Format("\u57F7\u884C\u5931\u6557");

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The repository returns the generated SQL text, which is sent back as the response
            // model.
            response.Model = await myRepository.Get_update_sqlAsync(exec_group, exec_status_key, email_id);

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;

                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // The success log records the whole response, so it includes the generated SQL text.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        #endregion
    }

}
