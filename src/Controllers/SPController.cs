/*
 * Serves list, get, update, patch, insert and delete actions over spViewModel records, and every
 * action follows the same steps: read the login name, build a new SPRepository on the shared
 * context, fill a response with the controller and action names, check permission through Auth,
 * run the repository call, then copy the repository's DidError, ErrorMessage and Message into the
 * response. Reads need Auth.CanBatch and writes need Auth.CanEditBatch. When Auth.IsOwner is true,
 * every lookup is narrowed to rows whose creator equals the login name. Failures are logged at
 * Error with the serialized response and successes at Warn. Each handled outcome inside the try or
 * catch closes myRepository once, either where the failure happens or in the final success check.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using System.Threading.Tasks;
using LandeTo.Responses;
using SBPUTIL;
using Newtonsoft.Json;
using System.Web.Http.OData;
using LinqKit;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Only authenticated callers reach these actions; the finer permission and ownership checks
    /// happen inside each action through Auth.
    /// </summary>
    [Authorize]
    public class SPController : TableSetController
    {
        /// <summary>
        /// Reassigned at the start of every action; its DidError, ErrorMessage and Message are read
        /// back after each call, so they always describe the current action's repository.
        /// </summary>
        private SPRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every SPRepository this instance builds,
        /// so all actions on one controller share this context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action and captured by the owner filters,
        /// which compare creator against it.
        /// </summary>
        private string loginUserName;
        private string repository_name = "SP";
        /// <summary>
        /// Written to response.Controller and used as the controller label in every WriteNLog call.
        /// </summary>
        private string Controller = " SP";
        /// <summary>
        /// 建構子
        /// </summary>
        public SPController() : base()
        {
            sbpDbContext = new CommSBPEntities();
        }
        // GET api/?
        /// <summary>
        /// 依輸入條件查詢符合標準的物件"
        /// </summary>
        /// <param name="keyword">關鍵字</param>
        /// <param name="pageSize">每頁筆數</param>
        /// <param name="pageNumber">頁數</param>
        /// <param name="order_type">排序方式</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<spViewModel>> GetListsAsync(string keyword = "", int pageSize = 0,int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SPRepository(sbpDbContext, loginUserName, repository_name, action);
            ListModelResponse<spViewModel> response = new ListModelResponse<spViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // Listing needs batch read permission; a refused caller gets DidError with a
                // no-permission message, and no query runs.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                string schemaname = "";
                string tablename = "";
                // Paging values are echoed back as given and passed on to QueryAsync; what a value
                // of 0 means is left to the repository.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Starting at true means an empty predicate matches every row; LinqKit's starter
                // drops that default when the first clause is added, so each And below only
                // narrows the result.
                var expr = PredicateBuilder.New<spViewModel>(true);

                // Owners see only rows they created; this clause is joined by And to every keyword
                // clause below.
                if (Auth.IsOwner())
                {
                    expr = expr.And(p => p.creator == loginUserName);
                }
                // Kept separate so the free-text clauses, joined to each other by Or, can be added
                // into expr as one grouped condition.
                var filterLike = PredicateBuilder.New<spViewModel>(true);

                if (!string.IsNullOrEmpty(keyword))
                {
                    // A keyword with exactly one dot is read as schema.table: "dbo.Orders" gives
                    // schemaname "dbo" and tablename "Orders". Any other number of parts leaves
                    // both empty, so "Orders" or "a.b.c" falls through to the free-text search on
                    // the whole keyword.
                    string[] aryKeyword = keyword.Split('.');
                    if (aryKeyword.Length == 2)
                    {
                        schemaname = aryKeyword[0];
                        tablename = aryKeyword[1];
                    }
                    if (! string.IsNullOrEmpty(schemaname))
                    {
                        // The schema must equal either the target schema or the source schema.
                        expr = expr.And(p => p.schemaname == schemaname || p.src_schema == schemaname);
                    }
                    if (! string.IsNullOrEmpty(tablename))
                    {
                        // The table name matches as a substring of the target table but must match
                        // the source table exactly, so "dbo.Ord" finds tablename "Orders" but not
                        // src_tablename "Orders".
                        expr = expr.And(p => p.tablename.Contains(tablename) || p.src_tablename == tablename);
                    }                    

                    // Runs whenever no schema was parsed, including ".Orders", which splits into
                    // an empty schema and the table "Orders". In that case the table clause above
                    // and this search on the full string ".Orders" must both match.
                    if (string.IsNullOrEmpty(schemaname))
                    {
                        // Each field is tested with equality or Contains as written; a hit on any
                        // one of them satisfies the group.
                        filterLike = filterLike.Or(p => p.src_schema == keyword);
                        filterLike = filterLike.Or(p => p.src_tablename.Contains(keyword));
                        filterLike = filterLike.Or(p => p.schemaname == keyword);
                        filterLike = filterLike.Or(p => p.tablename.Contains(keyword));
                        filterLike = filterLike.Or(p => p.sp_name == keyword);
                        filterLike = filterLike.Or(p => p.sp_parameter.Contains(keyword));
                        filterLike = filterLike.Or(p => p.exec_group.Contains(keyword));
                        expr = expr.And(filterLike);
                    }

                }
                // The result is used only after the repository's DidError flag is checked below.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, expr, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository's count and PageRows from counting the
                // returned Model, so the two differ when a page holds only part of the matches.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // A count of zero or less selects the no-data message; otherwise the message
                // reports both counts.
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format("查詢無資料");
                }
                else
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                                response.TotalRows, response.PageRows);
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes an error response carrying the text from
                // util.GetException. The repository is closed here because the success check below
                // skips errored responses.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Every error path above has already closed the repository, so only successful
            // responses are logged at Warn and closed here, and Close never runs twice.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        // GET api/?
        /// <summary>
        /// 依提供的物件序號查詢符合的單一物件
        /// </summary>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<spViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SPRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<spViewModel> response = new SingleModelResponse<spViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Built before the permission check; it selects by exec_table_seq and, for owners, by
            // creator as well, so an owner asking for another user's row gets the same result as
            // for a missing id.
            var filter =PredicateBuilder.New<spViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                // Reading one record needs the same batch read permission as listing.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A missing row is not an error: DidError stays false and only the message
                // changes.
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
                response.DidError = false;
                response.ErrorMessage = "";
                // The found or not-found message follows the row count the repository reports
                // after the lookup, not whether Model is null.
                if (myRepository.GetTotalRows() <= 0)
                {
                    response.Message = string.Format($"查詢{id}無資料");
                }
                else
                {
                    response.Message = string.Format($"查詢{id}成功");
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

        /// <summary>
        /// 更新物件
        /// </summary>
        /// <param name="id">欲更新的物件的序號</param>
        /// <param name="entity">包含更新值的物件</param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<spViewModel>> UpdateAsync(long id, spViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info before any check, so refused and failed
            // updates still leave the payload in the log.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SPRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<spViewModel> response = new SingleModelResponse<spViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overrides any exec_table_seq in the body, so the update always targets
            // id.
            entity.exec_table_seq = id;
            try
            {
                // Write actions need edit permission, not the read permission that the GET actions
                // check.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // For owners, the target row is first loaded by both id and creator, and the
                // update is refused if nothing matches. Callers who are not owners skip this
                // lookup.
                if (Auth.IsOwner())
                {
                    var ownFilter = PredicateBuilder.New<spViewModel>(true);
                    ownFilter = ownFilter.And(p => p.exec_table_seq == id && p.creator == loginUserName);
                    var current = await myRepository.SingleOrDefaultAsync(ownFilter);
                    if (current == null)
                    {
                        response.DidError = true;
                        // Uses the repository's own error text when the lookup failed; otherwise
                        // reports the row as not found.
                        response.ErrorMessage = myRepository.DidError ? myRepository.ErrorMessage : "查無資料異常";
                        response.Message = string.Format($"更新{id}失敗");
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                // The whole submitted entity goes to Update, whereas PatchAsync loads the stored
                // row first. SaveAsync gets a message naming the id, and its outcome is read from
                // DidError below.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format($"更新{id}"));
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity, with id applied, instead of
                    // re-reading the stored row.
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
                response.Message = string.Format($"更新{id}失敗");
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
        /// 部分更新物件
        /// </summary>
        /// <param name="id">欲更新的物件的序號</param>
        /// <param name="entity">包含欲更新欄位的物件</param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<spViewModel>> PatchAsync(long id, Delta<spViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta payload is logged at Info before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SPRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<spViewModel> response = new SingleModelResponse<spViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Same id and owner filter as GetAsync; it is used both to load the row before
            // patching and to read it again afterwards.
            var filter = PredicateBuilder.New<spViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            spViewModel model = null;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Delta needs a loaded object to copy its changes onto, so the row must exist and,
                // for owners, belong to the caller.
                model = await myRepository.SingleOrDefaultAsync(filter);
                if (model != null)
                {
                    // Patch copies only the properties set in the request onto the loaded model,
                    // so omitted fields keep their stored values; the patched model is then passed
                    // to Update.
                    entity.Patch(model);
                    myRepository.Update(model);
                    await myRepository.SaveAsync(string.Format($"更新{id}"));
                }
                else
                {
                    // A missing row is flagged on the repository itself, so the shared DidError
                    // branch below turns it into an error response.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // On success the row is read again with the same filter, so the response shows
                    // the saved state rather than the Delta.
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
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
        /// 新增物件
        /// </summary>
        /// <param name="entity">包含新增值的物件</param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<spViewModel>> InsertAsync(spViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The payload is logged at Info before permission is checked.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SPRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<spViewModel> response = new SingleModelResponse<spViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null body skips the insert and is flagged on the repository, which the
                // DidError branch below turns into an error response.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses exec_table_seq as it stands after InsertAsync and
                    // before SaveAsync runs.
                    await myRepository.SaveAsync(string.Format($"新增{entity.exec_table_seq}"));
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
                    // Model is the same object that was passed to InsertAsync, so it carries any
                    // values the repository set on it.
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
        /// <summary>
        /// 刪除物件
        /// </summary>
        /// <param name="id">欲刪除物件的序號</param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<spViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new SPRepository(sbpDbContext, loginUserName, repository_name, action);
            SingleModelResponse<spViewModel> response = new SingleModelResponse<spViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Deletion goes only through this filter, so an owner can delete only rows whose
            // creator is the login name.
            var filter = PredicateBuilder.New<spViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The row is loaded first because DeleteAsync takes the entity rather than the id.
                var model = await myRepository.SingleOrDefaultAsync(filter);
                if (model != null)
                {
                    await myRepository.DeleteAsync(model);
                    await myRepository.SaveAsync(string.Format($"刪除{id}"));
                }
                else
                {
                    // A missing row counts as success with a no-data message, unlike PatchAsync,
                    // where it is an error; the response then has DidError false and a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Returns the record as it was loaded before deletion.
                    response.Model = model;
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
                // Exceptions from the lookup, the delete or the save all end here with a
                // delete-failed message.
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
    }
}
