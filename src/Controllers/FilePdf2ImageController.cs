/*
 * Serves list, fetch-by-id, full update, partial patch and insert requests for
 * file_pdf2imageViewModel records, plus a lookup list of codeViewModel entries. Each action reads
 * the login user name, wraps the one CommSBPEntities context built in the constructor in a fresh
 * FilePdf2ImageRepository, and checks a right through Auth: CanBatch for reads and CanEditBatch
 * for writes. It then calls the repository and copies the repository's DidError, ErrorMessage and
 * Message into a response envelope. The five record actions log failures at Error and successes at
 * Warn, and close the repository exactly once on every path. get_convert_image_typeAsync neither
 * logs nor closes it.
 */
using LinqKit;
using Newtonsoft.Json;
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
    /// Requests must be authenticated before any action runs. The Auth.CanBatch and
    /// Auth.CanEditBatch checks inside each action are a second, per-operation gate on top of this.
    /// </summary>
    [Authorize]
    public class FilePdf2ImageController : FileController
    {
        /// <summary>
        /// Reassigned at the start of every action. It must never be read before that assignment,
        /// because the constructor leaves it null.
        /// </summary>
        private FilePdf2ImageRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this controller
        /// builds, so all of them share one context.
        /// </summary>
        private CommSBPEntities drarovioDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName in every action before it is passed to the repository.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to each repository, together with the action name, as identification.
        /// </summary>
        private string repository_name = "FilePdf2Image";
        /// <summary>
        /// Stamped on responses and log entries so each record can be traced back to this
        /// controller.
        /// </summary>
        private string Controller = "FilePdf2Image";
        /// <summary>
        /// Only the database context is created here. The repository is built per action, because
        /// it needs the current user name and action name.
        /// </summary>
        public FilePdf2ImageController()
        {
            drarovioDbContext = new CommSBPEntities();
        }


        /// <summary>
        /// Empty exec_group or keyword strings skip their conditions. pageSize, pageNumber and
        /// order_type are passed through unchanged to QueryAsync.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_pdf2imageViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FilePdf2ImageRepository(drarovioDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_pdf2imageViewModel> response = new ListModelResponse<file_pdf2imageViewModel>
            {
                Controller = this.Controller,
                Action = action,
            };

            try
            {
                // A missing right returns at once with DidError set. The response is logged and
                // the repository is closed before returning, because the final success block below
                // is skipped.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                //Filter
                response.PageSize = pageSize;
                // The paging inputs are echoed on the response whatever the query returns.
                response.PageNumber = pageNumber;
                // Starting with true means that, when neither argument is given, the predicate
                // matches every row.
                var filter = PredicateBuilder.New<file_pdf2imageViewModel>(true);

                //and(filter)(filter2)
                var filter2 = PredicateBuilder.New<file_pdf2imageViewModel>(true);

                // exec_group is matched exactly here, while the keyword matches it by substring
                // below.
                if (!string.IsNullOrEmpty(exec_group))
                {
                    //and
                    filter = filter.And(p => p.exec_group == exec_group);
                }
                if (!string.IsNullOrEmpty(keyword))
                {
                    //and or or
                    long exec_file_seq = 0;
                    // A keyword that is not numeric leaves exec_file_seq at 0. For example,
                    // keyword "abc" tests seq == 0 or substring "abc", while keyword "123" tests
                    // seq == 123 or substring "123".
                    long.TryParse(keyword, out exec_file_seq);
                    // LinqKit's starter takes the first Or as its base predicate. The group is
                    // therefore not or-ed with its initial true and does not match every row.
                    filter2 = filter2.Or(p => p.exec_file_seq==exec_file_seq);
                    filter2 = filter2.Or(p => p.file_keyword.Contains(keyword));
                    filter2 = filter2.Or(p => p.note.Contains(keyword));
                    filter2 = filter2.Or(p => p.exec_group.Contains(keyword));
                    filter2 = filter2.Or(p => p.file_func_proc_key.Contains(keyword));
                    // Appends the keyword group to filter as one AND-ed condition.
                    filter = filter.And(filter2);
                }

                // The combined predicate is over the view model type, so the repository applies it
                // to view model rows.
                response.Model = await this.myRepository.QueryAsync(
                    pageSize: pageSize,
                    pageNumber: pageNumber,
                    filter: filter,
                    order_type: order_type);
               
                // The repository reports failures through its DidError, ErrorMessage and Message
                // properties, which are copied onto the response here.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository. PageRows is the count of the rows actually
                // returned in Model.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                // The message text is chosen from the repository's total, not from the page count.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                // The catch closes the repository itself, because the success block below is
                // skipped when DidError is set.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            // Every error path has already closed the repository, so this guard keeps Close to one
            // call per request.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }
        /// <summary>
        /// Looks up one record by exec_file_seq. Model is whatever SingleOrDefaultAsync returns for
        /// that id.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_pdf2imageViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FilePdf2ImageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_pdf2imageViewModel> response = new SingleModelResponse< file_pdf2imageViewModel >
            {
                Controller = this.Controller,
                Action = action,
            };

            //predicate
            var filter = PredicateBuilder.New<file_pdf2imageViewModel>(true);
            // The filter is built before the try block, so building it is outside the exception
            // handler.
            filter = filter.And(p => p.exec_file_seq == id);

            try
            {
                // Reading a single record needs the same CanBatch right as listing records.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The same repository, with its DidError state, is read right after this call.
                response.Model = await this.myRepository.SingleOrDefaultAsync(filter);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // Explicitly clears the error fields before the success message is set.
                response.DidError = false;
                response.ErrorMessage = "";
                // "Found" versus "no data" is decided by GetTotalRows, not by whether Model is
                // null.
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("查詢{0}成功", id);
                else
                    response.Message = string.Format("查詢{0}無資料", id);
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                // The failure message includes the requested id, e.g. id 42 gives 查詢42失敗.
                response.Message = string.Format("查詢{0}失敗", id);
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

        //Put所有欄位
        //PUT
        [HttpPut]
        public async Task<SingleModelResponse<file_pdf2imageViewModel>> UpdateAsync(long id, file_pdf2imageViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before any permission check.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FilePdf2ImageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_pdf2imageViewModel> response = new SingleModelResponse<file_pdf2imageViewModel>()
            {
                Controller = this.Controller,
                Action = action,
            };

            // Overwriting the body's key with the route id stops a caller from updating a record
            // other than the one named in the URL.
            entity.exec_file_seq = id;//防止輸入其他id
            try
            {
                // Every write action requires CanEditBatch rather than CanBatch.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // UpdateAsync stages the change, and SaveAsync commits it. The message passed to
                // SaveAsync, e.g. 更新42, describes the operation.
                await this.myRepository.UpdateAsync(entity);
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                // The outcome is read from the repository's DidError after both calls, not from
                // any return value.
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Returns the submitted entity as sent, not a copy re-read from storage.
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
                response.Message = string.Format("更新{0}失敗", id);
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

        //Patch部分欄位
        [HttpPatch]
        public async Task<SingleModelResponse<file_pdf2imageViewModel>> PatchAsync(long id, Delta<file_pdf2imageViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FilePdf2ImageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_pdf2imageViewModel> response = new SingleModelResponse<file_pdf2imageViewModel>()
            {
                Controller = this.Controller,
                Action = action,
            };

            //predicate
            var filter = PredicateBuilder.New<file_pdf2imageViewModel>(true);
            // The same id filter is used twice: once to load the record before patching and once
            // to re-read it after saving.
            filter = filter.And(p => p.exec_file_seq == id);


            file_pdf2imageViewModel model = null;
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

                // The current record must be loaded first so the unsent fields keep their stored
                // values.
                model = await this.myRepository.SingleOrDefaultAsync(filter);

                if (model != null)
                {
                    //Patch傳入的欄位
                    entity.Patch(model);
                    await this.myRepository.UpdateAsync(model);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is reported through the repository's flags, so the shared
                    // error branch below handles it like any repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // Re-reads the record after saving so the response shows the stored state, not
                    // just the patched object.
                    response.Model = await this.myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Closing here, with DidError set, means the final success block will not
                    // close again.
                    myRepository.Close();
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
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
        /// Creates a record from the request body. A null body is reported as an error rather than
        /// thrown.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_pdf2imageViewModel>> InsertAsync(file_pdf2imageViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();
            // The body is logged before the permission check, so denied requests are logged too.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FilePdf2ImageRepository(drarovioDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_pdf2imageViewModel> response = new SingleModelResponse<file_pdf2imageViewModel>()
            {
                Controller = this.Controller,
                Action = action,
            };

            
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

                // Model binding can yield null for an empty or unreadable body. That case is
                // routed into the shared error branch through the repository flags.
                if (entity != null)
                {
                    await this.myRepository.InsertAsync(entity);
                    // The save message uses exec_file_seq exactly as the caller sent it.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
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
                    // Returns the entity object that was passed to InsertAsync.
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
        /// The fixed route gives this lookup its own path apart from the conventional record
        /// routes.
        /// </summary>
        [HttpGet]
        [Route("api/FilePdf2Image/get_convert_image_type")]
        public async Task<ListModelResponse<codeViewModel>> get_convert_image_typeAsync()
        {
            loginUserName = GetLoginUserName();
            // The action name is passed as a literal because this method has no local action
            // variable.
            myRepository = new FilePdf2ImageRepository(drarovioDbContext, loginUserName, repository_name, "get_convert_image_typeAsync");

            // Controller and Action are left unset on this response, unlike the other actions.
            ListModelResponse<codeViewModel> response = new ListModelResponse<codeViewModel>();
            try
            {
                // This denial path returns without logging or closing the repository.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }

                // convert_image_typeAsync is awaited as a member with no call parentheses, so it
                // must expose an awaitable value that yields the code list.
                response.Model = await myRepository.convert_image_typeAsync;
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // TotalRows and PageRows are filled the same way as in GetListsAsync, and the same
                // total drives the message.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
                if (myRepository.GetTotalRows() > 0)
                    response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                else
                    response.Message = string.Format("查詢無資料");
            }
            catch (Exception ex)
            {
                // Exceptions here are only recorded on the response. Nothing is logged and the
                // repository is not closed.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;
        }
    }

}
