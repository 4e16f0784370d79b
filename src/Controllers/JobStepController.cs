/*
 * Exposes job step records over Web API: list, single read, full update, partial update, insert
 * and delete, plus two GET routes that return SQL text produced by the repository. Every action
 * follows the same path. It reads the login name, builds a fresh JobStepRepository on the context
 * this controller created, and stamps the response envelope with controller and action names. It
 * then checks a permission, calls the repository, copies the repository's DidError, ErrorMessage
 * and Message into the response, logs the serialized response and closes the repository. Reads
 * (list, single, SQL text) need Auth.CanJob, while writes (update, patch, insert, delete) need
 * Auth.CanEditJob.
 */
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

using LinqKit;
using Newtonsoft.Json;

using LandeTo.Responses;
using SBPUTIL;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.Models;

namespace LandeTo.Controllers
{
    /// <summary>
    /// 工作步驟資料
    /// </summary>
    [Authorize]
    public class JobStepController : BaseApiController
    {
        /// <summary>
        /// Reassigned at the start of every action. On each exit path Close is called once: early
        /// returns close before returning, the catch block closes and sets DidError so the final
        /// success block skips, and the success path closes in that final block.
        /// </summary>
        private JobStepRepository myRepository;
        /// <summary>
        /// Created once in the constructor and passed to every repository this controller instance
        /// builds, so all actions on the instance work against the same context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Overwritten by each action before the repository is built; the repository receives it as
        /// its user name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Given to every repository constructor together with the current action name.
        /// </summary>
        private string repository_name = "JobStep";
        /// <summary>
        /// Copied into every response's Controller property and passed as the controller name to
        /// each WriteNLog call.
        /// </summary>
        private string Controller = "JobStep";

