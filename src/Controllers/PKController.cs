/*
 * Serves Web API endpoints for rows identified by a schema name, a table name and a primary-key
 * column, and passes querying, insert, update, patch, delete and SQL-text generation to
 * PKRepository. Every action runs the same sequence: read the login user name, create a new
 * repository on the shared context and tag it with the action's name, check permission through
 * Auth, call the repository, then copy its DidError, ErrorMessage and Message into the response
 * envelope. Read and SQL endpoints check CanBatch and write endpoints check CanEditBatch. Failures
 * come back in the envelope's fields rather than as HTTP error statuses, and writes are stored
 * only once SaveAsync runs.
 */
using System;
using System.Net.Http;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Web.Http;
using LinqKit;
using System.Web.Http.OData;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;

//20171201	add getInsertSQLAsync,getUpdateSQLAsync

namespace LandeTo.Controllers
{
	/// <summary>
	/// Callers must be authenticated before any action runs; each action also makes its own Auth
	/// capability check.
	/// </summary>
	[Authorize]
    public class PKController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so its DidError and Message state only reflect
        /// the action that created it.
        /// </summary>
        PKRepository myRepository;
        /// <summary>
        /// One context per controller instance, passed to every repository the actions create.
        /// </summary>
        CommSBPEntities drarovioDbContext;

        /// <summary>
        /// Filled from GetLoginUserName at the start of each action and passed to the repository
        /// along with the action name.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Repository label passed to each PKRepository constructor alongside the action name.
        /// </summary>
        string repository_name = "PK";

        public PKController()
        {
            // Created eagerly so the first action already has a context to hand to its repository.
            drarovioDbContext = new CommSBPEntities();
        }

