/*
 * Serves HTTP list, single-read, update, patch, insert and delete actions over sql_allViewModel
 * records, each going through a SqlAllRepository built on the controller's one CommSBPEntities
 * context. Every action follows the same path: build the repository and a response tagged with the
 * controller and action names, check batch rights (CanBatch for reads, CanEditBatch for writes),
 * call the repository, then copy its DidError, ErrorMessage and Message into the response.
 * Denials, repository errors and caught exceptions are logged at Error level with the serialized
 * response, and successful responses at Warn level. On each exit path the repository is closed
 * once.
 */
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Linq.Expressions;
using System.Web.Http.OData;
using LandeTo.Responses;
using SBPUTIL;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LinqKit;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated for every action; the finer batch rights are checked inside
    /// each action through Auth.
    /// </summary>
    [Authorize]
    public class SqlAllController : TableSetController
    {
        /// <summary>
        /// Replaced at the start of every action and closed by that action's own exit path.
        /// </summary>
        private SqlAllRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this controller
        /// builds, so those repositories share one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the
        /// repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed as the name argument of every SqlAllRepository this controller creates.
        /// </summary>
        private string repository_name = "SqlAll";
        
        #region readme
        /// <summary>
        /// Copied into each response's Controller field and into every log call; the leading space
        /// is part of the value.
        /// </summary>
        private string Controller = " SqlAll";
        public SqlAllController()
        {
            // The context exists before any action runs, because each action needs it to build its
            // repository.
            drarovioDbContext = new CommSBPEntities();
        }
        #endregion readme

        /// <summary>
        /// 查詢
        /// </summary>
        /// <param name="pexec_group"></param>
        /// <param name="keyword"></param>
        /// <param name="pageSize"></param>
        /// <param name="pageNumber"></param>
        /// <param name="order_type"></param>
        /// <returns></returns>
        [HttpGet]
        public async Task<ListModelResponse<sql_allViewModel>> GetListsAsync(string pexec_group = "", string keyword = "",
            int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            // Built before the try block because the catch calls Close on it.
            myRepository = new SqlAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            #region response
            var response = new ListModelResponse<sql_allViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            #endregion response

            try
            {
                #region 權限
                // A denied caller gets an error response with no Model and no paging values, and
                // the repository is closed before the early return.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // The requested paging values are echoed back unchanged, including the defaults of
                // 0.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;


                #region 查詢條件
                //此行不過濾任何條件，為每個條件要先預設為true而非false。
                //如果預設值為false，查詢時會在where補上「false」而查不到資料。
                var filter = PredicateBuilder.New<sql_allViewModel>(true);	//主要where參數
                // exec_group must match exactly; an empty pexec_group adds no condition.
                if (!string.IsNullOrEmpty(pexec_group))
                {
                    filter = filter.And(p => p.exec_group == pexec_group);
                }
                string schemaname = "";
                string tablename = "";
                var filter2 = PredicateBuilder.New<sql_allViewModel>(true);	//like參數
                if (!string.IsNullOrEmpty(keyword))
                {
                    // A keyword with exactly one dot is read as schema.table: "dbo.orders" gives
                    // schemaname "dbo" and tablename "orders". Any other dot count leaves both
                    // empty, so "a.b.c" or "orders" falls through to the broad search below.
                    var tmps = keyword.Split(new char[] { '.' });
                    if (tmps.Length == 2)
                    {
                        schemaname = tmps[0];
                        tablename = tmps[1];
                    }

                    // The schema part must equal either the target schemaname or the source
                    // src_schema.
                    if (!string.IsNullOrEmpty(schemaname))
                    {
                        filter = filter.And(p => p.schemaname == schemaname
                        || p.src_schema == schemaname
                        );
                    }
                    // The table part is a substring match on tablename but an exact match on
                    // src_tablename. For "dbo." only the schema condition above is added, since
                    // tablename is empty.
                    if (!string.IsNullOrEmpty(tablename))
                    {
                        filter = filter.And(p => p.tablename.Contains(tablename)
                        || p.src_tablename == tablename
                        );
                    }
                    // Runs whenever no schema was parsed, including ".orders", where the table
                    // condition above is also kept and the whole keyword ".orders" is searched
                    // here as well.
                    if (string.IsNullOrEmpty(schemaname))
                    {
                        filter2 = filter2.Or(p => p.src_schema == keyword);
                        filter2 = filter2.Or(p => p.src_tablename.Contains(keyword));
                        filter2 = filter2.Or(p => p.schemaname == keyword);
                        filter2 = filter2.Or(p => p.tablename.Contains(keyword));
                        filter2 = filter2.Or(p => p.for_lastdata_sql_statement.Contains(keyword));
                        filter2 = filter2.Or(p => p.for_data_sql_statement.Contains(keyword));
                        filter2 = filter2.Or(p => p.sql_statement.Contains(keyword));
                        filter2 = filter2.Or(p => p.exec_group.Contains(keyword));
                        filter2 = filter2.Or(p => p.memo.Contains(keyword));
                        // filter2 holds the alternatives as one OR group, so a row matches the
                        // broad search when any of the nine fields matches, and that group as a
                        // whole is ANDed with the exec_group condition.
                        filter = filter.And(filter2);
                    }
                }
                #endregion  //查詢條件

                // The combined predicate, paging values and order_type are passed straight to the
                // repository, which does the paging and sorting.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // The repository reports failures through its DidError flag, not by throwing, so
                // the flag is checked after each call.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows is the repository's count for the query, while PageRows counts only
                // the rows returned in Model.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // With 45 matching rows and 10 returned, the message reads "Total of records:
                // 45,current of records:10"; a total of 0 gives the no-data message instead.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}",
                        response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // Any exception inside the try ends up here; DidError is set, so the success block
                // below is skipped and Close runs only once.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only a successful response reaches this block, which logs it at Warn level and
            // closes the repository.
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 單筆查詢
        /// </summary>
        /// <param name="id">索引碼 pk</param>
        /// <returns></returns>
        [HttpGet]
        public async Task<SingleModelResponse<sql_allViewModel>> GetAsync(long id)
        {
            var action = "GetAsync";
            loginUserName = this.GetLoginUserName();
            // The repository is created before the try block so the permission check and the catch
            // can close it.
            myRepository = new SqlAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            #region response
            var response = new SingleModelResponse<sql_allViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            #endregion response

            // The key filter is built outside the try; it matches the single row whose
            // exec_table_seq equals id.
            var filter = PredicateBuilder.New<sql_allViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            try
            {
                #region 權限
                // Reads need CanBatch; editing actions below need CanEditBatch instead.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion
                // Model is null when no row matches; that is not treated as an error.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Success fields are set explicitly so an empty ErrorMessage is returned instead
                // of whatever the response started with.
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the repository's row count, not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", id);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", id);
                }

            }
            catch (Exception ex)
            {
                // Exceptions from the lookup are reported as a failed query, and the repository is
                // closed here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                // A found or not-found result both count as success and are logged at Warn level.
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 異動
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPut]
        public async Task<SingleModelResponse<sql_allViewModel>> UpdateAsync(
          long id,
          sql_allViewModel entity)
        {
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The request body is logged before the permission check, so bodies from denied
            // callers are logged too.
            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SqlAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            #region response
            var response = new SingleModelResponse<sql_allViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            #endregion response

            // The id from the route overrides any key in the body, so the update always targets
            // the row named in the URL.
            entity.exec_table_seq = id;
            try
            {
                #region 權限
                // Update, patch, insert and delete all require CanEditBatch.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion
                // Update marks the whole entity for saving; SaveAsync writes it and records the
                // given message in the repository.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                // On success Model is the entity as sent, not a re-read copy of the stored row,
                // and ErrorMessage is copied from the repository even here.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    response.Model = entity;
                }
                else
                {
                    // There is no return here; because DidError is set, the success block below is
                    // skipped and Close is not called twice.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // The failure message carries the id, for example "更新42失敗" for id 42.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                // Successful updates are logged at Warn level with the serialized response,
                // including the entity.
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Partial update: loads the row by id, applies only the properties present in the request,
        /// saves it, and returns the row as re-read after saving. A missing row is reported as an
        /// error.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<sql_allViewModel>> PatchAsync(
          long id,
          Delta<sql_allViewModel> entity)
        {
            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta wrapper is serialized before the permission check, so every attempt is
            // logged.
            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SqlAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            #region response
            var response = new SingleModelResponse<sql_allViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            #endregion response

            #region filter
            // The same filter serves both the initial load and the re-read after saving.
            var filter = PredicateBuilder.New<sql_allViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            #endregion

            // Declared outside the try so the loaded row stays in scope across the branches below.
            sql_allViewModel x = null;
            try
            {
                #region 權限
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

              // The row is loaded first so the Delta has a tracked object to copy its changes
              // onto.
              x = await myRepository.SingleOrDefaultAsync(filter);
              if (x != null)
              {
                  // Delta.Patch copies only the properties that were set in the request, so
                  // properties left out of the body keep their stored values.
                  entity.Patch(x);
                  myRepository.Update(x);
                  await myRepository.SaveAsync(string.Format("更新{0}", id));
              }
              else
              {
                  // A missing row is marked as an error on the repository itself, so it takes the
                  // same error branch below as a failed save.
                  myRepository.DidError = true;
                  myRepository.ErrorMessage = "查無資料異常";
              } 

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is read again after saving, so it shows the stored state rather than
                    // the patched object in memory.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    // Not-found and save failures both end here and close the repository.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // The failure message does not include the id, unlike UpdateAsync.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// 新增
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<SingleModelResponse<sql_allViewModel>> InsertAsync(sql_allViewModel entity)
        {
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // A null body is serialized and logged as well, before the null check below.
            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new SqlAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            #region response
            var response = new SingleModelResponse<sql_allViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            #endregion response

            try
            {
                #region 權限
                // Insert needs CanEditBatch; a denied caller gets an error response and the
                // repository is closed.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion

                // The body is null when the request carries no usable payload; that case is
                // handled below rather than passed to the repository.
                if(entity != null){
                    await myRepository.InsertAsync(entity);
                    // The save message is formatted after InsertAsync, so it carries whatever
                    // exec_table_seq the entity holds at that point.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_table_seq));
                }
                else{
                    // A null body is marked as a repository error so it follows the normal error
                    // branch and its logging.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is the same entity object that was inserted.
                    response.Model = entity;
                 
                }
                else
                {
                    // Both a null body and a failed insert or save end here, are logged at Error
                    // level, and close the repository.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the insert or save are reported as a failed insert.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                // Successful inserts are logged at Warn level.
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 刪除
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<sql_allViewModel>> DeleteAsync(long id)
        {
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            // Created before the try so every exit path can close it.
            myRepository = new SqlAllRepository(drarovioDbContext, loginUserName, repository_name, action);

            #region response
            var response = new SingleModelResponse<sql_allViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            #endregion response

            #region filter
            // Deletion targets the single row whose exec_table_seq equals id.
            var filter = PredicateBuilder.New<sql_allViewModel>(true);
            filter = filter.And(p => p.exec_table_seq == id);
            #endregion
            try
            {
                #region 權限
                // Delete needs CanEditBatch; a denied caller gets an error response and the
                // repository is closed.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                #endregion
                // The row is loaded first so the repository can delete that loaded entity.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if(entity != null){
                    await myRepository.DeleteAsync(entity);
                    // DeleteAsync only marks the row; SaveAsync commits the deletion and records
                    // the message.
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else{
                    // Deleting an id that does not exist counts as success: DidError stays false
                    // and the message reports no data.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the deleted row as it was loaded, or null when the id was not
                    // found.
                    response.Model = entity;
                }
                else
                {
                    // Only a failed delete or save reaches this branch, because the not-found case
                    // clears DidError.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the lookup, delete or save are reported as a failed delete.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                // Both real deletions and not-found results are logged here at Warn level.
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

    }
}
