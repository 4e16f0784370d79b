/*
 * Exposes Web API endpoints for listing, reading, replacing, patching and inserting file image
 * records, plus a lookup of image conversion codes, all through a FileImageRepository. Each action
 * reads the login user name, builds a fresh repository over the one database context created in
 * the constructor, and then checks permissions through Auth before touching data. Owner-level
 * users are narrowed by LinqKit predicates to rows whose creator equals their login name. Outcomes
 * are reported in a response envelope rather than as HTTP errors, with DidError, ErrorMessage and
 * Message copied from the repository or from a caught exception, and the serialized envelope is
 * written to NLog.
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
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Authorize rejects unauthenticated callers before any action runs; the finer checks, CanBatch
    /// for reads and CanEditBatch for writes, happen inside each action.
    /// </summary>
    [Authorize]
    public class FileImageController : FileController
    {
        /// <summary>
        /// Replaced at the start of every action, so it only holds the repository of the action
        /// currently running; its DidError, ErrorMessage and Message are read after each repository
        /// call to decide the response.
        /// </summary>
        private FileImageRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository built here, so all
        /// actions run on one instance share this context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set by GetLoginUserName at the top of each action; the owner filters and the repository
        /// constructor both depend on it being set first.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed to every repository constructed here together with the action name.
        /// </summary>
        private string repository_name = "FileImage";
        /// <summary>
        /// Copied into each response's Controller field and passed to every log call.
        /// </summary>
        private string Controller = "FileImage";

        public FileImageController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        // GET: api/FileImage
        [HttpGet]
        public async Task<ListModelResponse<file_imageViewModel>> GetListsAsync(string exec_group = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // The same action name goes to the repository, the response and every log call, so
            // these must agree.
            string action = "GetListsAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImageRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new ListModelResponse<file_imageViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                // The permission check sits inside the try, so an exception thrown by it lands in
                // the catch below and becomes an error response.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    // Every early return calls Close itself, while the block after the catch only
                    // closes on success, so each path closes the repository once.
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                // LinqKit starters begin as match-all and the first And or Or replaces that
                // default, so with no conditions every row matches and the Or chain below does not
                // collapse into always true.
                var filter = PredicateBuilder.New<file_imageViewModel>(true);
                var keywordFilter = PredicateBuilder.New<file_imageViewModel>(true);

                // Owners see only records they created; other callers that pass CanBatch see rows
                // from all creators.
                if (Auth.IsOwner())
                {
                    filter = filter.And(p => p.creator == loginUserName);
                }

                if (!string.IsNullOrEmpty(exec_group))
                {
                    filter = filter.And(p => p.exec_group == exec_group);
                }

                if (!string.IsNullOrEmpty(keyword))
                {
                    // TryParse leaves exec_file_seq at 0 when the keyword is not a number, so
                    // keyword "abc" compares the sequence with 0 while still matching the text
                    // columns, and keyword "123" matches sequence 123 or any text column
                    // containing "123".
                    long exec_file_seq = 0;
                    long.TryParse(keyword, out exec_file_seq);
                    keywordFilter = keywordFilter.Or(p => p.exec_file_seq == exec_file_seq);
                    keywordFilter = keywordFilter.Or(p => p.file_keyword.Contains(keyword));
                    keywordFilter = keywordFilter.Or(p => p.note.Contains(keyword));
                    keywordFilter = keywordFilter.Or(p => p.exec_group.Contains(keyword));
                    keywordFilter = keywordFilter.Or(p => p.file_func_proc_key.Contains(keyword));

                    // The keyword alternatives are grouped first and then ANDed in, giving owner
                    // AND group AND (sequence OR any text match).
                    filter = filter.And(keywordFilter);
                }

                // pageSize and pageNumber default to 0 and are passed through as received; how 0
                // and order_type are treated is decided inside QueryAsync.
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

                // TotalRows is the repository's count, while PageRows is the number of rows
                // actually returned in Model; the success message reports both.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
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
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Successful calls are logged at Warn level with the whole response, and Close runs
            // here only because no earlier path on success has called it.
            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // GET: api/FileImage/5
        [HttpGet]
        public async Task<SingleModelResponse<file_imageViewModel>> GetAsync(long id)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileImageRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_imageViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The filter combines the route id with the owner restriction, so an owner asking for
            // another creator's id gets no row rather than a permission error.
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_imageViewModel>(true);
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                // When nothing matches, Model is left as whatever SingleOrDefaultAsync returns and
                // the call still follows the success path.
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
                // The message is chosen from the repository's row count, not by testing Model for
                // null.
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
                response.Message = string.Format("查詢{0}失敗", id);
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

        // PUT: api/FileImage/5
        [HttpPut]
        public async Task<SingleModelResponse<file_imageViewModel>> UpdateAsync(long id, file_imageViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged before any permission check, so rejected requests are
            // still recorded.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImageRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_imageViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any exec_file_seq in the body, so the update targets the
            // addressed record.
            entity.exec_file_seq = id;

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

                // Owners may only replace records they created: the lookup combines id and
                // creator, and a miss ends the call before UpdateAsync.
                if (Auth.IsOwner())
                {
                    var ownerFilter = PredicateBuilder.New<file_imageViewModel>(true);
                    ownerFilter = ownerFilter.And(p => p.exec_file_seq == id && p.creator == loginUserName);
                    if (await myRepository.SingleOrDefaultAsync(ownerFilter) == null)
                    {
                        response.DidError = true;
                        response.ErrorMessage = "查無資料異常";
                        response.Message = string.Format("更新{0}失敗", id);
                        WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                        myRepository.Close();
                        return response;
                    }
                }

                // The whole entity from the body goes to the repository, unlike PatchAsync, which
                // merges only sent fields; SaveAsync then runs with a label such as "更新5" for id
                // 5.
                await myRepository.UpdateAsync(entity);

                await myRepository.SaveAsync(string.Format("更新{0}", id));

                // Success is judged from the repository's DidError flag after SaveAsync, and the
                // body entity, not a reloaded row, is returned as Model.
                if (myRepository.DidError == false)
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
                    return response;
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

            if (response.DidError == false)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// PATCH applies only the properties carried by the OData Delta onto the stored record.
        /// </summary>
        [HttpPatch]
        // PATCH: api/FileImage/1
        public async Task<SingleModelResponse<file_imageViewModel>> PatchAsync(long id, System.Web.Http.OData.Delta<file_imageViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImageRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_imageViewModel>();
            response.Controller = Controller;
            response.Action = action;
            var filter = PredicateBuilder.New<SBPBatchSettingData.ViewModel.file_imageViewModel>(true);

            // One filter both locates the record and, for owners, enforces creator ownership; it
            // is reused after saving to reload the result.
            filter = filter.And(p => p.exec_file_seq == id);
            if (Auth.IsOwner())
            {
                filter = filter.And(p => p.creator == loginUserName);
            }

            SBPBatchSettingData.ViewModel.file_imageViewModel currentEntity = null;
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

                currentEntity = await myRepository.SingleOrDefaultAsync(filter);

                if (currentEntity != null)
                {
                    // Delta.Patch copies only the fields the client sent onto currentEntity,
                    // leaving the rest as loaded, and that merged object is what gets updated.
                    entity.Patch(currentEntity);
                    await myRepository.UpdateAsync(currentEntity);

                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is flagged on the repository itself, so the shared DidError
                    // check below handles it the same way as a repository failure.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after saving, so the response reflects what the
                    // repository returns for it now rather than the merged object.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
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
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("更新{0}失敗", id);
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

        [HttpPost]
        // POST: api/FileImage
        public async Task<SingleModelResponse<file_imageViewModel>> InsertAsync(file_imageViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new FileImageRepository(sbpDbContext, loginUserName, repository_name, action);
            var response = new SingleModelResponse<file_imageViewModel>();
            response.Controller = Controller;
            response.Action = action;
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
                // A null body is recorded as a repository error instead of reaching InsertAsync.
                if (entity != null)
                {
                    await myRepository.InsertAsync(entity);

                    // The save label uses exec_file_seq as it stands on the entity after
                    // InsertAsync.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.exec_file_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (myRepository.DidError == false)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The same entity object that was inserted is returned as Model.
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

        /// <summary>
        /// Served on an explicit route under api/FileImage.
        /// </summary>
        [HttpGet]
        [Route("api/FileImage/get_convert_image_type")]
        public async Task<ListModelResponse<codeViewModel>> get_convert_image_typeAsync()
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileImageRepository(sbpDbContext, loginUserName, repository_name, "get_convert_image_typeAsync");
            // This response leaves Controller and Action unset, and no path in this action writes
            // to NLog.
            var response = new ListModelResponse<codeViewModel>();
            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }
                // convert_image_typeAsync is awaited as a property, not called, and it supplies
                // the code list; only CanBatch is required.
                response.Model = await myRepository.convert_image_typeAsync;

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // Counts and the message follow the same pattern as GetListsAsync.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();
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
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");
            }
            return response;
        }
    }
}
