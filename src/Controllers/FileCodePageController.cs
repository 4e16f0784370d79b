/*
 * Serves file code page records through a Web API: paged keyword search, lookup by exec_file_seq,
 * full update, partial patch and insert, plus two code lists. Every action reads the login user
 * name, builds a FileCodePageRepository on the controller's shared CommSBPEntities context, checks
 * a permission through Auth, calls the repository, then copies its DidError, ErrorMessage and
 * Message into a response envelope stamped with controller and action names. When Auth.IsOwner()
 * holds, search, lookup, update and patch only reach rows whose creator is the login user. The
 * search, lookup and write actions log the serialized response and close the repository before
 * returning; the two code-list actions do neither.
 */
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using LinqKit;
using LandeTo.Responses;

/******
* Web API Controller
******/

namespace LandeTo.Controllers
{
    // Read=Get，Create=Post，Update=Put，Delete=Delete    
    [Authorize]
    public class FileCodePageController : FileController
    {

        /// <summary>
        /// Reassigned at the start of each action with the current user and action name, so it only
        /// describes the request being handled.
        /// </summary>
        private FileCodePageRepository myRepository;
        /// <summary>
        /// Created once in the constructor and handed to every repository this controller instance
        /// builds, so all of them work on the same context object.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action; the owner lambdas below capture
        /// this field rather than a copy, so its value when the query runs is the one compared
        /// against creator.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed as the name argument to every FileCodePageRepository constructor.
        /// </summary>
        string repository_name = "FileCodePage";
        /// <summary>
        /// Copied into each response's Controller property and passed as the controller name to
        /// every WriteNLog call.
        /// </summary>
        string Controller = "FileCodePage";
        public FileCodePageController()
        {
            // Only the context is made here; the repository also needs the user name and action,
            // so it is built inside each action.
            sbpDbContext = new CommSBPEntities();
        }


