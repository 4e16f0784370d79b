/*
 * Serves authorized HTTP endpoints that list, read, create, fully or partially update, and delete
 * connection records, plus one that builds a LINE Notify authorization URL. Every action follows
 * the same path. It resolves the login user, builds a fresh ConnHttpRepository over the shared
 * context, and stamps Controller and Action on the response. It then checks Auth.CanLine, runs the
 * repository call, and copies the repository's DidError, ErrorMessage and Message into the
 * response. When Auth.IsLineOwner holds, lookups gain a creator equals login user condition.
 * Failures are logged at Error level and successes at Warn level, each with the serialized
 * response, and the repository is closed on whichever branch ends the request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using LinqKit;
using System.Web.Http.OData;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System.Net.Http.Formatting;
using System.Configuration;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 必須帶入Token才可使用
    /// </summary>
    [Authorize]

    public class ConnLineController : BaseApiController
    {

        /// <summary>
        /// Rebuilt at the start of every action, so its DidError, ErrorMessage and Message describe
        /// only the current call. The response-building code reads those flags after the repository
        /// work.
        /// </summary>
        private ConnHttpRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller builds,
        /// so all actions on one instance share this context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Reassigned from GetLoginUserName at the start of each action. The owner filter lambdas
        /// read this field when the query runs, so it must be set before any predicate is
        /// evaluated.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to the repository constructor together with the user and action name. Controller,
        /// on the next line, is copied into every response and every log call.
        /// </summary>
        private string repository_name = "ConnLine";
        private string Controller = "ConnLine";
        public ConnLineController()
        {
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// (GET)取得Line List
        /// </summary>
        /// <param name="keyword">關鍵字</param>
        /// <param name="pageSize">頁巨大小，use odata 傳入0為不分頁，無資料亦為0</param>
        /// <param name="pageNumber">第幾頁</param>
        /// <param name="order_type">排序(true 遞增 or false 遞減)</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<conn_httpViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name is given to the repository, the response and each log entry, so all
            // three identify the same operation.
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ConnHttpRepository(this.drarovioDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // The permission check runs before any query. A denied caller gets DidError with a
                // fixed message, one Error log entry and a closed repository, with no Model set.
                if (Auth.CanLine()== false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Echoes the paging arguments back unchanged. A pageSize of 0 is handed to
                // QueryAsync as is and means no paging.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                //新增PredicateBuilder，在linqkit

                var predicateAnd = PredicateBuilder.New<conn_httpViewModel>(true);
            // Collects the keyword alternatives separately so they can be ANDed in as one group.
            // LinqKit's starter drops its default true on the first Or, so the group matches
            // keyword hits only rather than every row.
            var predicateOr = PredicateBuilder.New<conn_httpViewModel>(true);
                // The list only ever returns rows whose connection string contains ".line.".
                // GetAsync and the other single-row actions do not apply this condition.
                predicateAnd = predicateAnd.And(p => p.conn_string.Contains(".line."));
                // Owners see only rows they created. Other users who pass CanLine see all matching
                // rows.
                if (Auth.IsLineOwner() == true)
                {
                    predicateAnd = predicateAnd.And(p => p.creator == loginUserName);
                }
                // A keyword adds one group of alternatives. For example, keyword "abc" gives
                // conn_string contains ".line." AND (remote_conn_id, user_name or conn_string
                // contains "abc"). For an owner, creator equals user is also ANDed in. An empty or
                // null keyword adds nothing.
                if (String.IsNullOrEmpty(keyword) == false)
                {
                    predicateOr = predicateOr.Or(p => p.remote_conn_id.Contains(keyword));
                    predicateOr = predicateOr.Or(p => p.user_name.Contains(keyword));
                    predicateOr = predicateOr.Or(p => p.conn_string.Contains(keyword));
               
                    predicateAnd = predicateAnd.And(predicateOr);
                   };
            // Paging and sort direction are applied inside QueryAsync. The repository reports
            // failure through DidError instead of throwing, so the flag is checked before Model is
            // used.
            response.Model =await myRepository.QueryAsync(pageSize, pageNumber, predicateAnd, order_type);
            if (myRepository.DidError == true)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
         
            // TotalRows is the repository's count of all matches, while PageRows counts only the
            // returned page. For example, 25 matches with 10 shown gives "Total of records:
            // 25,current of records:10".
            response.TotalRows = myRepository.GetTotalRows();
            response.PageRows = response.Model.Count();
            // The message is chosen from the repository's total, so an empty page beyond the last
            // one still reports the total when matches exist.
            if (myRepository.GetTotalRows() > 0)
            {
                response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
            }
            else
            {
                response.Message = String.Format("查詢無資料");
            }
        }
            catch (Exception e)
            {
                // An exception anywhere in the try, including inside QueryAsync, lands here.
                // DidError is set, so the success log and Close further down are skipped and the
                // repository is closed here instead.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
    }
            // This shared tail runs only on success. Each error branch has already logged and
            // closed, so on an ordinary path Close is reached once.
            if (response.DidError == false) {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// (GET)取得某筆 Line
        /// </summary>
        /// <param name="id">Line編號</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<conn_httpViewModel>> GetAsync(string id)
        {
      
            var action = "GetAsync";
            loginUserName = GetLoginUserName();

            myRepository = new ConnHttpRepository(this.drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The id filter is built outside the try. The owner check adds the creator condition,
            // so an owner asking for someone else's id gets no row, the same as a missing id.
            var filter = PredicateBuilder.New<conn_httpViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);
            if (Auth.IsLineOwner() == true)
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (Auth.CanLine() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

            // Returns null when nothing matches the filter, and that case is still treated as
            // success below.
            response.Model =await myRepository.SingleOrDefaultAsync(filter);
            if (myRepository.DidError == true)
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
            // The message depends on GetTotalRows, not on whether Model is null. A miss still
            // returns DidError false with "查詢無資料".
            if (myRepository.GetTotalRows() > 0)
            {
                response.Message = String.Format("查詢成功");
            }
            else
            {
                response.Message = String.Format("查詢無資料");
            }
        }
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

        }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }

        /// <summary>
        /// (PUT)更新 Line
        /// </summary>
        /// <param name="id">Line編號</param>
        /// <param name="entity">Data Action</param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<conn_httpViewModel>> UpdateAsync(string id, conn_httpViewModel entity)
        {
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // Write actions log the incoming body at Info level before any permission check, so
            // denied requests are recorded too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnHttpRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any remote_conn_id in the body, so the row updated and the
            // label passed to SaveAsync always come from the URL.
            entity.remote_conn_id = id;
      
            try
            {
                if (Auth.CanLine() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                var filter = PredicateBuilder.New<conn_httpViewModel>(true);
                filter = filter.And(p => p.remote_conn_id == id);
                if (Auth.IsLineOwner() == true)
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }
                // Only owners get an existence check, which fails if the row is missing or belongs
                // to another creator. For other users the update goes straight to LineUpdate, with
                // no lookup first.
                if (Auth.IsLineOwner() == true && await myRepository.SingleOrDefaultAsync(filter) == null)
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                else
                {
                    // Applies the full body as the new state of the row. The save label passed to
                    // SaveAsync is "更新" followed by the id.
                    myRepository.LineUpdate(entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }

            if (myRepository.DidError == false)
            {
                response.DidError = false;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                // Echoes the request body with its id replaced, not a reloaded row. Fields the
                // repository fills in on save are not shown here.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                // The failure message includes the id, unlike the catch blocks of the other write
                // actions.
                response.Message = String.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// (PATCH)更新 Line某些欄位
        /// </summary>
        /// <param name="id">Line編號</param>
        /// <param name="entity">Data Action 物件</param>
        /// <returns>Line</returns>
        [HttpPatch]
        public async Task<SingleModelResponse<conn_httpViewModel>> PatchAsync(string id, Delta<conn_httpViewModel> entity)
        {

            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // Delta is serialized as received, so this log shows the Delta object rather than a
            // plain record.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnHttpRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<conn_httpViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);
            if (Auth.IsLineOwner() == true)
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            // Declared outside the try so the patched row stays in scope across the branches
            // below.
            conn_httpViewModel found_entity = null;
            try
            {
                if (Auth.CanLine() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The current row is loaded first because Delta can only be applied to an existing
                // object. A miss, or an owner asking for another creator's row, takes the else
                // branch.
                found_entity = await myRepository.SingleOrDefaultAsync(filter);
            if (found_entity != null)
            {
                // Patch copies only the properties present in the request onto found_entity and
                // leaves the rest as loaded. For example, a body with only user_name changes just
                // that field before LineUpdate.
                entity.Patch(found_entity);
                    myRepository.LineUpdate(found_entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
            }
            else
            {
                // Unlike DeleteAsync, a missing row is reported here as an error.
                myRepository.DidError = true;
                myRepository.ErrorMessage = "查無資料異常";
            }
            if (myRepository.DidError == false)
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
                // The row is reloaded with the same filter after saving, so the response shows the
                // stored state rather than the Delta.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// (POST) 新增 Line
        /// </summary>
        /// <param name="entity">Line物件</param>
        /// <returns>Line</returns>
        [HttpPost]
        public async Task<SingleModelResponse<conn_httpViewModel>> InsertAsync(conn_httpViewModel entity)
        {
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // For inserts the id in the body is used as given. No route id replaces it, and the
            // save label is built from it.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new ConnHttpRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
      
            try
            {
                if (Auth.CanLine() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A body that fails to bind arrives as null. That case is turned into a repository
                // error so it flows through the same error branch as a failed save.
                if (entity != null)
            {
                    myRepository.LineInsert(entity);
                await myRepository.SaveAsync(string.Format("新增{0}", entity.remote_conn_id));
            }
            else
            {
                myRepository.DidError = true;
                myRepository.ErrorMessage = "查無資料來源資料";
            }
            if (myRepository.DidError == false)
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
                // Returns the posted object itself as Model, with whatever the repository did to
                // it during LineInsert and SaveAsync.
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }


        /// <summary>
        /// (Delete) 刪除Line
        /// </summary>
        /// <param name="id">line id</param>
        /// <returns>Line</returns>
        [HttpDelete]
        public async Task<SingleModelResponse<conn_httpViewModel>> DeleteAsync(string id)
        {
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ConnHttpRepository(this.drarovioDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<conn_httpViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<conn_httpViewModel>(true);
            filter = filter.And(p => p.remote_conn_id == id);
            if (Auth.IsLineOwner() == true)
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            try
            {
                if (Auth.CanLine() == false)
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The same owner-aware filter as GetAsync decides what can be deleted. An owner
                // cannot remove another creator's row.
                conn_httpViewModel found_entity = await myRepository.SingleOrDefaultAsync(filter);

                // The row must be loaded because DeleteAsync takes the entity, not the id.
                if (found_entity != null)
            {
                await myRepository.DeleteAsync(found_entity);
                await myRepository.SaveAsync(string.Format("刪除{0}", id));
            }
            else
            {
                // Deleting a missing row is not an error. The response has DidError false, Message
                // "查無資料" and a null Model.
                myRepository.DidError = false;
                myRepository.Message = "查無資料";
            }
            if (myRepository.DidError == false)
            {
                response.DidError = false;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                // Returns the row as it was loaded before deletion, so the caller can see what was
                // removed.
                response.Model = found_entity;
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
            catch (Exception e)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();

        }
            // The success tail logs at Warn and closes the repository only when no branch above
            // has already done so.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// (GET)取得get line URL
        /// </summary>
        /// <param name="data_action">line目的</param>
        /// <returns>Line urk</returns>
        [Route("api/ConnLine/GetLineUrl")]
        [HttpGet]
        public SingleModelResponse<string> GetLineUrl(string data_action)
        {
            var action = "GetLineUrl";
            loginUserName = GetLoginUserName();
            // The repository is created even though no query runs. Its DidError is read below and
            // it must still be closed.
            myRepository = new ConnHttpRepository(this.drarovioDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;
        
            // The query string is built by plain concatenation. client_id and redirect_uri come
            // from the appSettings keys "line_client_id" and "lien_redirect_url", read as they
            // stand.
            string URL = "https://notify-bot.line.me/oauth/authorize?";
            URL = URL + "response_type=code";
            URL = URL + "&client_id=" + System.Configuration.ConfigurationManager.AppSettings["line_client_id"];
            URL = URL + "&redirect_uri=" + System.Configuration.ConfigurationManager.AppSettings["lien_redirect_url"];
            URL = URL + "&scope=notify";
            // state packs the purpose and the login user, each followed by a comma. For example,
            // data_action "alarm" and user "amy" give "state=alarm,amy,", which the redirect
            // target can split back on commas.
            URL = URL + "&state=" + data_action + "," + loginUserName + ",";

            response.Model = URL;

            // The permission check comes after the URL is assigned to Model, so a denied response
            // still carries the built URL alongside DidError.
            if (Auth.CanLine() == false)
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // No repository call has run since construction, so this reflects only whatever state
            // the constructor left.
            if (myRepository.DidError == true)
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
            // Same success tail as the async actions: a Warn entry with the serialized response,
            // then Close.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
    }
}
