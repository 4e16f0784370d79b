/*
 * Exposes HTTP endpoints that list, read, create, replace, partially update and delete program
 * page records, and that return generated insert and update SQL text for one page. Each action
 * reads the login user name, builds a fresh ProgramPageRepository over the one context made in the
 * constructor, and passes a permission gate. It then calls the repository and copies the
 * repository's DidError, ErrorMessage and Message into a response envelope stamped with the
 * controller and action names. Read actions are gated by Auth.CanPermission and write actions by
 * Auth.CanEditPermission. Failures are logged at Error level, and every action except the list
 * query logs a successful response at Warn level before closing its repository.
 */
using LinqKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Requests must come from an authenticated user before any action runs; each action's Auth
    /// check adds a second, read-level or edit-level gate on top.
    /// </summary>
    [System.Web.Http.Authorize]
    public class ProgramPageController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action with a repository labelled by that action's name,
        /// so the error flags read afterwards come from the repository built for the current call.
        /// </summary>
        private ProgramPageRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this instance
        /// builds, so all actions run on the same instance share this one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to that action's
        /// repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository as its name.
        /// </summary>
        private string repository_name = "ProgramPage";
        /// <summary>
        /// Written into each response's Controller field and into every log entry.
        /// </summary>
        private string Controller = "ProgramPage";
        public ProgramPageController()
        {
            // The context is the only resource set up here; repositories are built inside each
            // action because they need the action name and the current user.
            drarovioDbContext = new CommSBPEntities();

        }

        /// <summary>
        /// 依查詢條件，取得資料清單及資料總數
        /// </summary>
        /// <returns></returns>  
        /// GET: /<controller>
        [HttpGet]
        public async Task<ListModelResponse<program_pageViewModel>> GetListsAsync(string program_no = "", string menu_no = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The action name labels the repository, the response and each log entry of this call.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageRepository(drarovioDbContext, loginUserName, repository_name, action);

            ListModelResponse<program_pageViewModel> response = new ListModelResponse<program_pageViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // When the read permission check fails, the response carries the error and the
                // repository is closed before returning, so no query runs.
                if (!Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Page size and number are echoed back unchanged. With the defaults they reach
                // QueryAsync as zero, and how zero is paged is decided there.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // PredicateBuilder.New(true) starts from a match-all predicate, so with no
                // program_no and no keyword every row passes this filter.
                ExpressionStarter<program_pageViewModel> filter = PredicateBuilder.New<program_pageViewModel>(true);
                if (!string.IsNullOrEmpty(program_no))
                {
                    filter = filter.And(p => p.program_no == program_no);
                }

                // Keyword alternatives are built in their own predicate so they can be OR-ed
                // together and then AND-ed in as one group. For program_no "P1" and keyword "abc",
                // the result is program_no == "P1" AND (program_no == "abc" OR any of the name,
                // description or program_no fields contains "abc").
                ExpressionStarter<program_pageViewModel> filter2 = PredicateBuilder.New<program_pageViewModel>(true);

                if (!String.IsNullOrEmpty(keyword))
                {
                    // In LinqKit, the first Or on a starter that still holds only its default
                    // replaces that default, so the initial true does not make the keyword group
                    // match everything.
                    filter2 = filter2.Or(p => p.program_no == keyword);
                    // Program name and description are matched through the related
                    // ProgramViewModel, not through fields on the page row itself.
                    filter2 = filter2.Or(p => p.ProgramViewModel.program_name.Contains(keyword));
                    filter2 = filter2.Or(p => p.ProgramViewModel.program_desc.Contains(keyword));
                    filter2 = filter2.Or(p => p.program_no.Contains(keyword));
                    filter2 = filter2.Or(p => p.page_name.Contains(keyword));
                    filter2 = filter2.Or(p => p.page_desc.Contains(keyword));
                    filter = filter.And(filter2);
                }

                // menu_no and order_type are not part of the predicate; they go straight to
                // QueryAsync, which receives them alongside the paging values.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter, menu_no, order_type);


                // Failures the repository records in its DidError flag do not reach the catch
                // block, so they are copied into the response here.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();


                    return response;
                }

                // TotalRows is whatever GetTotalRows reports for the query just run, while
                // PageRows counts the items actually returned in Model. With 45 and 5, the message
                // reads "Total of records: 45,current of records:5".
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A zero count selects the no-data message while DidError stays false, so an empty
                // result is not an error.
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
                // Any exception from the permission check, filter building or query is caught here
                // and turned into an error response instead of being rethrown.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();

            }


            return response;
        }

        /// <summary>
        /// 依key取得單一資料
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>  
        /// GET: /<controller>
        [HttpGet]
        public async Task<SingleModelResponse<program_pageViewModel>> GetAsync(string id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<program_pageViewModel> response = new SingleModelResponse<program_pageViewModel>();
            response.Controller = Controller;
            response.Action = action;

            ExpressionStarter<program_pageViewModel> filter = PredicateBuilder.New<program_pageViewModel>(true);
            // The route id is the page_name key. It is copied into a local so the expression tree
            // captures that value, and so the messages below can quote it.
            string page_name = id;
            filter = filter.And(p => p.page_name == page_name);

            try
            {

                if (!Auth.CanPermission())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // A missing row is not turned into an error here; Model keeps whatever the
                // repository returned, and only the message differs below.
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

                // The success or no-data message is chosen from GetTotalRows, not from whether
                // Model is null. For id "A01", a positive count gives 查詢A01成功.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", page_name);
                }
                else
                {
                    response.Message = String.Format("查詢{0}無資料", page_name);
                }

            }
            catch (Exception ex)
            {
                // The repository is closed here and DidError is set, so the success block below is
                // skipped and Close runs once on this path.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Runs only on success paths. Each error path has already closed the repository and
            // left DidError set, so the repository is not closed a second time.
            if (!response.DidError)
            {

                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 依key資料更新單筆資料
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>  
        /// PUT: /<controller>/
        [HttpPut]
        public async Task<SingleModelResponse<program_pageViewModel>> UpdateAsync(string id,program_pageViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info level before the permission check, so rejected
            // requests are still recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ProgramPageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<program_pageViewModel> response = new SingleModelResponse<program_pageViewModel>();
            response.Controller = Controller;
            response.Action = action;
            string page_name = id;
            // The route id overwrites any page_name sent in the body, so the key used for the
            // update is the one in the URL.
            entity.page_name = page_name;

            try
            {
                // Writes need the edit permission rather than the read permission used by the
                // query actions.
                if (!Auth.CanEditPermission())
                {
                    //取得操作權限失敗
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // Update is followed by SaveAsync, whose message is built from the page name. The
                // save's outcome is read from the repository's flags in the branch below.
                myRepository.Update(entity);
                await myRepository.SaveAsync(String.Format("更新{0}",page_name));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as submitted, with the id applied, rather
                    // than a re-read of the stored row.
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
                // The failure message names the page, for example 更新A01失敗 for id "A01".
                response.Message = String.Format("更新{0}失敗", page_name);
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
        /// 依key資料更新部分欄位資料
        /// </summary>
        /// <param name="id"></param>
        /// <param name="entity"></param>
        /// <returns></returns>
        [HttpPatch]
        public async Task<SingleModelResponse<program_pageViewModel>> PatchAsync(string id, Delta<program_pageViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new ProgramPageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<program_pageViewModel> response = new SingleModelResponse<program_pageViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter is built once and used twice: first to load the row before patching, then
            // to read it back after saving.
            ExpressionStarter<program_pageViewModel> filter = PredicateBuilder.New<program_pageViewModel>(true);
            string page_name = id;
            filter = filter.And(p => p.page_name == page_name);

            program_pageViewModel data = null;

            try
            {
                if (!Auth.CanEditPermission())
                {
                    //取得操作權限失敗
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                data = await myRepository.SingleOrDefaultAsync(filter);
                if (data != null)
                {
                    // Delta.Patch copies only the properties the client sent onto the loaded row,
                    // so fields absent from the request keep their stored values. A body holding
                    // only page_desc changes only page_desc.
                    entity.Patch(data);
                    myRepository.Update(data);
                    await myRepository.SaveAsync(String.Format("更新{0}",page_name));

                }
                else
                {
                    // A missing row is written into the repository's own error flag, so the shared
                    // branch below reports it the same way as a repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is read again after saving, so the client gets the stored state rather
                    // than the partial delta it sent.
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
                // Unlike the update action, this failure message does not include the page name.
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

        /// <summary>
        /// 新增單筆資料
        /// </summary>
        /// <param name="entity"></param>
        /// <returns></returns>  
        /// POST: /<controller>
        [HttpPost]
        public async Task<SingleModelResponse<program_pageViewModel>> InsertAsync(program_pageViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            // The repository is built after the Info log, so the log records the body even if
            // construction fails.
            myRepository = new ProgramPageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<program_pageViewModel> response = new SingleModelResponse<program_pageViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditPermission())
                {
                    //取得操作權限失敗
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // A null body, which Web API model binding can produce for an empty or unreadable
                // request, is reported through the repository's error flag instead of reaching
                // InsertAsync.
                if (entity != null)
                {
                    // The page name is read only to label the save message.
                    string page_name = entity.page_name;
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(String.Format("新增{0}",page_name));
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
                    // Model echoes the entity object passed to the repository rather than a fresh
                    // read from storage.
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

        /// <summary>
        /// 刪除key資料
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        [HttpDelete]
        public async Task<SingleModelResponse<program_pageViewModel>> DeleteAsync(string id)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<program_pageViewModel> response = new SingleModelResponse<program_pageViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The row to delete is located by page_name, using the same key filter as the read and
            // patch actions.
            ExpressionStarter<program_pageViewModel> filter = PredicateBuilder.New<program_pageViewModel>(true);
            string page_name = id;
            filter = filter.And(p => p.page_name == page_name);



            try
            {
                if (!Auth.CanEditPermission())
                {
                    //取得操作權限失敗
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }

                // The row is loaded first, so there is an object to hand to DeleteAsync and to
                // return in Model afterwards.
                var data = await myRepository.SingleOrDefaultAsync(filter);                
                if (data != null)
                {                    
                    await myRepository.DeleteAsync(data); 
                    await myRepository.SaveAsync(String.Format("刪除{0}",page_name));
                   
                }
                else
                {
                    // Deleting a page that does not exist counts as success: DidError stays false,
                    // the message reports no data and Model is null. Repeated deletes of the same
                    // id therefore all succeed.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model carries the row as it was loaded before deletion.
                    response.Model = data;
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
                response.Message = String.Format("刪除失敗");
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
        /// Bound to its own route under api/ProgramPage, this action returns the text produced by
        /// Get_insert_sqlAsync for one page name and needs only read permission.
        /// </summary>
        [HttpGet]
        [Route("api/ProgramPage/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string page_name)
        {
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // The permission check and the repository call here sit outside any try block, so an
            // exception from them leaves the method instead of becoming an error response.
            if (!Auth.CanPermission())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }

            
            // page_name goes to the repository unchanged; handling of an empty or missing value is
            // left to the repository.
            response.Model = await myRepository.Get_insert_sqlAsync(page_name);
            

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
                // On success, Model keeps the returned text and the repository's message is passed
                // on.
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            if (!response.DidError)
            {

                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Mirrors the insert-SQL action on its own route, returning the text from
        /// Get_update_sqlAsync for one page name under the same read permission.
        /// </summary>
        [HttpGet]
        [Route("api/ProgramPage/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string page_name)
        {
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new ProgramPageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;


            if (!Auth.CanPermission())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));

                myRepository.Close();
                return response;
            }
            
            // As in the insert-SQL action, the call is not wrapped in a try block, and errors the
            // repository records are picked up from DidError below.
            response.Model = await myRepository.Get_update_sqlAsync(page_name);
            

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

            if (!response.DidError)
            {

                // Closing here covers the success path; the error branch above has already closed
                // the repository.
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
    }
}
