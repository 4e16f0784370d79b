/*
 * Exposes Web API actions that list, read, update, patch, insert and delete rows keyed by
 * export_seq and grouped under an exec_file_seq, plus two actions that return SQL text built by
 * the repository and one that returns a code list. Each action reads the login name, builds a
 * fresh FileHttpHtml2CsvRepository over the controller's one CommSBPEntities context, checks a
 * permission through Auth, calls the repository, then copies the repository's DidError,
 * ErrorMessage and Message into a response envelope. Reads need Auth.CanBatch and writes need
 * Auth.CanEditBatch. Failures are logged at Error level and successes at Warn level, each with the
 * serialized response.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.Http;
using System.Threading.Tasks;
using System.Web.Http.OData;
using System.Linq.Expressions;
using LinqKit;


using Newtonsoft.Json;
using LandeTo.Responses;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using System.ComponentModel.DataAnnotations;


using SBPUTIL;


namespace LandeTo.Controllers
{
    /// <summary>
    /// Every action here requires an authenticated caller before it runs; the finer batch
    /// permissions are checked inside each action through Auth.
    /// </summary>
    [Authorize]
    public class FileHttpHtml2CsvController : BaseApiController
    {

        /// <summary>
        /// Rebuilt at the start of each action with that action's name, so it holds state only for
        /// the call in progress. Its DidError, ErrorMessage and Message fields carry the outcome of
        /// the latest repository call back to the action, and the actions also write to them to
        /// report their own failures.
        /// </summary>
        private FileHttpHtml2CsvRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this instance
        /// builds, so all of them share one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        
        /// <summary>
        /// Refilled from GetLoginUserName at the start of each action and passed to the repository.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed to each repository as its name.
        /// </summary>
        string repository_name = "FileHttpHtml2Csv";
        /// <summary>
        /// Copied into each response's Controller field and used as the controller name in every
        /// log entry.
        /// </summary>
        string Controller = "FileHttpHtml2Csv";
        public FileHttpHtml2CsvController() : base()
        {
            sbpDbContext = new CommSBPEntities();

        }

        /// <summary>
        /// Returns one page of rows for a given exec_file_seq, optionally narrowed by keyword.
        /// pageSize and pageNumber go unchanged to QueryAsync and are echoed on the response, and
        /// order_type is handed on without being read here.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_http_html2csvViewModel>> GetListsAsync(long exec_file_seq , string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
        
            loginUserName = GetLoginUserName();
            
            // A new repository for every call, tagged with this action's name; it is built before
            // the permission check because the refusal branch closes it.
            myRepository = new FileHttpHtml2CsvRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            ListModelResponse<file_http_html2csvViewModel> response = new ListModelResponse<file_http_html2csvViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            try
            {
                // Without batch permission the response carries the error and returns before any
                // query runs; the repository is closed here because this early return skips the
                // close at the end of the method.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));

                    myRepository.Close();
                    return response;
                }
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;



                // Both predicates start from LinqKit's default of true. The first And or Or on a
                // starter replaces that default instead of combining with it, so orFilter becomes
                // the OR of the keyword tests and not true OR those tests, which would match every
                // row.
                ExpressionStarter<file_http_html2csvViewModel> ap = PredicateBuilder.New<file_http_html2csvViewModel>(true);
                
                ExpressionStarter<file_http_html2csvViewModel> orFilter = PredicateBuilder.New<file_http_html2csvViewModel>(true);

                
                // The exec_file_seq condition always applies, so rows belonging to other
                // exec_file_seq values never come back, with or without a keyword.
                ap = ap.And(p => p.exec_file_seq == exec_file_seq);

                // Example: keyword "abc" with exec_file_seq 5 gives exec_file_seq == 5 AND (xpath
                // contains "abc" OR function_name contains "abc" OR filename contains "abc" OR
                // field_terminator equals "abc"). An empty or null keyword leaves only the
                // exec_file_seq condition.
                if (!String.IsNullOrEmpty(keyword))
                {
                    orFilter = orFilter.Or(p => p.xpath.Contains(keyword));
                    
                    orFilter = orFilter.Or(p => p.function_name.Contains(keyword));
                    
                    orFilter = orFilter.Or(p => p.filename.Contains(keyword));
                    
                    // field_terminator is compared for equality, not with Contains, so only a
                    // keyword equal to the whole terminator matches on this field.
                    orFilter = orFilter.Or(p => p.field_terminator == keyword);
                    
                    // The OR group is joined as one AND term, so the keyword narrows the
                    // exec_file_seq match rather than widening it.
                    ap = ap.And(orFilter);
                }
                
                response.Model = await myRepository.QueryAsync(
                   pageSize: pageSize,
                   pageNumber: pageNumber,
                   filter: ap,                     
                   order_type: order_type
                   );


                // The repository reports failures through DidError instead of throwing, so this
                // check is what turns a failed query into an error response; it closes and returns
                // early, skipping the final success block.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // TotalRows comes from the repository's count, while PageRows counts only the rows
                // in the returned page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // Example: if GetTotalRows returns 25 and the page holds 10 rows, the message
                // reads "Total of records: 25,current of records:10". A total of zero gives the
                // no-data message instead, and DidError stays false.
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", 
                                  response.TotalRows,response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // Any exception from the query or the counting lands here. Setting DidError makes
                // the final block skip its close, so the repository is closed once, here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Only a successful call reaches this point with the repository still open. Error
            // paths have already closed it and set DidError, so this check gives one Close and one
            // log entry per call.
            if(!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Fetches the single row whose export_seq equals id. Model is null when nothing matches,
        /// and the call still reports success with a no-data message.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_http_html2csvViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            
            loginUserName = GetLoginUserName();
            
            myRepository = new FileHttpHtml2CsvRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<file_http_html2csvViewModel> response = new SingleModelResponse<file_http_html2csvViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            

            // Same LinqKit starter pattern as the list query: the first And replaces the default
            // true, leaving export_seq == id as the whole filter.
            ExpressionStarter<file_http_html2csvViewModel> filter = PredicateBuilder.New<file_http_html2csvViewModel>(true);
            filter = filter.And(p => p.export_seq == id);

                

                
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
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
                response.DidError = false;
                response.ErrorMessage = "";
                // The message depends on GetTotalRows as the repository leaves it after this
                // lookup, not on whether Model is null.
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
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if(!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }



        /// <summary>
        /// Replaces the stored row with the whole body entity. Every property of the body is sent
        /// to the repository, so fields left out of the request go through as their default values.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_http_html2csvViewModel>> UpdateAsync(long id,
            file_http_html2csvViewModel entity)
        {
            string action = "UpdateAsync";
  
            loginUserName = GetLoginUserName();
            // Logged at Info before the permission check, so every attempt is recorded, refused
            // ones included.
            this.WriteNLog(nlog_type.Info,this.Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileHttpHtml2CsvRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<file_http_html2csvViewModel> response = new SingleModelResponse<file_http_html2csvViewModel>();
            response.Controller = this.Controller;
            response.Action = action;
            // The key is taken from the route before anything else, so the body cannot point the
            // update at another row: a PUT with id 7 and a body export_seq of 9 updates row 7.
            entity.export_seq = id;    

                
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // Update stages the change and SaveAsync writes it; the string passed to SaveAsync
                // names the operation for the repository, and the save's outcome arrives through
                // DidError.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));
                
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity with export_seq set to id, rather
                    // than reading the row back as PatchAsync does.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);

                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if(!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        


        /// <summary>
        /// Applies only the properties present in the Delta onto the stored row, so fields absent
        /// from the request keep their stored values. The row is read first, patched in memory,
        /// saved, then read again for the response.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_http_html2csvViewModel>> PatchAsync(long id,
                Delta<file_http_html2csvViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            this.WriteNLog(nlog_type.Info, this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpHtml2CsvRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<file_http_html2csvViewModel> response = new SingleModelResponse<file_http_html2csvViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            // Same filter shape as GetAsync; it is reused after the save to read the row back.
            ExpressionStarter<file_http_html2csvViewModel> filter = PredicateBuilder.New<file_http_html2csvViewModel>(true);
            filter = filter.And(p => p.export_seq == id);
                

            file_http_html2csvViewModel firstData = null;
                
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The current row must be loaded first, since the Delta only carries changes and
                // needs an object to apply them to.
                firstData = await myRepository.SingleOrDefaultAsync(filter);

                if (firstData != null)
                {
                    // Patch copies just the changed properties onto firstData; that patched object
                    // is what Update stages and SaveAsync writes.
                    entity.Patch(firstData);

                    myRepository.Update(firstData);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is written onto the repository's own error fields, so the
                    // shared DidError branch below reports it like any repository failure; no save
                    // is attempted.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // After a successful save the row is queried again with the same filter, so
                    // Model shows the stored state rather than the request.
                    response.Model =  await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if(!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        
        /// <summary>
        /// Adds the posted entity as a new row. A null body yields an error response without any
        /// insert or save.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_http_html2csvViewModel>> InsertAsync(file_http_html2csvViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            // Serialized before the null check, so a missing body is logged as JSON null.
            this.WriteNLog(nlog_type.Info,this.Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileHttpHtml2CsvRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<file_http_html2csvViewModel> response = new SingleModelResponse<file_http_html2csvViewModel>();
            response.Controller = this.Controller;
            response.Action = action;


            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save message uses entity.export_seq as it stands after InsertAsync
                    // returns.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.export_seq));
                }
                else
                {
                    // A missing body is recorded on the repository's error fields so the common
                    // error branch below reports it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Model is the same entity object that was passed to InsertAsync.
                    response.Model = entity;
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("新增失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if(!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        /// <summary>
        /// Loads the row with export_seq equal to id, deletes it, saves, and returns the deleted
        /// row.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_http_html2csvViewModel>> DeleteAsync(long id)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            
            myRepository = new FileHttpHtml2CsvRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<file_http_html2csvViewModel> response = new SingleModelResponse<file_http_html2csvViewModel>();
            response.Controller = this.Controller;
            response.Action = action;

            ExpressionStarter<file_http_html2csvViewModel> filter = PredicateBuilder.New<file_http_html2csvViewModel>(true);
            filter = filter.And(p => p.export_seq == id);
                

            file_http_html2csvViewModel firstData = null;
                
            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // The row is read first because the repository's DeleteAsync takes the entity
                // rather than the key.
                firstData = await myRepository.SingleOrDefaultAsync(filter);

                if (firstData != null)
                {
                    await myRepository.DeleteAsync(firstData);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Deleting a row that does not exist counts as success: DidError stays false,
                    // Message says there is no data, and Model is null. Repeating a delete for the
                    // same id therefore also gets a success response.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the row as loaded before the delete.
                    response.Model = firstData;
                    
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("刪除失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            if(!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        /// <summary>
        /// Returns SQL text that the repository builds for the given export_seq, with export_seq
        /// taken from the path segment of the explicit route.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpHtml2Csv/get_insert_sql/{export_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long export_seq)
        {
            string action = "getInsertSQLAsync";
            
            loginUserName = GetLoginUserName();

            myRepository = new FileHttpHtml2CsvRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            

            // No try block surrounds this method, so an exception thrown by the repository leaves
            // the method without a response envelope or an Error log entry; only failures reported
            // through DidError are handled below.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            // The result is stored as Model before DidError is checked, so an error response still
            // carries whatever string the repository returned.
            response.Model = await myRepository.Get_insert_sqlAsync(export_seq);
            

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if(!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Works like getInsertSQLAsync but calls Get_update_sqlAsync, with the same permission
        /// check and the same DidError handling and no try block.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpHtml2Csv/get_update_sql/{export_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long export_seq)
        {
            string action = "getUpdateSQLAsync";
            
            loginUserName = GetLoginUserName();

            myRepository = new FileHttpHtml2CsvRepository(this.sbpDbContext, loginUserName, this.repository_name, action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = this.Controller;
            response.Action = action;

            

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            response.Model = await myRepository.Get_update_sqlAsync(export_seq);
            

            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                this.WriteNLog(nlog_type.Error, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }
            if(!response.DidError)
            {
                this.WriteNLog(nlog_type.Warn, this.Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

	    




        /// <summary>
        /// Returns the code list exposed by the repository's down_typeAsync. This action sets no
        /// Controller or Action on the response and writes no log entries, unlike the other
        /// actions.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpHtml2Csv/get_down_type")]
        public async Task<ListModelResponse<codeViewModel>> get_down_typeAsync()
        {
            loginUserName = GetLoginUserName();

            // The action name is passed as a literal because this method declares no action
            // variable.
            myRepository = new FileHttpHtml2CsvRepository(this.sbpDbContext, loginUserName, this.repository_name, "get_down_typeAsync");

            ListModelResponse<codeViewModel> response = new ListModelResponse<codeViewModel>();

            

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    return response;
                }
                // down_typeAsync is a property, not a method call; awaiting it waits on the task
                // that property returns.
                response.Model = await myRepository.down_typeAsync;

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }
                // Same counting and message pattern as GetListsAsync: a total above zero gives the
                // record-count message, zero gives the no-data message.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("Total of records: {0},current of records:{1}", 
                                  response.TotalRows,response.PageRows);
                }
                else
                {
                    response.Message = string.Format("查詢無資料");
                }

            }
            catch (Exception ex)
            {
                // Exceptions are turned into an error envelope here but, unlike the other actions,
                // are not logged.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;
        }
        
            
    }
}