        // GET api/<controller>?keyword=xxx&order_type=true
        [HttpGet]
        public async Task<ListModelResponse<file_codepageViewModel>> GetListsAsync(string exec_group = "",string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {

            // Returns one page of records matching optional group and keyword filters; pageSize,
            // pageNumber and order_type go to QueryAsync unchanged, and the page values are echoed
            // in the response.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCodePageRepository(sbpDbContext, loginUserName, this.repository_name, action);
            // predicate default value true (eg. Where(p->true))
            ExpressionStarter<file_codepageViewModel> firstFilter = PredicateBuilder.New<file_codepageViewModel>(true);
            // secondFilter collects the keyword alternatives. LinqKit's starter drops its true
            // default once the first Or is added, so the group becomes seq OR text matches rather
            // than true OR ..., which would match every row.
            ExpressionStarter<file_codepageViewModel> secondFilter = PredicateBuilder.New<file_codepageViewModel>(true);

            ListModelResponse<file_codepageViewModel> response = new ListModelResponse<file_codepageViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                //Access control
                if (!Auth.CanBatch())
                {
                    // A caller without batch permission gets a normal response with DidError set;
                    // the denial is logged and the repository closed before the early return.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // predicate where condition
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
       
                // Owners see only rows they created; this is joined with And to every other
                // condition, so the keyword search below cannot widen past it.
                if (Auth.IsOwner())
                {
                    firstFilter = firstFilter.And(p => p.creator == loginUserName);
                }

                // exec_group is an exact match here, while the keyword search below matches
                // exec_group by substring.
                if (!String.IsNullOrEmpty(exec_group)) {
                    firstFilter = firstFilter.And(p => p.exec_group == exec_group);
                }

                if (!String.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves exec_file_seq at 0 when the keyword is not a whole number,
                    // so keyword "abc" still adds an exec_file_seq == 0 alternative beside the
                    // text matches; keyword "42" matches seq 42 or any of the four text fields
                    // containing "42".
                    long exec_file_seq = 0;
                    Int64.TryParse(keyword, out exec_file_seq);

                    secondFilter = secondFilter.Or(p => p.exec_file_seq == exec_file_seq);
                    secondFilter = secondFilter.Or(p => p.file_keyword.Contains(keyword));
                    secondFilter = secondFilter.Or(p => p.note.Contains(keyword));
                    secondFilter = secondFilter.Or(p => p.exec_group.Contains(keyword));
                    secondFilter = secondFilter.Or(p => p.file_func_proc_key.Contains(keyword));

                    // The final condition is owner AND group AND (seq OR file_keyword OR note OR
                    // exec_group OR file_func_proc_key); an owner searching "42" in group "A" sees
                    // only their own group A rows that match one of those alternatives.
                    firstFilter = firstFilter.And(secondFilter);
                }
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, firstFilter, order_type);       
                // repository has errors,then clients need to handle error
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    // The repository's own error text and message reach the client unchanged.
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // get total data rows without paging
                response.TotalRows = myRepository.GetTotalRows();
                // get current count of records
                response.PageRows = response.Model.Count();

                // The message is chosen by GetTotalRows, not PageRows, so a page past the end
                // (TotalRows 25, PageRows 0) still reports the totals rather than no data.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                }else
                {
                    response.Message = String.Format("查詢無資料");
                }
            }
            catch (Exception ex)
            {

                // Exceptions become an error envelope; Close runs here, and the DidError test
                // below keeps the success branch from running it again.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Successful responses are logged at Warn level with the whole serialized response,
            // including the returned rows.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // GET api/<controller>
        [HttpGet]
        public async Task<SingleModelResponse<file_codepageViewModel>> GetAsync(long id)
        {
            // Looks up one record by exec_file_seq; for owners the filter also requires their own
            // creator, so another user's id yields the no-data message rather than an error.
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCodePageRepository(sbpDbContext, loginUserName, this.repository_name, action);
            // predicate where condition default value true (eg. Where(p->true))
            ExpressionStarter<file_codepageViewModel> firstFilter = PredicateBuilder.New<file_codepageViewModel>(true);
            firstFilter = firstFilter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                firstFilter = firstFilter.And(p => p.creator == loginUserName);
            }

            SingleModelResponse<file_codepageViewModel> response = new SingleModelResponse<file_codepageViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                //Access control
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                response.Model = await myRepository.SingleOrDefaultAsync(firstFilter);
                // repository has errors. If client handles error
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // A null Model still counts as success: only the message changes, and it is picked
                // by GetTotalRows rather than by testing Model for null.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = String.Format("查詢{0}成功", id);
                }else
                {
                    response.Message = String.Format("查詢{0}無資料", id);
                }


            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢{0}失敗", id);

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

        // PUT api/<controller>
        [HttpPut]
        public async Task<SingleModelResponse<file_codepageViewModel>> UpdateAsync(long id, file_codepageViewModel entity)
        {
            // Replaces the record identified by id with the posted entity; the request body is
            // logged at Info before any permission check.
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileCodePageRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_codepageViewModel> response = new SingleModelResponse<file_codepageViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any exec_file_seq in the body, so the update targets the id
            // in the URL.
            entity.exec_file_seq = id;
            try
            {
                //Access control
                if (!Auth.CanEditBatch())
                {
                    // Update, patch and insert require CanEditBatch, a separate check from the
                    // CanBatch used by the read actions.
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Owners must first show the row exists and is theirs; other users skip this
                // lookup, and their outcome rests on the repository's UpdateAsync and SaveAsync.
                if (Auth.IsOwner())
                {
                    ExpressionStarter<file_codepageViewModel> ownerFilter = PredicateBuilder.New<file_codepageViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "查無資料異常";
                        response.Message = String.Format("更新{0}失敗", id);
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }
                //entity --> database
                await myRepository.UpdateAsync(entity);
                //insert table data & save Write Log to DB
                await myRepository.SaveAsync(String.Format("更新{0}", id));
                // UpdateAsync and SaveAsync report problems through DidError, so the outcome is
                // read from the repository; on success Model is the submitted entity, not a fresh
                // read from the store.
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

        // PATCH api/<controller>        
        [HttpPatch]
        public async Task<SingleModelResponse<file_codepageViewModel>> PatchAsync(long id, [FromBody] Delta<file_codepageViewModel> entity)
        {
            // Applies only the properties present in the request body to an existing record, then
            // returns that record as re-read after saving.
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileCodePageRepository(sbpDbContext, loginUserName, repository_name, action);

            // predicate where condition
            ExpressionStarter<file_codepageViewModel> filter = PredicateBuilder.New<file_codepageViewModel>(true);
            // The same filter serves the first load and the re-read at the end, so both honour the
            // owner restriction.
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }


            SingleModelResponse<file_codepageViewModel> response = new SingleModelResponse<file_codepageViewModel>();
            response.Controller = Controller;
            response.Action = action;

            file_codepageViewModel model = null;
            try
            {
                //Access control
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                //get entitity
                model = await myRepository.SingleOrDefaultAsync(filter);
                
                if (model != null)
                {
                    // Delta.Patch copies only the properties the client sent onto the loaded
                    // model; a body carrying just note changes note and leaves every other stored
                    // value as it was.
                    entity.Patch(model);
                    //entity --> database
                    await myRepository.UpdateAsync(model);
                    //insert table data & save Write Log to DB
                    await myRepository.SaveAsync(String.Format("更新{0}", id));

                }
                else
                {
                    // A missing or not-owned row is recorded as a repository error, so the shared
                    // branch below builds the error response, logs it and closes the repository.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Re-querying after the save returns the values as stored rather than the
                    // merged in-memory model.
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



        // POST api/<controller>
        [HttpPost]
        public async Task<SingleModelResponse<file_codepageViewModel>> InsertAsync(file_codepageViewModel entity)
        {
            // Inserts the posted entity after the edit-permission check; no owner condition
            // applies to inserts.
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileCodePageRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_codepageViewModel> response = new SingleModelResponse<file_codepageViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            { 
                //Access control
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A missing body is recorded as a repository error instead of being dereferenced,
                // so it flows through the same error branch as a failed save.
                if (entity != null)
                {
                //entity --> database
                await myRepository.InsertAsync(entity);
                //insert table data & save Write Log to DB
                await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                // Both a null body and a failed InsertAsync or SaveAsync land in the else branch,
                // which logs and closes; on success Model is the posted entity object.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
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
        /// Returns the code list the repository exposes as file_func_procAsync under a fixed
        /// attribute route; it needs only batch permission, applies no owner filter, and on no path
        /// writes a log or calls Close.
        /// </summary>
        [HttpGet]
        [Route("api/FileCodePage/get_file_func_proc")]
        public async Task<ListModelResponse<codeViewModel>> get_file_func_procAsync()
        {
            string action = "get_file_func_procAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCodePageRepository(sbpDbContext, loginUserName, this.repository_name, action);

            ListModelResponse<codeViewModel> response = new ListModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;



            try
            {
                //Access control
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    return response;
                }
                // file_func_procAsync is awaited as a property, not called as a method, so the
                // repository supplies the task itself.
                response.Model = await myRepository.file_func_procAsync;
                // repository has errors,then clients need to handle error
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    return response;
                }
                // get total data rows without paging
                response.TotalRows = myRepository.GetTotalRows();
                // get current count of records
                response.PageRows = response.Model.Count();

                // As in GetListsAsync, the message is chosen by GetTotalRows while PageRows counts
                // the returned list.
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

                // Exceptions are returned in the envelope with no log entry.
                response.DidError = true;
                response.ErrorMessage = SBPUTIL.util.GetException(ex);
                response.Message = String.Format("查詢失敗");

            }

            return response;
        }

        /// <summary>
        /// Same flow as get_file_func_procAsync, reading the repository's file_formatAsync list
        /// instead, also without logging or closing.
        /// </summary>
        [HttpGet]
        [Route("api/FileCodePage/get_file_format")]
        public async Task<ListModelResponse<codeViewModel>> get_file_formatAsync()
        {
            string action = "get_file_formatAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileCodePageRepository(sbpDbContext, loginUserName, this.repository_name, action);

            ListModelResponse<codeViewModel> response = new ListModelResponse<codeViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                //Access control
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    return response;
                }
                // Awaited as a property, like file_func_procAsync.
                response.Model = await myRepository.file_formatAsync;
                // repository has errors,then clients need to handle error
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    return response;
                }
                // get total data rows without paging
                response.TotalRows = myRepository.GetTotalRows();
                // get current count of records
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

            }

            return response;
        }

    }
}