        [HttpGet]
        public async Task<ListModelResponse<pkViewModel>> GetListsAsync(string schemaname = "", string tablename = "", string pk_col = "", string check_type = "",
                                                            int pageSize = 0, int pageNumber = 0)
        {
            // The repository is built before the permission check, so the user and action name are
            // set on it even when the request is refused.
            loginUserName = GetLoginUserName();
            myRepository = new PKRepository(drarovioDbContext, loginUserName, repository_name, "GetListsAsync");

            ListModelResponse<pkViewModel> response = new ListModelResponse<pkViewModel>();
            try
            {
                // A refusal returns at once with DidError set, so no query runs and the paging
                // fields stay at their defaults.
                if(Auth.CanBatch()==false){
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;    
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // Starts from an always-true predicate; each non-empty argument ANDs one more
                // condition, so with all four empty every row matches.
                var filter = PredicateBuilder.New<pkViewModel>(true);

                if (!string.IsNullOrEmpty(schemaname))
                {
                    filter = filter.And(p => p.schemaname == schemaname);
                }
                
                if (!string.IsNullOrEmpty(tablename))
                {
					filter = filter.And(p => p.tablename == tablename);
                }

                if (!string.IsNullOrEmpty(pk_col))
                {
					// Substring match, unlike the exact matches on the other columns: pk_col "id"
					// also selects a row whose pk_col is "user_id".
					filter = filter.And(p => p.pk_col.Contains(pk_col));
                }

                if (!string.IsNullOrEmpty(check_type))
                {
                    filter = filter.And(p => p.check_type == check_type);
                }

                // The composed expression tree goes to the repository, so filtering and paging
                // happen in its query rather than in memory.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter);
                // The repository reports problems through its DidError flag instead of throwing,
                // so this check must follow every repository call.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response; 
                }
                // TotalRows is the repository's count for the whole filter; PageRows counts only
                // the rows returned for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // An empty result is not an error: DidError stays false and only the message
                // changes.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows,response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");

            }
            catch (Exception ex)
            {
                response.DidError = true;
                // Any exception, including from the filter or the query, is turned into text and
                // returned in the envelope instead of escaping the action.
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;
        }

        [HttpGet]
        public async Task<SingleModelResponse<pkViewModel>> GetAsync(string schemaname, string tablename, string pk_col)
        {
            loginUserName = GetLoginUserName();
            myRepository = new PKRepository(drarovioDbContext, loginUserName, repository_name, "GetAsync");
            SingleModelResponse<pkViewModel> response = new SingleModelResponse<pkViewModel>();

            // All three key parts are compared by exact equality, so a single row, or none, is
            // expected.
            var filter = PredicateBuilder.New<pkViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.pk_col == pk_col);

            try
            {
                if(Auth.CanBatch()==false){
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;    
                }
                // Model is null when nothing matches; callers tell the cases apart by Message, not
                // by DidError.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                // The success or no-data message depends on the repository's row count after
                // SingleOrDefaultAsync, not on whether Model is null.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢{0}.{1}.{2}成功",schemaname,tablename,pk_col);
                else
                    response.Message = string.Format("查詢{0}.{1}.{2}無資料",schemaname,tablename,pk_col);
                 
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;
        }

        [HttpPut]
        public async Task<SingleModelResponse<pkViewModel>> UpdateAsync(string schemaname, string tablename, string pk_col, [FromBody]pkViewModel entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new PKRepository(drarovioDbContext, loginUserName, repository_name, "UpdateAsync");
			// The key values from the route overwrite any in the body, so the row updated is
			// always the one named in the request. The body is dereferenced here before the try
			// block, so a missing body raises an exception instead of returning an envelope.
			entity.schemaname = schemaname;
			entity.tablename = tablename;
			entity.pk_col = pk_col;
            
            SingleModelResponse<pkViewModel> response = new SingleModelResponse<pkViewModel>();
            try
            {
                if(Auth.CanEditBatch()==false){
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;    
                }
                // Update only stages the change; nothing is stored until SaveAsync, which also
                // receives a description naming the key.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}",schemaname, tablename, pk_col));
                
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                // The returned model is the submitted entity with the route keys applied, not a
                // reload from the store.
                response.Model = entity;
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新{0}.{1}.{2}失敗",schemaname, tablename, pk_col);
            }
            return response;
        }

        [HttpPatch]
        public async Task<SingleModelResponse<pkViewModel>> PatchAsync(string schemaname, string tablename, string pk_col, Delta<pkViewModel> entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new PKRepository(drarovioDbContext, loginUserName, repository_name, "PatchAsync");

            SingleModelResponse<pkViewModel> response = new SingleModelResponse<pkViewModel>();
            // The same key filter serves both to load the row before patching and to reload it
            // afterwards.
            var filter = PredicateBuilder.New<pkViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.pk_col == pk_col);

            pkViewModel updateData = null;

            try
            {
                if(Auth.CanEditBatch()==false){
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;    
                }
                // The row must exist, because Delta can only copy values onto an existing object.
                updateData = await myRepository.SingleOrDefaultAsync(filter);
                if (updateData != null)
                {
                    // Copies onto updateData only the properties present in the request body; all
                    // other properties keep their stored values.
                    entity.Patch(updateData);

                    myRepository.Update(updateData);
                    await myRepository.SaveAsync(string.Format("更新{0}.{1}.{2}", schemaname, tablename, pk_col));
                }
                else
                {
                    // A missing row is marked as an error on the repository so it goes through the
                    // shared DidError branch below.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
                // Reloads the row after saving so the response shows the stored state, not the
                // in-memory patched copy.
                response.Model = await myRepository.SingleOrDefaultAsync(filter);
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("更新失敗");
            }
            return response;
        }

        [HttpPost]
        public async Task<SingleModelResponse<pkViewModel>> InsertAsync([FromBody]pkViewModel entity)
        {
            loginUserName = GetLoginUserName();
            myRepository = new PKRepository(drarovioDbContext, loginUserName, repository_name, "InsertAsync");

            SingleModelResponse<pkViewModel> response = new SingleModelResponse<pkViewModel>();
            try
            {
                if(Auth.CanEditBatch()==false){
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;    
                }
                // A null body is recorded as an error on the repository instead of being
                // dereferenced, so it ends up in the DidError branch.
                if (entity != null)
                {
                    // The key values are copied out before InsertAsync so the save description
                    // names the key as the caller submitted it.
                    var schemaname = entity.schemaname;
                    var tablename = entity.tablename;
                    var pk_col = entity.pk_col;

                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}.{1}.{2}", schemaname, tablename, pk_col));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
                // The response echoes the entity the caller submitted.
                response.Model = entity;
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("新增失敗");
            }
            return response;
        }

        [HttpDelete]
        public async Task<SingleModelResponse<pkViewModel>> DeleteAsync(string schemaname, string tablename, string pk_col)
        {
            loginUserName = GetLoginUserName();
            myRepository = new PKRepository(drarovioDbContext, loginUserName, repository_name, "DeleteAsync");
            SingleModelResponse<pkViewModel> response = new SingleModelResponse<pkViewModel>();

            var filter = PredicateBuilder.New<pkViewModel>(true);
            filter = filter.And(p => p.schemaname == schemaname);
            filter = filter.And(p => p.tablename == tablename);
            filter = filter.And(p => p.pk_col == pk_col);

            try
            {
                if(Auth.CanEditBatch()==false){
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;    
                }
                
                // The row is loaded first so the deleted data can be returned in the response.
                var deleteData = await myRepository.SingleOrDefaultAsync(filter);
                if (deleteData != null)
                {
                    await myRepository.DeleteAsync(deleteData);
                    await myRepository.SaveAsync(string.Format("刪除{0}.{1}.{2}", schemaname, tablename, pk_col));

                }
                else
                {
                    // Deleting a row that does not exist counts as success: DidError stays false,
                    // Model stays null, and only Message reports that no data was found.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                response.DidError = false;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                // On success the response carries the row as it was loaded before deletion.
                response.Model = deleteData;

            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("刪除失敗");
            }
            return response;
        }



        /// <summary>
        /// 參考search_pk_column 取得 tb_pk 的Insert SQL
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="pk_col"></param>
        /// <returns></returns>
        [HttpGet, Route("api/tb_pk/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string schemaname, string tablename, string pk_col)
        {
            loginUserName = GetLoginUserName();
            myRepository = new PKRepository(drarovioDbContext, loginUserName, repository_name, "getInsertSQLAsync");
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            // Unlike the CRUD actions, this one has no try block, so an exception from the
            // permission check or the repository propagates out of the action.
            if(Auth.CanBatch()==false){
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;    
            }
            // The SQL text is built entirely by the repository; this action only passes the three
            // key parts through and returns the string as Model.
            response.Model = await myRepository.Get_insert_sqlAsync(schemaname,tablename,pk_col);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
            }
            else
            {
                // On success ErrorMessage is cleared and the repository's Message is passed
                // through.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            return response;
        }

        /// <summary>
        /// 參考search_pk_column 取得 tb_pk 的Update SQL
        /// </summary>
        /// <param name="schemaname"></param>
        /// <param name="tablename"></param>
        /// <param name="pk_col"></param>
        /// <returns></returns>
        [HttpGet, Route("api/tb_pk/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string schemaname, string tablename, string pk_col)
        {
            loginUserName = GetLoginUserName();
            myRepository = new PKRepository(drarovioDbContext, loginUserName, repository_name, "getUpdateSQLAsync");
            SingleModelResponse<string> response = new SingleModelResponse<string>();

            // Uses the read-level CanBatch check because only SQL text is returned and nothing is
            // written.
            if(Auth.CanBatch()==false){
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;    
            }
            // Same flow as getInsertSQLAsync, but asks the repository for update SQL for the same
            // three-part key.
            response.Model = await myRepository.Get_update_sqlAsync(schemaname,tablename,pk_col);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
            }
            else
            {
                // Model keeps the repository's result on both branches; only the status fields
                // change.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            return response;
        }

    }
}
