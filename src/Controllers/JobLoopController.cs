/*
 * Serves Web API endpoints for job loop records keyed by loop_seq: a filtered, paged list, a
 * single lookup, a full update, a partial patch, insert, delete, generated insert and update SQL
 * text, the highest loop and exec sequence for an ssis_job_no, and four password actions. Each
 * action creates a new JobLoopRepository over the controller's one CommSBPEntities context, tagged
 * with the login user name and the action name, then checks an Auth permission before touching
 * data. The action reads the outcome back from the repository's DidError, ErrorMessage and Message
 * properties and copies it into a ListModelResponse or SingleModelResponse, so the caller sees
 * repository errors in the body. Most actions log the serialized response with WriteNLog, at Error
 * on failure and Warn on success, and call the repository's Close before returning.
 */
using LinqKit;
using Newtonsoft.Json;
using SBPBatchSettingData;
using SBPBatchSettingData.Models;
using SBPBatchSettingData.Repository;
using SBPBatchSettingData.ViewModel;
using SBPUTIL;
using LandeTo.Responses;
using System;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.OData;


namespace LandeTo.Controllers
{
    /// <summary>
    /// The class-level Authorize attribute makes Web API reject unauthenticated requests before any
    /// action runs. The Auth.CanJob and Auth.CanEditLoopJob checks inside each method are a second
    /// gate on top of it.
    /// </summary>
    [Authorize]
    public class JobLoopController : BaseApiController
    {
        /// <summary>
        /// Every action reassigns this field at its start, so it only refers to the repository of
        /// the action currently running. Its DidError, ErrorMessage and Message properties carry
        /// each outcome back to the action.
        /// </summary>
        private JobLoopRepository myRepository;
        /// <summary>
        /// Created once per controller instance and handed to every JobLoopRepository the actions
        /// build, so all repository calls made on this instance share this one context.
        /// </summary>
        private CommSBPEntities sbpDbContext;
        /// <summary>
        /// Set from GetLoginUserName at the start of each action and passed to the repository
        /// constructor together with the action name.
        /// </summary>
        private string loginUserName;
        /// <summary>
        /// Passed as the repository name to every JobLoopRepository. Controller below holds the
        /// same text and is written into responses and log entries.
        /// </summary>
        private readonly string repository_name = "JobLoop";
        private readonly string Controller = "JobLoop";
        /// <summary>
        /// Only opens the database context. The repository and login name are filled in per action
        /// because they depend on the request and on the action name.
        /// </summary>
        public JobLoopController()
            : base()
        {
            //初始化 Db context
            sbpDbContext = new CommSBPEntities();
        }

