/*
 * Serves a Web API whose actions list, fetch, update, patch, insert and delete fordViewModel
 * records through FordRepository, and wraps each result in a response object holding error flags,
 * messages and paging data. Each action reads the login user, builds a new repository over the
 * controller's shared database context, and checks a batch permission first. Users for whom
 * Auth.IsOwner() is true are limited by an extra predicate to rows whose creator is their login
 * name. Every exit path calls myRepository.Close() once. Failures are logged at Error level and
 * successes at Warn level, and request bodies are logged at Info level before any work.
 */
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Web.Http;
using System.Web.Http.OData;
using System.Threading.Tasks;
using LinqKit;

namespace LandeTo.Controllers
{
    [Authorize]
    public class FordController : TableSetController
    {
        /// <summary>
        /// Reassigned at the start of every action, so it always belongs to the request being
        /// handled; the catch blocks and the final success block rely on it being set before the
        /// try.
        /// </summary>
        private FordRepository myRepository;
        /// <summary>
        /// One context per controller instance; every repository this controller creates is built
        /// over this same context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName() at the start of each action and captured by the creator
        /// filters, so owner filtering uses the current request's user.
        /// </summary>
        private string loginUserName;
        private string repository_name = "Ford";
        private String Controller = "Ford";

        /// <summary>
        /// The context is created here rather than in each action, so each repository in an action
        /// reuses this one context.
        /// </summary>
        public FordController() : base()
        {
            sbpDbContext = new CommSBPEntities();
        }


        //取得全部清單
        [HttpGet]
        public async Task<ListModelResponse<fordViewModel>> GetListsAsync(string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            String action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FordRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<fordViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Paging values are echoed back unchanged; how 0 is treated for size or number is
                // left to QueryAsync.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // A starter created with true matches every row while no condition has been added,
                // so an empty keyword with a non-owner user returns all rows.
                ExpressionStarter<fordViewModel> filter = PredicateBuilder.New<fordViewModel>(true);
                String schemaname = "";
                String tablename = "";
                // Holds the free-text OR search and is combined into filter only when the keyword
                // has no schema part.
                ExpressionStarter<fordViewModel> filter2 = PredicateBuilder.New<fordViewModel>(true);

                // Owner users only see rows they created; this condition is ANDed with any keyword
                // conditions below.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => (p.creator == loginUserName));
                }

                if (!String.IsNullOrEmpty(keyword))
                {
                    // A keyword of the form schema.table is split on the dot. For example
                    // "dbo.Orders" gives schemaname "dbo" and tablename "Orders". "Orders" or
                    // "a.b.c" give a part count other than 2, so both names stay empty.
                    String[] parts = keyword.Split('.');

                    if (parts.Length == 2)
                    {
                        schemaname = parts[0];
                        tablename = parts[1];
                    }


                    // The schema must match exactly, either on the target schema or on the source
                    // schema.
                    if (!String.IsNullOrEmpty(schemaname))
                    {
                        filter = filter.And(p => (p.schemaname == schemaname) || (p.src_schema == schemaname));


                    }

                    // The target table name is matched by substring, but the source table name
                    // must match exactly. With "dbo.Orders", a row whose tablename is "OrdersHist"
                    // still passes this condition.
                    if (!String.IsNullOrEmpty(tablename))
                    {
                        filter = filter.And(p => (p.tablename.Contains(tablename)) || (p.src_tablename == tablename));

                    }

                    // Runs whenever no schema was extracted, including keywords like "Orders",
                    // "a.b.c" or ".x". For ".x" the tablename condition on "x" above is also
                    // added, so both apply. Each field is checked against the whole keyword text.
                    if (String.IsNullOrEmpty(schemaname))
                    {
                        // On an unstarted LinqKit starter the first Or replaces the default true
                        // instead of OR-ing with it, so the search is not made always true.
                        filter2 = filter2.Or(p => (p.src_schema == keyword));
                        filter2 = filter2.Or(p => (p.src_tablename.Contains(keyword)));
                        filter2 = filter2.Or(p => (p.schemaname == keyword));
                        filter2 = filter2.Or(p => (p.tablename.Contains(keyword)));
                        filter2 = filter2.Or(p => (p.sp_name.Contains(keyword)));
                        filter2 = filter2.Or(p => (p.sql_statement.Contains(keyword)));
                        filter2 = filter2.Or(p => (p.exec_group.Contains(keyword)));
                        filter2 = filter2.Or(p => (p.memo.Contains(keyword)));
                        // The OR group is ANDed as one unit, so the owner condition still applies
                        // to every matching row.
                        filter = filter.And(filter2);
                    }


                }


