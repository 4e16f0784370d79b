/*
 * Serves Web API endpoints to list, read, update, patch, insert and delete file_ssis_parm records,
 * each identified by an exec_file_seq together with an ssis_parm_name, plus two endpoints that
 * return SQL text from the repository. Every action follows the same path: it reads the login user
 * name, builds a new FileSsisParmRepository over the DbContext made in the constructor, fills a
 * response envelope with the controller and action names, checks a permission, calls the
 * repository, and copies its DidError, ErrorMessage and Message into the response. Read actions
 * check Auth.CanBatch and write actions check Auth.CanEditBatch. On each path the repository is
 * closed once, right after the error log or after the final success log.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Linq.Expressions;
using System.Web.Http.OData;
using System.Web.Http;

using LinqKit;
using LandeTo.Responses;

using SBPBatchSettingData.Models;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using Newtonsoft.Json;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Callers must be authenticated before any action runs; the finer batch permission checks
    /// happen inside each action.
    /// </summary>
    [AuthorizeAttribute]
    public class FileSsisParmController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of each action, so it always refers to the repository built for
        /// the action now running.
        /// </summary>
        FileSsisParmRepository myRepository;
        /// <summary>
        /// Created once per controller instance and passed to every repository this instance
        /// builds, so all of them share one context.
        /// </summary>
        CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Overwritten by each action from GetLoginUserName and handed to the repository it builds.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to every repository as its name; the Controller field below fills the Controller
        /// field of each response and the log entries.
        /// </summary>
        string repository_name = "FileSsisParm";
        string Controller = "FileSsisParm";

        /// <summary>
        /// Only creates the DbContext; repositories are built later, per action, because they also
        /// need the action name and the login user.
        /// </summary>
        public FileSsisParmController()
        {

            drarovioDbContext = new CommSBPEntities();
        }

        //搜尋筆數
        [HttpGet]
        public async Task<ListModelResponse<file_ssis_parmViewModel>> GetListsAsync(Int64 exec_file_seq, string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {

            //Action,用在Response及WriteLog
            string action = "GetListsAsync";
            //取得LoginUserName
            loginUserName = GetLoginUserName();


            // The repository is built before the try block because every exit path, including the
            // permission failure and the catch, calls Close on it.
            myRepository = new FileSsisParmRepository(drarovioDbContext, loginUserName, repository_name, action);

            // The envelope carries the controller and action names on every return path, so a
            // caller can see which endpoint answered even on failure.
            ListModelResponse<file_ssis_parmViewModel> response = new ListModelResponse<file_ssis_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {

                // Listing only needs read batch permission; on refusal the response is logged as
                // an error, the repository is closed and nothing is queried.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The paging values are echoed back as received, before the query, and handed to
                // QueryAsync unchanged.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                //初使化過濾條件
                var filter = PredicateBuilder.New<file_ssis_parmViewModel>(true);
                // With a LinqKit starter, the first Or replaces the true default, so subfilter
                // ends up as just the two Contains tests joined by Or.
                var subfilter = PredicateBuilder.New<file_ssis_parmViewModel>(true);
                // Rows are always limited to the requested exec_file_seq; a keyword can narrow
                // this set further but never widen it.
                filter = filter.And(p => p.exec_file_seq == exec_file_seq);


                //有輸入關鍵字
                if (!String.IsNullOrEmpty(keyword))
                {
                    //or ssis_parm_name.Contains(keyword)
                    subfilter = subfilter.Or(p => p.ssis_parm_name.Contains(keyword));
                    //or ssis_parm_value.Contains(keyword)
                    subfilter = subfilter.Or(p => p.ssis_parm_value.Contains(keyword));
                    // The keyword group is ANDed as a whole, so for exec_file_seq 7 and keyword
                    // "abc" a row matches when its sequence is 7 and its name or value contains
                    // "abc".
                    filter = filter.And(subfilter);
                }

                // Query errors are reported through the repository's DidError flag rather than by
                // an exception, so that flag is checked right after the call.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, order_type);

                // On a repository error the repository's own messages are passed through, logged
                // and the method returns early, so the counts below are never set.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count across all pages, while PageRows
                // counts only the rows returned for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // For example 25 matching rows with 10 on this page give the message "Total of
                // records: 25,current of records:10"; zero rows give the no-data message instead.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while building the filter or counting rows,
                // becomes a DidError response with the exception text, logged and closed here.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only reached without an early return; a success is logged at Warn level with the
            // full response, and the repository is closed here because no error path did it.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }

        //查詢
        [HttpGet]
        public async Task<SingleModelResponse<file_ssis_parmViewModel>> GetAsync(Int64 exec_file_seq, String ssis_parm_name)
        {
            //Action,用在Response及WriteLog
            String action = "GetAsync";
            //取得LoginUserName
            loginUserName = GetLoginUserName();

            // Built outside the try block for the same reason as in GetListsAsync: the permission
            // check and the catch both close it.
            myRepository = new FileSsisParmRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_ssis_parmViewModel> response = new SingleModelResponse<file_ssis_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            //宣告過濾條件為global,in try ,catch用到
            var filter = PredicateBuilder.New<file_ssis_parmViewModel>(true);
            // The two conditions form the full record key, so SingleOrDefaultAsync is expected to
            // match one row at most.
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.ssis_parm_name == ssis_parm_name);
            try
            {

                // Reading a single record needs the same read permission as listing.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing row leaves Model null; that alone does not mark the response as an
                // error.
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

                // Found versus not found is judged by the repository's total-row count, not by
                // whether Model is null, so it depends on SingleOrDefaultAsync updating that
                // count.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢成功");
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }


            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Same final step as the other actions: successes are logged at Warn level and the
            // repository is closed once.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }
        //修改
        [HttpPut]
        public async Task<SingleModelResponse<file_ssis_parmViewModel>> UpdateAsync(Int64 exec_file_seq, String ssis_parm_name, [FromBody]file_ssis_parmViewModel entity)
        {

            //Action,用在Response及WriteLog
            String action = "UpdateAsync";
            //取得LoginUserName
            loginUserName = GetLoginUserName();
            //寫入執行參數
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));



            // The incoming body is logged at Info level before this repository is built, so the
            // request data is recorded even if later steps fail.
            myRepository = new FileSsisParmRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_ssis_parmViewModel> response = new SingleModelResponse<file_ssis_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key comes from the route values, not the body, so a body carrying a different
            // exec_file_seq or ssis_parm_name still updates the record named in the call.
            entity.exec_file_seq = exec_file_seq;
            entity.ssis_parm_name = ssis_parm_name;


            try
            {

                //檢核登入者權限,此API有編輯才開放
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only stages the change; nothing is written until SaveAsync, which
                // receives a label such as "更新12-p" for exec_file_seq 12 and name "p".
                myRepository.Update(entity);
                await myRepository.SaveAsync("更新" + exec_file_seq + "-" + ssis_parm_name);

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the submitted entity with its key overwritten, not a
                    // fresh read from the database.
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
                response.Message = string.Format("更新{0}-{1}失敗", exec_file_seq, ssis_parm_name);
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

        //部分修改
        [HttpPatch]
        public async Task<SingleModelResponse<file_ssis_parmViewModel>> PatchAsync(Int64 exec_file_seq, String ssis_parm_name, [FromBody]Delta<file_ssis_parmViewModel> entity)
        {
            //Action,用在Response及WriteLog
            string action = "PatchAsync";
            //取得LoginUserName
            loginUserName = GetLoginUserName();
            //寫入執行參數
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));



            // Unlike UpdateAsync, the body is a Delta, so only the properties the caller actually
            // sent are applied to the stored record.
            myRepository = new FileSsisParmRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_ssis_parmViewModel> response = new SingleModelResponse<file_ssis_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter is built once and used twice: to load the record before patching and to
            // read it back after saving.
            var filter = PredicateBuilder.New<file_ssis_parmViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.ssis_parm_name == ssis_parm_name);
            file_ssis_parmViewModel model = null;
            try
            {
                //檢核登入者權限,此API有編輯才開放
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The current row must be loaded first because the Delta can only be applied onto
                // an existing object.
                model = await myRepository.SingleOrDefaultAsync(filter);
                if (model != null)
                {
                    // Patch copies just the changed properties onto the loaded model, leaving
                    // every other column as stored, before the model is staged and saved.
                    entity.Patch(model);
                    myRepository.Update(model);
                    await myRepository.SaveAsync("更新" + exec_file_seq + "-" + ssis_parm_name);
                }
                else
                {
                    // A missing record is turned into a repository error here so the shared error
                    // branch below reports, logs and closes it like any other failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }


                // This flag now reflects either the not-found case set above or the outcome of
                // SaveAsync.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after saving, so the response shows the stored
                    // state, including any values the save itself changed.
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
                response.Message = string.Format("更新失敗");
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

        //新增
        [HttpPost]
        public async Task<SingleModelResponse<file_ssis_parmViewModel>> InsertAsync([FromBody]file_ssis_parmViewModel entity)
        {
            //Action,用在Response及WriteLog
            string action = "InsertAsync";
            //取得LoginUserName
            loginUserName = GetLoginUserName();
            //寫入執行參數
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));



            // The body is logged before this point, so a null body is still logged, as JSON null,
            // before it is rejected below.
            myRepository = new FileSsisParmRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_ssis_parmViewModel> response = new SingleModelResponse<file_ssis_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                //檢核登入者權限,此API有編輯才開放
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body, for example from a request body that could not be bound, is
                // reported as a repository error instead of calling InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save label holds only the exec_file_seq, e.g. "新增12", even though the
                    // record key also includes ssis_parm_name.
                    await myRepository.SaveAsync("新增" + entity.exec_file_seq);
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
                    // The response echoes the entity that was passed to InsertAsync.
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
                response.Message = string.Format("新增失敗");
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
        //刪除
        [HttpDelete]
        public async Task<SingleModelResponse<file_ssis_parmViewModel>> DeleteAsync(Int64 exec_file_seq, String ssis_parm_name)
        {
            //Action,用在Response及WriteLog
            string action = "DeleteAsync";
            //取得LoginUserName
            loginUserName = GetLoginUserName();

            // Delete needs no body; the record is found by the same two-part key as GetAsync.
            myRepository = new FileSsisParmRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<file_ssis_parmViewModel> response = new SingleModelResponse<file_ssis_parmViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<file_ssis_parmViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.ssis_parm_name == ssis_parm_name);

            try
            {
                //檢核登入者權限,此API有編輯才開放
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first because DeleteAsync takes the entity itself, not a key.
                file_ssis_parmViewModel entity = await myRepository.SingleOrDefaultAsync(filter);
                //刪除前先取得需異動的Data
                if (entity != null)
                {
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync("刪除" + exec_file_seq + "-" + ssis_parm_name);
                }
                else
                {
                    // Deleting a record that does not exist counts as success: DidError stays
                    // false, a no-data message is set and Model ends up null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On a real delete, Model carries the entity as it was loaded just before
                    // removal.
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
                response.Message = string.Format("刪除失敗");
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
        /// Reached through an explicit attribute route rather than the default controller routing;
        /// it returns text in the Model field instead of a record.
        /// </summary>
        [HttpGet]
        [Route("api/FileSsisParm/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, string ssis_parm_name)
        {
            //Action,用在Response及WriteLog
            string action = "getInsertSQLAsync";
            //取得LoginUserName
            loginUserName = GetLoginUserName();

            myRepository = new FileSsisParmRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // This action has no try/catch, so the permission check and the repository call run
            // directly and an exception from them leaves the method uncaught instead of becoming a
            // DidError response.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The SQL text is built by the repository from the two-part key; this method only
            // forwards the string and the repository's status.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq,ssis_parm_name);

            // On error the Model may still hold whatever the repository returned, alongside the
            // error details.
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Shares the shape of getInsertSQLAsync: explicit route, read permission, no try/catch,
        /// and the string from the repository as Model.
        /// </summary>
        [HttpGet]
        [Route("api/FileSsisParm/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(Int64 exec_file_seq, string ssis_parm_name)
        {
            //Action,用在Response及WriteLog
            string action = "getUpdateSQLAsync";
            //取得LoginUserName
            loginUserName = GetLoginUserName();

            myRepository = new FileSsisParmRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The update SQL for the given key comes entirely from the repository; errors are
            // reported through its DidError flag.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq,ssis_parm_name);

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

            // As in the other actions, the repository is closed here only when the error branch
            // above did not already close it.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


    }
}
