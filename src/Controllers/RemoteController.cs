/*
 * Web API controller that lists, reads, creates, replaces, patches and deletes ftp_remoteViewModel
 * records keyed by exec_file_seq, and also returns SQL text built for one record. Each action
 * follows the same path: name the action, read the login user, build a new RemoteRepository over
 * the controller's single CommSBPEntities context, and fill a response with Controller and Action.
 * It then checks permission (Auth.CanBatch for reads, Auth.CanEditBatch for writes), calls the
 * repository, and copies the repository's DidError, ErrorMessage and Message into the response.
 * Every action logs the outcome through WriteNLog and closes the repository. Failures are reported
 * through DidError inside the response body, not through an HTTP error status.
 */
#region 相關的 using

using System;      // HttpException
using System.Linq;
using System.Threading.Tasks;

using System.Web.Http;
using System.Web.Http.OData; //odata是呼叫OData v3 library寫法。

using System.Linq.Expressions;
using LinqKit;


using SBPBatchSettingData;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using NLog;

using System.ComponentModel.DataAnnotations;
using LandeTo.Responses;
using System.Web.Http.Description;

using Newtonsoft.Json;
using System.Net.Http;

using System.Web.Mvc;

#endregion

namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated to reach any action; the finer per-action permission checks
    /// come later from Auth inside each method.
    /// </summary>
    [System.Web.Http.Authorize]
    public class RemoteController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action. Each action calls Close on it in its error,
        /// denial or success branch, so each path closes it once.
        /// </summary>
        RemoteRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller builds.
        /// In PatchAsync and DeleteAsync, the row loaded by the first repository call is the same
        /// tracked object that is later updated or deleted and saved.
        /// </summary>
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action before the repository is
        /// built, so the repository receives the current caller's name.
        /// </summary>
        string loginUserName;

        /// <summary>
        /// 因為Patch更新，目前做法是要先查，再更新，所以採用一個DBContext。
        /// 為避免儲存時，要送2個參數(一個是DBContext，一個是temp的RootCauseRulesRepository)，因此做這樣寫法
        /// </summary>

        string repository_name = "Remote";
        /// <summary>
        /// Copied into every response and every log entry, together with the action name, so a log
        /// line shows which endpoint produced it.
        /// </summary>
        string Controller = "Remote";

        #region 建構式
        /// <summary> 建構式 </summary>
        public RemoteController()
        {
            // Only the context is created here; repositories are created per action because each
            // one is given that action's name.
            sbpDbContext = new CommSBPEntities();
        }
        #endregion

        #region Web API 的方法 (action)
        /// <summary> 讀取全部資料或篩選資料後，以 list 方式列出 </summary>
        [System.Web.Http.HttpGet]
        public async Task<ListModelResponse<ftp_remoteViewModel>> GetListsAsync(string conn_type_key = "",int pageSize = 0, int pageNumber = 0)
        {
            // The action name is passed to the repository, written into the response and used in
            // every log call of this method.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // The repository is built before the permission check so that even the denied path can
            // call Close on it.
            myRepository = new RemoteRepository(sbpDbContext, loginUserName,repository_name,action);

            // The response carries both data and status, so callers must read DidError rather than
            // rely on the HTTP status.
            ListModelResponse<ftp_remoteViewModel> response = new ListModelResponse<ftp_remoteViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //***************************************************************
                // 權限判斷
                //***************************************************************
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed back unchanged; how the repository treats zero for
                // pageSize or pageNumber is decided inside QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // PredicateBuilder.New(true) starts from an always-true predicate, so with no
                // further conditions the filter matches every row.
                ExpressionStarter<ftp_remoteViewModel> filter = PredicateBuilder.New<ftp_remoteViewModel>(true);

                // A null or empty conn_type_key adds no condition: conn_type_key="" returns all
                // rows, while conn_type_key="A" keeps only rows whose conn_type_key equals "A".
                if (!string.IsNullOrEmpty(conn_type_key))
                {
                    filter = filter.And(p => p.conn_type_key == conn_type_key);
                }      
                // The repository reports failure through its DidError flag rather than by
                // throwing, so the flag must be checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's full match count and PageRows is the size of the
                // returned page; with 25 matches and a page of 10 the message reads "Total of
                // records: 25,current of records:10".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                    response.Message = $"Total of records: {response.TotalRows},current of records:{response.PageRows}";
                else
                    response.Message = $"查詢無資料";
            }
            catch (Exception ex)
            {
                // An exception is turned into text in ErrorMessage. Close is called here, and
                // because DidError is now true the success block below is skipped, so the
                // repository is not closed twice.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = $"查詢失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only the success path arrives here with DidError false. It logs the whole response
            // at Warn level and closes the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary> 讀取單一資料後，以 list 方式列出 </summary>
        [System.Web.Http.HttpGet]
        public async Task<SingleModelResponse<ftp_remoteViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new RemoteRepository(sbpDbContext, loginUserName,repository_name,action);

            SingleModelResponse<ftp_remoteViewModel> response = new SingleModelResponse<ftp_remoteViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The lookup filter is built outside the try block. It matches exec_file_seq to the
            // route id.
            ExpressionStarter<ftp_remoteViewModel> filter = PredicateBuilder.New<ftp_remoteViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                //***************************************************************
                // 權限判斷
                //***************************************************************
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // SingleOrDefaultAsync yields at most one record; when nothing matches, Model
                // stays empty and the request still counts as a success.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing record is not an error here. For id 7, the message becomes "查詢7成功"
                // when GetTotalRows is above zero and "查詢7無資料" otherwise, with DidError false in
                // both cases.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                    response.Message = $"查詢{id}成功";
                else
                    response.Message = $"查詢{id}無資料";
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = $"查詢{id}失敗";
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


        /// <summary> full or parial update    全部更新或部份更新，都用這個 </summary>
        [System.Web.Http.HttpPut]
        public async Task<SingleModelResponse<ftp_remoteViewModel>> UpdateAsync(long id, ftp_remoteViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The raw request body is logged at Info level before any permission check, so denied
            // update attempts are still recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new RemoteRepository(sbpDbContext, loginUserName,repository_name,action);

            SingleModelResponse<ftp_remoteViewModel> response = new SingleModelResponse<ftp_remoteViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites whatever exec_file_seq the body carries, so a PUT to id 5
            // always targets row 5.
            entity.exec_file_seq = id;
            try
            {
                //***************************************************************
                // 權限判斷
                //***************************************************************
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update marks the whole entity for saving. SaveAsync then commits it and is given
                // a text such as "更新5" that the repository uses when it builds Message.
                myRepository.Update(entity);
                await myRepository.SaveAsync($"更新{id}");
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response returns the object that was sent, not a fresh read, so values
                    // the database sets during the save are not reflected here.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = $"更新{id}失敗";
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

        /// <summary> partial edit </summary>
        [System.Web.Http.HttpPatch]
        public async Task<SingleModelResponse<ftp_remoteViewModel>> PatchAsync(long id, System.Web.Http.OData.Delta<ftp_remoteViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta is serialized for the Info log before the record is loaded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new RemoteRepository(sbpDbContext, loginUserName,repository_name,action);

            SingleModelResponse<ftp_remoteViewModel> response = new SingleModelResponse<ftp_remoteViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<ftp_remoteViewModel> filter = PredicateBuilder.New<ftp_remoteViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            ftp_remoteViewModel e = null;
            try
            {
                //***************************************************************
                // 權限判斷
                //***************************************************************
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The current row is loaded first because Delta.Patch copies only the properties
                // present in the request onto an existing object. Fields the client omits keep
                // their stored values.
                e = await myRepository.SingleOrDefaultAsync(filter);
                if (e != null)
                {
                    // Patch writes into the tracked object that came from the shared context.
                    // Update and SaveAsync then persist the merged result.
                    entity.Patch(e);
                    myRepository.Update(e);
                    await myRepository.SaveAsync($"更新{id}");
                }
                else
                {
                    // For PATCH a missing row is marked as a repository error, so it follows the
                    // failure branch below. DeleteAsync treats a missing row as a success instead.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving, so the response shows the stored state
                    // after the patch.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter); //either entity 或者 e都可，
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = $"更新{id}失敗";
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

        /// <summary> create </summary>
        [System.Web.Http.HttpPost]
        public async Task<SingleModelResponse<ftp_remoteViewModel>> InsertAsync(ftp_remoteViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new RemoteRepository(sbpDbContext, loginUserName,repository_name,action);

            SingleModelResponse<ftp_remoteViewModel> response = new SingleModelResponse<ftp_remoteViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //***************************************************************
                // 權限判斷
                //***************************************************************
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is turned into the repository error "查無資料來源資料" instead of being
                // passed to Insert.
                if (entity != null)
                {
                    myRepository.Insert(entity);
                    // The save message is built from the exec_file_seq that the body carried
                    // before the save.
                    await myRepository.SaveAsync($"新增{entity.exec_file_seq}");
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
                    // The response echoes the inserted object as passed in.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = $"新增失敗";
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

        /// <summary> destroy </summary>
        [System.Web.Http.HttpDelete]
        public async Task<SingleModelResponse<ftp_remoteViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new RemoteRepository(sbpDbContext, loginUserName,repository_name,action);

            SingleModelResponse<ftp_remoteViewModel> response = new SingleModelResponse<ftp_remoteViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<ftp_remoteViewModel> filter = PredicateBuilder.New<ftp_remoteViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                //***************************************************************
                // 權限判斷
                //***************************************************************
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = $"無權限執行";
                    response.Message = $"執行失敗";
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The record is loaded first because the repository's DeleteAsync takes the entity
                // itself, not the id.
                ftp_remoteViewModel entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync($"刪除{id}");
                }
                else
                {
                    // Deleting an id that does not exist is reported as a success with message
                    // "查無資料" and an empty Model, so repeating a delete is not an error.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // Unlike the other actions, the success path copies the repository's
                    // ErrorMessage instead of clearing it to an empty string.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success the response returns the deleted record, so the caller can see
                    // what was removed.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = $"刪除{id}失敗";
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

        /// <summary> 取得 insert_sql 的 string </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/Remote/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long id)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new RemoteRepository(sbpDbContext, loginUserName,repository_name,action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //***************************************************************
            // 權限判斷
            //***************************************************************
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = $"無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Model is the SQL string the repository builds for the record with this id; the query
            // string binds it as ?id=.
            response.Model = await myRepository.Get_insert_sqlAsync(id);
            // Failure is again signalled only through the repository flag, and the method returns
            // right after closing.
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

            // Only the success path reaches this point, since failures returned above. It logs at
            // Warn level and closes the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary> 取得 updats_sql 的 string </summary>
        [System.Web.Http.HttpGet]
        [System.Web.Http.Route("api/Remote/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            // The parameter is named exec_file_seq, so the query string must use ?exec_file_seq=5
            // here, while get_insert_sql expects ?id=5.
            myRepository = new RemoteRepository(sbpDbContext, loginUserName,repository_name,action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //***************************************************************
            // 權限判斷
            //***************************************************************
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = $"無權限執行";
                response.Message = $"執行失敗";
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // Model receives the update SQL text the repository builds for that exec_file_seq, and
            // Message comes from the repository on success.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq);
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

            // Only the success path reaches here, because the error branch above already returned
            // after closing the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        #endregion



    }
}
