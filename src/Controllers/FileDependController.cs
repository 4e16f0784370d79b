/*
 * Exposes Web API endpoints that list, read, insert, update, patch and delete file-dependency rows
 * tied to an exec_file_seq, and that return generated insert and update SQL text for one row.
 * Every action follows the same path: it reads the login user name, builds a fresh
 * FileDependRepository over the context created in the constructor, checks a batch permission,
 * calls the repository, and copies the repository's DidError, ErrorMessage and Message into a
 * response that carries this controller's name and the action name. Read and SQL actions need
 * Auth.CanBatch, while insert, update, patch and delete need Auth.CanEditBatch. Each path writes
 * the serialized response to the log (Error on failure, Warn on success) and calls Close on the
 * repository before returning.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using SBPBatchSettingData.Models;
using SBPUTIL;
using SBPBatchSettingData.Repository;
using System.Threading.Tasks;
using System.Web.Http.OData;
using LandeTo.Responses;
using LinqKit;
using SBPBatchSettingData.ViewModel;

namespace LandeTo.Controllers
{
    /// <summary>
    /// The Authorize attribute rejects unauthenticated callers before any action runs; the
    /// per-action Auth checks further down then separate read rights from edit rights.
    /// </summary>
    [Authorize()]
    public class FileDependController : BaseApiController
    {
        /// <summary>
        /// Replaced at the start of every action, so each action reads DidError and messages only
        /// from the repository it built itself.
        /// </summary>
        private FileDependRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to each repository the controller
        /// builds, so all repository work in a request shares this one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Reset from GetLoginUserName at the start of each action and passed to the repository
        /// together with the action name.
        /// </summary>
        private string loginUserName;

        /// <summary>
        /// Passed to every repository constructor; Controller below is written into every response
        /// and log entry.
        /// </summary>
        private string repository_name = "FileDepend";
        private string Controller = "FileDepend";

        /// <summary>
        /// Only the database context is created here; the repository needs the user name and action
        /// name, so each action builds it.
        /// </summary>
        public FileDependController()
        {
            this.sbpDbContext = new CommSBPEntities();
        }

        /// <summary>
        /// Returns one page of dependency rows for exec_file_seq; keyword, pageSize, pageNumber and
        /// order_type are passed through to the repository query.
        /// </summary>
        [HttpGet]
        public async Task<ListModelResponse<file_dependViewModel>> GetListsAsync(long exec_file_seq, String keyword ="", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            string action = "GetListsAsync";
            // The user name must be read before the repository is built, because it is a
            // constructor argument.
            loginUserName = GetLoginUserName();
            myRepository = new FileDependRepository(sbpDbContext, loginUserName, repository_name, action);

            ListModelResponse<file_dependViewModel> response = new ListModelResponse<file_dependViewModel>();
            response.Controller = Controller;
            response.Action = action;

           
            try
            {
          
                // A denied caller gets DidError true with the fixed no-permission text, and the
                // repository is closed here because the early return skips the shared close at the
                // end.
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The paging values are echoed back unchanged, including the default of 0 when the
                // caller leaves them out.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                // Both builders start from true, so a condition added with And narrows the query
                // and an unused builder matches every row.
                var predicate = PredicateBuilder.New<file_dependViewModel>(true);
                var predicate_keyword = PredicateBuilder.New<file_dependViewModel>(true);

                //指定條件
                predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);

                // An empty or null keyword adds no condition, so the result is every row of the
                // given exec_file_seq.
                if (!string.IsNullOrEmpty(keyword))
                {
                    long seq = 0;

                    // A keyword that parses as a long is treated as a row key: keyword "42" adds
                    // exec_file_depend_seq == 42 and does not search the text columns.
                    if (long.TryParse(keyword, out seq))
                    {
                        predicate = predicate.And(
                                 p => p.exec_file_depend_seq == seq 
                            );
                    }
                    else
                    {
                        // Any other keyword, for example "abc", matches rows whose depend_filename
                        // or depend_file_keyword contains it; on an unstarted LinqKit starter the
                        // first Or replaces the true default, so the two Ors give name-or-keyword
                        // and not always-true.
                        predicate_keyword = predicate_keyword.Or(p => p.depend_filename.Contains(keyword));
                        predicate_keyword = predicate_keyword.Or(p => p.depend_file_keyword.Contains(keyword));

                        // The text alternatives are ANDed onto the exec_file_seq filter, so a text
                        // search never reaches rows of another exec_file_seq.
                        predicate = predicate.And(predicate_keyword);
                    }
                }
                
                // The repository applies the predicate, paging and sort flag; its DidError flag
                // has to be checked after the call because a failure may come back as a flag and
                // not as an exception.
                response.Model = await myRepository.QueryAsync(pageSize, pageNumber, predicate, order_type);
                
                // On a repository error the log and the close happen here; DidError is true, so
                // the success block at the end is skipped and Close runs only once.
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else {
                    // TotalRows comes from the repository after the query, while PageRows counts
                    // only the rows on this page; for example 25 matches with 10 returned gives 25
                    // and 10.
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();

                    // Zero total rows is still a success; only the message changes to the no-data
                    // text.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("Total of records: {0},current of records:{1}", response.TotalRows, response.PageRows);
                    }
                    else
                    {
                        response.Message = String.Format("查詢無資料");
                    }
                }
                
            }
            catch (Exception e)
            {
                // Any exception becomes an error response; util.GetException supplies the error
                // text and the repository is closed here, so the block below is skipped.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only successful requests reach this point with DidError false; they are logged at
            // Warn level and close the repository.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Reads one row identified by both keys; a missing row is reported as a success with the
        /// no-data message and a null Model.
        /// </summary>
        [HttpGet]
        public async Task<SingleModelResponse<file_dependViewModel>> GetAsync(long exec_file_seq, long exec_file_depend_seq)
        {
            string action = "GetAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileDependRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_dependViewModel> response = new SingleModelResponse<file_dependViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The key filter is built before the try block; it only builds an expression and does
            // not touch the database.
            var predicate = PredicateBuilder.New<file_dependViewModel>(true);
            //指定條件
            predicate = predicate.And(p => p.exec_file_seq == exec_file_seq);
            predicate = predicate.And(p => p.exec_file_depend_seq == exec_file_depend_seq);

            try
            {
                if (!Auth.CanBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // SingleOrDefaultAsync yields null when nothing matches the two keys; the
                // repository's own error flag is checked next.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);
                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else {

                    // The flags are cleared explicitly so the response reads as a success even
                    // when no row was found.
                    response.DidError = false;
                    response.ErrorMessage = "";

                    // The message is picked from the repository's total row count and not from
                    // whether Model is null.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = String.Format("查詢成功");
                    }
                    else
                    {
                        response.Message = String.Format("查詢無資料");
                    }
                }
                
            }
            catch (Exception e)
            {
                // An exception turns into an error response with the query-failed message and
                // closes the repository here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Same closing step as in the other actions: log the success and release the
            // repository once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }



            return response;
        }

        /// <summary>
        /// Replaces a whole row with the posted body; the two route keys decide which row is
        /// updated.
        /// </summary>
        [HttpPut]
        public async Task<SingleModelResponse<file_dependViewModel>> UpdateAsync(long exec_file_seq, long exec_file_depend_seq, file_dependViewModel entity)
        {
            string action = "UpdateAsync";
            loginUserName = GetLoginUserName();
            // The incoming body is logged at Info before any permission check, so denied requests
            // are also recorded.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileDependRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_dependViewModel> response = new SingleModelResponse<file_dependViewModel>();
            response.Controller = Controller;
            response.Action = action;


            // The route keys overwrite whatever keys the body carried, so the body cannot redirect
            // the update to another row.
            entity.exec_file_seq = exec_file_seq;
            entity.exec_file_depend_seq = exec_file_depend_seq;

            try
            {
                // Writing needs CanEditBatch, which is stricter than the CanBatch check used for
                // reads.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                    // Update only marks the entity in the repository; SaveAsync writes it and
                    // takes a description built from the two keys, for example "更新5-12" for keys 5
                    // and 12.
                    myRepository.Update(entity);
                    await myRepository.SaveAsync(String.Format("更新{0}-{1}", exec_file_seq, exec_file_depend_seq));

                    // On success the response returns the entity as it was posted, with the route
                    // keys applied, and does not read the row back.
                    if (!myRepository.DidError)
                    {
                        response.DidError = false;
                        response.ErrorMessage = myRepository.ErrorMessage;
                        response.Message = myRepository.Message;
                        response.Model = entity;
                    }
                    else
                    {
                        // The save failure is logged and the repository closed here; the final
                        // success block is skipped because DidError is now true.
                        response.DidError = true;
                        response.ErrorMessage = myRepository.ErrorMessage;
                        response.Message = myRepository.Message;
                        WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                        myRepository.Close();
                    }
                
            }
            catch (Exception e)
            {
                // The failure message repeats both keys so the log entry shows which row failed.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("更新{0}-{1}失敗", exec_file_seq, exec_file_depend_seq);
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // On success the repository is closed here after the Warn log.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }

        /// <summary>
        /// Applies a partial update: only the properties present in the Delta body change, and the
        /// rest of the stored row is kept.
        /// </summary>
        [HttpPatch]
        public async Task<SingleModelResponse<file_dependViewModel>> PatchAsync(long exec_file_seq, long exec_file_depend_seq, Delta<file_dependViewModel> entity)
        {
            string action = "PatchAsync";
            loginUserName = GetLoginUserName();
            // The Delta object itself is serialized for the log before the permission check.
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileDependRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_dependViewModel> response = new SingleModelResponse<file_dependViewModel>();
            response.Controller = Controller;
            response.Action = action;


            // The filter selects the one row named by the two route keys and is used twice, once
            // to load and once to re-read after saving.
            var filter = PredicateBuilder.New<file_dependViewModel>(true);
            //指定條件
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.exec_file_depend_seq == exec_file_depend_seq);

            file_dependViewModel h_entity = null;

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The current row has to be loaded first, because Delta.Patch copies only the
                // changed properties onto an existing object.
                h_entity = await myRepository.SingleOrDefaultAsync(filter);
                if (h_entity != null)
                {
                    // After Patch, h_entity holds the stored values plus the changed ones, and
                    // that merged object is what Update marks and SaveAsync writes.
                    entity.Patch(h_entity);
                    myRepository.Update(h_entity);
                    await myRepository.SaveAsync(String.Format("更新{0}-{1}", exec_file_seq, exec_file_depend_seq));
                }
                else
                {
                    // A missing row is turned into a repository error so the shared check below
                    // reports it as a failure and nothing is saved.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The row is read again after saving, so the response shows the values as
                    // stored and not the Delta.
                    response.Model = await myRepository.SingleOrDefaultAsync(filter);
                }
                else
                {
                    // Both a missing row and a failed save end here, with the repository's error
                    // text copied into the response.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                // Any exception gives the generic update-failed message; the detail is in
                // ErrorMessage.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success path: log at Warn and close the repository once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }


            return response;
        }


        /// <summary>
        /// Adds one row from the posted body; the keys come from the body, because this action
        /// takes no route values.
        /// </summary>
        [HttpPost]
        public async Task<SingleModelResponse<file_dependViewModel>> InsertAsync(file_dependViewModel entity)
        {
            string action = "InsertAsync";
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(entity));
            myRepository = new FileDependRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_dependViewModel> response = new SingleModelResponse<file_dependViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Inserting needs CanEditBatch, the same right as update, patch and delete.
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body, for example an empty or unreadable request, is rejected in the else
                // branch and never reaches the repository.
                if (entity != null)
                {
                    // InsertAsync stages the row and SaveAsync writes it; the save description
                    // uses only exec_file_seq, for example "新增5".
                    await myRepository.InsertAsync(entity);
                    await myRepository.SaveAsync(String.Format("新增{0}", entity.exec_file_seq));

                    if (!myRepository.DidError)
                    {
                        response.DidError = false;
                        response.ErrorMessage = "";
                        response.Message = myRepository.Message;
                        // The posted entity is echoed back as Model; it is not read again from the
                        // database.
                        response.Model = entity;
                    }
                    else
                    {
                        response.DidError = true;
                        response.ErrorMessage = myRepository.ErrorMessage;
                        response.Message = myRepository.Message;
                        WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                        myRepository.Close();
                    }
                }
                else {
                    // The error is set on the repository first and then copied into the response,
                    // so both carry the same no-source-data text.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料來源資料";
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
                
            }
            catch (Exception e)
            {
                // An exception during insert or save gives the generic insert-failed message and
                // closes the repository here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success path: log at Warn and close the repository once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// Deletes the row named by both keys; deleting a row that does not exist is treated as a
        /// success.
        /// </summary>
        [HttpDelete]
        public async Task<SingleModelResponse<file_dependViewModel>> DeleteAsync(long exec_file_seq, long exec_file_depend_seq)
        {
            string action = "DeleteAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileDependRepository(sbpDbContext, loginUserName, repository_name, action);

            SingleModelResponse<file_dependViewModel> response = new SingleModelResponse<file_dependViewModel>();
            response.Controller = Controller;
            response.Action = action;

            // The filter is used to load the row first, because the repository's delete call takes
            // an entity and not keys.
            var filter = PredicateBuilder.New<file_dependViewModel>(true);
            //指定條件
            filter = filter.And(p => p.exec_file_seq == exec_file_seq);
            filter = filter.And(p => p.exec_file_depend_seq == exec_file_depend_seq);

            try
            {
                if (!Auth.CanEditBatch())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = String.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null result means no row matched both keys.
                var entity = await myRepository.SingleOrDefaultAsync(filter);
                if (entity != null)
                {
                    // The row is staged for removal and then written by SaveAsync with a
                    // description built from both keys.
                    await myRepository.DeleteAsync(entity);
                    await myRepository.SaveAsync(String.Format("刪除{0}-{1}", exec_file_seq, exec_file_depend_seq));
                }
                else
                {
                    // A missing row leaves DidError false and only sets the no-data message, so
                    // the response reports success with a null Model.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }
                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // On success Model holds the deleted row's last values, or null when nothing
                    // matched.
                    response.Model = entity;
                }
                else
                {
                    // Only a failed delete or save reaches this branch.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                    myRepository.Close();
                }
            }
            catch (Exception e)
            {
                // An exception gives the generic delete-failed message and closes the repository
                // here.
                response.DidError = true;
                response.ErrorMessage = util.GetException(e);
                response.Message = String.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Success path: log at Warn and close the repository once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 取得 insert 語法 用於copy 至生產
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="exec_file_depend_seq"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/tb_file_depend_set/get_insert_sql")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(long exec_file_seq, long exec_file_depend_seq)
        {
            // The SQL text is built entirely by the repository; this action only checks read
            // permission and wraps the returned string.
            string action = "getInsertSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileDependRepository(sbpDbContext, loginUserName, repository_name, action);


            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // This permission check comes before any repository work, and it closes the repository
            // before the early return.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The returned SQL string becomes Model as it is; the repository's flags decide
            // whether the response is an error.
            response.Model = await myRepository.Get_insert_sqlAsync(exec_file_seq, exec_file_depend_seq);


            // On error the Model set above stays in the response next to the error flags.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // With DidError false the response is logged at Warn and the repository is closed; the
            // error branch above has already closed it otherwise.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }

        /// <summary>
        /// 取得 Update 語法 用於copy 至生產
        /// </summary>
        /// <param name="exec_file_seq"></param>
        /// <param name="exec_file_depend_seq"></param>
        /// <returns></returns>
        [HttpGet]
        [Route("api/tb_file_depend_set/get_update_sql")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(long exec_file_seq, long exec_file_depend_seq)
        {
            // Works the same way as the insert-SQL action, but asks the repository for update SQL
            // for the row named by both keys.
            string action = "getUpdateSQLAsync";
            loginUserName = GetLoginUserName();
            myRepository = new FileDependRepository(sbpDbContext, loginUserName, repository_name, action);


            SingleModelResponse<string> response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            // Reading generated SQL needs only CanBatch, the same right as the list and get
            // actions.
            if (!Auth.CanBatch())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = String.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The string produced by the repository is returned unchanged as Model.
            response.Model = await myRepository.Get_update_sqlAsync(exec_file_seq, exec_file_depend_seq);


            // Repository errors are copied into the response and logged, and the repository is
            // closed in this branch.
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            // The success path logs at Warn and releases the repository, as every other action
            // does.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, Newtonsoft.Json.JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            return response;
        }
        
    }
}