        /// <summary>
        /// 初始化 JobStepController
        /// </summary>
        public JobStepController()
        {
            // Only the context is set up here; repositories are built per action because each
            // needs the login name and action name.
            drarovioDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// 查詢工作步驟資料
        /// </summary>
        /// <param name="ssis_job_no">ssis工作編號</param>
        /// <param name="program_func_no">程式功能編號</param>
        /// <param name="note">備註</param>
        /// <param name="pageSize">頁行數</param>
        /// <param name="pageNumber">查詢頁次</param>
        /// <param name="order_type">排序方式 true:asc false:des</param>
		/// <returns>回應訊息</returns>
        [HttpGet]
        public async Task<ListModelResponse<job_stepViewModel>> GetListsAsync(string ssis_job_no = "", string program_func_no = "", string note = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
        //---1.初始物件
            string action = "GetListsAsync";
            // Runs before the try block, and so does building the repository. That guarantees
            // myRepository is non-null when the catch block calls Close.
            loginUserName = GetLoginUserName();
            myRepository = new JobStepRepository(drarovioDbContext, loginUserName, repository_name, action);
            // The envelope starts with DidError unset; later branches set DidError, ErrorMessage
            // and Message and decide which logging and Close path runs.
            ListModelResponse<job_stepViewModel> response = new ListModelResponse<job_stepViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // Everything that can fail in the query sits inside this try. An exception is turned
            // into an error response instead of escaping the action.
            try
            {

        //---2.檢查權限
                if (!Auth.CanJob())
                {
                    // A denied permission returns a filled error response, logs it at Error level
                    // and closes the repository. The query never runs.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

        //---3.設定回應初始值		
                response.PageSize = pageSize;
                // Page size and number are echoed back unchanged. The same values go to
                // QueryAsync, which decides how they are applied.
                response.PageNumber = pageNumber;

        //---4.組合查詢條件
                var predicate = PredicateBuilder.New<job_stepViewModel>(true);
                // PredicateBuilder.New(true) starts from an always-true expression, so with all
                // three filters empty every row matches. Each non-empty filter is ANDed on. For
                // example, ssis_job_no "A" and note "x" yield p.ssis_job_no == "A" &&
                // p.program_func_desc.Contains("x").
                if (!string.IsNullOrEmpty(ssis_job_no))
                {
                    predicate = predicate.And(p => p.ssis_job_no == ssis_job_no);
                }
                if (!string.IsNullOrEmpty(program_func_no))
                {
                    predicate = predicate.And(p => p.program_func_no == program_func_no);
                }
                if (!string.IsNullOrEmpty(note))
                {
                    // The note parameter is matched as a substring of program_func_desc, while the
                    // other two filters need exact equality.
                    predicate = predicate.And(p => p.program_func_desc.Contains(note));
                }



        //---5.查詢成果一
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);

        //---6.判斷是否查詢成功,記錄錯誤訊息,若錯誤即返回
                if (myRepository.DidError)
                {
                    // Query failures are reported through the repository's flags, not by
                    // exceptions. Its error text and message are copied as they are, then the
                    // method logs, closes and returns early.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

        //---7.記錄整數回應到Response
                response.TotalRows = myRepository.GetTotalRows();
                // TotalRows is the repository's full match count, and PageRows counts only what
                // came back in Model. If the repository reports 45 rows and returns 20, the
                // message reads "Total of records: 45,current of records:20".
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }
                else
                {
                    // Zero total rows is not an error: DidError stays unset, the success block
                    // below still logs and closes, and Model holds whatever the query returned.
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (System.Exception ex)
            {
        //---8.設定異常與整數回應到Response
                response.DidError = true;
                // The exception becomes error text through util.GetException, and DidError is set.
                // That makes the final block below skip its Close, since Close already ran here.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Reached only by the normal path. Successful calls are logged at Warn level with the
            // full serialized response, including Model.
            if (!response.DidError)
            {
        //---9.紀錄LOG,關閉資料庫連結
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 查詢工作步驟資料
        /// </summary>
        /// <param name="id">工作步驟編號</param>
		/// <returns>回應訊息</returns>
        [HttpGet]
        public async Task<SingleModelResponse<job_stepViewModel>> GetAsync(string id)
		{
			//---1.初始物件		
            string action = "GetAsync";
            // Single-record read. The login name and repository are set up outside the try, as in
            // the list action.
            loginUserName = GetLoginUserName();
            myRepository = new JobStepRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_stepViewModel> response = new SingleModelResponse<job_stepViewModel>();
            response.Controller = Controller;
            response.Action = action;

            //---2.組合查詢條件
			var predicate = PredicateBuilder.New<job_stepViewModel>(true);
			// The id is copied into a local that the lambda captures. The predicate then matches
			// exactly one job_step_id value.
			string job_step_id = id;
            // Built before the permission check, but used only after it passes.
            predicate = predicate.And(p => p.job_step_id == job_step_id);



			try
            {

                //---2.檢查權限
                if (!Auth.CanJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //---3.查詢成果一
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                //---4.判斷是否查詢成功,記錄錯誤訊息,若錯誤即返回
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //---5.記錄整數回應到Response
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on the repository's total row count after the lookup. For id
                // "S01" it is "查詢S01成功" when a row was counted, otherwise "查詢S01無資料". DidError is
                // false in both cases.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", job_step_id);                    
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", job_step_id);
                }
            }
            catch (System.Exception ex)
            {
                //---6.設定異常與整數回應到Response
                response.DidError = true;
                // Any exception during the permission check or lookup ends up here with a generic
                // failure message.
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
			// Skipped after the catch block, which has already closed the repository.
			if (!response.DidError)
            {
                //--8.記錄LOG,關閉資料庫連結
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
			return response;
		}

        /// <summary>
        /// 修改工作步驟資料
        /// </summary>
        /// <param name="id">工作步驟編號</param>
        /// <param name="entity">工作步驟資料</param>
		/// <returns>回應訊息</returns>
        [HttpPut]
        public async Task<SingleModelResponse<job_stepViewModel>> UpdateAsync(string id, job_stepViewModel entity)
		{
			//---1.初始物件		
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before any permission check, so denied requests
            // still leave their payload in the log.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobStepRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_stepViewModel> response = new SingleModelResponse<job_stepViewModel>();
            response.Controller = Controller;
            response.Action = action;

			//---2.關聯屬性賦值
			string job_step_id = id;
			// The route id overwrites whatever job_step_id the body carries. The update always
			// targets the row named in the URL.
			entity.job_step_id = job_step_id;

			try
            {
                //---2.檢查權限
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //---3.依編輯就緒後進行更新作業		
                myRepository.Update(entity);
                // Update registers the change and SaveAsync commits it. The formatted text, such
                // as "更新S01", goes to SaveAsync, and the outcome is read afterwards from the
                // repository's DidError.
                await myRepository.SaveAsync(string.Format("更新{0}", job_step_id));

                //---4.判斷是否更新成功,記錄錯誤訊息,若錯誤即返回
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as submitted, not re-read from storage. This
                    // differs from the partial update, which reloads the row.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (System.Exception ex)
            {
                //---5.設定異常與整數回應到Response
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The failure message includes the id, for example "更新S01失敗", unlike the other
                // actions' generic failure messages.
                response.Message = string.Format("更新{0}失敗", job_step_id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
			if (!response.DidError)
            {
				//--7.紀錄LOG,關閉資料庫連結
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// 修改部分工作步驟資料
        /// </summary>
        /// <param name="id">工作步驟編號</param>
        /// <param name="entity">工作步驟資料</param>
		/// <returns>回應訊息</returns>
        [HttpPatch]
        public async Task<SingleModelResponse<job_stepViewModel>> PatchAsync(string id, Delta<job_stepViewModel> entity)
        {

			//---1.初始物件		
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta wrapper is serialized as received, before the stored row is loaded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new JobStepRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_stepViewModel> response = new SingleModelResponse<job_stepViewModel>();
            response.Controller = Controller;
            response.Action = action;

			//---2.組合查詢條件
			var predicate = PredicateBuilder.New<job_stepViewModel>(true);
			string job_step_id = id;
            // Same single-id predicate as the read action. It is used twice: once to load the row
            // before patching and once to reload it after saving.
            predicate = predicate.And(p => p.job_step_id == job_step_id);



			// Declared outside the try because the lookup result decides whether patching happens.
			job_stepViewModel job_step = null;
            try
            {

                //---2.檢查權限
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //---3.查詢成果一
                job_step = await myRepository.SingleOrDefaultAsync(predicate);
                if (job_step != null)
                {
                    // Delta.Patch copies only the properties present in the request onto the
                    // loaded row and leaves the others as stored. The merged row is then passed to
                    // Update and saved.
                    entity.Patch(job_step);
                    myRepository.Update(job_step);
                    await myRepository.SaveAsync(string.Format("更新{0}", job_step_id));
                }
                else
                {
                    // A missing row is recorded on the repository's own flags, so the shared error
                    // branch below reports it like any repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                //---4.判斷是否更新成功,記錄錯誤訊息,若錯誤即返回
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // A second lookup with the same predicate, so Model reflects the row as read
                    // back after the save, not the Delta input.
                    response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (System.Exception ex)
            {
                //---5.設定異常與整數回應到Response
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // Unlike the update action, this failure message does not include the id.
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
        /// 新增工作步驟資料
        /// </summary>
        /// <param name="entity">工作步驟資料</param>
		/// <returns>回應訊息</returns>
        [HttpPost]
        public async Task<SingleModelResponse<job_stepViewModel>> InsertAsync(job_stepViewModel entity)
        {
			//---1.初始物件		
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            // The submitted body is logged at Info before the permission check, as in the update
            // actions.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobStepRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_stepViewModel> response = new SingleModelResponse<job_stepViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // Assigned only when a body is present, and used only to build the save message, for
            // example "新增S01".
            string job_step_id;

			try
            {
                
				//---2.檢查權限
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // A null body skips the insert and sets the repository's error flag with
                // "查無資料來源資料". The error branch below then handles it.
                if (entity != null)
                {
                    job_step_id = entity.job_step_id;
                    // InsertAsync adds the entity and SaveAsync commits it. A failure in either
                    // surfaces through the repository's DidError or as an exception caught below.
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(string.Format("新增{0}", job_step_id));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                //---3.判斷是否新增成功,記錄錯誤訊息,若錯誤即返回
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity, including whatever job_step_id the
                    // caller supplied.
                    response.Model = entity;

                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }

            catch (System.Exception ex)
            {
                //---5.設定異常訊息
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if (!response.DidError)
            {
                //---7.紀錄LOG,關閉資料庫連結
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// 刪除工作步驟資料
        /// </summary>
        /// <param name="id">工作步驟編號</param>
		/// <returns>回應訊息</returns>
        [HttpDelete]
        public async Task<SingleModelResponse<job_stepViewModel>> DeleteAsync(string id)
        {
			//---1.初始物件		
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            // The delete also loads the row first, so the response can return the deleted record.
            myRepository = new JobStepRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<job_stepViewModel> response = new SingleModelResponse<job_stepViewModel>();
            response.Controller = Controller;
            response.Action = action;

            //---2.組合查詢條件
			var predicate = PredicateBuilder.New<job_stepViewModel>(true);
			string job_step_id = id;
            // The id is captured in the predicate before the try, as in the read and patch
            // actions.
            predicate = predicate.And(p => p.job_step_id == job_step_id);

			try
            {

                //---2.檢查權限
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                //---3.依編輯就緒後進行刪除作業		
                job_stepViewModel job_step = await myRepository.SingleOrDefaultAsync(predicate);
                // Deletion runs only when the lookup found a row. DeleteAsync removes it and
                // SaveAsync commits it with a message such as "刪除S01".
                if (job_step != null)
                {
                    await myRepository.DeleteAsync(job_step);
                    await myRepository.SaveAsync(string.Format("刪除{0}", job_step_id));
                }
                else
                {
                    // A missing row counts as success: DidError stays false, Message becomes
                    // "查無資料" and Model is null. Deleting the same id twice therefore returns
                    // success both times.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                //---4.判斷是否刪除成功,記錄錯誤訊息,若錯誤即返回
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model holds the row as it was read before deletion, or null when nothing
                    // matched.
                    response.Model = job_step;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
            }
            catch (System.Exception ex)
            {
                //---5.設定異常訊息
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // Any exception from lookup, delete or save ends here with a generic failure
                // message.
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
			if (!response.DidError)
            {
                //---7.紀錄LOG,關閉資料庫連結
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
			return response;
		}


        /// <summary>
        /// 取得工作步驟資料的 Insert SQL
        /// </summary>
        /// <param name="job_step_id">工作步驟編號</param>
        /// <remarks>api/JobStep/get_insert_sql?job_step_id=</remarks>
		/// <returns>回應訊息</returns>
        [HttpGet]
        [Route("api/JobStep/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string job_step_id)
        {
			//---1.初始物件		
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            // This action and the next have no try/catch block. An exception from
            // Get_insert_sqlAsync propagates to the caller instead of becoming an error response.
            myRepository = new JobStepRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //---2.檢查權限
            if (!Auth.CanJob())
            { 
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            //---3.查詢成果一
            response.Model = await myRepository.Get_insert_sqlAsync(job_step_id);
            
            //---4.判斷是否查詢成功,記錄錯誤訊息,若錯誤即返回
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // The error branch closes here without returning early. Because DidError is now
                // true, the final block skips a second Close and the method falls through to its
                // return.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                // On success only the repository's message is copied, and the SQL text stays in
                // Model.
                response.Message = myRepository.Message;
            }

            // Logs the response with the generated SQL at Warn level, then closes.
            if (!response.DidError)
            {
                //---6.紀錄LOG,關閉資料庫連結
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// 取得工作步驟資料的 Update SQL
        /// </summary>
        /// <param name="job_step_id">工作步驟編號</param>
        /// <remarks>api/JobStep/get_update_sql?job_step_id=</remarks>
		/// <returns>回應訊息</returns>
        [HttpGet]
        [Route("api/JobStep/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string job_step_id)
        {
			//---1.初始物件		
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            // Same flow as the insert-SQL action, with the same read permission, but it asks the
            // repository for update SQL instead.
            myRepository = new JobStepRepository(drarovioDbContext, loginUserName, repository_name, action);
            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //---2.檢查權限
            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            //---3.查詢成果一
            response.Model = await myRepository.Get_update_sqlAsync(job_step_id);

            //---4.判斷是否查詢成功,記錄錯誤訊息,若錯誤即返回
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                // Closed here on failure; the DidError check below keeps Close from running twice.
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // Reached on both outcomes, but only the success case logs and closes here.
            if (!response.DidError)
            {
                //---6.紀錄LOG,關閉資料庫連結
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
	}
}