        // GET api/JobLoop
        [HttpGet]
        public async Task<ListModelResponse<job_loopViewModel>> GetListsAsync(string ssis_job_no = "", string keyword = "", int pageSize = 0, int pageNumber = 0, bool order_type = true)
        {
            // Returns a page of job loop rows filtered by ssis_job_no and a free-text keyword. The
            // action name goes to the repository, onto the response and into every log entry for
            // this call. pageSize, pageNumber and order_type go to QueryAsync unchanged.
            string action = "GetListsAsync";

            //取得login資訊
            loginUserName = GetLoginUserName();
            // The repository is built before the permission check, which is why the denied path
            // below can also call Close on it.
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new ListModelResponse<job_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;

            try
            {
                // Reads require Auth.CanJob(). When it returns false, the response carries the
                // no-permission message, the denial is logged as an error, and nothing is queried.
                if (!Auth.CanJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The requested paging values are echoed back on the response as given, including
                // the default 0 when the caller omits them.
                response.PageSize = pageSize;
                response.PageNumber = pageNumber;

                //所有sql都用linqkit.Expressionstarter實現
                var predicate = PredicateBuilder.New<job_loopViewModel>(true);
                // Both starters are created with true, and LinqKit uses that default only while no
                // condition has been added. With neither filter supplied, predicate matches every
                // row. The first Or on predicate2 replaces the default instead of being ORed with
                // true.
                var predicate2 = PredicateBuilder.New<job_loopViewModel>(true);
                // ssis_job_no filters by substring, so a value of "A1" also matches "XA12". A null
                // or empty value adds no condition.
                if (!string.IsNullOrEmpty(ssis_job_no))
                {
                    //Like
                    predicate = predicate.And(p => p.ssis_job_no.Contains(ssis_job_no));
                }

                // The keyword conditions are gathered in their own starter and joined to predicate
                // with one And. For ssis_job_no "A1" and keyword "ok", a row passes only if its
                // ssis_job_no contains "A1" and at least one of the seven fields matches "ok".
                if (!string.IsNullOrEmpty(keyword))
                {
                    //所有欄位皆OR
                    predicate2 = predicate2.Or(p => p.job01.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.job02.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.job03.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.job_loop_desc.Contains(keyword));
                    predicate2 = predicate2.Or(p => p.remote_conn_id.Contains(keyword));
                    // Unlike the other six fields, last_exec_status_key must equal the keyword
                    // exactly, so a partial key never matches on this field.
                    predicate2 = predicate2.Or(p => p.last_exec_status_key == keyword);
                    predicate2 = predicate2.Or(p => p.last_exec_status.Contains(keyword));
                    predicate = predicate.And(predicate2);
                }

                //repository查詢
                response.Model = await myRepository.QueryAsync(
                                              pageSize,
                                              pageNumber,
                                              predicate,
                                              order_type
                                              );

                //若有錯則直接返回
                if (myRepository.DidError)
                {
                    // QueryAsync reports failure through the repository's DidError, so this check
                    // is what turns a failed query into an error response. The early return skips
                    // the success log at the end.
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    // TotalRows is the repository's count for the whole filtered set, while
                    // PageRows counts only the rows returned in this page.
                    response.TotalRows = myRepository.GetTotalRows();
                    response.PageRows = response.Model.Count();

                    if (myRepository.GetTotalRows() > 0)
                    {
                        // For 42 matching rows with 10 on this page, the message reads "Total of
                        // records: 42,current of records:10". string.Format gets no arguments
                        // here, so the concatenated text passes through as it is.
                        response.Message = string.Format("Total of records: " + response.TotalRows + ",current of records:" + response.PageRows.ToString());
                    }
                    else
                    {
                        // Zero total rows is still a success. DidError stays false and only the
                        // message changes to report no data.
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception becomes an error response with a query-failed message. This catch
                // does not return, but the DidError check below then skips the success log and a
                // second Close.
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }

            // Only the success path reaches this block with DidError false, so each request logs
            // its outcome once and closes the repository once.
            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }


        // GET api/JobLoop/5
        [HttpGet]
        public async Task<SingleModelResponse<job_loopViewModel>> GetAsync(int id)
        {
            // Looks up one job loop row whose loop_seq equals id, under the same CanJob check and
            // logging pattern as the list action.
            string action = "GetAsync";

            //取得login資訊
            loginUserName = GetLoginUserName();
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<job_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //filter
            var predicate = PredicateBuilder.New<job_loopViewModel>(true);
            // The filter is built before the try block. Because the starter holds no other
            // condition, And here yields just loop_seq == id.
            predicate = predicate.And(p => p.loop_seq == id);
            try
            {
                //先判定權限
                if (!Auth.CanJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // If no row has this loop_seq, Model may come back null, and the response still
                // counts as a success.
                response.Model = await myRepository.SingleOrDefaultAsync(predicate);

                if (myRepository.DidError)
                {
                    response.DidError = true;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }
                else
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    // The message is chosen from the repository's GetTotalRows() count, not from
                    // whether Model is null. It therefore depends on what the preceding lookup
                    // stored in that count.
                    if (myRepository.GetTotalRows() > 0)
                    {
                        response.Message = string.Format("查詢成功");
                    }
                    else
                    {
                        response.Message = string.Format("查詢無資料");
                    }
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("查詢失敗");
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

        // PUT api/JobLoop/5
        [HttpPut]
        public async Task<SingleModelResponse<job_loopViewModel>> UpdateAsync(int id, job_loopViewModel entity)
        {
            // Replaces a job loop row with the posted values, and the route id decides which row.
            // Writes need Auth.CanEditLoopJob() rather than CanJob.
            string action = "UpdateAsync";

            //取得login資訊
            loginUserName = GetLoginUserName();
            // The incoming entity is logged at Info level before the permission check, so denied
            // requests also leave a record of what was sent.
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<job_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            // The route id overwrites any loop_seq in the body, so a body with loop_seq 7 sent to
            // api/JobLoop/5 updates row 5.
            entity.loop_seq = id;
            try
            {
                //先判定權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // job01, job02 and job03 are turned from null into an empty string before saving,
                // so a body that omits them stores empty strings. InsertAsync applies the same
                // rule.
                entity.job01 = entity.job01 == null ? "" : entity.job01;
                entity.job02 = entity.job02 == null ? "" : entity.job02;
                entity.job03 = entity.job03 == null ? "" : entity.job03;
                //repository異動
                myRepository.Update(entity);
                // Update only stages the change and SaveAsync commits it. The text passed, such as
                // "更新5" for id 5, is the description the repository receives for this save.
                await myRepository.SaveAsync(string.Format("更新{0}", id));

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    // On success the response returns the entity as sent, after the id override
                    // and the empty-string step. It is not a fresh read from the database.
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
                response.ErrorMessage = ex.GetException();
                // The failure message embeds the id, for example "更新5失敗" for id 5. Unlike in the
                // list and get actions, this catch returns at once.
                response.Message = string.Format("更新{0}失敗", id);
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // PATCH api/JobLoop/5
        [HttpPatch]
        public async Task<SingleModelResponse<job_loopViewModel>> PatchAsync(int id, Delta<job_loopViewModel> entity)
        {
            // Applies a partial update. Only the properties present in the Delta are copied onto
            // the stored row, then the row is saved and read back.
            string action = "PatchAsync";

            //取得login資訊
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<job_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //filter
            var filter = PredicateBuilder.New<job_loopViewModel>(true);
            // The same filter serves both the lookup before patching and the reread after saving.
            filter = filter.And(p => p.loop_seq == id);

            job_loopViewModel updated_Entity = null;
            try
            {
                //先判定權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }


                // The current row is loaded first because Delta.Patch needs an existing object to
                // copy the changed properties onto.
                updated_Entity = await myRepository.SingleOrDefaultAsync(filter);

                if (updated_Entity != null)
                {
                    // Patch copies only the properties the client sent, so properties absent from
                    // the request keep their stored values. The patched object is then handed to
                    // Update.
                    entity.Patch(updated_Entity);
                    myRepository.Update(updated_Entity);
                    await myRepository.SaveAsync(string.Format("更新{0}", id));
                }
                else
                {
                    // A missing row is recorded on the repository's own DidError and ErrorMessage,
                    // so the shared check below produces the error response. Message is left as
                    // the repository holds it.
                    myRepository.DidError = true;
                    myRepository.ErrorMessage = "查無資料異常";
                }

                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = "";
                    response.Message = myRepository.Message;
                    // The response model is read again through the filter after saving, so it
                    // reflects the stored row rather than the in-memory patched object.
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
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("更新失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;

        }

        // POST api/JobLoop
        [HttpPost]
        public async Task<SingleModelResponse<job_loopViewModel>> InsertAsync(job_loopViewModel entity)
        {
            // Creates a job loop row from the posted entity after the CanEditLoopJob check, using
            // the same logging and close pattern as the update actions.
            string action = "InsertAsync";

            //取得login資訊
            loginUserName = GetLoginUserName();
            WriteNLog(nlog_type.Info, Controller, action, JsonConvert.SerializeObject(entity));
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<job_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            try
            {
                //先判定權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // A null body is turned into an error response through the repository's DidError
                // flag, and the insert and save are skipped.
                if (entity != null)
                {
                    entity.job01 = entity.job01 == null ? "" : entity.job01;
                    entity.job02 = entity.job02 == null ? "" : entity.job02;
                    entity.job03 = entity.job03 == null ? "" : entity.job03;
                    //repository異動
                    await myRepository.InsertAsync(entity);

                    // The save description is formatted from entity.loop_seq as it stands after
                    // InsertAsync, for example "新增12" when it holds 12.
                    await myRepository.SaveAsync(string.Format("新增{0}", entity.loop_seq));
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
                    // The response returns the same entity object that was passed to InsertAsync.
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
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("新增失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // DELETE api/JobLoop/5
        [HttpDelete]
        public async Task<SingleModelResponse<job_loopViewModel>> DeleteAsync(int id)
        {
            // Removes the job loop row whose loop_seq equals id and returns the removed row in the
            // response.
            string action = "DeleteAsync";

            //取得login資訊
            loginUserName = GetLoginUserName();
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<job_loopViewModel>();
            response.Controller = Controller;
            response.Action = action;
            //filter
            var filter = PredicateBuilder.New<job_loopViewModel>(true);
            filter = filter.And(p => p.loop_seq == id);
            job_loopViewModel deleted_Entity = null;
            try
            {

                //先判定權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                    myRepository.Close();
                    return response;
                }

                // The row is loaded first so that DeleteAsync receives the entity itself and the
                // response can return it.
                deleted_Entity = await myRepository.SingleOrDefaultAsync(filter);

                if (deleted_Entity != null)
                {
                    await myRepository.DeleteAsync(deleted_Entity);
                    await myRepository.SaveAsync(string.Format("刪除{0}", id));
                }
                else
                {
                    // Deleting a loop_seq that does not exist counts as success. DidError is
                    // cleared, the message reports no data, and the response Model stays null.
                    myRepository.DidError = false;
                    myRepository.Message = "查無資料";
                }


                if (!myRepository.DidError)
                {
                    response.DidError = false;
                    response.ErrorMessage = myRepository.ErrorMessage;
                    response.Message = myRepository.Message;
                    // Model is the entity loaded before deletion, so the caller gets back the
                    // values the row had.
                    response.Model = deleted_Entity;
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
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("刪除失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            if (!response.DidError)
            {
                WriteNLog(nlog_type.Warn, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
            }
            return response;
        }

        // GET api/JobLoop/get_insert_sql
        [HttpGet]
        [System.Web.Http.Route("api/JobLoop/get_insert_sql/{loop_seq}")]
        public async Task<SingleModelResponse<string>> getInsertSQLAsync(int loop_seq)
        {
            // Returns, as a string, the SQL insert text the repository builds for the row with
            // this loop_seq. It is gated by CanJob like the other reads.
            string action = "getInsertSQLAsync";
            //取得login資訊
            loginUserName = GetLoginUserName();
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //先判定權限
            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }

            // The returned string is stored before DidError is checked, so on failure Model holds
            // whatever the repository returned alongside the error fields.
            response.Model = await myRepository.Get_insert_sqlAsync(loop_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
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

        // GET api/JobLoop/get_update_sql
        [HttpGet]
        [System.Web.Http.Route("api/JobLoop/get_update_sql/{loop_seq}")]
        public async Task<SingleModelResponse<string>> getUpdateSQLAsync(int loop_seq)
        {
            // Follows the same flow as getInsertSQLAsync, but returns the repository's update SQL
            // text for the given loop_seq.
            string action = "getUpdateSQLAsync";

            //取得login資訊
            loginUserName = GetLoginUserName();
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, action);

            var response = new SingleModelResponse<string>();
            response.Controller = Controller;
            response.Action = action;

            //先判定權限
            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }


            response.Model = await myRepository.Get_update_sqlAsync(loop_seq);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.Message;
                WriteNLog(nlog_type.Error, Controller, action, JsonConvert.SerializeObject(response));
                myRepository.Close();
                return response;
            }
            else
            {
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



        // GET api/JobLoop/get_max_loop_seq
        [HttpGet]
        [System.Web.Http.Route("api/JobLoop/get_max_loop_seq")]
        public async Task<SingleModelResponse<long>> get_max_loop_seq(string ssis_job_no)
        {
            //取得login資訊
            loginUserName = GetLoginUserName();
            // Returns the highest loop_seq the repository finds for ssis_job_no. Controller and
            // Action are not set on this response, and this action writes no log entry.
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, "get_max_loop_seq");
            var response = new SingleModelResponse<long>();

            //先判定權限
            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                // When permission is denied, Model keeps the long default of 0, so callers must
                // read DidError rather than the value.
                return response;
            }


            response.Model = await myRepository.Get_max_loop_seq(ssis_job_no);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                // On failure the repository's ErrorMessage is copied into both ErrorMessage and
                // Message.
                response.Message = myRepository.ErrorMessage;

            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            return response;
        }


        // GET api/JobLoop/get_max_exec_seq
        [HttpGet]
        [System.Web.Http.Route("api/JobLoop/get_max_exec_seq")]
        public async Task<SingleModelResponse<long>> get_max_exec_seq(string ssis_job_no)
        {
            //取得login資訊
            loginUserName = GetLoginUserName();
            // Follows the same flow as get_max_loop_seq, but asks the repository for the highest
            // exec sequence for ssis_job_no.
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, "get_max_exec_seq");
            var response = new SingleModelResponse<long>();
            //先判定權限
            if (!Auth.CanJob())
            {
                response.DidError = true;
                response.ErrorMessage = "無權限執行";
                response.Message = string.Format("執行失敗");
                return response;
            }


            response.Model = await myRepository.Get_max_exec_seq(ssis_job_no);
            if (myRepository.DidError)
            {
                response.DidError = true;
                response.ErrorMessage = myRepository.ErrorMessage;
                response.Message = myRepository.ErrorMessage;

            }
            else
            {
                response.DidError = false;
                response.ErrorMessage = "";
                response.Message = myRepository.Message;
            }

            return response;
        }


        // PUT api/JobLoop/zip_pwd/5
        [HttpPut]
        [System.Web.Http.Route("api/JobLoop/zip_pwd/{id}")]
        public SingleModelResponse<job_loopViewModel> zip_pwd(int id, job_loopViewModel entity)
        {
            //取得login資訊
            loginUserName = GetLoginUserName();
            // The four password actions share one synchronous shape. Each sets loop_seq from the
            // route id, requires CanEditLoopJob, calls the matching repository method with the
            // entity, and reports that method's DidError, ErrorMessage and Message.
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, "zip_pwd");
            entity.loop_seq = id;
            var response = new SingleModelResponse<job_loopViewModel>();
            try
            {
                //先判定權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }



                //repository異動
                myRepository.zip_pwd(entity);

                // The repository call returns no value, so success or failure is read only from
                // DidError. On success the response returns the posted entity with loop_seq set to
                // id.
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
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                // For id 5 the failure message reads "壓縮密碼設定5失敗". The other three password actions
                // embed the id the same way with their own text.
                response.Message = string.Format("壓縮密碼設定{0}失敗", id);

            }
            return response;
        }


        // PUT api/JobLoop/unzip_pwd/5
        [HttpPut]
        [System.Web.Http.Route("api/JobLoop/unzip_pwd/{id}")]
        public SingleModelResponse<job_loopViewModel> unzip_pwd(int id, job_loopViewModel entity)
        {
            //取得login資訊
            loginUserName = GetLoginUserName();
            // Hands the entity to the repository's unzip_pwd, in the same shape as zip_pwd.
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, "unzip_pwd");
            entity.loop_seq = id;
            var response = new SingleModelResponse<job_loopViewModel>();
            try
            {
                //先判定權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }



                //repository異動
                myRepository.unzip_pwd(entity);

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
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("解壓縮密碼設定{0}失敗", id);

            }
            return response;
        }

        // PUT api/JobLoop/clear_zip_pwd/5
        [HttpPut]
        [System.Web.Http.Route("api/JobLoop/clear_zip_pwd/{id}")]
        public SingleModelResponse<job_loopViewModel> clear_zip_pwd(int id, job_loopViewModel entity)
        {
            //取得login資訊
            loginUserName = GetLoginUserName();
            // Hands the entity to the repository's clear_zip_pwd for the row given by id.
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, "clear_zip_pwd");
            entity.loop_seq = id;
            var response = new SingleModelResponse<job_loopViewModel>();
            try
            {
                //先判定權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }



                //repository異動
                myRepository.clear_zip_pwd(entity);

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
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("壓縮密碼清除設定{0}失敗", id);

            }
            return response;
        }


        // PUT api/JobLoop/clear_unzip_pwd/5
        [HttpPut]
        [System.Web.Http.Route("api/JobLoop/clear_unzip_pwd/{id}")]
        public SingleModelResponse<job_loopViewModel> clear_unzip_pwd(int id, job_loopViewModel entity)
        {
            //取得login資訊
            loginUserName = GetLoginUserName();
            // Hands the entity to the repository's clear_unzip_pwd for the row given by id. The
            // route id again overrides any loop_seq in the body.
            myRepository = new JobLoopRepository(sbpDbContext, loginUserName, repository_name, "clear_unzip_pwd");
            entity.loop_seq = id;
            var response = new SingleModelResponse<job_loopViewModel>();
            try
            {
                //先判定權限
                if (!Auth.CanEditLoopJob())
                {
                    response.DidError = true;
                    response.ErrorMessage = "無權限執行";
                    response.Message = string.Format("執行失敗");
                    return response;
                }



                //repository異動
                myRepository.clear_unzip_pwd(entity);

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
                }
            }
            catch (Exception ex)
            {
                response.DidError = true;
                response.ErrorMessage = ex.GetException();
                response.Message = string.Format("解壓縮密碼清除設定{0}失敗", id);

            }
            return response;
        }
    }
}
