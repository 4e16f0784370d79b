/*
 * Serves an authorized Web API over file_http_html_downfile records. It offers a keyword-filtered,
 * paged list of the records of one exec_file_seq, lookup, full update, partial patch, insert and
 * delete by export_seq, SQL text built for a record, and a list of down-type codes. Each action
 * reads the login user, builds a new FileHttpHtmlDownFileRepository on the shared database
 * context, and checks a read (CanBatch) or edit (CanEditBatch) permission. It then calls the
 * repository and copies its DidError, ErrorMessage and Message into a response envelope. Except in
 * get_down_typeAsync, failures are logged at Error and successes at Warn, each with the serialized
 * response, and the repository is closed once on each exit the action handles.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using LandeTo.Responses;
using SBPUTIL;
using System.Linq;
using System;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.OData;

namespace LandeTo.Controllers
{
    /// <summary>
    /// Web API rejects unauthenticated callers before any action runs; the Auth.CanBatch and
    /// Auth.CanEditBatch checks inside each action add a per-operation permission on top, with
    /// reads needing CanBatch and writes needing CanEditBatch.
    /// </summary>
    [Authorize]
    public class FileHttpHtmlDownFileController : BaseApiController
    {
        /// <summary>
        /// Replaced by a new repository at the start of every action, so it refers to the
        /// repository of the action currently running; the error and close logic in each action
        /// reads its DidError, ErrorMessage and Message.
        /// </summary>
        FileHttpHtmlDownFileRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every repository this instance
        /// builds, so all actions work on the same database context.
        /// </summary>
        CommSBPEntities sbpDbContext;
        /// <summary>
        /// Refreshed from GetLoginUserName at the start of each action and passed to the repository
        /// together with the action name.
        /// </summary>
        string loginUserName;
        /// <summary>
        /// Passed as the repository name to each FileHttpHtmlDownFileRepository constructor.
        /// </summary>
        string repository_name = "FileHttpHtmlDownFile";
        /// <summary>
        /// Copied into each response's Controller field and used as the controller tag in every
        /// WriteNLog call, so responses and log entries carry the same name.
        /// </summary>
        string Controller = "FileHttpHtmlDownFile";

        /// <summary>
        /// Only the context is created here; repositories are built inside each action because
        /// their constructor takes the login user and the action name.
        /// </summary>
        public FileHttpHtmlDownFileController()
        {
            sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns the records of one exec_file_seq, optionally narrowed by keyword; pageSize,
        /// pageNumber and order_type go to QueryAsync unchanged and are echoed on the response, so
        /// what they mean, including a value of zero, is decided by the repository.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_http_html_downfileViewModel>> GetListsAsync(Int64 exec_file_seq,string keyword = "",
            int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // This name is passed to the repository, set on the response and used in every log
            // call, so renaming the method means updating this string too.
            string action = "GetListsAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileHttpHtmlDownFileRepository(sbpDbContext,loginUserName,repository_name,action);

            ListModelResponse<file_http_html_downfileViewModel> response = new ListModelResponse<file_http_html_downfileViewModel> ();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // The permission check sits inside the try, so an exception from it is reported as
                // a query failure; the repository already exists because the refusal path closes
                // it.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");

                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                response.PageSize = pageSize;
                response.PageNumber = pageNumber;
                
                // Both builders start with a true default; LinqKit replaces that default with the
                // first expression added instead of combining it, so the OR group below matches
                // only rows that hit the keyword rather than always being true.
                var predicateAnd = PredicateBuilder.New<file_http_html_downfileViewModel> (true);
                var predicateOr = PredicateBuilder.New<file_http_html_downfileViewModel> (true);

                // The exec_file_seq test is always applied, so one request never lists rows of
                // more than one execution file.
                predicateAnd = predicateAnd.And (p => p.exec_file_seq == exec_file_seq);

                // With exec_file_seq 7 and keyword "img" the final predicate is exec_file_seq == 7
                // AND (xpath contains "img" OR function_name contains "img" OR filename contains
                // "img"); a null or empty keyword leaves only the exec_file_seq test.
                if (!String.IsNullOrEmpty (keyword)) {
                    predicateOr = predicateOr.Or (p => p.xpath.Contains (keyword));
                    predicateOr = predicateOr.Or (p => p.function_name.Contains (keyword));
                    predicateOr = predicateOr.Or (p => p.filename.Contains (keyword));
                    // The OR group is attached only after all three alternatives are added, so
                    // they stay together as one term under the AND.
                    predicateAnd = predicateAnd.And (predicateOr);
                }
                
                // The repository reports query errors through its DidError flag, which is why the
                // flag is checked before Model is used.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicateAnd, order_type);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // TotalRows comes from the repository's count and PageRows from the list actually
                // returned, so the two differ whenever the query returned only part of the
                // matches.
                response.TotalRows = myRepository.GetTotalRows();
                response.PageRows = response.Model.Count();

                // A zero count selects the no-data message even though the query itself succeeded.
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
                // Any exception becomes an error response carrying the text from
                // util.GetException; setting DidError here also keeps the tail below from closing
                // the repository a second time.
                response.DidError = true;
                response.ErrorMessage = util.GetException(ex);
                response.Message = string.Format("查詢失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only success paths arrive here with DidError false, so they are logged at Warn and
            // close the repository here, while each error path has already closed it where it
            // logged.
            if (response.DidError != true)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Looks up a single record by its export_seq key given as id, not by exec_file_seq as the
        /// list action does.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_http_html_downfileViewModel>> GetAsync(Int64 id)
        {
            string action = "GetAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileHttpHtmlDownFileRepository(sbpDbContext,loginUserName,repository_name,action);

            SingleModelResponse<file_http_html_downfileViewModel> response = new SingleModelResponse<file_http_html_downfileViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<file_http_html_downfileViewModel>(true);
            filter = filter.And(p => p.export_seq == id);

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

                // Model stays null when no row matches, and that is not treated as an error.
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
                // Found versus not found is decided by the repository's row count rather than by
                // testing Model for null; for id 12 the message reads 查詢12成功 when found and
                // 查詢12無資料 when not.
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

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            if (response.DidError != true)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Replaces the stored record with the body as a whole, so each field is written with the
        /// value the deserialized body holds, whether or not the caller supplied it.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_http_html_downfileViewModel>> UpdateAsync(Int64 id, file_http_html_downfileViewModel entity)
        {
            string action = "UpdateAsync";

            loginUserName = GetLoginUserName();

            // The request body is logged at Info before the permission check, so refused attempts
            // are recorded as well.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileHttpHtmlDownFileRepository(sbpDbContext,loginUserName,repository_name,action);

            SingleModelResponse<file_http_html_downfileViewModel> response = new SingleModelResponse<file_http_html_downfileViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The route id overwrites any export_seq in the body, so the record written is the one
            // named in the URL.
            entity.export_seq = id;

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

                // Update only stages the change; nothing reaches the database until SaveAsync,
                // which is given a description string built from id.
                myRepository.Update(entity);
                
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                if (myRepository.DidError != true)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // The response echoes the submitted entity as received, not a fresh read from
                    // the database.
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

            if (response.DidError != true)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Partial update: Delta carries only the properties present in the request, which are
        /// copied onto the stored record so every other column keeps its current value.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_http_html_downfileViewModel>> PatchAsync(Int64 id, Delta<file_http_html_downfileViewModel> entity)
        {
            string action = "PatchAsync";

            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileHttpHtmlDownFileRepository(sbpDbContext,loginUserName,repository_name,action);

            SingleModelResponse<file_http_html_downfileViewModel> response = new SingleModelResponse<file_http_html_downfileViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<file_http_html_downfileViewModel>(true);
            filter = filter.And(p => p.export_seq == id);

            file_http_html_downfileViewModel old_entity = null;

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

                // The stored record is loaded first because Delta.Patch needs an existing object
                // to write its changes onto.
                old_entity = await myRepository.SingleOrDefaultAsync (filter);

                if (old_entity != null)
                {
                    // Patch writes the changed properties into old_entity, and that same object is
                    // then staged with Update and saved.
                    entity.Patch (old_entity);
                    myRepository.Update (old_entity);
                    await myRepository.SaveAsync (string.Format("更新{0}", id));
                }
                else
                {
                    // A missing record is turned into a repository error so the branch below
                    // reports it; no row is created.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (myRepository.DidError != true)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The record is read again after saving, so the response shows what the
                    // database now holds rather than the merged object.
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

            if (response.DidError != true)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Creates a record from the body; a null body is reported as an error response instead of
        /// being passed to the repository.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_http_html_downfileViewModel>> InsertAsync(file_http_html_downfileViewModel entity)
        {
            string action = "InsertAsync";

            loginUserName = GetLoginUserName();

            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));

            myRepository = new FileHttpHtmlDownFileRepository(sbpDbContext,loginUserName,repository_name,action);

            SingleModelResponse<file_http_html_downfileViewModel> response = new SingleModelResponse<file_http_html_downfileViewModel>();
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

                if(entity != null)
                {
                    await myRepository.InsertAsync(entity);
                    // The save description uses export_seq as it stands on the entity after
                    // InsertAsync returns.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.export_seq));
                }
                else
                {
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                }

                if (myRepository.DidError != true)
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

            if (response.DidError != true)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Deletes by export_seq; deleting a record that does not exist succeeds with a no-data
        /// message and a null Model.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_http_html_downfileViewModel>> DeleteAsync(Int64 id)
        {
            string action = "DeleteAsync";

            loginUserName = GetLoginUserName();
            myRepository = new FileHttpHtmlDownFileRepository(sbpDbContext,loginUserName,repository_name,action);

            SingleModelResponse<file_http_html_downfileViewModel> response = new SingleModelResponse<file_http_html_downfileViewModel>();
            response.Controller = Controller;
            response.Action = action;

            var filter = PredicateBuilder.New<file_http_html_downfileViewModel>(true);
            filter = filter.And(p => p.export_seq == id);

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

                // The row is read first so there is an object to pass to DeleteAsync and to return
                // as the removed record.
                var old_entity = await myRepository.SingleOrDefaultAsync(filter);

                if(old_entity != null)
                {
                    await myRepository.DeleteAsync(old_entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // DidError is set to false on purpose so a missing row takes the success path,
                    // unlike PatchAsync, which treats a missing row as an error.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }

                if (myRepository.DidError != true)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model carries the deleted record's values, or null when nothing was found.
                    response.Model = old_entity;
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

            if (response.DidError != true)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// Returns, on its own route, the string that Get_insert_sqlAsync builds for export_seq;
        /// there is no try/catch, so an exception from the repository propagates to the Web API
        /// pipeline instead of becoming an error response.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpHtmlDownFile/get_insert_sql/{export_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(Int64 export_seq)
        {
            string action = "getInsertSQLAsync";
            
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpHtmlDownFileRepository(sbpDbContext,loginUserName,repository_name,action);

            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Only the read permission is required for this action.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");

                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            response.Model = await myRepository.Get_insert_sqlAsync(export_seq);

            // The error branch closes the repository itself, and the success branch leaves closing
            // to the tail below, so each handled path closes it once.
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

            if (response.DidError != true)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }


        /// <summary>
        /// Same flow as getInsertSQLAsync, but the string comes from Get_update_sqlAsync; the two
        /// follow the same steps, so a change to one usually belongs in the other.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpHtmlDownFile/get_update_sql/{export_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(Int64 export_seq)
        {
            string action = "getUpdateSQLAsync";
            
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpHtmlDownFileRepository(sbpDbContext,loginUserName,repository_name,action);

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

            response.Model = await myRepository.Get_update_sqlAsync(export_seq);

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

            if (response.DidError != true)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Returns the down-type code list from the repository; unlike the other actions it sets no
        /// Controller or Action on the response, writes no log entries, and checks permission
        /// before entering the try.
        /// </summary>
        [HttpGet]
        [Route("api/FileHttpHtmlDownFile/get_down_type")]
        public async Task<ListModelResponse<codeViewModel>> get_down_typeAsync()
        {
            loginUserName = GetLoginUserName();
            myRepository = new FileHttpHtmlDownFileRepository(sbpDbContext,loginUserName,repository_name,"get_down_typeAsync");

            ListModelResponse<codeViewModel> response = new ListModelResponse<codeViewModel>();

            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }

            try
            {
                // down_typeAsync is a property holding a task, so it is awaited directly without
                // arguments.
                response.Model = await myRepository.down_typeAsync;

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    return response;
                }

                // Counts and the result message follow the same rules as in GetListsAsync, with a
                // zero count giving the no-data message.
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