                // The repository runs the composed predicate with paging and the order flag.
                // Errors inside it come back through DidError rather than as exceptions, which is
                // why the flag is checked next.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows is the repository's count for the query, while PageRows counts only
                // the rows returned on this page. For example, 45 matches with a page size of 20
                // would give 45 and 20.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // A response without an error has not closed the repository yet, because the error
            // branches close it themselves. This block logs the success and closes it once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        //取得單筆
        [HttpGet]
        public async Task<SingleModelResponse<fordViewModel>> GetAsync(Int64 id)
        {
            String action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FordRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<fordViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The lookup is by exec_table_seq. For owner users, the creator condition added below
            // must also hold, so another user's id looks the same as a missing id.
            ExpressionStarter<fordViewModel> filter = PredicateBuilder.New<fordViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (Auth.IsOwner())
                {
                    filter = filter.And(p => (p.creator == loginUserName));
                }

                // A missing row leaves Model null without setting DidError, so "not found" reaches
                // the caller as a success with a different message.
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
                // The message branch depends on the repository's row count, not on whether Model
                // is null.
                if (myRepository.GetTotalRows() > 0)
                { response.Message = String.Format("查詢{0}成功", id); }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", id);
                }

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");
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


        //修改
        [HttpPut]
        public async Task<SingleModelResponse<fordViewModel>> UpdateAsync(Int64 id, fordViewModel entity)
        {
            String action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // Logs the incoming body before permission checks, so rejected requests are also
            // recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FordRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<fordViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The id from the route overwrites any id in the body, so the update targets the id
            // the caller addressed.
            entity.exec_table_seq = id;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Stays true for users who are not owners, so they reach Update without a prior
                // lookup. Only owner users have their id and creator checked first.
                bool recordFound = true;
                if (Auth.IsOwner())
                {
                    ExpressionStarter<fordViewModel> ownerFilter = PredicateBuilder.New<fordViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_table_seq == id);
                    ownerFilter = ownerFilter.And(p => (p.creator == loginUserName));
                    recordFound = (await myRepository.SingleOrDefaultAsync(ownerFilter)) != null;
                }

                // For owner users this is false when the id does not exist or was created by
                // someone else, and the two cases produce the same error.
                if (recordFound)
                {
                    // The whole entity passed by the caller is handed to the repository. The
                    // response echoes this same object, not a re-read of the stored row.
                    myRepository.Update(entity);

                    await myRepository.SaveAsync(String.Format("更新{0}", id));
                }
                else
                {
                    // Sets the repository's own error flag so the shared branch below builds the
                    // error response the same way as a failed save.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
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
                response.Message = String.Format("更新{0}失敗", id);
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


        //部分欄位修改
        [HttpPatch]
        public async Task<SingleModelResponse<fordViewModel>> PatchAsync(Int64 id, Delta<fordViewModel> entity)
        {
            String action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // Serializes the Delta wrapper, so what appears in the log depends on how Json.NET
            // serializes that type.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FordRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<fordViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Built before the try and reused twice: once to load the row to patch and once to
            // re-read it after saving.
            ExpressionStarter<fordViewModel> filter = PredicateBuilder.New<fordViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);

            fordViewModel fordRec = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (Auth.IsOwner())
                {
                    filter = filter.And(p => (p.creator == loginUserName));
                }

                // Patching requires an existing row. Unlike UpdateAsync, the lookup runs for every
                // user, and owner users also have the creator condition applied.
                fordRec = await myRepository.SingleOrDefaultAsync(filter);

                if (fordRec != null)
                {
                    // Delta.Patch copies only the properties the caller sent onto the loaded row,
                    // so fields left out of the request keep their stored values.
                    entity.Patch(fordRec);
                    myRepository.Update(fordRec);
                    await myRepository.SaveAsync(String.Format("更新{0}", id));

                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again with the same filter, so the response shows the state
                    // after the save rather than the patched object in memory.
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
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("更新失敗");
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


        //新增
        [HttpPost]
        public async Task<SingleModelResponse<fordViewModel>> InsertAsync(fordViewModel entity)
        {
            String action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FordRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<fordViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is turned into a repository error instead of reaching InsertAsync,
                // and then follows the same error branch as a failed save.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The id in the save message is read before SaveAsync runs, so it shows
                    // whatever value the entity has at that point.
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_table_seq));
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
                    // Returns the same object that was passed to InsertAsync, so any values the
                    // repository writes back to it appear here.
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
                response.Message = String.Format("新增失敗");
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


        //刪除
        [HttpDelete]

        public async Task<SingleModelResponse<fordViewModel>> DeleteAsync(Int64 id)
        {
            String action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FordRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<fordViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<fordViewModel> filter = PredicateBuilder.New<fordViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                if (Auth.IsOwner())
                {
                    filter = filter.And(p => (p.creator == loginUserName));
                }

                // Deletion requires a matching row. For owner users, another user's row is treated
                // the same as a missing one.
                var fordRec = await myRepository.SingleOrDefaultAsync(filter);
                if (fordRec != null)
                {
                    await myRepository.DeleteAsync(fordRec);
                    await myRepository.SaveAsync(String.Format("刪除{0}", id));
                }
                else
                {
                    // A missing row is not an error here: the request succeeds with the message
                    // "查無資料" and a null Model. Repeating a delete for an id that is already gone
                    // therefore also returns success.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Returns the row as it was loaded before deletion, or null when nothing
                    // matched.
                    response.Model = fordRec;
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
                response.Message = String.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Same closing rule as the other actions: error paths have already logged and closed,
            // so only successful deletes and not-found results reach this block.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


    }
}
