/*
 * Serves job records over a Web API: a paged keyword search, fetching one job by job number, full
 * update, partial patch, insert, delete, fetching generated insert or update SQL text for a job,
 * and exporting the filtered list as a file. Each action reads the login name and builds a
 * JobRepository on the controller's shared database context. It then checks a permission through
 * Auth and calls the repository. Finally it copies the repository's DidError, ErrorMessage and
 * Message into the response, logs the response and closes the repository. Query filters are
 * LinqKit predicates over jobViewModel, and for some roles they are narrowed to rows the caller
 * created.
 */
using LinqKit;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NLog;
using SBPUTIL;
using LandeTo.Helpers;
using LandeTo.MediaTypes;
using LandeTo.Responses;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;
using SBPBatchSettingData.ViewModel;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API rejects unauthenticated requests before any action here runs, so GetLoginUserName is
    /// only reached for a signed-in user.
    /// </summary>
    [Authorize]
    public class JobController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action. Its DidError, ErrorMessage and Message flags are
        /// how each action learns whether a repository call failed, because failures are reported
        /// there rather than thrown.
        /// </summary>
        private JobRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to each repository that the actions
        /// build.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Overwritten at the start of each action. It serves both as the user given to the
        /// repository and as the creator value in owner filters.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed as the repository name to every JobRepository built here.
        /// </summary>
        private string repository_name = "Job";
        /// <summary>
        /// Copied into every response and used as the controller label in every log entry.
        /// </summary>
        private string Controller = "Job";

        public JobController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        // GET api/<controller>
        [HttpGet]
        public async Task<ListModelResponse<jobViewModel>> GetListsAsync(string keyword = "", string sch_no = "",bool is_filter = false, int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The same action label goes to the repository, the response and every log call, so
            // they can be matched up.
            var action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<jobViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // The repository already exists at this point, so the denial branch must close it
                // before returning.
                if (!Auth.CanJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Page size and number are echoed back unchanged and passed as they are to the
                // repository; this method does no paging itself.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;


                // A LinqKit starter built with true matches every row while no predicate has been
                // added. The first And or Or replaces that default rather than combining with it.
                var filter = PredicateBuilder.New<jobViewModel>(true);
                // Line owners only see jobs they created. The restriction is ANDed with the
                // keyword group built below.
                if (Auth.IsLineOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                bool isEqual = false;
                if (!string.IsNullOrEmpty(keyword))
                {
                    var keywordFilter = PredicateBuilder.New<jobViewModel>(true);
                    // A leading "=" switches to exact matching. For example, "=J01" becomes "J01"
                    // and needs ssis_job_no or ssis_job_name to equal "J01", while "J01" alone
                    // matches any job number or name containing it. A bare "=" leaves an empty
                    // keyword that is compared for equality.
                    if (keyword.StartsWith("="))
                    {
                        
                        isEqual = true;
                        keyword = keyword.Substring(1);
                    }

                    if (!isEqual)
                    {
                        // Substring matches on job number and name, ORed together inside
                        // keywordFilter.
                        keywordFilter = keywordFilter.Or(p => p.ssis_job_no.Contains(keyword));
                        keywordFilter = keywordFilter.Or(p => p.ssis_job_name.Contains(keyword));
                    }
                    else
                    {
                        keywordFilter = keywordFilter.Or(p => p.ssis_job_no == keyword);
                        keywordFilter = keywordFilter.Or(p => p.ssis_job_name == keyword);
                    }

                    // The status key is always compared exactly, whether or not the "=" prefix was
                    // given.
                    keywordFilter = keywordFilter.Or(p => p.last_exec_status_key == keyword);
                    // The keyword alternatives are grouped before being ANDed. A line owner
                    // searching "X" gets creator == login AND (number contains X OR name contains
                    // X OR status == X).
                    filter = filter.And(keywordFilter);
                }


                // sch_no, is_filter and order_type are passed straight to the repository without
                // any checks here.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, filter,sch_no, is_filter, order_type);
                // The repository reports failure through its flags, so a failed query returns
                // normally and must be checked here.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count, while PageRows counts only what was
                // returned for this page.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // The message is chosen from the repository's total count, not from the page size,
                // so an empty page of a non-empty result still reports the totals.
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
                // DidError is set here, so the success block after the catch does not close the
                // repository a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // This block handles only the success path: it logs the response at Warn level and
            // closes the repository. The error paths above have already closed it.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // GET api/<controller>/5
        [HttpGet]
        public async Task<SingleModelResponse<jobViewModel>> GetAsync(string id)
        {
            var action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<jobViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter is built before the permission check but is used only if the check
            // passes.
            var filter = PredicateBuilder.New<jobViewModel>(true);
            // The route id is the job number.
            string ssis_job_no = id;
            filter = filter.And(p => p.ssis_job_no == ssis_job_no);

            // This method narrows by creator under Auth.IsOwner, while the list and export actions
            // use Auth.IsLineOwner.
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            try
            {
                if (!Auth.CanJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The model can be null when nothing matches. The message below is chosen from the
                // repository's row count instead of by testing the model.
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

                // The flags are reset explicitly, so the response reports success even though
                // nothing above cleared them.
                response.DidError = false;
                response.ErrorMessage = "";
                if (myRepository.GetTotalRows() > 0)
                {
                    response.Message = string.Format("查詢{0}成功", ssis_job_no);
                }
                else
                {
                    response.Message = string.Format("查詢{0}無資料", ssis_job_no);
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        // PUT api/<controller>/5
        [HttpPut]
        public async Task<SingleModelResponse<jobViewModel>> UpdateAsync(string id, jobViewModel entity)
        {
            var action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The raw request body is logged at Info level before the repository is created or any
            // permission is checked.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, action);

            string ssis_job_no = id;
            // The route id overwrites any job number in the body, so the URL decides which row is
            // updated. This line runs before the try, so a null body throws out of the action
            // instead of becoming an error response.
            entity.ssis_job_no = ssis_job_no;
            var response = new SingleModelResponse<jobViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Writes need the edit permission; the read actions only check Auth.CanJob.
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Update only stages the change. SaveAsync writes it and records the outcome in
                // the repository flags, and the text given to it describes the operation.
                myRepository.Update(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", ssis_job_no));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response returns the entity as it was sent, not as it was re-read after
                    // saving.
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
                response.Message = string.Format("更新{0}失敗", ssis_job_no);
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

        //patch
        [HttpPatch]
        public async Task<SingleModelResponse<jobViewModel>> PatchAsync(string id, Delta<jobViewModel> entity)
        {
            var action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta wrapper is logged, not a plain jobViewModel.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<jobViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<jobViewModel>(true);
            string ssis_job_no = id;
            filter = filter.And(p => p.ssis_job_no == ssis_job_no);

            jobViewModel matchedEntity = null;
            try
            {
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The stored row is loaded first because Delta.Patch copies only the properties
                // present in the request onto an existing object.
                matchedEntity = await myRepository.SingleOrDefaultAsync(filter);

                if (matchedEntity != null)
                {
                    //reflect the data to match entity
                    entity.Patch(matchedEntity);
                    //update the data and save
                    myRepository.Update(matchedEntity);
                    await myRepository.SaveAsync(string.Format("更新{0}", ssis_job_no));
                }
                else
                {
                    // A missing row is recorded through the repository flags, so the shared branch
                    // below builds the error response.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is re-read after saving, so the response shows the stored values,
                    // including fields the patch did not touch.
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // POST api/<controller>
        [HttpPost]
        public async Task<SingleModelResponse<jobViewModel>> InsertAsync(jobViewModel entity)
        {
            var action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<jobViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is handled here as an error instead of throwing.
                if (entity != null)
                {
                    string ssis_job_no = entity.ssis_job_no;
                    myRepository.Insert(entity);
                    // The job number is read before Insert only so it can be used in the save
                    // description.
                    await myRepository.SaveAsync(string.Format("新增{0}", ssis_job_no));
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
                    // The posted entity is returned as it was received.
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        // DELETE api/<controller>/5
        [HttpDelete]
        public async Task<SingleModelResponse<jobViewModel>> DeleteAsync(string id)
        {
            var action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<jobViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<jobViewModel>(true);
            string ssis_job_no = id;
            filter = filter.And(p => p.ssis_job_no == ssis_job_no);


            try
            {
                if (!Auth.CanEditJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row must be loaded before it can be deleted, and it is kept so it can be
                // returned.
                var oriEntity = await myRepository.SingleOrDefaultAsync(filter);
                if (oriEntity != null)
                {
                    await myRepository.DeleteAsync(oriEntity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", ssis_job_no));
                }
                else
                {
                    // A missing row is not an error: the call succeeds with a null model and only
                    // a message.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success, the model is the deleted row as it was loaded before deletion.
                    response.Model = oriEntity;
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
        /// No try/catch here: an exception from the repository propagates to the Web API pipeline
        /// and is neither wrapped nor logged by this action. Only read permission is required.
        /// </summary>
        [HttpGet]
        [Route("api/Job/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(string ssis_job_no)
        {
            var action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The model is the SQL text the repository builds for the given job number.
            response.Model = await myRepository.Get_insert_sqlAsync(ssis_job_no);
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

            // After the error branch, DidError is true, so this block runs only on success and the
            // repository is closed exactly once.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Same flow as the insert SQL action, but it asks the repository for update SQL.
        /// </summary>
        [HttpGet]
        [Route("api/Job/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(string ssis_job_no)
        {
            var action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // As above, the model is the text returned by the repository, and errors are reported
            // only through its flags.
            response.Model = await myRepository.Get_update_sqlAsync(ssis_job_no);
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

        #region Helper

        /// <summary>
        /// Picks the default download extension from the formatter chosen by content negotiation.
        /// Any formatter other than JSON or CSV gives "txt".
        /// </summary>
        private string GetFileExt(MediaTypeFormatter formatter)
        {
            if (formatter is JsonMediaTypeFormatter)
            {
                return "json";
            }

            if (formatter is CsvMediaTypeFormatter)
            {
                return "csv";
            }

            return "txt";
        }

        /// <summary>
        /// There is no verb attribute, so Web API maps it to GET by the "Get" prefix on its name.
        /// It returns a raw HttpResponseMessage instead of the response wrapper used by the other
        /// actions.
        /// </summary>
        [Route("api/Job/file")]
        public HttpResponseMessage GetFile(string keyword = "", int pageSize = 0, int pageNumber = 0, string FileName = "")
        {
            loginUserName = GetLoginUserName();
            // The repository is labelled "GetListsAsync", so its records share the list action's
            // label.
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, "GetListsAsync");

            var filter = PredicateBuilder.New<jobViewModel>(true);
            // Unlike the list action, there is no "=" exact-match mode and no sch_no filter. The
            // ORs are added straight onto the starter.
            if (!string.IsNullOrEmpty(keyword))
            {
                filter = filter.Or(p => p.ssis_job_no.Contains(keyword));
                filter = filter.Or(p => p.ssis_job_name.Contains(keyword));
                filter = filter.Or(p => p.last_exec_status_key == keyword);
            }


            // Denial returns a bare 403 with no body, and the repository is closed first.
            if (!Auth.CanJob())
            {
                myRepository.Close();
                return new HttpResponseMessage(HttpStatusCode.Forbidden);
            }

            // The creator condition is ANDed after the ORs, giving (number OR name OR status) AND
            // creator.
            if (Auth.IsLineOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            // A synchronous query whose fourth argument is fixed at true.
            var model = myRepository.Query(pageSize, pageNumber, filter, true);

            // The content negotiator picks a formatter from the configured ones that matches the
            // request's Accept header. No match throws 406.
            var negotiator = Configuration.Services.GetContentNegotiator();
            var result = negotiator.Negotiate(typeof(IEnumerable<jobViewModel>), Request, Configuration.Formatters);
            if (result == null)
            {
                throw new HttpResponseException(new HttpResponseMessage(HttpStatusCode.NotAcceptable));
            }

            var response = new HttpResponseMessage()
            {
                Content = new ObjectContent<IEnumerable<jobViewModel>>(
                    model,
                    result.Formatter,
                    result.MediaType.MediaType)
            };

            // An attachment disposition makes clients save the body. With the JSON formatter and
            // no FileName, the name is "Job.json".
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = (string.IsNullOrEmpty(FileName) ? "Job." + GetFileExt(result.Formatter) : FileName)
            };

            return response;
        }

        /// <summary>
        /// Always writes CSV, whatever the Accept header says, and uses the same keyword, owner and
        /// permission rules as GetFile.
        /// </summary>
        [Route("api/Job/csvfile")]
        public HttpResponseMessage GetCSVFile(string keyword = "", int pageSize = 0, int pageNumber = 0, string FileName = "")
        {
            loginUserName = GetLoginUserName();
            myRepository = new JobRepository(sbpDbContext, loginUserName, repository_name, "GetListsAsync");


            var filter = PredicateBuilder.New<jobViewModel>(true);
            if (!string.IsNullOrEmpty(keyword))
            {
                filter = filter.Or(p => p.ssis_job_no.Contains(keyword));
                filter = filter.Or(p => p.ssis_job_name.Contains(keyword));
                filter = filter.Or(p => p.last_exec_status_key == keyword);
            }


            if (!Auth.CanJob())
            {
                myRepository.Close();
                return new HttpResponseMessage(HttpStatusCode.Forbidden);
            }

            if (Auth.IsLineOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            var model = myRepository.Query(pageSize, pageNumber, filter, true);

            var response = new HttpResponseMessage(HttpStatusCode.OK);
            // ToCsv turns the queried rows into one string that becomes the whole response body.
            response.Content = new StringContent(model.ToCsv(true));

            // The octet-stream type replaces the text/plain type that StringContent sets, so
            // clients treat the body as a download.
            response.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment");
            // An empty FileName falls back to "Job.csv".
            response.Content.Headers.ContentDisposition.FileName = (string.IsNullOrEmpty(FileName) ? "Job.csv" : FileName);

            return response;
        }

        #endregion

    }
}
